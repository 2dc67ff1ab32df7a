/*
 * Manages one visible settings window per owner window for a single polling task. Showing it for
 * the task already open brings that window forward. Showing it for another task closes the old
 * window first. Edits go through the view model. Closing with unapplied edits asks the user first,
 * unless Cancel was pressed. When the owner is MainWindow, its navigation refreshes after each
 * successful apply and again when the window closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Renvatec.Presentation.Wpf.Localization;
using System.Linq;

namespace Renvatec.Presentation.Wpf;

/// <summary>A non-modal edit window for the selected polling task only.</summary>
public partial class DataWindowSettingsWindow : Window
{
    private readonly WindowSettingsViewModel _model;
    /// <summary>
    /// Set only by Cancel so that CheckClosing lets the window close without asking.
    /// </summary>
    private bool _discard;
    public event System.Action? ConfigurationApplied;

    public PollingTaskViewModel Task => _model.Task;

    public DataWindowSettingsWindow(PollingTaskViewModel task)
    {
        _model = new WindowSettingsViewModel(task);
        InitializeComponent();
        AppLanguageManager.Localize(this);
        DataContext = _model;
        Closing += CheckClosing;
    }

    public static DataWindowSettingsWindow? ShowFor(PollingTaskViewModel task, Window owner)
    {
        var existing = System.Windows.Application.Current.Windows.OfType<DataWindowSettingsWindow>()
            .FirstOrDefault(window => window.IsVisible && window.Owner == owner);
        if (existing is not null)
        {
            if (existing.Task == task) { existing.Activate(); return existing; }
            // Closing may be vetoed by the old window's unsaved-changes prompt.
            existing.Close();
            // If the user kept the old window open, nothing new is opened and the caller gets
            // null.
            if (existing.IsVisible) return null;
        }
        var window = new DataWindowSettingsWindow(task) { Owner = owner };
        if (owner is MainWindow main)
        {
            window.ConfigurationApplied += main.RefreshNavigationAfterSettings;
            // Also refreshes on close, so navigation updates even when the window is cancelled
            // without applying.
            window.Closed += (_, _) => main.RefreshNavigationAfterSettings();
        }
        window.Show();
        return window;
    }

    public static MenuItem CreateMenuItem(PollingTaskViewModel task, FrameworkElement anchor)
    {
        var item = new MenuItem { Header = AppLanguageManager.T("当前寄存器设置…") };
        // Uses the anchor's host window as owner, which scopes the one-window-per-owner check in
        // ShowFor.
        item.Click += (_, _) => ShowFor(task, Window.GetWindow(anchor)!);
        return item;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // ConfigurationApplied is raised only if Apply does not throw. Only the three listed
        // exception types are shown to the user, with the message passed through translation;
        // other exceptions propagate.
        try { _model.Apply(); ConfigurationApplied?.Invoke(); }
        catch (Exception ex) when (ex is ArgumentException or OverflowException or FormatException)
        { MessageBox.Show(this, AppLanguageManager.T(ex.Message), AppLanguageManager.T("当前寄存器设置")); }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) { _discard = true; Close(); }
    private void CheckClosing(object? sender, CancelEventArgs e)
    {
        if (_discard || !_model.IsDirty) return;
        // The close is cancelled for any answer other than Yes.
        e.Cancel = MessageBox.Show(this, AppLanguageManager.T("存在未应用修改，是否放弃？"), AppLanguageManager.T("当前寄存器设置"), MessageBoxButton.YesNo) != MessageBoxResult.Yes;
    }
}
