/*
 * Immutable records carry the window's display data: point-analysis rows, trend samples and alarm
 * notifications. PointAnalysisRow derives its register-count text, row background and localized
 * group header from its own fields.
 */
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

public sealed record PointAnalysisRow(
    string DataType,
    string ByteOrder,
    int RegisterCount,
    string RawHex,
    string RawValue,
    string EngineeringValue,
    bool IsAvailable,
    string Status,
    bool IsCurrent,
    DisplayDataType? ParseType = null,
    ByteOrder? ParseOrder = null)
{
    /// <summary>
    /// A zero register count shows a dash instead of "0".
    /// </summary>
    public string RegisterCountText => RegisterCount != 0 ? RegisterCount.ToString() : "—";
    /// <summary>
    /// The current row's highlight takes precedence over the grey shading used for unavailable
    /// rows.
    /// </summary>
    public string Background => IsCurrent ? "#DBEAFE" : IsAvailable ? "Transparent" : "#F2F4F7";
    /// <summary>
    /// The data type picks a source-language key, which AppLanguageManager.T translates; any
    /// unlisted type falls into the last, status group.
    /// </summary>
    public string Group => AppLanguageManager.T(DataType switch
    {
        "Bit" => "位解析",
        "UInt16" or "Int16" => "16 位解析",
        "UInt32" or "Int32" => "32 位整数",
        "Float32" => "32 位浮点",
        "UInt64" or "Int64" => "64 位整数",
        "Float64" => "64 位浮点",
        _ => "解析状态"
    });
}

/// <summary>
/// Only Timestamp and Value are required; the point identity, unit and configuration fields default
/// to empty.
/// </summary>
public sealed record TrendPoint(
    DateTimeOffset Timestamp,
    double Value,
    Guid PointId = default,
    string PointName = "",
    string Unit = "",
    string ConfigurationVersion = "");
public sealed record AlarmNotification(
    string Key,
    string Device,
    string Window,
    string Point,
    string Address,
    string Value,
    string Unit,
    AlarmLevel Level,
    AlarmTransitionKind Kind,
    DateTimeOffset Timestamp,
    Guid PointId = default,
    string ConfigurationVersion = "",
    decimal? LowAlarm = null,
    decimal? HighAlarm = null,
    string EndReason = "",
    DataQuality Quality = DataQuality.Good);
