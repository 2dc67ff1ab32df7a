/*
 * Reads the Modbus function code out of a captured frame by choosing a byte position from the
 * transport label. MBAP frames carry it at byte 7 and RTU frames at byte 1. ASCII frames are first
 * hex-decoded from between ':' and CRLF, then read at byte 1.
 */
using System.Globalization;
using System.Buffers.Binary;
using System.Text;

namespace Renvatec.Application;

public sealed record TrafficProtocolField(string Section, string Field, string Value);

public static partial class TrafficFrameDecoder
{
    public static string GetFunctionCode(TrafficFrame traffic) => GetFunctionCode(traffic.Transport, traffic.Frame);
    public static string GetFunctionCode(string transport, ReadOnlySpan<byte> frame)
    {
        var code = Format(transport) switch
        {
            WireFormat.Mbap when frame.Length >= 8 => frame[7],
            WireFormat.Rtu when frame.Length >= 2 => frame[1],
            WireFormat.Ascii when TryAscii(frame, out var binary) => binary[1],
            _ => -1
        };
        // The 0x7F mask strips the exception-response bit, so 0x83 is reported as "03". An empty
        // string means no code could be read.
        return code < 0 ? "" : (code & 0x7F).ToString("X2", CultureInfo.InvariantCulture);
    }

    public static IReadOnlyList<TrafficProtocolField> Describe(TrafficFrame traffic) => Describe(
        traffic.Transport, traffic.Direction, traffic.Frame, traffic.Detail);

    private enum WireFormat { Unknown, Mbap, Rtu, Ascii }

    private static string Hex(ReadOnlySpan<byte> data) => BitConverter.ToString(data.ToArray()).Replace('-', ' ');
    private static bool TryAscii(ReadOnlySpan<byte> frame, out byte[] binary)
    {
        binary = [];
        // An ASCII frame must be 11 to 513 bytes, start with ':' and end with CR LF; the hex
        // payload is everything in between.
        if (frame.Length < 11 || frame.Length > 513 || frame[0] != (byte)':' ||
            frame[^2] != (byte)'\r' || frame[^1] != (byte)'\n') return false;
        try { binary = Convert.FromHexString(Encoding.ASCII.GetString(frame[1..^2])); }
        catch (FormatException) { return false; }
        // Requiring at least 4 decoded bytes keeps binary[1] in range for GetFunctionCode.
        return binary.Length >= 4;
    }

    /// <summary>
    /// Matching is case-insensitive after upper-casing. An unlisted label maps to Unknown, which
    /// makes GetFunctionCode return an empty string.
    /// </summary>
    private static WireFormat Format(string transport) => transport.ToUpperInvariant() switch
    {
        "TCP" or "UDP" => WireFormat.Mbap,
        "RTU" or "RTU/TCP" or "RTU OVER TCP" => WireFormat.Rtu,
        "ASCII" or "ASCII/TCP" or "ASCII/UDP" or "ASCII OVER TCP" or "ASCII OVER UDP" => WireFormat.Ascii,
        _ => WireFormat.Unknown
    };
}
