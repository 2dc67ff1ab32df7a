/*
 * Holds a point's default settings as text, its typed effective configuration, and records that
 * pair points with configurations and register offsets. The effective configuration derives
 * chained fingerprints: the engineering hash feeds the rule hash, which feeds the configuration
 * hash, so any engineering change alters all three.
 */
namespace Renvatec.Application;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Renvatec.Protocol;

public sealed record PointDefaults
{
    /// <summary>
    /// Numeric defaults are kept as text: scale 1, offset 0, both hysteresis values 0 and one
    /// consecutive sample.
    /// </summary>
    public PointDefaults()
    {
        Scale = "1";
        EngineeringOffset = "0";
        Unit = "";
        LowAlarm = "";
        HighAlarm = "";
        LowHysteresis = "0";
        HighHysteresis = "0";
        ConsecutiveSamples = "1";
        DecimalPlaces = "";
    }

    public DisplayDataType DataType { get; init; }
    public ByteOrder ByteOrder { get; init; }
    public string Scale { get; init; }
    public string EngineeringOffset { get; init; }
    public string Unit { get; init; }
    public string LowAlarm { get; init; }
    public string HighAlarm { get; init; }
    public string LowHysteresis { get; init; }
    public string HighHysteresis { get; init; }
    public string ConsecutiveSamples { get; init; }
    public string DecimalPlaces { get; init; }
}

public sealed record EffectivePointConfiguration(
    DisplayDataType DataType,
    ByteOrder ByteOrder,
    decimal Scale,
    decimal EngineeringOffset,
    string Unit,
    decimal? LowAlarm,
    decimal? HighAlarm,
    decimal LowHysteresis,
    decimal HighHysteresis,
    int ConsecutiveSamples,
    int? DecimalPlaces)
{
    public int RegisterCount => DataValueEncoder.RegisterWidth(DataType);
    public string ParseLabel => $"{DataType} · {PointValueCodec.OrderLabel(DataType, ByteOrder)}";
    public string EngineeringVersion => Fingerprint(DataType, ByteOrder, Scale, EngineeringOffset, Unit);
    /// <summary>
    /// Because EngineeringVersion is hashed in, changing Scale changes RuleVersion too, while
    /// DecimalPlaces reaches only ConfigurationVersion.
    /// </summary>
    public string RuleVersion => Fingerprint(EngineeringVersion, LowAlarm, HighAlarm, LowHysteresis, HighHysteresis, ConsecutiveSamples);
    public string ConfigurationVersion => Fingerprint(RuleVersion, DecimalPlaces);
    /// <summary>
    /// Unit is not compared, so two configurations that differ only in unit count as the same
    /// encoding even though their EngineeringVersion values differ.
    /// </summary>
    public bool SameEncoding(EffectivePointConfiguration other) =>
        DataType == other.DataType && ByteOrder == other.ByteOrder && Scale == other.Scale && EngineeringOffset == other.EngineeringOffset;
    /// <summary>
    /// Serializes the fields as one JSON array, hashes it with SHA-256 and keeps the first 16
    /// uppercase hex characters, which is 64 bits of the digest.
    /// </summary>
    private static string Fingerprint(params object?[] fields) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields)))).Substring(0, 16);
}

/// <summary>A point plus its resolved configuration and register offset.</summary>
public sealed record ResolvedPoint(WorkspaceDataPoint Definition, EffectivePointConfiguration Configuration, int RegisterOffset);

public sealed record PointLayout(
    IReadOnlyList<WorkspaceDataPoint> Definitions,
    IReadOnlyList<ResolvedPoint> Active,
    IReadOnlyList<WorkspaceDataPoint> Merged,
    IReadOnlyList<int> UnconfiguredAddresses);
