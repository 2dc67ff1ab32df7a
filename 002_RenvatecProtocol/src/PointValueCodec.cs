/*
 * Converts between raw Modbus register bytes and engineering values for showing and writing
 * points. Decode copies the device bytes into big-endian order with Reorder and reads the typed
 * raw number. It then applies raw * scale + offset and returns hex text, raw text and the scaled
 * result. Encode runs the inverse for integer types: it checks that the reversed raw value is
 * whole and in range, writes it big-endian, reorders it into device order and splits it into
 * 16-bit registers. Float types go to DataValueEncoder. The remaining helpers say which byte
 * orders apply at each register width and how to label them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renvatec.Protocol;

public static class PointValueCodec
{
    /// <summary>
    /// With no scaling, offset or fixed decimal places, the decoded raw text is returned unchanged
    /// so an identity conversion shows exactly what was read; otherwise formatting goes to
    /// engineering.Format.
    /// </summary>
    public static string FormatEngineering(
        string rawValue,
        EngineeringNumber engineering,
        decimal scale,
        decimal offset,
        int? decimalPlaces = null)
        => scale == 1m && offset == 0m && decimalPlaces is null
            ? rawValue
            : engineering.Format(decimalPlaces);

    /// <summary>
    /// Every type except the two float types counts as an integer here.
    /// </summary>
    public static bool IsInteger(DisplayDataType type)
        => type is not DisplayDataType.Float32 and not DisplayDataType.Float64;

    /// <summary>
    /// A single-register type only has the within-word byte swap to choose, so it gets just two
    /// orders.
    /// </summary>
    public static IReadOnlyList<ByteOrder> ByteOrdersFor(DisplayDataType type)
        => DataValueEncoder.RegisterWidth(type) == 1
            ? [ByteOrder.Abcd, ByteOrder.Badc]
            : Enum.GetValues<ByteOrder>();

    public static ByteOrder NormalizeByteOrder(DisplayDataType type, ByteOrder order)
    {
        if (!Enum.IsDefined(order)) throw new ArgumentOutOfRangeException(nameof(order));
        // For one register only the byte swap matters: Cdab collapses to Abcd and Dcba to Badc,
        // e.g. Int16 with Dcba becomes Badc.
        return DataValueEncoder.RegisterWidth(type) == 1
            ? order is ByteOrder.Abcd or ByteOrder.Cdab ? ByteOrder.Abcd : ByteOrder.Badc
            : order;
    }

    /// <summary>
    /// Two-register types use the enum name, e.g. "CDAB". Wider types spell out eight bytes, where
    /// Cdab swaps the two four-byte halves ("EFGHABCD") to match the half swap in Reorder.
    /// </summary>
    public static string OrderLabel(DisplayDataType type, ByteOrder order) => DataValueEncoder.RegisterWidth(type) switch
    {
        1 => NormalizeByteOrder(type, order) == ByteOrder.Abcd ? "AB" : "BA",
        2 => order.ToString().ToUpperInvariant(),
        _ => order switch
        {
            ByteOrder.Abcd => "ABCDEFGH",
            ByteOrder.Badc => "BADCFEHG",
            ByteOrder.Cdab => "EFGHABCD",
            ByteOrder.Dcba => "HGFEDCBA",
            _ => throw new ArgumentOutOfRangeException(nameof(order))
        }
    };

    public static byte[] Reorder(ReadOnlySpan<byte> source, ByteOrder order)
    {
        if (!Enum.IsDefined(order)) throw new ArgumentOutOfRangeException(nameof(order));
        if (source.Length is not 2 and not 4 and not 8)
            throw new ArgumentException("Expected 1, 2 or 4 registers.", nameof(source));
        // Work on a copy so the caller's bytes are never changed.
        var result = source.ToArray();
        if (source.Length == 2)
        {
            // With two bytes, Badc and Dcba both swap the pair, while Abcd and Cdab leave it as
            // is.
            if (order is ByteOrder.Badc or ByteOrder.Dcba)
                (result[0], result[1]) = (result[1], result[0]);
            return result;
        }

        if (order == ByteOrder.Abcd) return result;
        if (order == ByteOrder.Dcba)
        {
            Array.Reverse(result);
            return result;
        }
        // Swaps the bytes inside each 16-bit word: positions A B C D become B A D C.
        if (order == ByteOrder.Badc)
        {
            for (var i = 0; i < result.Length; i += 2)
                (result[i], result[i + 1]) = (result[i + 1], result[i]);
            return result;
        }

        // The only order left is Cdab, which swaps the two halves: four bytes AB CD become CD AB,
        // and eight bytes trade four-byte halves without reversing the words inside them. Each
        // branch here is its own inverse, so Encode can reuse this method to go back to device
        // order.
        var half = result.Length / 2;
        var output = new byte[result.Length];
        result.AsSpan(half).CopyTo(output);
        result.AsSpan(0, half).CopyTo(output.AsSpan(half));
        return output;
    }

    public static PointDecodedValue Decode(
        ReadOnlySpan<byte> data, DisplayDataType type, ByteOrder order, decimal scale, decimal engineeringOffset)
    {
        // Needs exactly two bytes per register of the chosen type.
        if (data.Length != DataValueEncoder.RegisterWidth(type) * 2)
            throw new ArgumentException("寄存器数量与解析类型不匹配。", nameof(data));
        var ordered = Reorder(data, order);
        // The hex text shows the bytes as received, before reordering, grouped per register: bytes
        // 12 34 56 78 give "1234 5678".
        var hex = string.Join(" ", Convert.ToHexString(data).Chunk(4).Select(chars => new string(chars)));
        if (IsInteger(type))
        {
            var raw = type switch
            {
                DisplayDataType.UInt16 => (decimal)BinaryPrimitives.ReadUInt16BigEndian(ordered),
                DisplayDataType.Int16 => (decimal)BinaryPrimitives.ReadInt16BigEndian(ordered),
                DisplayDataType.UInt32 => (decimal)BinaryPrimitives.ReadUInt32BigEndian(ordered),
                DisplayDataType.Int32 => (decimal)BinaryPrimitives.ReadInt32BigEndian(ordered),
                DisplayDataType.UInt64 => (decimal)BinaryPrimitives.ReadUInt64BigEndian(ordered),
                DisplayDataType.Int64 => (decimal)BinaryPrimitives.ReadInt64BigEndian(ordered),
                _ => throw new ArgumentOutOfRangeException(nameof(type))
            };
            // Integers are scaled in decimal, so 64-bit values keep every digit; raw 1234 with
            // scale 0.1 and offset -5 gives 118.4, which is returned both as a decimal and as a
            // double.
            var value = raw * scale + engineeringOffset;
            return new(hex, raw.ToString("G29", CultureInfo.InvariantCulture),
                new(value, (double)value));
        }
        var rawFloat = type == DisplayDataType.Float32
            ? BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(ordered))
            : BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(ordered));
        // Floats are scaled in double; a Float32 is widened first.
        var converted = rawFloat * (double)scale + (double)engineeringOffset;
        // NaN or infinite bit patterns, or a scaling that overflows, throw instead of producing a
        // display value.
        if (!double.IsFinite(rawFloat) || !double.IsFinite(converted))
            throw new ArgumentException("解析结果不是有限数值。");
        // G9 and G17 are round-trip precisions for float and double.
        var rawText = rawFloat.ToString(type == DisplayDataType.Float32 ? "G9" : "G17", CultureInfo.InvariantCulture);
        // For floats the decimal part is left at default and only the double carries the value.
        return new(hex, rawText, new(default, converted));
    }

    public static ushort[] Encode(string input, DisplayDataType type, ByteOrder order, decimal scale, decimal engineeringOffset)
    {
        // A zero scale is rejected for both paths because the inverse divides by it.
        if (scale == 0m)
            throw new ArgumentException("Scale 必须是非零有限数值。", nameof(scale));
        if (!IsInteger(type))
            return DataValueEncoder.EncodeEngineeringValue(
                input, type, order, (double)scale, (double)engineeringOffset);
        // Parsing uses the invariant culture and allows exponents. A result of zero is rejected
        // when the part before any exponent holds a nonzero digit, so a tiny nonzero entry is not
        // silently written as 0.
        if (!decimal.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || value == 0m && input.Split(['e', 'E'], 2)[0].Any(c => c is >= '1' and <= '9'))
            throw new ArgumentException("请输入有效数值，使用小数点作为小数分隔符。", nameof(input));
        decimal raw;
        try
        {
            // Inverse of Decode: 118.4 with scale 0.1 and offset -5 gives 1234. A huge value with
            // a tiny scale can overflow decimal, and that is reported as a range error.
            raw = (value - engineeringOffset) / scale;
        }
        catch (OverflowException)
        {
            throw new ArgumentOutOfRangeException("value", $"{type} 数值超出允许范围。");
        }
        // Fractions are rejected, not rounded: 118.45 under the same scale and offset gives 1234.5
        // and throws.
        if (decimal.Truncate(raw) != raw)
            throw new ArgumentException($"{type} 的反向换算结果必须是整数。");
        // Inclusive bounds of each integer type, expressed as decimals.
        var range = type switch
        {
            DisplayDataType.UInt16 => (0m, 65535m),
            DisplayDataType.Int16 => (-32768m, 32767m),
            DisplayDataType.UInt32 => (0m, uint.MaxValue),
            DisplayDataType.Int32 => (int.MinValue, int.MaxValue),
            DisplayDataType.UInt64 => (0m, ulong.MaxValue),
            DisplayDataType.Int64 => (long.MinValue, long.MaxValue),
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
        if (raw < range.Item1 || raw > range.Item2)
            throw new ArgumentOutOfRangeException("value", $"{type} 数值超出允许范围。");
        var bytes = new byte[DataValueEncoder.RegisterWidth(type) * 2];
        switch (type)
        {
            case DisplayDataType.UInt16:
                BinaryPrimitives.WriteUInt16BigEndian(bytes, (ushort)raw); break;
            case DisplayDataType.Int16:
                BinaryPrimitives.WriteInt16BigEndian(bytes, (short)raw); break;
            case DisplayDataType.UInt32:
                BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)raw); break;
            case DisplayDataType.Int32:
                BinaryPrimitives.WriteInt32BigEndian(bytes, (int)raw); break;
            case DisplayDataType.UInt64:
                BinaryPrimitives.WriteUInt64BigEndian(bytes, (ulong)raw); break;
            case DisplayDataType.Int64:
                BinaryPrimitives.WriteInt64BigEndian(bytes, (long)raw); break;
        }
        // Reorder takes the big-endian bytes back to device order, and each byte pair, first
        // register first, is then read as one register.
        var ordered = Reorder(bytes, order);
        return Enumerable.Range(0, ordered.Length / 2)
            .Select(i => BinaryPrimitives.ReadUInt16BigEndian(ordered.AsSpan(i * 2, 2)))
            .ToArray();
    }
}
