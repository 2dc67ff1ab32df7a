/*
 * Holds the state of one apply-to-all parse dialog for a polling task. It snapshots the task's
 * address mode, function, read range and configuration revision. The user picks a start address,
 * and preview rows show which existing points would be replaced or kept. The preview is rebuilt on
 * each address change and whenever the task's revision or closing state changes. Apply validates
 * again before handing the format to the task, and Dispose must be called to unhook the task's
 * PropertyChanged handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Renvatec.Application;
using Renvatec.Protocol;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// 独立于 POCO 视图模型的对话框会话。在该状态生命周期内，实时轮询 UI 状态
/// 仍保持对话框打开；当已有状态发生变化时则禁用 `确认`。
/// </summary>
public sealed class BulkParseDraft : BindableBase, IDisposable
{
    private readonly PollingTaskViewModel _task;
    private readonly DisplayDataType _type;
    private readonly ByteOrder _order;
    /// <summary>
    /// Revision captured at open; any mismatch with the task's current revision makes the draft
    /// stale and blocks Apply.
    /// </summary>
    private readonly long _revision;
    private readonly AddressDisplayMode _addressMode;
    private readonly ModbusFunction _function;
    private readonly int _readStart;
    private readonly int _readQuantity;
    private readonly int _width;
    private string _startAddress;
    private string _summary = "";
    private string _error = "";
    private bool _canApply;
    private bool _applying;
    private bool _disposed;

    public ObservableCollection<BulkParsePreviewRow> PreviewRows { get; } = [];

    public BulkParseDraft(PollingTaskViewModel task, DataRow row, DisplayDataType type,
        ByteOrder order, long revision)
    {
        _task = task;
        _type = type;
        // The order is normalized for the type first, so labels, preview and Apply all use the
        // same order.
        _order = PointValueCodec.NormalizeByteOrder(type, order);
        _revision = revision;
        _addressMode = task.AddressDisplayMode;
        _function = task.SelectedFunction.Function;
        (_readStart, _readQuantity) = task.GetBulkParseReadRange();
        _width = DataValueEncoder.RegisterWidth(type);
        _startAddress = FormatAddress(row.Address);
        // Choices cover every register in the read range, not only multiples of the width, so any
        // start offset can be picked.
        AddressChoices = Enumerable.Range(_readStart, _readQuantity).Select(FormatAddress).ToArray();
        Refresh();
        task.PropertyChanged += SourceChanged;
    }

    /// <summary>该模式中对用户可见的协议地址。</summary>
    public string StartAddress
    {
        get => _startAddress;
        set { if (Set(ref _startAddress, value)) Refresh(); }
    }

    /// <summary>受下拉菜单约束、且便于复制的可见地址。</summary>
    public IReadOnlyList<string> AddressChoices { get; }

    /// <summary>已校验预览的最新结果。</summary>
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    /// <summary>起始地址开始改变时返回的最新验证错误。</summary>
    public string Error { get => _error; private set { if (Set(ref _error, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>`false` 表示预览失效或关闭窗口，“确认”必须禁用。</summary>
    public bool CanApply
    {
        // Live conditions are checked on every read, so this turns false as soon as the task
        // closes or its revision moves, even before Refresh runs.
        get => _canApply && !_disposed && !_task.IsClosing && _task.ConfigurationRevision == _revision;
        private set => Set(ref _canApply, value);
    }

    public string Title => AppLanguageManager.Format("应用到全部参数", "Apply to All Points");
    public string FormatLabel => AppLanguageManager.Format(
        "{0} · {1} · 每值 {2} 个寄存器", "{0} · {1} · {2} registers per value",
        _type, PointValueCodec.OrderLabel(_type, _order), _width);
    public string ReadRangeLabel => AppLanguageManager.Format(
        "读取范围：{0}–{1}（{2} 个寄存器）", "Read range: {0}–{1} ({2} registers)",
        FormatAddress(_readStart), FormatAddress(_readStart + _readQuantity - 1), _readQuantity);
    public string AddressModeLabel => _addressMode switch
    {
        AddressDisplayMode.ProtocolZeroBased => AppLanguageManager.Format("协议 0 基地址", "Protocol address (0-based)"),
        AddressDisplayMode.OneBased => AppLanguageManager.Format("用户 1 基地址", "User address (1-based)"),
        _ => AppLanguageManager.Format("传统分区地址", "Traditional reference address"),
    };
    public string StartAddressLabel => AppLanguageManager.Format("起始地址", "Starting Address");
    public string StartAddressHint => AppLanguageManager.Format(
        "从所选地址开始，按每值 {0} 个寄存器依次组合。", "Group consecutive registers from the selected address, using {0} registers per value.", _width);
    public string PreviewLabel => AppLanguageManager.Format("应用预览", "Application Preview");
    public string AddressColumnLabel => AppLanguageManager.Format("寄存器地址", "Register Addresses");
    public string NameColumnLabel => AppLanguageManager.Format("参数名称", "Point Name");
    public string ParseColumnLabel => AppLanguageManager.Format("解析格式", "Parse Format");
    public string ActionColumnLabel => AppLanguageManager.Format("操作", "Action");
    public string OverwriteNotice => AppLanguageManager.Format(
        "从所选起点至最后一个完整参数范围内，已有的单独解析设置也会被覆盖；名称、系数、偏移、单位、预警和收藏设置保留。",
        "Existing individual parse settings from the selected start through the last complete point will also be replaced. Names, scale, offset, units, alarms and favorites are preserved.");
    public string ApplyLabel => AppLanguageManager.Format("应用", "Apply");
    public string CancelLabel => AppLanguageManager.Format("取消", "Cancel");

    public void Refresh()
    {
        // Skipped while Apply runs so change notifications raised during ApplyBulkParse don't
        // clear the preview mid-apply.
        if (_disposed || _applying) return;
        PreviewRows.Clear();
        Summary = "";
        CanApply = false;
        try
        {
            // Thrown as ArgumentException so a stale revision surfaces through the same validation
            // catch as an Error message.
            if (_task.ConfigurationRevision != _revision)
                throw new ArgumentException(AppLanguageManager.Format("配置已变化，请关闭窗口后重新选择解析方式。", "The configuration changed. Close this window and choose the parse format again."));
            var start = ParseStartAddress();
            var preview = _task.PreviewBulkParse(_type, _order, start, _revision);
            // Integer division drops an incomplete trailing value. For example, a read start of
            // 100, a quantity of 10, a start of 103 and a width of 2 give count = (110 − 103) / 2
            // = 3 and an exclusive end of 109. That keeps 3 registers before the start and 1
            // trailing register.
            var count = (_readStart + _readQuantity - start) / _width;
            var exclusiveEnd = start + count * _width;
            foreach (var point in preview.Active.OrderBy(point => point.Definition.ProtocolAddress))
            {
                var address = point.Definition.ProtocolAddress!.Value;
                var end = address + point.Configuration.RegisterCount - 1;
                // A point applies only if it lies wholly inside [start, exclusiveEnd). With start
                // 103, a point at 102–103 straddles the start and is kept.
                var applies = address >= start && end < exclusiveEnd;
                PreviewRows.Add(new BulkParsePreviewRow(
                    address == end ? FormatAddress(address) : $"{FormatAddress(address)}–{FormatAddress(end)}",
                    point.Definition.IsCustomName ? point.Definition.Name : AppLanguageManager.Format("参数 {0}", "Point {0}", FormatAddress(address)),
                    point.Configuration.ParseLabel,
                    applies
                        ? AppLanguageManager.Format("应用", "Apply")
                        : AppLanguageManager.Format("保留", "Keep")));
            }
            Summary = AppLanguageManager.Format(
                "应用 {0} 个完整参数；起点前保留 {1} 个寄存器，末尾保留 {2} 个寄存器。",
                "Apply to {0} complete points; keep {1} registers before the start and {2} trailing registers.",
                count, start - _readStart, _readStart + _readQuantity - exclusiveEnd);
            Error = "";
            CanApply = true;
        }
        catch (Exception error) when (IsValidationError(error))
        {
            Error = AppLanguageManager.T(error.Message);
        }
        // Raised explicitly because the setter notifies only when _canApply changes, but the
        // getter also depends on revision, closing and disposal.
        OnPropertyChanged(nameof(CanApply));
    }

    /// <summary>重新校验预览后，将解析方式应用到轮询任务。</summary>
    public bool Apply()
    {
        // Refresh runs first, so a revision change or closed task since the last preview blocks
        // the apply.
        Refresh();
        if (!CanApply) return false;
        try
        {
            // _applying suppresses Refresh and SourceChanged while the task applies, and the
            // finally clears it whether the apply succeeds or throws.
            _applying = true;
            _task.ApplyBulkParse(_type, _order, ParseStartAddress(), _revision);
            return true;
        }
        catch (Exception error) when (IsValidationError(error))
        {
            Error = AppLanguageManager.T(error.Message);
            CanApply = false;
            return false;
        }
        finally { _applying = false; }
    }

    private int ParseStartAddress()
    {
        // The formatter's ArgumentException is replaced with one localized hint; other exception
        // types pass through to the callers' validation catch.
        try { return ModbusAddressFormatter.Parse(StartAddress, _addressMode, _function); }
        catch (ArgumentException) { throw new ArgumentException(AppLanguageManager.Format("请输入当前地址模式下的有效起始地址。", "Enter a valid starting address in the displayed address mode.")); }
    }

    private string FormatAddress(int address) => ModbusAddressFormatter.Format(address, _addressMode, _function);

    /// <summary>
    /// Only these exception types become a shown error; any other exception propagates out of
    /// Refresh or Apply.
    /// </summary>
    private static bool IsValidationError(Exception error) =>
        error is ArgumentException || error is OverflowException || error is FormatException || error is InvalidOperationException;

    private void SourceChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Other task property changes are ignored because they don't affect this preview.
        if (!_applying && (_task.ConfigurationRevision != _revision || args.PropertyName == nameof(PollingTaskViewModel.IsClosing)))
            Refresh();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before unhooking so the CanApply notification below already reads false.
        _disposed = true;
        _task.PropertyChanged -= SourceChanged;
        OnPropertyChanged(nameof(CanApply));
    }
}
