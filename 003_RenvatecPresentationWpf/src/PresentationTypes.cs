/*
 * Defines the view layer's enums, row records for the scan, traffic and protocol views, option
 * records whose ToString gives a translated label, a write-confirmation contract, localization
 * helpers, window placement and a settings editor for one register group. WindowSettingsViewModel
 * edits a copy of its task's data type and byte order, and it changes the task only when Apply
 * runs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Renvatec.Application;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

public enum AppLanguage { Chinese, English }

public enum RegisterResultFilter { All, Readable, Errors, Timeout }

public enum PurchaseUiState { SelectPlan, AwaitingPayment, Activating, Activated, OrderClosed, Failed }

public sealed record ScanResultRow(string Kind, string Candidate, bool Responded, string Detail, string ResponseTime);

public sealed record TrafficRow(string Time, string Device, string Transport, string Direction, string CorrelationId, int ByteCount,
    string Elapsed, string HexFrame, string Detail, string FunctionCode);

public sealed record ProtocolFieldRow(string Section, string Field, string Value);

public sealed record ReadFunctionOption(string DisplayName, ModbusFunction Function)
{
    /// <summary>
    /// DisplayName is kept untranslated and passed through AppLanguageManager.T each time the
    /// record is shown, so a bound list displays the translation while the selected item still
    /// carries Function.
    /// </summary>
    public override string ToString() => AppLanguageManager.T(DisplayName);
}

public sealed record AddressDisplayModeOption(string DisplayName, AddressDisplayMode Mode)
{
    public override string ToString() => AppLanguageManager.T(DisplayName);
}

/// <summary>
/// Asks the operator to confirm a write; null means cancelled.
/// </summary>
public interface IConfirmationService
{
    WriteValueDialogResult? PromptWriteValue(WriteValueDialogRequest request);
}

public static class LocalizationExtensions
{
    public static string T(this string text) => AppLanguageManager.T(text);

    public static string Format(this string chinese, string english, params object[] arguments) =>
        AppLanguageManager.Format(chinese, english, arguments);
}

/// <summary>
/// Keeps windows inside the screen's work area: Install fits every window as it loads, Fit one
/// window now.
/// </summary>
public static class WindowViewport
{
    public static void Install() =>
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => Fit((Window)sender)));

    public static void Fit(Window window)
    {
        var area = SystemParameters.WorkArea;
        if (window.ActualWidth > area.Width) window.Width = area.Width;
        if (window.ActualHeight > area.Height) window.Height = area.Height;
        // ActualWidth still holds the size from before the line above took effect, so Math.Min
        // caps it at the work area. Math.Max keeps the upper bound from falling below the lower
        // one, which Math.Clamp would reject. Example: a work area of 0..1920 and a window 800
        // wide at Left 1500 give the range 0..1120, so Left becomes 1120.
        window.Left = Math.Clamp(window.Left, area.Left, Math.Max(area.Left, area.Right - Math.Min(window.ActualWidth, area.Width)));
        window.Top = Math.Clamp(window.Top, area.Top, Math.Max(area.Top, area.Bottom - Math.Min(window.ActualHeight, area.Height)));
    }
}

/// <summary>
/// The default parse type and byte order of one register group, edited in a draft and applied
/// through the task's own window configuration.
/// </summary>
public sealed class WindowSettingsViewModel : BindableBase
{
    private DisplayDataType _dataType;
    private ByteOrder _byteOrder;

    public WindowSettingsViewModel(PollingTaskViewModel task)
    {
        Task = task;
        _dataType = task.DisplayDataType;
        _byteOrder = task.ByteOrder;
    }

    public PollingTaskViewModel Task { get; }
    public IReadOnlyList<DisplayDataType> DataTypes => Task.DisplayDataTypes;
    public IReadOnlyList<ByteOrder> ByteOrders => Task.ByteOrders;
    public DisplayDataType DataType { get => _dataType; set { if (Set(ref _dataType, value)) OnPropertyChanged(nameof(IsDirty)); } }
    public ByteOrder ByteOrder { get => _byteOrder; set { if (Set(ref _byteOrder, value)) OnPropertyChanged(nameof(IsDirty)); } }
    /// <summary>
    /// Compares the draft with the task's live values, so it turns false again when the original
    /// values are picked back.
    /// </summary>
    public bool IsDirty => DataType != Task.DisplayDataType || ByteOrder != Task.ByteOrder;

    public void Apply()
    {
        // The task's whole configuration goes through JSON and only the two keys named after the
        // properties are replaced, so every other setting reaches ApplyWindowConfiguration
        // unchanged.
        var draft = JsonSerializer.SerializeToNode(Task.CaptureConfiguration())!.AsObject();
        draft[nameof(WorkspacePollingTask.DisplayDataType)] = DataType.ToString();
        draft[nameof(WorkspacePollingTask.ByteOrder)] = ByteOrder.ToString();
        Task.ApplyWindowConfiguration(draft.Deserialize<WorkspacePollingTask>()!);
        OnPropertyChanged(nameof(IsDirty));
    }
}
