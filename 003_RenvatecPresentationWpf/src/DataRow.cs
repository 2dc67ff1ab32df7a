/*
 * Holds one data point's row for a WPF view. It keeps the point's definition record and resolved
 * configuration, and exposes the latest reading as strings that raise change notifications.
 * Readings arrive through ApplySample, UpdateValue or CopyStateFrom. Each of these ends in
 * ApplyQuality, either directly or through SetQuality, so the quality text, colour and background
 * always change together. AlarmText depends on both AlarmState and Quality, so the setters of both
 * notify it.
 */
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public sealed class DataRow : BindableBase
{
    /// <summary>
    /// Not readonly because IsFavorite replaces it with a copied record. The name is kept in _name
    /// and merged back only when Definition is read.
    /// </summary>
    private WorkspaceDataPoint _definition;
    /// <summary>
    /// A bit row always spans one register and is labelled "Bit", whatever Configuration says.
    /// </summary>
    private readonly bool _isBit;
    public DataRow(
        int offset,
        int address,
        string displayAddress,
        string name,
        string unit,
        WorkspaceDataPoint? definition = null,
        EffectivePointConfiguration? configuration = null,
        bool isBit = false)
    {
        Offset = offset;
        Address = address;
        _displayAddress = displayAddress;
        _name = name;
        _unit = unit;
        _isBit = isBit;
        _definition = definition ?? new WorkspaceDataPoint
        {
            ProtocolAddress = address,
            Offset = offset,
            Name = name,
            IsCustomName = false
        };
        IsCustomName = _definition.IsCustomName;
        // With no configuration given, one is resolved from freshly constructed defaults and
        // settings.
        Configuration = configuration ?? PointConfiguration.Resolve(new PointDefaults(), new PointSettings());
    }
    public Guid PointId => _definition.PointId;
    /// <summary>
    /// SetName updates only the fields, so this builds a copy of the stored record with the current
    /// Name and IsCustomName.
    /// </summary>
    public WorkspaceDataPoint Definition => _definition with { Name = Name, IsCustomName = IsCustomName };
    public EffectivePointConfiguration Configuration { get; }
    public int RegisterCount => _isBit ? 1 : Configuration.RegisterCount;
    public string ParseLabel => _isBit ? "Bit" : Configuration.ParseLabel;
    public string ConfigurationSource => AppLanguageManager.T(_definition.Settings.HasOverrides ? "部分自定义" : "全部继承");
    /// <summary>
    /// For example, RegisterCount 2 and DisplayAddress "40001" give "40001 … +1".
    /// </summary>
    public string DisplayAddressRange => RegisterCount == 1 ? DisplayAddress : $"{DisplayAddress} … +{RegisterCount - 1}";
    public int Offset { get; }
    public int Address { get; }
    private string _displayAddress;
    public string DisplayAddress { get => _displayAddress; private set => Set(ref _displayAddress, value); }
    private string _name;
    /// <summary>
    /// Assigning through the property always marks the name as custom. The constructor takes the
    /// flag from the definition instead.
    /// </summary>
    public string Name { get => _name; set => SetName(value, true); }
    public bool IsCustomName { get; private set; }
    public bool IsFavorite
    {
        get => _definition.IsFavorite;
        set
        {
            // Returns early on an unchanged value, so no record is copied and no notification is
            // raised.
            if (_definition.IsFavorite == value) return;
            _definition = _definition with { IsFavorite = value };
            OnPropertyChanged();
        }
    }
    private string _value = "--";
    public string Value { get => _value; private set => Set(ref _value, value); }
    private string _signedOrBit = "--";
    public string SignedOrBit { get => _signedOrBit; private set => Set(ref _signedOrBit, value); }
    private string _hexValue = "--";
    public string HexValue { get => _hexValue; private set => Set(ref _hexValue, value); }
    private double _numericValue = double.NaN;
    public double NumericValue { get => _numericValue; private set => Set(ref _numericValue, value); }
    private string _unit;
    public string Unit { get => _unit; set => Set(ref _unit, value); }
    private string _alarmState = "--";
    public string AlarmState { get => _alarmState; private set { if (Set(ref _alarmState, value)) OnPropertyChanged(nameof(AlarmText)); } }
    /// <summary>
    /// When quality is not Good and the alarm is HIGH or LOW, a fixed text replaces the alarm
    /// state. Otherwise the alarm state itself is translated.
    /// </summary>
    public string AlarmText => AppLanguageManager.T(Quality != DataQuality.Good && AlarmState is "HIGH" or "LOW" ? "活动，数据不可用" : AlarmState);
    private string _background = "Transparent";
    public string Background { get => _background; private set => Set(ref _background, value); }
    private DataQuality _quality = DataQuality.Disconnected;
    public DataQuality Quality { get => _quality; private set { if (Set(ref _quality, value)) OnPropertyChanged(nameof(AlarmText)); } }
    private string _qualityText = "未读取";
    public string QualityText { get => _qualityText; private set => Set(ref _qualityText, value); }
    private string _qualityForeground = "#667085";
    public string QualityForeground { get => _qualityForeground; private set => Set(ref _qualityForeground, value); }
    private DateTimeOffset? _timestamp;
    public DateTimeOffset? Timestamp { get => _timestamp; private set => Set(ref _timestamp, value); }
    public void SetName(string value, bool isCustom)
    {
        // Trims the value. Blank input is ignored, leaving both the name and the flag unchanged.
        // Input longer than 64 characters keeps only its first 64.
        var normalized = value.Trim();
        if (normalized.Length == 0)
        {
            return;
        }

        if (normalized.Length > 64)
        {
            normalized = normalized[..64];
        }

        IsCustomName = isCustom;
        Set(ref _name, normalized, nameof(Name));
    }
    public void UpdateDisplayAddress(string value)
    {
        DisplayAddress = value;
        // DisplayAddressRange is computed, so it has no setter that would notify on its own.
        OnPropertyChanged(nameof(DisplayAddressRange));
    }
    public void ClearAlarm()
    {
        AlarmState = "NORMAL";
        // Reapplies the current quality so that the background is recomputed without the old alarm
        // colour.
        SetQuality(Quality);
    }
    public void ClearSample()
    {
        Value = SignedOrBit = HexValue = "--";
        NumericValue = double.NaN;
        Timestamp = null;
        AlarmState = "NORMAL";
        SetQuality(DataQuality.Disconnected);
    }
    public void CopyStateFrom(DataRow old)
    {
        Value = old.Value;
        SignedOrBit = old.SignedOrBit;
        HexValue = old.HexValue;
        NumericValue = old.NumericValue;
        Timestamp = old.Timestamp;
        AlarmState = old.AlarmState;
        // Unit and name are not copied. SetQuality recomputes the colours from the copied alarm
        // state.
        SetQuality(old.Quality);
    }
    public void ApplySample(PointSample sample, string alarm)
    {
        Value = sample.DisplayValue;
        SignedOrBit = sample.RawValue;
        // The "--" placeholder passes through unchanged. Any other raw hex gets a 0x prefix.
        HexValue = sample.RawHex == "--" ? "--" : "0x" + sample.RawHex;
        NumericValue = sample.Engineering?.ApproximateValue ?? double.NaN;
        Unit = sample.Configuration.Unit;
        // Set before SetQuality, because SetQuality reads AlarmState to choose the background.
        AlarmState = alarm;
        Timestamp = sample.Timestamp;
        SetQuality(sample.Quality);
    }
    public void UpdateValue(string value, string signedOrBit, string hexValue, double numericValue, string unit, string alarmState, string background, DateTimeOffset timestamp)
    {
        Value = value;
        SignedOrBit = signedOrBit;
        HexValue = hexValue;
        NumericValue = numericValue;
        Unit = unit;
        AlarmState = alarmState;
        Timestamp = timestamp;
        // Skips SetQuality. Quality is forced to Good and the caller supplies the background.
        ApplyQuality(DataQuality.Good, "良好", "#18794E", background);
    }

    public void SetQuality(DataQuality quality)
    {
        // Every non-Good quality shares one foreground. Any value not listed falls to the last
        // arm.
        var (text, foreground) = quality switch
        {
            DataQuality.Good => ("良好", "#18794E"),
            DataQuality.Stale => ("陈旧", "#9A6700"),
            DataQuality.Timeout => ("超时", "#9A6700"),
            DataQuality.Disconnected => ("已断开", "#9A6700"),
            DataQuality.Invalid => ("数据无效", "#9A6700"),
            DataQuality.DeviceException => ("设备异常", "#9A6700"),
            DataQuality.UnknownWriteResult => ("写入结果未知", "#9A6700"),
            _ => ("协议错误", "#9A6700")
        };
        // Quality wins over alarm. For example, Timeout with alarm HIGH gives "#FFF7D6", while
        // Good with HIGH gives "#FEE2E2". Good with any other alarm state gives Transparent.
        var background = quality != DataQuality.Good ? "#FFF7D6" : AlarmState == "LOW" ? "#DBEAFE" : AlarmState == "HIGH" ? "#FEE2E2" : "Transparent";
        ApplyQuality(quality, text, foreground, background);
    }
    public void ApplyQuality(DataQuality quality, string text, string foreground, string background)
    {
        // Each setter raises its notification only when its value changes.
        Quality = quality;
        QualityText = text;
        QualityForeground = foreground;
        Background = background;
    }
}
