/*
 * Converts raw 16-bit register bytes into typed, scaled values and back. DataPointMultiParser
 * decodes one register offset under every type and byte order from BuildDefinitions, and turns
 * shortfalls and decode errors into unavailable rows instead of exceptions. DataValueDecoder walks
 * a register block with one type and order, producing one value per whole width. DataValueEncoder
 * inverts the scaling to turn an entered value into register words. RegisterWidth sets every
 * stride, and PointValueCodec does the byte-level decoding, formatting and reordering.
 */
using System.Buffers.Binary;

namespace Renvatec.Protocol;

/// <summary>
/// Unavailable rows carry "--" placeholders and a null NumericValue; RawHex has a "0x" prefix only
/// on successful rows.
/// </summary>
public sealed record PointParseResult(
    string Key,
    DisplayDataType DataType,
    ByteOrder? ByteOrder,
    int RegisterCount,
    string RawHex,
    string RawValue,
    string EngineeringValue,
    double? NumericValue,
    bool IsAvailable,
    string Status)
{
    public string OrderLabel => PointValueCodec.OrderLabel(DataType, ByteOrder.GetValueOrDefault());
}

public static class DataPointMultiParser
{
    public static IReadOnlyList<PointParseResult> Parse(ReadOnlySpan<byte> registerData, int registerOffset, double scale, double offset)
    {
        if ((registerData.Length & 1) != 0) throw new ArgumentException("Register data length must be even.", nameof(registerData));
        if (registerOffset < 0) throw new ArgumentOutOfRangeException(nameof(registerOffset));
        if (!double.IsFinite(scale) || !double.IsFinite(offset)) throw new ArgumentOutOfRangeException(nameof(scale));
        // Convert.ToDecimal throws OverflowException for doubles beyond decimal's range, such as
        // 1e30, and that reaches the caller because it happens before ParseExact's try.
        return ParseExact(registerData, registerOffset, Convert.ToDecimal(scale), Convert.ToDecimal(offset));
    }

    public static IReadOnlyList<PointParseResult> ParseExact(ReadOnlySpan<byte> registerData, int registerOffset, decimal scale, decimal offset, int? decimalPlaces = null)
    {
        if ((registerData.Length & 1) != 0 || registerOffset < 0) throw new ArgumentException("Invalid register range.");
        var results = new List<PointParseResult>();
        foreach (var (key, type, order) in BuildDefinitions())
        {
            var count = DataValueEncoder.RegisterWidth(type);
            // checked makes a huge offset throw OverflowException instead of wrapping; it is
            // outside the try, so it reaches the caller.
            var byteStart = checked(registerOffset * 2);
            var byteLength = count * 2;
            // Comparing the remainder avoids computing byteStart + byteLength, which could
            // overflow. Example: 4 bytes (two registers) at offset 1 leave 2 bytes, so UInt16 rows
            // decode but every 32-bit and 64-bit row is marked short.
            if (byteStart > registerData.Length || registerData.Length - byteStart < byteLength)
            {
                results.Add(new(key, type, order, count, "--", "--", "--", null, false, $"数据不足：需要 {count} 个寄存器"));
                continue;
            }

            try
            {
                var slice = registerData.Slice(byteStart, byteLength);
                // Orders from BuildDefinitions are never null, so GetValueOrDefault only satisfies
                // the nullable type.
                var decoded = PointValueCodec.Decode(slice, type, order.GetValueOrDefault(), scale, offset);
                var text = PointValueCodec.FormatEngineering(decoded.RawValue, decoded.Engineering, scale, offset, decimalPlaces);
                results.Add(new(key, type, order, count, "0x" + decoded.RawHex, decoded.RawValue, text, decoded.Engineering.ApproximateValue, true, "可用"));
            }
            catch (Exception ex) when (ex is ArgumentException or OverflowException)
            {
                // Only ArgumentException and OverflowException become error rows carrying the
                // exception message; any other exception escapes the loop.
                results.Add(new(key, type, order, count, Convert.ToHexString(registerData.Slice(byteStart, byteLength)), "--", "--", null, false, ex.Message));
            }
        }

        return results;
    }

    /// <summary>
    /// 16-bit types get only the Abcd and Badc orders, while each wider type gets every ByteOrder
    /// value. Keys join the type name with the upper-cased order name. The list order fixes the row
    /// order of ParseExact.
    /// </summary>
    private static IReadOnlyList<(string Key, DisplayDataType Type, ByteOrder? Order)> BuildDefinitions()
    {
        var definitions = new List<(string, DisplayDataType, ByteOrder?)>
        {
            ("UInt16", DisplayDataType.UInt16, ByteOrder.Abcd),
            ("UInt16_BA", DisplayDataType.UInt16, ByteOrder.Badc),
            ("Int16", DisplayDataType.Int16, ByteOrder.Abcd),
            ("Int16_BA", DisplayDataType.Int16, ByteOrder.Badc)
        };

        foreach (var type in new[] { DisplayDataType.UInt32, DisplayDataType.Int32, DisplayDataType.Float32, DisplayDataType.UInt64, DisplayDataType.Int64, DisplayDataType.Float64 })
        {
            foreach (var order in Enum.GetValues<ByteOrder>())
                definitions.Add(($"{type}_{order.ToString().ToUpperInvariant()}", type, order));
        }

        return definitions;
    }

    /// <summary>
    /// Built once from the same definitions, so its keys match the Key of each ParseExact result in
    /// order.
    /// </summary>
    public static IReadOnlyList<string> ColumnKeys { get; } = BuildDefinitions().Select(item => item.Key).ToArray();
}

public sealed record DecodedDataValue(int Address, string RawHex, double NumericValue, string DisplayValue);

public static class DataValueDecoder
{
    /// <summary>
    /// Steps through the data one value width at a time and drops trailing registers that cannot
    /// fill a whole value. Example: 10 bytes as Float32 from address 100 give values at 100 and
    /// 102, and the fifth register is ignored. Unlike the multi-parser, decode errors propagate.
    /// </summary>
    public static IReadOnlyList<DecodedDataValue> Decode(ReadOnlySpan<byte> data, ushort startAddress, DisplayDataType type, ByteOrder byteOrder, double scale, double offset)
    {
        if (!double.IsFinite(scale) || !double.IsFinite(offset)) throw new ArgumentOutOfRangeException(nameof(scale));
        if ((data.Length & 1) != 0) throw new ArgumentException("Register data length must be even.", nameof(data));
        var step = DataValueEncoder.RegisterWidth(type);
        var results = new List<DecodedDataValue>(data.Length / (step * 2));
        var decimalScale = Convert.ToDecimal(scale);
        var decimalOffset = Convert.ToDecimal(offset);
        for (var offsetBytes = 0; offsetBytes + step * 2 <= data.Length; offsetBytes += step * 2)
        {
            var decoded = PointValueCodec.Decode(data.Slice(offsetBytes, step * 2), type, byteOrder, decimalScale, decimalOffset);
            // Address is an int, so startAddress plus the register index can go past 65535 without
            // wrapping.
            results.Add(new(startAddress + offsetBytes / 2, decoded.RawHex, decoded.Engineering.ApproximateValue, PointValueCodec.FormatEngineering(decoded.RawValue, decoded.Engineering, decimalScale, decimalOffset)));
        }

        return results;
    }
}

public static class DataValueEncoder
{
    public static int RegisterWidth(DisplayDataType type) => type switch
    {
        DisplayDataType.UInt16 or DisplayDataType.Int16 => 1,
        DisplayDataType.UInt32 or DisplayDataType.Int32 or DisplayDataType.Float32 => 2,
        DisplayDataType.UInt64 or DisplayDataType.Int64 or DisplayDataType.Float64 => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };

    /// <summary>
    /// Parses the input with the invariant culture, so a dot is the decimal separator, and rejects
    /// NaN, infinity and a zero scale. Types that IsInteger accepts go to the decimal-based Encode
    /// with the original string; the others use the double arithmetic below.
    /// </summary>
    public static ushort[] EncodeEngineeringValue(string input, DisplayDataType type, ByteOrder byteOrder, double scale, double offset)
    {
        if (!double.TryParse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var engineeringValue) || !double.IsFinite(engineeringValue))
            throw new ArgumentException("请输入有效数值，使用小数点作为小数分隔符。", nameof(input));
        if (!double.IsFinite(scale) || scale == 0) throw new ArgumentException("Scale 必须是非零有限数值。", nameof(scale));
        if (!double.IsFinite(offset)) throw new ArgumentException("Offset 必须是有限数值。", nameof(offset));

        if (PointValueCodec.IsInteger(type))
            return PointValueCodec.Encode(input, type, byteOrder, Convert.ToDecimal(scale), Convert.ToDecimal(offset));

        // Inverts engineering = raw × scale + offset. Example: "25.5" with scale 0.1 and offset 0
        // gives about 254.99999999999997 in double arithmetic, which ToInteger accepts as 255.
        var raw = (engineeringValue - offset) / scale;
        // A tiny scale with a large input can overflow to infinity here.
        if (!double.IsFinite(raw)) throw new ArgumentOutOfRangeException(nameof(input), "反向换算结果超出范围。");
        var bytes = type switch
        {
            DisplayDataType.UInt16 => UInt16Bytes((ushort)ToInteger(raw, 0, ushort.MaxValue, "UInt16")),
            DisplayDataType.Int16 => Int16Bytes((short)ToInteger(raw, short.MinValue, short.MaxValue, "Int16")),
            DisplayDataType.UInt32 => UInt32Bytes((uint)ToInteger(raw, uint.MinValue, uint.MaxValue, "UInt32")),
            DisplayDataType.Int32 => Int32Bytes((int)ToInteger(raw, int.MinValue, int.MaxValue, "Int32")),
            DisplayDataType.Float32 => Float32Bytes(ToFiniteSingle(raw)),
            DisplayDataType.UInt64 => UInt64Bytes((ulong)ToInteger(raw, ulong.MinValue, ulong.MaxValue, "UInt64")),
            DisplayDataType.Int64 => Int64Bytes((long)ToInteger(raw, long.MinValue, long.MaxValue, "Int64")),
            DisplayDataType.Float64 => Float64Bytes(raw),
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
        // Every byte helper writes big-endian (Abcd) bytes, and this step rearranges them for the
        // requested order.
        bytes = ApplyOrder(bytes, byteOrder);
        var registers = new ushort[bytes.Length / 2];
        // Each register is read from two consecutive bytes, high byte first. Example: Float32 1.0
        // in Abcd gives bytes 3F 80 00 00 and registers 0x3F80, 0x0000.
        for (var index = 0; index < registers.Length; index++) registers[index] = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(index * 2, 2));
        return registers;
    }

    /// <summary>
    /// Accepts a value only if it lies within a relative tolerance of 1e-12 (at least 1e-12
    /// absolute) of its rounded integer, so 2.5 is rejected while float noise around 255 passes.
    /// The range check runs after rounding.
    /// </summary>
    private static double ToInteger(double value, double minimum, double maximum, string type)
    {
        var nearest = Math.Round(value);
        var tolerance = Math.Max(1, Math.Abs(value)) * 1e-12;
        if (Math.Abs(value - nearest) > tolerance) throw new ArgumentException(type + " 的反向换算结果必须是整数。");
        if (nearest < minimum || nearest > maximum) throw new ArgumentOutOfRangeException(nameof(value), type + " 数值超出允许范围。");
        return nearest;
    }

    /// <summary>
    /// Narrowing to float turns magnitudes beyond float range, such as 1e39, into infinity, which
    /// is rejected. Precision lost in the narrowing is accepted.
    /// </summary>
    private static float ToFiniteSingle(double value)
    {
        var single = (float)value;
        if (!float.IsFinite(single)) throw new ArgumentOutOfRangeException(nameof(value), "Float32 数值超出允许范围。");
        return single;
    }

    private static byte[] UInt16Bytes(ushort value) { var bytes = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(bytes, value); return bytes; }
    private static byte[] Int16Bytes(short value) { var bytes = new byte[2]; BinaryPrimitives.WriteInt16BigEndian(bytes, value); return bytes; }
    private static byte[] UInt32Bytes(uint value) { var bytes = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(bytes, value); return bytes; }
    private static byte[] Int32Bytes(int value) { var bytes = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(bytes, value); return bytes; }
    /// <summary>
    /// Writing the IEEE 754 bit pattern as an Int32 keeps the float's exact bytes in big-endian
    /// order; Float64Bytes does the same with 64 bits.
    /// </summary>
    private static byte[] Float32Bytes(float value) { var bytes = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(bytes, BitConverter.SingleToInt32Bits(value)); return bytes; }
    private static byte[] UInt64Bytes(ulong value) { var bytes = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(bytes, value); return bytes; }
    private static byte[] Int64Bytes(long value) { var bytes = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(bytes, value); return bytes; }
    private static byte[] Float64Bytes(double value) { var bytes = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(bytes, BitConverter.DoubleToInt64Bits(value)); return bytes; }
    private static byte[] ApplyOrder(byte[] source, ByteOrder order) => PointValueCodec.Reorder(source, order);
}
