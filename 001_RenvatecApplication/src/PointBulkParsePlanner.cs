/*
 * Plans a bulk re-parse in which registers from applyStart to the end of the read window become
 * consecutive values of one data type. It lays out existing points with gaps filled, checks that
 * the start lies inside the window and fits at least one whole value, and rejects points that
 * straddle the window edges or would lose metadata when merged. It then keeps the points outside
 * the window, adds one overridden point per value address, and rebuilds the layout without gap
 * filling.
 */
using Renvatec.Protocol;

namespace Renvatec.Application;

public static class PointBulkParsePlanner
{
    public static PointBulkParsePlan BuildLayout(
        int readStart, int quantity, PointDefaults defaults, IEnumerable<WorkspaceDataPoint> definitions,
        int applyStart, DisplayDataType type, ByteOrder order)
    {
        ArgumentNullException.ThrowIfNull(defaults);
        ArgumentNullException.ThrowIfNull(definitions);
        var current = definitions.ToArray();
        var layout = PointConfiguration.BuildLayout(readStart, quantity, defaults, current, isBit: false, allowMerge: true, fillGaps: true);
        int end = checked(readStart + quantity);
        if (applyStart < readStart || applyStart >= end) throw new ArgumentException("批量解析起始地址必须位于当前读取范围内。");
        var byteOrder = PointValueCodec.NormalizeByteOrder(type, order);
        int width = DataValueEncoder.RegisterWidth(type);
        // Example: readStart 100, quantity 10, applyStart 103, width 2 gives end 110, count 3 and
        // applyEnd 109, so register 109 stays outside the window.
        int count = (end - applyStart) / width;
        if (count == 0) throw new ArgumentException($"从地址 {applyStart} 开始不足 {width} 个寄存器，无法组成完整参数。");
        int applyEnd = checked(applyStart + count * width);
        foreach (var r in layout.Active)
        {
            int start = r.Definition.ProtocolAddress!.Value;
            int pointEnd = start + r.Configuration.RegisterCount;
            // A point at 102 spanning two registers ends at 104, which is past 103, so it
            // straddles the start and throws.
            if ((start < applyStart && pointEnd > applyStart) || (start < applyEnd && pointEnd > applyEnd))
                throw new ArgumentException($"点位 {r.Definition.Name}（地址 {start}–{pointEnd - 1}）跨越批量解析边界，请调整起始地址或先修改该点位解析。");
        }
        // Keys by protocol address, falling back to readStart plus Offset; ToDictionary throws on
        // duplicate addresses.
        var effective = current.ToDictionary(p => p.ProtocolAddress ?? checked(readStart + p.Offset));
        var targetAddresses = Enumerable.Range(0, count).Select(i => applyStart + i * width).ToHashSet();
        var inRange = effective.Where(p => p.Key >= applyStart && p.Key < applyEnd).ToArray();
        foreach (var (start, point) in inRange)
        {
            // Non-target addresses inside the window are merged into a wider value, so a custom
            // name, favorite flag or field override there would be lost.
            if (!targetAddresses.Contains(start) && HasNonParseMetadata(point))
                throw new ArgumentException($"点位 {point.Name}（地址 {start}）包含名称、收藏或独立换算／预警设置，批量合并会丢失该配置；请调整起始地址或先处理该点位。");
        }
        // A null ProtocolAddress makes both lifted comparisons false, which drops that definition.
        var result = layout.Definitions.Where(p => p.ProtocolAddress < applyStart || p.ProtocolAddress >= applyEnd).ToList();
        foreach (var start in targetAddresses.Order())
        {
            // An existing point keeps its name, favorite flag and field settings, and only its
            // parse settings change.
            var existing = effective.TryGetValue(start, out var stored) ? stored : new WorkspaceDataPoint { ProtocolAddress = start, Offset = start - readStart, Name = $"Register_{start}", IsCustomName = false };
            result.Add(existing with
            {
                ProtocolAddress = start,
                Offset = start - readStart,
                Settings = existing.Settings with
                {
                    ParseMode = PointSettingMode.Override,
                    DataType = type,
                    ByteOrder = byteOrder,
                },
            });
        }
        // fillGaps is false here because the first pass already filled the gaps.
        var normalized = PointConfiguration.BuildLayout(readStart, quantity, defaults, result, isBit: false, allowMerge: true, fillGaps: false);
        // The count reports how many points in the window already had a parse override before this
        // call.
        return new(applyStart, applyEnd, width, count, inRange.Count(p => p.Value.Settings.ParseMode == PointSettingMode.Override), normalized);
    }
    private static bool HasNonParseMetadata(WorkspaceDataPoint point) => point.IsCustomName || point.IsFavorite || point.Settings.Fields.Any(f => f.Mode != default);
}
