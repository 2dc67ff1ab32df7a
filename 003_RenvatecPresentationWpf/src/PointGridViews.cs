/*
 * Helpers for point data grids. A formatter turns headers and rows into tab-separated text, and a
 * context menu applies a parse row's data type and byte order either to the selected point or,
 * through a dialog, to a range.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Renvatec.Application;
using Renvatec.Protocol;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;
internal static class PointGridClipboardFormatter
{
    /// <summary>
    /// Headers come first, cells are joined by tabs and rows by CRLF; headers [A, B] and a row [1,
    /// 2] give "A\tB\r\n1\t2".
    /// </summary>
    public static string Format(IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows) => string.Join("\r\n", rows.Prepend(headers).Select(row => string.Join('\t', row.Select(Escape))));
    /// <summary>
    /// A cell containing a tab, CR, LF or quote is wrapped in quotes with inner quotes doubled, so
    /// a"b becomes "a""b"; other cells pass unchanged.
    /// </summary>
    private static string Escape(string value) => value.IndexOfAny(['\t', '\r', '\n', '"']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
public static class PointParseContextMenu
{
    /// <summary>
    /// Selects the row under the mouse so that the menu acts on it; a click outside any row clears
    /// the selection.
    /// </summary>
    public static void SelectRow(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(grid, source) is DataGridRow row)
        { grid.SelectedItem = row.Item; row.Focus(); }
        else grid.SelectedItem = null;
    }

    public static void Open(object sender, ContextMenuEventArgs e)
    {
        // Marking the event handled suppresses the menu when the grid has no task context or no
        // selected data row.
        if (sender is not DataGrid grid || grid.DataContext is not PollingTaskViewModel task || task.SelectedDataRow is null)
        { e.Handled = true; return; }
        grid.ContextMenu = Create(task, task.SelectedDataRow, grid.SelectedItem as PointAnalysisRow, Window.GetWindow(grid));
    }

    public static ContextMenu Create(PollingTaskViewModel task, DataRow row, PointAnalysisRow? parse, Window? owner = null)
    {
        // The revision is captured when the menu is built and passed to both apply paths, which
        // tie the action to the configuration the menu was shown for.
        var revision = task.ConfigurationRevision;
        // Both items are disabled unless the task reads registers and the parse row is available
        // with a type; the click handler checks again.
        var available = task.IsRegisterTask && parse is not null && parse.IsAvailable && parse.ParseType is not null;
        var menu = new ContextMenu();
        void Add(string label, bool all)
        {
            var item = new MenuItem { Header = label.T(), IsEnabled = available };
            if (all) item.ToolTip = "选择起始地址，预览本分组的配对范围后应用。".Format("Choose a start address and review the register pairs in this group before applying.");
            item.Click += (_, _) => {
                if (!available) return;
                try { 
                    if (all) { var window = new BulkParseWindow(task, row, parse!.ParseType!.Value, parse.ParseOrder ?? default, revision); if (owner is not null) window.Owner = owner; window.ShowDialog(); }
                    else task.ApplyParseImmediately(row, parse!.ParseType!.Value, parse.ParseOrder, false, revision); }
                catch (Exception ex) when (ex is ArgumentException or OverflowException) { var message = ex.Message.T(); if (owner is not null) MessageBox.Show(owner, message, "解析方式".T()); else MessageBox.Show(message, "解析方式".T()); }
            };
            menu.Items.Add(item);
        }
        Add("应用到当前参数", false); Add("应用到全部参数", true);
        return menu;
    }
}
