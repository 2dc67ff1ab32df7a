using System.IO.Ports;
using Renvatec.Application;
using Renvatec.Domain;

namespace Renvatec.Infrastructure;

/// <summary>
/// A serial line opened with the settings of a SerialConnectionDefinition. Modbus exchanges read
/// one whole frame; raw exchanges read until the line stays silent for the inter-byte timeout.
/// </summary>
public abstract class SerialTransport : ITransport, IObservedTransport
{
    private readonly SerialConnectionDefinition _definition;
    private readonly string _label;
    private SerialPort? _port;
    private DateTimeOffset _lastExchange = DateTimeOffset.MinValue;

    protected SerialTransport(SerialConnectionDefinition definition, string label)
    {
        _definition = definition;
        _label = label;
    }

    public event Action<TrafficFrame>? TrafficObserved;

    public bool IsConnected => _port?.IsOpen == true;

    public static string[] GetPortNames() => SerialPort.GetPortNames();

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (IsConnected) return Task.CompletedTask;
        var port = new SerialPort(_definition.PortName, _definition.BaudRate, (Parity)_definition.Parity, _definition.DataBits,
            _definition.StopBits switch { SerialStopBits.OnePointFive => StopBits.OnePointFive, SerialStopBits.Two => StopBits.Two, _ => StopBits.One })
        {
            Handshake = (Handshake)_definition.Handshake,
            ReadBufferSize = _definition.ReadBufferSize,
            WriteBufferSize = _definition.WriteBufferSize,
            WriteTimeout = (int)_definition.WriteTimeout.TotalMilliseconds,
        };
        // Lines are opened with DTR and RTS off, so they are set only when asked for; RTS is
        // driven by the driver under RTS handshaking.
        if (_definition.DtrEnable) port.DtrEnable = true;
        if (_definition.RtsEnable && _definition.Handshake is SerialHandshake.None or SerialHandshake.XOnXOff) port.RtsEnable = true;
        port.Open();
        _port = port;
        return Task.CompletedTask;
    }

    public async Task<byte[]> ExchangeAsync(byte[] request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var port = await BeginExchangeAsync(request, cancellationToken).ConfigureAwait(false);
        var deadline = DateTimeOffset.UtcNow + timeout;
        try
        {
            var response = await ReadFrameAsync((buffer, offset, count) => ReadAsync(port, buffer, offset, count, deadline - DateTimeOffset.UtcNow, cancellationToken)).ConfigureAwait(false);
            Observe(TrafficDirection.Receive, response, "Response");
            return response;
        }
        catch (TimeoutException)
        {
            throw new TimeoutException($"{_definition.PortName} 在 {timeout.TotalMilliseconds:F0} ms 内没有完整响应。");
        }
        finally { _lastExchange = DateTimeOffset.UtcNow; }
    }

    /// <summary>
    /// Sends a frame as it is and returns whatever answers it; an empty array means no reply came
    /// within the response timeout.
    /// </summary>
    public async Task<byte[]> ExchangeRawAsync(byte[] frame, TimeSpan responseTimeout, TimeSpan interByteTimeout, CancellationToken cancellationToken)
    {
        await BeginExchangeAsync(frame, cancellationToken).ConfigureAwait(false);
        try { return await ReceiveRawAsync(responseTimeout, interByteTimeout, cancellationToken).ConfigureAwait(false); }
        finally { _lastExchange = DateTimeOffset.UtcNow; }
    }

    /// <summary>
    /// Listens without sending: waits up to the response timeout for a first byte, then collects
    /// bytes until the line has been quiet for the inter-byte timeout.
    /// </summary>
    public async Task<byte[]> ReceiveRawAsync(TimeSpan responseTimeout, TimeSpan interByteTimeout, CancellationToken cancellationToken)
    {
        var port = _port ?? throw new InvalidOperationException("串口尚未打开。");
        var received = new List<byte>();
        var buffer = new byte[256];
        var wait = responseTimeout;
        while (true)
        {
            try
            {
                var count = await ReadAsync(port, buffer, 0, buffer.Length, wait, cancellationToken).ConfigureAwait(false);
                received.AddRange(buffer.AsSpan(0, count));
            }
            catch (TimeoutException)
            {
                break;
            }
            wait = interByteTimeout;
        }
        if (received.Count > 0) Observe(TrafficDirection.Receive, received.ToArray(), "Raw");
        return received.ToArray();
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        var port = _port;
        _port = null;
        if (port is not null)
        {
            if (port.IsOpen) port.Close();
            port.Dispose();
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);

    protected abstract Task<byte[]> ReadFrameAsync(Func<byte[], int, int, Task<int>> read);

    /// <summary>
    /// A blocking read on a thread of its own, so waiting on the line never holds up the thread
    /// pool, bounded by the port's read timeout in slices of at most 200 ms so cancellation is seen
    /// promptly; running out of time throws TimeoutException.
    /// </summary>
    private static Task<int> ReadAsync(SerialPort port, byte[] buffer, int offset, int count, TimeSpan wait, CancellationToken cancellationToken) =>
        Task.Factory.StartNew(() =>
        {
            var deadline = DateTimeOffset.UtcNow + wait;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var remaining = deadline - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero) throw new TimeoutException();
                port.ReadTimeout = Math.Clamp((int)Math.Ceiling(remaining.TotalMilliseconds), 1, 200);
                try { return port.Read(buffer, offset, count); }
                catch (TimeoutException) { }
            }
        }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    private async Task<SerialPort> BeginExchangeAsync(byte[] frame, CancellationToken cancellationToken)
    {
        var port = _port ?? throw new InvalidOperationException("串口尚未打开。");
        // The configured request interval is kept between the end of one exchange and the next.
        var idle = _lastExchange + _definition.RequestInterval - DateTimeOffset.UtcNow;
        if (idle > TimeSpan.Zero) await Task.Delay(idle, cancellationToken).ConfigureAwait(false);
        // Bytes left over from an earlier, late reply would be taken for this one's answer.
        port.DiscardInBuffer();
        Observe(TrafficDirection.Transmit, frame, "Request");
        await port.BaseStream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await port.BaseStream.FlushAsync(cancellationToken).ConfigureAwait(false);
        return port;
    }

    private void Observe(TrafficDirection direction, byte[] frame, string detail) =>
        TrafficObserved?.Invoke(new TrafficFrame(DateTimeOffset.Now, direction, _label, "", frame, null, detail));
}

public sealed class SerialRtuTransport(SerialConnectionDefinition definition) : SerialTransport(definition, "RTU")
{
    protected override Task<byte[]> ReadFrameAsync(Func<byte[], int, int, Task<int>> read) => ModbusFrameReader.ReadRtuAsync(read);
}

public sealed class SerialAsciiTransport(SerialConnectionDefinition definition) : SerialTransport(definition, "ASCII")
{
    protected override Task<byte[]> ReadFrameAsync(Func<byte[], int, int, Task<int>> read) => ModbusFrameReader.ReadAsciiAsync(read);
}
