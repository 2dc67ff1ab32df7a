/*
 * Hosts a dialog around a BulkParseDraft built from the constructor's arguments, used as data
 * context and as the source of the column headers; the draft is disposed whenever the window
 * closes, whether by Apply, Cancel or otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using Renvatec.Presentation.Wpf.Localization;

using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

public sealed record BulkParsePreviewRow(string AddressRange, string Name, string ParseLabel, string Action);
public partial class BulkParseWindow : Window
{
    public BulkParseDraft Draft { get; }
    public BulkParseWindow(PollingTaskViewModel task, DataRow row, DisplayDataType type, ByteOrder order, long revision)
    {
        Draft = new(task, row, type, order, revision);
        InitializeComponent();
        AppLanguageManager.Localize(this);
        DataContext = Draft;
        AddressColumn.Header = Draft.AddressColumnLabel; NameColumn.Header = Draft.NameColumnLabel; ParseColumn.Header = Draft.ParseColumnLabel; ActionColumn.Header = Draft.ActionColumnLabel;
        Loaded += (_, _) => { WindowViewport.Fit(this); StartAddressComboBox.Focus(); };
        Closed += (_, _) => Draft.Dispose();
    }
    /// <summary>
    /// A false result from Draft.Apply leaves DialogResult unset, so the dialog stays open.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e) { if (Draft.Apply()) DialogResult = true; }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
