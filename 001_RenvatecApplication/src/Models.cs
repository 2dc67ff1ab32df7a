/*
 * Immutable records hold the per-point display settings that can override workspace defaults. Each
 * PointSetting pairs a mode with a string value: Off uses Disabled, and Custom uses Override with
 * the given value. PointSettings groups a parse mode, data type and byte order with nine such
 * field settings. Its derived members are left out of JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed record PointSetting
{
    public static PointSetting Off { get; } = new() { Mode = PointSettingMode.Disabled };
    public static PointSetting Custom(string value) => new() { Mode = PointSettingMode.Override, Value = value };
    public PointSettingMode Mode { get; init; }
    public string Value { get; init; } = "";
}

public sealed record PointSettings
{
    public PointSettingMode ParseMode { get; init; }
    public DisplayDataType DataType { get; init; }
    public ByteOrder ByteOrder { get; init; }
    public PointSetting Scale { get; init; } = new();
    public PointSetting EngineeringOffset { get; init; } = new();
    public PointSetting Unit { get; init; } = new();
    public PointSetting LowAlarm { get; init; } = new();
    public PointSetting HighAlarm { get; init; } = new();
    public PointSetting LowHysteresis { get; init; } = new();
    public PointSetting HighHysteresis { get; init; } = new();
    public PointSetting ConsecutiveSamples { get; init; } = new();
    public PointSetting DecimalPlaces { get; init; } = new();
    /// <summary>
    /// Compares each mode against the enum's default (zero) value rather than against Disabled, so
    /// only a non-default parse mode or field mode counts as an override.
    /// </summary>
    [JsonIgnore] public bool HasOverrides =>
        ParseMode != default || Fields.Any(f => f.Mode != default);
    /// <summary>
    /// Builds a new nine-element list in fixed order on every access; only the named properties are
    /// serialized.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<PointSetting> Fields => [
        Scale, EngineeringOffset, Unit, LowAlarm, HighAlarm, LowHysteresis, HighHysteresis,
        ConsecutiveSamples, DecimalPlaces];
}
