/*
 * Satisfies ITelemetryService with members that do nothing: each async call returns an
 * already-completed task, so callers can await session start, flush, end and disposal without any
 * work or delay.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renvatec.Application;

/// <summary>
/// No-op telemetry service implementation.
/// </summary>
public sealed class NullTelemetryService : ITelemetryService, IAsyncDisposable
{
    /// <summary>
    /// One shared instance is enough because the class holds no state.
    /// </summary>
    public static NullTelemetryService Instance { get; } = new();

    public Task StartSessionAsync(
        IReadOnlyDictionary<string, object?>? properties = null,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public void Track(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
    }

    public Task EndSessionAsync(
        string exitReason,
        IReadOnlyDictionary<string, object?>? properties = null,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// The timeout is ignored; the returned task is already complete, so a flush never waits.
    /// </summary>
    public Task FlushAsync(TimeSpan timeout, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
