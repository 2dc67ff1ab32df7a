/*
 * Holds a number as an optional exact decimal plus a double approximation, and pairs it with raw
 * forms.
 */
using System.Globalization;

namespace Renvatec.Protocol;

public readonly record struct EngineeringNumber(decimal? ExactValue, double ApproximateValue)
{
    /// <summary>
    /// Uses the exact decimal when present; otherwise it converts the threshold to double.
    /// </summary>
    public int CompareTo(decimal threshold) => ExactValue is { } exact ? exact.CompareTo(threshold) : ApproximateValue.CompareTo((double)threshold);

    /// <summary>
    /// Both branches format with invariant culture, and G29 or G17 is used when no decimal places
    /// are given.
    /// </summary>
    public string Format(int? decimalPlaces = null)
        => ExactValue is { } exact
            ? exact.ToString(decimalPlaces is null ? "G29" : "F" + decimalPlaces.Value, CultureInfo.InvariantCulture)
            : ApproximateValue.ToString(decimalPlaces is null ? "G17" : "F" + decimalPlaces.Value, CultureInfo.InvariantCulture);
}

public sealed record PointDecodedValue(string RawHex, string RawValue, EngineeringNumber Engineering);
