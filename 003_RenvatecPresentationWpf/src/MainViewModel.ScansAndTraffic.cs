/*
 * Provides the serial advanced-mode tools, the bus scans and the traffic monitor for the main
 * window. Serial history export and protocol template save and load each run through a file dialog
 * and do nothing if it is cancelled. The slave-ID scan and the serial-parameter scan share the
 * same flow. They validate the text inputs, block polling, take an exclusive scan lease, then fill
 * ScanResults while updating progress under a fresh _scanCancellation. Traffic frames arrive from
 * devices, are marshalled onto the UI context into a newest-first TrafficRows list capped at 5000,
 * and can then be filtered, decoded into ProtocolFields or exported oldest-first as CSV.
 */
using Microsoft.Win32;
using System.Resources;
using System.Text;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Infrastructure;
using Renvatec.Protocol;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ModbusFunction = Renvatec.Protocol.ModbusFunction;

namespace Renvatec.Presentation.Wpf;

public sealed partial class MainViewModel : BindableBase, IAsyncDisposable
{
    /// <summary>
    /// Writes a header plus one CSV line per SerialTrafficHistory entry. Timestamps use the
    /// round-trip "O" format, and the UTF8Encoding(true) argument makes the file start with a UTF-8
    /// byte-order mark.
    /// </summary>
    private void ExportSerialHistory()
    {
        var dialog = new SaveFileDialog { Title = AppLanguageManager.T("导出串口高级模式历史"), Filter = AppLanguageManager.T("CSV 文件 (*.csv)|*.csv"), FileName = $"serial-history-{DateTime.Now:yyyyMMdd-HHmmss}.csv" };
        if (dialog.ShowDialog() != true) return;
        var lines = new List<string> { "Timestamp,Operation,Parameters,Transmit,Receive,Matched,Detail" };
        // Matched is written without Csv quoting because a nullable bool renders only as True,
        // False or an empty cell, none of which contain commas.
        lines.AddRange(SerialTrafficHistory.Select(row => string.Join(",", Csv(row.Timestamp.ToString("O")), Csv(row.Operation), Csv(row.Parameters), Csv(row.Transmit), Csv(row.Receive), row.Matched?.ToString() ?? "", Csv(row.Detail))));
        File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
        AddEvent("EXPORT", AppLanguageManager.Format("串口历史已导出：{0}", "Serial history exported: {0}", dialog.FileName));
        _telemetry.Track("export.completed", new Dictionary<string, object?> { ["exportType"] = "serial_history", ["result"] = "success" });
    }

    /// <summary>
    /// The template name comes from the chosen file name with only its last extension removed, so
    /// the default "serial-template.serialtemplate.json" yields the name
    /// "serial-template.serialtemplate".
    /// </summary>
    private void SaveSerialTemplate()
    {
        var dialog = new SaveFileDialog { Title = AppLanguageManager.T("保存串口协议模板"), Filter = AppLanguageManager.T("串口协议模板 (*.serialtemplate.json)|*.serialtemplate.json"), FileName = "serial-template.serialtemplate.json" };
        if (dialog.ShowDialog() != true) return;
        var timing = GetManualSerialTiming();
        // The timing TimeSpans are cast to int, so any fractional millisecond is truncated rather
        // than rounded.
        var template = new SerialProtocolTemplate { Name = Path.GetFileNameWithoutExtension(dialog.FileName), Format = ManualPayloadFormat, MatchMode = ManualMatchMode, Request = ManualRtuRequest, ExpectedResponse = ManualExpectedResponse, Mask = ManualResponseMask, AppendModbusCrc = ManualRtuAutoCrc, ResponseTimeoutMilliseconds = (int)timing.ResponseTimeout.TotalMilliseconds, InterByteTimeoutMilliseconds = (int)timing.InterByteTimeout.TotalMilliseconds };
        File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(template, new JsonSerializerOptions { WriteIndented = true }));
        AddEvent("SERIAL", AppLanguageManager.Format("协议模板已保存：{0}", "Protocol template saved: {0}", dialog.FileName));
    }

    /// <summary>
    /// Deserialization errors and the two InvalidDataException cases are not caught here, so a bad
    /// file reaches the caller before any manual field has been changed.
    /// </summary>
    private void LoadSerialTemplate()
    {
        var dialog = new OpenFileDialog { Title = AppLanguageManager.T("打开串口协议模板"), Filter = AppLanguageManager.T("串口协议模板 (*.serialtemplate.json)|*.serialtemplate.json") };
        if (dialog.ShowDialog() != true) return;
        // A file containing only JSON null deserializes to null and is rejected here, because the
        // properties below would otherwise dereference it.
        var template = JsonSerializer.Deserialize<SerialProtocolTemplate>(File.ReadAllText(dialog.FileName)) ?? throw new InvalidDataException("模板文件为空。");
        if (template.Version != 1) throw new InvalidDataException($"不支持模板版本 {template.Version}。");
        ManualPayloadFormat = template.Format;
        ManualMatchMode = template.MatchMode;
        ManualRtuRequest = template.Request;
        ManualExpectedResponse = template.ExpectedResponse;
        ManualResponseMask = template.Mask;
        ManualRtuAutoCrc = template.AppendModbusCrc;
        // The manual timeout fields are text, so the stored millisecond integers are turned back
        // into strings, which reverses the conversion done when saving.
        ManualResponseTimeout = template.ResponseTimeoutMilliseconds.ToString();
        ManualInterByteTimeout = template.InterByteTimeoutMilliseconds.ToString();
        AddEvent("SERIAL", AppLanguageManager.Format("协议模板已加载：{0}", "Protocol template loaded: {0}", dialog.FileName));
    }
    /// <summary>
    /// A device pinned in _busScanOperationDevice takes precedence over the current selection. With
    /// neither present, the scan returns silently without touching ScanStatus.
    /// </summary>
    private async Task ScanUnitsAsync()
    {
        var scanDevice = _busScanOperationDevice ?? SelectedDevice;
        if (scanDevice is null) return;
        try
        {
            BeginBusScanPresentation(scanDevice);
            EnsureCapability(Capability.Access);
            EnsureNoActivePolling(scanDevice);
            // The lease is released by the using declaration on every exit from the try block,
            // including validation failures, cancellation and errors.
            using var scanLease = scanDevice.BeginExclusiveScan();
            if (scanDevice.IsSerial && IsAutomaticBaudScan)
                throw new InvalidOperationException("当前波特率为自动，请先执行波特率检测并确定实际波特率。");
            // byte.TryParse already rejects anything above 255. The explicit checks then narrow
            // the range to 1..247 and require last >= first, so "5" to "3" fails, as does "0" to
            // "10".
            if (!byte.TryParse(ScanFirst, out var first) || first is < 1 or > 247 || !byte.TryParse(ScanLast, out var last) || last < first || last > 247)
                throw new ArgumentException("从站范围必须是 1..247。");
            var probe = CreateScanProbe();
            if (!int.TryParse(ScanDelay, out var delay) || delay < 20)
                throw new ArgumentException("扫描间隔不能小于 20 ms。");
            _scanCancellation = new CancellationTokenSource();
            // IsScanning becomes true only after every input check has passed. The finally block
            // still resets it, so an early throw leaves the flag false.
            IsScanning = true;
            ResetBusScanResults(scanDevice);
            ScanProgress = 0;
            var totalUnits = last - first + 1;
            // Serial devices are disconnected first, so the session used by the scanner is
            // requested from a closed port instead of reusing an existing connection.
            if (scanDevice.IsSerial) await scanDevice.DisconnectAsync();
            var scanner = new UnitScanner(await scanDevice.GetSessionAsync(_scanCancellation.Token));
            var scanStarted = DateTime.UtcNow;
            // Each evidence item adds one row, so progress is rows over the unit count. Scanning
            // 1..10 gives totalUnits 10, and after three answers ScanProgress is 30.
            await foreach (var evidence in scanner.ScanAsync(first, last, probe, TimeSpan.FromMilliseconds(delay), _scanCancellation.Token))
            {
                ScanResults.Add(new ScanResultRow("从站", evidence.UnitId.ToString(), evidence.Responded, evidence.Exception?.ToString() ?? evidence.Detail, $"{evidence.ResponseTime.TotalMilliseconds:F0} ms"));
                ScanStatus = AppLanguageManager.Format("正在扫描 Slave ID {0}/{1} · {2} · 已响应 {3}", "Scanning Slave ID {0}/{1} · {2} · Responded: {3}", evidence.UnitId, last, FormatScanProbe(probe), ScanResults.Count(row => row.Responded));
                ScanProgress = ScanResults.Count * 100d / totalUnits;
                ScanProgressText = FormatProgress(ScanResults.Count, totalUnits, scanStarted);
                ExportScanResultsCommand.NotifyCanExecuteChanged();
            }
            ScanStatus = AppLanguageManager.Format("从站扫描完成 · {0} · 响应 {1}", "Slave scan completed · {0} · Responses: {1}", FormatScanProbe(probe), ScanResults.Count(row => row.Responded));
        }
        catch (OperationCanceledException) { ScanStatus = "扫描已取消"; }
        catch (Exception ex) { ScanStatus = "扫描失败：" + ex.Message; AddEvent("ERROR", AppLanguageManager.T(ScanStatus)); }
        finally { IsScanning = false; }
    }

    /// <summary>
    /// Runs only for serial devices. A null device or a non-serial device both make the
    /// null-conditional comparison differ from true.
    /// </summary>
    private async Task ScanBaudRatesAsync()
    {
        var device = _busScanOperationDevice ?? SelectedDevice;
        if (device?.IsSerial != true) return;
        try
        {
            BeginBusScanPresentation(device);
            EnsureCapability(Capability.Access);
            EnsureNoActivePolling(device);
            using var scanLease = device.BeginExclusiveScan();
            if (!byte.TryParse(ScanFirst, out var first) || first is < 1 or > 247 || !byte.TryParse(ScanLast, out var last) || last < first || last > 247)
                throw new ArgumentException("从站范围必须是 1..247。");
            var scanProbe = CreateScanProbe();
            if (!int.TryParse(ScanDelay, out var delay) || delay < 20)
                throw new ArgumentException("扫描间隔不能小于 20 ms。");
            // A non-numeric entry makes int.Parse throw FormatException, which lands in the
            // generic catch below. Duplicate rates are dropped, so "9600,9600" tests 9600 once.
            var baudRates = BaudCandidates.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).Distinct().ToArray();
            if (baudRates.Length is 0 or > 32) throw new ArgumentException("候选波特率数量必须是 1..32。");
            if (!int.TryParse(ScanConfirmationAttempts, out var attempts) || attempts is < 1 or > 5) throw new ArgumentException("确认次数必须为 1..5。");
            var parities = ParseCandidates(ScanParityCandidates, DeviceViewModel.ParityOptions, "校验位");
            var dataBitOptions = ParseCandidates(ScanDataBitsCandidates, DeviceViewModel.DataBitOptions, "数据位");
            var stopBitOptions = ParseCandidates(ScanStopBitsCandidates, DeviceViewModel.StopBitOptions, "停止位");
            // Builds the full cartesian product of baud, parity, data bits and stop bits. For
            // example, 4 rates × 3 parities × 1 data-bit option × 2 stop-bit options gives 24
            // configurations.
            var configurations = baudRates
                .SelectMany(baud => parities, (baud, parity) => new { baud, parity })
                .SelectMany(a => dataBitOptions, (a, bits) => new { a.baud, a.parity, bits })
                .SelectMany(a => stopBitOptions, (a, stop) => (a.baud, a.parity, bits: a.bits, stop))
                .ToArray();
            // Each individual list is bounded, but their product is not, so the combined count is
            // capped separately.
            if (configurations.Length > 256) throw new ArgumentException("串口参数候选组合不能超过 256 个。");
            await device.DisconnectAsync();
            _scanCancellation = new CancellationTokenSource();
            IsScanning = true;
            ResetBusScanResults(device);
            ScanProgress = 0;
            var validConfigurations = new List<(int Baud, string Parity, string Bits, string Stop)>();
            var scanStarted = DateTime.UtcNow;
            foreach (var configuration in configurations)
            {
                _scanCancellation.Token.ThrowIfCancellationRequested();
                // Every configuration gets its own probe whose factory builds the serial
                // definition for that exact combination. The device's mode picks ASCII or RTU
                // framing.
                var probe = await new SerialBaudRateProbe(
                    _ => device.CreateSerialDefinition(configuration.baud, configuration.parity, configuration.bits, configuration.stop),
                    first,
                    last,
                    scanProbe,
                    TimeSpan.FromMilliseconds(delay),
                    attempts,
                    device.Mode == ConnectionMode.ModbusAscii ? ModbusWireFormat.Ascii : ModbusWireFormat.Rtu).ProbeAsync(configuration.baud, _scanCancellation.Token);
                // Checked again after the probe, so a cancel requested while a probe was running
                // stops before that result is recorded as a row.
                _scanCancellation.Token.ThrowIfCancellationRequested();
                var candidate = $"{configuration.baud} · {configuration.bits}/{configuration.parity}/{configuration.stop}";
                ScanResults.Add(new ScanResultRow("串口参数", candidate, probe.Responded, probe.Exception?.ToString() ?? probe.Detail, $"{probe.ResponseTime.TotalMilliseconds:F0} ms"));
                if (probe.Responded) validConfigurations.Add(configuration);
                ScanStatus = AppLanguageManager.Format("正在测试 {0} · Slave ID {1}..{2} · 候选响应 {3}", "Testing {0} · Slave ID {1}..{2} · Responding candidates: {3}", candidate, first, last, validConfigurations.Count);
                ScanProgress = ScanResults.Count * 100d / configurations.Length;
                ScanProgressText = AppLanguageManager.Format("{0} · 每候选确认 {1} 次", "{0} · {1} confirmations per candidate", FormatProgress(ScanResults.Count, configurations.Length, scanStarted), attempts);
                ExportScanResultsCommand.NotifyCanExecuteChanged();
            }
            // Settings are applied to the device only when exactly one combination answered. Zero
            // or several answering combinations leave the device's serial settings unchanged and
            // just report the outcome.
            if (validConfigurations.Count == 1)
            {
                var detected = validConfigurations[0];
                device.BaudRate = detected.Baud.ToString();
                device.Parity = detected.Parity;
                device.DataBits = detected.Bits;
                device.StopBits = detected.Stop;
                ScanBaudRateSelection = detected.Baud.ToString();
                ScanStatus = AppLanguageManager.Format("串口参数检测完成 · 已应用 {0} · {1}/{2}/{3}", "Serial parameter detection completed · Applied {0} · {1}/{2}/{3}", detected.Baud, detected.Bits, detected.Parity, detected.Stop);
            }
            else if (validConfigurations.Count == 0)
                ScanStatus = AppLanguageManager.Format("串口参数检测完成 · 未发现有效组合 · {0}", "Serial parameter detection completed · No valid combinations found · {0}", FormatScanProbe(scanProbe));
            else ScanStatus = AppLanguageManager.Format("串口参数检测完成 · 发现 {0} 个候选，请手动选择", "Serial parameter detection completed · {0} candidates found; select one manually", validConfigurations.Count);
        }
        catch (OperationCanceledException) { ScanStatus = "扫描已取消"; }
        catch (Exception ex) { ScanStatus = "扫描失败：" + ex.Message; AddEvent("ERROR", AppLanguageManager.T(ScanStatus)); }
        finally { IsScanning = false; }
    }

    /// <summary>
    /// Parses the probe address and quantity, then builds a request for unit 1 only to trigger the
    /// definition's own range checks. An ArgumentOutOfRangeException is translated into a message
    /// that matches the function type, while other exceptions pass through unchanged.
    /// </summary>
    private ScanProbeDefinition CreateScanProbe()
    {
        if (!ushort.TryParse(ScanAddress, out var address))
            throw new ArgumentException("探测地址必须是 0..65535 的协议 0 基地址。");
        if (!ushort.TryParse(ScanQuantity, out var quantity) || quantity == 0)
            throw new ArgumentException("地址长度必须是大于 0 的整数。");
        var probe = new ScanProbeDefinition(ScanFunction, address, quantity);
        try { probe.CreateRequest(1); }
        catch (ArgumentOutOfRangeException) when (ScanFunction is ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs)
        { throw new ArgumentException("线圈或离散输入的地址长度必须为 1..2000，且结束地址不能超过 65535。"); }
        catch (ArgumentOutOfRangeException) { throw new ArgumentException("寄存器的地址长度必须为 1..125，且结束地址不能超过 65535。"); }
        return probe;
    }

    /// <summary>
    /// Function 3, address 0 and quantity 10 format as "FC03 Address 0 Length 10", because D2 pads
    /// the function code to two digits.
    /// </summary>
    private static string FormatScanProbe(ScanProbeDefinition probe) => AppLanguageManager.Format("FC{0:D2} 地址 {1} 长度 {2}", "FC{0:D2} Address {1} Length {2}", (byte)probe.Function, probe.Address, probe.Quantity);

    private static string[] ParseCandidates(string text, IReadOnlyList<string> allowed, string name)
    {
        // Duplicates are removed case-insensitively, so "even, Even" counts as a single candidate,
        // returned in the allowed list's own spelling. An empty list or any value outside the
        // allowed set throws, and no value is ignored silently.
        var values = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (values.Length == 0 || values.Any(value => !allowed.Contains(value, StringComparer.OrdinalIgnoreCase)))
            throw new ArgumentException(AppLanguageManager.Format("{0}候选包含无效值。允许值：{1}。", "Invalid {0} candidates. Allowed values: {1}.", AppLanguageManager.T(name), string.Join(", ", allowed)));
        return values.Select(value => allowed.First(option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    /// <summary>
    /// The remaining time scales the elapsed time by the ratio of units left to units done. With 4
    /// of 10 done after 20 s, that is 20 × 6 / 4 = 30 s, shown as "00:30". The mm:ss format shows
    /// only the minutes component, so a time of an hour or more loses its hours.
    /// </summary>
    private static string FormatProgress(int current, int total, DateTime started)
    {
        var percent = total == 0 ? 0 : current * 100d / total;
        // Returning early at zero avoids dividing the elapsed ticks by a current count of zero.
        if (current == 0) return $"0/{total} · 0%";
        var elapsed = DateTime.UtcNow - started;
        var remaining = TimeSpan.FromTicks((long)((double)(elapsed.Ticks * (total - current)) / current));
        return AppLanguageManager.Format("{0}/{1} · {2:F0}% · 预计剩余 {3:mm\\:ss}", "{0}/{1} · {2:F0}% · Estimated remaining {3:mm\\:ss}", current, total, percent, remaining);
    }

    /// <summary>
    /// A single polling task on the device is enough to block the scan, because both would use the
    /// same bus.
    /// </summary>
    private static void EnsureNoActivePolling(DeviceViewModel device)
    {
        if (device.Tasks.Any(static task => task.IsPolling))
            throw new InvalidOperationException("请先停止该设备的所有轮询任务再扫描。");
    }

    /// <summary>
    /// Cancels first, then awaits the scan task, so callers resume only after the running scan has
    /// unwound.
    /// </summary>
    private async Task StopScanAsync() { CancelActiveScan(); await WaitForBusScanAsync(); }

    /// <summary>
    /// This can be invoked off the UI thread, so work is posted to _uiContext. The pause and
    /// dispose flags are tested before posting and again inside the callback, because either can
    /// change while the post is queued.
    /// </summary>
    private void OnTraffic(DeviceViewModel device, TrafficFrame frame)
    {
        if (TrafficPaused || _disposeStarted != 0) return;
        _uiContext.Post(_ =>
        {
            if (TrafficPaused || _disposeStarted != 0) return;
            // An empty frame gives an empty text. Otherwise bytes become space-separated hex such
            // as "01 03 00 00", which ParseTraffic later splits back into bytes.
            var text = frame.Frame.Length == 0 ? "" : BitConverter.ToString(frame.Frame).Replace("-", " ");
            // Direction values without a label of their own fall back to the enum name.
            var direction = frame.Direction switch { TrafficDirection.Transmit => "TX", TrafficDirection.Receive => "RX", TrafficDirection.Error => "错误", _ => frame.Direction.ToString() };
            var function = TrafficFrameDecoder.GetFunctionCode(frame);
            // New frames go to index 0, so the list is newest-first. The loop below then trims
            // from the end, discarding the oldest rows once the count passes 5000.
            TrafficRows.Insert(0, new TrafficRow(frame.Timestamp.ToString("HH:mm:ss.fff"), device.Name, frame.Transport, direction, frame.CorrelationId, frame.Frame.Length, frame.Elapsed is { } elapsed ? $"{elapsed.TotalMilliseconds:F0} ms" : "", text, frame.Detail, function));
            while (TrafficRows.Count > 5000) TrafficRows.RemoveAt(TrafficRows.Count - 1);
            TrafficStatus = AppLanguageManager.Format("监视中 · {0} 条 · 上限 5000", "Monitoring · {0} frames · Limit 5000", TrafficRows.Count);
            ExportTrafficCommand.NotifyCanExecuteChanged();
        }, null);
    }

    /// <summary>
    /// All filters must pass. Device, function and text are case-insensitive substring matches,
    /// while direction must match exactly unless "全部" is selected. The text filter accepts a match
    /// in either the hex frame or the detail.
    /// </summary>
    private bool FilterTraffic(object item)
    {
        if (item is not TrafficRow row) return false;
        if (!string.IsNullOrWhiteSpace(TrafficDeviceFilter) && !row.Device.Contains(TrafficDeviceFilter, StringComparison.OrdinalIgnoreCase)) return false;
        if (TrafficDirectionFilter != "全部" && row.Direction != TrafficDirectionFilter) return false;
        if (!string.IsNullOrWhiteSpace(TrafficFunctionFilter) && !row.FunctionCode.Contains(TrafficFunctionFilter, StringComparison.OrdinalIgnoreCase)) return false;
        return string.IsNullOrWhiteSpace(TrafficTextFilter)
            || row.HexFrame.Contains(TrafficTextFilter, StringComparison.OrdinalIgnoreCase)
            || row.Detail.Contains(TrafficTextFilter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ProtocolFields is cleared first, so a null row, a blank frame or unparsable hex leaves the
    /// decoded view empty rather than still showing the previous selection.
    /// </summary>
    private void ParseTraffic(TrafficRow? row)
    {
        ProtocolFields.Clear();
        if (row is null || string.IsNullOrWhiteSpace(row.HexFrame)) return;
        byte[] bytes;
        try { bytes = row.HexFrame.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(value => Convert.ToByte(value, 16)).ToArray(); }
        catch { return; }
        // Only the "RX" and "TX" labels map back to Receive and Transmit. Every other label,
        // including fallback enum names, is decoded as Error.
        var direction = row.Direction == "RX" ? TrafficDirection.Receive : row.Direction == "TX" ? TrafficDirection.Transmit : TrafficDirection.Error;
        foreach (var field in TrafficFrameDecoder.Describe(row.Transport, direction, bytes, row.Detail))
            ProtocolFields.Add(new ProtocolFieldRow(field.Section, field.Field, field.Value));
    }
    private void ToggleTraffic() { TrafficPaused = !TrafficPaused; TrafficStatus = TrafficPaused ? AppLanguageManager.Format("已暂停 · 保留 {0} 条", "Paused · {0} frames retained", TrafficRows.Count) : AppLanguageManager.Format("监视中 · {0} 条 · 上限 5000", "Monitoring · {0} frames · Limit 5000", TrafficRows.Count); }
    /// <summary>
    /// Clearing also refreshes the export command, which depends on whether any rows remain.
    /// </summary>
    private void ClearTraffic() { TrafficRows.Clear(); TrafficStatus = TrafficPaused ? "已暂停 · 0 条" : "监视中 · 0 条"; ExportTrafficCommand.NotifyCanExecuteChanged(); }
    private void ExportTraffic()
    {
        var dialog = new SaveFileDialog { Title = AppLanguageManager.T("导出通信报文"), Filter = AppLanguageManager.T("CSV 文件 (*.csv)|*.csv"), FileName = $"modbus-traffic-{DateTime.Now:yyyyMMdd-HHmmss}.csv" };
        if (dialog.ShowDialog() != true) return;
        var lines = new List<string> { "Time,Device,Transport,Direction,Correlation,Bytes,Elapsed,Frame,Detail" };
        // TrafficRows is newest-first, so it is reversed to write the CSV in chronological order.
        // ByteCount is a number and is written unquoted.
        lines.AddRange(TrafficRows.Reverse().Select(row => string.Join(",", Csv(row.Time), Csv(row.Device), Csv(row.Transport), Csv(row.Direction), Csv(row.CorrelationId), row.ByteCount, Csv(row.Elapsed), Csv(row.HexFrame), Csv(row.Detail))));
        File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
        AddEvent("EXPORT", AppLanguageManager.Format("通信报文已导出：{0}", "Communication frames exported: {0}", dialog.FileName));
        _telemetry.Track("export.completed", new Dictionary<string, object?> { ["exportType"] = "traffic", ["result"] = "success" });
    }
}
