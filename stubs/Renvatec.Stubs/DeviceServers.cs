// Part of the Modbus slave stand-in: serves the slave over TCP and UDP on 127.0.0.1.
using System.Net;
using System.Net.Sockets;

namespace Renvatec.Stubs;

/// <summary>
/// Collects bytes from a stream and cuts complete request frames out of them.
/// </summary>
public sealed class FrameSplitter(StubFraming framing)
{
    private readonly List<byte> _buffer = [];

    public IEnumerable<byte[]> Add(ReadOnlySpan<byte> data)
    {
        _buffer.AddRange(data);
        var frames = new List<byte[]>();
        while (true)
        {
            // RTU requests are cut by the length their function code implies, whereas the Modbus
            // RTU standard ends a frame after a silence of 3.5 character times; this stub never
            // looks at timing on stream input.
            var length = framing switch
            {
                StubFraming.Mbap => _buffer.Count >= 6 && _buffer.Count >= 6 + (_buffer[4] << 8 | _buffer[5]) ? 6 + (_buffer[4] << 8 | _buffer[5]) : 0,
                StubFraming.Rtu => Framing.RtuRequestLength(_buffer),
                _ => _buffer.IndexOf((byte)'\n') + 1
            };
            if (length == 0) return frames;
            frames.Add(_buffer.GetRange(0, length).ToArray());
            _buffer.RemoveRange(0, length);
        }
    }

    public void Clear() => _buffer.Clear();
}

public sealed class TcpDeviceServer : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _accept;

    public TcpDeviceServer(ModbusSlave slave, StubFraming framing, int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accept = AcceptAsync(slave, framing);
    }

    public int Port { get; }

    private async Task AcceptAsync(ModbusSlave slave, StubFraming framing)
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                _ = ServeAsync(client, slave, framing);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ServeAsync(TcpClient client, ModbusSlave slave, StubFraming framing)
    {
        using var _ = client;
        var stream = client.GetStream();
        var splitter = new FrameSplitter(framing);
        var buffer = new byte[1024];
        try
        {
            int count;
            while ((count = await stream.ReadAsync(buffer, _stop.Token)) > 0)
                foreach (var request in splitter.Add(buffer.AsSpan(0, count)))
                    if (Framing.Answer(slave, framing, request) is { } response) await stream.WriteAsync(response, _stop.Token);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException) { }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _accept;
    }
}

public sealed class UdpDeviceServer : IAsyncDisposable
{
    private readonly UdpClient _socket;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public UdpDeviceServer(ModbusSlave slave, StubFraming framing, int port = 0)
    {
        _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;
        _loop = ServeAsync(slave, framing);
    }

    public int Port { get; }

    private async Task ServeAsync(ModbusSlave slave, StubFraming framing)
    {
        try
        {
            while (true)
            {
                var datagram = await _socket.ReceiveAsync(_stop.Token);
                if (Framing.Answer(slave, framing, datagram.Buffer) is { } response)
                    await _socket.SendAsync(response, datagram.RemoteEndPoint, _stop.Token);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _loop;
        _socket.Dispose();
    }
}
