/*
 * Immutable records for an exported point table, holding the device, unit id, export time, groups
 * and points.
 */
namespace Renvatec.Application;

/// <summary>
/// 点表采集站导出的标准点表。
/// </summary>
public sealed record StationPointTable(
    WorkspaceDevice Device,
    string UnitId,
    DateTimeOffset ExportedAt,
    IReadOnlyList<StationPointTableGroup> Groups,
    IReadOnlyList<StationPointTablePoint> Points);

/// <summary>
/// The start address is kept both as a number and as display text, and the interval is stored as a
/// string.
/// </summary>
public sealed record StationPointTableGroup(
    Guid GroupId,
    string Name,
    byte FunctionCode,
    string FunctionName,
    string DataArea,
    int StartAddress,
    string DisplayStartAddress,
    string AddressDisplayMode,
    int Quantity,
    string IntervalMilliseconds,
    bool IsPolling,
    EffectivePointConfiguration Defaults);
