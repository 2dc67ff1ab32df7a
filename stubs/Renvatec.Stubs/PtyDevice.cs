// Part of the Modbus slave stand-in: the device on a serial line, as a Linux pseudo-terminal.
// The program opens SlavePath; the device answers only while the line's baud rate and stop bits
// (read with tcgetattr on the master) match its own, as a real device at other settings would not.
using System.Runtime.InteropServices;
using System.Text;

namespace Renvatec.Stubs;

public sealed class PtyDevice : IDisposable
{
    private const int OpenReadWrite = 2, OpenNoControllingTerminal = 0x100, StopBitsFlag = 0x40, ControlFlagsOffset = 8;
    private static readonly Dictionary<int, uint> SpeedCodes = new()
    {
        [1200] = 9, [2400] = 11, [4800] = 12, [9600] = 13, [19200] = 14, [38400] = 15, [57600] = 0x1001, [115200] = 0x1002
    };
    private readonly int _master;
    private readonly int _slave;
    private readonly uint _speed;
    private readonly bool _twoStopBits;
    private readonly Thread _thread;
    private volatile bool _stopped;

    public PtyDevice(ModbusSlave slave, StubFraming framing, int baudRate, bool twoStopBits = false)
    {
        _speed = SpeedCodes[baudRate];
        _twoStopBits = twoStopBits;
        _master = posix_openpt(OpenReadWrite | OpenNoControllingTerminal);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0) throw new IOException("无法创建伪终端。");
        var name = new byte[128];
        if (ptsname_r(_master, name, (nuint)name.Length) != 0) throw new IOException("无法取得伪终端路径。");
        SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        // The device keeps the slave side open so the line and its settings outlive each program
        // connection; raw mode stops the line discipline from echoing replies back.
        _slave = open(SlavePath, OpenReadWrite | OpenNoControllingTerminal);
        var termios = new byte[128];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);
        _thread = new Thread(() => Serve(slave, framing)) { IsBackground = true };
        _thread.Start();
    }

    public string SlavePath { get; }

    private void Serve(ModbusSlave slave, StubFraming framing)
    {
        var splitter = new FrameSplitter(framing);
        var buffer = new byte[512];
        var lastByte = Environment.TickCount64;
        while (!_stopped)
        {
            var poll = new PollFd { Fd = _master, Events = 1 };
            if (poll_(ref poll, 1, 50) <= 0 || (poll.Revents & 1) == 0) continue;
            var count = (int)read(_master, buffer, buffer.Length);
            if (count <= 0) continue;
            // A pause of more than 100 ms ends whatever partial frame was collected.
            if (Environment.TickCount64 - lastByte > 100) splitter.Clear();
            lastByte = Environment.TickCount64;
            foreach (var request in splitter.Add(buffer.AsSpan(0, count)))
            {
                if (!LineMatches()) continue;
                if (Framing.Answer(slave, framing, request) is { } response) write(_master, response, response.Length);
            }
        }
    }

    private bool LineMatches()
    {
        var termios = new byte[128];
        if (tcgetattr(_master, termios) != 0) return false;
        var twoStopBits = (BitConverter.ToUInt32(termios, ControlFlagsOffset) & StopBitsFlag) != 0;
        return cfgetospeed(termios) == _speed && twoStopBits == _twoStopBits;
    }

    public void Dispose()
    {
        _stopped = true;
        _thread.Join();
        close(_slave);
        close(_master);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern int ptsname_r(int fd, byte[] buffer, nuint length);
    [DllImport("libc")] private static extern int open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern uint cfgetospeed(byte[] termios);
    [DllImport("libc", EntryPoint = "poll")] private static extern int poll_(ref PollFd fds, nuint count, int timeout);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
}
