/*
 * Runs the purchase flow in a modal window whose payment page is HTML shown in WebView2. ShowFor
 * takes the purchase session lease first and hands it to the window, releasing it itself only if
 * creating or showing the window throws. On load the browser is prepared before the view model
 * initializes and starts the requested purchase, so the model already knows whether payment can be
 * shown. The model then pushes HTML through PaymentHtmlReady, and navigation outcomes are reported
 * back to it.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Renvatec.Application;
using Renvatec.Presentation.Wpf.Localization;
using LicenseManager = Renvatec.Application.LicenseManager;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// The purchase window: plan, order and the payment page in WebView2. It holds the purchase
/// session lease while open, so one purchase at a time drives the local pending order.
/// </summary>
public partial class PurchaseWindow : Window
{
    private readonly PurchaseViewModel _viewModel;
    private readonly IDisposable _lease;
    /// <summary>
    /// Set by the first Closing pass. It lets the second pass, raised by Close in the finally
    /// block, go through, and it makes ShowPaymentHtml drop HTML once teardown has begun.
    /// </summary>
    private bool _closed;

    private PurchaseWindow(PurchaseViewModel viewModel, IDisposable lease)
    {
        _viewModel = viewModel;
        _lease = lease;
        InitializeComponent();
        AppLanguageManager.Localize(this);
        DataContext = viewModel;
        viewModel.PaymentHtmlReady += ShowPaymentHtml;
        Loaded += PurchaseWindow_Loaded;
        Closing += PurchaseWindow_Closing;
    }

    public static bool? ShowFor(Window owner, PurchaseCoordinator coordinator, LicenseManager manager, PurchaseProduct? quote,
        ITelemetryService telemetry, string entrySource)
    {
        var lease = LicenseRuntime.AcquirePurchaseSessionLease();
        try
        {
            var viewModel = new PurchaseViewModel(coordinator, manager, requestedProduct: quote, telemetry: telemetry, entrySource: entrySource);
            return new PurchaseWindow(viewModel, lease) { Owner = owner }.ShowDialog();
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    private async void PurchaseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        WindowViewport.Fit(this);
        try
        {
            // The browser data lives in the user's own program folder, not beside the program.
            await PaymentView.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModbusMasterStudio", "WebView2")));
            // CoreWebView2 is null until EnsureCoreWebView2Async completes, so the handlers can
            // only be attached here.
            PaymentView.CoreWebView2.NavigationStarting += PaymentView_NavigationStarting;
            PaymentView.CoreWebView2.NavigationCompleted += PaymentView_NavigationCompleted;
            // Marking the request handled without supplying a window stops the page from opening
            // pop-ups.
            PaymentView.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
            _viewModel.ReportPaymentComponentReady();
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or COMException or UnauthorizedAccessException)
        {
            _viewModel.ReportPaymentComponentUnavailable();
        }
        await _viewModel.InitializeAsync();
        await _viewModel.StartRequestedPurchaseAsync();
    }

    private void ShowPaymentHtml(string html)
    {
        if (_closed || PaymentView.CoreWebView2 is null) return;
        _viewModel.ReportPaymentPageLoading();
        PaymentView.NavigateToString(html);
    }

    /// <summary>
    /// Only the page the order service sent and the payment provider's own pages may load.
    /// </summary>
    private void PaymentView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
        // Example: an https host under alipay.com passes. The same host over http fails on the
        // scheme, and a host that ends in alipay.com with no dot before it fails the suffix check.
        var allowed = uri.Scheme is "about" or "data"
            || uri.Scheme == Uri.UriSchemeHttps && (uri.Host == "alipay.com" || uri.Host.EndsWith(".alipay.com", StringComparison.OrdinalIgnoreCase));
        if (allowed) return;
        e.Cancel = true;
        _viewModel.ReportPaymentNavigationBlocked(uri.Host);
    }

    private void PaymentView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A cancelled navigation, including one cancelled in NavigationStarting, is not reported
        // as a load failure; blocked ones were already reported as blocked.
        if (e.IsSuccess) _viewModel.ReportPaymentPageLoaded();
        else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            _viewModel.ReportPaymentPageLoadFailed(e.WebErrorStatus.ToString(), "network");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The view model finishes its telemetry and polling before the window and the lease go.
    /// </summary>
    private async void PurchaseWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_closed) return;
        // The first pass cancels the close so the view model can finish disposing asynchronously.
        // The finally block then releases the lease, disposes the browser and closes again, even
        // when DisposeAsync throws. Unsubscribing first keeps late HTML out of the browser being
        // torn down.
        e.Cancel = true;
        _closed = true;
        _viewModel.PaymentHtmlReady -= ShowPaymentHtml;
        try { await _viewModel.DisposeAsync(); }
        finally
        {
            _lease.Dispose();
            PaymentView.Dispose();
            Close();
        }
    }
}
