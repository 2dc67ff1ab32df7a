/*
 * Presents and drives a license-center screen. It mirrors the license manager's snapshot into
 * bindable text, color and visibility properties, runs the trial, activation, refresh,
 * deactivation, clear and offline operations, and loads a purchase catalog for the plan cards.
 * Snapshot changes arrive through the manager's SnapshotChanged event and are moved onto the UI
 * dispatcher. RefreshSnapshot then raises property changes, rebuilds the capability rows and
 * re-evaluates every command. Each license operation goes through RunAsync, which blocks
 * overlapping runs with IsBusy, turns failures into status text and telemetry, and refreshes the
 * view afterwards. A one-second timer keeps the trial countdown current, and Dispose cancels
 * catalog loads, stops the timer and unsubscribes from the manager.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// Dispose must be called when the view closes, because the constructor subscribes to the manager's
/// SnapshotChanged event and starts a timer that runs until it is stopped.
/// </summary>
public sealed class LicenseCenterViewModel : BindableBase, IDisposable
{
    private readonly LicenseManager _manager;
    private readonly ITelemetryService _telemetry;
    private readonly PurchaseCoordinator _purchaseCoordinator;
    /// <summary>
    /// Starts empty, so ActivateCommand stays disabled until at least eight non-space characters
    /// have been entered.
    /// </summary>
    private string _activationCode = "";
    private bool _isBusy;
    private bool _releaseExistingDevice;
    private bool _showOfflineActivation;
    private string _operationStatus = "";
    private bool _disposed;
    private bool _purchaseCatalogLoading;
    private bool _purchaseCatalogEnabled;
    /// <summary>
    /// Set when loading the pending order throws, so the recovery panel stays visible even though
    /// no pending order is known.
    /// </summary>
    private bool _pendingLoadFailed;
    /// <summary>
    /// Makes sure that ReportOpened sends license.opened at most once for each instance.
    /// </summary>
    private bool _openedReported;
    /// <summary>
    /// Holds the first catalog product for each plan. It stays null before a load, during a load,
    /// after a failed load, or when the catalog offers no product for that plan. A null here
    /// disables the matching buy button.
    /// </summary>
    private PurchaseProductOption? _monthlyProduct;
    private PurchaseProductOption? _annualProduct;
    private PurchaseProductOption? _perpetualProduct;
    /// <summary>
    /// Starts with the loading text, so the plan cards show a loading state before the first
    /// catalog load begins.
    /// </summary>
    private string _catalogStatus = AppLanguageManager.Format("正在读取套餐价格…", "Loading plan prices…");
    private readonly DispatcherTimer _trialTimer;
    /// <summary>
    /// Cancelled in Dispose. Its token is passed to both catalog calls, so loads still running stop
    /// when the view goes away.
    /// </summary>
    private readonly CancellationTokenSource _purchaseCatalogShutdown = new();

    public LicenseCenterViewModel(LicenseManager manager, ITelemetryService? telemetry = null, PurchaseCoordinator? purchaseCoordinator = null)
    {
        _manager = manager;
        // Without an injected service, a no-op telemetry instance is used, so every Track call
        // further down can run without a null check.
        _telemetry = telemetry ?? NullTelemetryService.Instance;
        _purchaseCoordinator = purchaseCoordinator ?? LicenseRuntime.CreatePurchaseCoordinator(manager);
        // This subscription keeps the view model reachable from the manager until Dispose removes
        // it.
        _manager.SnapshotChanged += OnSnapshotChanged;
        // Each CanExecute predicate reads live state. The commands only update when
        // NotifyCanExecuteChanged is raised, which RefreshCommands does after every busy change
        // and every snapshot change.
        StartTrialCommand = new AsyncCommand(StartTrialAsync, () =>
            !IsBusy && VerificationConfigured && OnlineActivationConfigured && ShowStartTrial);
        ActivateCommand = new AsyncCommand(ActivateAsync, () =>
            !IsBusy && VerificationConfigured && ActivationCode.Trim().Length >= 8);
        RefreshCommand = new AsyncCommand(RefreshAsync, () =>
            !IsBusy && HasLicense && OnlineActivationConfigured);
        DeactivateCommand = new AsyncCommand(DeactivateAsync, () =>
            !IsBusy && HasLicense && OnlineActivationConfigured);
        ClearLocalCommand = new AsyncCommand(ClearLocalAsync, () =>
            !IsBusy && HasLicense);
        ReloadPurchaseProductsCommand = new AsyncCommand(LoadPurchaseProductsAsync, () =>
            !_disposed && !_purchaseCatalogLoading && !IsBusy);
        // The countdown depends on the current time as well as on the snapshot, so it is re-raised
        // every second. When the trial runs out, the title, the description and the start-trial
        // button all switch over without waiting for a snapshot event.
        _trialTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _trialTimer.Tick += (_, _) =>
        {
            OnPropertyChanged(nameof(TrialRemainingText));
            OnPropertyChanged(nameof(TrialTitle));
            OnPropertyChanged(nameof(TrialDescription));
            OnPropertyChanged(nameof(ShowStartTrial));
            StartTrialCommand.NotifyCanExecuteChanged();
        };
        _trialTimer.Start();
        // The initial refresh fills the capability rows and sets every command's enabled state
        // before the view first binds.
        RefreshSnapshot();
    }

    public AsyncCommand ActivateCommand { get; }
    public AsyncCommand StartTrialCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand DeactivateCommand { get; }
    public AsyncCommand ClearLocalCommand { get; }
    public AsyncCommand ReloadPurchaseProductsCommand { get; }
    public ObservableCollection<LicenseCapabilityRow> Capabilities { get; } = [];
    public PurchaseCoordinator PurchaseCoordinator => _purchaseCoordinator;
    public bool CanPurchase => !_disposed && !IsBusy && VerificationConfigured
        && _purchaseCoordinator.IsConfigured;

    public PurchaseProductOption? MonthlyProduct => _monthlyProduct;
    public PurchaseProductOption? AnnualProduct => _annualProduct;
    public PurchaseProductOption? PerpetualProduct => _perpetualProduct;
    public string MonthlyPrice => MonthlyProduct?.Price ?? "—";
    public string AnnualPrice => AnnualProduct?.Price ?? "—";
    public string PerpetualPrice => PerpetualProduct?.Price ?? "—";
    public string MonthlyDetails => MonthlyProduct?.Details ?? PlanUnavailableLabel;
    public string AnnualDetails => AnnualProduct?.Details ?? PlanUnavailableLabel;
    public string PerpetualDetails => PerpetualProduct?.Details ?? PlanUnavailableLabel;

    /// <summary>
    /// When a plan has no product, this label tells a load still in progress apart from a plan that
    /// is unavailable.
    /// </summary>
    private string PlanUnavailableLabel => _purchaseCatalogLoading
        ? AppLanguageManager.Format("正在读取套餐…", "Loading plan…")
        : AppLanguageManager.Format("套餐暂不可用", "Plan unavailable");

    /// <summary>
    /// Both conditions must hold: the plan must be a paid plan, and the state must still allow use.
    /// For example, Annual in GracePeriod counts, while Annual in Expired does not, and neither
    /// does a Trial that is Active.
    /// </summary>
    private bool HasUsablePaidLicense =>
        _manager.Snapshot.Plan is LicensePlan.Monthly or LicensePlan.Annual or LicensePlan.Perpetual
        && _manager.Snapshot.State is LicenseState.Active or LicenseState.GracePeriod or LicenseState.OfflineUntilExpiry;

    /// <summary>
    /// Buying is blocked while the catalog loads, when the server has disabled sales, when a usable
    /// paid license already exists, when the license failed validation, or when an unfinished order
    /// exists. A pending order has to be restored instead of being bought again.
    /// </summary>
    private bool CanBuyPlans =>
        CanPurchase
        && !_purchaseCatalogLoading
        && _purchaseCatalogEnabled
        && !HasUsablePaidLicense
        && _manager.Snapshot.State != LicenseState.InvalidOrTampered
        && _purchaseCoordinator.Pending == null;

    public bool CanBuyMonthly => CanBuyPlans && MonthlyProduct != null;
    public bool CanBuyAnnual => CanBuyPlans && AnnualProduct != null;
    public bool CanBuyPerpetual => CanBuyPlans && PerpetualProduct != null;
    /// <summary>
    /// The button for the plan the PC already holds shows the current-plan label instead of a buy
    /// label. Because CanBuyPlans is false at that point, the button is also disabled.
    /// </summary>
    public string MonthlyPurchaseLabel => IsCurrentPlan(LicensePlan.Monthly)
        ? CurrentPlanLabel : AppLanguageManager.Format("购买月度", "Buy Monthly");
    public string AnnualPurchaseLabel => IsCurrentPlan(LicensePlan.Annual)
        ? CurrentPlanLabel : AppLanguageManager.Format("购买年度", "Buy Annual");
    public string PerpetualPurchaseLabel => IsCurrentPlan(LicensePlan.Perpetual)
        ? CurrentPlanLabel : AppLanguageManager.Format("购买永久版", "Buy Perpetual");
    private bool IsCurrentPlan(LicensePlan plan) => HasUsablePaidLicense && _manager.Snapshot.Plan == plan;
    private string CurrentPlanLabel => AppLanguageManager.Format("当前授权", "Current Plan");
    public string RestorePurchaseLabel => AppLanguageManager.Format("继续付款 / 恢复激活", "Continue Payment / Activation");
    public string ReloadPlansLabel => AppLanguageManager.Format("刷新套餐", "Refresh Plans");
    public string CatalogStatus => _catalogStatus;
    public bool ShowCatalogStatus => !string.IsNullOrEmpty(CatalogStatus);
    public string PurchaseTitle => AppLanguageManager.Format("购买并激活", "Purchase and Activate");
    public string PurchaseSummary => AppLanguageManager.Format(
        "选择适合的授权期限，绑定当前电脑；付款后自动激活。", "Choose a license term for this PC. Activation completes after payment.");
    /// <summary>
    /// Picks one of three hints. A pending order takes priority, then the text differs depending on
    /// whether the PC already holds a usable paid license.
    /// </summary>
    public string PurchaseHint => _purchaseCoordinator.Pending == null
        ? (!HasUsablePaidLicense
            ? AppLanguageManager.Format(
                "选择套餐后在软件内使用支付宝付款，到账后自动激活本机；不自动续费。已有订单可直接恢复。",
                "Choose a plan and pay with Alipay in the app to activate this PC automatically. No automatic renewal. Existing orders can be restored.")
            : AppLanguageManager.Format(
                "本机已有有效正式授权。本版暂不提供续费或升级；已付款订单仍可恢复激活。",
                "This PC already has a paid license. Renewal and upgrades are not available; paid orders can still be restored."))
        : AppLanguageManager.Format("已有待完成订单，请恢复原订单继续付款或激活，无需重复购买。",
            "An unfinished order exists. Restore it to continue payment or activation without purchasing again.");
    public string AboutDescription => AppLanguageManager.Format(
        "工业 Modbus 主站调试、诊断与监控工具",
        "Modbus master for industrial testing, diagnostics and monitoring");
    /// <summary>
    /// Keeps only the numeric part of the informational version. For example, "2.3.1-beta+abc123"
    /// is split at '+' and '-', leaving "2.3.1".
    /// </summary>
    public string CompactVersion => AppLanguageManager.Format(
        "版本 {0}",
        "Version {0}",
        ProductVersion.Split('+', '-')[0]);
    /// <summary>
    /// The expiry is only appended for a usable paid license. Trials and invalid states show the
    /// plan name alone.
    /// </summary>
    public string LicenseSummary => HasUsablePaidLicense
        ? AppLanguageManager.Format("{0} · {1}", "{0} · {1}", AppLanguageManager.T(PlanText), AppLanguageManager.T(ExpiryText))
        : AppLanguageManager.T(PlanText);
    public bool ShowTrialBanner => !HasUsablePaidLicense;
    /// <summary>
    /// The start-trial option is only offered in the Unactivated state. A trial that has already
    /// been claimed moves the snapshot out of that state.
    /// </summary>
    public bool ShowStartTrial => ShowTrialBanner && _manager.Snapshot.State == LicenseState.Unactivated;
    /// <summary>
    /// A trial counts as ended either when the state says Expired or when its expiry time has
    /// passed. A null ExpiresAt makes the lifted comparison false, so the state check alone
    /// decides.
    /// </summary>
    private bool TrialExpired => _manager.Snapshot.Plan == LicensePlan.Trial
        && (_manager.Snapshot.State == LicenseState.Expired
            || _manager.Snapshot.ExpiresAt <= DateTimeOffset.UtcNow);
    public string TrialTitle => TrialExpired
        ? AppLanguageManager.Format("试用已结束", "Your trial has ended")
        : _manager.Snapshot.Plan == LicensePlan.Trial ? TrialRemainingText
        : AppLanguageManager.Format("7 天全功能试用", "7-day full-feature trial");
    /// <summary>
    /// Goes through four cases in order: trial ended, trial running (shows the expiry), no license
    /// yet (explains the trial), and anything else, which is an unusable license.
    /// </summary>
    public string TrialDescription => TrialExpired
        ? AppLanguageManager.Format("选择下方套餐，继续使用全部功能。", "Choose a plan below to continue using all features.")
        : _manager.Snapshot.Plan == LicensePlan.Trial
            ? AppLanguageManager.Format("到期时间：{0} · 每台电脑仅可领取一次，不自动续费。", "Expires: {0} · One trial per PC. No automatic renewal.", ExpiryText)
            : _manager.Snapshot.State == LicenseState.Unactivated
                ? AppLanguageManager.Format("每台电脑一次，联网领取或恢复；重装软件不会重置试用期。",
                    "One trial per PC. Connect to claim or restore it; reinstalling does not reset the trial.")
                : AppLanguageManager.Format("当前授权不可用，请购买新授权或联系支持。",
                    "This license is unavailable. Purchase a new license or contact support.");
    public string StartTrialLabel => AppLanguageManager.Format("免费试用 7 天", "Try Free for 7 Days");
    public bool HasPendingPurchase => _purchaseCoordinator.Pending != null;
    /// <summary>
    /// The recovery panel also appears after a failed pending-order read. In that case an unpaid or
    /// unactivated order may exist but is not known here.
    /// </summary>
    public bool ShowPurchaseRecovery => HasPendingPurchase || _pendingLoadFailed;
    public string PendingPurchaseDescription => _pendingLoadFailed
        ? AppLanguageManager.Format(
            "原订单暂未读取成功，请尝试恢复或联系支持，避免重复购买。",
            "The original order could not be read. Try restoring it or contact support before purchasing again.")
        : AppLanguageManager.Format(
            "已有未完成订单，请继续付款或恢复激活，无需重复购买。",
            "You have an unfinished order. Continue payment or activation without purchasing again.");
    public string PlanSectionTitle => AppLanguageManager.Format("选择适合你的授权", "Choose your license");
    public string SharedBenefits => AppLanguageManager.Format(
        "全功能 · 绑定 1 台电脑 · 付款后自动激活 · 不自动续费",
        "All features · 1 PC · Activates after payment · No automatic renewal");
    public bool ShowPaidLicenseNote => HasUsablePaidLicense;
    public string PaidLicenseNote => AppLanguageManager.Format(
        "当前电脑已激活，暂不提供续费与套餐升级。",
        "This PC is activated. Renewals and plan upgrades are not yet available.");

    /// <summary>
    /// Only applies once sales are enabled and at least one loaded product carries the exact policy
    /// version tag. While products are still loading, or with no products, the general refund text
    /// is shown.
    /// </summary>
    public bool RefundPolicyActive => _purchaseCatalogEnabled && new[] { MonthlyProduct, AnnualProduct, PerpetualProduct }
        .Where(option => option is not null).Any(option => option!.Product.RefundPolicyVersion == "refund_80_7d_v1");

    public string RefundPolicySummary => RefundPolicyActive
        ? AppLanguageManager.Format(
            "新购授权：付款后 7 天内可申请退款，退实付金额的 80%，20% 不退。退款后授权作废。",
            "New licenses: request a refund within 7 days of payment. 80% is refunded; 20% is retained. The license is revoked after refund.")
        : AppLanguageManager.Format(
            "退款按购买时约定处理，详情请联系支持。",
            "Refunds follow the terms agreed at purchase. Contact support for details.");

    /// <summary>
    /// Only the first paragraph depends on RefundPolicyActive. The rule paragraph and the contact
    /// paragraph are always appended, separated by blank lines.
    /// </summary>
    public string RefundPolicyDetails =>
        (RefundPolicyActive
            ? AppLanguageManager.Format(
                "适用于标有本政策的新购月度、年度和永久授权，已激活也可申请。历史订单按购买时原约定处理。",
                "Applies to new monthly, annual and perpetual licenses sold with this policy, including activated licenses. Earlier orders retain their original terms.")
            : AppLanguageManager.Format(
                "以下为新购授权退款政策，待服务端启用；当前订单仍按购买时约定处理。",
                "The following policy for new licenses is awaiting server activation. Current orders retain the terms agreed at purchase."))
        + "\n\n" + AppLanguageManager.Format(
            "从付款成功起 168 小时内提交申请，以申请提交时间为准。按订单实际支付金额退还 80%，剩余 20% 不予退还。退款原路退回，成功后对应授权作废。",
            "Submit your request within 168 hours of successful payment; the submission time determines eligibility. We refund 80% of the amount paid and retain 20%. Refunds return to the original payment method and revoke the associated license.")
        + "\n\n" + AppLanguageManager.Format(
            "请通过下方“问题反馈”联系客服申请。7 天试用与退款期限独立；超过期限不适用此自愿退款政策。本政策不影响法定权利；依法应全额退款的情形按法律规定处理。",
            "Use Feedback below to request a refund through support. The 7-day trial is separate from the refund period. This voluntary policy does not apply after the deadline and does not affect statutory rights; legally required full refunds remain available.");
    public string RefundPolicyTitle => AppLanguageManager.Format("退款政策", "Refund policy");
    public string CopyVersionLabel => AppLanguageManager.Format("复制版本信息", "Copy Version Info");
    public bool ShowOperationStatus => !string.IsNullOrWhiteSpace(OperationStatus);

    /// <summary>
    /// Maps a lowercase plan key to its product, but only while that plan's buy button would be
    /// enabled. For example, "annual" returns null while a pending order exists, and any unknown
    /// key also returns null.
    /// </summary>
    public PurchaseProduct? GetPurchasableProduct(string plan) => plan switch
    {
        "monthly" when CanBuyMonthly => MonthlyProduct?.Product,
        "annual" when CanBuyAnnual => AnnualProduct?.Product,
        "perpetual" when CanBuyPerpetual => PerpetualProduct?.Product,
        _ => null
    };

    /// <summary>
    /// Reports at most once and never after disposal. The source is narrowed to known values, so a
    /// call with "menu" is recorded as "unknown".
    /// </summary>
    public void ReportOpened(string source = "unknown")
    {
        if (_disposed || _openedReported) return;
        _openedReported = true;
        PurchaseTelemetry.Track(_telemetry, "license.opened", new Dictionary<string, object?>
        {
            ["source"] = source is "about" or "activation" ? source : "unknown",
            ["plan"] = PurchaseTelemetry.Plan(_manager.Snapshot.Plan)
        });
    }

    /// <summary>
    /// Returns at once after disposal or while another load is running. A load started at the same
    /// time is dropped, not queued.
    /// </summary>
    public async Task LoadPurchaseProductsAsync()
    {
        if (_disposed || _purchaseCatalogLoading) return;
        // This raw Stopwatch timestamp is later turned into the elapsed time reported in the
        // catalog telemetry.
        long started = Stopwatch.GetTimestamp();
        string outcome = "success";
        string? errorCategory = "none";
        int count = 0;
        var token = _purchaseCatalogShutdown.Token;
        _purchaseCatalogLoading = true;
        _purchaseCatalogEnabled = false;
        // The previous products are cleared before the request, so cards never show stale prices
        // from an earlier load alongside a new status.
        _monthlyProduct = _annualProduct = _perpetualProduct = null;
        _catalogStatus = AppLanguageManager.Format("正在读取套餐价格…", "Loading plan prices…");
        // Raised here, before the first await, so the UI switches to the loading labels and
        // disables the buy and reload buttons straight away.
        RefreshPurchaseCards();
        try
        {
            // The pending order is loaded first, because CanBuyPlans depends on Pending. If this
            // load fails, the flag is set and the exception is rethrown, so the product request is
            // skipped and the outer handler reports the failure.
            try
            {
                await _purchaseCoordinator.LoadPendingAsync(token);
                _pendingLoadFailed = false;
            }
            catch { _pendingLoadFailed = true; throw; }
            var catalog = await _purchaseCoordinator.GetProductsAsync(token);
            // If Dispose cancels the token while GetProductsAsync is finishing, this check stops
            // the catalog from being applied to a disposed view model.
            token.ThrowIfCancellationRequested();
            count = catalog.Products.Count;
            // Only the first product of each plan is kept. Any further products with the same plan
            // are ignored, but they still count toward the telemetry count.
            _monthlyProduct = catalog.Products
                .Where(p => p.Plan == LicensePlan.Monthly)
                .Select(p => new PurchaseProductOption(p))
                .FirstOrDefault();
            _annualProduct = catalog.Products
                .Where(p => p.Plan == LicensePlan.Annual)
                .Select(p => new PurchaseProductOption(p))
                .FirstOrDefault();
            _perpetualProduct = catalog.Products
                .Where(p => p.Plan == LicensePlan.Perpetual)
                .Select(p => new PurchaseProductOption(p))
                .FirstOrDefault();
            _purchaseCatalogEnabled = catalog.Enabled;
            // Status text: disabled sales take priority over an empty product list. An enabled
            // catalog with products clears the status, which hides the status line.
            _catalogStatus = !catalog.Enabled
                ? AppLanguageManager.Format(
                    "在线购买暂未开放，原订单仍可恢复。",
                    "Online purchasing is unavailable. Existing orders can still be restored.")
                : catalog.Products.Count == 0
                    ? AppLanguageManager.Format("暂无可购买套餐，请稍后刷新。",
                        "No plans available. Refresh later.")
                    : "";
        }
        catch (OperationCanceledException) when (_disposed)
        {
            outcome = "cancelled"; errorCategory = "cancelled"; return;
        }
        catch (Exception ex)
        {
            outcome = "failure"; errorCategory = PurchaseTelemetry.ErrorCategory(ex);
            // After disposal the status is left unchanged, because nothing is bound to it any
            // more.
            if (!_disposed)
                _catalogStatus = AppLanguageManager.Format(
                    "套餐价格读取失败，请检查网络后刷新；原订单仍可恢复。",
                    "Plan prices could not load. Check the connection and refresh; existing orders can still be restored.");
        }
        finally
        {
            // Sent for every outcome, including the cancelled one. The product count is clamped,
            // so a catalog of 150 products is reported as 100.
            PurchaseTelemetry.Track(_telemetry, "purchase.catalog_loaded", new Dictionary<string, object?>
            {
                ["source"] = "license_center", ["outcome"] = outcome, ["errorCategory"] = errorCategory,
                ["durationMs"] = PurchaseTelemetry.ElapsedMilliseconds(started), ["count"] = Math.Clamp(count, 0, 100)
            });
            // The loading flag is reset before the cards are refreshed, so CanBuyPlans and the
            // reload command are evaluated as not loading.
            _purchaseCatalogLoading = false;
            if (!_disposed) RefreshPurchaseCards();
        }
    }

    /// <summary>
    /// Raises change notifications for every property derived from the catalog, the pending order
    /// or the busy state. It also re-evaluates the reload command, which reads the loading flag.
    /// </summary>
    public void RefreshPurchaseCards()
    {
        string[] names = [
            nameof(MonthlyProduct), nameof(AnnualProduct), nameof(PerpetualProduct),
            nameof(MonthlyPrice), nameof(AnnualPrice), nameof(PerpetualPrice),
            nameof(MonthlyDetails), nameof(AnnualDetails), nameof(PerpetualDetails),
            nameof(CanBuyMonthly), nameof(CanBuyAnnual), nameof(CanBuyPerpetual),
            nameof(CatalogStatus), nameof(ShowCatalogStatus), nameof(PurchaseHint),
            nameof(MonthlyPurchaseLabel), nameof(AnnualPurchaseLabel), nameof(PerpetualPurchaseLabel),
            nameof(HasPendingPurchase), nameof(ShowPurchaseRecovery), nameof(PendingPurchaseDescription),
            nameof(RefundPolicyActive), nameof(RefundPolicySummary), nameof(RefundPolicyDetails)
        ];
        foreach (string property in names) OnPropertyChanged(property);
        ReloadPurchaseProductsCommand.NotifyCanExecuteChanged();
    }

    public string ActivationCode
    {
        get => _activationCode;
        // The activate command's predicate depends on this code, so it is re-evaluated only when
        // the value really changes.
        set { if (Set(ref _activationCode, value)) ActivateCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>
    /// Every command and every purchase card reads IsBusy, so each actual change refreshes all of
    /// them.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) RefreshCommands(); } }
    public bool ReleaseExistingDevice { get => _releaseExistingDevice; set => Set(ref _releaseExistingDevice, value); }
    public bool ShowOfflineActivation { get => _showOfflineActivation; private set => Set(ref _showOfflineActivation, value); }
    public string OperationStatus
    {
        get => _operationStatus;
        // ShowOperationStatus is derived from this text, so it is raised together with it.
        private set { if (Set(ref _operationStatus, value)) OnPropertyChanged(nameof(ShowOperationStatus)); }
    }

    /// <summary>
    /// Only sets the status text. Copying to the clipboard is done by the caller, which reports
    /// whether it worked.
    /// </summary>
    public void ReportVersionCopy(bool succeeded)
    {
        OperationStatus = succeeded
            ? AppLanguageManager.Format("版本信息已复制。", "Version information copied.")
            : AppLanguageManager.Format("暂时无法访问剪贴板，请重试。", "The clipboard is unavailable. Please try again.");
    }

    public string StateText => StateName(_manager.Snapshot.State);
    public string PlanText => PlanName(_manager.Snapshot.Plan);
    /// <summary>
    /// A running or ended trial with a known expiry shows the countdown. Any other case shows the
    /// general trial explanation.
    /// </summary>
    public string TrialRemainingText => _manager.Snapshot.Plan == LicensePlan.Trial && _manager.Snapshot.ExpiresAt is { } expiry
        ? FormatTrialRemaining(expiry)
        : AppLanguageManager.T("每台电脑仅可试用一次，连续 7 天，开放全部功能，不限制设备数量。");

    /// <summary>
    /// Whole days, hours and minutes of the remaining time are shown, and seconds are dropped. For
    /// example, 2 days 5 hours 30 minutes 45 seconds becomes "2d 5h 30m". At zero or less, the
    /// ended message is returned.
    /// </summary>
    internal static string FormatTrialRemaining(DateTimeOffset expiry)
    {
        var remaining = expiry - DateTimeOffset.UtcNow;
        return remaining > TimeSpan.Zero
            ? AppLanguageManager.Format(
                "试用剩余 {0} 天 {1} 小时 {2} 分钟",
                "Trial remaining: {0}d {1}h {2}m",
                remaining.Days, remaining.Hours, remaining.Minutes)
            : AppLanguageManager.T("试用已结束，请激活正式版。");
    }
    /// <summary>
    /// A perpetual plan has no expiry date to show. Other plans show the expiry in local time, or a
    /// dash when there is no expiry.
    /// </summary>
    public string ExpiryText => _manager.Snapshot.Plan == LicensePlan.Perpetual
        ? "当前大版本永久有效"
        : _manager.Snapshot.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—";
    public string GraceText => _manager.Snapshot.GraceEndsAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—";
    public string ReasonText => string.IsNullOrWhiteSpace(_manager.Snapshot.Reason) ? "授权状态正常。" : _manager.Snapshot.Reason!;
    public string LicenseIdText => string.IsNullOrWhiteSpace(_manager.Snapshot.LicenseId) ? "—" : _manager.Snapshot.LicenseId!;
    /// <summary>
    /// Tries the entry assembly's informational version first, then the executing assembly's
    /// version number, then a fixed fallback text.
    /// </summary>
    public string ProductVersion => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "未知";
    public string MaskedLicenseId
    {
        get
        {
            // A null or blank id shows a dash. Ids of up to 8 characters are fully hidden. Longer
            // ids keep their first and last four characters, so "ABCD1234EFGH" becomes
            // "ABCD-****-EFGH".
            string value = _manager.Snapshot.LicenseId ?? "";
            if (string.IsNullOrWhiteSpace(value)) return "—";
            return value.Length <= 8 ? "****" : $"{value[..4]}-****-{value[^4..]}";
        }
    }
    public string DeviceName => _manager.DeviceIdentity.DeviceName;
    public string DeviceBindingDisplay
    {
        get
        {
            string value = _manager.DeviceIdentity.DeviceBindingHash;
            // Values longer than 20 characters keep their first and last ten characters around an
            // ellipsis. A 64-character hash is therefore shown as 21 characters.
            return value.Length <= 20 ? value : $"{value[..10]}…{value[^10..]}";
        }
    }
    public bool OnlineActivationConfigured => _manager.OnlineActivationConfigured;
    public string OnlineServiceText => OnlineActivationConfigured
        ? "在线激活服务已配置"
        : AppLanguageManager.Format(
            "在线服务暂不可用，请稍后重试或联系支持。",
            "Online service is unavailable. Try again later or contact support.");
    public bool VerificationConfigured => _manager.LicenseVerificationConfigured;
    public string VerificationText => VerificationConfigured
        ? "许可证签名公钥已配置"
        : "尚未配置许可证签名公钥";
    public bool HasLicense => _manager.HasCachedLicense;
    /// <summary>
    /// True for every state in which the user must act before the license can be used. Active,
    /// grace and offline states are excluded.
    /// </summary>
    public bool NeedsActivation => _manager.Snapshot.State is LicenseState.Unactivated
        or LicenseState.Expired or LicenseState.Revoked
        or LicenseState.DeviceMismatch or LicenseState.InvalidOrTampered;
    /// <summary>
    /// Active, the grace and offline pair, and Unactivated each get their own color. Every other
    /// state falls to the default color pair, and StateForeground below follows the same grouping.
    /// </summary>
    public string StateBackground => _manager.Snapshot.State switch
    {
        LicenseState.Active => "#E5F5ED",
        LicenseState.GracePeriod or LicenseState.OfflineUntilExpiry => "#FFF4D6",
        LicenseState.Unactivated => "#E8F3F8",
        _ => "#FDECEB"
    };
    public string StateForeground => _manager.Snapshot.State switch
    {
        LicenseState.Active => "#18794E",
        LicenseState.GracePeriod or LicenseState.OfflineUntilExpiry => "#9A6700",
        LicenseState.Unactivated => "#0B6E99",
        _ => "#B42318"
    };

    /// <summary>
    /// Goes through the single-argument RunAsync, which tags the run as "offline". Offline imports
    /// therefore share the busy guard and error mapping but send no activation telemetry.
    /// </summary>
    public async Task ImportOfflineAsync(string path)
    {
        await RunAsync(async () =>
        {
            await _manager.ImportOfflineLicenseAsync(path);
            OperationStatus = "离线许可证已验证并安全保存。";
        });
    }

    public async Task ExportOfflineRequestAsync(string path)
    {
        await RunAsync(async () =>
        {
            await _manager.ExportOfflineRequestAsync(path);
            OperationStatus = "离线激活请求已生成。";
        });
    }

    /// <summary>
    /// The code and the release flag are only cleared after ActivateAsync succeeds. On failure the
    /// exception skips these lines, so the user can retry with the same input.
    /// </summary>
    private Task ActivateAsync() => RunAsync("activate", async () =>
    {
        await _manager.ActivateAsync(ActivationCode, ReleaseExistingDevice);
        ActivationCode = "";
        ReleaseExistingDevice = false;
        OperationStatus = "在线激活成功，许可证已安全保存。";
    });

    private Task RefreshAsync() => RunAsync("refresh", async () =>
    {
        await _manager.RefreshAsync();
        OperationStatus = "授权状态已刷新。";
    });

    private Task StartTrialAsync() => RunAsync("trial", async () =>
    {
        await _manager.StartTrialAsync();
        OperationStatus = AppLanguageManager.T("试用授权已领取或恢复，到期时间以首次领取为准。");
    });

    private Task DeactivateAsync() => RunAsync("deactivate", async () =>
    {
        await _manager.DeactivateAsync();
        OperationStatus = "此设备已停用，本地授权缓存已清除。";
    });

    /// <summary>
    /// Only the local cache is cleared; the status text also says the server seat is unchanged.
    /// Deactivation is the separate command that releases the device.
    /// </summary>
    private Task ClearLocalAsync() => RunAsync(async () =>
    {
        await _manager.ClearLocalAsync();
        OperationStatus = "已仅清除本机授权缓存；服务器席位状态未改变。";
    });

    private Task RunAsync(Func<Task> action) => RunAsync("offline", action);

    /// <summary>
    /// A call made while another operation runs returns at once without doing anything. The busy
    /// flag is set before the first await, so double clicks cannot start two operations.
    /// </summary>
    private async Task RunAsync(string operation, Func<Task> action)
    {
        if (IsBusy) return;
        IsBusy = true;
        OperationStatus = "正在处理…";
        var started = DateTimeOffset.UtcNow;
        string result = "success"; string errorCategory = "";
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            result = "failure";
            errorCategory = MainViewModel.TelemetryErrorCategory(ex);
            // The innermost exception is classified and shown, so errors wrapped by the manager
            // still map to the right message.
            Exception root = ex.GetBaseException();
            // ShowOfflineActivation is only assigned on failure. A later successful operation
            // leaves it as it was.
            ShowOfflineActivation = IsServerUnavailable(root);
            // Chooses the message: a trial that failed because the service was unreachable gets
            // its own text, any other unreachable case gets the general connection message, and
            // every other error shows the exception message.
            OperationStatus = ShowOfflineActivation && operation == "trial"
                ? AppLanguageManager.T("领取或恢复试用需要联网，请检查网络后重试。")
                : ShowOfflineActivation
                ? AppLanguageManager.Format(
                    "授权服务暂时无法访问，请检查网络后重试。",
                    "The license service is unavailable. Check your connection and retry.")
                : "操作失败：" + root.Message;
        }
        finally
        {
            // Activation telemetry is limited to these four operations. The offline import, export
            // and clear runs, which are tagged "offline", are left out.
            if (operation is "activate" or "refresh" or "deactivate" or "trial")
            {
                PurchaseTelemetry.Track(_telemetry, "activation.completed", new Dictionary<string, object?>
                {
                    ["operation"] = operation, ["result"] = result,
                    ["durationBucket"] = MainViewModel.DurationBucket(DateTimeOffset.UtcNow - started),
                    ["errorCategory"] = errorCategory,
                    ["plan"] = operation == "trial" ? "trial" : PurchaseTelemetry.Plan(_manager.Snapshot.Plan)
                });
            }
            // Busy is cleared before the snapshot refresh, so the commands are re-evaluated as
            // idle against the newest license state.
            IsBusy = false;
            RefreshSnapshot();
        }
    }

    /// <summary>
    /// Timeouts, cancellations, HTTP failures without a status code, and 5xx responses count as
    /// unreachable. A 404, for example, does not. An InvalidOperationException counts when its
    /// message contains the words for "not configured" or "service".
    /// </summary>
    private static bool IsServerUnavailable(Exception exception) => exception switch
    {
        TaskCanceledException or TimeoutException => true,
        HttpRequestException http => !http.StatusCode.HasValue || (int)http.StatusCode.Value >= 500,
        InvalidOperationException ex => ex.Message.Contains("未配置", StringComparison.Ordinal) ||
                                         ex.Message.Contains("服务", StringComparison.Ordinal),
        _ => false
    };

    /// <summary>
    /// The manager may raise this event off the UI thread. Invoke runs the refresh synchronously on
    /// the dispatcher. When there is no WPF application, the refresh is called directly.
    /// </summary>
    private void OnSnapshotChanged(LicenseSnapshot snapshot)
    {
        if (System.Windows.Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(RefreshSnapshot);
            return;
        }
        RefreshSnapshot();
    }

    /// <summary>
    /// Raises every snapshot-derived property. It then rebuilds the capability rows from scratch
    /// and finally refreshes the commands and purchase cards that depend on the new state.
    /// </summary>
    private void RefreshSnapshot()
    {
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(PlanText));
        OnPropertyChanged(nameof(TrialRemainingText));
        OnPropertyChanged(nameof(ExpiryText));
        OnPropertyChanged(nameof(GraceText));
        OnPropertyChanged(nameof(ReasonText));
        OnPropertyChanged(nameof(LicenseIdText));
        OnPropertyChanged(nameof(MaskedLicenseId));
        OnPropertyChanged(nameof(NeedsActivation));
        OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(DeviceBindingDisplay));
        OnPropertyChanged(nameof(OnlineActivationConfigured));
        OnPropertyChanged(nameof(OnlineServiceText));
        OnPropertyChanged(nameof(VerificationConfigured));
        OnPropertyChanged(nameof(VerificationText));
        OnPropertyChanged(nameof(HasLicense));
        OnPropertyChanged(nameof(StateBackground));
        OnPropertyChanged(nameof(StateForeground));
        OnPropertyChanged(nameof(CanPurchase));
        foreach (string property in new[] {
            nameof(LicenseSummary), nameof(ShowTrialBanner), nameof(ShowStartTrial),
            nameof(TrialTitle), nameof(TrialDescription), nameof(ShowPaidLicenseNote)
        }) OnPropertyChanged(property);
        // The rows are cleared and added again so that they follow the manager's current rules,
        // and their order stays fixed.
        Capabilities.Clear();
        AddCapability(Capability.OpenProject, "打开工程");
        AddCapability(Capability.SaveProject, "保存工程");
        AddCapability(Capability.ViewAndExportData, "查看与导出数据");
        AddCapability(Capability.ConnectDevice, "连接设备");
        AddCapability(Capability.Read, "读取一次");
        AddCapability(Capability.Polling, "连续轮询");
        AddCapability(Capability.BusScanning, "总线扫描");
        AddCapability(Capability.Write, "安全写入");
        RefreshCommands();
    }

    private void AddCapability(Capability capability, string name)
    {
        // The manager's reason text is read but not shown. Each row only carries the localized
        // name, an available or restricted label, and a color.
        bool allowed = _manager.IsAllowed(capability, out string reason);
        Capabilities.Add(new LicenseCapabilityRow(AppLanguageManager.T(name), allowed ? "可用" : "受限", allowed ? "#18794E" : "#9B2C2C"));
    }

    /// <summary>
    /// CanPurchase and the purchase cards are raised here as well as in RefreshSnapshot. A busy
    /// change alone also has to update them.
    /// </summary>
    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanPurchase));
        RefreshPurchaseCards();
        StartTrialCommand.NotifyCanExecuteChanged();
        ActivateCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
        DeactivateCommand.NotifyCanExecuteChanged();
        ClearLocalCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Any plan value not listed here, including none, maps to the no-license text.
    /// </summary>
    internal static string PlanName(LicensePlan plan) => plan switch
    {
        LicensePlan.Monthly => "月付",
        LicensePlan.Annual => "年付",
        LicensePlan.Perpetual => "永久买断",
        LicensePlan.Trial => AppLanguageManager.T("7 天试用"),
        _ => "无许可证"
    };

    /// <summary>
    /// A state value not listed here falls back to its enum name, so new states still show
    /// something readable.
    /// </summary>
    internal static string StateName(LicenseState state) => state switch
    {
        LicenseState.Unactivated => "未激活",
        LicenseState.Active => "有效",
        LicenseState.GracePeriod => "宽限期",
        LicenseState.Expired => "已到期",
        LicenseState.Revoked => "已撤销",
        LicenseState.DeviceMismatch => "设备不匹配",
        LicenseState.OfflineUntilExpiry => "服务不可用",
        LicenseState.InvalidOrTampered => "验证失败",
        _ => state.ToString()
    };

    /// <summary>
    /// Can be called more than once; later calls return at once. The token is cancelled before it
    /// is disposed, so a catalog load still in flight ends through the cancelled branch.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _purchaseCatalogShutdown.Cancel();
        _purchaseCatalogShutdown.Dispose();
        _trialTimer.Stop();
        _manager.SnapshotChanged -= OnSnapshotChanged;
    }
}
