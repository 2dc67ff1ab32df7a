/*
 * Builds the option lists and per-field editor models used to edit point settings. Byte order
 * choices are computed once from PointValueCodec for every display data type. PointFieldEditor
 * wraps one PointSetting with a mode, a value and a selection flag for batch edits. Every change
 * re-raises its derived display properties and the Changed event. ToSetting converts the edited
 * state back into a PointSetting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvatec.Application;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;
public sealed record PointModeOption(PointSettingMode Mode, string Label);
public sealed record PointByteOrderOption(ByteOrder Order, string Label)
{
    /// <summary>
    /// The table covers every defined enum value, so For fails only on an undefined type value.
    /// </summary>
    private static readonly IReadOnlyDictionary<DisplayDataType, IReadOnlyList<PointByteOrderOption>> Options = Enum.GetValues<DisplayDataType>()
        .ToDictionary(type => type, type => (IReadOnlyList<PointByteOrderOption>)PointValueCodec.ByteOrdersFor(type).Select(order =>
            new PointByteOrderOption(order, PointValueCodec.OrderLabel(type, order))).ToArray());
    public static IReadOnlyList<PointByteOrderOption> For(DisplayDataType type) => Options[type];
}
public sealed class PointFieldEditor : BindableBase
{
    private bool _selected; private PointSettingMode _mode; private string _value;
    public PointFieldEditor(string key, string label, PointSetting setting, string defaultValue, bool defaults, bool batch, bool mixed)
    { Key = key; Label = AppLanguageManager.T(label); DefaultValue = defaultValue; IsBatch = batch; IsMixed = mixed; _selected = !batch;
      _mode = setting.Mode; _value = setting.Mode == PointSettingMode.Override ? setting.Value : defaultValue;
      bool disableAllowed = key is "LowAlarm" or "HighAlarm";
      // Editing the defaults themselves offers no Inherit option.
      var inherit = defaults ? [] : new[] { new PointModeOption(PointSettingMode.Inherit, AppLanguageManager.T("继承默认")) };
      // Modes are listed as Inherit, then Override, then Disabled, and Disabled is offered only
      // for LowAlarm and HighAlarm.
      Modes = [.. inherit, new PointModeOption(PointSettingMode.Override, AppLanguageManager.T("自定义")), .. (disableAllowed ? new[] { new PointModeOption(PointSettingMode.Disabled, AppLanguageManager.Format("关闭", "Disabled")) } : [])]; }
    public string Key { get; } public string Label { get; } public string DefaultValue { get; } public bool IsBatch { get; } public bool IsMixed { get; }
    /// <summary>
    /// A mixed batch field that is not selected shows a placeholder instead of any single mode's
    /// text.
    /// </summary>
    public string SourceText => (Selected || !IsMixed) ? Mode switch { PointSettingMode.Inherit => AppLanguageManager.Format("默认：{0}", "Default: {0}", string.IsNullOrEmpty(DefaultValue) ? "—" : DefaultValue),
        PointSettingMode.Disabled => AppLanguageManager.T("不启用此限值"), _ => AppLanguageManager.T("自定义") } : AppLanguageManager.T("多种值（未修改）");
    public IReadOnlyList<PointModeOption> Modes { get; }
    public bool Selected { get => _selected; set { if (Set(ref _selected, value)) Notify(); } }
    public PointSettingMode Mode { get => _mode; set { if (Set(ref _mode, value)) Notify(); } }
    public string Value { get => _value; set { if (Set(ref _value, value)) Notify(); } }
    /// <summary>
    /// Writes are ignored unless the mode is Override.
    /// </summary>
    public string DisplayValue { get => (Selected || !IsMixed) ? Mode switch { PointSettingMode.Inherit => DefaultValue, PointSettingMode.Disabled => "", _ => Value } : ""; set { if (Mode == PointSettingMode.Override) Value = value; } }
    public string DefaultEditValue {
        get => Mode == PointSettingMode.Disabled ? "" : Value;
        set {
            // For the alarm keys, blank input turns into Disabled: "" gives Disabled and "50"
            // gives Override. The fields are set directly so Changed fires once for both.
            var mode = Key is "LowAlarm" or "HighAlarm" && string.IsNullOrWhiteSpace(value) ? PointSettingMode.Disabled : PointSettingMode.Override;
            if (_value == value && _mode == mode) return;
            _value = value; _mode = mode;
            OnPropertyChanged(nameof(Value)); OnPropertyChanged(nameof(Mode));
            Notify();
        }
    }
    public bool IsValueEnabled => Selected && Mode == PointSettingMode.Override;
    /// <summary>
    /// Settings that are not Override store an empty value.
    /// </summary>
    public PointSetting ToSetting() => new() { Mode = Mode, Value = Mode == PointSettingMode.Override ? Value : "" };
    public event Action? Changed; private void Notify() { OnPropertyChanged(nameof(IsValueEnabled)); OnPropertyChanged(nameof(SourceText)); OnPropertyChanged(nameof(DisplayValue)); OnPropertyChanged(nameof(DefaultEditValue)); Changed?.Invoke(); }
}
