/*
 * Partial view-model logic for a device-monitoring screen covering four areas: rebuilding a
 * navigation tree without losing expansion or selection, connecting and disconnecting devices, bus
 * scans, and raw serial send, repeat, baud detection and listen operations with results exported
 * to CSV. The raw serial operations share one pattern: validate input, close the device's own
 * connection, open a separate SerialRtuTransport from the device definition, and cancel through
 * the shared _scanCancellation source. Progress, responses and status go into bindable properties
 * and the history collection. Connections and scans also report coarse telemetry through the
 * _telemetry tracker.
 */
using System.Text;
using Renvatec.Application;

using Renvatec.Domain;
using Renvatec.Infrastructure;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

public sealed partial class MainViewModel : BindableBase, IAsyncDisposable
{
    /// <summary>
    /// Builds a tree node that keeps the user's view state across rebuilds. A key seen before takes
    /// its remembered expansion, and only a new key gets defaultExpanded. So a device node
    /// collapsed by the user stays collapsed even if its default is true. Selection is restored by
    /// ordinal key comparison, so keys must stay stable between rebuilds.
    /// </summary>
    private NavigationNodeViewModel CreateNavigationNode(
        string key,
        NavigationNodeKind kind,
        string name,
        DeviceViewModel? device,
        PollingTaskViewModel? task,
        string? unitId,
        bool defaultExpanded)
    {
        // The known-key check matters: the expanded set alone cannot tell "collapsed by the user"
        // apart from "never seen".
        return new NavigationNodeViewModel(key, kind, name, device, task, unitId)
        {
            IsExpanded = _knownNavigationKeys.Contains(key) ? _expandedNavigationKeys.Contains(key) : defaultExpanded,
            IsSelected = string.Equals(_selectedNavigationKey, key, StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Records the expansion and selection state of the current tree into the key sets. Call it
    /// before replacing NavigationRoots, or CreateNavigationNode will restore old or default state.
    /// </summary>
    private void CaptureNavigationState()
    {
        foreach (var node in FlattenNavigation(NavigationRoots))
        {
            // Keys are only ever added to the known set here, so a node that disappears and
            // reappears keeps its last state.
            _knownNavigationKeys.Add(node.Key);
            if (node.IsExpanded)
            {
                _expandedNavigationKeys.Add(node.Key);
            }
            else
            {
                // Removing explicitly matters because the set persists across captures, and a node
                // expanded earlier may now be collapsed.
                _expandedNavigationKeys.Remove(node.Key);
            }
            if (node.IsSelected)
            {
                // If several nodes report selection, the last one in depth-first order wins.
                _selectedNavigationKey = node.Key;
            }
        }
    }

    /// <summary>
    /// Clears both the remembered key and the live flags, so a later rebuild cannot reselect the
    /// old node.
    /// </summary>
    private void ResetNavigationSelection()
    {
        _selectedNavigationKey = null;
        foreach (var node in FlattenNavigation(NavigationRoots))
        {
            node.IsSelected = false;
        }
    }

    /// <summary>
    /// Lazy depth-first pre-order walk: each parent comes before its descendants. For roots A(B, C)
    /// and D it yields A, B, C, D. Nested iterators re-walk each level, which is fine for shallow
    /// trees.
    /// </summary>
    private static IEnumerable<NavigationNodeViewModel> FlattenNavigation(
        IEnumerable<NavigationNodeViewModel> roots)
    {
        foreach (var node in roots)
        {
            yield return node;
            foreach (var child in FlattenNavigation(node.Children))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Errors are turned into event entries instead of being thrown, so the command that calls this
    /// never faults. Busy is always cleared in finally.
    /// </summary>
    private async Task ConnectSelectedAsync()
    {
        if (SelectedDevice is null)
        {
            return;
        }

        Busy = true;
        try
        {
            // Routes through ConnectWithTelemetryAsync so the attempt is recorded whether it
            // succeeds or fails.
            await ConnectWithTelemetryAsync(SelectedDevice);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation caused by the view-model's lifetime ending is silently swallowed by the
            // clause above. Any other cancellation falls through to this handler and is logged.
            AddEvent("ERROR", AppLanguageManager.T(ex.Message));
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Has no catch, so a failing disconnect propagates to the caller after Busy is reset.
    /// </summary>
    private async Task DisconnectSelectedAsync()
    {
        if (SelectedDevice is null)
        {
            return;
        }

        Busy = true;
        try
        {
            await SelectedDevice.DisconnectAsync();
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Connects every disconnected device one after another, logging each failure and moving on.
    /// One bad device does not stop the rest.
    /// </summary>
    private async Task ConnectAllAsync()
    {
        Busy = true;
        try
        {
            // Sits inside the outer try, so a capability failure is logged once instead of per
            // device.
            EnsureCapability(Capability.ConnectDevice);
            // ToArray snapshots the list so that connection state changing during the awaits
            // cannot alter what is being iterated.
            foreach (var device in Devices.Where(device => !device.IsConnected).ToArray())
            {
                // Checked between devices so shutdown stops the loop without trying the remaining
                // connections.
                if (_lifetimeCancellation.IsCancellationRequested)
                {
                    break;
                }
                try
                {
                    await ConnectWithTelemetryAsync(device);
                }
                catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
                {
                    // Leaves silently on shutdown; the finally block still clears Busy.
                    return;
                }
                catch (Exception ex)
                {
                    AddEvent("ERROR", $"{device.Name}: {AppLanguageManager.T(ex.Message)}");
                }
            }
        }
        catch (Exception ex)
        {
            AddEvent("ERROR", AppLanguageManager.T(ex.Message));
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Unlike ConnectAllAsync there is no per-device catch or snapshot, so the first failing
    /// disconnect ends the loop and the exception propagates.
    /// </summary>
    private async Task DisconnectAllAsync()
    {
        Busy = true;
        try
        {
            foreach (var device in Devices.Where(device => device.IsConnected))
            {
                await device.DisconnectAsync();
            }
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Starts or stops polling on every task of every device. CanExecute guards skip tasks already
    /// in the target state or otherwise blocked. A refresh then updates the command states that
    /// depend on polling.
    /// </summary>
    private void ExecuteAllPolling(bool start)
    {
        foreach (var task in Devices.SelectMany(device => device.Tasks))
        {
            var command = start ? task.StartPollingCommand : task.StopPollingCommand;
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
        RefreshCommands();
    }

    /// <summary>
    /// Runs before the try-less body, so a capability failure throws to the caller before any scan
    /// presentation begins.
    /// </summary>
    private async Task ScanSelectedBusAsync()
    {
        EnsureCapability(Capability.BusScanning);
        // An operation pinned to a specific device takes priority over the current selection. The
        // same rule is used by all the raw serial operations below.
        var device = _busScanOperationDevice ?? SelectedDevice;
        if (device is null)
        {
            return;
        }

        var started = DateTimeOffset.UtcNow;
        BeginBusScanPresentation(device);
        // For serial devices in automatic baud mode, the baud scan runs first. It continues to the
        // unit scan only if IsAutomaticBaudScan is false once that scan returns.
        if (device.IsSerial && IsAutomaticBaudScan)
        {
            await ScanBaudRatesAsync();
            // Cancellation is detected through the shared token source rather than an exception,
            // so the status is set here before telemetry reads it.
            if (_scanCancellation?.IsCancellationRequested == true)
            {
                ScanStatus = "扫描已取消";
                TrackScan(device, "serial_parameters", started);
                return;
            }
            if (IsAutomaticBaudScan)
            {
                TrackScan(device, "serial_parameters", started);
                return;
            }
        }

        // Reached directly for fixed-baud or non-serial devices, and after a baud scan that left
        // automatic mode off.
        await ScanUnitsAsync();
        TrackScan(device, "unit", started);
    }

    /// <summary>
    /// Wraps a single connect in a telemetry record sent from finally, so exactly one event is
    /// emitted per attempt. The original exception is rethrown for the caller to report.
    /// </summary>
    private async Task ConnectWithTelemetryAsync(DeviceViewModel device)
    {
        var started = DateTimeOffset.UtcNow;
        var result = "failure";
        var errorCategory = "";
        try
        {
            EnsureCapability(Capability.ConnectDevice);
            // Fails fast when shutdown has already begun, before any transport work starts.
            _lifetimeCancellation.Token.ThrowIfCancellationRequested();
            await device.ConnectAsync(_lifetimeCancellation.Token);
            result = "success";
        }
        catch (Exception ex)
        {
            result = "failure";
            errorCategory = TelemetryErrorCategory(ex);
            throw;
        }
        finally
        {
            _telemetry.Track("connection.completed", new Dictionary<string, object?>
            {
                ["transport"] = TransportName(device),
                ["result"] = result,
                ["durationBucket"] = DurationBucket(DateTimeOffset.UtcNow - started),
                ["errorCategory"] = errorCategory
            });
        }
    }

    /// <summary>
    /// Derives the result from the localized status text. The failure word is checked before the
    /// cancellation word, so a status with neither counts as success. The found count is the number
    /// of rows that responded, reduced to a bucket.
    /// </summary>
    private void TrackScan(DeviceViewModel device, string scanType, DateTimeOffset started)
    {
        _telemetry.Track("scan.completed", new Dictionary<string, object?>
        {
            ["scanType"] = scanType,
            ["transport"] = TransportName(device),
            ["result"] = ScanStatus.Contains("失败", StringComparison.Ordinal)
                ? "failure"
                : ScanStatus.Contains("取消", StringComparison.Ordinal) ? "cancelled" : "success",
            ["durationBucket"] = DurationBucket(DateTimeOffset.UtcNow - started),
            ["foundCountBucket"] = CountBucket(ScanResults.Count(row => row.Responded))
        });
    }

    /// <summary>
    /// Sends one raw frame over a dedicated serial transport and shows the reply. If an expected
    /// payload is given, it also compares the reply and logs the exchange to the history.
    /// </summary>
    private async Task SendManualRtuAsync()
    {
        var device = _busScanOperationDevice ?? SelectedDevice;
        if (device?.IsSerial != true)
        {
            return;
        }
        try
        {
            // Validation runs in a fixed order: presentation, active-polling check, exclusive scan
            // scope (disposed when the method exits), capability, then the explicit user opt-in.
            // Any failure lands in the catch below before the device is touched.
            BeginBusScanPresentation(device);
            EnsureNoActivePolling(device);
            using var scan = device.BeginExclusiveScan();
            EnsureCapability(Capability.RawTransmission);
            if (!ManualRtuWriteEnabled)
            {
                throw new InvalidOperationException("原始串口报文可能触发设备动作，请先勾选“允许发送原始报文”。");
            }

            // All input is parsed before the disconnect, so malformed text fails without dropping
            // the device's live connection.
            byte[] frame = PrepareRawSerialFrame();
            byte[]? expected = string.IsNullOrWhiteSpace(ManualExpectedResponse)
                ? null
                : SerialPayloadCodec.Parse(ManualExpectedResponse, ManualPayloadFormat);
            var (responseTimeout, interByteTimeout) = GetManualSerialTiming();

            // The device's own connection is closed before a separate transport is opened from its
            // definition.
            await device.DisconnectAsync();
            // A fresh token source is created for each operation, which lets a cancel command stop
            // this exchange.
            _scanCancellation = new CancellationTokenSource();
            IsScanning = true;
            ManualRtuResponse = AppLanguageManager.T("等待响应…");

            var definition = device.CreateSerialDefinition();
            await using var transport = new SerialRtuTransport(definition);
            await transport.ConnectAsync(_scanCancellation.Token);
            byte[] response = await transport.ExchangeRawAsync(frame, responseTimeout, interByteTimeout, _scanCancellation.Token);
            ManualRtuResponse = SerialPayloadCodec.Format(response, ManualPayloadFormat);
            // Three outcomes: no expected payload given, a match, or a mismatch. The same text is
            // recorded as the history detail.
            string comparison = expected is null
                ? "未设置期望报文"
                : MatchManualResponse(response, expected) ? "与期望报文一致" : "与期望报文不一致";
            ScanStatus = AppLanguageManager.Format(
                "原始串口请求完成 · TX {0} 字节 · RX {1} 字节 · {2}",
                "Raw serial request completed · TX {0} bytes · RX {1} bytes · {2}",
                frame.Length, response.Length, AppLanguageManager.T(comparison));
            AddSerialHistory("发送一次", device.BaudRate, frame, response,
                expected is null ? null : MatchManualResponse(response, expected), comparison);
            AddEvent("SERIAL RAW", $"{device.Name}: {AppLanguageManager.T(ScanStatus)}");
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, including one not requested by the user, is reported as a
            // cancelled request.
            ScanStatus = "原始串口请求已取消";
        }
        catch (Exception ex)
        {
            ManualRtuResponse = AppLanguageManager.Format("错误：{0}", "Error: {0}", AppLanguageManager.T(ex.Message));
            ScanStatus = "原始串口请求失败：" + ex.Message;
            AddEvent("ERROR", AppLanguageManager.T(ScanStatus));
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Detects the baud rate by sending the prepared frame at each candidate rate. A candidate is
    /// accepted only if every confirmation attempt returns a reply matching the expected payload.
    /// </summary>
    private async Task ScanRawBaudRatesAsync()
    {
        var device = _busScanOperationDevice ?? SelectedDevice;
        if (device?.IsSerial != true)
        {
            return;
        }
        try
        {
            BeginBusScanPresentation(device);
            EnsureNoActivePolling(device);
            using var scan = device.BeginExclusiveScan();
            EnsureCapability(Capability.RawTransmission);
            if (!ManualRtuWriteEnabled)
            {
                throw new InvalidOperationException("识别波特率会重复发送原始报文，请先勾选“允许发送原始报文”。");
            }

            byte[] frame = PrepareRawSerialFrame();
            if (string.IsNullOrWhiteSpace(ManualExpectedResponse))
            {
                throw new ArgumentException("请填写期望接收字节，波特率识别将使用它与实际报文进行比较。");
            }
            byte[] expectedResponse = SerialPayloadCodec.Parse(ManualExpectedResponse, ManualPayloadFormat);
            var (responseTimeout, interByteTimeout) = GetManualSerialTiming();
            // Splits on commas, trims, parses and removes duplicates while keeping first-seen
            // order. "9600, 19200,9600" becomes [9600, 19200]. A non-numeric entry makes int.Parse
            // throw, which ends up as a failure status.
            int[] candidates = BaudCandidates.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(value => int.Parse(value)).Distinct().ToArray();
            if (candidates.Length is 0 or > 32)
            {
                throw new ArgumentException("候选波特率数量必须是 1..32。");
            }
            if (!int.TryParse(ScanConfirmationAttempts, out int confirmationAttempts) || confirmationAttempts is < 1 or > 5)
            {
                throw new ArgumentException("确认次数必须为 1..5。");
            }

            await device.DisconnectAsync();
            _scanCancellation = new CancellationTokenSource();
            IsScanning = true;
            // Clears earlier results so the final match count only reflects this run.
            ResetBusScanResults(device);
            ScanProgress = 0;
            int processedAttempts = 0;
            // Progress denominator assuming every attempt runs. With 3 candidates and 2
            // confirmations the total is 6, so each attempt adds about 16.7%.
            int totalAttempts = candidates.Length * confirmationAttempts;

            foreach (int baudRate in candidates)
            {
                _scanCancellation.Token.ThrowIfCancellationRequested();
                var started = DateTime.UtcNow;
                try
                {
                    var definition = device.CreateSerialDefinition(overrideBaudRate: baudRate);
                    // A new transport per candidate, disposed at the end of each iteration, so
                    // every rate opens the port fresh.
                    await using var transport = new SerialRtuTransport(definition);
                    await transport.ConnectAsync(_scanCancellation.Token);
                    byte[] response = [];
                    // Starts true and is AND-ed with each comparison, so a single mismatch rejects
                    // the rate. The loop then breaks and the remaining confirmations are skipped.
                    bool matched = true;
                    for (int attempt = 1; attempt <= confirmationAttempts; attempt++)
                    {
                        response = await transport.ExchangeRawAsync(
                            frame, responseTimeout, interByteTimeout, _scanCancellation.Token);
                        matched &= MatchManualResponse(response, expectedResponse);
                        processedAttempts++;
                        ScanProgress = processedAttempts * 100d / totalAttempts;
                        ScanProgressText = AppLanguageManager.Format(
                            "{0} bps · 确认 {1}/{2} · {3:F0}%", "{0} bps · Confirmation {1}/{2} · {3:F0}%",
                            baudRate, attempt, confirmationAttempts, ScanProgress);
                        if (!matched)
                        {
                            break;
                        }
                    }
                    // The last received reply is shown, whether it matched or not.
                    string formatted = SerialPayloadCodec.Format(response, ManualPayloadFormat);
                    ManualRtuResponse = formatted;
                    ScanResults.Add(new ScanResultRow(
                        "原始波特率", baudRate.ToString(), matched,
                        matched ? AppLanguageManager.Format("连续 {0} 次报文一致：{1}", "{0} consecutive matching frames: {1}",
                            confirmationAttempts, formatted) : AppLanguageManager.Format("报文不一致：实际 {0}", "Frame mismatch: received {0}", formatted),
                        $"{(DateTime.UtcNow - started).TotalMilliseconds:F0} ms"));
                    AddSerialHistory("识别波特率", baudRate.ToString(), frame, response, matched,
                        matched ? "匹配" : "不匹配");
                }
                catch (OperationCanceledException) when (_scanCancellation.IsCancellationRequested)
                {
                    // User cancellation is rethrown so the outer handler ends the whole run. Other
                    // cancellations, such as a timeout surfacing as one, are treated as a failed
                    // candidate below.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed candidate counts as one processed attempt, whatever the
                    // confirmation count.
                    processedAttempts++;
                    ScanResults.Add(new ScanResultRow("原始波特率", baudRate.ToString(), false, ex.Message,
                        $"{(DateTime.UtcNow - started).TotalMilliseconds:F0} ms"));
                }
                ScanStatus = AppLanguageManager.Format(
                    "正在比较 {0} bps 的实际与期望报文 · 匹配候选 {1}",
                    "Comparing actual and expected frames at {0} bps · matching candidates: {1}",
                    baudRate, ScanResults.Count(row => row.Responded));
                // Clamped at 100% because of the early breaks and the single count on errors.
                ScanProgress = Math.Min(100, processedAttempts * 100d / totalAttempts);
                ExportScanResultsCommand.NotifyCanExecuteChanged();
            }

            // Only when exactly one rate matched is it applied to the device and the scan
            // selection. With zero or several matches the device's baud rate is left unchanged and
            // the outcome is only reported.
            string[] matchedBaudRates = ScanResults.Where(row => row.Responded).Select(row => row.Candidate).Distinct().ToArray();
            if (matchedBaudRates.Length == 1)
            {
                device.BaudRate = matchedBaudRates[0];
                ScanBaudRateSelection = matchedBaudRates[0];
                ScanStatus = AppLanguageManager.Format(
                    "原始协议波特率识别完成 · 已应用 {0} bps", "Raw protocol baud-rate detection completed · Applied {0} bps", matchedBaudRates[0]);
            }
            else if (matchedBaudRates.Length == 0)
            {
                ScanStatus = "原始协议波特率识别完成 · 没有波特率返回匹配的报文";
            }
            else
            {
                ScanStatus = AppLanguageManager.Format(
                    "原始协议波特率识别完成 · 多个候选：{0}", "Raw protocol baud-rate detection completed · Multiple candidates: {0}", string.Join(", ", matchedBaudRates));
            }
        }
        catch (OperationCanceledException)
        {
            ScanStatus = "原始协议波特率识别已取消";
        }
        catch (Exception ex)
        {
            ScanStatus = "原始协议波特率识别失败：" + ex.Message;
            AddEvent("ERROR", AppLanguageManager.T(ScanStatus));
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Parses the request in the chosen format. With auto CRC on, a CRC-16 is appended unless the
    /// frame already ends in a valid one, so re-sending a frame that already carries its CRC does
    /// not add a second one.
    /// </summary>
    private byte[] PrepareRawSerialFrame()
    {
        byte[] frame = SerialPayloadCodec.Parse(ManualRtuRequest, ManualPayloadFormat);
        if (ManualRtuAutoCrc && !Crc16.IsValid(frame))
        {
            byte[] withCrc = new byte[frame.Length + 2];
            frame.CopyTo(withCrc, 0);
            ushort crc = Crc16.Compute(frame);
            // Low byte first, then high byte. If Compute returns 0x1234, the frame gains 0x34 then
            // 0x12.
            withCrc[^2] = (byte)crc;
            withCrc[^1] = (byte)(crc >> 8);
            return withCrc;
        }
        return frame;
    }

    /// <summary>
    /// Removes whitespace, '-' and ':' before decoding, so "01-03 00:00" becomes "01030000" and
    /// decodes to four bytes. Empty input or an odd digit count is rejected up front.
    /// FormatException from non-hex characters is rethrown as ArgumentException, so callers handle
    /// one exception type.
    /// </summary>
    private static byte[] ParseHexFrame(string text)
    {
        var tokens = new string(text.Where(character => !char.IsWhiteSpace(character) && character is not '-' and not ':').ToArray());
        if (tokens.Length == 0 || tokens.Length % 2 != 0)
        {
            throw new ArgumentException("十六进制报文必须包含完整的字节，例如 01 03 00 00 00 01。");
        }
        try
        {
            return Convert.FromHexString(tokens);
        }
        catch (FormatException)
        {
            throw new ArgumentException("请求报文包含无效的十六进制字符。");
        }
    }

    /// <summary>
    /// Validates the two timing fields as whole milliseconds: response 50..60000 and inter-byte
    /// 5..5000. Out-of-range or non-numeric text throws ArgumentException before any port is
    /// opened.
    /// </summary>
    private (TimeSpan ResponseTimeout, TimeSpan InterByteTimeout) GetManualSerialTiming()
    {
        if (!int.TryParse(ManualResponseTimeout, out int responseMs) || responseMs is < 50 or > 60000)
        {
            throw new ArgumentException("响应超时必须为 50..60000 ms。");
        }
        if (!int.TryParse(ManualInterByteTimeout, out int interByteMs) || interByteMs is < 5 or > 5000)
        {
            throw new ArgumentException("字节间超时必须为 5..5000 ms。");
        }
        return (TimeSpan.FromMilliseconds(responseMs), TimeSpan.FromMilliseconds(interByteMs));
    }

    /// <summary>
    /// The mask is read only in masked mode and is always parsed as hex, whatever payload format is
    /// chosen. Other modes pass an empty mask.
    /// </summary>
    private bool MatchManualResponse(byte[] actual, byte[] expected)
    {
        byte[] mask = ManualMatchMode == SerialMatchMode.Masked
            ? SerialPayloadCodec.Parse(ManualResponseMask, SerialPayloadFormat.Hex)
            : [];
        return SerialResponseMatcher.IsMatch(actual, expected, ManualMatchMode, mask);
    }

    /// <summary>
    /// Inserts newest-first and trims the oldest rows from the end so the history never exceeds
    /// 2000 entries. The export and clear commands are notified because their availability depends
    /// on whether the history is empty.
    /// </summary>
    private void AddSerialHistory(
        string operation, string parameters, byte[] transmit, byte[] receive, bool? matched, string detail)
    {
        SerialTrafficHistory.Insert(0, new SerialTrafficHistoryRow(
            DateTimeOffset.Now, operation, parameters,
            SerialPayloadCodec.Format(transmit, SerialPayloadFormat.Hex), SerialPayloadCodec.Format(receive, SerialPayloadFormat.Hex), matched, detail));
        while (SerialTrafficHistory.Count > 2000)
        {
            SerialTrafficHistory.RemoveAt(SerialTrafficHistory.Count - 1);
        }
        ExportSerialHistoryCommand.NotifyCanExecuteChanged();
        ClearSerialHistoryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Sends the same frame count times over one open transport, logging each reply and comparing
    /// it when an expected payload is given.
    /// </summary>
    private async Task RunManualSerialCycleAsync()
    {
        var device = _busScanOperationDevice ?? SelectedDevice;
        if (device?.IsSerial != true)
        {
            return;
        }
        try
        {
            BeginBusScanPresentation(device);
            EnsureNoActivePolling(device);
            using var scan = device.BeginExclusiveScan();
            EnsureCapability(Capability.RawTransmission);
            if (!ManualRtuWriteEnabled)
            {
                throw new InvalidOperationException("请先勾选“允许发送原始报文”。");
            }
            // Repeat count must be 1..10000 and the interval 20..3600000 ms. Both are checked
            // before the device is disconnected.
            if (!int.TryParse(ManualRepeatCount, out int count) || count is < 1 or > 10000)
            {
                throw new ArgumentException("循环次数必须为 1..10000。");
            }
            if (!int.TryParse(ManualRepeatInterval, out int interval) || interval is < 20 or > 3600000)
            {
                throw new ArgumentException("循环间隔必须为 20..3600000 ms。");
            }
            byte[] frame = PrepareRawSerialFrame();
            byte[]? expected = string.IsNullOrWhiteSpace(ManualExpectedResponse)
                ? null
                : SerialPayloadCodec.Parse(ManualExpectedResponse, ManualPayloadFormat);
            var (responseTimeout, interByteTimeout) = GetManualSerialTiming();

            await device.DisconnectAsync();
            _scanCancellation = new CancellationTokenSource();
            IsScanning = true;
            ScanProgress = 0;
            var definition = device.CreateSerialDefinition();
            await using var transport = new SerialRtuTransport(definition);
            await transport.ConnectAsync(_scanCancellation.Token);
            for (int index = 1; index <= count; index++)
            {
                byte[] response = await transport.ExchangeRawAsync(frame, responseTimeout, interByteTimeout, _scanCancellation.Token);
                bool? matched = expected is null ? null : MatchManualResponse(response, expected);
                ManualRtuResponse = SerialPayloadCodec.Format(response, ManualPayloadFormat);
                AddSerialHistory(
                    "循环发送", $"{device.BaudRate} · {index}/{count}", frame, response, matched,
                    matched is null ? "未比较" : matched.Value ? "匹配" : "不匹配");
                ScanProgress = index * 100d / count;
                ScanProgressText = AppLanguageManager.Format(
                    "循环发送 {0}/{1} · {2:F0}%", "Repeated transmission {0}/{1} · {2:F0}%", index, count, ScanProgress);
                // The delay runs only between sends, so count 3 gives two intervals. Cancelling
                // during the delay stops the loop through the catch below.
                if (index < count)
                {
                    await Task.Delay(interval, _scanCancellation.Token);
                }
            }
            ScanStatus = AppLanguageManager.Format("循环发送完成 · 共 {0} 次", "Repeated transmission completed · {0} transmissions", count);
        }
        catch (OperationCanceledException)
        {
            ScanStatus = "循环发送已停止";
        }
        catch (Exception ex)
        {
            ScanStatus = "循环发送失败：" + ex.Message;
            AddEvent("ERROR", AppLanguageManager.T(ScanStatus));
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Opens the port at the device's fixed baud rate and waits for traffic without sending
    /// anything. It records whatever arrives within the configured timeouts.
    /// </summary>
    private async Task ListenSerialAsync()
    {
        var device = _busScanOperationDevice ?? SelectedDevice;
        if (device?.IsSerial != true)
        {
            return;
        }
        try
        {
            BeginBusScanPresentation(device);
            EnsureNoActivePolling(device);
            using var scan = device.BeginExclusiveScan();
            EnsureCapability(Capability.BusScanning);
            // Automatic baud mode is rejected because listening needs one known rate.
            if (IsAutomaticBaudScan)
            {
                throw new InvalidOperationException("被动监听前必须选择固定波特率。");
            }
            var (responseTimeout, interByteTimeout) = GetManualSerialTiming();
            await device.DisconnectAsync();
            _scanCancellation = new CancellationTokenSource();
            IsScanning = true;
            ManualRtuResponse = AppLanguageManager.T("监听中…");
            var definition = device.CreateSerialDefinition();
            await using var transport = new SerialRtuTransport(definition);
            await transport.ConnectAsync(_scanCancellation.Token);
            byte[] response = await transport.ReceiveRawAsync(responseTimeout, interByteTimeout, _scanCancellation.Token);
            ManualRtuResponse = SerialPayloadCodec.Format(response, ManualPayloadFormat);
            // The transmit side is recorded as empty and no comparison is made, since nothing was
            // sent.
            AddSerialHistory("被动监听", device.BaudRate, [], response, null,
                AppLanguageManager.Format("收到 {0} 字节", "Received {0} bytes", response.Length));
            ScanStatus = AppLanguageManager.Format("被动监听完成 · 收到 {0} 字节", "Passive listening completed · Received {0} bytes", response.Length);
        }
        catch (OperationCanceledException)
        {
            ScanStatus = "被动监听已停止";
        }
        catch (Exception ex)
        {
            ScanStatus = "被动监听失败：" + ex.Message;
            AddEvent("ERROR", AppLanguageManager.T(ScanStatus));
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Writes the scan result rows to a user-chosen CSV file. Cancelling the dialog writes nothing
    /// and sends no telemetry.
    /// </summary>
    private void ExportScanResults()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = AppLanguageManager.T("导出扫描结果"),
            Filter = AppLanguageManager.T("CSV 文件 (*.csv)|*.csv"),
            FileName = $"scan-results-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var lines = new List<string> { "Kind,Candidate,Responded,Detail,ResponseTime" };
        // Text fields go through Csv for escaping. Responded is written as the bool's own text,
        // True or False.
        lines.AddRange(ScanResults.Select(row => string.Join(",", Csv(row.Kind), Csv(row.Candidate),
            row.Responded, Csv(row.Detail), Csv(row.ResponseTime))));
        // UTF8Encoding(true) writes a byte-order mark so spreadsheet tools detect UTF-8 and show
        // the non-ASCII status text correctly.
        File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
        AddEvent("EXPORT", AppLanguageManager.Format(
            "扫描结果已导出：{0}", "Scan results exported: {0}", dialog.FileName));
        _telemetry.Track("export.completed", new Dictionary<string, object?>
        {
            ["exportType"] = "scan_results",
            ["result"] = "success"
        });
    }
}
