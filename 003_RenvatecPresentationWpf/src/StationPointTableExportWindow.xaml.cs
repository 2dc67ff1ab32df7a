/*
 * Dialog that settles where a station's point table is exported as an .xlsx workbook. The
 * constructor builds a title and a summary from the table, counting points with the out-of-range
 * inactive status, and binds the window to itself. Browse picks a path, and Confirm validates and
 * normalizes it. Confirm then asks before overwriting an existing file and closes with
 * DialogResult true.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using Renvatec.Application;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public partial class StationPointTableExportWindow : Window
{
    public StationPointTableExportWindow(StationPointTable table, string suggestedPath)
    {
        InitializeComponent();
        AppLanguageManager.Localize(this);
        TitleText = AppLanguageManager.Format("{0} · 从站 {1}", "{0} · Slave {1}", table.Device.Name, table.UnitId);
        // Inactive points are counted by an exact match on the Status text.
        SummaryText = AppLanguageManager.Format("{0} 个寄存器分组 · {1} 个点位（其中 {2} 个范围外停用）",
            "{0} register groups · {1} points ({2} inactive outside the read range)",
            table.Groups.Count, table.Points.Count, table.Points.Count(point => point.Status == "范围外停用"));
        FilePath = Path.GetFullPath(suggestedPath);
        DataContext = this;
    }

    public bool IncludeInactivePoints { get; set; } = true;
    public string TitleText { get; }
    public string SummaryText { get; }
    public string FilePath { get; set; }

    private void Browse(object sender, RoutedEventArgs e)
    {
        // OverwritePrompt is off because Confirm asks about existing files itself.
        var dialog = new SaveFileDialog
        {
            Title = AppLanguageManager.T("导出从站点位表"),
            Filter = AppLanguageManager.T("Excel 工作簿 (*.xlsx)|*.xlsx"),
            DefaultExt = ".xlsx",
            AddExtension = true,
            OverwritePrompt = false,
            FileName = Path.GetFileName(FilePath),
            InitialDirectory = Path.GetDirectoryName(FilePath)
        };
        if (dialog.ShowDialog(this) == true)
        {
            FilePath = dialog.FileName;
            // Resetting DataContext makes the bindings read FilePath again after code has changed
            // it.
            DataContext = null;
            DataContext = this;
        }
    }

    private void Confirm(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(FilePath))
            {
                throw new ArgumentException("请选择导出路径。");
            }
            // The path is made absolute against the current directory and forced to end in .xlsx.
            // For example, "report" becomes "report.xlsx" and "data.csv" becomes "data.csv.xlsx".
            FilePath = Path.GetFullPath(FilePath.Trim());
            if (!string.Equals(Path.GetExtension(FilePath), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                FilePath += ".xlsx";
            }
            if (File.Exists(FilePath)
                && MessageBox.Show(
                        this,
                        AppLanguageManager.Format("文件 {0} 已存在，是否覆盖？", "File {0} already exists. Overwrite it?", Path.GetFileName(FilePath)),
                        AppLanguageManager.T("确认覆盖"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Setting DialogResult closes the dialog. It stays unset when the user declines to
            // overwrite.
            DialogResult = true;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An empty, invalid, unsupported or overlong path shows its message in ErrorText and
            // leaves the dialog open.
            ErrorText.Text = AppLanguageManager.T(exception.Message);
        }
    }
}
