/*
 * Shows a modal analysis window for one data row of a polling task, opened from a context menu
 * item built for a parameter row. The window shares the task view model as its DataContext.
 * Opening selects the row on that task, and closing clears the selection. The menu item checks
 * again, at click time, that the row still exists and has not changed before it opens the window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Renvatec.Application;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public partial class PointAnalysisWindow : Window
{
    public PointAnalysisWindow(PollingTaskViewModel task, DataRow row)
    {
        InitializeComponent();
        AppLanguageManager.Localize(this);
        // The analysis is cleared first and read back only after the new row is set, so it is
        // never taken from the previous selection.
        task.SelectedPointAnalysis = null; task.SelectedDataRow = row; task.SelectedPointAnalysis = task.CurrentPointAnalysis;
        DataContext = task;
        // This clears the selection on the shared task so it does not outlive the dialog.
        Closed += delegate { task.SelectedDataRow = null; task.SelectedPointAnalysis = null; };
    }
    public static MenuItem CreateMenuItem(ParameterRowEditor row, FrameworkElement anchor)
    {
        // The key is captured when the menu is built and compared on click to detect that the
        // parameters changed while the menu was open.
        var sourceKey = row.SourceKey;
        var item = new MenuItem { Header = "Try All Formats" };
        item.Click += delegate
        {
            var point = row.Task.DataRows.FirstOrDefault(candidate => candidate.PointId == row.PointId);
            // If the point is gone or the key differs, the status text asks the user to
            // right-click again and nothing opens.
            if (point is null || row.SourceKey != sourceKey)
            {
                row.Task.ParameterList.InlineStatusText = AppLanguageManager.T("参数已变化，请重新右键选择。"); return;
            }
            var window = new PointAnalysisWindow(row.Task, point);
            // An owner is set only when the anchor is hosted in a window.
            if (Window.GetWindow(anchor) is { } owner) window.Owner = owner;
            row.Task.ParameterList.InlineStatusText = "";
            window.ShowDialog();
        };
        return item;
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void PointParse_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => PointParseContextMenu.SelectRow(sender, e);
    private void PointParse_ContextMenuOpening(object sender, ContextMenuEventArgs e) => PointParseContextMenu.Open(sender, e);
}
