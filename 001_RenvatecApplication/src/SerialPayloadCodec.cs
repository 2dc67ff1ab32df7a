/*
 * Converts serial payloads between bytes and text in three forms and checks received bytes against
 * an expected pattern. The hex form is space-separated pairs. The ASCII form goes through
 * Encoding.ASCII. The mixed form is printable ASCII with \r, \n, \t, \\ and \xNN escapes, and
 * Format's mixed output is text ParseEscaped reads back to the same bytes for any non-empty input.
 * SerialResponseMatcher compares by exact equality, prefix, substring search, or bitwise mask.
 * Invalid input raises ArgumentException.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Renvatec.Domain;

namespace Renvatec.Application;

public static class SerialPayloadCodec
{
    /// <summary>
    /// Encoding.ASCII turns characters above 0x7F into '?', and empty text gives an empty array;
    /// the hex and mixed branches reject both cases.
    /// </summary>
    public static byte[] Parse(string text, SerialPayloadFormat format) => format switch
    {
        SerialPayloadFormat.Hex => ParseHex(text),
        SerialPayloadFormat.Ascii => Encoding.ASCII.GetBytes(text),
        SerialPayloadFormat.Mixed => ParseEscaped(text),
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    /// <summary>
    /// Hex output pairs the digits, e.g. bytes 0x01 0xAB become "01 AB".
    /// </summary>
    public static string Format(ReadOnlySpan<byte> data, SerialPayloadFormat format) => format switch
    {
        SerialPayloadFormat.Hex => string.Join(" ", Convert.ToHexString(data).Chunk(2).Select(chunk => new string(chunk))),
        SerialPayloadFormat.Ascii => Encoding.ASCII.GetString(data),
        SerialPayloadFormat.Mixed => FormatMixed(data),
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    private static byte[] ParseHex(string text)
    {
        // Whitespace, '-' and ':' are dropped, so "01-AB", "01:ab" and "01 ab" all parse to the
        // same two bytes.
        var compact = new string(text.Where(character => !char.IsWhiteSpace(character) && character != '-' && character != ':').ToArray());
        if (compact.Length == 0 || compact.Length % 2 != 0) throw new ArgumentException("十六进制内容必须包含完整字节。");
        // FormatException is rethrown as ArgumentException so callers handle one exception type
        // for all bad input.
        try { return Convert.FromHexString(compact); }
        catch (FormatException) { throw new ArgumentException("内容包含无效十六进制字符。"); }
    }

    private static byte[] ParseEscaped(string text)
    {
        var bytes = new List<byte>();
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] != '\\')
            {
                // Rejected rather than cast, since the byte cast would silently truncate the
                // character.
                if (text[index] > 0x7F) throw new ArgumentException("混合模式普通字符必须是 ASCII；二进制字节请使用 \\xNN。");
                bytes.Add((byte)text[index]);
                continue;
            }
            // A lone trailing backslash is an error.
            if (++index >= text.Length) throw new ArgumentException("转义符后缺少内容。");
            switch (text[index])
            {
                case 'r': bytes.Add(0x0D); break;
                case 'n': bytes.Add(0x0A); break;
                case 't': bytes.Add(0x09); break;
                case '\\': bytes.Add(0x5C); break;
                case 'x':
                    // Exactly two hex digits must follow \x, with no surrounding white space, and
                    // any later characters are read as plain text.
                    if (index + 2 >= text.Length || !byte.TryParse(text.AsSpan(index + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var escapedByte))
                        throw new ArgumentException("\\x 后必须填写两个十六进制字符。");
                    bytes.Add(escapedByte);
                    // Skips the two digits; the loop's own increment then moves past them, so
                    // "A\x0D" gives 0x41 0x0D.
                    index += 2;
                    break;
                default: throw new ArgumentException($"不支持的转义序列 \\{text[index]}。");
            }
        }
        if (bytes.Count == 0) throw new ArgumentException("报文不能为空。");
        return bytes.ToArray();
    }

    private static string FormatMixed(ReadOnlySpan<byte> data)
    {
        var builder = new StringBuilder();
        foreach (var value in data)
        {
            // A backslash byte is written as \x5C so parsing does not read it as the start of an
            // escape; 0x41 0x0D 0x5C becomes "A\x0D\x5C".
            if (value is >= 0x20 and <= 0x7E and not (byte)'\\') builder.Append((char)value);
            else builder.Append($"\\x{value:X2}");
        }
        return builder.ToString();
    }
}

public static class SerialResponseMatcher
{
    public static bool IsMatch(ReadOnlySpan<byte> actual, ReadOnlySpan<byte> expected, SerialMatchMode mode, ReadOnlySpan<byte> mask = default) => mode switch
    {
        SerialMatchMode.Exact => actual.SequenceEqual(expected),
        SerialMatchMode.Prefix => actual.StartsWith(expected),
        SerialMatchMode.Contains => Contains(actual, expected),
        SerialMatchMode.Masked => Masked(actual, expected, mask),
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    private static bool Contains(ReadOnlySpan<byte> actual, ReadOnlySpan<byte> expected)
    {
        // An empty pattern never matches here, whereas Prefix with an empty pattern always
        // matches.
        if (expected.Length == 0) return false;
        // If actual is shorter than expected the loop does not run and the result is false.
        for (var offset = 0; offset <= actual.Length - expected.Length; offset++)
            if (actual.Slice(offset, expected.Length).SequenceEqual(expected)) return true;
        return false;
    }

    private static bool Masked(ReadOnlySpan<byte> actual, ReadOnlySpan<byte> expected, ReadOnlySpan<byte> mask)
    {
        // Unequal lengths throw instead of returning false.
        if (actual.Length != expected.Length || mask.Length != expected.Length)
            throw new ArgumentException("掩码、期望报文和实际报文长度必须一致。");
        for (var index = 0; index < actual.Length; index++)
            if ((actual[index] & mask[index]) != (expected[index] & mask[index])) return false;
        return true;
    }
}
