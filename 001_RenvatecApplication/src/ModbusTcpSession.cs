using System.Diagnostics;
using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>
/// Modbus TCP session: MBAP framing with a transaction id per request. Requests share one gate, so
/// a single transaction is on the wire at a time.
/// </summary>
public sealed class ModbusTcpSession(ITransport transport, TimeSpan timeout, string transportName = "TCP") : IModbusSession, IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private int _transactionId;
    private int _disposeStarted;

    public event Action<TrafficFrame>? TrafficObserved;

    public bool IsConnected => Volatile.Read(ref _disposeStarted) == 0 && transport.IsConnected;

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposeStarted != 0, this);
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        await _gate.WaitAsync(connection.Token).ConfigureAwait(false);
        try { await transport.ConnectAsync(connection.Token).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task<RequestResult> ExecuteAsync(ModbusRequest request, RequestPriority priority, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposeStarted != 0, this);
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        await _gate.WaitAsync(requestCancellation.Token).ConfigureAwait(false);
        var timer = Stopwatch.StartNew();
        var id = Guid.NewGuid().ToString("N")[..8];
        var frame = Array.Empty<byte>();
        try
        {
            var transactionId = (ushort)Interlocked.Increment(ref _transactionId);
            frame = ModbusCodec.EncodeTcp(request, transactionId);
            Observe(new(DateTimeOffset.Now, TrafficDirection.Transmit, transportName, id, frame, null, $"FC {(byte)request.Function:00}"));
            var response = await transport.ExchangeAsync(frame, timeout, requestCancellation.Token).ConfigureAwait(false);
            requestCancellation.Token.ThrowIfCancellationRequested();
            Observe(new(DateTimeOffset.Now, TrafficDirection.Receive, transportName, id, response, timer.Elapsed, "Response"));
            return new RequestResult(ModbusCodec.DecodeTcpResponse(request, transactionId, response), null, timer.Elapsed);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Observe(new(DateTimeOffset.Now, TrafficDirection.Error, transportName, id, frame, timer.Elapsed, exception.Message));
            return new RequestResult(null, exception, timer.Elapsed);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Observe(TrafficFrame frame)
    {
        var subscribers = TrafficObserved;
        if (subscribers is null) return;
        // A throwing listener neither skips the others nor fails the request.
        foreach (var subscriber in subscribers.GetInvocationList())
        {
            try { ((Action<TrafficFrame>)subscriber)(frame); }
            catch (Exception) { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0) return;
        await _shutdown.CancelAsync().ConfigureAwait(false);
        // Waiting for the gate lets a request in flight finish before the transport closes.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await transport.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
            await transport.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            _shutdown.Dispose();
        }
    }
}
