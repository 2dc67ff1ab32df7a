/*
 * Hosts an inline editor for an InlineParameterField. A mouse press starts editing, Enter commits,
 * Escape cancels, and focus leaving the cell commits. The context menu is rebuilt each time it
 * opens, from the field's current capabilities.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

/// <summary>Executes right-click parameter actions and supports committing with the Enter key.</summary>
public partial class InlineParameterCell : UserControl
{
    public InlineParameterCell()
    {
        InitializeComponent();
    }

    private void StartEdit(object sender, MouseButtonEventArgs e)
    {
        // Ignores the press when no field is bound, the field is read-only, or it is already
        // editing.
        if (DataContext is not InlineParameterField field || !field.CanEdit || field.IsEditing) return;
        field.BeginEdit();
        e.Handled = true;
        // Focus and select-all are queued for after the current mouse event has been handled. The
        // reference check skips them if the cell was rebound to a different field in the meantime.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() =>
        {
            if (ReferenceEquals(DataContext, field)) { Input.Focus(); Input.SelectAll(); }
        }));
    }
    private void InputKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (DataContext is not InlineParameterField field) return;
        if (e.Key == Key.Escape) { field.Cancel(); e.Handled = true; }
        else if (e.Key == Key.Enter) { field.Commit(); e.Handled = true; }
    }
    private void InputLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Commits only when focus has left the whole cell, not when it merely moves between
        // elements inside it.
        if (DataContext is InlineParameterField field && !IsKeyboardFocusWithin) field.Commit();
    }

    private void OpenMenu(object sender, ContextMenuEventArgs e)
    {
        // With no bound field, marking the event handled suppresses the menu.
        if (DataContext is not InlineParameterField field) { e.Handled = true; return; }
        var menu = new ContextMenu();
        // Default rows get no analysis or task settings entries.
        if (!field.Row.IsDefault)
        {
            menu.Items.Add(PointAnalysisWindow.CreateMenuItem(field.Row, this));
            menu.Items.Add(DataWindowSettingsWindow.CreateMenuItem(field.Row.Task, this));
            // The separator is added only when field-specific items will follow it.
            if (field.CanRestore || field.CanApplySelection || field.CanClear || field.IsEditing)
                menu.Items.Add(new Separator());
        }
        if (field.CanRestore) AddMenuItem("恢复分组默认", () => field.Restore());
        if (field.CanApplySelection) AddMenuItem("应用当前值到选中参数", () => field.ApplyToSelection());
        if (field.CanClear) AddMenuItem(field.IsLimit ? "关闭此限值" : "无单位", () => field.Clear());
        if (field.IsEditing)
        {
            // Returns true only to fit the Func<bool> signature that AddMenuItem expects.
            AddMenuItem("取消本次编辑", () => { field.Cancel(); return true; });
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = AppLanguageManager.T("剪切"), Command = ApplicationCommands.Cut, CommandTarget = Input
            });
            menu.Items.Add(new MenuItem
            {
                Header = AppLanguageManager.T("复制"), Command = ApplicationCommands.Copy, CommandTarget = Input
            });
            menu.Items.Add(new MenuItem
            {
                Header = AppLanguageManager.T("粘贴"), Command = ApplicationCommands.Paste, CommandTarget = Input
            });
        }
        // An empty menu is suppressed rather than shown.
        if (menu.Items.Count == 0) { e.Handled = true; return; }
        // Assigned to both the cell and the input box so a right-click on either shows this
        // freshly built menu.
        ContextMenu = Input.ContextMenu = menu;
        void AddMenuItem(string label, System.Func<bool> action)
        {
            var item = new MenuItem { Header = AppLanguageManager.T(label) };
            // The action's bool result is discarded.
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
    }
}
