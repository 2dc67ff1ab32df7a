namespace Renvatec.Domain;

public enum DataQuality
{
    Good,
    Stale,
    Timeout,
    Disconnected,
    Invalid,
    DeviceException,
    ProtocolError,
    UnknownWriteResult
}

/// <summary>
/// One CSV row; the fields follow the order of the recorder's columns.
/// </summary>
public sealed record DataRecord(
    DateTimeOffset Timestamp,
    string Device,
    string Window,
    byte UnitId,
    byte FunctionCode,
    int Address,
    string PointName,
    string RawValue,
    string DisplayValue,
    string Unit,
    string Quality,
    string ParseType,
    string ByteOrder,
    double? Scale,
    double? Offset,
    string RawRegisters,
    string BitValue,
    IReadOnlyDictionary<string, string>? ParsedValues,
    string PointId,
    string ConfigurationVersion,
    string LowAlarm,
    string HighAlarm,
    string ExactScale,
    string ExactOffset,
    string LowHysteresis,
    string HighHysteresis,
    int ConsecutiveSamples);

public sealed record CsvRecordingStatistics(long AcceptedCount, long WrittenCount, long DroppedCount, long FailedCount,
    long RejectedCount, long PendingCount);

public enum SerialHandshake
{
    None,
    XOnXOff,
    RequestToSend,
    RequestToSendXOnXOff
}

public enum SerialParity
{
    None,
    Odd,
    Even,
    Mark,
    Space
}

public enum SerialStopBits
{
    One,
    OnePointFive,
    Two
}

public sealed record SerialConnectionDefinition(
    Guid Id,
    string Name,
    string PortName,
    int BaudRate,
    SerialParity Parity,
    int DataBits,
    SerialStopBits StopBits,
    TimeSpan ResponseTimeout,
    TimeSpan RequestInterval,
    TimeSpan WriteTimeout,
    SerialHandshake Handshake,
    bool DtrEnable,
    bool RtsEnable,
    int ReadBufferSize,
    int WriteBufferSize)
{
    /// <summary>
    /// The response timeout plus the time a longest RTU frame (256 bytes of 11 bits) takes on the
    /// line, so slow baud rates are not cut off mid-frame.
    /// </summary>
    public TimeSpan EffectiveResponseTimeout => ResponseTimeout + TimeSpan.FromSeconds(256 * 11d / BaudRate);
}

public sealed record TcpConnectionDefinition(
    Guid Id,
    string Name,
    string Host,
    int Port,
    TimeSpan ConnectTimeout,
    TimeSpan ResponseTimeout,
    TimeSpan RequestInterval,
    bool NoDelay,
    bool KeepAlive)
{
    public TimeSpan EffectiveResponseTimeout => ResponseTimeout;
}
