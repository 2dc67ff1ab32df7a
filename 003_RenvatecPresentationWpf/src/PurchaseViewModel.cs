/*
 * Runs a purchase window's checkout. It loads a product catalog through the coordinator, creates
 * or restores one pending order, fetches that order's payment page HTML and hands it to the view
 * through PaymentHtmlReady, then polls the order until it can be activated, becomes terminal, or
 * the window closes, and finally activates and checks the installed license. Every command and
 * every poll pass goes through RunOperationAsync, which serializes work behind a one-slot
 * semaphore, tracks IsBusy, turns failures into State and Status, and restarts polling afterwards.
 * The view reports payment component and page events back through the Report methods, which drive
 * both the placeholder flags and payment-page telemetry. InitializeAsync must finish before order
 * creation is allowed, and DisposeAsync cancels the shared token and waits for outstanding work
 * before it frees the gate.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using ApplicationModule = Renvatec.Application;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// Most public properties are computed, so they change only through the notifications raised in
/// RefreshState; they have no backing change events of their own.
/// </summary>
public sealed class PurchaseViewModel : BindableBase, IAsyncDisposable
{
    private readonly PurchaseCoordinator _coordinator;
    private readonly LicenseManager _manager;
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// Every operation receives this token. DisposeAsync cancels it once, which ends in-flight
    /// coordinator calls, gate waits and poll delays.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// A one-slot gate, so only one operation runs at a time. Poll refreshes queue behind user
    /// commands rather than overlapping them.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    private readonly ITelemetryService _telemetry;
    private readonly string _entrySource;
    private readonly PurchaseProduct? _requestedProduct;
    /// <summary>
    /// Holds the ids of orders already reported as paid. SetOrder sees the same paid order on every
    /// refresh, and this set keeps payment_confirmed to one event per order id.
    /// </summary>
    private readonly HashSet<string> _confirmedPaymentOrders = new(StringComparer.Ordinal);
    /// <summary>
    /// Raw Stopwatch timestamps. They are turned into durations by
    /// PurchaseTelemetry.ElapsedMilliseconds when events are tracked.
    /// </summary>
    private long _openedAt;
    private long _paymentAttemptStarted;
    private bool _telemetryOpened;
    /// <summary>
    /// Pairs BeginPaymentAttempt with CompletePaymentAttempt, so each attempt emits at most one
    /// payment_page_loaded event.
    /// </summary>
    private bool _paymentAttemptOpen;
    /// <summary>
    /// The component-unavailable failure is tracked only once per view model, even if the view
    /// reports it repeatedly.
    /// </summary>
    private bool _componentFailureReported;
    /// <summary>
    /// InitializeAsync memoizes its task here. DisposeCoreAsync awaits it along with the poll and
    /// requested-purchase tasks.
    /// </summary>
    private Task? _initializeTask;
    private Task? _disposeTask;
    private Task _pollTask = Task.CompletedTask;
    /// <summary>
    /// Set first in DisposeAsync. Public entry points, Report methods and RunOperationAsync return
    /// early once it is true.
    /// </summary>
    private bool _closing;
    private bool _isBusy;
    private bool _initialized;
    private bool _purchaseEnabled;
    private bool _paymentComponentReady;
    private bool _hasPaymentPage;
    /// <summary>
    /// Limits automatic activation to one attempt per order. After a failed attempt the order needs
    /// RetryActivation and polling stops. It is reset when a new order is created or the quote
    /// changes.
    /// </summary>
    private bool _automaticActivationAttempted;
    /// <summary>
    /// Set only when ReloadLicenseCacheOnInitialize is on and the manager reports
    /// InvalidOrTampered. It blocks new orders through EligibleForNewLicense.
    /// </summary>
    private bool _licenseCacheReadFailed;
    private bool _paymentPageLoading;
    private bool _paymentPageError;
    /// <summary>
    /// Makes StartRequestedPurchaseAsync one-shot. It is also set when a pending order is restored,
    /// so a stored order never triggers a second purchase.
    /// </summary>
    private bool _requestedPurchaseConsumed;
    /// <summary>
    /// Starts true so the catalog placeholder reads as loading before the first fetch.
    /// </summary>
    private bool _catalogLoading = true;
    private string _catalogStatus = AppLanguageManager.Format("正在读取套餐…", "Loading plans…");
    private string _status = AppLanguageManager.Format("正在读取购买信息…", "Loading purchase information…");
    private string _browserStatus = AppLanguageManager.Format("正在准备支付组件…", "Preparing the payment component…");
    private PurchaseProductOption? _selectedProduct;
    private PurchaseOrder? _currentOrder;
    private PurchaseUiState _state;
    private Task _requestedPurchaseTask = Task.CompletedTask;

    public ObservableCollection<PurchaseProductOption> Products { get; } = [];

    public PurchaseViewModel(PurchaseCoordinator coordinator, LicenseManager manager,
        TimeSpan? pollInterval = null, PurchaseProduct? requestedProduct = null,
        ITelemetryService? telemetry = null, string? entrySource = null)
    {
        _coordinator = coordinator;
        _requestedProduct = requestedProduct;
        _manager = manager;
        _telemetry = telemetry ?? NullTelemetryService.Instance;
        // Known entry sources are kept as given. Any other value, including null, is derived from
        // requestedProduct: for example, "settings" with a requested product becomes "plan_card",
        // and null without one becomes "recovery".
        _entrySource = entrySource == "plan_card"
            || entrySource == "recovery"
            || entrySource == "startup_recovery"
            ? entrySource
            : requestedProduct is null ? "recovery" : "plan_card";
        // Defaults to two seconds. PollAsync uses this value as the delay between refreshes, so a
        // zero or negative interval is rejected.
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
        if (_pollInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
        }

        // Each predicate is re-read when RefreshState calls NotifyCanExecuteChanged. The operation
        // bodies check their key conditions again, because state can change between the click and
        // the moment the gate is entered.
        CreateOrderCommand = new AsyncCommand(CreateOrderAsync, () => CanCreateOrder);
        ReloadProductsCommand = new AsyncCommand(ReloadProductsAsync, () =>
            !_closing && _initialized && !IsBusy && !HasPendingPurchase && !IsActivated);
        RefreshOrderCommand = new AsyncCommand(RefreshOrderAsync, () =>
            !_closing && !IsBusy && HasPendingPurchase && !IsActivated);
        // The payment page can be shown only for a pending order that is not being checked, and
        // only once the view has reported the component ready.
        ShowPaymentCommand = new AsyncCommand(ShowPaymentAsync, () =>
            !_closing && !IsBusy && PaymentComponentReady &&
            CurrentOrder is { PaymentStatus: "pending", Checking: false });
        RetryActivationCommand = new AsyncCommand(RetryActivationAsync, () =>
            !_closing && !IsBusy && !IsActivated && CurrentOrder?.CanActivate == true && HasPendingPurchase);
        CancelOrderCommand = new AsyncCommand(CancelOrderAsync, () =>
            !_closing && !IsBusy && CurrentOrder is { PaymentStatus: "pending", Checking: false } && HasPendingPurchase);
    }

    /// <summary>
    /// Raised with the payment HTML after GetPaymentHtmlAsync succeeds, just after the page is
    /// marked as loading. DisposeCoreAsync clears all handlers.
    /// </summary>
    public event Action<string>? PaymentHtmlReady;

    public PurchaseCoordinator Coordinator => _coordinator;

    /// <summary>
    /// When true, InitializeAsync re-reads the license cache before loading the catalog and records
    /// whether it was invalid or tampered.
    /// </summary>
    internal bool ReloadLicenseCacheOnInitialize { get; set; }

    public AsyncCommand CreateOrderCommand { get; }
    public AsyncCommand ReloadProductsCommand { get; }
    public AsyncCommand RefreshOrderCommand { get; }
    public AsyncCommand ShowPaymentCommand { get; }
    public AsyncCommand RetryActivationCommand { get; }
    public AsyncCommand CancelOrderCommand { get; }

    public PurchaseProductOption? SelectedProduct
    {
        get => _selectedProduct;
        // The selection feeds CanCreateOrder, OrderSummary, ShowRefundPolicy and the action flags,
        // so every change triggers a full RefreshState.
        set { if (Set(ref _selectedProduct, value)) RefreshState(); }
    }

    public PurchaseOrder? CurrentOrder => _currentOrder;

    public PurchaseUiState State
    {
        get => _state;
        private set { if (Set(ref _state, value)) RefreshState(); }
    }

    /// <summary>
    /// CheckoutStatus may echo Status, so a Status change also raises CheckoutStatus.
    /// </summary>
    public string Status { get => _status; private set { if (Set(ref _status, value)) OnPropertyChanged(nameof(CheckoutStatus)); } }
    public string BrowserStatus { get => _browserStatus; private set => Set(ref _browserStatus, value); }
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) RefreshState(); } }
    public bool IsClosing => _closing;
    public bool IsActivated => State == PurchaseUiState.Activated;
    public bool HasPendingPurchase => _coordinator.Pending is not null;
    public bool PaymentComponentReady => _paymentComponentReady;
    public bool HasPaymentPage => _hasPaymentPage;
    public bool IsPaymentPageLoading => _paymentPageLoading;
    public bool ShowPaymentPlaceholder => !HasPaymentPage || _paymentPageLoading || _paymentPageError;
    public bool HasProducts => Products.Count > 0;
    public bool ShowCatalogPlaceholder => !HasProducts;
    public string CatalogPlaceholderText => _catalogLoading
        ? AppLanguageManager.Format("正在读取套餐…", "Loading plans…")
        : AppLanguageManager.Format("暂无可选套餐，请重新加载", "No plans available. Reload plans.");
    public string CatalogStatus { get => _catalogStatus; private set => Set(ref _catalogStatus, value); }
    public bool ShowCatalogStatus => !string.IsNullOrEmpty(CatalogStatus);
    public bool IsPlanSelectionEnabled => !_closing && _initialized && !_catalogLoading && HasProducts &&
        !IsBusy && !HasPendingPurchase && !IsActivated;

    /// <summary>
    /// Each read calls _manager.Reevaluate, so every binding refresh re-checks the license. A
    /// read-failed cache always blocks new orders. Otherwise the PC is blocked only when a paid
    /// plan is in an authorizing state: Annual in GracePeriod is blocked, while Annual in any other
    /// state, or any other plan in Active, is allowed.
    /// </summary>
    private bool EligibleForNewLicense
    {
        get
        {
            _manager.Reevaluate();
            var snapshot = _manager.Snapshot;
            var paidActive = snapshot.Plan is LicensePlan.Monthly or LicensePlan.Annual or LicensePlan.Perpetual;
            var currentWindowsAuthorization = snapshot.State is LicenseState.Active or LicenseState.GracePeriod ||
                snapshot.State == LicenseState.RetiredPlan;
            return !_licenseCacheReadFailed && !(paidActive && currentWindowsAuthorization);
        }
    }

    /// <summary>
    /// The same rule as CanCreateOrderIgnoringBusy, plus !IsBusy. Code already inside an operation
    /// uses that variant, because RunOperationAsync has set IsBusy by then.
    /// </summary>
    public bool CanCreateOrder => !_closing && _initialized && !IsBusy && _purchaseEnabled && PaymentComponentReady &&
                                  SelectedProduct is not null && !HasPendingPurchase && !IsActivated &&
                                  EligibleForNewLicense;

    /// <summary>
    /// The product is taken from the current order first, then from the pending record. Only when a
    /// product was requested does it fall back to the selection and then the requested product.
    /// With none of these, the generic heading is shown.
    /// </summary>
    public string OrderSummary => (CurrentOrder?.Product ?? _coordinator.Pending?.Product ??
        (_requestedProduct is null ? null : SelectedProduct?.Product ?? _requestedProduct)) is { } product
        ? new PurchaseProductOption(product).Label
        : AppLanguageManager.Format("订单信息", "Order Details");

    /// <summary>
    /// Echoes Status, except when the window is idle in SelectPlan after initialization with no
    /// order, no pending record and no requested product. A recovery-only window has nothing to
    /// show then, so it tells the user to pick a plan elsewhere.
    /// </summary>
    public string CheckoutStatus => HasPendingPurchase || CurrentOrder is not null || !_initialized ||
                                    _requestedProduct is not null || State != PurchaseUiState.SelectPlan
        ? Status
        : AppLanguageManager.Format(
            "暂无待恢复订单，请关闭窗口，返回“套餐与权益”选择购买。",
            "No order to restore. Close this window and choose a plan in Plans & Benefits.");

    public string ConfirmPaymentLabel => AppLanguageManager.Format("确认并支付", "Confirm and Pay");

    /// <summary>
    /// Uses the same product precedence as OrderSummary, but it always falls back to the selection.
    /// The notice shows only for that exact policy version string.
    /// </summary>
    public bool ShowRefundPolicy => (CurrentOrder?.Product ?? _coordinator.Pending?.Product ??
        SelectedProduct?.Product ?? _requestedProduct)?.RefundPolicyVersion == "refund_80_7d_v1";

    public string RefundPolicyNotice => AppLanguageManager.Format(
        "付款后 7 天内可申请退款，退还实付金额的 80%，其余 20% 不予退还；退款成功后授权失效。法定权益不受影响。",
        "Request a refund within 7 days of payment: 80% of the amount paid is refunded and 20% retained. The license is revoked after refund. Statutory rights remain unaffected.");

    /// <summary>
    /// A manual create button for the requested-product flow. It appears only after the automatic
    /// attempt has been consumed without producing an order.
    /// </summary>
    public bool ShowCreateOrderAction => _requestedProduct is not null && _requestedPurchaseConsumed &&
        CurrentOrder is null && CanCreateOrder;

    /// <summary>
    /// Reload is offered only in the requested-product flow, when the catalog failed, purchasing is
    /// closed, or the requested product could not be selected.
    /// </summary>
    public bool ShowReloadProductsAction => !_closing && _initialized && !IsBusy && !HasPendingPurchase &&
        !IsActivated && _requestedProduct is not null &&
        (State is PurchaseUiState.Failed or PurchaseUiState.OrderClosed ||
            SelectedProduct is null);

    /// <summary>
    /// Refresh is offered for a pending record when the last operation failed, no order has been
    /// loaded yet, or the server is still checking or refunding.
    /// </summary>
    public bool ShowRefreshOrderAction => !_closing && !IsBusy && HasPendingPurchase && !IsActivated &&
        (State == PurchaseUiState.Failed || CurrentOrder is null || CurrentOrder.Checking || CurrentOrder.PaymentStatus == "refunding");

    public bool ShowRetryActivationAction => !_closing && !IsBusy && HasPendingPurchase && !IsActivated &&
        CurrentOrder?.CanActivate == true;

    public bool ShowCancelOrderAction => !_closing && !IsBusy && IsAwaitingPayment;

    public bool ShowOrderActions => ShowCreateOrderAction || ShowReloadProductsAction || ShowRefreshOrderAction ||
        ShowRetryActivationAction || ShowCancelOrderAction;

    /// <summary>
    /// Offered when the page errored, or when no page is shown and none is loading, while the order
    /// still awaits payment.
    /// </summary>
    public bool ShowReloadPaymentAction => !_closing && !IsBusy && PaymentComponentReady && IsAwaitingPayment &&
        (_paymentPageError || (!HasPaymentPage && !_paymentPageLoading));

    public bool ShowPaymentError => _paymentPageError;
    public string OrderIdText => CurrentOrder?.Id ?? _coordinator.Pending?.OrderId ??
        (HasPendingPurchase
            ? AppLanguageManager.Format("正在恢复原订单", "Restoring the original order")
            : "—");

    /// <summary>
    /// The refunding and Checking conditions are tested before the status switch. A null order
    /// falls through to the default arm, "No order created".
    /// </summary>
    public string OrderStatusText => CurrentOrder?.PaymentStatus == "refunding"
        ? AppLanguageManager.Format("退款处理中，不能激活", "Refund in progress; activation unavailable")
        : CurrentOrder?.Checking == true
        ? AppLanguageManager.Format("正在确认付款 / 关单状态", "Confirming payment / closure status")
        : CurrentOrder?.PaymentStatus switch
    {
        "pending" => AppLanguageManager.Format("等待付款", "Awaiting payment"),
        "paid" when IsActivated => AppLanguageManager.Format("已付款并激活", "Paid and activated"),
        "paid" => AppLanguageManager.Format("已付款", "Paid"),
        "closed" => AppLanguageManager.Format("订单已关闭", "Order closed"),
        "refunding" => AppLanguageManager.Format("退款处理中，不能激活", "Refund in progress; activation unavailable"),
        "refunded" => AppLanguageManager.Format("已退款", "Refunded"),
        _ => AppLanguageManager.Format("尚未创建订单", "No order created")
    };

    public string AvailabilityText
    {
        get
        {
            // The order matters: a cache failure outranks ineligibility, and both outrank any
            // catalog message.
            if (_licenseCacheReadFailed)
            {
                return AppLanguageManager.Format(
                    "本机授权缓存未能可靠验证，暂不能安全创建新订单。请先在授权中心修复；已保存的原订单仍可恢复。",
                    "The local license cache could not be reliably verified. New orders are unavailable until it is repaired in the activation center. Saved orders can still be restored.");
            }

            if (!EligibleForNewLicense)
            {
                return AppLanguageManager.Format(
                    "本机已有有效正式授权；本版购买入口仅支持新授权，不提供续费或升级。",
                    "This PC already has an active paid license. This purchase flow supports new licenses, without renewal or upgrades.");
            }

            // While the catalog loads, or when it left no status text, the general description is
            // shown, or the not-yet-open text if the catalog disabled purchasing. Otherwise
            // CatalogStatus is shown, which carries a load error or the empty or disabled
            // explanation.
            return _catalogLoading || !ShowCatalogStatus
                ? _purchaseEnabled || !_initialized
                    ? AppLanguageManager.Format(
                        "购买本机新授权，绑定当前电脑 1 台；不自动续费。",
                        "Buy a new license for this PC, bound to one computer, without automatic renewal.")
                    : AppLanguageManager.Format(
                        "在线购买尚未开放。原订单仍可恢复并在付款后激活。",
                        "Online purchases are not available yet. Existing orders can still be restored and activated after payment.")
                : CatalogStatus;
        }
    }

    public string DeviceText => AppLanguageManager.Format("授权电脑：{0}", "Licensed PC: {0}", _manager.DeviceIdentity.DeviceName);
    public string Title => AppLanguageManager.Format("购买并激活", "Purchase and Activate");
    public string PlanLabel => AppLanguageManager.Format("选择套餐", "Select a Plan");
    public string OrderLabel => AppLanguageManager.Format("订单", "Order");
    public string PaymentLabel => AppLanguageManager.Format("支付宝扫码支付", "Scan with Alipay to Pay");
    public string CreateLabel => AppLanguageManager.Format("创建订单并支付", "Create Order and Pay");
    public string ReloadProductsLabel => AppLanguageManager.Format("重新加载套餐", "Reload Plans");
    public string RefreshLabel => AppLanguageManager.Format("恢复 / 刷新原订单", "Restore / Refresh Order");
    public string ShowPaymentLabel => !_paymentPageError && !HasPaymentPage
        ? AppLanguageManager.Format("加载支付页", "Load Payment Page")
        : AppLanguageManager.Format("重新加载支付页", "Reload Payment Page");
    public string RetryActivationLabel => AppLanguageManager.Format("重试激活", "Retry Activation");
    public string CancelOrderLabel => AppLanguageManager.Format("取消未付款订单", "Cancel Unpaid Order");
    public string CloseLabel => AppLanguageManager.Format("关闭", "Close");
    public string RecoveryNotice => AppLanguageManager.Format(
        "关闭窗口只停止查询，原订单会安全保存；再次打开可继续付款或恢复激活，请勿重复支付。",
        "Closing stops status checks and keeps the original order securely saved. Reopen to continue payment or activation; do not pay twice.");

    /// <summary>
    /// The first matching case wins: page error, loading, checking or refunding, activated,
    /// activatable, paid, terminal, payable with no page yet, then still preparing. If none match,
    /// CheckoutStatus is shown.
    /// </summary>
    public string PaymentPlaceholderText => _paymentPageError
        ? BrowserStatus
        : _paymentPageLoading
        ? AppLanguageManager.Format("正在加载支付宝收银台，请稍候…", "Loading the Alipay cashier. Please wait…")
        : CurrentOrder?.Checking == true || CurrentOrder?.PaymentStatus == "refunding"
        ? AppLanguageManager.Format("正在确认原订单状态，请勿再次付款。", "Confirming the original order. Do not pay again.")
        : IsActivated
            ? AppLanguageManager.Format("已完成付款并激活本机授权。", "Payment completed and this PC is activated.")
            : CurrentOrder?.CanActivate == true
                ? AppLanguageManager.Format("原订单已付款，请重试激活本机授权，无需再次付款。", "The original order is paid. Retry activation for this PC; no further payment is needed.")
                : CurrentOrder?.PaymentStatus == "paid"
                ? AppLanguageManager.Format("原订单已付款，正在等待授权签发，请勿再次付款。", "The original order is paid. Waiting for license delivery; do not pay again.")
                : CurrentOrder?.IsTerminal == true
                    ? AppLanguageManager.Format("原订单已关闭或退款，可重新选择套餐。", "The original order is closed or refunded. You may select a plan again.")
                : IsAwaitingPayment && PaymentComponentReady && !HasPaymentPage
                ? AppLanguageManager.Format("原订单可继续付款，请点击“加载支付页”显示支付宝二维码。", "The original order can be paid. Select Load Payment Page to display the Alipay QR code.")
                : HasPendingPurchase || !_initialized || IsBusy
                    ? AppLanguageManager.Format("正在准备订单和支付宝二维码，请稍候…", "Preparing the order and Alipay QR code. Please wait…")
                    : CheckoutStatus;

    /// <summary>
    /// Color strings for the status banner, bound by the view: one for activated, one for failed or
    /// closed, and one for every other state.
    /// </summary>
    public string StatusBackground => IsActivated ? "#E5F5ED" :
        State is PurchaseUiState.Failed or PurchaseUiState.OrderClosed ? "#FFF4D6" : "#E8F3F8";

    public Task InitializeAsync()
        => _initializeTask ??= RunOperationAsync(async token =>
        {
            if (!_telemetryOpened)
            {
                _telemetryOpened = true;
                _openedAt = Stopwatch.GetTimestamp();
            }
            var restoreStarted = Stopwatch.GetTimestamp();
            try
            {
                // The stored pending order is reloaded first, so HasPendingPurchase is accurate
                // before the catalog selection and the restore.
                await _coordinator.ReloadPendingAsync(token);
            }
            catch (Exception ex)
            {
                // On failure, purchase.opened is still tracked so that the later purchase.closed
                // has a matching open, followed by a failed restore event. The rethrow lets
                // RunOperationAsync show the failure, or drop it on shutdown.
                PurchaseTelemetry.Track(_telemetry,
                    "purchase.opened", new Dictionary<string, object?>
                    {
                        ["source"] = _entrySource,
                        ["plan"] = TelemetryPlan
                    });
                PurchaseTelemetry.Track(_telemetry,
                    "purchase.order_restored", new Dictionary<string, object?>
                    {
                        ["source"] = "initial",
                        ["plan"] = TelemetryPlan,
                        ["outcome"] = token.IsCancellationRequested ? "cancelled" : "failure",
                        ["errorCategory"] = PurchaseTelemetry.ErrorCategory(ex),
                        ["durationMs"] = PurchaseTelemetry.ElapsedMilliseconds(restoreStarted)
                    });
                throw;
            }
            PurchaseTelemetry.Track(_telemetry,
                "purchase.opened", new Dictionary<string, object?>
                {
                    ["source"] = _entrySource,
                    ["plan"] = TelemetryPlan
                });
            // A restored order must not be followed by an automatic purchase of the requested
            // product.
            if (HasPendingPurchase)
            {
                _requestedPurchaseConsumed = true;
            }
            if (ReloadLicenseCacheOnInitialize)
            {
                await _manager.InitializeAsync(token);
                _licenseCacheReadFailed = _manager.Snapshot.State == LicenseState.InvalidOrTampered;
            }
            // The catalog is loaded even when an order is pending, so SelectCatalogProduct can
            // show the pending order's product.
            var catalogLoaded = await LoadProductsCoreAsync(token);
            // This is set only after the catalog attempt, so CanCreateOrder stays false while
            // plans are loading.
            _initialized = true;
            if (HasPendingPurchase)
            {
                Status = AppLanguageManager.Format(
                    "正在恢复原订单，请勿重复支付…",
                    "Restoring the original order; do not pay again…");
                // After the restore, the payment page is loaded automatically only if the order is
                // still payable and the component is ready; otherwise the user loads it with
                // ShowPaymentCommand.
                await RestoreOrderCoreAsync(token, "initial");
                if (CurrentOrder is { PaymentStatus: "pending", Checking: false } &&
                    PaymentComponentReady)
                {
                    await LoadPaymentCoreAsync(token);
                }
            }
            else
            {
                UpdateCatalogState(catalogLoaded);
            }
        });

    public Task ReloadProductsAsync()
        => RunOperationAsync(async token =>
        {
            // Swapping the catalog under a pending or activated order is skipped, and so is
            // reloading before initialization.
            if (!_initialized || HasPendingPurchase || IsActivated)
            {
                return;
            }
            UpdateCatalogState(await LoadProductsCoreAsync(token));
        });

    /// <summary>
    /// Returns true when the catalog loaded and false after a failure that was shown to the user; a
    /// shutdown cancellation is rethrown. The finally block always tracks one catalog_loaded event
    /// and clears the loading flag. The prior selection id is captured before Products is cleared
    /// so it can be restored afterwards.
    /// </summary>
    private async Task<bool> LoadProductsCoreAsync(CancellationToken token)
    {
        var started = Stopwatch.GetTimestamp();
        string outcome = "success";
        string errorCategory = "none";
        var count = 0;
        string? selectedId = SelectedProduct?.Product.Id;
        _catalogLoading = true;
        // Purchasing is disabled for the duration of the load, so CanCreateOrder stays false until
        // the new catalog decides it.
        _purchaseEnabled = false;
        CatalogStatus = AppLanguageManager.Format("正在读取套餐…", "Loading plans…");
        RefreshState();
        try
        {
            var catalog = await _coordinator.GetProductsAsync(token);
            // A window that was cancelled during the fetch does not repopulate Products.
            token.ThrowIfCancellationRequested();
            count = catalog.Products.Count;
            Products.Clear();
            foreach (var product in catalog.Products)
            {
                Products.Add(new PurchaseProductOption(product));
            }

            SelectCatalogProduct(selectedId);
            // Purchasing needs both the server's enabled flag and at least one product.
            _purchaseEnabled = catalog.Enabled && catalog.Products.Count > 0;
            // An empty string hides the status line through ShowCatalogStatus and lets
            // AvailabilityText show its default text.
            CatalogStatus = catalog.Products.Count == 0
                ? AppLanguageManager.Format(
                    "当前软件版本暂无可用套餐，请联系支持或稍后重新加载。",
                    "No plans are available for this software version. Contact support or reload later.")
                : !catalog.Enabled
                    ? AppLanguageManager.Format(
                        "在线购买尚未开放，套餐仅供查看；开放后可重新加载。",
                        "Online purchasing is not available yet. Plans are shown for reference; reload when purchasing opens.")
                    : string.Empty;
            return true;
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            outcome = "failure";
            errorCategory = PurchaseTelemetry.ErrorCategory(ex);
            Products.Clear();
            SelectCatalogProduct(null);
            // The message is chosen from the exception. A 404 gets its own text; any other HTTP
            // status is shown by number, so a 503 reads "HTTP 503". Timeouts, invalid data and all
            // other errors each have their own text.
            CatalogStatus = ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound }
                ? AppLanguageManager.Format(
                    "套餐加载失败（HTTP 404）：服务器暂未提供在线购买服务，请联系支持，服务恢复后重新加载。",
                    "Plans could not load (HTTP 404). Online purchasing is unavailable on the server. Contact support and reload when service is restored.")
                : ex is HttpRequestException { StatusCode: { } statusCode }
                    ? AppLanguageManager.Format(
                        "套餐加载失败（HTTP {0}），请稍后重新加载。",
                        "Plans could not load (HTTP {0}). Reload later.", (int)statusCode)
                    : ex is TimeoutException or OperationCanceledException
                        ? AppLanguageManager.Format(
                            "读取套餐超时，请检查网络后重新加载。",
                            "Loading plans timed out. Check the connection and reload.")
                        : ex is InvalidDataException
                            ? AppLanguageManager.Format(
                                "服务器返回的套餐信息无效，请联系支持或重新加载。",
                                "The server returned invalid plan information. Contact support or reload.")
                            : AppLanguageManager.Format(
                                "套餐加载失败，请检查网络后重新加载。",
                                "Plans could not load. Check the connection and reload.");
            return false;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            outcome = "cancelled";
            errorCategory = "cancelled";
            throw;
        }
        finally
        {
            PurchaseTelemetry.Track(_telemetry, "purchase.catalog_loaded",
                new Dictionary<string, object?>
                {
                    ["source"] = "checkout",
                    ["outcome"] = outcome,
                    ["errorCategory"] = errorCategory,
                    ["durationMs"] = PurchaseTelemetry.ElapsedMilliseconds(started),
                    ["count"] = Math.Clamp(count, 0, 100)
                });
            _catalogLoading = false;
            RefreshState();
        }
    }

    private void SelectCatalogProduct(string? selectedId)
    {
        // A pending product must match the catalog by both Id and ==. If no entry matches, the
        // pending product is added to Products so the order's plan stays selectable and visible.
        if (_coordinator.Pending is { } pending)
        {
            SelectedProduct = Products.FirstOrDefault(option =>
                option.Product.Id == pending.Product.Id && option.Product == pending.Product);
            if (SelectedProduct is null)
            {
                SelectedProduct = new PurchaseProductOption(pending.Product);
                Products.Add(SelectedProduct);
            }
        }
        else if (_requestedProduct is not null)
        {
            // In the requested-product flow, only the prior selection or the requested id is
            // accepted. If neither is in the catalog, SelectedProduct becomes null and
            // StartRequestedPurchaseAsync stops.
            SelectedProduct = Products.FirstOrDefault(option => option.Product.Id == (selectedId ?? _requestedProduct.Id));
        }
        else
        {
            // Otherwise the prior selection is kept, then the first Annual plan, then the first
            // product. An empty catalog gives null.
            SelectedProduct = Products.FirstOrDefault(option => option.Product.Id == selectedId) ??
                Products.FirstOrDefault(option => option.Product.Plan == LicensePlan.Annual) ??
                Products.FirstOrDefault();
        }
    }

    private void UpdateCatalogState(bool catalogLoaded)
    {
        // Failed if the load failed; SelectPlan only when purchasing is enabled and the PC is
        // eligible; OrderClosed otherwise.
        State = !catalogLoaded
            ? PurchaseUiState.Failed
            : _purchaseEnabled && EligibleForNewLicense ? PurchaseUiState.SelectPlan : PurchaseUiState.OrderClosed;
        // In SelectPlan, the text depends on whether the automatic requested purchase has already
        // run. Any other state shows AvailabilityText.
        Status = State == PurchaseUiState.SelectPlan
            ? _requestedPurchaseConsumed
                ? AppLanguageManager.Format("请核对订单信息，确认后继续支付。", "Review the order details, then confirm payment.")
                : AppLanguageManager.Format("正在准备所选套餐订单…", "Preparing the selected plan's order…")
            : AvailabilityText;
    }

    public Task StartRequestedPurchaseAsync()
    {
        // A second call returns the first call's task. The flag is set before the operation runs,
        // so the attempt is not repeated even when its checks below stop it; the manual create
        // action covers that case.
        if (_requestedProduct is null || _requestedPurchaseConsumed) return _requestedPurchaseTask;
        _requestedPurchaseConsumed = true;
        return _requestedPurchaseTask = RunOperationAsync(async token =>
        {
            if (!_initialized || HasPendingPurchase || IsActivated || !PaymentComponentReady || !_purchaseEnabled)
            {
                return;
            }
            // Compared with ==. If the catalog returned a changed or missing product, the purchase
            // stops and asks the user to check it, instead of ordering at a price they did not
            // see.
            if (SelectedProduct?.Product != _requestedProduct)
            {
                Status = SelectedProduct is null
                    ? AppLanguageManager.Format(
                        "所选套餐已不可用，请重新选择套餐。",
                        "The selected plan is no longer available. Choose another plan.")
                    : AppLanguageManager.Format(
                        "套餐信息已更新，请核对当前价格和权益后再创建订单。",
                        "The plan has changed. Review its current price and benefits before creating an order.");
                return;
            }
            await CreateOrderCoreAsync(token);
        });
    }

    public Task CreateOrderAsync() => RunOperationAsync(CreateOrderCoreAsync);

    private async Task CreateOrderCoreAsync(CancellationToken token)
    {
        // The conditions are checked again inside the gate. The busy flag is ignored because
        // RunOperationAsync has just set it.
        if (!CanCreateOrderIgnoringBusy()) return;
        // A new order gets its own automatic activation attempt.
        _automaticActivationAttempted = false;

        await ObserveOperationAsync("purchase.order_created", async () =>
        {
            // SelectedProduct is non-null here, because the eligibility check above required it.
            var order = await _coordinator.CreateOrderAsync(SelectedProduct!.Product, token);
            SetOrder(order);
        });
        await ProcessOrderCoreAsync(token);
        // Processing may already have activated the order or closed it. The payment page is loaded
        // only for a payable order.
        if (CurrentOrder is { PaymentStatus: "pending", Checking: false })
        {
            await LoadPaymentCoreAsync(token);
        }
    }

    private bool CanCreateOrderIgnoringBusy() =>
        !_closing && _initialized && _purchaseEnabled && PaymentComponentReady && SelectedProduct is not null &&
        !HasPendingPurchase && !IsActivated && EligibleForNewLicense;

    public Task RefreshOrderAsync() => RunOperationAsync(token => RestoreOrderCoreAsync(token, "manual"));

    public Task ShowPaymentAsync() => RunOperationAsync(LoadPaymentCoreAsync);

    public Task RetryActivationAsync() => RunOperationAsync(token => ActivateCoreAsync(token, "retry"));

    public Task CancelOrderAsync()
        => RunOperationAsync(async token =>
        {
            // Only a pending order that the server is not checking can be cancelled.
            if (!HasPendingPurchase || CurrentOrder is not { PaymentStatus: "pending", Checking: false })
            {
                return;
            }
            await ObserveOperationAsync("purchase.order_cancelled", async () =>
            {
                var order = await _coordinator.CancelAsync(token);
                SetOrder(order);
            }, includeStage: true);
            await ProcessOrderCoreAsync(token);
            // The page is cleared after processing, so the closed order cannot stay on screen as
            // payable.
            ClearPaymentPage();
        });

    public void ReportPaymentComponentReady()
    {
        if (_closing) return;
        // Reported by the view. It enables ShowPaymentCommand and the payment-dependent checks in
        // CanCreateOrder.
        _paymentComponentReady = true;
        BrowserStatus = AppLanguageManager.Format("支付组件已就绪。", "The payment component is ready.");
        RefreshState();
    }

    public void ReportPaymentComponentUnavailable()
    {
        if (_closing) return;
        _paymentComponentReady = false;
        if (!_componentFailureReported)
        {
            // Begin and Complete are paired immediately, so one failure event is tracked even if
            // no attempt was open. Later reports skip this step.
            _componentFailureReported = true;
            BeginPaymentAttempt();
            CompletePaymentAttempt("failure",
                "component_unavailable");
        }
        // ClearPaymentPage closes any open attempt first. The error flag is set afterwards,
        // because clearing resets it.
        ClearPaymentPage();
        _paymentPageError = true;
        BrowserStatus = AppLanguageManager.Format(
            "支付组件不可用。请安装或修复 Microsoft Edge WebView2 Runtime 后重新打开；原订单已保留，已付款订单仍可重试激活。",
            "The payment component is unavailable. Install or repair Microsoft Edge WebView2 Runtime and reopen. The original order is preserved; paid orders can still retry activation.");
        RefreshState();
    }

    /// <summary>
    /// A blocked navigation is treated as a page load failure with category navigation_blocked. Any
    /// diagnostic is appended after "; ".
    /// </summary>
    public void ReportPaymentNavigationBlocked(string? diagnostic = null) => ReportPaymentPageLoadFailed(
        AppLanguageManager.Format("已阻止非支付宝页面", "Navigation outside Alipay was blocked") +
        (string.IsNullOrEmpty(diagnostic) ? "" : "; " + diagnostic),
        "navigation_blocked");

    public void ReportPaymentPageLoading()
    {
        // Ignored unless the order still awaits payment. BeginPaymentAttempt keeps the start time
        // if LoadPaymentCoreAsync already opened the attempt.
        if (_closing || !PaymentComponentReady || !IsAwaitingPayment) return;
        BeginPaymentAttempt();
        _hasPaymentPage = true;
        _paymentPageLoading = true;
        _paymentPageError = false;
        BrowserStatus = AppLanguageManager.Format("正在加载支付宝收银台…", "Loading the Alipay cashier…");
        RefreshState();
    }

    public void ReportPaymentPageLoaded()
    {
        // Requires a page to have been reported as loading, so a stray load event without a
        // matching loading report is ignored.
        if (_closing || !PaymentComponentReady || !HasPaymentPage || !IsAwaitingPayment) return;
        CompletePaymentAttempt("success", "none");
        _paymentPageLoading = false;
        _paymentPageError = false;
        BrowserStatus = AppLanguageManager.Format("支付宝收银台已加载，请核对金额后完成付款。", "The Alipay cashier is loaded. Check the amount and complete payment.");
        RefreshState();
    }

    public void ReportPaymentPageLoadFailed(string? detail = null, string errorCategory = "unknown")
    {
        if (_closing || !IsAwaitingPayment) return;
        // The attempt is closed as a failure before ClearPaymentPage runs, so the cancelled
        // outcome that clearing would track becomes a no-op.
        CompletePaymentAttempt("failure",
            PurchaseTelemetry.SafeErrorCategory(errorCategory));
        ClearPaymentPage();
        _paymentPageError = true;
        BrowserStatus = string.IsNullOrWhiteSpace(detail)
            ? AppLanguageManager.Format("支付页面未能加载，请检查网络后点击“重新加载支付页”；原订单已保留，请勿重复下单。", "The payment page could not load. Check the connection and reload the payment page. The original order is preserved; do not create another order.")
            : AppLanguageManager.Format("支付页面未能加载（{0}）。请点击“重新加载支付页”；原订单已保留，请勿重复下单。", "The payment page could not load ({0}). Reload the payment page. The original order is preserved; do not create another order.", detail);
        RefreshState();
    }

    /// <summary>
    /// Closes any open attempt as cancelled and resets the page flags. It raises no change
    /// notifications itself.
    /// </summary>
    private void ClearPaymentPage()
    {
        CompletePaymentAttempt("cancelled",
            "cancelled");
        _hasPaymentPage = false;
        _paymentPageLoading = false;
        _paymentPageError = false;
    }

    private bool IsAwaitingPayment => HasPendingPurchase &&
        CurrentOrder is { PaymentStatus: "pending", Checking: false } && !IsActivated;

    /// <summary>
    /// Used by polling. Unlike RestoreOrderCoreAsync, it tracks no telemetry event.
    /// </summary>
    private async Task RefreshOrderCoreAsync(CancellationToken token)
    {
        if (!HasPendingPurchase || IsActivated) return;
        SetOrder(await _coordinator.RefreshOrderAsync(token));
        await ProcessOrderCoreAsync(token);
    }

    private async Task RestoreOrderCoreAsync(CancellationToken token, string source)
    {
        if (!HasPendingPurchase || IsActivated) return;
        // The source ("initial" or "manual") is tracked with the restore event.
        await ObserveOperationAsync("purchase.order_restored", async () =>
        {
            SetOrder(await _coordinator.RefreshOrderAsync(token));
        }, source);
        await ProcessOrderCoreAsync(token);
    }

    private async Task ProcessOrderCoreAsync(CancellationToken token)
    {
        var order = CurrentOrder;
        if (order is null) return;
        // Any order that is no longer pending drops its payment page, so the view cannot keep
        // showing a payable QR code.
        if (order.PaymentStatus != "pending") ClearPaymentPage();

        // Refunding and checking orders stay in AwaitingPayment so polling continues, but their
        // payment page is removed.
        if (order.PaymentStatus == "refunding")
        {
            State = PurchaseUiState.AwaitingPayment;
            Status = AppLanguageManager.Format("订单正在退款，正在确认最终结果，暂不能激活；请勿再次支付。", "The order is being refunded. Confirming the final result; activation is unavailable. Do not pay again.");
            ClearPaymentPage();
            return;
        }
        if (order.Checking)
        {
            State = PurchaseUiState.AwaitingPayment;
            Status = AppLanguageManager.Format("正在确认付款或关单状态，请勿重复支付。原订单会继续保留并查询。", "Confirming payment or closure status. Do not pay again. The original order is preserved and will be checked again.");
            ClearPaymentPage();
            return;
        }
        if (order.CanActivate)
        {
            // Only the first activatable pass activates automatically. Later passes return with
            // the state unchanged, and StartPollingIfNeeded and PollAsync then stop polling.
            if (!_automaticActivationAttempted)
            {
                _automaticActivationAttempted = true;
                await ActivateCoreAsync(token, "automatic");
            }
            return;
        }
        if (order.IsTerminal)
        {
            State = PurchaseUiState.OrderClosed;
            Status = AppLanguageManager.Format("原订单已由服务器确认关闭或退款，可重新选择套餐。", "The server confirmed the original order is closed or refunded. You may select a plan again.");
            return;
        }

        // Paid orders that cannot yet be activated wait here for license delivery. Pending orders
        // get the payment instruction.
        State = PurchaseUiState.AwaitingPayment;
        Status = order.PaymentStatus switch
        {
            "paid" => AppLanguageManager.Format("已付款，正在等待授权签发；请勿再次支付。", "Payment received. Waiting for license delivery; do not pay again."),
            "refunding" => AppLanguageManager.Format("订单正在退款处理，暂不能激活。", "The order is being refunded and cannot be activated."),
            _ => AppLanguageManager.Format("请使用支付宝扫码付款，付款后自动激活。", "Scan with Alipay to pay. Activation completes automatically after payment.")
        };
    }

    private async Task ActivateCoreAsync(CancellationToken token, string source)
    {
        // Activation requires a pending record, an order that can be activated, and no prior
        // activation.
        if (!HasPendingPurchase || IsActivated || CurrentOrder?.CanActivate != true) return;
        // Poll passes run with showBusy false, so busy is set here explicitly; the finally block
        // of RunOperationAsync clears it.
        IsBusy = true;
        State = PurchaseUiState.Activating;
        Status = AppLanguageManager.Format(
            "已确认付款，正在验证并安装本机授权…",
            "Payment confirmed. Verifying and installing the license for this PC…");
        var expectedPlan = _coordinator.Pending!.ExpectedPlan;
        await ObserveOperationAsync("purchase.activation_completed", async () =>
        {
            var state = await _coordinator.ActivateAsync(token);
            // Activation is accepted only when the license is Active, the plan matches the one
            // recorded on the pending order, and the manager holds a cached license. Any mismatch
            // throws, so RunOperationAsync shows the retry-activation message.
            if (state.State != LicenseState.Active || state.Plan != expectedPlan || !_manager.HasCachedLicense)
            {
                throw new InvalidOperationException("Purchased license installation was not confirmed.");
            }

            ClearPaymentPage();
            // The coordinator's last known order is preferred; the current order is kept if there
            // is none.
            SetOrder(_coordinator.LastOrder ?? CurrentOrder);
            State = PurchaseUiState.Activated;
            Status = AppLanguageManager.Format(
                "已激活。许可证已验证并安全保存到本机。",
                "Activated. The verified license is securely saved on this PC.");
        }, source);
    }

    private async Task LoadPaymentCoreAsync(CancellationToken token)
    {
        // There is no page to load without a ready component and a pending record, and none while
        // the server is still checking the order.
        if (!PaymentComponentReady || !HasPendingPurchase || IsActivated || CurrentOrder?.Checking == true) return;
        BeginPaymentAttempt();
        try
        {
            var payment = await _coordinator.GetPaymentHtmlAsync(token);
            token.ThrowIfCancellationRequested();
            // The page is marked as loading before the event is raised, so the view's later loaded
            // or failed reports find the flags they check.
            ReportPaymentPageLoading();
            PaymentHtmlReady?.Invoke(payment);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            ReportPaymentPageLoadFailed(
                AppLanguageManager.Format(
                    "无法读取原订单付款信息",
                    "The original order's payment information could not load"),
                PurchaseTelemetry.ErrorCategory(ex));
            // After the failure is reported to the view, the rethrow lets RunOperationAsync set
            // Failed and its message.
            throw;
        }
    }

    private void SetOrder(PurchaseOrder? order)
    {
        _currentOrder = order;
        // The first time an order id is seen paid and not checking, payment_confirmed is tracked
        // and any open page attempt is closed as cancelled.
        if (order is { PaymentStatus: "paid", Checking: false } && _confirmedPaymentOrders.Add(order.Id))
        {
            PurchaseTelemetry.Track(_telemetry, "purchase.payment_confirmed",
                new Dictionary<string, object?> { ["plan"] = PurchaseTelemetry.Plan(order.Product.Plan) });
            CompletePaymentAttempt("cancelled",
                "cancelled");
        }
        // CurrentOrder has no setter, so its change is raised here.
        OnPropertyChanged(nameof(CurrentOrder));
        RefreshState();
    }

    private async Task RunOperationAsync(Func<CancellationToken, Task> action, bool showBusy = true)
    {
        // Once the window is closing, no new operation starts, and the returned task completes at
        // once.
        if (_closing) return;
        var entered = false;
        try
        {
            // The entered flag ensures that the finally block releases the gate only if it was
            // acquired; a wait cancelled by shutdown releases nothing.
            await _operationGate.WaitAsync(_shutdown.Token);
            entered = true;
            if (showBusy) IsBusy = true;
            await action(_shutdown.Token);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (ApplicationModule.LicenseServiceException ex) when (ex.ErrorCode == "purchase_quote_changed")
        {
            try
            {
                // On a quote change the catalog is reloaded and the current order is dropped
                // directly, without SetOrder, so the user must pick the updated product before
                // ordering again.
                var catalogLoaded = await LoadProductsCoreAsync(_shutdown.Token);
                // Set here too, so a quote change during initialization still leaves the window
                // usable.
                _initialized = true;
                _currentOrder = null;
                ClearPaymentPage();
                _automaticActivationAttempted = false;
                UpdateCatalogState(catalogLoaded);
                if (catalogLoaded && _purchaseEnabled)
                {
                    Status = AppLanguageManager.Format(
                        "商品报价已变化，请确认更新后的价格再创建订单。",
                        "The quote changed. Review the updated price before creating an order.");
                }
                OnPropertyChanged(nameof(CurrentOrder));
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                State = PurchaseUiState.Failed;
                Status = AppLanguageManager.Format(
                    "商品报价已变化，但更新报价未能读取。请重新加载套餐并确认价格，尚未创建付款订单。",
                    "The quote changed, but the updated catalog could not be loaded. Reload plans to review the price. No payment order was created.");
            }
        }
        catch (Exception)
        {
            // After a failure, the coordinator's last known order is adopted. A server-side
            // checking, terminal or refunding state is then shown as normal order processing
            // instead of a generic failure.
            var knownOrder = _coordinator.LastOrder;
            if (knownOrder is not null)
            {
                SetOrder(knownOrder);
            }

            if (CurrentOrder is { Checking: true } or { IsTerminal: true } or { PaymentStatus: "refunding" })
            {
                await ProcessOrderCoreAsync(_shutdown.Token);
            }
            else
            {
                State = PurchaseUiState.Failed;
                // A paid, activatable order gets the retry-activation text, so the user is told
                // not to pay twice.
                Status = CurrentOrder?.CanActivate == true
                    ? AppLanguageManager.Format(
                        "已付款，但激活尚未完成。原订单已保留，请使用“重试激活”，不要再次付款。",
                        "Payment received, but activation is incomplete. The original order is preserved. Retry activation; do not pay again.")
                    : AppLanguageManager.Format(
                        "操作未完成，请检查网络或服务状态后重试。原订单如已创建会继续保留，不会重新生成付款订单。",
                        "The operation did not complete. Check the network or service and retry. Any existing order is preserved and will be reused.");
            }
        }
        finally
        {
            // Busy is cleared and the gate released only if this call acquired it.
            if (entered)
            {
                IsBusy = false;
                _operationGate.Release();
            }
            RefreshState();
            // Runs after every operation, including poll passes. A running poll loop is not
            // duplicated, because StartPollingIfNeeded checks that _pollTask has completed.
            StartPollingIfNeeded();
        }
    }

    private void StartPollingIfNeeded()
    {
        // No polling while closing, without a pending record, after activation, for a terminal
        // order, or for an activatable order whose automatic attempt has already run.
        if (_closing || !HasPendingPurchase || IsActivated ||
            CurrentOrder is { IsTerminal: true } ||
            ((CurrentOrder?.CanActivate ?? false) && _automaticActivationAttempted) ||
            !_pollTask.IsCompleted)
            return;
        _pollTask = PollAsync();
    }

    private async Task PollAsync()
    {
        try
        {
            while (!_closing && HasPendingPurchase && !IsActivated &&
                   CurrentOrder is not { IsTerminal: true })
            {
                // Refunding orders are polled at least every 10 seconds: a 2-second interval
                // becomes 10 seconds, while a 15-second interval stays 15 seconds.
                await Task.Delay(CurrentOrder?.PaymentStatus == "refunding" &&
                    _pollInterval < TimeSpan.FromSeconds(10)
                    ? TimeSpan.FromSeconds(10)
                    : _pollInterval, _shutdown.Token);
                // Queued behind the gate like any operation; showBusy is false, so background
                // refreshes do not disable the buttons.
                await RunOperationAsync(RefreshOrderCoreAsync, showBusy: false);
                // After the automatic activation has been attempted, the loop stops and leaves the
                // retry to the user.
                if ((CurrentOrder?.CanActivate ?? false) && _automaticActivationAttempted)
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Any other exception ends the loop; unless the window is closing, the user is asked
            // to refresh manually.
            if (!_closing)
            {
                State = PurchaseUiState.Failed;
                Status = AppLanguageManager.Format(
                    "自动查询已停止，请手动刷新原订单。",
                    "Automatic checks stopped. Refresh the original order manually.");
            }
        }
    }

    private void RefreshState()
    {
        // Raises every computed property and each command's CanExecute. Bindings re-read
        // EligibleForNewLicense through these properties, so the license manager is re-evaluated
        // on each call.
        foreach (var name in new[]
                 {
                     nameof(CanCreateOrder), nameof(IsPlanSelectionEnabled), nameof(HasPendingPurchase),
                     nameof(IsActivated), nameof(OrderIdText), nameof(OrderStatusText), nameof(AvailabilityText),
                     nameof(PaymentComponentReady), nameof(HasPaymentPage),
                     nameof(ShowPaymentPlaceholder), nameof(StatusBackground), nameof(HasProducts),
                     nameof(ShowCatalogPlaceholder), nameof(CatalogPlaceholderText), nameof(CatalogStatus),
                     nameof(ShowCatalogStatus), nameof(IsPaymentPageLoading), nameof(PaymentPlaceholderText),
                     nameof(OrderSummary), nameof(CheckoutStatus), nameof(ShowRefundPolicy),
                     nameof(ShowCreateOrderAction), nameof(ShowReloadProductsAction),
                     nameof(ShowRefreshOrderAction), nameof(ShowRetryActivationAction),
                     nameof(ShowCancelOrderAction), nameof(ShowOrderActions),
                     nameof(ShowReloadPaymentAction), nameof(ShowPaymentError), nameof(ShowPaymentLabel)
                 })
        {
            OnPropertyChanged(name);
        }
        CreateOrderCommand.NotifyCanExecuteChanged();
        ReloadProductsCommand.NotifyCanExecuteChanged();
        RefreshOrderCommand.NotifyCanExecuteChanged();
        ShowPaymentCommand.NotifyCanExecuteChanged();
        RetryActivationCommand.NotifyCanExecuteChanged();
        CancelOrderCommand.NotifyCanExecuteChanged();
    }

    public ValueTask DisposeAsync()
    {
        // Runs once; later calls wrap the same task. _closing is set first, so Report methods and
        // new operations become no-ops before the token is cancelled.
        if (_disposeTask is null)
        {
            _closing = true;
            CompletePaymentAttempt("cancelled",
                "cancelled");
            // purchase.closed is tracked only when purchase.opened was, with the stage and time
            // since opening.
            if (_telemetryOpened)
            {
                PurchaseTelemetry.Track(_telemetry, "purchase.closed",
                    new Dictionary<string, object?>
                    {
                        ["plan"] = TelemetryPlan,
                        ["stage"] = TelemetryStage,
                        ["durationMs"] = PurchaseTelemetry.ElapsedMilliseconds(_openedAt)
                    });
            }
            _shutdown.Cancel();
            OnPropertyChanged(nameof(IsClosing));
            RefreshState();
            _disposeTask = DisposeCoreAsync();
        }
        return new ValueTask(_disposeTask);
    }

    private async Task DisposeCoreAsync()
    {
        // Waits for initialization, polling, the requested purchase and every command's execution
        // task.
        await Task.WhenAll(_initializeTask ?? Task.CompletedTask, _pollTask, _requestedPurchaseTask,
            CreateOrderCommand.ExecutionTask, ReloadProductsCommand.ExecutionTask, RefreshOrderCommand.ExecutionTask,
            ShowPaymentCommand.ExecutionTask, RetryActivationCommand.ExecutionTask, CancelOrderCommand.ExecutionTask);
        // Acquiring the gate once more confirms no operation still holds it before the gate and
        // the token source are disposed.
        await _operationGate.WaitAsync();
        _operationGate.Release();
        _operationGate.Dispose();
        _shutdown.Dispose();
        PaymentHtmlReady = null;
    }

    /// <summary>
    /// Uses the same product precedence as the order; with no product at all, default(LicensePlan)
    /// is mapped.
    /// </summary>
    private string TelemetryPlan => PurchaseTelemetry.Plan(
        (CurrentOrder?.Product ?? _coordinator.Pending?.Product ?? _requestedProduct)?.Plan ?? default(LicensePlan));

    /// <summary>
    /// Activation states come first, then the order's payment status. Without an order the stage is
    /// initializing, failed or ready, depending on State.
    /// </summary>
    private string TelemetryStage => IsActivated
        ? "activated"
        : State == PurchaseUiState.Activating
            ? "activating"
            : CurrentOrder?.PaymentStatus switch
            {
                "paid" => "paid",
                "pending" => "awaiting_payment",
                "refunding" => "refunding",
                "closed" or "refunded" => "closed",
                _ => !_initialized
                    ? "initializing"
                    : State is PurchaseUiState.Failed or PurchaseUiState.OrderClosed
                        ? "failed"
                        : "ready"
            };

    /// <summary>
    /// Runs the action and always tracks one event with its outcome and duration, rethrowing any
    /// failure. order_created takes its plan from the selection, because no order exists yet.
    /// </summary>
    private async Task ObserveOperationAsync(string eventName, Func<Task> action,
        string? source = null, bool includeStage = false)
    {
        var started = Stopwatch.GetTimestamp();
        string plan = eventName == "purchase.order_created"
            ? PurchaseTelemetry.Plan(SelectedProduct?.Product.Plan ?? default(LicensePlan))
            : TelemetryPlan;
        string outcome = "success";
        string errorCategory = "none";
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Counted as cancelled only for shutdown cancellation; any other exception, including
            // a timeout's cancellation, is a failure.
            outcome = ex is OperationCanceledException && _shutdown.IsCancellationRequested
                ? "cancelled" : "failure";
            errorCategory = PurchaseTelemetry.ErrorCategory(ex);
            throw;
        }
        finally
        {
            var values = new Dictionary<string, object?>
            {
                ["plan"] = plan == "none" ? TelemetryPlan : plan,
                ["outcome"] = outcome,
                ["errorCategory"] = errorCategory,
                ["durationMs"] = PurchaseTelemetry.ElapsedMilliseconds(started)
            };
            // Source and stage are added only when requested, so each event carries only the keys
            // it uses.
            if (source is not null) values["source"] = source;
            if (includeStage) values["stage"] = TelemetryStage;
            PurchaseTelemetry.Track(_telemetry, eventName, values);
        }
    }

    private void BeginPaymentAttempt()
    {
        // An attempt already open keeps its original start time, so the duration covers the whole
        // attempt, from fetching the HTML to the page load.
        if (_paymentAttemptOpen) return;
        _paymentAttemptOpen = true;
        _paymentAttemptStarted = Stopwatch.GetTimestamp();
    }

    private void CompletePaymentAttempt(string outcome, string errorCategory)
    {
        // With no open attempt this does nothing. The loaded, failed, cleared, paid and dispose
        // paths therefore track the attempt at most once between them.
        if (!_paymentAttemptOpen) return;
        _paymentAttemptOpen = false;
        PurchaseTelemetry.Track(_telemetry, "purchase.payment_page_loaded",
            new Dictionary<string, object?>
            {
                ["plan"] = TelemetryPlan,
                ["outcome"] = outcome,
                ["errorCategory"] = errorCategory,
                ["durationMs"] = PurchaseTelemetry.ElapsedMilliseconds(_paymentAttemptStarted)
            });
    }
}
