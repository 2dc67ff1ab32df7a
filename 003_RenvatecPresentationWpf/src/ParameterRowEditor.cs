/*
 * Backs one row of an inline parameter grid and one editor per setting within that row.
 * ParameterRowEditor wraps either a live DataRow or, when created without one, the task's group
 * defaults. It exposes the row's readings, parse type and byte order, and nine editable settings
 * as bindable properties, and re-raises the DataRow's PropertyChanged events under its own
 * property names. Each InlineParameterField runs one edit session: BeginEdit snapshots the
 * setting, Commit checks that the snapshot still holds, and ApplyField rebuilds PointSettings and
 * sends it to the task, either as new defaults or as a change to one point. Argument, overflow and
 * format errors from applying are caught and shown as localized text.
 */
using System.ComponentModel;
using System.Globalization;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;
public sealed class ParameterRowEditor : BindableBase
{
    private readonly ParameterListModel _list;
    /// <summary>
    /// Rebind can replace this reference, but IsDefault is fixed in the constructor from whether
    /// the first source was null.
    /// </summary>
    private DataRow? _source;
    private bool _expanded;
    /// <summary>
    /// Once Detach sets this, nothing resets it, so CanConfigure and everything gated on it stay
    /// false for the rest of this editor's life.
    /// </summary>
    private bool _detached;
    /// <summary>
    /// The order of this list matters, because MoreFields takes everything after the first four
    /// entries.
    /// </summary>
    private List<InlineParameterField> Fields { get; } = new();
    public IReadOnlyList<DisplayDataType> DataTypes { get; } = Enum.GetValues<DisplayDataType>();
    public ParameterRowEditor(ParameterListModel list, DataRow? source)
    { _list = list; _source = source; IsDefault = source is null; PointId = source?.PointId ?? Guid.Empty; if (source is not null) source.PropertyChanged += SampleChanged;
        // Each key must equal a property name on both PointSettings and
        // EffectivePointConfiguration. Setting and EffectiveText look keys up by reflection, and
        // Replace matches them with nameof.
        foreach (var (key, label) in new[]
        {
            ("Scale", "系数"), ("Unit", "单位"), ("LowAlarm", "预警下限"),
            ("HighAlarm", "预警上限"), ("EngineeringOffset", "偏移量"),
            ("LowHysteresis", "低限回差"), ("HighHysteresis", "高限回差"),
            ("ConsecutiveSamples", "连续样本数"), ("DecimalPlaces", "小数位（空为自动）")
        })
            Fields.Add(new InlineParameterField(this, key, AppLanguageManager.T(label))); }
    public Guid PointId { get; }
    public bool IsDefault { get; }
    public bool CanConfigure => !_detached && _list.Task.IsRegisterTask;
    public bool CanRestore => !IsDefault && CanConfigure;
    public DataRow? Source => _source;
    public PollingTaskViewModel Task => _list.Task;
    public string SourceKey => _list.SourceKey;

    public IReadOnlyList<InlineParameterField> AllFields => Fields;
    public InlineParameterField Scale => Field("Scale");
    public InlineParameterField Unit => Field("Unit");
    public InlineParameterField LowAlarm => Field("LowAlarm");
    public InlineParameterField HighAlarm => Field("HighAlarm");
    /// <summary>
    /// Single throws if no field has the key, or if more than one does.
    /// </summary>
    public InlineParameterField Field(string key) => Fields.Single(f => f.Key == key);
    /// <summary>
    /// Builds a new array on every read, holding the five settings after Scale, Unit, LowAlarm and
    /// HighAlarm.
    /// </summary>
    public IReadOnlyList<InlineParameterField> MoreFields => Fields.Skip(4).ToArray();
    public string Name { get => IsDefault ? AppLanguageManager.T("分组默认") : _source?.Name ?? ""; set { if (_source is not null) _source.Name = value; } }
    public bool IsFavorite
    {
        get => _source?.IsFavorite == true;
        set
        {
            if (_source is null || _source.IsFavorite == value) return;
            _source.IsFavorite = value;
            Task.NotifyPointFavoriteChanged(_source);
        }
    }
    public string FavoriteActionText => IsFavorite ? AppLanguageManager.Format("取消收藏（随工程保存）", "Remove favorite (saved with the project)") : AppLanguageManager.Format("收藏点位（随工程保存）", "Favorite point (saved with the project)");
    /// <summary>
    /// A default row is never abnormal; a bound row is abnormal when its quality is not Good or its
    /// alarm state is exactly "HIGH" or "LOW".
    /// </summary>
    public bool IsAbnormal => _source is { } row && (row.Quality != DataQuality.Good || row.AlarmState is "HIGH" or "LOW");
    public string Address => _source?.DisplayAddressRange ?? "—";
    public string Value => _source?.Value ?? "—";
    public string Quality => _source is null ? "" : AppLanguageManager.T(_source.QualityText);
    public string Alarm => _source?.AlarmText ?? "";
    public string Background => IsDefault ? "#EDF6FA" : _source?.Background ?? "Transparent";
    public string RawValue => _source?.SignedOrBit ?? "";
    public string RawHex => _source?.HexValue ?? "";
    public string Timestamp => _source?.Timestamp?.ToString("HH:mm:ss") ?? "";
    public bool Expanded { get => _expanded; set => Set(ref _expanded, value); }
    public string ParseLabel => IsDefault ? Effective.ParseLabel : _source?.ParseLabel ?? "";
    private string _parseError = "";
    public string ParseError { get => _parseError; private set => Set(ref _parseError, value); }
    /// <summary>
    /// Depends on ParseType, so every path that can change the type also raises ByteOrders, or the
    /// list of orders shown would be stale.
    /// </summary>
    public IReadOnlyList<PointByteOrderOption> ByteOrders => PointByteOrderOption.For(ParseType);
    public DisplayDataType ParseType
    {
        get => Effective.DataType;
        // Keeps the current byte order; ApplyParse normalizes it against the new type before
        // applying.
        set { if (value != ParseType) ApplyParse(value, Effective.ByteOrder); }
    }
    public ByteOrder ParseOrder
    {
        get => Effective.ByteOrder;
        set { if (value != ParseOrder) ApplyParse(Effective.DataType, value); }
    }
    public bool HasByteOrder => CanConfigure;
    public bool HasNoByteOrder => !HasByteOrder;
    /// <summary>
    /// For the default row, this resolves the defaults against an empty PointSettings, which gives
    /// what a point with no overrides of its own would get.
    /// </summary>
    private EffectivePointConfiguration Effective => IsDefault
        ? PointConfiguration.Resolve(Task.GetPointDefaults(), new PointSettings())
        : _source!.Configuration;
    private PointSettings Settings => IsDefault
        ? PointConfigurationEditorViewModel.DefaultsAsSettings(Task.GetPointDefaults())
        : _source!.Definition.Settings;
    /// <summary>
    /// An unknown key makes GetProperty return null, and the null-forgiving call then throws.
    /// </summary>
    public PointSetting Setting(string key) => (PointSetting)typeof(PointSettings).GetProperty(key)!.GetValue(Settings)!;
    /// <summary>
    /// IFormattable values are formatted with the invariant culture, so 1.5 reads "1.5" under any
    /// UI culture and text compares the same in Commit; a null value gives "".
    /// </summary>
    public string EffectiveText(string key)
        => typeof(EffectivePointConfiguration).GetProperty(key)!.GetValue(Effective)
            is IFormattable value ? value.ToString(null, CultureInfo.InvariantCulture)! : (typeof(EffectivePointConfiguration).GetProperty(key)!.GetValue(Effective)?.ToString() ?? "");
    public void Rebind(DataRow source)
    {
        // Moves the subscription only when the row object really changes, so the same handler is
        // never attached twice; Refresh runs in both cases because the same row may hold new data.
        if (!ReferenceEquals(_source, source))
        {
            if (_source is not null) _source.PropertyChanged -= SampleChanged;
            _source = source;
            source.PropertyChanged += SampleChanged;
        }
        Refresh();
    }
    public void Detach()
    {
        _detached = true;
        if (_source is not null)
            _source.PropertyChanged -= SampleChanged;
    }
    private void SampleChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these five names differ between DataRow and this editor; other names such as Value
        // or Timestamp pass through unchanged, since both types use them.
        var name = e.PropertyName switch
        {
            nameof(DataRow.AlarmText) => nameof(Alarm),
            nameof(DataRow.QualityText) => nameof(Quality),
            nameof(DataRow.DisplayAddressRange) => nameof(Address),
            nameof(DataRow.SignedOrBit) => nameof(RawValue),
            nameof(DataRow.HexValue) => nameof(RawHex),
            _ => e.PropertyName
        };
        OnPropertyChanged(name);
        if (e.PropertyName is nameof(DataRow.Quality) or nameof(DataRow.AlarmState)) OnPropertyChanged(nameof(IsAbnormal));
        if (e.PropertyName == nameof(DataRow.IsFavorite)) OnPropertyChanged(nameof(FavoriteActionText));
    }
    public void Refresh()
    {
        // An empty property name tells WPF bindings that every property changed; the fields are
        // separate objects, so each one is refreshed in turn.
        OnPropertyChanged(string.Empty);
        OnPropertyChanged(nameof(ByteOrders));
        OnPropertyChanged(nameof(ParseOrder));
        foreach (var field in Fields) field.Refresh();
    }
    private void EnsureActive()
    {
        // Throws ArgumentException, which the callers' exception filters turn into ParseError or a
        // field's Error rather than letting it escape. A bound row must still be in Task.DataRows
        // by PointId.
        if (!CanConfigure || (!IsDefault && Task.DataRows.All(r => r.PointId != PointId)))
            throw new ArgumentException("参数已移出当前列表，请重新选择。");
    }
    public void ApplyField(string key, PointSetting setting)
    {
        EnsureActive();
        var settings = Replace(Settings, key, setting);
        if (IsDefault)
        {
            // Settings converts the defaults into PointSettings, and this round trip through the
            // editor's Load and ToDefaults turns the edited settings back into the defaults shape.
            var editor = new PointConfigurationEditorViewModel(Task.GetPointDefaults(), null);
            editor.Load(settings, null);
            Task.ApplyInlineDefaults(editor.ToDefaults());
        }
        else
        {
            // A dictionary with one entry, so only this point's settings are replaced.
            Task.ApplyPointChanges(new Dictionary<Guid, PointSettings> { [PointId] = settings }, null);
        }
    }
    /// <summary>
    /// Each arm copies the record with one property swapped. An unknown key throws
    /// ArgumentOutOfRangeException, which derives from ArgumentException and is caught by the
    /// callers' filters.
    /// </summary>
    public static PointSettings Replace(PointSettings source, string key, PointSetting value)
        => key switch
        {
            nameof(PointSettings.Scale) => source with { Scale = value },
            nameof(PointSettings.Unit) => source with { Unit = value },
            nameof(PointSettings.LowAlarm) => source with { LowAlarm = value },
            nameof(PointSettings.HighAlarm) => source with { HighAlarm = value },
            nameof(PointSettings.EngineeringOffset) => source with { EngineeringOffset = value },
            nameof(PointSettings.LowHysteresis) => source with { LowHysteresis = value },
            nameof(PointSettings.HighHysteresis) => source with { HighHysteresis = value },
            nameof(PointSettings.ConsecutiveSamples) => source with { ConsecutiveSamples = value },
            nameof(PointSettings.DecimalPlaces) => source with { DecimalPlaces = value },
            _ => throw new ArgumentOutOfRangeException(nameof(key))
        };
    private void ApplyParse(DisplayDataType type, ByteOrder order)
    {
        try
        {
            EnsureActive();
            // Normalizes the order before either branch, so the type and order stored together are
            // ones the codec accepts.
            order = PointValueCodec.NormalizeByteOrder(type, order);
            if (IsDefault) Task.ApplyInlineDefaults(Task.GetPointDefaults() with { DataType = type, ByteOrder = order });
            else Task.ApplyPointChanges(new Dictionary<Guid, PointSettings>
            {
                [PointId] = Settings with
                {
                    ParseMode = PointSettingMode.Override,
                    DataType = type,
                    ByteOrder = order
                }
            }, null);
            ParseError = "";
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException)
        {
            ParseError = AppLanguageManager.T(ex.Message);
        }
        // Raised on success and on failure alike, so a bound selector that showed the rejected
        // choice snaps back to the effective type and order, with the orders of that type.
        OnPropertyChanged(nameof(ParseType)); OnPropertyChanged(nameof(ByteOrders)); OnPropertyChanged(nameof(ParseOrder));
    }
    /// <summary>
    /// Switches the point's parse settings back to Inherit, so the group's type and order apply
    /// again; failures go to ParseError as in ApplyParse.
    /// </summary>
    public void RestoreParsing()
    {
        try
        {
            EnsureActive();
            Task.ApplyPointChanges(new Dictionary<Guid, PointSettings>
            {
                [PointId] = Settings with { ParseMode = PointSettingMode.Inherit }
            }, null);
            ParseError = "";
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException)
        {
            ParseError = AppLanguageManager.T(ex.Message);
        }
    }
}
public sealed class InlineParameterField : BindableBase
{
    public ParameterRowEditor Row { get; }
    public string Key { get; }
    public string Label { get; }
    /// <summary>
    /// _initial, _originalSetting and _sourceKey are the snapshot taken by BeginEdit that Commit
    /// checks against.
    /// </summary>
    private string _editText = "", _error = "", _initial = "", _sourceKey = "";
    private bool _editing;
    private PointSetting _originalSetting;
    public InlineParameterField(ParameterRowEditor row, string key, string label) { Row = row; Key = key; Label = label; }
    public bool IsEditing
    {
        get => _editing;
        private set
        {
            if (Set(ref _editing, value))
            {
                OnPropertyChanged(nameof(IsDisplay));
                // Raised only when the flag actually flips, so the list's filter is refreshed once
                // each time editing starts or stops.
                Row.Task.ParameterList.RequestFilterRefresh();
            }
        }
    }
    public bool IsDisplay => !IsEditing;
    public bool CanEdit => Row.CanConfigure;
    public bool CanRestore => Row.CanRestore;
    public bool CanClear => Key is nameof(PointSettings.Unit) or nameof(PointSettings.LowAlarm) or nameof(PointSettings.HighAlarm);
    /// <summary>
    /// Offered only on bound rows while more than one row is selected.
    /// </summary>
    public bool CanApplySelection => !Row.IsDefault && Row.Task.ParameterList.SelectedRows.Count > 1;
    public bool IsLimit => Key is nameof(PointSettings.LowAlarm) or nameof(PointSettings.HighAlarm);
    /// <summary>
    /// Overridden settings get the darker colour; inherited ones are greyed.
    /// </summary>
    public string Foreground => Row.Setting(Key).Mode != PointSettingMode.Inherit ? "#18324A" : "#7A8793";
    /// <summary>
    /// An empty effective value reads "Disabled" for the two alarm limits and "—" for every other
    /// field; an editor that cannot configure always shows "—".
    /// </summary>
    public string DisplayText => CanEdit
        ? (!string.IsNullOrEmpty(Row.EffectiveText(Key))
            ? Row.EffectiveText(Key)
            : (IsLimit ? AppLanguageManager.Format("关闭", "Disabled") : "—"))
        : "—";
    public string SourceText
        => !Row.IsDefault
            ? Row.Setting(Key).Mode != PointSettingMode.Inherit ? AppLanguageManager.T("自定义") : AppLanguageManager.Format("继承分组默认：{0}", "Inherited from group: {0}", DisplayText)
            : AppLanguageManager.T("分组默认");
    /// <summary>
    /// Any real change to the text clears a previous error.
    /// </summary>
    public string EditText { get => _editText; set { if (Set(ref _editText, value)) Error = ""; } }
    public string Error { get => _error; private set { if (Set(ref _error, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => Error.Length > 0;
    public void BeginEdit()
    {
        if (!CanEdit || IsEditing) return;
        // Snapshot of the effective text, the stored setting and the data source; Commit refuses
        // to apply if any of them moved while the user was typing.
        _initial = Row.EffectiveText(Key); _originalSetting = Row.Setting(Key); _sourceKey = Row.SourceKey;
        EditText = _initial; Error = ""; IsEditing = true;
    }
    public bool Commit()
    {
        if (!IsEditing) return true;
        // Unchanged text ends the edit without applying, so opening and closing a field never
        // turns an inherited value into a custom one.
        if (EditText == _initial) { Cancel(); return true; }
        if (_sourceKey != Row.SourceKey || _originalSetting != Row.Setting(Key) || _initial != Row.EffectiveText(Key))
        { Error = AppLanguageManager.T("此字段或采集来源已变化，按 Esc 后重新编辑。"); return false; }
        // Blank input on a limit turns the limit off; otherwise the trimmed text is stored, so "
        // 12 " becomes Custom("12") and blank Unit becomes Custom("").
        return Apply(IsLimit && string.IsNullOrWhiteSpace(EditText) ? PointSetting.Off : PointSetting.Custom(EditText.Trim()));
    }
    public bool Restore() => Apply(new PointSetting());
    /// <summary>
    /// Limits are switched off; other fields get an empty custom value.
    /// </summary>
    public bool Clear() => Apply(IsLimit ? PointSetting.Off : PointSetting.Custom(""));
    public bool ApplyToSelection()
    {
        try
        {
            // Uses the text being edited if the field is open, otherwise the value currently in
            // effect, and spreads it over the selected rows.
            var text = IsEditing ? EditText.Trim() : Row.EffectiveText(Key);
            Row.Task.ParameterList.ApplySelectedField(Key,
                IsLimit && string.IsNullOrWhiteSpace(text) ? PointSetting.Off : PointSetting.Custom(text));
            Cancel();
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException or InvalidOperationException)
        { Error = AppLanguageManager.T(ex.Message); return false; }
    }
    private bool Apply(PointSetting setting)
    {
        // After a failure, the field stays open with its error showing, so the user can correct
        // the text and commit again.
        try { Row.ApplyField(Key, setting); IsEditing = false; Error = ""; Refresh(); return true; }
        catch (Exception ex) when (ex is ArgumentException or OverflowException or FormatException)
        { Error = AppLanguageManager.T(ex.Message); return false; }
    }
    /// <summary>
    /// The EditText setter clears Error again whenever the reset text differs from what the user
    /// typed.
    /// </summary>
    public void Cancel() { IsEditing = false; Error = ""; EditText = Row.EffectiveText(Key); Refresh(); }
    public void Refresh()
    {
        // Raises the values that depend on the row's settings.
        OnPropertyChanged(nameof(DisplayText)); OnPropertyChanged(nameof(SourceText));
        OnPropertyChanged(nameof(Foreground)); OnPropertyChanged(nameof(CanEdit));
    }
}
