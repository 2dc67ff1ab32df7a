namespace Renvatec.Infrastructure;

/// <summary>
/// Reads one response frame from a byte source. RTU frames carry no length, so the length is
/// predicted from the function code; ASCII frames end with CRLF.
/// </summary>
internal static class ModbusFrameReader
{
    public static async Task<byte[]> ReadRtuAsync(Func<byte[], int, int, Task<int>> read)
    {
        var frame = new List<byte>(256);
        await FillAsync(frame, 3, read).ConfigureAwait(false);
        var function = frame[1];
        // Exception replies are five bytes; reads carry a byte count; write echoes are eight bytes.
        var length = (function & 0x80) != 0 ? 5
            : function is >= 1 and <= 4 ? 5 + frame[2]
            : 8;
        await FillAsync(frame, length, read).ConfigureAwait(false);
        return frame.ToArray();
    }

    public static async Task<byte[]> ReadAsciiAsync(Func<byte[], int, int, Task<int>> read)
    {
        var frame = new List<byte>(64);
        // Bytes before the leading colon are line noise and are dropped.
        while (frame.Count < 513 && (frame.Count < 2 || frame[^1] != '\n'))
        {
            await FillAsync(frame, frame.Count + 1, read).ConfigureAwait(false);
            if (frame.Count == 1 && frame[0] != ':') frame.Clear();
        }
        return frame.ToArray();
    }

    private static async Task FillAsync(List<byte> frame, int length, Func<byte[], int, int, Task<int>> read)
    {
        var buffer = new byte[256];
        while (frame.Count < length)
        {
            var count = await read(buffer, 0, Math.Min(buffer.Length, length - frame.Count)).ConfigureAwait(false);
            if (count == 0) throw new IOException("连接已被对端关闭。");
            frame.AddRange(buffer.AsSpan(0, count));
        }
    }
}
