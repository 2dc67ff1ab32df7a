using System.Buffers.Binary;
using System.Globalization;
using Renvatec.Protocol;

namespace Renvatec.Application;

public static partial class TrafficFrameDecoder
{
    /// <summary>
    /// Splits a frame into its header, PDU and checksum fields. Transmitted frames are read as
    /// requests and received frames as responses; a frame that cannot be framed is shown as raw
    /// bytes.
    /// </summary>
    public static IReadOnlyList<TrafficProtocolField> Describe(string transport, TrafficDirection direction, ReadOnlySpan<byte> frame, string detail)
    {
        var fields = new List<TrafficProtocolField>();
        if (!string.IsNullOrWhiteSpace(detail)) fields.Add(new("概要", "说明", detail));
        byte[] pdu;
        switch (Format(transport))
        {
            // An MBAP header is seven bytes, so eight is the least that still carries a function
            // code. The PDU starts at byte 7.
            case WireFormat.Mbap when frame.Length >= 8:
                fields.Add(new("MBAP", "事务标识", Number(BinaryPrimitives.ReadUInt16BigEndian(frame))));
                fields.Add(new("MBAP", "协议标识", Number(BinaryPrimitives.ReadUInt16BigEndian(frame[2..]))));
                fields.Add(new("MBAP", "长度", Number(BinaryPrimitives.ReadUInt16BigEndian(frame[4..]))));
                fields.Add(new("MBAP", "从站", Number(frame[6])));
                pdu = frame[7..].ToArray();
                break;
            // RTU needs the slave byte, at least one PDU byte and the two CRC bytes. The PDU is
            // whatever lies between the slave byte and the CRC.
            case WireFormat.Rtu when frame.Length >= 4:
                fields.Add(new("RTU", "从站", Number(frame[0])));
                pdu = frame[1..^2].ToArray();
                var crc = Crc16.Compute(frame[..^2]);
                // The CRC travels low byte first, so the expected value is printed in that order:
                // a CRC of 0x1234 shows as "34 12".
                fields.Add(new("RTU", "CRC", Crc16.IsValid(frame) ? $"{frame[^2]:X2} {frame[^1]:X2} 正确" : $"{frame[^2]:X2} {frame[^1]:X2} 错误（应为 {(byte)crc:X2} {(byte)(crc >> 8):X2}）"));
                break;
            case WireFormat.Ascii when TryAscii(frame, out var binary):
                fields.Add(new("ASCII", "从站", Number(binary[0])));
                pdu = binary[1..^1];
                byte sum = 0;
                foreach (var value in binary.AsSpan(0, binary.Length - 1)) sum += value;
                // LRC is the two's complement of the byte sum of slave and PDU: 01 03 00 00 00 01
                // sums to 05, giving FB.
                var lrc = (byte)-sum;
                fields.Add(new("ASCII", "LRC", lrc == binary[^1] ? $"{binary[^1]:X2} 正确" : $"{binary[^1]:X2} 错误（应为 {lrc:X2}）"));
                break;
            default:
                // Unknown transport or a frame too short to split. An empty frame adds no field.
                if (frame.Length > 0) fields.Add(new("原始", "字节", Hex(frame)));
                return fields;
        }

        DescribePdu(pdu, direction, fields);
        return fields;
    }

    private static void DescribePdu(byte[] pdu, TrafficDirection direction, List<TrafficProtocolField> fields)
    {
        if (pdu.Length == 0) return;
        // The high bit marks an exception response, and masking it off recovers the function, so
        // 0x83 reads as function 3.
        var function = (ModbusFunction)(pdu[0] & 0x7F);
        fields.Add(new("PDU", "功能码", $"{pdu[0]:X2} ({function})"));
        if ((pdu[0] & 0x80) != 0)
        {
            if (pdu.Length >= 2) fields.Add(new("PDU", "异常码", $"{pdu[1]:X2} ({(ModbusExceptionCode)pdu[1]})"));
            return;
        }

        var isRead = function is ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs or ModbusFunction.ReadHoldingRegisters or ModbusFunction.ReadInputRegisters;
        // A read response carries a byte count and data, not an address and quantity.
        if (direction == TrafficDirection.Receive && isRead)
        {
            if (pdu.Length >= 2) fields.Add(new("PDU", "字节数", Number(pdu[1])));
            if (pdu.Length > 2) fields.Add(new("PDU", "数据", Hex(pdu.AsSpan(2))));
            return;
        }

        if (pdu.Length >= 5)
        {
            fields.Add(new("PDU", "地址", Number(BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1)))));
            // Single writes carry a value in place of a quantity. It is shown in hex, such as
            // FF00.
            var single = function is ModbusFunction.WriteSingleCoil or ModbusFunction.WriteSingleRegister;
            fields.Add(new("PDU", single ? "值" : "数量", single
                ? BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3)).ToString("X4", CultureInfo.InvariantCulture)
                : Number(BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3)))));
        }
        // Only a multiple-write request carries a byte count and data after the quantity.
        if (direction == TrafficDirection.Transmit && pdu.Length >= 6 && function is ModbusFunction.WriteMultipleCoils or ModbusFunction.WriteMultipleRegisters)
        {
            fields.Add(new("PDU", "字节数", Number(pdu[5])));
            fields.Add(new("PDU", "数据", Hex(pdu.AsSpan(6))));
        }
    }

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
