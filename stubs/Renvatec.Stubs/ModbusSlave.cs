// Stand-in for a Modbus slave device: its own coil and register memory, answering function codes
// 01-06, 15 and 16. Every answer is computed from the request and the memory.
using System.Buffers.Binary;
using Renvatec.Protocol;

namespace Renvatec.Stubs;

public sealed class ModbusSlave(IReadOnlyCollection<byte> unitIds, ushort firstAddress = 0, ushort lastAddress = 999)
{
    private readonly object _sync = new();
    public bool[] Coils { get; } = new bool[65536];
    public bool[] DiscreteInputs { get; } = new bool[65536];
    public ushort[] HoldingRegisters { get; } = new ushort[65536];
    public ushort[] InputRegisters { get; } = new ushort[65536];

    /// <summary>
    /// Returns the response PDU, or null when the unit id is not this device's (no answer).
    /// </summary>
    public byte[]? Process(byte unitId, ReadOnlySpan<byte> pdu)
    {
        if (!unitIds.Contains(unitId) || pdu.Length < 1) return null;
        var function = pdu[0];
        if (function is not (1 or 2 or 3 or 4 or 5 or 6 or 15 or 16)) return Exception(function, ModbusExceptionCode.IllegalFunction);
        if (pdu.Length < 5) return Exception(function, ModbusExceptionCode.IllegalDataValue);
        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu[1..]);
        var second = BinaryPrimitives.ReadUInt16BigEndian(pdu[3..]);
        var quantity = function is 5 or 6 ? 1 : second;
        // This stub checks the quantity only against its address range. A device following the
        // Modbus standard, unlike this stub, answers with an illegal data value exception when a
        // read asks for more than 2000 bits or 125 registers.
        if (quantity == 0 || address < firstAddress || address + quantity - 1 > lastAddress)
            return Exception(function, ModbusExceptionCode.IllegalDataAddress);
        lock (_sync)
        {
            switch (function)
            {
                case 1 or 2:
                    var bits = function == 1 ? Coils : DiscreteInputs;
                    var packed = new byte[(quantity + 7) / 8];
                    for (var i = 0; i < quantity; i++) if (bits[address + i]) packed[i / 8] |= (byte)(1 << i % 8);
                    return [function, (byte)packed.Length, .. packed];
                case 3 or 4:
                    var words = function == 3 ? HoldingRegisters : InputRegisters;
                    var data = new byte[quantity * 2];
                    for (var i = 0; i < quantity; i++) BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(i * 2), words[address + i]);
                    return [function, (byte)data.Length, .. data];
                case 5:
                    if (second is not (0xFF00 or 0x0000)) return Exception(function, ModbusExceptionCode.IllegalDataValue);
                    Coils[address] = second == 0xFF00;
                    return pdu[..5].ToArray();
                case 6:
                    HoldingRegisters[address] = second;
                    return pdu[..5].ToArray();
                case 15:
                    if (pdu.Length < 6 || pdu[5] != (quantity + 7) / 8 || pdu.Length != 6 + pdu[5]) return Exception(function, ModbusExceptionCode.IllegalDataValue);
                    for (var i = 0; i < quantity; i++) Coils[address + i] = (pdu[6 + i / 8] >> (i % 8) & 1) == 1;
                    return pdu[..5].ToArray();
                default:
                    if (pdu.Length < 6 || pdu[5] != quantity * 2 || pdu.Length != 6 + pdu[5]) return Exception(function, ModbusExceptionCode.IllegalDataValue);
                    for (var i = 0; i < quantity; i++) HoldingRegisters[address + i] = BinaryPrimitives.ReadUInt16BigEndian(pdu[(6 + i * 2)..]);
                    return pdu[..5].ToArray();
            }
        }
    }

    private static byte[] Exception(byte function, ModbusExceptionCode code) => [(byte)(function | 0x80), (byte)code];
}
