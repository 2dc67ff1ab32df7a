/*
 * Defines the saved form of a workspace. WorkspaceProject holds a schema version, a save time, the
 * device list and the window layout. Each WorkspaceDevice keeps its connection settings, mostly as
 * text, together with its polling tasks. Each WorkspacePollingTask carries point defaults that
 * GetPointDefaults turns into a PointDefaults, plus its individual data points.
 */
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed class WorkspaceProject
{
    /// <summary>
    /// New projects are stamped with this value through SchemaVersion's initializer; a value set at
    /// initialization replaces it.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    /// <summary>
    /// Defaults to the moment the object is created unless set at initialization.
    /// </summary>
    public DateTimeOffset SavedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public List<WorkspaceDevice> Devices { get; init; } = [];
    public WorkspaceLayout Layout { get; init; } = new();
}

public sealed class WorkspaceDevice
{
    /// <summary>
    /// Numeric settings such as TcpPort "502" are stored as strings and are not parsed or
    /// range-checked in this class.
    /// </summary>
    public string Name { get; init; } = "设备"; public string ConnectionMode { get; init; } = "ModbusTcp";
    public string Host { get; init; } = "127.0.0.1"; public string TcpPort { get; init; } = "502";
    public string TcpConnectTimeoutMilliseconds { get; init; } = "2000"; public string TcpResponseTimeoutMilliseconds { get; init; } = "1000";
    public string TcpRequestIntervalMilliseconds { get; init; } = "0"; public bool TcpNoDelay { get; init; } = true;
    public bool TcpKeepAlive { get; init; } = true; public bool AutoReconnect { get; init; } = true;
    public string ReconnectDelayMilliseconds { get; init; } = "1000"; public string MaximumReconnectAttempts { get; init; } = "3";
    public string SerialPortName { get; init; } = "COM1"; public string BaudRate { get; init; } = "9600";
    public string Parity { get; init; } = "None"; public string DataBits { get; init; } = "8"; public string StopBits { get; init; } = "One";
    public string ResponseTimeoutMilliseconds { get; init; } = "1000"; public string WriteTimeoutMilliseconds { get; init; } = "1000";
    public string RequestIntervalMilliseconds { get; init; } = "20"; public bool DtrEnable { get; init; }
    public bool RtsEnable { get; init; } public string Handshake { get; init; } = "None";
    public string ReadBufferSize { get; init; } = "4096"; public string WriteBufferSize { get; init; } = "2048";
    public List<WorkspacePollingTask> Tasks { get; init; } = [];
}

public sealed class WorkspacePollingTask
{
    /// <summary>
    /// Each new task gets a fresh Guid unless one is supplied at initialization.
    /// </summary>
    public Guid WindowId { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "数据窗口"; public byte FunctionCode { get; init; } = 3;
    public string UnitId { get; init; } = "1"; public string Address { get; init; } = "0"; public string AddressDisplayMode { get; init; } = "ProtocolZeroBased";
    public string Quantity { get; init; } = "10"; public string IntervalMilliseconds { get; init; } = "1000";
    /// <summary>
    /// Both settings are stored by enum member name, so the defaults "UInt16" and "Abcd" parse back
    /// in GetPointDefaults.
    /// </summary>
    public string DisplayDataType { get; init; } = nameof(Protocol.DisplayDataType.UInt16); public string ByteOrder { get; init; } = nameof(Protocol.ByteOrder.Abcd);
    public string Scale { get; init; } = "1"; public string Offset { get; init; } = "0"; public string Unit { get; init; } = "";
    public string BulkWriteValues { get; init; } = "0,0"; public string PointNames { get; init; } = "";
    public List<WorkspaceDataPoint> Points { get; init; } = [];
    public string LowAlarm { get; init; } = ""; public string HighAlarm { get; init; } = "";
    public string LowHysteresis { get; init; } = "0"; public string HighHysteresis { get; init; } = "0";
    public string ConsecutiveSamples { get; init; } = "1"; public string DecimalPlaces { get; init; } = "";
    public bool WasPolling { get; init; }
    public Guid? TrendPointId { get; init; }

    /// <summary>
    /// Enum.Parse is case-sensitive and throws on a name that is not an enum member, so a stored
    /// DisplayDataType or ByteOrder value that does not match exactly makes this call fail. The
    /// string settings are copied unchanged, with Offset mapped to EngineeringOffset.
    /// </summary>
    public PointDefaults GetPointDefaults() => new()
    {
        DataType = Enum.Parse<Protocol.DisplayDataType>(DisplayDataType), ByteOrder = Enum.Parse<Protocol.ByteOrder>(ByteOrder),
        Scale = Scale, EngineeringOffset = Offset, Unit = Unit, LowAlarm = LowAlarm,
        HighAlarm = HighAlarm, LowHysteresis = LowHysteresis, HighHysteresis = HighHysteresis,
        ConsecutiveSamples = ConsecutiveSamples, DecimalPlaces = DecimalPlaces
    };
}

/// <summary>
/// A record, so two points compare equal only when every property matches, including PointId and
/// Settings.
/// </summary>
public sealed record WorkspaceDataPoint
{
    public Guid PointId { get; init; } = Guid.NewGuid();
    public int? ProtocolAddress { get; init; }
    public int Offset { get; init; }
    public string Name { get; init; } = "";
    public bool IsCustomName { get; init; } = true;
    public bool IsFavorite { get; init; }
    public PointSettings Settings { get; init; } = new();
}

public sealed class WorkspaceLayout
{
    public double Left { get; init; }
    public double Top { get; init; }
    /// <summary>
    /// Default window size is 1360 × 820, with Left and Top at 0.
    /// </summary>
    public double Width { get; init; } = 1360;
    public double Height { get; init; } = 820;
    public bool Maximized { get; init; }
    public bool ShowFileToolbar { get; init; } = true;
    public bool ShowConnectionToolbar { get; init; } = true;
    public bool ShowRunToolbar { get; init; } = true;
    public bool ShowRecordToolbar { get; init; } = true;
    public bool ShowPointTableToolbar { get; init; } = true;
    public bool IsCompactToolbar { get; init; } = true;
    public bool ShowPointAnalysisView { get; init; } = true;
    /// <summary>
    /// All three indices default to 0, the first item, and are not range-checked here.
    /// </summary>
    public int SelectedDeviceIndex { get; init; }
    public int SelectedTaskIndex { get; init; }
    public int SelectedMainTabIndex { get; init; }
    /// <summary>
    /// Favorites are stored by device name, so they follow WorkspaceDevice.Name values rather than
    /// list positions.
    /// </summary>
    public List<string> FavoriteDeviceNames { get; init; } = [];
}
