/*
 * Builds a read-only point-table snapshot for one slave unit of a device. It validates the unit id
 * and selects the device tasks for that unit. Each task becomes one group entry plus one row per
 * defined point, ordered by address, with values resolved from the group defaults and the point's
 * own settings. A final pass notes rows whose address range overlaps a row from another group with
 * the same function code.
 */
using System.Globalization;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>
/// 从工程模型生成一次性的站点点表快照。本类只读取模型中的数据，不修改模型。
/// </summary>
public static class StationPointTableBuilder
{
    public static StationPointTable Build(WorkspaceDevice device, string unitId, DateTimeOffset? exportedAt = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        // NumberStyles.None rejects signs and surrounding whitespace, so " 5" or "+5" fail. Values
        // above 255 fail the byte parse, and "0" or "248" fail the range check.
        if (!byte.TryParse(unitId, NumberStyles.None, CultureInfo.InvariantCulture, out var slaveId) || slaveId is < 1 or > 247)
        {
            throw new ArgumentException("Slave ID 必须是 1..247。", nameof(unitId));
        }

        // Tasks are matched on the original string, so "05" passes validation as 5 but only
        // selects tasks whose UnitId is literally "05".
        var tasks = device.Tasks.Where(task => task.UnitId == unitId).ToArray();
        if (tasks.Length == 0)
        {
            throw new ArgumentException($"设备 {device.Name} 不包含从站 {unitId}。", nameof(unitId));
        }

        var groups = new List<StationPointTableGroup>(tasks.Length);
        var rows = new List<StationPointTablePoint>();
        foreach (var task in tasks)
        {
            var function = (ModbusFunction)task.FunctionCode;
            // Throws if the stored mode text is not the name of an AddressDisplayMode member.
            var displayMode = Enum.Parse<AddressDisplayMode>(task.AddressDisplayMode);
            var start = ModbusAddressFormatter.Parse(task.Address, displayMode, function);
            if (!ushort.TryParse(task.Quantity, NumberStyles.None, CultureInfo.InvariantCulture, out var length) || length == 0)
            {
                throw new ArgumentException($"分组 {task.Name} 的读取数量无效。");
            }

            var defaults = task.GetPointDefaults();
            // Resolving against empty settings gives the values a point with no overrides would
            // get, which is shown as the group's defaults.
            var defaultEffective = PointConfiguration.Resolve(defaults, new PointSettings());
            var digital = function is ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs;
            var layout = PointConfiguration.BuildLayout(start, length, defaults, task.Points, digital, false, false);
            // Points that appear in Definitions but not in Active are later labeled as disabled
            // because they fall outside the read range.
            var activeIds = layout.Active.Select(point => point.Definition.PointId).ToHashSet();
            groups.Add(new StationPointTableGroup(
                task.WindowId, task.Name, task.FunctionCode, FunctionName(function), DataArea(function),
                start, ModbusAddressFormatter.Format(start, displayMode, function), AddressModeName(displayMode),
                length, task.IntervalMilliseconds, task.WasPolling, defaultEffective));

            // Rows sort by an explicit protocol address when present, otherwise by the group start
            // plus the point's offset.
            foreach (var point in layout.Definitions.OrderBy(point => point.ProtocolAddress ?? start + point.Offset))
            {
                // checked makes an address that exceeds its type's range throw OverflowException
                // instead of wrapping.
                var address = point.ProtocolAddress ?? checked(start + point.Offset);
                var effective = PointConfiguration.Resolve(defaults, point.Settings);
                // Coils and discrete inputs are always one address wide. For a register value with
                // RegisterCount 2 at address 100, the end address is 101 and the text reads "100 …
                // 101" in the group's display mode.
                var width = digital ? 1 : effective.RegisterCount;
                var display = ModbusAddressFormatter.Format(address, displayMode, function);
                var end = ModbusAddressFormatter.Format(checked(address + width - 1), displayMode, function);
                // rows.Count + 1 numbers rows from 1 across all groups. CheckNote starts empty and
                // is filled by AddOverlapNotes.
                rows.Add(new StationPointTablePoint(
                    rows.Count + 1, task.WindowId, point.PointId, task.Name, point.Name, activeIds.Contains(point.PointId) ? "启用" : "范围外停用",
                    task.FunctionCode, FunctionName(function), DataArea(function), address,
                    width == 1 ? display : display + " … " + end, AddressModeName(displayMode), width,
                    digital ? "位" : "寄存器", digital ? "Bit" : effective.DataType.ToString(),
                    digital ? "不适用" : PointValueCodec.OrderLabel(effective.DataType, effective.ByteOrder),
                    digital ? null : effective.Scale, digital ? null : effective.EngineeringOffset, digital ? "" : effective.Unit,
                    digital ? null : effective.DecimalPlaces, digital ? null : effective.LowAlarm,
                    digital ? null : effective.HighAlarm, digital ? null : effective.LowHysteresis,
                    digital ? null : effective.HighHysteresis, digital ? null : effective.ConsecutiveSamples,
                    ConfigurationSource(point.Settings, digital), ""));
            }
        }

        // This pass runs only after every group has added its rows, so overlaps across groups can
        // be found.
        AddOverlapNotes(rows);
        return new StationPointTable(device, unitId, exportedAt ?? DateTimeOffset.Now, groups, rows);
    }

    /// <summary>
    /// Compares each row with every other row, treating each as the half-open range [address,
    /// address + width). For example, rows at 100 width 2 and at 101 width 1 overlap because 100
    /// &lt; 102 and 101 &lt; 102. Overlaps within the same group, or with a different function
    /// code, are ignored.
    /// </summary>
    private static void AddOverlapNotes(List<StationPointTablePoint> points)
    {
        for (var index = 0; index < points.Count; index++)
        {
            var point = points[index];
            var names = points
                .Where((other, otherIndex) =>
                    otherIndex != index && other.GroupId != point.GroupId &&
                    other.FunctionCode == point.FunctionCode &&
                    point.ProtocolAddress < other.ProtocolAddress + other.Width &&
                    other.ProtocolAddress < point.ProtocolAddress + point.Width)
                .Select(other => other.GroupName)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (names.Length != 0)
            {
                // The row is replaced with a copy that has the note. Address, width and group stay
                // the same, so comparisons in later iterations are unaffected.
                points[index] = point with { CheckNote = "与分组 " + string.Join("、", names) + " 地址重叠" };
            }
        }
    }

    /// <summary>
    /// Lists the source of ten settings, joined with "；". Any mode other than Inherit or Override
    /// is shown as "关闭".
    /// </summary>
    private static string ConfigurationSource(PointSettings settings, bool isBit)
    {
        string Mode(PointSettingMode mode) => mode switch
        {
            PointSettingMode.Inherit => "继承",
            PointSettingMode.Override => "自定义",
            _ => "关闭"
        };

        if (isBit)
        {
            return "不适用";
        }

        return string.Join("；",
            "解析:" + Mode(settings.ParseMode),
            "系数:" + Mode(settings.Scale.Mode),
            "偏移量:" + Mode(settings.EngineeringOffset.Mode),
            "单位:" + Mode(settings.Unit.Mode),
            "预警下限:" + Mode(settings.LowAlarm.Mode),
            "预警上限:" + Mode(settings.HighAlarm.Mode),
            "低限回差:" + Mode(settings.LowHysteresis.Mode),
            "高限回差:" + Mode(settings.HighHysteresis.Mode),
            "连续样本数:" + Mode(settings.ConsecutiveSamples.Mode),
            "小数位:" + Mode(settings.DecimalPlaces.Mode));
    }

    /// <summary>
    /// Function codes outside 01–04 fall back to the enum name, and DataArea falls back to "未知".
    /// </summary>
    private static string FunctionName(ModbusFunction function) => function switch
    {
        ModbusFunction.ReadCoils => "01 读线圈",
        ModbusFunction.ReadDiscreteInputs => "02 读离散输入",
        ModbusFunction.ReadHoldingRegisters => "03 读保持寄存器",
        ModbusFunction.ReadInputRegisters => "04 读输入寄存器",
        _ => function.ToString()
    };

    private static string DataArea(ModbusFunction function) => function switch
    {
        ModbusFunction.ReadCoils => "线圈",
        ModbusFunction.ReadDiscreteInputs => "离散输入",
        ModbusFunction.ReadHoldingRegisters => "保持寄存器",
        ModbusFunction.ReadInputRegisters => "输入寄存器",
        _ => "未知"
    };

    /// <summary>
    /// An unlisted display mode falls back to its enum name.
    /// </summary>
    private static string AddressModeName(AddressDisplayMode mode) => mode switch
    {
        AddressDisplayMode.ProtocolZeroBased => "协议地址（0 基）",
        AddressDisplayMode.OneBased => "用户地址（1 基）",
        AddressDisplayMode.Traditional => "传统分区地址",
        _ => mode.ToString()
    };
}
