using ClosedXML.Excel;

namespace Renvatec.Application;

/// <summary>
/// Writes a station point table as an .xlsx workbook: a sheet of groups and a sheet of points.
/// </summary>
public static class StationPointTableExporter
{
    public static void Export(string path, StationPointTable table)
    {
        using var workbook = new XLWorkbook();
        var groups = workbook.AddWorksheet("分组");
        groups.Cell(1, 1).Value = $"设备 {table.Device.Name} · 从站 {table.UnitId} · 导出时间 {table.ExportedAt:yyyy-MM-dd HH:mm:ss}";
        WriteRows(groups, 2, ["分组", "功能码", "功能", "数据区", "起始地址", "显示起始地址", "地址模式", "数量", "轮询间隔(ms)", "轮询中", "默认解析"],
            table.Groups.Select(group => new XLCellValue[]
            {
                group.Name, group.FunctionCode, group.FunctionName, group.DataArea, group.StartAddress, group.DisplayStartAddress,
                group.AddressDisplayMode, group.Quantity, group.IntervalMilliseconds, group.IsPolling ? "是" : "否", group.Defaults.ParseLabel
            }));
        var points = workbook.AddWorksheet("点位");
        WriteRows(points, 1, ["序号", "分组", "名称", "状态", "功能码", "功能", "数据区", "协议地址", "显示地址", "地址模式", "宽度", "单位类型",
                "数据类型", "字节序", "系数", "偏移量", "单位", "小数位", "预警下限", "预警上限", "低限回差", "高限回差", "连续样本数", "配置来源", "检查说明"],
            table.Points.Select(point => new XLCellValue[]
            {
                point.Sequence, point.GroupName, point.Name, point.Status, point.FunctionCode, point.FunctionName, point.DataArea,
                point.ProtocolAddress, point.DisplayAddressRange, point.AddressDisplayMode, point.Width, point.WidthUnit, point.DataType,
                point.ByteOrder, Number(point.Scale), Number(point.EngineeringOffset), point.Unit, Number(point.DecimalPlaces),
                Number(point.LowAlarm), Number(point.HighAlarm), Number(point.LowHysteresis), Number(point.HighHysteresis),
                Number(point.ConsecutiveSamples), point.ConfigurationSource, point.CheckNote
            }));
        workbook.SaveAs(path);
    }

    private static XLCellValue Number(decimal? value) => value is { } number ? number : Blank.Value;

    private static void WriteRows(IXLWorksheet sheet, int headerRow, string[] headers, IEnumerable<XLCellValue[]> rows)
    {
        for (var column = 0; column < headers.Length; column++) sheet.Cell(headerRow, column + 1).Value = headers[column];
        sheet.Row(headerRow).Style.Font.Bold = true;
        var row = headerRow;
        foreach (var values in rows)
        {
            row++;
            for (var column = 0; column < values.Length; column++) sheet.Cell(row, column + 1).Value = values[column];
        }
        sheet.Columns().AdjustToContents();
    }
}
