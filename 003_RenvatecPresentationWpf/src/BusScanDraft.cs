/*
 * Holds an editable copy of bus-scan and serial settings, read from a MainViewModel and a
 * DeviceViewModel at construction, so edits reach neither until ApplyTo copies them back. Callers
 * pass an operation name to Validate before acting on the draft. Validate throws ArgumentException
 * with localized text for bad input, or InvalidOperationException if the device's mode changed
 * after construction. RefreshDetectedParameters later pulls the device's serial format back into
 * the draft, together with a baud selection that the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvatec.Domain;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

public sealed class BusScanDraft : BindableBase
{
    private string _serialPortName, _baudRateSelection, _parity, _dataBits, _stopBits, _responseTimeout, _first, _last, _delay, _address, _quantity;
    private ModbusFunction _function;
    private string _confirmationAttempts, _baudCandidates, _parityCandidates, _dataBitsCandidates, _stopBitsCandidates;
    /// <summary>
    /// Captured once so that IsSerial and the mode-change check in Validate both compare against
    /// the mode the draft was built for.
    /// </summary>
    private readonly ConnectionMode _originalMode;
    public BusScanDraft(MainViewModel source, DeviceViewModel device)
    {
        TargetDevice = device; _originalMode = device.Mode;
        _serialPortName = device.SerialPortName; _baudRateSelection = source.ScanBaudRateSelection;
        _parity = device.Parity; _dataBits = device.DataBits; _stopBits = device.StopBits; _responseTimeout = device.ResponseTimeoutMilliseconds;
        _first = source.ScanFirst; _last = source.ScanLast; _delay = source.ScanDelay; _address = source.ScanAddress; _quantity = source.ScanQuantity; _function = source.ScanFunction; _confirmationAttempts = source.ScanConfirmationAttempts; _baudCandidates = source.BaudCandidates; _parityCandidates = source.ScanParityCandidates; _dataBitsCandidates = source.ScanDataBitsCandidates; _stopBitsCandidates = source.ScanStopBitsCandidates;
    }
    public DeviceViewModel TargetDevice { get; }
    /// <summary>
    /// Only the RTU and ASCII modes count as serial; for any other mode, the serial fields are
    /// neither validated nor applied.
    /// </summary>
    public bool IsSerial => _originalMode is ConnectionMode.ModbusRtu or ConnectionMode.ModbusAscii;
    public string SerialPortName { get => _serialPortName; set => Set(ref _serialPortName, value); }
    public string BaudRateSelection { get => _baudRateSelection; set => Set(ref _baudRateSelection, value); }
    public string Parity { get => _parity; set => Set(ref _parity, value); }
    public string DataBits { get => _dataBits; set => Set(ref _dataBits, value); }
    public string StopBits { get => _stopBits; set => Set(ref _stopBits, value); }
    public string ResponseTimeout { get => _responseTimeout; set => Set(ref _responseTimeout, value); }
    public string First { get => _first; set => Set(ref _first, value); }
    public string Last { get => _last; set => Set(ref _last, value); }
    public string Delay { get => _delay; set => Set(ref _delay, value); }
    public string Address { get => _address; set => Set(ref _address, value); }
    public string Quantity { get => _quantity; set => Set(ref _quantity, value); }
    public ModbusFunction Function { get => _function; set => Set(ref _function, value); }
    public string ConfirmationAttempts { get => _confirmationAttempts; set => Set(ref _confirmationAttempts, value); }
    public string BaudCandidates { get => _baudCandidates; set => Set(ref _baudCandidates, value); }
    public string ParityCandidates { get => _parityCandidates; set => Set(ref _parityCandidates, value); }
    public string DataBitsCandidates { get => _dataBitsCandidates; set => Set(ref _dataBitsCandidates, value); }
    public string StopBitsCandidates { get => _stopBitsCandidates; set => Set(ref _stopBitsCandidates, value); }
    /// <summary>
    /// Checks run in a fixed order and stop at the first failure. "units" adds the scan-range
    /// checks. The serial checks apply only when IsSerial is true. The baud candidates are checked
    /// only for "raw-baud", or for "units" when the baud rate is set to auto.
    /// </summary>
    public void Validate(string operation)
    {
        if (TargetDevice.Mode != _originalMode)
            throw new InvalidOperationException(AppLanguageManager.Format("连接类型已更改，请关闭并重新打开扫描窗口。", "The connection type changed. Reopen the scan window."));
        if (operation == "units")
        {
            if (Function is not (ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs or ModbusFunction.ReadHoldingRegisters or ModbusFunction.ReadInputRegisters)) throw new ArgumentException(AppLanguageManager.Format("扫描只支持读取功能码 01、02、03、04。", "Scanning only supports read function codes 01, 02, 03 and 04."));
            // Short-circuit order matters: Last is parsed only after First is known to be 1..247.
            // For example, First "0" fails before Last is read, and First 10 with Last 5 fails
            // because last < first.
            if (!byte.TryParse(First, out var first) || first>247 || first==0 || !byte.TryParse(Last, out var last) || last<first || last>247) throw new ArgumentException(AppLanguageManager.T("从站范围必须是 1..247。"));
            if (!int.TryParse(Delay,out var delay)||delay<20) throw new ArgumentException(AppLanguageManager.T("扫描间隔不能小于 20 ms。"));
            if (!ushort.TryParse(Address, out _)) throw new ArgumentException(AppLanguageManager.T("探测地址必须是 0..65535 的协议 0 基地址。"));
            if (!ushort.TryParse(Quantity,out var length)||length==0) throw new ArgumentException(AppLanguageManager.T("地址长度必须是大于 0 的整数。"));
            // The maximum length depends on the function: 2000 for coil and discrete-input reads,
            // 125 for register reads.
            var limit = Function is ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs ? 2000 : 125;
            // The sum uses int, so it cannot wrap. Address 65535 with length 1 gives 65536 and
            // passes, while address 65500 with length 40 gives 65540 and is rejected.
            if (length>limit||ushort.Parse(Address)+length>65536) throw new ArgumentException(AppLanguageManager.Format("地址长度必须为 1..{0}，且结束地址不能超过 65535。", "The address length must be 1..{0} and the ending address cannot exceed 65535.", limit));
        }
        if (!IsSerial) return;
        if (string.IsNullOrWhiteSpace(SerialPortName)) throw new ArgumentException(AppLanguageManager.Format("请选择串口。", "Select a serial port."));
        if (!int.TryParse(ResponseTimeout,out var responseTimeout)||responseTimeout<50||responseTimeout>60000) throw new ArgumentException(AppLanguageManager.T("响应超时必须为 50..60000 ms。"));
        if (!DeviceViewModel.ParityOptions.Contains(Parity) || !DeviceViewModel.DataBitOptions.Contains(DataBits) || !DeviceViewModel.StopBitOptions.Contains(StopBits)) throw new ArgumentException(AppLanguageManager.Format("串口数据格式无效。", "The serial data format is invalid."));
        // The auto value is the only non-numeric baud selection allowed; any other entry must
        // parse to at least 300.
        if (BaudRateSelection != "自动" && (!int.TryParse(BaudRateSelection,out var fixedBaud)||fixedBaud<300)) throw new ArgumentException(AppLanguageManager.Format("请选择有效波特率。", "Select a valid baud rate."));
        // Sending, cycling and listening cannot use auto, even though auto passes the check above.
        if ((operation is "send" or "cycle" or "listen") && BaudRateSelection == "自动") throw new ArgumentException(AppLanguageManager.Format("此操作需要固定波特率，请先选择波特率或完成自动检测。", "This operation requires a fixed baud rate. Select one or run automatic detection first."));
        // Past this point, only "raw-baud", or "units" with auto baud, continue on to the
        // candidate checks.
        if (operation != "raw-baud" && (operation != "units" || BaudRateSelection != "自动")) return;
        // Duplicates are removed by their exact text after trimming, so "9600, 9600" counts as one
        // rate.
        var rates = BaudCandidates.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).Distinct().ToArray();
        if (rates.Length is 0 or > 32 || rates.Any(rate => !int.TryParse(rate, out var value) || value <= 0)) throw new ArgumentException(AppLanguageManager.Format("候选波特率必须包含 1..32 个正整数。", "Enter 1..32 positive integer baud candidates."));
        if (!int.TryParse(ConfirmationAttempts,out var attempts)||attempts is <1 or >5) throw new ArgumentException(AppLanguageManager.T("确认次数必须为 1..5。"));
        if (operation == "raw-baud") return;
        // Each call throws on an empty or invalid list, so every count returned here is at least
        // 1.
        int parityCount = ValidateCandidates(ParityCandidates, DeviceViewModel.ParityOptions, "校验位"), dataBitsCount = ValidateCandidates(DataBitsCandidates, DeviceViewModel.DataBitOptions, "数据位"), stopBitsCount = ValidateCandidates(StopBitsCandidates, DeviceViewModel.StopBitOptions, "停止位");
        // This limits the size of the search: for example, 8 rates × 3 parities × 2 data-bit
        // values × 2 stop-bit values gives 96 combinations and passes, while 32 × 3 × 2 × 2 gives
        // 384 and is rejected.
        if (rates.Length * parityCount * dataBitsCount * stopBitsCount > 256) throw new ArgumentException(AppLanguageManager.T("串口参数候选组合不能超过 256 个。"));
    }
    /// <summary>
    /// Returns the number of distinct candidates after trimming and case-insensitive
    /// de-duplication. It rejects an empty list, or any entry not in allowed. The localized label
    /// and the allowed values are built into the error message.
    /// </summary>
    private static int ValidateCandidates(string value, IReadOnlyList<string> allowed, string label)
    {
        var values = value.Split(',', System.StringSplitOptions.RemoveEmptyEntries|System.StringSplitOptions.TrimEntries).Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
        if (values.Length == 0 || values.Any(candidate => !allowed.Contains(candidate, System.StringComparer.OrdinalIgnoreCase))) throw new ArgumentException(AppLanguageManager.Format("{0}候选包含无效值。允许值：{1}。", "Invalid {0} candidates. Allowed values: {1}.", AppLanguageManager.T(label), string.Join(", ", allowed)));
        return values.Length;
    }
    /// <summary>
    /// This method does not validate anything itself. The device's serial settings are written only
    /// for serial modes, while the scan settings and the candidate lists are always copied to
    /// destination.
    /// </summary>
    public void ApplyTo(MainViewModel destination)
    {
        if (IsSerial)
        {
            TargetDevice.SerialPortName = SerialPortName;
            // With auto selected, the device keeps its current baud rate, but the auto selection
            // itself is still stored on destination below.
            if (BaudRateSelection != "自动") TargetDevice.BaudRate = BaudRateSelection;
            TargetDevice.Parity = Parity; TargetDevice.DataBits = DataBits; TargetDevice.StopBits = StopBits;
            TargetDevice.ResponseTimeoutMilliseconds = ResponseTimeout;
        }
        destination.ScanFirst = First; destination.ScanLast = Last; destination.ScanDelay = Delay;
        destination.ScanAddress = Address; destination.ScanQuantity = Quantity; destination.ScanFunction = Function;
        destination.ScanConfirmationAttempts = ConfirmationAttempts; destination.BaudCandidates = BaudCandidates;
        destination.ScanParityCandidates = ParityCandidates; destination.ScanDataBitsCandidates = DataBitsCandidates; destination.ScanStopBitsCandidates = StopBitsCandidates;
        destination.ScanBaudRateSelection = BaudRateSelection;
    }

    /// <summary>
    /// Does nothing for non-serial modes. Otherwise it takes the baud selection from the argument
    /// and re-reads the parity, data bits and stop bits from TargetDevice, so the draft matches the
    /// device's current format.
    /// </summary>
    public void RefreshDetectedParameters(string appliedBaudSelection)
    {
        if (!IsSerial) return;
        BaudRateSelection = appliedBaudSelection;
        Parity = TargetDevice.Parity; DataBits = TargetDevice.DataBits; StopBits = TargetDevice.StopBits;
    }
}
