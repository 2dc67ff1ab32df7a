/*
 * Each test builds the objects directly, drives them through one scenario, then checks the files
 * it reads back or the returned values, states and transitions. Every file goes into a fresh
 * temporary subdirectory, so tests never share output.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Tests;

/// <summary>
/// CSV recording, alarms, workspace files, bulk parse and the station point table, through the
/// Application classes the view models call.
/// </summary>
public class WorkspaceDataTests
{
    /// <summary>
    /// A new subdirectory is created on every call, so equal file names from different tests cannot
    /// collide.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);

    /// <summary>
    /// All fields are fixed except the value, which is passed twice; that is why the CSV row check
    /// expects "26" twice in a row.
    /// </summary>
    private static DataRecord Record(string value) => new(DateTimeOffset.UnixEpoch, "设备", "窗口", 1, 3, 100, "温度", value, value, "°C",
        "Good", "UInt16", "AB", 1, 0, "00 19", "", new Dictionary<string, string> { ["UInt16"] = value }, Guid.Empty.ToString(), "v1",
        "Disabled", "Disabled", "1", "0", "0", "0", 1);

    [Fact]
    public async Task RecordingWritesHeaderAndRowsAndCountsThem()
    {
        var path = TempFile("data.csv");
        var recorder = new CsvDataRecorder(path);

        Assert.True(recorder.TryRecord(Record("25")));
        Assert.True(recorder.TryRecord(Record("26")));
        // After disposal TryRecord returns false, as the final assertion checks.
        await recorder.DisposeAsync();

        var lines = File.ReadAllLines(path);
        // A UTF-8 byte order mark may precede the header, so it is trimmed before comparing.
        Assert.StartsWith("Timestamp,Device,Window,SlaveId", lines[0].TrimStart('\uFEFF'));
        // One header line plus the two recorded rows.
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"温度\",\"26\",\"26\"", lines[2]);
        // The first two counts are 2 for the two accepted rows; the remaining counts stay zero.
        Assert.Equal(new CsvRecordingStatistics(2, 2, 0, 0, 0, 0), recorder.Statistics);
        Assert.False(recorder.TryRecord(Record("27")));
    }

    [Fact]
    public async Task RecordingToAFileWithAnotherHeaderStartsANewFile()
    {
        var path = TempFile("old.csv");
        // Seeds the path with a file whose header differs from the recorder's own.
        File.WriteAllText(path, "Timestamp,Value\n");

        var recorder = new CsvDataRecorder(path);
        await recorder.DisposeAsync();

        // Instead of appending under a foreign header, the recorder switches to a sibling "-v3"
        // file and leaves the old file's content untouched.
        Assert.EndsWith("old-v3.csv", recorder.Path);
        Assert.Equal("Timestamp,Value\n", File.ReadAllText(path));
    }

    [Fact]
    public void HighAlarmNeedsConsecutiveSamplesAndClearsBelowTheHysteresis()
    {
        var configuration = PointConfiguration.Resolve(new PointDefaults { HighAlarm = "100", HighHysteresis = "5", ConsecutiveSamples = "2" }, new PointSettings());
        var evaluator = new PointAlarmEvaluator();
        var tracker = new AlarmStateTracker();
        var transitions = new List<AlarmTransition>();

        // Trace: 101 alone is one sample and 99 breaks the run, so nothing fires; 101 then 102
        // make two in a row above 100 and activate High; 97 is not below 95 (100 minus 5), so the
        // alarm holds until 94 and 93.
        foreach (var value in new[] { 101m, 99m, 101m, 102m, 97m, 94m, 93m })
        {
            var sample = new PointSample(Guid.Empty, configuration, DateTimeOffset.Now, "", value.ToString(), new EngineeringNumber(value, (double)value), DataQuality.Good);
            transitions.AddRange(tracker.Evaluate("point", evaluator.Evaluate(sample), sample.Timestamp));
        }

        // The level sits in Current for an activation and in Previous for a recovery, so each pair
        // reads whichever side holds High.
        Assert.Equal([(AlarmTransitionKind.Activated, AlarmLevel.High), (AlarmTransitionKind.Recovered, AlarmLevel.High)],
            transitions.Select(transition => (transition.Kind, transition.Kind == AlarmTransitionKind.Activated ? transition.Current : transition.Previous)));
    }

    [Fact]
    public async Task SavedWorkspaceLoadsBackAndADamagedFileLoadsFromItsBackup()
    {
        var path = TempFile("plant.mbsproj");
        var store = new WorkspaceProjectStore();
        var first = new WorkspaceProject { Devices = [new WorkspaceDevice { Name = "PLC-1", Tasks = [new WorkspacePollingTask { Address = "40" }] }] };
        await store.SaveAsync(path, first);

        var loaded = await store.LoadWithRecoveryAsync(path);
        Assert.False(loaded.LoadedFromBackup);
        Assert.Equal(JsonSerializer.Serialize(first), JsonSerializer.Serialize(loaded.Project));

        // Saving an empty project keeps the earlier project as the backup; the file is then cut
        // into invalid JSON.
        await store.SaveAsync(path, new WorkspaceProject());
        File.WriteAllText(path, "{ \"Devices\": [");
        var recovered = await store.LoadWithRecoveryAsync(path);
        Assert.True(recovered.LoadedFromBackup);
        // The backup holds the first project, so its device name comes back.
        Assert.Equal("PLC-1", recovered.Project.Devices.Single().Name);
    }

    [Fact]
    public void StationPointTableExportsToAWorkbook()
    {
        // Float32 spans two registers, so the points sit at 100 and 102.
        var task = new WorkspacePollingTask
        {
            Name = "温湿度", Address = "100", Quantity = "4", DisplayDataType = "Float32",
            Points = [new WorkspaceDataPoint { ProtocolAddress = 100, Name = "温度" }, new WorkspaceDataPoint { ProtocolAddress = 102, Name = "湿度" }]
        };
        var table = StationPointTableBuilder.Build(new WorkspaceDevice { Name = "PLC-1", Tasks = [task] }, "1");
        var path = TempFile("points.xlsx");

        StationPointTableExporter.Export(path, table);

        using var workbook = new XLWorkbook(path);
        var points = workbook.Worksheet("点位");
        // Column 3 holds the point name, column 8 the address and column 13 the data type.
        Assert.Equal(["温度", "湿度"], new[] { points.Cell(2, 3).GetString(), points.Cell(3, 3).GetString() });
        Assert.Equal(102, points.Cell(3, 8).GetValue<int>());
        Assert.Equal("Float32", points.Cell(2, 13).GetString());
    }

    [Fact]
    public void BulkParsePlanRegroupsTheRangeAndRefusesToDropCustomisedPoints()
    {
        var defaults = new PointDefaults();
        // Range 0 to 6 at two registers per Float32 value gives three points.
        var plan = PointBulkParsePlanner.BuildLayout(0, 6, defaults, [], 0, DisplayDataType.Float32, ByteOrder.Cdab);

        Assert.Equal((0, 6, 3, 0), (plan.ApplyStart, plan.ApplyEnd, plan.PointCount, plan.OverriddenParseCount));
        Assert.Equal([0, 2, 4], plan.Layout.Active.Select(point => point.Definition.ProtocolAddress!.Value));
        Assert.All(plan.Layout.Active, point => Assert.Equal(DisplayDataType.Float32, point.Configuration.DataType));

        // Address 1 falls between the new point starts 0, 2 and 4, so regrouping would drop this
        // named point and the planner throws instead.
        var named = new WorkspaceDataPoint { ProtocolAddress = 1, Name = "阀位" };
        Assert.Throws<ArgumentException>(() => PointBulkParsePlanner.BuildLayout(0, 6, defaults, [named], 0, DisplayDataType.Float32, ByteOrder.Cdab));
    }
}
