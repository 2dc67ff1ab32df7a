/*
 * Hosts a register scan for one device and turns a chosen readable segment into register groups.
 * The window builds its own RegisterScanViewModel, passes ConfirmLargeScan to it as the large-scan
 * confirmation callback, and disposes it once the window has closed. A close requested during a
 * scan is deferred until the scan has been cancelled and awaited. Outside callers can change the
 * unit ID only while no scan is running.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Renvatec.Application;
using LicenseManager = Renvatec.Application.LicenseManager;
using MessageBox = System.Windows.MessageBox;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public partial class RegisterScanWindow : Window
{
    private readonly MainViewModel _mainViewModel;
    private readonly RegisterScanViewModel _viewModel;
    /// <summary>
    /// Set only after cancellation finishes, so the second Close call passes through the Closing
    /// handler.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Set while the deferred close waits, so further close attempts are simply cancelled.
    /// </summary>
    private bool _closePending;

    public RegisterScanWindow(MainViewModel mainViewModel,
        DeviceViewModel device,
        LicenseManager licenseManager,
        string? initialUnitId = null)
    {
        InitializeComponent();
        AppLanguageManager.Localize(this);
        _mainViewModel = mainViewModel;
        _viewModel = new RegisterScanViewModel(device, licenseManager, initialUnitId, ConfirmLargeScan);
        DataContext = _viewModel;
        Closing += RegisterScanWindow_Closing;
        Closed += (_, _) => _viewModel.Dispose();
    }

    public DeviceViewModel Device => _viewModel.Device;
    public bool IsScanning => _viewModel.IsScanning;

    public Task CancelAndWaitAsync() => _viewModel.CancelAndWaitAsync();

    public void SelectUnit(string unitId)
    {
        if (!_viewModel.IsScanning)
        {
            _viewModel.UnitId = unitId;
        }
    }

    /// <summary>
    /// The request count is the ceiling of TotalRegisters / BatchSize, and the minimum time is
    /// RequestInterval times one less than that. For example, 1000 registers in batches of 100 at
    /// 200 ms give 10 requests and 1.8 s. Returns true only on Yes.
    /// </summary>
    private bool ConfirmLargeScan(RegisterScanDefinition definition)
    {
        var requestCount = (definition.TotalRegisters + definition.BatchSize - 1) / definition.BatchSize;
        var minimumInterval = TimeSpan.FromTicks(definition.RequestInterval.Ticks * Math.Max(0, requestCount - 1));
        var message = $"即将扫描 {definition.TotalRegisters:N0} 个寄存器，初始请求至少 {requestCount:N0} 次。\n" +
                      $"仅请求间隔就需要约 {minimumInterval:hh\\:mm\\:ss}；遇到非法地址后，二分定位会增加请求。\n\n" + "是否继续？";
        return MessageBox.Show(this, message, "确认大范围扫描", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// The first close during a scan is cancelled. The scan is then cancelled and awaited, and
    /// Close is called again with _allowClose set.
    /// </summary>
    private async void RegisterScanWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowClose || !_viewModel.IsScanning)
        {
            return;
        }

        e.Cancel = true;
        if (_closePending)
        {
            return;
        }

        _closePending = true;
        await _viewModel.CancelAndWaitAsync();
        _allowClose = true;
        Close();
    }

    private void CreateRegisterGroups_Click(object sender, RoutedEventArgs e)
    {
        var selected = _viewModel.SelectedSegment;
        if (selected is null)
        {
            MessageBox.Show(this, "请先选择一个地址段。", "创建寄存器分组", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (selected.StatusCode != RegisterScanStatus.Readable)
        {
            MessageBox.Show(this, "只能从可读取地址段创建寄存器分组。", "创建寄存器分组", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A unit ID that does not parse as a byte (0–255) ends the action without any message.
        if (!byte.TryParse(_viewModel.UnitId, out var slaveId))
        {
            return;
        }

        // The group count is the ceiling of Count / 125, so 300 registers give 3 groups.
        var taskCount = (selected.Count + 124) / 125;
        var confirmationMessage = taskCount == 1
            ? $"将为 Slave ID {slaveId} 创建地址 {selected.ProtocolRange} 的寄存器分组。是否继续？"
            : $"地址段包含 {selected.Count} 个寄存器，将自动拆分为 {taskCount} 个分组。是否继续？";
        if (MessageBox.Show(this, confirmationMessage, "创建寄存器分组", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var addedCount = _mainViewModel.AddTasksFromRegisterScan(_viewModel.Device, slaveId, selected.FunctionCode, selected.StartAddress, selected.Count);
        MessageBox.Show(this, $"已创建 {addedCount} 个寄存器分组，未自动启动轮询。", "创建寄存器分组", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
