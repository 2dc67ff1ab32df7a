/*
 * Runs Modbus RTU requests one at a time over a single transport through a background worker that
 * starts in the constructor. Callers enqueue a work item with a priority and await its completion
 * source. The worker dequeues each item, encodes it, exchanges it under the session timeout,
 * decodes the reply and completes the caller's task, reporting frames to TrafficObserved along the
 * way. _lifecycleSync orders connect, enqueue and dispose so that no request is queued once
 * disposal has begun.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed class ModbusRtuSession : IModbusSession, IAsyncDisposable
{
    private readonly ITransport _transport;
    private readonly TimeSpan _timeout;
    private readonly PriorityRequestQueue<WorkItem> _queue;
    private readonly int _pollBacklogLimit;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    private readonly object _lifecycleSync = new();
    private Task? _connectTask;
    private Task? _disposeTask;
    /// <summary>
    /// Stays 0 until DisposeAsync sets it to 1 under the lock; IsConnected reads it without the
    /// lock, hence the volatile read.
    /// </summary>
    private int _disposeStarted;

    public ModbusRtuSession(ITransport transport, TimeSpan timeout, int capacity = 256, int pollBacklogLimit = 32)
    {
        _transport = transport;
        _timeout = timeout;
        _queue = new PriorityRequestQueue<WorkItem>(capacity);
        // Keeps the poll backlog between 1 and the queue capacity, e.g. 32 with capacity 256 stays
        // 32, 0 becomes 1, 500 becomes 256.
        _pollBacklogLimit = Math.Clamp(pollBacklogLimit, 1, capacity);
        // The worker runs for the whole session lifetime, independent of ConnectAsync, and stops
        // only when _shutdown is cancelled.
        _worker = Task.Run(ProcessQueueAsync);
    }

    public event Action<TrafficFrame>? TrafficObserved;

    /// <summary>
    /// Reports false as soon as disposal starts, even while the transport itself is still
    /// connected.
    /// </summary>
    public bool IsConnected => Volatile.Read(ref _disposeStarted) == 0 && _transport.IsConnected;

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        lock (_lifecycleSync)
        {
            ObjectDisposedException.ThrowIf(_disposeStarted != 0, this);
            cancellationToken.ThrowIfCancellationRequested();
            var existingConnection = _connectTask;
            // Concurrent callers share an in-flight attempt; WaitAsync lets each caller cancel its
            // own wait without cancelling the shared attempt.
            if (existingConnection is not null && !existingConnection.IsCompleted)
            {
                return existingConnection.WaitAsync(cancellationToken);
            }

            // A finished attempt, faulted or not, is replaced here; the stored task is what
            // DisposeCoreAsync awaits.
            return _connectTask = ConnectCoreAsync(cancellationToken);
        }
    }

    private async Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        // Linking to _shutdown lets disposal abort a connect that is still running.
        using var connectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _shutdown.Token);
        await _transport.ConnectAsync(connectionCancellation.Token).ConfigureAwait(false);
        // Turns a transport that returned despite cancellation into a cancelled connect.
        connectionCancellation.Token.ThrowIfCancellationRequested();
    }

    public async Task<RequestResult> ExecuteAsync(ModbusRequest request, RequestPriority priority, CancellationToken cancellationToken)
    {
        // Asynchronous continuations keep the worker's TrySetResult from running caller code
        // inline on the worker loop.
        var completion = new TaskCompletionSource<RequestResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        QueueEnqueueResult enqueueResult;

        lock (_lifecycleSync)
        {
            ObjectDisposedException.ThrowIf(_disposeStarted != 0, this);
            cancellationToken.ThrowIfCancellationRequested();
            var item = new WorkItem(request, priority, completion, cancellationToken);
            // Only Poll requests pass a per-priority limit, so stale polls are shed before they
            // crowd out other traffic.
            enqueueResult = _queue.TryEnqueue(item, priority, priority == RequestPriority.Poll ? _pollBacklogLimit : null);
        }

        // Rejections come back as results with zero elapsed time rather than as thrown exceptions.
        if (enqueueResult == QueueEnqueueResult.PriorityLimitReached)
        {
            return new RequestResult(
                null,
                new PollRequestSkippedException("The stale polling request was skipped to prevent backlog."),
                TimeSpan.Zero);
        }

        if (enqueueResult != QueueEnqueueResult.Added)
        {
            return new RequestResult(null, new RequestQueueFullException("The serial request queue is full."), TimeSpan.Zero);
        }

        // Cancelling here only abandons the wait; the item stays queued and the worker either
        // skips it or cancels its exchange through the linked token.
        return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task ProcessQueueAsync()
    {
        try
        {
            while (true)
            {
                var item = await _queue.DequeueAsync(_shutdown.Token).ConfigureAwait(false);
                // A request cancelled while waiting in the queue is never sent.
                if (item.CancellationToken.IsCancellationRequested)
                {
                    item.Completion.TrySetCanceled(item.CancellationToken);
                    continue;
                }

                var timer = Stopwatch.StartNew();
                // Takes the first 8 hex characters of a Guid so the Transmit, Receive and Error
                // frames of one request can be matched.
                var correlationId = Guid.NewGuid().ToString("N")[..8];
                var frameToSend = Array.Empty<byte>();
                using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    item.CancellationToken,
                    _shutdown.Token);

                // A transport that reports its own frames is subscribed per request and
                // unsubscribed in finally, so its frames get this request's correlation id and
                // elapsed time.
                if (_transport is IObservedTransport observedTransport)
                {
                    observedTransport.TrafficObserved += Observe;
                }
                try
                {
                    requestCancellation.Token.ThrowIfCancellationRequested();
                    frameToSend = ModbusCodec.EncodeRtu(item.Request);
                    // The session builds frames itself only for transports that do not report
                    // traffic, which avoids duplicate frames.
                    if (_transport is not IObservedTransport)
                    {
                        ObserveTraffic(new TrafficFrame(
                            DateTimeOffset.Now,
                            TrafficDirection.Transmit,
                            "RTU",
                            correlationId,
                            frameToSend.ToArray(),
                            null,
                            $"FC {(byte)item.Request.Function:00}"));
                    }
                    var response = await _transport
                        .ExchangeAsync(frameToSend, _timeout, requestCancellation.Token)
                        .ConfigureAwait(false);
                    // A response that arrives after cancellation is treated as cancelled, not
                    // decoded.
                    requestCancellation.Token.ThrowIfCancellationRequested();
                    if (_transport is not IObservedTransport)
                    {
                        ObserveTraffic(new TrafficFrame(
                            DateTimeOffset.Now,
                            TrafficDirection.Receive,
                            "RTU",
                            correlationId,
                            response.ToArray(),
                            timer.Elapsed,
                            "Response"));
                    }
                    // Decode failures fall into the general catch and become an error result.
                    var decoded = ModbusCodec.DecodeRtuResponse(item.Request, response);
                    item.Completion.TrySetResult(new RequestResult(decoded, null, timer.Elapsed));
                }
                catch (OperationCanceledException) when (requestCancellation.IsCancellationRequested)
                {
                    // Prefers the caller's token so the caller sees its own cancellation;
                    // otherwise the shutdown token marks disposal.
                    item.Completion.TrySetCanceled(item.CancellationToken.IsCancellationRequested
                        ? item.CancellationToken
                        : _shutdown.Token);
                }
                catch (Exception ex)
                {
                    // An error frame is emitted for every transport type, with no payload and the
                    // exception message as its note.
                    ObserveTraffic(new TrafficFrame(
                        DateTimeOffset.Now,
                        TrafficDirection.Error,
                        "RTU",
                        correlationId,
                        [],
                        timer.Elapsed,
                        ex.Message));
                    // Failures are returned inside RequestResult, so the worker faults no caller
                    // task here.
                    item.Completion.TrySetResult(new RequestResult(null, ex, timer.Elapsed));
                }
                finally
                {
                    if (_transport is IObservedTransport cleanupObservedTransport)
                    {
                        cleanupObservedTransport.TrafficObserved -= Observe;
                    }
                }

                void Observe(TrafficFrame frame) =>
                    ObserveTraffic(frame with
                    {
                        CorrelationId = correlationId,
                        Elapsed = timer.Elapsed
                    });
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        finally
        {
            // When the loop ends, the remaining items are drained: on shutdown they are cancelled;
            // otherwise the worker died from another exception and they fault with
            // ObjectDisposedException.
            foreach (var pending in _queue.CompleteAndDrain())
            {
                if (_shutdown.IsCancellationRequested)
                {
                    pending.Completion.TrySetCanceled(pending.CancellationToken.IsCancellationRequested
                        ? pending.CancellationToken
                        : _shutdown.Token);
                }
                else
                {
                    pending.Completion.TrySetException(new ObjectDisposedException(nameof(ModbusRtuSession)));
                }
            }
        }
    }

    /// <summary>
    /// Copies the event field once so a concurrent unsubscribe cannot change it between the null
    /// check and the calls. Each subscriber is called separately so that one that throws does not
    /// block the rest.
    /// </summary>
    private void ObserveTraffic(TrafficFrame frame)
    {
        var subscribers = TrafficObserved;
        if (subscribers is null)
        {
            return;
        }

        foreach (var subscriber in subscribers.GetInvocationList())
        {
            try
            {
                ((Action<TrafficFrame>)subscriber)(frame);
            }
            catch (Exception)
            {
                // Diagnostics observers cannot be allowed to deadlock shutdown or corrupt Modbus request state.
            }
        }
    }

    /// <summary>
    /// Carries the caller's token so the worker can skip or cancel the request on its own.
    /// </summary>
    private sealed record WorkItem(
        ModbusRequest Request,
        RequestPriority Priority,
        TaskCompletionSource<RequestResult> Completion,
        CancellationToken CancellationToken);

    /// <summary>
    /// Idempotent: later calls return the same cleanup task. Setting the flag under the lock means
    /// a racing ConnectAsync or ExecuteAsync either finishes its lock section first or throws
    /// ObjectDisposedException.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_lifecycleSync)
        {
            if (_disposeTask is not null)
            {
                return new ValueTask(_disposeTask);
            }

            Volatile.Write(ref _disposeStarted, 1);
            // The connect task is read under the lock so cleanup waits for the attempt that was
            // current when disposal began.
            _disposeTask = DisposeCoreAsync(_connectTask);
            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeCoreAsync(Task? connection)
    {
        var errors = new List<Exception>();
        try
        {
            // Cancelling stops the worker's dequeue, any in-flight exchange and any running
            // connect.
            await _shutdown.CancelAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        if (connection is not null)
        {
            try
            {
                // Waiting here keeps the transport from being disconnected while a connect is
                // still running.
                await connection.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The connection attempt has observed/stopped; transport disposal below owns final cleanup.
            }
        }

        try
        {
            // The worker finishes only after draining and completing every queued item.
            await _worker.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        try
        {
            // CancellationToken.None keeps cleanup from being cut short, since _shutdown is
            // already cancelled.
            await _transport.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        try
        {
            await _transport.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }
        finally
        {
            // Disposed last, after the worker and connect that use its token have finished.
            _shutdown.Dispose();
        }

        // A single failure is rethrown with its original stack, several are aggregated, and none
        // lets disposal complete normally.
        if (errors.Count == 1)
        {
            ExceptionDispatchInfo.Capture(errors[0]).Throw();
        }

        if (errors.Count > 1)
        {
            throw new AggregateException("Session cleanup failed.", errors);
        }
    }
}
