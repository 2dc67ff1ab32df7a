/*
 * Code-behind for a window that hosts license management, purchasing and about information, and
 * leaves most of the work to a LicenseCenterViewModel bound as DataContext. The constructor builds
 * that view model. On Loaded the window fits itself to the viewport, reports how it was opened and
 * loads purchase products, and on Closed it disposes the view model. Click handlers collect file
 * paths or Yes/No confirmations and then call view-model methods or commands. Failures while
 * loading the icon, copying to the clipboard, opening links or opening the purchase window are
 * caught here, so none of them ends the window.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Win32;
using Renvatec.Application;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// 授权中心窗口。
/// 本类不解析 LicenseSnapshot、签名、激活码、加密缓存或离线授权文件内部结构。
/// </summary>
public partial class LicenseCenterWindow : Window
{
    private readonly LicenseCenterViewModel _viewModel;
    private readonly LicenseManager _manager;
    private readonly ITelemetryService _telemetry;

    public LicenseCenterWindow(LicenseManager manager, ITelemetryService? telemetry = null,
        PurchaseCoordinator? purchaseCoordinator = null,
        string entrySource = "unknown", string? preferredPage = null)
    {
        // The about page is the same window opened from the about entry: it reports that source
        // and shows the product header first.
        if (preferredPage == "about") entrySource = "about";
        _manager = manager;
        // Only this field gets the null-service fallback; the view model below receives the
        // original argument, which may be null.
        _telemetry = telemetry ?? NullTelemetryService.Instance;
        // InitializeComponent must run first, because localization and the icon loader touch
        // elements it creates, such as AboutIcon.
        InitializeComponent();
        AppLanguageManager.Localize(this);
        LoadAboutIcon();
        _viewModel = new LicenseCenterViewModel(manager, telemetry, purchaseCoordinator);
        DataContext = _viewModel;
        if (preferredPage == "about") Title = AppLanguageManager.T("关于与授权 - Modbus Studio");
        // Products load only after the window is shown, so the window appears before the purchase
        // list is ready.
        Loaded += async (_, _) =>
        {
            WindowViewport.Fit(this);
            _viewModel.ReportOpened(entrySource);
            await _viewModel.LoadPurchaseProductsAsync();
        };
        Closed += (_, _) => _viewModel.Dispose();
    }

    private async void ExportOfflineRequest_Click(object sender, RoutedEventArgs e)
    {
        // The suggested name joins the device name and a suffix; a device named PC01 yields
        // PC01-offline.mmsreq.
        var dialog = new SaveFileDialog
        {
            Title = AppLanguageManager.T("保存离线激活请求"),
            Filter = AppLanguageManager.T("RENVATEC 离线请求 (*.mmsreq)|*.mmsreq|JSON 文件 (*.json)|*.json"),
            DefaultExt = ".mmsreq", AddExtension = true,
            FileName = _viewModel.DeviceName + "-offline.mmsreq"
        };
        // ShowDialog returns a nullable bool, and only an explicit true (a path was chosen) starts
        // the export; cancel gives false.
        if (dialog.ShowDialog(this) == true)
            await _viewModel.ExportOfflineRequestAsync(dialog.FileName);
    }

    private async void ImportOfflineLicense_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = AppLanguageManager.T("导入离线许可证"), Filter = AppLanguageManager.T("RENVATEC 许可证 (*.mmslic)|*.mmslic|JSON 文件 (*.json)|*.json")
        };
        if (dialog.ShowDialog(this) == true)
            await _viewModel.ImportOfflineAsync(dialog.FileName);
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // The command runs only on Yes; No or closing the box leaves the device activated.
        if (MessageBox.Show(this, AppLanguageManager.T("将向授权服务停用当前设备并释放席位。用户工程、CSV 和日志不会删除。是否继续？"),
            AppLanguageManager.T("停用设备"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            _viewModel.DeactivateCommand.Execute(null);
    }

    private void ClearLocal_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, AppLanguageManager.T("仅清除当前 Windows 用户的加密许可证缓存，不会释放服务器席位。是否继续？"),
            AppLanguageManager.T("清除本机缓存"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            _viewModel.ClearLocalCommand.Execute(null);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>选用 Assets/app-icon.ico 内最大尺寸帧，缩放显示于标题左侧（WPF 可缩放）。</summary>
    private void LoadAboutIcon()
    {
        try
        {
            // GetResourceStream returns null when the packed resource is absent, and that case
            // returns quietly.
            var info = System.Windows.Application.GetResourceStream(
                new Uri("/ModbusStudio;component/Assets/app-icon.ico", UriKind.Relative));
            if (info is null) return;
            using var stream = info.Stream;
            var decoder = new System.Windows.Media.Imaging.IconBitmapDecoder(
                stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            // The widest frame wins, so frames of 16, 32 and 256 pixels give the 256-pixel one; an
            // icon with no frames throws, and the catch below absorbs it.
            var frame = decoder.Frames.OrderByDescending(candidate => candidate.PixelWidth).First();
            // Freezing makes the bitmap read-only before it is assigned as the image source.
            frame.Freeze();
            AboutIcon.Source = frame;
        }
        catch (Exception)
        {
            // 图标仅为辅助视觉：缺失或损坏时静默跳过，不影响窗口其余功能
        }
    }

    /// <summary>套餐卡片随窗口宽度切换列数：每行按总宽/3、总宽/2 或单列等分。</summary>
    private void PlanCards_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        // 用非有限值、负值和 0 做防护，异常布局宽度维持上一版 ItemWidth。
        var width = e.NewSize.Width;
        if (!double.IsFinite(width) || width <= 0d)
            return;
        // A width of 700 gives 2 columns of 350 each, 900 gives 3 of 300, and 500 gives a single
        // column of 500.
        var columns = width >= 840d ? 3 : width >= 560d ? 2 : 1;
        PlanCards.ItemWidth = width / columns;
    }

    /// <summary>一键复制诊断信息到剪贴板，无需截图。</summary>
    private void CopyVersion_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any exception from the clipboard, for example while another process holds it, is
            // reported as a failed copy.
            Clipboard.SetText(
                $"Modbus Studio\nVersion: {_viewModel.ProductVersion}\nOS: {Environment.OSVersion.VersionString}\nArchitecture: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
            _viewModel.ReportVersionCopy(true);
        }
        catch (Exception) { _viewModel.ReportVersionCopy(false); }
    }

    private void Website_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marking the event handled first keeps the Hyperlink from navigating inside the window,
        // even when launching fails.
        e.Handled = true;
        try
        {
            // UseShellExecute is needed so the operating system opens the URL in the default
            // browser rather than treating it as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception)
        {
            MessageBox.Show(this, AppLanguageManager.Format("暂时无法打开链接，请稍后重试。",
                                "The link could not be opened. Please try again later."),
                "Modbus Studio", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Purchase_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanPurchase) return;
        OpenPurchase();
    }

    /// <summary>套餐卡片按按钮 Tag 中的 SKU 直达对应报价购买。</summary>
    private void BuyPlan_Click(object sender, RoutedEventArgs e)
    {
        // A sender that is not a FrameworkElement, or whose Tag is not a string, is ignored.
        if (sender is not FrameworkElement { Tag: string sku }) return;
        // A null result means the SKU has no purchasable product, so nothing opens.
        var selected = _viewModel.GetPurchasableProduct(sku);
        if (selected is not null)
            OpenPurchase(selected);
    }

    private void OpenPurchase(PurchaseProduct? quote = null)
    {
        try
        {
            // With no quote the source is reported as recovery, and with a plan quote as
            // plan_card.
            PurchaseWindow.ShowFor(this, _viewModel.PurchaseCoordinator, _manager, quote, _telemetry,
                quote is null ? "recovery" : "plan_card");
        }
        catch (Exception)
        {
            MessageBox.Show(this, AppLanguageManager.Format("购买窗口无法打开，请检查支付组件安装；原订单不会删除。",
                                "The purchase window could not open. Check the payment component installation; the original order is preserved."), _viewModel.PurchaseTitle);
        }
        finally
        {
            // Cards refresh after ShowFor returns or throws, so they reflect any purchase made or
            // interrupted in the window.
            _viewModel.RefreshPurchaseCards();
        }
    }
}
