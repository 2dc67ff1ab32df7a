/*
 * Sends Modbus requests over one transport, one at a time, as RTU or ASCII frames, times each
 * exchange and reports its traffic to subscribers. Connect and execute calls share a single-slot
 * semaphore, and each links its caller's token with a shutdown token so that disposal cancels
 * queued and in-flight work. A lock guards the lifecycle state. Disposal marks the session, waits
 * for the connect task and any counted operations to finish, then disconnects and disposes the
 * transport. Exchange failures other than cancellation are returned inside the result rather than
 * thrown.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed class ModbusEncodedSession(
    ITransport transport,
    TimeSpan timeout,
    ModbusWireFormat format,
    string label) : IModbusSession, IAsyncDisposable
{
    /// <summary>
    /// Only one connect or exchange holds the transport at a time; each releases it in a finally
    /// block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Guards the connect, dispose and drain fields and the operation count, so no new operation
    /// can be counted after disposal has read the count.
    /// </summary>
    private readonly object _lifecycleSync = new();
    private Task? _connectTask;
    private Task? _disposeTask;
    private TaskCompletionSource? _operationsDrained;
    private int _activeOperations;
    private int _disposeStarted;
    public event Action<TrafficFrame>? TrafficObserved;
    /// <summary>
    /// Reports false as soon as disposal starts, whatever the transport says.
    /// </summary>
    public bool IsConnected => Volatile.Read(ref _disposeStarted) == 0 && transport.IsConnected;

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        lock (_lifecycleSync)
        {
            ObjectDisposedException.ThrowIf(_disposeStarted != 0, this);
            cancellationToken.ThrowIfCancellationRequested();
            var connection = _connectTask;
            // A running connect is shared: a later caller's token only abandons its own wait. A
            // completed or faulted task is replaced by a new attempt.
            if (connection is not null && !connection.IsCompleted)
                return connection.WaitAsync(cancellationToken);
            return _connectTask = ConnectCoreAsync(cancellationToken);
        }
    }

    private async Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        using var connectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _shutdown.Token);
        await _gate.WaitAsync(connectionCancellation.Token).ConfigureAwait(false);
        try
        {
            // Re-checked after the gate wait and after the transport call, so a cancellation the
            // transport ignored still faults the connect.
            connectionCancellation.Token.ThrowIfCancellationRequested();
            await transport.ConnectAsync(connectionCancellation.Token).ConfigureAwait(false);
            connectionCancellation.Token.ThrowIfCancellationRequested();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<RequestResult> ExecuteAsync(ModbusRequest request, RequestPriority priority,
        CancellationToken cancellationToken)
    {
        CancellationTokenSource requestCancellation;
        lock (_lifecycleSync)
        {
            ObjectDisposedException.ThrowIf(_disposeStarted != 0, this);
            cancellationToken.ThrowIfCancellationRequested();
            requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, _shutdown.Token);
            // The outer finally undoes this count even when the gate wait is cancelled.
            _activeOperations++;
        }
        try
        {
        using (requestCancellation)
        {
        await _gate.WaitAsync(requestCancellation.Token).ConfigureAwait(false);
        var timer = Stopwatch.StartNew();
        // The first 8 hex characters of a GUID serve as the correlation id for every frame of this
        // exchange.
        var id = Guid.NewGuid().ToString("N")[..8];
        var frame = Array.Empty<byte>();
        var observedTransport = transport as IObservedTransport;
        // Restamps frames the transport reports with this exchange's id and elapsed time. It is
        // attached after the gate is taken and removed before the gate is released.
        void Observe(TrafficFrame observed)
        {
            ObserveTraffic(observed with
            {
                CorrelationId = id,
                Elapsed = timer.Elapsed
            });
        }
        if (observedTransport is not null)
            observedTransport.TrafficObserved += Observe;
        try
        {
            requestCancellation.Token.ThrowIfCancellationRequested();
            frame = format == ModbusWireFormat.Rtu
                ? ModbusCodec.EncodeRtu(request)
                : ModbusCodec.EncodeAscii(request);
            // When the transport reports its own traffic, the session skips its own transmit and
            // receive frames. For a function value of 3, the note reads "FC 03".
            if (observedTransport is null)
                ObserveTraffic(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Transmit,
                    label, id, frame, null, $"FC {(byte)request.Function:00}"));
            var response = await transport.ExchangeAsync(frame, timeout, requestCancellation.Token)
                .ConfigureAwait(false);
            requestCancellation.Token.ThrowIfCancellationRequested();
            if (observedTransport is null)
                ObserveTraffic(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Receive,
                    label, id, response, timer.Elapsed, "Response"));
            return new RequestResult(format == ModbusWireFormat.Rtu
                ? ModbusCodec.DecodeRtuResponse(request, response)
                : ModbusCodec.DecodeAsciiResponse(request, response), null, timer.Elapsed);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The frame is still empty if encoding failed.
            ObserveTraffic(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Error,
                label, id, frame, timer.Elapsed, exception.Message));
            return new RequestResult(null, exception, timer.Elapsed);
        }
        finally
        {
            if (observedTransport is not null)
                observedTransport.TrafficObserved -= Observe;
            _gate.Release();
        }
        }
        }
        finally
        {
            lock (_lifecycleSync)
            {
                _activeOperations--;
                // Only a dispose that found operations running creates the drain source, so
                // otherwise nothing is signalled.
                if (_activeOperations == 0) _operationsDrained?.TrySetResult();
            }
        }
    }

    private void ObserveTraffic(TrafficFrame frame)
    {
        var subscribers = TrafficObserved;
        if (subscribers is null) return;
        // Each handler runs separately and its exceptions are swallowed, so one failing subscriber
        // cannot stop the others or fail the exchange.
        foreach (var subscriber in subscribers.GetInvocationList())
        {
            try { ((Action<TrafficFrame>)subscriber)(frame); }
            catch (Exception) { }
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_lifecycleSync)
        {
            // Repeated calls return the same disposal task.
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            Volatile.Write(ref _disposeStarted, 1);
            // Asynchronous continuations keep the dispose work off the thread that completes it
            // inside the lock.
            var operations = _activeOperations == 0
                ? Task.CompletedTask
                : (_operationsDrained = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            return new ValueTask(_disposeTask = DisposeCoreAsync(_connectTask, operations));
        }
    }

    private async Task DisposeCoreAsync(Task? connection, Task operations)
    {
        var errors = new List<Exception>();
        // Cancelling first makes waiting gate calls and transport calls observe shutdown before
        // the waits below.
        try { await _shutdown.CancelAsync().ConfigureAwait(false); }
        catch (Exception exception) { errors.Add(exception); }

        if (connection is not null)
        {
            // A connect failure doesn't matter here; the connect only has to finish before the
            // disconnect.
            try { await connection.ConfigureAwait(false); }
            catch (Exception) { }
        }

        // Disconnecting waits until every counted exchange has left the gate.
        await operations.ConfigureAwait(false);
        try { await transport.DisconnectAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception) { errors.Add(exception); }
        try
        {
            await transport.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) { errors.Add(exception); }
        finally
        {
            // The gate and token source are disposed even if transport disposal throws.
            _gate.Dispose();
            _shutdown.Dispose();
        }
        // A single error is rethrown with its original stack trace; several are wrapped together.
        if (errors.Count == 1) ExceptionDispatchInfo.Capture(errors[0]).Throw();
        if (errors.Count > 1) throw new AggregateException("Session cleanup failed.", errors);
    }
}
