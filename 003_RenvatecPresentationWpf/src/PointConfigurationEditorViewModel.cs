/*
 * Backs an editor for point parse and field settings in three modes: the group defaults (no
 * settings list), a single point, or a batch of points. The constructor loads the first point's
 * settings into private parse state and builds one PointFieldEditor per field; when there is no
 * point, it loads the defaults recast as overriding settings. Batch loads also record whether the
 * points disagree. Edits raise PropertyChanged and the Changed event, and Changed is muted while
 * Load runs. Patch overlays only the selected parse block and selected fields onto a given
 * PointSettings, and ToDefaults builds a PointDefaults from that; AdoptParse, RestoreInheritance
 * and Paste rewrite the state from outside.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Renvatec.Application;
using Renvatec.Protocol;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public sealed class PointConfigurationEditorViewModel : BindableBase
{
    private bool _parseSelected;
    private PointSettingMode _parseMode;
    private DisplayDataType _dataType;
    private ByteOrder _byteOrder;
    private readonly PointDefaults _defaults;
    /// <summary>
    /// Set only during Load; while true, field editor changes and Notify do not raise Changed, so
    /// rebuilding the editors is not reported as an edit.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True when the loaded list holds more than one distinct (ParseMode, DataType, ByteOrder)
    /// triple; only ParseSource reads it.
    /// </summary>
    private bool _mixedParse;
    public event Action? Changed;
    public ObservableCollection<PointFieldEditor> Fields { get; } = [];
    public IReadOnlyList<DisplayDataType> DataTypes { get; } = Enum.GetValues<DisplayDataType>();

    public PointConfigurationEditorViewModel(PointDefaults defaults, IReadOnlyList<PointSettings>? settings = null)
    {
        _defaults = defaults;
        // No list means the group defaults are being edited; two or more items mean batch editing.
        // An empty list is neither defaults nor batch and falls back to DefaultsAsSettings below.
        IsDefaults = settings is null;
        IsBatch = settings is { Count: > 1 };
        Load(settings?.FirstOrDefault() ?? DefaultsAsSettings(defaults), settings);
    }

    public bool IsDefaults { get; }
    public bool IsPoint => !IsDefaults;
    public bool IsBatch { get; }
    public IReadOnlyList<PointByteOrderOption> ByteOrders => PointByteOrderOption.For(DisplayDataType);

    /// <summary>
    /// The defaults editor offers only Override; point editors can also choose Inherit.
    /// </summary>
    public IReadOnlyList<PointModeOption> ParseModes => IsDefaults
        ? [new(PointSettingMode.Override, "分组默认".T())]
        : [new(PointSettingMode.Inherit, "继承默认".T()), new(PointSettingMode.Override, "自定义".T())];

    /// <summary>
    /// Notify runs only when Set reports that the value changed.
    /// </summary>
    public bool ParseSelected { get => _parseSelected; set { if (Set(ref _parseSelected, value)) Notify(); } }
    public PointSettingMode ParseMode { get => _parseMode; set { if (Set(ref _parseMode, value)) Notify(); } }
    public DisplayDataType DataType
    {
        get => _dataType;
        set
        {
            if (_dataType == value) return;
            _dataType = value;
            // Changing the type renormalizes the stored order, so ByteOrder always holds what
            // NormalizeByteOrder returns for the current type; Notify re-raises ByteOrder.
            _byteOrder = PointValueCodec.NormalizeByteOrder(value, _byteOrder);
            OnPropertyChanged(nameof(DataType));
            Notify();
        }
    }

    public ByteOrder ByteOrder
    {
        get => _byteOrder;
        // The incoming value is normalized against the current DataType before the comparison, so
        // the stored order can differ from the one passed in.
        set { if (Set(ref _byteOrder, PointValueCodec.NormalizeByteOrder(DataType, value))) Notify(); }
    }

    /// <summary>
    /// In Inherit mode these show the group defaults and ignore writes; only in Override do they
    /// read and write the local DataType and ByteOrder.
    /// </summary>
    public DisplayDataType DisplayDataType { get => ParseMode == PointSettingMode.Inherit ? _defaults.DataType : DataType; set { if (ParseMode == PointSettingMode.Override) DataType = value; } }
    public ByteOrder DisplayByteOrder { get => ParseMode == PointSettingMode.Inherit ? PointValueCodec.NormalizeByteOrder(_defaults.DataType, _defaults.ByteOrder) : ByteOrder; set { if (ParseMode == PointSettingMode.Override) ByteOrder = value; } }
    public bool CanEditParse => ParseSelected && ParseMode == PointSettingMode.Override;
    public bool CanEditByteOrder => CanEditParse && HasByteOrder;
    public bool HasByteOrder => true;
    public bool HasNoByteOrder => !HasByteOrder;
    /// <summary>
    /// A batch whose parse settings differ and whose parse block is unselected shows the mixed
    /// label; Inherit shows the defaults' type and order; otherwise the local type and order are
    /// shown.
    /// </summary>
    public string ParseSource => IsBatch && !ParseSelected && _mixedParse
        ? "多种解析（未修改）".T()
        : ParseMode == PointSettingMode.Inherit
            ? $"{"默认解析".T()}：{_defaults.DataType} · {PointValueCodec.OrderLabel(_defaults.DataType, _defaults.ByteOrder)}"
            : $"{DataType} · {PointValueCodec.OrderLabel(DataType, ByteOrder)}";

    /// <summary>
    /// Every field becomes Custom, except a blank or whitespace alarm limit, which becomes Off; for
    /// example LowAlarm "" gives PointSetting.Off.
    /// </summary>
    public static PointSettings DefaultsAsSettings(PointDefaults defaults) => new()
    {
        ParseMode = PointSettingMode.Override,
        DataType = defaults.DataType,
        ByteOrder = defaults.ByteOrder,
        Scale = PointSetting.Custom(defaults.Scale),
        EngineeringOffset = PointSetting.Custom(defaults.EngineeringOffset),
        Unit = PointSetting.Custom(defaults.Unit),
        LowAlarm = string.IsNullOrWhiteSpace(defaults.LowAlarm) ? PointSetting.Off : PointSetting.Custom(defaults.LowAlarm),
        HighAlarm = string.IsNullOrWhiteSpace(defaults.HighAlarm) ? PointSetting.Off : PointSetting.Custom(defaults.HighAlarm),
        LowHysteresis = PointSetting.Custom(defaults.LowHysteresis),
        HighHysteresis = PointSetting.Custom(defaults.HighHysteresis),
        ConsecutiveSamples = PointSetting.Custom(defaults.ConsecutiveSamples),
        DecimalPlaces = PointSetting.Custom(defaults.DecimalPlaces)
    };

    public void Load(PointSettings settings, IReadOnlyList<PointSettings>? multiple = null)
    {
        _loading = true;
        // With no list the count is null, and null > 1 is false, so a single load is never mixed.
        _mixedParse = multiple?.Select(s => (s.ParseMode, s.DataType, s.ByteOrder)).Distinct().Count() > 1;
        // Batch edits start with the parse block unselected, so Patch keeps each point's own parse
        // until the user opts in.
        _parseSelected = !IsBatch;
        _parseMode = settings.ParseMode;
        // An inheriting point loads the defaults' type and order, so switching it to Override
        // starts from the inherited values.
        _dataType = settings.ParseMode == PointSettingMode.Inherit ? _defaults.DataType : settings.DataType;
        _byteOrder = PointValueCodec.NormalizeByteOrder(_dataType, settings.ParseMode == PointSettingMode.Inherit ? _defaults.ByteOrder : settings.ByteOrder);
        Fields.Clear();
        var defaults = DefaultsAsSettings(_defaults);
        // Each Key is looked up by reflection and cast to PointSetting, so it must name such a
        // property on PointSettings; Patch finds the editors by the same keys.
        foreach (var field in new (string Key, string Name)[] { ("Scale", "系数"), ("EngineeringOffset", "偏移量"), ("Unit", "单位"), ("LowAlarm", "预警下限"), ("HighAlarm", "预警上限"), ("LowHysteresis", "低限回差"), ("HighHysteresis", "高限回差"), ("ConsecutiveSamples", "连续样本数"), ("DecimalPlaces", "小数位（空为自动）") })
        {
            var property = typeof(PointSettings).GetProperty(field.Key)!;
            var value = (PointSetting)property.GetValue(settings)!;
            var resolved = ((PointSetting)property.GetValue(defaults)!).Value;
            // Distinct compares the boxed values by their Equals; differs is true only when the
            // batch holds two or more distinct values for this field.
            var differs = multiple?.Select(s => property.GetValue(s)).Distinct().Count() > 1;
            var editor = new PointFieldEditor(field.Key, field.Name, value, resolved, IsDefaults, IsBatch, differs);
            editor.Changed += () => { if (!_loading) Changed?.Invoke(); };
            Fields.Add(editor);
        }
        // _loading is cleared before Notify, so Changed fires once at the end of Load.
        _loading = false;
        // An empty property name tells bindings that every property changed, because the fields
        // above were written without notification.
        OnPropertyChanged(string.Empty);
        Notify();
    }

    /// <summary>
    /// Parse values are replaced only when ParseSelected, and each field only when its editor is
    /// selected; everything else keeps the original's value. A batch with only Unit selected
    /// changes only Unit on each point. Single throws if a key has no editor or more than one.
    /// </summary>
    public PointSettings Patch(PointSettings original)
    {
        PointSetting Get(string key, PointSetting fallback)
        {
            var editor = Fields.Single(f => f.Key == key);
            return editor.Selected ? editor.ToSetting() : fallback;
        }
        return original with
        {
            ParseMode = ParseSelected ? ParseMode : original.ParseMode,
            DataType = ParseSelected ? DataType : original.DataType,
            ByteOrder = ParseSelected ? ByteOrder : original.ByteOrder,
            Scale = Get(nameof(PointSettings.Scale), original.Scale),
            EngineeringOffset = Get(nameof(PointSettings.EngineeringOffset), original.EngineeringOffset),
            Unit = Get(nameof(PointSettings.Unit), original.Unit),
            LowAlarm = Get(nameof(PointSettings.LowAlarm), original.LowAlarm),
            HighAlarm = Get(nameof(PointSettings.HighAlarm), original.HighAlarm),
            LowHysteresis = Get(nameof(PointSettings.LowHysteresis), original.LowHysteresis),
            HighHysteresis = Get(nameof(PointSettings.HighHysteresis), original.HighHysteresis),
            ConsecutiveSamples = Get(nameof(PointSettings.ConsecutiveSamples), original.ConsecutiveSamples),
            DecimalPlaces = Get(nameof(PointSettings.DecimalPlaces), original.DecimalPlaces)
        };
    }

    public PointDefaults ToDefaults()
    {
        // Patching a fresh PointSettings means any unselected part takes that type's default
        // value.
        var settings = Patch(new PointSettings());
        return new PointDefaults
        {
            DataType = settings.DataType,
            ByteOrder = settings.ByteOrder,
            Scale = settings.Scale.Value,
            EngineeringOffset = settings.EngineeringOffset.Value,
            Unit = settings.Unit.Value,
            LowAlarm = settings.LowAlarm.Mode == PointSettingMode.Disabled ? "" : settings.LowAlarm.Value,
            HighAlarm = settings.HighAlarm.Mode == PointSettingMode.Disabled ? "" : settings.HighAlarm.Value,
            LowHysteresis = settings.LowHysteresis.Value,
            HighHysteresis = settings.HighHysteresis.Value,
            ConsecutiveSamples = settings.ConsecutiveSamples.Value,
            DecimalPlaces = settings.DecimalPlaces.Value
        };
    }

    /// <summary>
    /// Forces a selected Override parse with the given type; a null order falls back to the enum
    /// default before normalization. One full refresh and Changed follow.
    /// </summary>
    public void AdoptParse(DisplayDataType type, ByteOrder? order)
    {
        _parseSelected = true;
        _parseMode = PointSettingMode.Override;
        _dataType = type;
        _byteOrder = PointValueCodec.NormalizeByteOrder(type, order ?? default);
        OnPropertyChanged(string.Empty);
        Notify();
    }

    public void RestoreInheritance()
    {
        // Load with no list clears _mixedParse and the per-field differing flags; IsBatch stays as
        // constructed.
        Load(new PointSettings());
        ParseSelected = true;
        foreach (var field in Fields)
        {
            field.Selected = true;
            field.Mode = PointSettingMode.Inherit;
        }
    }

    public void Paste(PointSettings settings)
    {
        // Selecting the parse block and every field makes Patch copy all pasted values onto each
        // target.
        Load(settings);
        ParseSelected = true;
        foreach (var field in Fields)
            field.Selected = true;
    }

    /// <summary>
    /// The JSON holds the parse values and each field's key, selection, mode and value, so two
    /// equal strings mean the same editable state.
    /// </summary>
    public string Fingerprint => JsonSerializer.Serialize(new { ParseSelected, ParseMode, DataType, ByteOrder, Fields = Fields.Select(f => new { f.Key, f.Selected, f.Mode, f.Value }) });

    /// <summary>
    /// Re-raises every derived property that depends on the parse state, then raises Changed unless
    /// a Load is running.
    /// </summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(CanEditParse)); OnPropertyChanged(nameof(CanEditByteOrder)); OnPropertyChanged(nameof(ParseSource));
        OnPropertyChanged(nameof(HasByteOrder)); OnPropertyChanged(nameof(HasNoByteOrder)); OnPropertyChanged(nameof(ByteOrders));
        OnPropertyChanged(nameof(ByteOrder)); OnPropertyChanged(nameof(DisplayDataType)); OnPropertyChanged(nameof(DisplayByteOrder));
        if (!_loading) Changed?.Invoke();
    }
}
