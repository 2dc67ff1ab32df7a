using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>
/// Outcome of one request: a decoded response (possibly a device exception) or the error that
/// prevented one.
/// </summary>
public sealed record RequestResult(ModbusResponse? Response, Exception? Error, TimeSpan Elapsed)
{
    public bool IsSuccess => Error is null && Response is { IsException: false };
}

/// <summary>
/// One frame seen on a transport; Frame holds the bytes exactly as sent or received.
/// </summary>
public sealed record TrafficFrame(
    DateTimeOffset Timestamp,
    TrafficDirection Direction,
    string Transport,
    string CorrelationId,
    byte[] Frame,
    TimeSpan? Elapsed,
    string Detail);

public sealed class PollRequestSkippedException(string message) : Exception(message);

public sealed class RequestQueueFullException(string message) : Exception(message);

/// <summary>
/// A write whose outcome on the device could not be confirmed.
/// </summary>
public sealed class WriteVerificationException(string message) : Exception(message);

public sealed record PointBulkParsePlan(int ApplyStart, int ApplyEnd, int Width, int PointCount, int OverriddenParseCount, PointLayout Layout);
