/*
 * Computes a 16-bit CRC (start value 0xFFFF, reflected polynomial 0xA001) and checks frames that
 * end in that CRC.
 */
namespace Renvatec.Protocol;

public static class Crc16
{
    public static ushort Compute(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) == 0 ? (ushort)(crc >> 1) : (ushort)((crc >> 1) ^ 0xA001);
            }
        }

        return crc;
    }

    public static bool IsValid(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 4) return false;
        var crc = Compute(frame[..^2]);
        // The trailing CRC is stored low byte first, then high byte.
        return frame[^2] == (byte)crc && frame[^1] == (byte)(crc >> 8);
    }
}
