/*
 * Modal dialog that turns a typed address and value text into a checked Modbus write for one coil
 * or register point. Every input change runs ValidateInput, which splits the text into tokens,
 * parses coils or encodes registers through PointValueCodec, checks counts and the address range,
 * and then stores a WriteValueDialogResult with a preview or clears both. The confirm button
 * enables only when a result exists and the safety box is checked. Editing the input unchecks that
 * box, and Confirm_Click validates again before it sets Result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

public partial class WriteValueDialog : Window
{
    private readonly WriteValueDialogRequest _request;
    /// <summary>
    /// Holds the latest successful parse and becomes null after any validation error; Result
    /// receives it only on confirm.
    /// </summary>
    private WriteValueDialogResult? _validatedResult;
    /// <summary>
    /// Stays false until the constructor has filled every control, so change events raised by
    /// InitializeComponent or the initial text assignments do nothing.
    /// </summary>
    private bool _inputReady;

    public WriteValueDialog(WriteValueDialogRequest request)
    {
        _request = request;
        InitializeComponent();
        AppLanguageManager.Localize(this);
        TargetText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding
        {
            Source = $"{request.DeviceName} / {request.WindowName}",
            Mode = System.Windows.Data.BindingMode.OneWay
        });
        UnitIdText.Text = request.UnitId.ToString(CultureInfo.InvariantCulture);
        AddressTextBox.Text = request.Address.ToString(CultureInfo.InvariantCulture);
        TypeText.Text = request.IsCoil ? AppLanguageManager.T("线圈 · FC05 / FC15") : $"{request.DataType} · FC06 / FC16";
        CurrentValueTextBox.Text = request.CurrentValue;
        NewValueTextBox.Text = request.CurrentValue;
        // For registers the help shows the exact decimal scale and offset when present and
        // otherwise the floating values, which is the same choice passed to Encode.
        InputHelpText.Text = request.IsCoil
            ? AppLanguageManager.T("允许值：ON、OFF、1、0、true、false。")
            : AppLanguageManager.Format(
                "按 {0}、{1}、Scale={2}、Offset={3} 反向编码。",
                "Encode using {0}, {1}, Scale={2}, Offset={3}.",
                request.DataType, PointValueCodec.OrderLabel(request.DataType, request.ByteOrder),
                request.ExactScale?.ToString(CultureInfo.InvariantCulture) ?? request.Scale.ToString(CultureInfo.InvariantCulture),
                request.ExactOffset?.ToString(CultureInfo.InvariantCulture) ?? request.Offset.ToString(CultureInfo.InvariantCulture));
        // Validation runs once here so the preview and button state match the prefilled current
        // value.
        _inputReady = true;
        ValidateInput();
        // After loading, the window is fitted, the new value is selected for overwriting, and
        // validation runs again.
        Loaded += (_, _) =>
        {
            WindowViewport.Fit(this);
            NewValueTextBox.Focus();
            NewValueTextBox.SelectAll();
            ValidateInput();
        };
    }

    /// <summary>
    /// Set only by Confirm_Click just before DialogResult becomes true, so it stays null if the
    /// dialog is cancelled.
    /// </summary>
    public WriteValueDialogResult? Result { get; private set; }

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        if (!_inputReady) return;
        // Any edit withdraws an earlier confirmation, so the user must review the new preview
        // before the button can enable again.
        if (SafetyCheckBox.IsChecked == true)
        {
            SafetyCheckBox.IsChecked = false;
            ReviewStatusText.Text = AppLanguageManager.Format(
                "输入已修改，请重新核对预览并勾选确认。",
                "The input changed. Review the preview and confirm again.");
            ReviewStatusText.Visibility = Visibility.Visible;
        }
        // Return is accepted only in multiple mode, where newlines separate values.
        NewValueTextBox.AcceptsReturn = ContinuousCheckBox.IsChecked == true;
        ValidateInput();
    }

    private void Safety_Changed(object sender, RoutedEventArgs e)
    {
        if (!_inputReady) return;
        if (SafetyCheckBox.IsChecked == true) ReviewStatusText.Visibility = Visibility.Collapsed;
        ValidateInput();
    }

    private void ValidateInput()
    {
        UpdateCurrentValueContext();
        try
        {
            // NumberStyles.None rejects signs, spaces and separators, so "-1" and "65536" both
            // fail.
            if (!ushort.TryParse(AddressTextBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var address))
                throw new ArgumentException("写入地址必须是 0..65535。");
            var multiple = ContinuousCheckBox.IsChecked == true;
            // For example, "1, 2;3" gives the three tokens 1, 2 and 3.
            var tokens = NewValueTextBox.Text.Split([',', ';', ' ', '\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) throw new ArgumentException("请输入新值。");
            // Single mode needs exactly one token, although a register type may still encode it
            // into several registers.
            if (!multiple && tokens.Length != 1)
                throw new ArgumentException(AppLanguageManager.Format(
                    "多个值需要勾选“批量写入连续地址”。",
                    "Enable Write Multiple Values to Consecutive Addresses to write multiple values."));
            if (_request.IsCoil)
            {
                var coils = tokens.Select(ParseCoil).ToArray();
                // 1968 is the Modbus limit on coils per FC15 request.
                if (coils.Length > 1968) throw new ArgumentOutOfRangeException("values", "FC15 最多写入 1968 个线圈。");
                EnsureAddressRange(address, coils.Length);
                // The summary shows at most 20 values and then appends the total count.
                var summary = string.Join(", ", coils.Take(20).Select(value => value ? "ON" : "OFF"));
                if (coils.Length > 20) summary += AppLanguageManager.Format(" … 共 {0} 个", " … {0} values total", coils.Length);
                _validatedResult = new WriteValueDialogResult(address, multiple, coils, [], summary);
                // FC05 is chosen only for a single coil with multiple mode off.
                var function = multiple || coils.Length > 1 ? "FC15" : "FC05";
                PreviewText.Text = AppLanguageManager.Format("功能码：{0}  起始地址：{1}  数量：{2}\n值：{3}", "Function: {0}  Start address: {1}  Quantity: {2}\nValues: {3}", function, address, coils.Length, summary);
            }
            else
            {
                // Each token is encoded on its own and the registers are joined, so one token may
                // add more than one register.
                var registers = tokens.SelectMany(token =>
                    PointValueCodec.Encode(token, _request.DataType, _request.ByteOrder,
                        _request.ExactScale ?? Convert.ToDecimal(_request.Scale),
                        _request.ExactOffset ?? Convert.ToDecimal(_request.Offset))).ToArray();
                // The optional caller check receives the start address and register count, and any
                // message it returns becomes the validation error.
                var rangeError = _request.ValidateRange?.Invoke(address, registers.Length);
                if (rangeError is not null) throw new ArgumentException(rangeError);
                if (registers.Length > 123) throw new ArgumentOutOfRangeException(nameof(registers), "FC16 最多写入 123 个寄存器。");
                EnsureAddressRange(address, registers.Length);
                // Registers are shown as four hex digits, so 255 appears as 00FF.
                var summary = string.Join(" ", registers.Take(20).Select(static value => value.ToString("X4")));
                if (registers.Length > 20) summary += AppLanguageManager.Format(" … 共 {0} 个寄存器", " … {0} registers total", registers.Length);
                _validatedResult = new WriteValueDialogResult(address, multiple, [], registers, summary);
                // One register in single mode uses FC06. A token that encodes to two registers
                // goes out as FC16 even with multiple mode off.
                var function = registers.Length == 1 && !multiple ? "FC06" : "FC16";
                PreviewText.Text = AppLanguageManager.Format("功能码：{0}  起始地址：{1}  寄存器数量：{2}\n原始寄存器：{3}", "Function: {0}  Start address: {1}  Register count: {2}\nRaw registers: {3}", function, address, registers.Length, summary);
            }
            ValidationText.Text = "";
        }
        catch (Exception exception)
        {
            // Any failure clears the result, so the confirm button cannot enable on stale values.
            _validatedResult = null;
            PreviewText.Text = AppLanguageManager.T("等待有效输入");
            ValidationText.Text = AppLanguageManager.T(exception.Message);
        }
        // Enabled only when both a valid result exists and the safety box is checked; the tooltip
        // names whichever condition is still missing.
        ConfirmButton.IsEnabled = _validatedResult is not null && SafetyCheckBox.IsChecked == true;
        ConfirmButton.ToolTip = _validatedResult is null
            ? AppLanguageManager.Format("请先填写有效的写入地址和值。", "Enter a valid write address and value first.")
            : SafetyCheckBox.IsChecked != true
                ? AppLanguageManager.Format("请核对请求预览并勾选确认。", "Review the request preview and check the confirmation box.")
                : AppLanguageManager.Format("仅发送一次写入请求，然后自动回读。", "Send the write request once, then read back automatically.");
    }

    private void UpdateCurrentValueContext()
    {
        // Compares the typed address with the request's address so the label says whether the
        // shown current value belongs to the write target.
        var parsed = ushort.TryParse(AddressTextBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var address);
        var sameAddress = parsed && address == _request.Address;
        CurrentValueLabel.Text = sameAddress
            ? AppLanguageManager.Format("当前显示值（地址 {0}）", "Current display value (address {0})", _request.Address)
            : AppLanguageManager.Format("原地址 {0} 的显示值", "Display value from original address {0}", _request.Address);
        CurrentValueContextText.Visibility = sameAddress ? Visibility.Collapsed : Visibility.Visible;
        CurrentValueContextText.Text = parsed
            ? AppLanguageManager.Format("当前显示值来自原地址 {0}；目标地址 {1} 尚未读取。", "The displayed value belongs to original address {0}; target address {1} has not been read.", _request.Address, address)
            : AppLanguageManager.Format("当前显示值来自原地址 {0}；请输入有效目标地址。", "The displayed value belongs to original address {0}; enter a valid target address.", _request.Address);
    }

    private static void EnsureAddressRange(ushort address, int count)
    {
        // The last written address is address + count - 1. For example, 65530 with 10 values
        // reaches 65539 and throws.
        if ((long)address + count - 1 > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(count), "写入范围超过协议地址 65535。");
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, so "On" gives true. An unknown token
    /// such as "yes" throws, and ValidateInput catches it.
    /// </summary>
    private static bool ParseCoil(string token) => token.ToLowerInvariant() switch
    {
        "1" or "on" or "true" => true,
        "0" or "off" or "false" => false,
        _ => throw new ArgumentException("无效线圈值：" + token)
    };

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Validates again so the stored result reflects the current text and checkbox at the
        // moment of the click.
        ValidateInput();
        if (_validatedResult is null || SafetyCheckBox.IsChecked != true) return;
        Result = _validatedResult;
        DialogResult = true;
    }
}
