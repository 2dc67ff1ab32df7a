// Part of the Modbus slave stand-in: wraps the slave's PDUs in MBAP, RTU or ASCII frames.
using System.Buffers.Binary;
using System.Text;
using Renvatec.Protocol;

namespace Renvatec.Stubs;

public enum StubFraming { Mbap, Rtu, Ascii }

public static class Framing
{
    /// <summary>
    /// Answers one complete request frame, or returns null when the frame is damaged or not for
    /// this device, as a real slave stays silent then.
    /// </summary>
    public static byte[]? Answer(ModbusSlave slave, StubFraming framing, byte[] request)
    {
        switch (framing)
        {
            case StubFraming.Mbap:
                if (request.Length < 8 || BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(4)) != request.Length - 6) return null;
                var pdu = slave.Process(request[6], request.AsSpan(7));
                if (pdu is null) return null;
                var header = request[..7];
                BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)(pdu.Length + 1));
                return [.. header, .. pdu];
            case StubFraming.Rtu:
                if (!Crc16.IsValid(request)) return null;
                var rtu = slave.Process(request[0], request.AsSpan(1, request.Length - 3));
                if (rtu is null) return null;
                byte[] body = [request[0], .. rtu];
                var crc = Crc16.Compute(body);
                return [.. body, (byte)crc, (byte)(crc >> 8)];
            default:
                var text = Encoding.ASCII.GetString(request).Trim();
                if (!text.StartsWith(':')) return null;
                byte[] binary;
                try { binary = Convert.FromHexString(text[1..]); } catch (FormatException) { return null; }
                if (binary.Length < 3 || Lrc(binary.AsSpan(0, binary.Length - 1)) != binary[^1]) return null;
                var ascii = slave.Process(binary[0], binary.AsSpan(1, binary.Length - 2));
                if (ascii is null) return null;
                byte[] reply = [binary[0], .. ascii];
                return Encoding.ASCII.GetBytes(":" + Convert.ToHexString([.. reply, Lrc(reply)]) + "\r\n");
        }
    }

    /// <summary>
    /// Length of the RTU request at the start of buffer, or 0 while it is still incomplete.
    /// </summary>
    public static int RtuRequestLength(IReadOnlyList<byte> buffer)
    {
        if (buffer.Count < 2) return 0;
        var length = buffer[1] is 15 or 16 ? (buffer.Count < 7 ? int.MaxValue : 9 + buffer[6]) : 8;
        return buffer.Count >= length ? length : 0;
    }

    private static byte Lrc(ReadOnlySpan<byte> data)
    {
        byte sum = 0;
        foreach (var value in data) sum += value;
        return (byte)-sum;
    }
}
