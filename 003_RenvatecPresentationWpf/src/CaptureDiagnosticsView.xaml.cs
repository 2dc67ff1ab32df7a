namespace Renvatec.Presentation.Wpf;

/// <summary>
/// One captured register for diagnostics; Offset is its position within the read block.
/// </summary>
public sealed record RawRegisterRow(
    int Offset,
    int Address,
    string DisplayAddress,
    string RawHex,
    string PointName);
