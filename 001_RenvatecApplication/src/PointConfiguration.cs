/*
 * Validates and combines point settings for reading. Number parses decimal text, and Resolve
 * merges per-point overrides with defaults through ResolveField and checks the cross-field limits.
 * BuildLayout uses Resolve to place point definitions onto a read window of protocol addresses. It
 * resolves every point before placing any, gives protected points first claim on addresses, and
 * fills unclaimed addresses with generated points of the default width, returning placed, merged
 * and missing entries in a PointLayout.
 */
using System.Globalization;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>数值解析、有效参数解析与地址映射布局。</summary>
public static class PointConfiguration
{
    /// <summary>解析 Float 语法的十进制参数（"NaN"/"Infinity" 直接拒绝）。</summary>
    public static decimal Number(string text, string field)
    {
        // A text whose digits before the exponent include a non-zero one but which still parses to
        // 0, such as an exponent too small for decimal, is rejected rather than silently read as
        // zero.
        if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            (value == 0 && text.Split('e', 'E')[0].Any(c => c is >= '1' and <= '9')))
            throw new ArgumentException(field + "：请输入有效十进制数值。");

        return value;
    }

    /// <summary>合并默认参数与点位覆盖并校验交叉约束（例如下限 &lt; 上限、回差内区间非空、连续样本数 1..10000）。</summary>
    public static EffectivePointConfiguration Resolve(PointDefaults defaults, PointSettings settings)
    {
        ArgumentNullException.ThrowIfNull(defaults);
        ArgumentNullException.ThrowIfNull(settings);
        if (!Enum.IsDefined(settings.ParseMode) || settings.ParseMode == PointSettingMode.Disabled ||
            !Enum.IsDefined(settings.DataType) || !Enum.IsDefined(settings.ByteOrder) ||
            !Enum.IsDefined(defaults.DataType) || !Enum.IsDefined(defaults.ByteOrder))
            throw new ArgumentException("解析方式无效。");

        if (settings.Fields.Any(f => f is null || !Enum.IsDefined(f.Mode) || f.Value is null))
            throw new ArgumentException("点位配置模式或值无效。");

        // Alarm limits may be disabled: Disabled, or Inherit of a blank default, yields null,
        // meaning no limit, while a blank Override is an error.
        decimal? Limit(PointSetting field, string fallback, string label)
        {
            var text = ResolveField(field, fallback, label, allowDisabled: true);
            if (field.Mode == PointSettingMode.Override && string.IsNullOrWhiteSpace(text))
                throw new ArgumentException(label + "自定义值不能为空；不启用时请选择关闭。");

            return string.IsNullOrWhiteSpace(text) ? null : Number(text, label);
        }

        var dataType = settings.ParseMode == PointSettingMode.Override ? settings.DataType : defaults.DataType;
        var byteOrder = settings.ParseMode == PointSettingMode.Override ? settings.ByteOrder : defaults.ByteOrder;
        byteOrder = PointValueCodec.NormalizeByteOrder(dataType, byteOrder);
        var low = Limit(settings.LowAlarm, defaults.LowAlarm, "下限");
        var high = Limit(settings.HighAlarm, defaults.HighAlarm, "上限");
        if (low is not null && high is not null && low.Value >= high.Value)
            throw new ArgumentException("下限必须小于上限（包括继承后的有效阈值）。");

        // Hysteresis cannot be disabled, because ResolveField throws for Disabled when
        // allowDisabled is not set.
        var lowH = Number(ResolveField(settings.LowHysteresis, defaults.LowHysteresis, "低限回差")!, "低限回差");
        var highH = Number(ResolveField(settings.HighHysteresis, defaults.HighHysteresis, "高限回差")!, "高限回差");
        if (lowH < 0 || highH < 0)
            throw new ArgumentException("回差必须大于或等于 0。");

        // Computed and discarded: if a limit plus or minus its hysteresis exceeds the decimal
        // range, OverflowException is raised here during resolution.
        if (low is not null)
            _ = low.Value + lowH;

        if (high is not null)
            _ = high.Value - highH;

        // Example: low 10 with hysteresis 3 recovers at 13, and high 20 with hysteresis 8 recovers
        // at 12; since 13 > 12 this is rejected, while equal boundaries pass.
        if (low is not null && high is not null && low.Value + lowH > high.Value - highH)
            throw new ArgumentException("回差恢复边界不能倒置。");

        if (!int.TryParse(ResolveField(settings.ConsecutiveSamples, defaults.ConsecutiveSamples, "连续样本数"), out var consecutive) || consecutive is < 1 or > 10000)
            throw new ArgumentException("连续样本数必须是 1..10000。");

        // A blank result leaves decimals null, meaning automatic formatting; Disabled is not
        // accepted here.
        var decimalsText = ResolveField(settings.DecimalPlaces, defaults.DecimalPlaces, "小数位");
        int? decimals = null;
        if (!string.IsNullOrWhiteSpace(decimalsText))
        {
            if (!int.TryParse(decimalsText, out var value) || value is < 0 or > 15)
                throw new ArgumentException("小数位必须为空（自动）或 0..15。");

            decimals = value;
        }

        var unit = ResolveField(settings.Unit, defaults.Unit, "单位");
        if (unit is null || unit.Length > 32)
            throw new ArgumentException("单位最长为 32 个字符。");

        return new EffectivePointConfiguration(
            dataType,
            byteOrder,
            Number(ResolveField(settings.Scale, defaults.Scale, "系数")!, "系数"),
            Number(ResolveField(settings.EngineeringOffset, defaults.EngineeringOffset, "偏移量")!, "偏移量"),
            unit,
            low,
            high,
            lowH,
            highH,
            consecutive,
            decimals);
    }

    /// <summary>把点位配置按协议地址映射到读取请求的窗口上（重叠冲突、受保护优先、地址间隔填充）。</summary>
    public static PointLayout BuildLayout(int startAddress, int quantity, PointDefaults defaults,
        IEnumerable<WorkspaceDataPoint> definitions, bool isBit = false, bool allowMerge = true, bool fillGaps = true)
    {
        // The window must fit the 16-bit address space: start 65530 with quantity 7 ends past
        // 65536 and is rejected.
        if (startAddress is < 0 or > 65535 || quantity is < 1 or > 65535 ||
            (long)startAddress + quantity > 65536L)
            throw new ArgumentException("读取范围超出协议地址范围。");

        var defaultConfiguration = Resolve(defaults, new PointSettings());
        // Points without an explicit ProtocolAddress take startAddress + Offset; checked makes an
        // int overflow throw instead of wrapping.
        var mapped = definitions.Select(p => p with { ProtocolAddress = p.ProtocolAddress ?? checked(startAddress + p.Offset) }).ToList();
        if (mapped.Any(p => p.PointId == Guid.Empty || p.ProtocolAddress is < 0 or > 65535 ||
                p.Settings is null || string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 64) ||
            mapped.GroupBy(p => p.PointId).Any(g => g.Count() > 1) ||
            mapped.GroupBy(p => p.ProtocolAddress).Any(g => g.Count() > 1))
            throw new ArgumentException("点位标识、名称或地址重复／无效。");

        static bool Protected(WorkspaceDataPoint p) => p.IsCustomName || p.IsFavorite || p.Settings.HasOverrides;
        List<ResolvedPoint> selected = [];
        List<WorkspaceDataPoint> merged = [], outside = [];
        var occupied = new Dictionary<int, ResolvedPoint>();
        foreach (var point in mapped)
        {
            // Every point is resolved once up front, so any invalid configuration throws before
            // placement starts, even in bit mode where the point's configuration is not used.
            Resolve(defaults, point.Settings);
        }

        // Protected points (custom name, favorite or overridden settings) are placed first, so an
        // unprotected point overlapping one of them lands in merged instead.
        foreach (var point in mapped.OrderByDescending(Protected).ThenBy(p => p.ProtocolAddress))
        {
            var configuration = isBit ? defaultConfiguration : Resolve(defaults, point.Settings);
            var address = point.ProtocolAddress!.Value;
            var count = isBit ? 1 : configuration.RegisterCount;
            if (address + (long)count > 65536L)
                throw new ArgumentException($"点位 {point.Name} 超出协议地址范围。");

            // Points starting outside the window go to outside and are appended after the placed
            // points in the ordered list.
            if (address < startAddress || address >= startAddress + quantity)
            {
                outside.Add(point);
                continue;
            }
            if (address + count > startAddress + quantity)
            {
                // When allowMerge is true, only unprotected points may be set aside; a protected
                // point that does not fit always throws.
                if (!allowMerge || Protected(point))
                    throw new ArgumentException($"点位 {point.Name}：地址 {address} 需要 {count} 个寄存器，超出读取范围。");

                merged.Add(point);
                continue;
            }

            // Finds the first already-claimed address in the point's span, or -1. For example, a
            // point at 10 spanning 2 registers claims 10 and 11, so a later point at 11 conflicts
            // at 11.
            var conflict = Enumerable.Range(address, count).FirstOrDefault(occupied.ContainsKey, -1);
            if (conflict >= 0)
            {
                if (!allowMerge || Protected(point))
                    throw new ArgumentException($"点位 {point.Name} 与 {occupied[conflict].Definition.Name} 在地址 {conflict} 冲突。");

                merged.Add(point);
                continue;
            }

            var selectedPoint = new ResolvedPoint(point, configuration, address - startAddress);
            selected.Add(selectedPoint);
            foreach (var extended in Enumerable.Range(address, count)) occupied.Add(extended, selectedPoint);
        }

        var missing = new List<int>();
        // Example with start 0, quantity 4, default width 2 and one point at address 1 of width 1:
        // address 0 cannot fit a filler without overlapping 1 and goes to missing, and addresses 2
        // and 3 get one filler.
        for (var gap = startAddress; gap < startAddress + quantity; gap++)
        {
            if (occupied.ContainsKey(gap))
                continue;

            var count = isBit ? 1 : defaultConfiguration.RegisterCount;
            if (!fillGaps || gap + count > startAddress + quantity ||
                Enumerable.Range(gap, count).Any(occupied.ContainsKey))
            {
                missing.Add(gap);
                continue;
            }

            var definition = new WorkspaceDataPoint { ProtocolAddress = gap, Offset = gap - startAddress, Name = $"{(isBit ? "Bit" : "Register")}_{gap}", IsCustomName = false };
            var fill = new ResolvedPoint(definition, defaultConfiguration, gap - startAddress);
            selected.Add(fill);
            foreach (var extended in Enumerable.Range(gap, count))
                occupied.Add(extended, fill);
            // Skips the rest of the filler's span; the loop increment then moves past its last
            // address.
            gap += count - 1;
        }
        // Fillers and placed points are sorted together by offset; merged points are left out of
        // the ordered list.
        selected.Sort((a, b) => a.RegisterOffset.CompareTo(b.RegisterOffset));
        var ordered = new List<WorkspaceDataPoint>();
        ordered.AddRange(selected.Select(p => p.Definition));
        ordered.AddRange(outside);
        return new PointLayout(ordered.AsReadOnly(), selected, merged, missing);
    }

    internal static string ResolveField(PointSetting field, string fallback, string label, bool allowDisabled = false)
    {
        if (field.Mode == PointSettingMode.Disabled && !allowDisabled)
            throw new ArgumentException(label + "不能关闭，请选择继承或自定义。");

        // Inherit returns the default text, Disabled returns an empty string when allowed, and any
        // other mode returns the point's own value.
        return field.Mode switch
        {
            PointSettingMode.Inherit => fallback,
            PointSettingMode.Disabled => "",
            _ => field.Value,
        };
    }
}
