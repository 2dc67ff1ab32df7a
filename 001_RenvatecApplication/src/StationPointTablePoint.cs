/*
 * Defines one immutable row of point data: group and point identity, addressing, scaling and alarm
 * fields, with nullable members for values a row may leave unset.
 */
namespace Renvatec.Application;

/// <summary>
/// A positional record compares equal to another when all members match.
/// </summary>
public sealed record StationPointTablePoint(
    int Sequence,
    Guid GroupId,
    Guid PointId,
    string GroupName,
    string Name,
    string Status,
    byte FunctionCode,
    string FunctionName,
    string DataArea,
    int ProtocolAddress,
    string DisplayAddressRange,
    string AddressDisplayMode,
    int Width,
    string WidthUnit,
    string DataType,
    string ByteOrder,
    decimal? Scale,
    decimal? EngineeringOffset,
    string Unit,
    int? DecimalPlaces,
    decimal? LowAlarm,
    decimal? HighAlarm,
    decimal? LowHysteresis,
    decimal? HighHysteresis,
    int? ConsecutiveSamples,
    string ConfigurationSource,
    string CheckNote);
