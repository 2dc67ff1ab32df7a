namespace Renvatec.Application;

/// <summary>
/// 串口协议历史记录。只记录协议交换。
/// </summary>
public sealed record SerialTrafficHistoryRow(
    DateTimeOffset Timestamp,
    string Operation,
    string Parameters,
    string? Transmit,
    string? Receive,
    bool? Matched,
    string Detail);
