/*
 * Holds one Modbus device's connection settings as bindable text, builds a serial, TCP or UDP
 * session from them on connect, and sends reads and writes through that session while keeping
 * success and failure counts. A semaphore runs connects one at a time. Connects, disconnects and
 * reconnect resets all pass through one counter, so IsConnectionBusy is true while any of them is
 * running. Poll reads may drop the session and reconnect up to a set number of attempts; writes
 * are never retried. A disposable lease allows one scan or serial diagnostic per device at a time,
 * and disposal disposes the polling tasks, then disconnects and refuses later connects.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Collections;
using System.Threading;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;
using Renvatec.Protocol;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public sealed class DeviceViewModel : BindableBase, IAsyncDisposable
{
    /// <summary>
    /// Set to 1 once disposal begins; connect paths check it with ObjectDisposedException.ThrowIf
    /// so no new session is created or stored after that.
    /// </summary>
    private int _disposeStarted;
    /// <summary>
    /// Cached disposal task, so repeated DisposeAsync calls await the same work instead of starting
    /// it again.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Receives an event kind and a text line; this class sends "CONNECT" and "DISCONNECT" through
    /// it.
    /// </summary>
    private readonly Action<string, string> _eventSink;
    /// <summary>
    /// Every traffic frame the live session reports is passed here together with this device.
    /// </summary>
    private readonly Action<DeviceViewModel, TrafficFrame> _trafficSink;
    /// <summary>
    /// When supplied, it replaces all of the built-in session construction, whatever Mode is set
    /// to.
    /// </summary>
    private readonly Func<DeviceViewModel, IModbusSession>? _sessionFactory;
    /// <summary>
    /// Most settings are kept as raw strings so bound text boxes can hold any input; they are
    /// parsed and range-checked only when a session or serial definition is built.
    /// </summary>
    private string _name;
    private ConnectionMode _mode;
    private string _host = "127.0.0.1";
    private string _tcpPort = "502";
    private string _tcpConnectTimeoutMilliseconds = "2000";
    private string _tcpResponseTimeoutMilliseconds = "1000";
    private string _tcpRequestIntervalMilliseconds = "0";
    private bool _tcpNoDelay = true;
    private bool _tcpKeepAlive = true;
    private string _serialPortName = "";
    private string _baudRate = "9600";
    private string _parity = "None";
    private string _dataBits = "8";
    private string _stopBits = "One";
    private string _responseTimeoutMilliseconds = "1000";
    private string _writeTimeoutMilliseconds = "1000";
    private string _requestIntervalMilliseconds = "20";
    private SerialHandshake _handshake;
    private bool _dtrEnable;
    private bool _rtsEnable;
    private string _readBufferSize = "4096";
    private string _writeBufferSize = "2048";
    private string _status = AppLanguageManager.T("未连接");
    private bool _autoReconnect = true;
    private string _reconnectDelayMilliseconds = "1000";
    private string _maximumReconnectAttempts = "3";
    private string _healthStatus = AppLanguageManager.Format("空闲", "Idle");
    private long _successfulRequests;
    private long _failedRequests;
    private int _consecutiveFailures;
    /// <summary>
    /// The live session, or null when disconnected; IsConnected and GetSessionAsync both read this
    /// field.
    /// </summary>
    private IModbusSession? _session;
    /// <summary>
    /// Holds 0 or 1, changed only with Interlocked so two scans cannot both claim the device.
    /// </summary>
    private int _exclusiveScanActive;
    /// <summary>
    /// Counts connection operations in flight, including nested ones such as the disconnect that
    /// runs inside disposal.
    /// </summary>
    private int _connectionOperationCount;
    /// <summary>
    /// One permit, so only one ConnectCoreAsync runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);

    public ObservableCollection<SerialPortOption> SuggestedPortNames { get; } = [];
    public ObservableCollection<PollingTaskViewModel> Tasks { get; } = [];

    public DeviceViewModel(
        string name,
        Action<string, string> eventSink,
        Action<DeviceViewModel, TrafficFrame> trafficSink,
        Func<DeviceViewModel, IModbusSession>? sessionFactory = null)
    {
        _name = name;
        _eventSink = eventSink;
        _trafficSink = trafficSink;
        _sessionFactory = sessionFactory;
        // Fills the suggestions list at once, and while SerialPortName is still blank this also
        // picks the first port found.
        RefreshAvailableSerialPorts();
    }

    public void RefreshAvailableSerialPorts(IEnumerable<SerialPortOption>? ports = null)
    {
        var configuredPort = SerialPortName;
        // Duplicate port names that differ only in case collapse to the first entry. For example,
        // "COM3" and "com3" leave only the one listed first.
        var refreshed = (ports ?? SerialPortCatalog.GetAvailablePorts())
            .GroupBy(option => option.PortName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        SuggestedPortNames.Clear();
        foreach (var option in refreshed)
        {
            SuggestedPortNames.Add(option);
        }

        // A configured "com3" that matches a listed "COM3" is rewritten to "COM3", so the stored
        // name takes the catalog's casing.
        var selected = refreshed.FirstOrDefault(option =>
            string.Equals(option.PortName, configuredPort, StringComparison.OrdinalIgnoreCase));
        if (selected is not null)
        {
            SerialPortName = selected.PortName;
        }
        else if (string.IsNullOrWhiteSpace(configuredPort) && SuggestedPortNames.Count > 0)
        {
            // Only a blank setting is auto-filled; a configured port that is no longer present is
            // kept as it is.
            SerialPortName = SuggestedPortNames[0].PortName;
        }
        else
        {
            SerialPortName = configuredPort;
        }
    }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public ConnectionMode Mode
    {
        get => _mode;
        set
        {
            // Set returns false when the value is unchanged, so the derived mode flags are
            // notified only on a real change.
            if (!Set(ref _mode, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsTcp));
            OnPropertyChanged(nameof(IsSerial));
            OnPropertyChanged(nameof(IsNetwork));
        }
    }

    /// <summary>
    /// The UDP modes are not counted here, but IsNetwork still treats them as network modes because
    /// it is simply the opposite of IsSerial.
    /// </summary>
    public bool IsTcp => Mode is ConnectionMode.ModbusTcp or ConnectionMode.ModbusRtuOverTcp
        or ConnectionMode.ModbusAsciiOverTcp;

    public bool IsSerial => Mode is ConnectionMode.ModbusRtu or ConnectionMode.ModbusAscii;

    public bool IsNetwork => !IsSerial;

    /// <summary>
    /// Builds a normalized key per endpoint. For example, ModbusRtu with " com4 " gives
    /// "ModbusRtu|COM4", and ModbusTcp with " Host-A " on "502" gives "ModbusTcp|host-a|502".
    /// </summary>
    public string ScanPreferenceKey => IsSerial
        ? $"{Mode}|{SerialPortName.Trim().ToUpperInvariant()}"
        : $"{Mode}|{Host.Trim().ToLowerInvariant()}|{TcpPort.Trim()}";
    public string Host
    {
        get => _host;
        set => Set(ref _host, value);
    }

    public string TcpPort
    {
        get => _tcpPort;
        set => Set(ref _tcpPort, value);
    }

    public string TcpConnectTimeoutMilliseconds
    {
        get => _tcpConnectTimeoutMilliseconds;
        set => Set(ref _tcpConnectTimeoutMilliseconds, value);
    }

    public string TcpResponseTimeoutMilliseconds
    {
        get => _tcpResponseTimeoutMilliseconds;
        set => Set(ref _tcpResponseTimeoutMilliseconds, value);
    }

    public string TcpRequestIntervalMilliseconds
    {
        get => _tcpRequestIntervalMilliseconds;
        set => Set(ref _tcpRequestIntervalMilliseconds, value);
    }

    public bool TcpNoDelay
    {
        get => _tcpNoDelay;
        set => Set(ref _tcpNoDelay, value);
    }

    public bool TcpKeepAlive
    {
        get => _tcpKeepAlive;
        set => Set(ref _tcpKeepAlive, value);
    }
    public string SerialPortName
    {
        get => _serialPortName;
        set => Set(ref _serialPortName, value);
    }

    public string BaudRate
    {
        get => _baudRate;
        set => Set(ref _baudRate, value);
    }

    public string Parity
    {
        get => _parity;
        set => Set(ref _parity, value);
    }

    public string DataBits
    {
        get => _dataBits;
        set => Set(ref _dataBits, value);
    }

    public string StopBits
    {
        get => _stopBits;
        set => Set(ref _stopBits, value);
    }

    public string ResponseTimeoutMilliseconds
    {
        get => _responseTimeoutMilliseconds;
        set => Set(ref _responseTimeoutMilliseconds, value);
    }

    public string WriteTimeoutMilliseconds
    {
        get => _writeTimeoutMilliseconds;
        set => Set(ref _writeTimeoutMilliseconds, value);
    }

    public string RequestIntervalMilliseconds
    {
        get => _requestIntervalMilliseconds;
        set => Set(ref _requestIntervalMilliseconds, value);
    }

    public SerialHandshake Handshake
    {
        get => _handshake;
        set => Set(ref _handshake, value);
    }

    public bool DtrEnable
    {
        get => _dtrEnable;
        set => Set(ref _dtrEnable, value);
    }

    public bool RtsEnable
    {
        get => _rtsEnable;
        set => Set(ref _rtsEnable, value);
    }

    public string ReadBufferSize
    {
        get => _readBufferSize;
        set => Set(ref _readBufferSize, value);
    }

    public string WriteBufferSize
    {
        get => _writeBufferSize;
        set => Set(ref _writeBufferSize, value);
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool AutoReconnect
    {
        get => _autoReconnect;
        set => Set(ref _autoReconnect, value);
    }

    public string ReconnectDelayMilliseconds
    {
        get => _reconnectDelayMilliseconds;
        set => Set(ref _reconnectDelayMilliseconds, value);
    }

    public string MaximumReconnectAttempts
    {
        get => _maximumReconnectAttempts;
        set => Set(ref _maximumReconnectAttempts, value);
    }

    public string HealthStatus
    {
        get => _healthStatus;
        private set => Set(ref _healthStatus, value);
    }

    /// <summary>
    /// Returns one brush while there are no consecutive failures and the other otherwise; the
    /// ConsecutiveFailures setter raises its change notification.
    /// </summary>
    public string HealthStatusBrush => ConsecutiveFailures == 0 ? "#147D64" : "#B7791F";

    public long SuccessfulRequests
    {
        get => _successfulRequests;
        private set => Set(ref _successfulRequests, value);
    }

    public long FailedRequests
    {
        get => _failedRequests;
        private set => Set(ref _failedRequests, value);
    }

    public int ConsecutiveFailures
    {
        get => _consecutiveFailures;
        private set
        {
            if (Set(ref _consecutiveFailures, value))
            {
                OnPropertyChanged(nameof(HealthStatusBrush));
            }
        }
    }

    /// <summary>
    /// True only while a session is stored and that session itself reports being connected.
    /// </summary>
    public bool IsConnected => _session?.IsConnected == true;

    public bool IsExclusiveScanActive => Volatile.Read(ref _exclusiveScanActive) != 0;

    public bool IsConnectionBusy => Volatile.Read(ref _connectionOperationCount) != 0;

    /// <summary>
    /// Wraps any connection work so that IsConnectionBusy is notified only when the count moves
    /// from 0 to 1 and back to 0, not for each nested operation.
    /// </summary>
    private async Task RunConnectionOperationAsync(Func<Task> operation)
    {
        var becameBusy = Interlocked.Increment(ref _connectionOperationCount) == 1;
        try
        {
            if (becameBusy)
            {
                OnPropertyChanged(nameof(IsConnectionBusy));
            }

            await operation();
        }
        finally
        {
            // The decrement runs in finally, so a failed or cancelled operation still clears the
            // busy state.
            if (Interlocked.Decrement(ref _connectionOperationCount) == 0)
            {
                OnPropertyChanged(nameof(IsConnectionBusy));
            }
        }
    }

    public IDisposable BeginExclusiveScan()
    {
        // Moves the flag from 0 to 1 atomically; a second caller sees 1 and throws instead of
        // waiting.
        if (Interlocked.CompareExchange(ref _exclusiveScanActive, 1, 0) != 0)
        {
            throw new InvalidOperationException("此设备已有扫描或串口诊断操作正在运行。");
        }

        OnPropertyChanged(nameof(IsExclusiveScanActive));
        return new ExclusiveScanLease(this);
    }

    /// <summary>
    /// Exchange makes this idempotent: if the flag is already 0 it returns without raising a
    /// notification.
    /// </summary>
    private void EndExclusiveScan()
    {
        if (Interlocked.Exchange(ref _exclusiveScanActive, 0) == 0)
        {
            return;
        }

        OnPropertyChanged(nameof(IsExclusiveScanActive));
    }

    /// <summary>
    /// Connects run one at a time, so callers that arrive together share the first session
    /// instead of each opening its own.
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken) =>
        RunConnectionOperationAsync(async () =>
        {
            // If cancellation happens while waiting, WaitAsync throws before the gate is taken, so
            // the finally that releases it is never reached.
            await _connectGate.WaitAsync(cancellationToken);
            try { await ConnectCoreAsync(cancellationToken); }
            finally { _connectGate.Release(); }
        });

    private async Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        // Checked again after the session connects, because disposal can start while the connect
        // is being awaited.
        ObjectDisposedException.ThrowIf(_disposeStarted != 0, this);
        // A caller that waited at the gate behind a successful connect returns here and shares the
        // session that connect created.
        if (IsConnected)
        {
            return;
        }
        cancellationToken.ThrowIfCancellationRequested();

        IModbusSession session;
        if (_sessionFactory is not null)
        {
            session = _sessionFactory(this);
        }
        else if (IsSerial)
        {
            var definition = CreateSerialDefinition();
            // Every serial mode except ModbusAscii, which means ModbusRtu, gets the RTU session.
            session = Mode != ConnectionMode.ModbusAscii
                ? new ModbusRtuSession(new SerialRtuTransport(definition), definition.EffectiveResponseTimeout)
                : new ModbusEncodedSession(new SerialAsciiTransport(definition),
                    definition.EffectiveResponseTimeout, ModbusWireFormat.Ascii, "ASCII");
        }
        else
        {
            // The port is not range-checked here; only the three timing values below have bounds.
            if (!int.TryParse(TcpPort, out var tcpPort))
            {
                throw new ArgumentException("TCP port must be numeric.");
            }

            if (!int.TryParse(TcpConnectTimeoutMilliseconds,
                    out var connectTimeoutMilliseconds) ||
                connectTimeoutMilliseconds is < 100 or > 60_000)
            {
                throw new ArgumentException("TCP connect timeout must be 100..60000 ms.");
            }

            if (!int.TryParse(TcpResponseTimeoutMilliseconds,
                    out var responseTimeoutMilliseconds) ||
                responseTimeoutMilliseconds is < 50 or > 60_000)
            {
                throw new ArgumentException("TCP response timeout must be 50..60000 ms.");
            }

            if (!int.TryParse(TcpRequestIntervalMilliseconds,
                    out var tcpIntervalMilliseconds) ||
                tcpIntervalMilliseconds is < 0 or > 60_000)
            {
                throw new ArgumentException("TCP request interval must be 0..60000 ms.");
            }

            // A fresh Guid is created on each connect, so every session gets a new definition
            // identity.
            var definition = new TcpConnectionDefinition(
                Guid.NewGuid(),
                Name,
                Host.Trim(),
                tcpPort,
                TimeSpan.FromMilliseconds(connectTimeoutMilliseconds),
                TimeSpan.FromMilliseconds(responseTimeoutMilliseconds),
                TimeSpan.FromMilliseconds(tcpIntervalMilliseconds),
                TcpNoDelay,
                TcpKeepAlive);
            // ModbusTcp, and any other mode not listed in this switch, falls through to the plain
            // TCP session.
            session = Mode switch
            {
                ConnectionMode.ModbusTcpOverUdp => new ModbusTcpSession(
                    new UdpTransport(definition),
                    definition.EffectiveResponseTimeout,
                    transportName: "UDP"),
                ConnectionMode.ModbusRtuOverTcp => new ModbusEncodedSession(
                    new RawTcpTransport(definition),
                    definition.EffectiveResponseTimeout, ModbusWireFormat.Rtu,
                    "RTU/TCP"),
                ConnectionMode.ModbusAsciiOverTcp => new ModbusEncodedSession(
                    new RawTcpTransport(definition, true),
                    definition.EffectiveResponseTimeout, ModbusWireFormat.Ascii,
                    "ASCII/TCP"),
                ConnectionMode.ModbusAsciiOverUdp => new ModbusEncodedSession(
                    new UdpTransport(definition),
                    definition.EffectiveResponseTimeout, ModbusWireFormat.Ascii,
                    "ASCII/UDP"),
                _ => new ModbusTcpSession(new TcpTransport(definition),
                    definition.EffectiveResponseTimeout)
            };
        }

        try
        {
            await session.ConnectAsync(cancellationToken);
            // Cancellation or disposal that arrives after the transport has connected still sends
            // the session to the catch below, so it is disposed rather than stored.
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposeStarted != 0, this);
            _session = session;
            // The traffic handler is attached only after the session is stored, so a session that
            // is thrown away never forwards frames.
            session.TrafficObserved += frame => _trafficSink(this, frame);
            Status = IsNetwork
                ? "已连接 " + Host + ":" + TcpPort
                : "已连接 " + SerialPortName + " @ " + BaudRate;
            OnPropertyChanged(nameof(IsConnected));
            // For a serial port the frame format uses the first letter of Parity. For example,
            // DataBits "8", Parity "None" and StopBits "One" give "8NOne".
            _eventSink("CONNECT", Name + ": " + (IsNetwork
                ? $"{Mode}, {Host}:{TcpPort}"
                : $"{Mode}, {SerialPortName}, {BaudRate}, {DataBits}{Parity[0]}{StopBits}"));
        }
        catch (Exception ex)
        {
            // Any failure disposes the half-built session and records the reason in Status before
            // rethrowing the original exception.
            await session.DisposeAsync();
            Status = "连接失败：" + DescribeConnectionFailure(ex);
            throw;
        }
    }

    /// <summary>
    /// The arms are tried in order and the first match wins; only serial modes get the
    /// port-specific localized texts, and everything else shows the exception message.
    /// </summary>
    private string DescribeConnectionFailure(Exception error) => error switch
    {
        UnauthorizedAccessException when IsSerial =>
            AppLanguageManager.Format("串口 {0} 被其他程序或设备连接占用", "Serial port {0} is in use by another application or connection", SerialPortName),
        IOException when IsSerial =>
            AppLanguageManager.Format("串口 {0} 不可用、已断开或驱动异常", "Serial port {0} is unavailable, disconnected, or has a driver error", SerialPortName),
        ArgumentException when IsSerial => error.Message,
        InvalidOperationException when IsSerial =>
            AppLanguageManager.Format("串口 {0} 已经打开或状态无效", "Serial port {0} is already open or is in an invalid state", SerialPortName),
        _ => error.Message
    };

    /// <summary>
    /// Connects on demand, so the first read or write on a disconnected device opens the session.
    /// </summary>
    public async Task<IModbusSession> GetSessionAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposeStarted != 0, this);
        if (!IsConnected)
        {
            await ConnectAsync(cancellationToken);
        }

        // Throws here if no session is stored even after the connect step has run.
        return _session ?? throw new InvalidOperationException("设备尚未建立可用连接。");
    }

    /// <summary>
    /// Both reconnect settings are checked first, on every call, even when this request could never
    /// retry.
    /// </summary>
    public async Task<RequestResult> ExecuteReadAsync(
        ModbusRequest request, RequestPriority priority, CancellationToken cancellationToken)
    {
        if (!int.TryParse(ReconnectDelayMilliseconds, out var delay) || delay is < 100 or > 60_000)
        {
            throw new ArgumentException(AppLanguageManager.Format("重连延迟必须为 100..60000 ms。", "Reconnect delay must be 100..60000 ms."));
        }

        if (!int.TryParse(MaximumReconnectAttempts, out var maximumAttempts) ||
            maximumAttempts is < 0 or > 20)
        {
            throw new ArgumentException(AppLanguageManager.Format("重连次数必须为 0..20。", "Reconnect attempts must be 0..20."));
        }

        // Only poll requests retry, and only when AutoReconnect is on; other priorities return
        // their first result.
        var retryAllowed = priority == RequestPriority.Poll && AutoReconnect;
        // With maximumAttempts 3, a poll that keeps failing runs at attempt 0, 1, 2 and 3: that is
        // four requests, with a reset and a delay between each pair, and the fourth result is
        // returned. A connect failure at attempt 0 is not caught and goes straight to the caller.
        var attempt = 0;
        while (true)
        {
            IModbusSession session;
            try
            {
                session = await GetSessionAsync(cancellationToken);
            }
            catch (Exception ex) when (attempt > 0 && attempt < maximumAttempts
                && ex is not (OperationCanceledException or ObjectDisposedException))
            {
                // A reconnect whose connect fails uses up its attempt and waits like a failed poll;
                // the last attempt's connect error goes to the caller.
                HealthStatus = AppLanguageManager.Format("正在重连 {0}/{1}", "Reconnecting {0}/{1}", attempt + 1, maximumAttempts);
                await Task.Delay(delay, cancellationToken);
                attempt++;
                continue;
            }
            var result = await session.ExecuteAsync(request, priority, cancellationToken);
            // Skipped polls return before RecordHealth, so they count as neither success nor
            // failure.
            if (result.Error is PollRequestSkippedException)
            {
                return result;
            }

            RecordHealth(result);
            // Setting maximumAttempts to 0 returns the first failed result with no reconnect.
            if (result.Error is null || !retryAllowed || attempt >= maximumAttempts)
            {
                return result;
            }

            HealthStatus = AppLanguageManager.Format("正在重连 {0}/{1}", "Reconnecting {0}/{1}", attempt + 1, maximumAttempts);
            // Drops the current session so that the next pass through GetSessionAsync builds and
            // connects a new one.
            await ResetSessionForReconnectAsync();
            await Task.Delay(delay, cancellationToken);
            attempt++;
        }
    }

    /// <summary>
    /// Writes run once with ManualWrite priority, with no reconnect loop, but still update the
    /// health counters.
    /// </summary>
    public async Task<RequestResult> ExecuteWriteAsync(
        ModbusRequest request, CancellationToken cancellationToken)
    {
        var session = await GetSessionAsync(cancellationToken);
        var result = await session.ExecuteAsync(request, RequestPriority.ManualWrite, cancellationToken);
        RecordHealth(result);
        return result;
    }

    /// <summary>
    /// Success clears the consecutive-failure run, which flips HealthStatusBrush; failure
    /// increments both the total and the consecutive count.
    /// </summary>
    private void RecordHealth(RequestResult result)
    {
        if (result.IsSuccess)
        {
            SuccessfulRequests++;
            ConsecutiveFailures = 0;
            // The time shown is the local clock at the moment the result is recorded, not when the
            // request was sent.
            HealthStatus = AppLanguageManager.Format("健康 · 成功 {0} · 失败 {1} · {2:F0} ms · {3:HH:mm:ss}", "Healthy · OK {0} · Fail {1} · {2:F0} ms · {3:HH:mm:ss}",
                SuccessfulRequests, FailedRequests,
                result.Elapsed.TotalMilliseconds, DateTime.Now);
            return;
        }

        FailedRequests++;
        ConsecutiveFailures++;
        HealthStatus = AppLanguageManager.Format("异常 · 连续失败 {0} · 成功 {1} · 失败 {2}", "Degraded · consecutive {0} · OK {1} · Fail {2}", ConsecutiveFailures, SuccessfulRequests, FailedRequests);
    }

    /// <summary>
    /// Goes through the busy counter so the UI shows connection work while the old session is being
    /// disposed.
    /// </summary>
    private Task ResetSessionForReconnectAsync() =>
        RunConnectionOperationAsync(ResetSessionForReconnectCoreAsync);

    private async Task ResetSessionForReconnectCoreAsync()
    {
        // The field is cleared before disposal awaits, so IsConnected reads false right away and
        // no caller picks up the session being disposed.
        var session = _session;
        _session = null;
        if (session is not null)
        {
            await session.DisposeAsync();
        }

        Status = AppLanguageManager.Format("正在重连", "Reconnecting");
        OnPropertyChanged(nameof(IsConnected));
    }

    public Task DisconnectAsync() => RunConnectionOperationAsync(DisconnectCoreAsync);

    private async Task DisconnectCoreAsync()
    {
        try
        {
            // All polling tasks are stopped first so none of them sends a request on the session
            // that is about to be disposed.
            await Task.WhenAll(Tasks.Select(task => task.StopPollingAsync()));
        }
        finally
        {
            // This runs in finally, so the session is released and the status reset even if
            // stopping a task throws.
            var session = _session;
            _session = null;
            if (session is not null)
            {
                await session.DisposeAsync();
            }

            foreach (var task in Tasks)
            {
                task.MarkDisconnected();
            }

            Status = AppLanguageManager.T("未连接");
            OnPropertyChanged(nameof(IsConnected));
            _eventSink("DISCONNECT", Name);
        }
    }

    /// <summary>
    /// The override arguments let a caller try other framing without changing the stored settings.
    /// ValidateSerialSettings checks only the stored properties; the overrides are parsed as given,
    /// so an unparsable override throws from Enum.Parse or int.Parse.
    /// </summary>
    public SerialConnectionDefinition CreateSerialDefinition(
        int? overrideBaudRate = null, string? overrideParity = null,
        string? overrideDataBits = null, string? overrideStopBits = null)
    {
        // Writing the trimmed name back to the property raises a change notification when
        // surrounding whitespace is removed.
        SerialPortName = SerialPortName.Trim();
        ValidateSerialSettings();
        // Enum parsing ignores case, while ParityOptions and StopBitOptions in
        // ValidateSerialSettings are checked with the default case-sensitive string comparison.
        var parity = Enum.Parse<SerialParity>(overrideParity ?? Parity, true);
        var stopBits = Enum.Parse<SerialStopBits>(overrideStopBits ?? StopBits, true);
        return new SerialConnectionDefinition(
            Guid.NewGuid(), Name, SerialPortName,
            overrideBaudRate ?? int.Parse(BaudRate), parity,
            int.Parse(overrideDataBits ?? DataBits), stopBits,
            TimeSpan.FromMilliseconds(int.Parse(ResponseTimeoutMilliseconds)),
            TimeSpan.FromMilliseconds(int.Parse(RequestIntervalMilliseconds)),
            TimeSpan.FromMilliseconds(int.Parse(WriteTimeoutMilliseconds)),
            Handshake, DtrEnable, RtsEnable,
            int.Parse(ReadBufferSize), int.Parse(WriteBufferSize));
    }

    /// <summary>
    /// The checks run in a fixed order and the first failing one throws, so the user sees one
    /// problem at a time.
    /// </summary>
    private void ValidateSerialSettings()
    {
        if (string.IsNullOrWhiteSpace(SerialPortName))
        {
            throw new ArgumentException("必须选择串口。");
        }

        // Compares against the ports present right now, ignoring case, so a port that was
        // unplugged after the list was last refreshed is rejected here.
        var available = SerialRtuTransport.GetPortNames();
        if (!available.Contains(SerialPortName, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException("串口 " + SerialPortName + " 当前不存在或已经拔出，请重新选择。");
        }

        // Only a lower bound applies; any integer from 300 up is accepted, not just the entries in
        // BaudRates.
        if (!int.TryParse(BaudRate, out var baud) || baud < 300)
        {
            throw new ArgumentException("波特率无效。");
        }

        // Accepts 5 to 8 data bits, which is wider than the two choices offered by DataBitOptions.
        if (!int.TryParse(DataBits, out var bits) || bits is < 5 or > 8)
        {
            throw new ArgumentException("数据位无效。");
        }

        if (!int.TryParse(ResponseTimeoutMilliseconds, out var responseTimeout) ||
            responseTimeout is < 50 or > 60_000)
        {
            throw new ArgumentException("Response timeout must be 50..60000 ms.");
        }

        if (!int.TryParse(WriteTimeoutMilliseconds, out var writeTimeout) ||
            writeTimeout is < 50 or > 60_000)
        {
            throw new ArgumentException("Write timeout must be 50..60000 ms.");
        }

        if (!int.TryParse(RequestIntervalMilliseconds, out var requestInterval) ||
            requestInterval is < 0 or > 60_000)
        {
            throw new ArgumentException("Request interval must be 0..60000 ms.");
        }

        if (!int.TryParse(ReadBufferSize, out var readBuffer) ||
            readBuffer is < 128 or > 1_048_576)
        {
            throw new ArgumentException("Read buffer must be 128..1048576 bytes.");
        }

        if (!int.TryParse(WriteBufferSize, out var writeBuffer) ||
            writeBuffer is < 128 or > 1_048_576)
        {
            throw new ArgumentException("Write buffer must be 128..1048576 bytes.");
        }

        // Forcing RTS on is refused when either RTS-based handshake is selected.
        if (RtsEnable && Handshake is SerialHandshake.RequestToSend or SerialHandshake.RequestToSendXOnXOff)
        {
            throw new ArgumentException(
                "RTS cannot be forced on while RTS/CTS handshake is enabled.");
        }

        if (!ParityOptions.Contains(Parity) || !StopBitOptions.Contains(StopBits))
        {
            throw new ArgumentException("校验位或停止位无效。");
        }
    }

    /// <summary>
    /// The first call sets the disposed flag and starts the teardown; every later call returns a
    /// ValueTask over the same cached task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposeTask is null)
        {
            // The flag is set before teardown starts, so a ConnectCoreAsync that resumes during
            // teardown throws instead of storing a session.
            Interlocked.Exchange(ref _disposeStarted, 1);
            _disposeTask = DisposeCoreAsync();
        }

        return new ValueTask(_disposeTask);
    }

    private async Task DisposeCoreAsync()
    {
        try
        {
            // Disposes a snapshot array of the tasks, so the loop does not enumerate the live
            // collection.
            await Task.WhenAll(Tasks.ToArray().Select(task => task.DisposeAsync().AsTask()));
        }
        finally
        {
            // The disconnect runs in finally, so the session is closed even if disposing a polling
            // task throws.
            await DisconnectAsync();
        }
    }

    /// <summary>
    /// Every ConnectionMode value, in enum order.
    /// </summary>
    public static IReadOnlyList<ConnectionMode> ConnectionModes { get; } =
        Enum.GetValues<ConnectionMode>();

    /// <summary>
    /// Suggested rates only; validation accepts any integer rate of 300 or more.
    /// </summary>
    public static IReadOnlyList<string> BaudRates { get; } =
    [
        "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200"
    ];

    /// <summary>
    /// ValidateSerialSettings rejects any Parity string that is not in this list, using exact case.
    /// </summary>
    public static IReadOnlyList<string> ParityOptions { get; } =
    [
        "None", "Even", "Odd", "Mark", "Space"
    ];

    public static IReadOnlyList<string> DataBitOptions { get; } = ["7", "8"];

    public static IReadOnlyList<string> StopBitOptions { get; } =
    [
        "One", "OnePointFive", "Two"
    ];

    public static IReadOnlyList<SerialHandshake> HandshakeOptions { get; } =
        Enum.GetValues<SerialHandshake>();

    /// <summary>
    /// A lease returned by BeginExclusiveScan; disposing it is the only way the scan flag is
    /// cleared.
    /// </summary>
    private sealed class ExclusiveScanLease : IDisposable
    {
        private DeviceViewModel? _owner;

        public ExclusiveScanLease(DeviceViewModel owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Exchange takes the owner only once, so disposing the lease twice ends the scan just
            // once.
            Interlocked.Exchange(ref _owner, null)?.EndExclusiveScan();
        }
    }
}
