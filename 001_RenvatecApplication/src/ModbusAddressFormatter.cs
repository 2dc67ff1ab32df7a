using System.Globalization;
using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>
/// Converts between protocol addresses (0..65535) and the text a user types in a display mode.
/// Traditional addresses put the data area first (0 coils, 1 discrete inputs, 3 input registers,
/// 4 holding registers) before the 1-based number, five digits in all up to 9999 and six above.
/// </summary>
public static class ModbusAddressFormatter
{
    public static ushort Parse(string text, AddressDisplayMode mode, ModbusFunction function)
    {
        var trimmed = text?.Trim() ?? "";
        if (!int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException("地址必须是十进制整数。");
        var address = mode switch
        {
            AddressDisplayMode.ProtocolZeroBased => value,
            AddressDisplayMode.OneBased => value - 1,
            AddressDisplayMode.Traditional => ParseTraditional(trimmed, value, function),
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
        if (address is < 0 or > ushort.MaxValue)
            throw new ArgumentException(mode == AddressDisplayMode.OneBased ? "用户地址必须是 1..65536。" : "协议地址必须是 0..65535。");
        return (ushort)address;
    }

    public static string Format(int address, AddressDisplayMode mode, ModbusFunction function) => mode switch
    {
        AddressDisplayMode.ProtocolZeroBased => address.ToString(CultureInfo.InvariantCulture),
        AddressDisplayMode.OneBased => (address + 1).ToString(CultureInfo.InvariantCulture),
        AddressDisplayMode.Traditional => AreaDigit(function) + (address + 1).ToString(address < 9999 ? "D4" : "D5", CultureInfo.InvariantCulture),
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    public static string Label(AddressDisplayMode mode) => mode switch
    {
        AddressDisplayMode.ProtocolZeroBased => "协议地址（0 基）",
        AddressDisplayMode.OneBased => "用户地址（1 基）",
        AddressDisplayMode.Traditional => "传统分区地址",
        _ => mode.ToString()
    };

    private static int ParseTraditional(string text, int value, ModbusFunction function)
    {
        if (text.Length is not (5 or 6) || text[0] != AreaDigit(function)[0])
            throw new ArgumentException($"传统分区地址必须以 {AreaDigit(function)} 开头，共 5 或 6 位。");
        var number = value - (AreaDigit(function)[0] - '0') * (text.Length == 5 ? 10_000 : 100_000);
        if (number < 1) throw new ArgumentException("传统分区地址从 1 开始编号。");
        return number - 1;
    }

    private static string AreaDigit(ModbusFunction function) => function switch
    {
        ModbusFunction.ReadCoils or ModbusFunction.WriteSingleCoil or ModbusFunction.WriteMultipleCoils => "0",
        ModbusFunction.ReadDiscreteInputs => "1",
        ModbusFunction.ReadInputRegisters => "3",
        _ => "4"
    };
}
