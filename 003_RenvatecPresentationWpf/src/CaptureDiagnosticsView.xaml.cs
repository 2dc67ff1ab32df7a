using System.Windows.Controls;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// The selected register group's raw registers from its last read, beside the point list.
/// </summary>
public partial class CaptureDiagnosticsView : UserControl
{
    public CaptureDiagnosticsView() => InitializeComponent();
}

/// <summary>
/// One captured register for diagnostics; Offset is its position within the read block.
/// </summary>
public sealed record RawRegisterRow(
    int Offset,
    int Address,
    string DisplayAddress,
    string RawHex,
    string PointName);
