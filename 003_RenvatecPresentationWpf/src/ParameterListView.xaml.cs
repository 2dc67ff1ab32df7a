/*
 * Shows a parameter list as an editable DataGrid whose first item is the group default row,
 * followed by the model's filtered rows, and mirrors row and cell selection into the model.
 * Columns are built in code. Each copyable column registers a function in _copyColumns that turns
 * a row into clipboard text, so copying reads row values through those functions rather than from
 * cell visuals. Ctrl+C, the Copy command and the menu all go through CopySelectedData,
 * BuildSelectedData, PointGridClipboardFormatter and SetClipboard. Right-click remembers the row
 * under the pointer, and OpenRowMenu builds a fresh context menu from that row and the current
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Renvatec.Application;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public partial class ParameterListView : UserControl
{
    /// <summary>
    /// Static, so settings copied in one list view can be pasted in any other instance; it stays
    /// null until the configuration-copy item runs with exactly one row selected.
    /// </summary>
    private static PointSettings? _copiedSettings;
    /// <summary>
    /// Row under the last right mouse press; OpenRowMenu falls back to it when a mouse-opened
    /// menu's source is not inside a row.
    /// </summary>
    private ParameterRowEditor? _contextRow;
    /// <summary>
    /// Only columns in this map are copied; the more-settings toggle column has no entry, so every
    /// copy path skips it. Keys are column instances, so the map is filled once in AddColumns.
    /// </summary>
    private readonly Dictionary<DataGridColumn, Func<ParameterRowEditor, string>> _copyColumns = new();

    public ParameterListView()
    {
        InitializeComponent();
        SearchInput.SetValue(AutomationProperties.NameProperty,
            AppLanguageManager.Format("搜索点名或地址", "Search point names or addresses"));
        // Must run before any copy, since it fills _copyColumns.
        AddColumns(PointGrid);
        // The group default row stands first, above the filtered points.
        DataContextChanged += (_, _) => PointGrid.ItemsSource = DataContext is ParameterListModel model
            ? new CompositeCollection { model.Defaults, new CollectionContainer { Collection = model.VisibleRows } }
            : null;
        // Replaces the grid's built-in copy so the Copy command uses _copyColumns text and the
        // shared formatter; it is enabled when anything is selected in either row or cell mode.
        PointGrid.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
            new ExecutedRoutedEventHandler((_, args) =>
            {
                CopySelectedData();
                // Marking it handled keeps the grid's own copy from also writing to the clipboard.
                args.Handled = true;
            }),
            new CanExecuteRoutedEventHandler((_, args) =>
            {
                args.CanExecute = PointGrid.SelectedItems.Count > 0 || PointGrid.SelectedCells.Count > 0;
                args.Handled = true;
            })));
    }

    /// <summary>
    /// Column order here is the initial display order; only the Name column is editable.
    /// </summary>
    private void AddColumns(DataGrid grid)
    {
        var favoriteColumn = new DataGridTemplateColumn
        {
            Header = AppLanguageManager.Format("收藏", "Favorite"),
            Width = 38,
            CellTemplate = (DataTemplate)FindResource("FavoriteCell"),
            IsReadOnly = true
        };
        grid.Columns.Add(favoriteColumn);
        // Favorite copies as localized "Yes" or an empty string rather than a boolean.
        _copyColumns[favoriteColumn] = row => row.IsFavorite
            ? AppLanguageManager.Format("是", "Yes")
            : "";
        // The toggle binds two-way to Expanded, so clicking it flips the row's Expanded value, and
        // it is disabled while CanConfigure is false.
        var factory = new FrameworkElementFactory(typeof(ToggleButton));
        factory.SetValue(StyleProperty, FindResource("MoreAction"));
        factory.SetValue(ContentProperty, "⋯");
        factory.SetValue(ToolTipProperty, AppLanguageManager.T("更多设置"));
        factory.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Expanded") { Mode = BindingMode.TwoWay });
        factory.SetBinding(IsEnabledProperty, new Binding("CanConfigure"));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = 32,
            CellTemplate = new DataTemplate { VisualTree = factory },
            IsReadOnly = true
        });
        // Property strings serve as both the binding path and the tooltip binding, so they must
        // match the row's property names exactly.
        Text("点名", "Name", 140, row => row.Name, readOnly: false);
        Text("地址范围", "Address", 105, row => row.Address);
        Text("工程值", "Value", 105, row => row.Value);
        // Inline cells get the sub-object (e.g. Scale) as DataContext, and copy uses its
        // DisplayText.
        Inline("系数", "Scale", 90, row => row.Scale.DisplayText);
        Inline("单位", "Unit", 70, row => row.Unit.DisplayText);
        Inline("预警下限", "LowAlarm", 100, row => row.LowAlarm.DisplayText);
        Inline("预警上限", "HighAlarm", 100, row => row.HighAlarm.DisplayText);
        Text("解析方式", "ParseLabel", 175, row => row.ParseLabel);
        Text("质量", "Quality", 90, row => row.Quality);
        Text("报警", "Alarm", 100, row => row.Alarm);
        Text("更新时间", "Timestamp", 90, row => row.Timestamp);
        Text("原始值", "RawValue", 140, row => row.RawValue);
        Text("原始十六进制", "RawHex", 160, row => row.RawHex);

        void Text(string label, string property, double width,
            Func<ParameterRowEditor, string> copiedValue, bool readOnly = true)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(5, 2, 5, 2)));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            // The tooltip shows the full value when the cell text is trimmed with an ellipsis.
            style.Setters.Add(new Setter(ToolTipProperty, new Binding(property)));
            if (property is "Value" or "RawValue" or "RawHex")
            {
                // Keep the last real value readable after disconnect, but make it visually stale.
                var stale = new DataTrigger { Binding = new Binding("Task.IsDataStale"), Value = true };
                stale.Setters.Add(new Setter(TextBlock.ForegroundProperty,
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x70, 0x85))));
                style.Triggers.Add(stale);
            }
            // Read-only columns bind OneWay; the editable column binds TwoWay with
            // PropertyChanged, so each keystroke updates the row.
            var column = new DataGridTextColumn
            {
                Header = AppLanguageManager.T(label),
                Width = width,
                IsReadOnly = readOnly,
                ElementStyle = style,
                Binding = new Binding(property)
                {
                    Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                }
            };
            _copyColumns[column] = copiedValue;
            grid.Columns.Add(column);
        }

        // The grid treats these columns as read-only; OpenRowMenu leaves context menus raised
        // inside InlineParameterCell to that cell.
        void Inline(string label, string property, double width,
            Func<ParameterRowEditor, string> copiedValue)
        {
            var factory = new FrameworkElementFactory(typeof(InlineParameterCell));
            factory.SetBinding(DataContextProperty, new Binding(property));
            var column = new DataGridTemplateColumn
            {
                Header = AppLanguageManager.T(label),
                Width = width,
                IsReadOnly = true,
                CellTemplate = new DataTemplate { VisualTree = factory }
            };
            _copyColumns[column] = copiedValue;
            grid.Columns.Add(column);
        }
    }

    private void RestoreParse(object sender, RoutedEventArgs e)
    {
        // The row comes from the sender's DataContext; other senders are ignored.
        if (sender is FrameworkElement { DataContext: ParameterRowEditor row })
        {
            row.RestoreParsing();
        }
    }

    private void SelectPoint(object sender, SelectionChangedEventArgs e) => UpdateSelectedRows();

    private void SelectCells(object sender, SelectedCellsChangedEventArgs e) => UpdateSelectedRows();

    /// <summary>
    /// Merges whole-row selection with the rows that own selected cells; Distinct counts a row once
    /// when it appears in both.
    /// </summary>
    private void UpdateSelectedRows()
    {
        if (DataContext is ParameterListModel model)
        {
            var wholeRows = PointGrid.SelectedItems.Cast<ParameterRowEditor>();
            var cellRows = PointGrid.SelectedCells.Select(cell => cell.Item).OfType<ParameterRowEditor>();
            model.SelectedRows = wholeRows.Concat(cellRows).Distinct().ToArray();
        }
    }

    private void ChangeSelectionMode(object sender, RoutedEventArgs e)
    {
        // Returns while the grid is not yet created, since the handler can run before PointGrid
        // exists.
        if (PointGrid is null)
        {
            return;
        }
        // Keep behavior unsurprising: a selection is all cells or all rows, never both.
        PointGrid.UnselectAll();
        PointGrid.UnselectAllCells();
        // Cell mode uses CellOrRowHeader and shows 18-wide row headers, so whole rows remain
        // selectable from the header; row mode hides them.
        PointGrid.SelectionUnit = CellSelection.IsChecked == true
            ? DataGridSelectionUnit.CellOrRowHeader : DataGridSelectionUnit.FullRow;
        PointGrid.HeadersVisibility = CellSelection.IsChecked == true
            ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column;
        PointGrid.RowHeaderWidth = CellSelection.IsChecked == true ? 18 : 0;
        // Both selections were just cleared, so this resets model.SelectedRows to empty.
        UpdateSelectedRows();
    }

    private void BeginNameEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (DataContext is ParameterListModel model)
        {
            // A non-row item sets ActiveEditingRow to null.
            model.ActiveEditingRow = e.Row.Item as ParameterRowEditor;
        }
    }

    private void EndNameEdit(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Row.Item is not ParameterRowEditor row)
        {
            return;
        }
        // The model is captured now because the work below runs later.
        var model = row.Task.ParameterList;
        // Deferred to Background priority so the grid finishes ending the edit and the new name
        // reaches the row before the filter is refreshed.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // If editing has already moved to another row, that row keeps its ActiveEditingRow
            // mark.
            if (model.ActiveEditingRow == row)
            {
                model.ActiveEditingRow = null;
            }
            // Protect the current user's active editor from surprising collection-view changes.
            model.RequestFilterRefresh();
        }));
    }

    private void ClearFilters(object sender, RoutedEventArgs e)
    {
        if (DataContext is ParameterListModel model)
        {
            model.ClearFilters();
            // Focus returns to the search box so a new filter can be typed at once.
            SearchInput.Focus();
        }
    }

    private void GridKeyDown(object sender, KeyEventArgs e)
    {
        // Ignored while a text box has focus, so Ctrl+C there copies its selected text as usual.
        if (e.Key != Key.C || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
            Keyboard.FocusedElement is TextBoxBase)
        {
            return;
        }
        CopySelectedData();
        e.Handled = true;
    }

    private void CopySelection(object sender, RoutedEventArgs e) => CopySelectedData();

    private void CopySelectedData()
    {
        if (DataContext is not ParameterListModel model)
        {
            return;
        }
        // Place an in-progress edit into the bound value before reading it for the clipboard.
        if (!PointGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true) ||
            !PointGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
        {
            // If committing fails, for example on a validation error, nothing is copied and no
            // status is shown.
            return;
        }
        var data = BuildSelectedData();
        // A null result means no row is selected, so a hint is shown instead.
        if (data is not (var text, var rows, var columns))
        {
            model.InlineStatusText = AppLanguageManager.Format("请先选择要复制的点位或单元格。", "Select points or cells to copy first.");
            return;
        }
        SetClipboard(text, rows, columns);
    }

    /// <summary>
    /// Returns the formatted text with row and column counts, excluding the header row, or null
    /// when no row is selected.
    /// </summary>
    private (string Text, int Rows, int Columns)? BuildSelectedData()
    {
        var fullRows = PointGrid.SelectedItems.Cast<ParameterRowEditor>().ToHashSet();
        // Keeps only cells of real rows in copyable columns, so toggle-column cells drop out.
        var cells = PointGrid.SelectedCells.Where(cell => cell.Item is ParameterRowEditor &&
            _copyColumns.ContainsKey(cell.Column)).ToArray();
        var selectedRows = fullRows.Concat(cells.Select(cell => (ParameterRowEditor)cell.Item)).ToHashSet();
        // Rows follow the grid's item order, so the output matches screen order whatever order
        // they were clicked in.
        var rows = PointGrid.Items.Cast<ParameterRowEditor>().Where(selectedRows.Contains).ToArray();
        if (rows.Length == 0)
        {
            return null;
        }
        // Columns follow DisplayIndex, so reordered columns copy as shown. Any full-row selection
        // includes every copyable column; otherwise only columns holding a selected cell are kept.
        // Example: Name of row A and Value of row B, with no full rows, give columns Name and
        // Value, with A as (name, "") and B as ("", value): 2 rows × 2 columns.
        var columns = PointGrid.Columns.Where(_copyColumns.ContainsKey).OrderBy(column => column.DisplayIndex)
            .Where(column => fullRows.Count > 0 || cells.Any(cell => cell.Column == column)).ToArray();
        var selectedCells = cells.Select(cell => (cell.Item, cell.Column)).ToHashSet();
        // Full-row copy includes the whole real row. When mixed with cell copy, boundaries
        // remain visible by leaving unselected cells in full-row rows empty.
        var values = rows.Select(row => columns.Select(column =>
            (fullRows.Contains(row) || selectedCells.Contains((row, column))) ?
            _copyColumns[column](row) : "").ToArray());
        // A null header becomes empty header text.
        return (PointGridClipboardFormatter.Format(columns.Select(column => column.Header?.ToString() ?? ""),
            values), rows.Length, columns.Length);
    }

    private void CopyCurrentCell(ParameterRowEditor row)
    {
        // Copies nothing when there is no current column or it is not copyable.
        var column = PointGrid.CurrentCell.Column;
        if (column is null || !_copyColumns.TryGetValue(column, out var copiedValue))
        {
            return;
        }
        SetClipboard(PointGridClipboardFormatter.Format(new[] { column.Header?.ToString() ?? "" },
            new[] { new[] { copiedValue(row) } }), 1, 1);
    }

    private void SetClipboard(string text, int rows, int columns)
    {
        if (DataContext is not ParameterListModel model)
        {
            return;
        }
        try
        {
            // Clipboard.SetText throws ExternalException while another process holds the
            // clipboard, which is reported as busy.
            Clipboard.SetText(text, TextDataFormat.UnicodeText);
            model.ReportInlineStatus(AppLanguageManager.Format("已复制 {0} 行 × {1} 列（含表头），可粘贴到 Excel。", "Copied {0} rows × {1} columns with headers. Paste into Excel.", rows, columns), false);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            model.InlineStatusText = AppLanguageManager.Format("剪贴板当前被占用，请重试。", "The clipboard is busy. Please try again.");
        }
    }

    private void SelectContextRow(object sender, MouseButtonEventArgs e)
    {
        // CurrentItem is unreliable with this scrolling grid, so remember the exact
        // visual row under the right mouse button for tasks that start from the menu.
        _contextRow = Ancestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item as ParameterRowEditor;
        // In row mode, right-clicking an unselected row makes it the only selection, while
        // right-clicking inside a selection keeps it, so menu actions apply to all of it.
        if (_contextRow is not null && PointGrid.SelectionUnit == DataGridSelectionUnit.FullRow &&
            !PointGrid.SelectedItems.Contains(_contextRow))
        {
            PointGrid.SelectedItem = _contextRow;
        }
        // Moving the current cell to the clicked cell makes the current-cell copy item target the
        // cell under the pointer.
        if (Ancestor<DataGridCell>(e.OriginalSource as DependencyObject) is DataGridCell cell)
        {
            PointGrid.CurrentCell = new DataGridCellInfo(cell);
        }
    }

    private void OpenRowMenu(object sender, ContextMenuEventArgs e)
    {
        // Inside inline cells no menu is built here and the event is left to the cell.
        if (Ancestor<InlineParameterCell>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }
        if (DataContext is not ParameterListModel model)
        {
            // Without a model, no menu opens.
            e.Handled = true;
            return;
        }
        // Prefers the row under the event source; a negative CursorLeft means the menu was opened
        // from the keyboard, so the grid's current item is used, otherwise the remembered
        // right-clicked row.
        var target = Ancestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item as ParameterRowEditor ??
            (e.CursorLeft < 0 ? PointGrid.CurrentItem as ParameterRowEditor : _contextRow);
        // Refreshes SelectedRows before reading it, so enabled states match the grid.
        UpdateSelectedRows();
        var selected = model.SelectedRows.ToArray();
        // A new menu on each opening lets labels and enabled states follow the current target and
        // selection.
        var menu = new ContextMenu();
        void Item(string label, bool enabled, Action action)
        {
            var item = new MenuItem { Header = AppLanguageManager.T(label), IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Item("复制所选（含表头）", selected.Length > 0, CopySelectedData);
        // Enabled only with a target and a current column that has a copy function.
        Item("复制当前单元格（含表头）", target is not null && PointGrid.CurrentCell.Column is { } column &&
            _copyColumns.ContainsKey(column), () =>
            {
                if (target is not null)
                {
                    CopyCurrentCell(target);
                }
            });
        if (target is not null)
        {
            Item(target.IsFavorite ? "取消收藏" : "收藏点位", true, () => target.IsFavorite = !target.IsFavorite);
        }
        menu.Items.Add(new Separator());
        // The default row gets no point-analysis item.
        if (target is not null && !target.IsDefault)
        {
            menu.Items.Add(PointAnalysisWindow.CreateMenuItem(target, this));
        }
        menu.Items.Add(DataWindowSettingsWindow.CreateMenuItem(model.Task, this));
        // Configuration items appear only for register tasks with a target and a non-empty
        // selection.
        if (target is not null && model.Task.IsRegisterTask && selected.Length > 0)
        {
            menu.Items.Add(new Separator());
            // Enabled only when exactly one row is selected; its Settings go into the static
            // field.
            Item("复制配置", selected.Length == 1, () => _copiedSettings = selected[0].Source!.Definition.Settings);
            Item("粘贴配置", _copiedSettings is not null, () => model.ApplyMany(selected, _copiedSettings));
            // Passing null as the settings is what this menu labels as restoring inheritance for
            // every selected row.
            Item("全部恢复继承", true, () => model.ApplyMany(selected, null));
            Item("恢复选中默认名称", true, () => model.Task.RestoreDefaultPointNames(selected.Select(r => r.Source!)));
        }
        PointGrid.ContextMenu = menu;
    }

    /// <summary>
    /// Only a click on a cell of the column bound to Value, on a row whose Source is a DataRow,
    /// starts a write; other clicks pass through untouched.
    /// </summary>
    private async void WriteValue(object sender, MouseButtonEventArgs e)
    {
        if (Ancestor<DataGridCell>(e.OriginalSource as DependencyObject) is
            { Column: DataGridBoundColumn { Binding: Binding { Path.Path: "Value" } },
              DataContext: ParameterRowEditor { Source: DataRow row } cellOwner })
        {
            // Marked handled before the await, so the grid does not also process the click.
            e.Handled = true;
            await cellOwner.Task.WriteDataRowAsync(row);
        }
    }

    private async void ExportStationPointTable(object sender, RoutedEventArgs e)
    {
        // Export needs both a model and a hosting MainWindow; otherwise nothing happens.
        if (DataContext is not ParameterListModel model ||
            Window.GetWindow(this) is not MainWindow window)
        {
            return;
        }
        // Commits any open edit, so a name still being typed is included in the export.
        if (!PointGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true) ||
            !PointGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
        {
            return;
        }
        await window.ExportStationPointTableAsync(model.Task.Device, model.Task.UnitId);
    }

    /// <summary>
    /// Returns the nearest T, starting with the element itself, or null. It walks visual parents
    /// for Visuals and logical parents otherwise, since VisualTreeHelper.GetParent throws on
    /// non-Visual elements such as text runs.
    /// </summary>
    private static T? Ancestor<T>(DependencyObject? value) where T : DependencyObject
    {
        while (value is not null)
        {
            if (value is T found)
            {
                return found;
            }
            value = value is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(value) : LogicalTreeHelper.GetParent(value);
        }
        return null;
    }
}
