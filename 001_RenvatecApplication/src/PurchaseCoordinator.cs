/*
 * Drives one online purchase from order creation through payment to license activation, keeping at
 * most one pending purchase in the store so an interrupted flow can resume. Every public operation
 * except GetProductsAsync takes the single-permit semaphore, lazily loads the stored pending
 * purchase, and checks that it still belongs to this product, major version and device.
 * ReadOrderAsync is the shared path: it creates the server order on first use and saves the
 * returned id, or else fetches the existing order, then checks the response against local state.
 * The pending record is cleared when an order turns terminal, after a verified activation, or when
 * the server reports a changed quote before any order existed.
 */
using System.Net;
using System.Security.Cryptography;
using Renvatec.Domain;

namespace Renvatec.Application;

public sealed class PurchaseCoordinator
{
    private readonly LicenseManager _manager;
    private readonly IPurchaseService _service;
    private readonly IPendingPurchaseStore _store;
    /// <summary>
    /// One permit, so two gated calls never touch Pending, LastOrder or the store at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set after the first store load; ReloadPendingAsync resets it to force a re-read.
    /// </summary>
    private bool _loaded;

    public PurchaseCoordinator(
        LicenseManager manager,
        IPurchaseService service,
        IPendingPurchaseStore store)
    {
        _manager = manager;
        _service = service;
        _store = store;
    }

    public bool IsConfigured => _service.IsConfigured;
    public PendingPurchase? Pending { get; private set; }
    public PurchaseOrder? LastOrder { get; private set; }

    public async Task<PurchaseCatalog> GetProductsAsync(
        CancellationToken cancellationToken = default)
    {
        var catalog = await _service.GetProductsAsync(cancellationToken).ConfigureAwait(false);
        catalog.Validate();
        // Keeps only products matching this client's product and major version; the other catalog
        // fields are copied unchanged by the with expression.
        return catalog with
        {
            Products = catalog.Products.Where(MatchesClient).ToArray()
        };
    }

    public async Task<PendingPurchase?> LoadPendingAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            return Pending;
        }
        finally { _gate.Release(); }
    }

    public async Task<PendingPurchase?> ReloadPendingAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Clearing the flag and LastOrder makes EnsureLoadedAsync read the store again instead
            // of reusing the cached record.
            _loaded = false;
            LastOrder = null;
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            return Pending;
        }
        finally { _gate.Release(); }
    }

    public async Task<PurchaseOrder> CreateOrderAsync(
        PurchaseProduct product,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            product.Validate();
            if (!MatchesClient(product))
                throw new InvalidOperationException("所选商品不适用于当前产品或主版本。");

            // A pending purchase for the same product is resumed rather than duplicated; a
            // different product is refused, so only one order is outstanding.
            if (Pending is { } existing)
            {
                if (existing.Product.Id != product.Id)
                    throw new InvalidOperationException("已有待完成订单，请先恢复或关闭原订单。");
                return await ReadOrderAsync(cancellationToken).ConfigureAwait(false);
            }

            var catalog = await GetProductsAsync(cancellationToken).ConfigureAwait(false);
            if (!catalog.Enabled)
                throw new InvalidOperationException("在线购买暂不可用。");
            var fresh = catalog.Products.SingleOrDefault(item => item.Id == product.Id);
            // Record equality with the freshly fetched entry: any field difference means the quote
            // the caller saw is stale, which is reported as a conflict.
            if (fresh is null || fresh != product)
            {
                throw new LicenseServiceException(
                    "商品信息已变化，请刷新商品列表后重试。",
                    "purchase_quote_changed",
                    HttpStatusCode.Conflict);
            }
            var identity = _manager.DeviceIdentity;
            // New request with schema 1, a random request id and a 32-byte random credential;
            // OrderId stays null until ReadOrderAsync creates the server order.
            var pending = new PendingPurchase(
                1,
                Guid.NewGuid(),
                PurchaseContract.EncodeCredential(RandomNumberGenerator.GetBytes(32)),
                fresh,
                identity.DeviceName,
                identity.DeviceBindingHash);
            pending.Validate();
            // Saved before contacting the server, so if creation is interrupted the next call
            // retries with the same request id and credential instead of starting a second order.
            await _store.SaveAsync(pending, cancellationToken).ConfigureAwait(false);
            Pending = pending;
            return await ReadOrderAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task<PurchaseOrder> RefreshOrderAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            return await ReadOrderAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task<string> GetPaymentHtmlAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            var order = await ReadOrderAsync(cancellationToken).ConfigureAwait(false);
            // The order is read first so this decision uses current server state; payment is only
            // offered for status "pending" with no check in progress.
            if (order.PaymentStatus != "pending" || order.Checking)
                throw new InvalidOperationException("该订单不处于可付款状态，或正在确认支付／关单结果。");
            return await _service.GetPaymentHtmlAsync(RequirePending(), cancellationToken)
                .ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task<LicenseSnapshot> ActivateAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            var order = await ReadOrderAsync(cancellationToken).ConfigureAwait(false);
            if (!order.CanActivate)
                throw new InvalidOperationException("订单尚未完成付款和授权签发，或正在退款，不能激活。");

            var pending = RequirePending();
            var result = await _service.ActivateAsync(pending, cancellationToken).ConfigureAwait(false);
            // The expected plan and the order's license id are passed along with the service
            // result.
            var snapshot = await _manager.InstallPurchasedLicenseAsync(
                result, pending.ExpectedPlan, cancellationToken, order.LicenseId).ConfigureAwait(false);
            // On a mismatch the pending record is still stored, so activation can be retried
            // against the same order.
            if (snapshot.State != LicenseState.Active || snapshot.LicenseId != order.LicenseId)
            {
                throw new InvalidDataException("购买授权未通过订单和有效状态验证，原订单已保留。");
            }
            // The store is cleared only after the license has been installed and verified;
            // LastOrder is marked activated locally.
            await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
            Pending = null;
            LastOrder = order with { ActivationStatus = "activated" };
            return snapshot;
        }
        finally { _gate.Release(); }
    }

    public async Task<PurchaseOrder> CancelAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            var refreshed = await ReadOrderAsync(cancellationToken).ConfigureAwait(false);
            // For a terminal order, ReadOrderAsync has already cleared the pending record, so it
            // is just returned.
            if (refreshed.IsTerminal) return refreshed;
            if (refreshed.Checking)
                throw new InvalidOperationException("订单结果正在确认，请刷新原订单，不能重复提交关单。");

            var pending = RequirePending();
            var order = await _service.CancelAsync(pending, cancellationToken).ConfigureAwait(false);
            // The cancel response is checked like any read before it is recorded and, if terminal,
            // clears the pending state.
            ValidateOrderMatches(order, pending);
            LastOrder = order;
            await ClearTerminalAsync(order, cancellationToken).ConfigureAwait(false);
            return order;
        }
        finally { _gate.Release(); }
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (!_loaded)
        {
            var pending = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            pending?.Validate();
            Pending = pending;
            _loaded = true;
        }
        // Runs on every call, not only after the first load, because the snapshot or device
        // identity may have changed; a mismatching record is kept, not cleared.
        if (Pending is not null && (!MatchesClient(Pending.Product) ||
            Pending.DeviceBindingHash != _manager.DeviceIdentity.DeviceBindingHash))
        {
            throw new InvalidOperationException("待完成订单属于另一产品、主版本或设备，已保留订单以便恢复。");
        }
    }

    private async Task<PurchaseOrder> ReadOrderAsync(CancellationToken cancellationToken)
    {
        var pending = RequirePending();
        PurchaseOrder order;
        try
        {
            // No order id means creation was never confirmed, so it is attempted again with the
            // same request; otherwise the known order is fetched.
            order = pending.OrderId is null
                ? await _service.CreateOrderAsync(pending, cancellationToken).ConfigureAwait(false)
                : await _service.GetOrderAsync(pending, cancellationToken).ConfigureAwait(false);
        }
        catch (LicenseServiceException exception) when (
            pending.OrderId is null &&
            exception.ErrorCode == "purchase_quote_changed")
        {
            // Only during creation: a changed quote means this request cannot succeed, so it is
            // discarded and the exception is rethrown so the caller can refresh the catalog.
            await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
            Pending = null;
            LastOrder = null;
            throw;
        }
        ValidateOrderMatches(order, pending);
        // The first successful creation persists the server order id, so later calls fetch the
        // order instead of creating it again.
        if (pending.OrderId is null)
        {
            var identified = pending with { OrderId = order.Id };
            await _store.SaveAsync(identified, cancellationToken).ConfigureAwait(false);
            Pending = identified;
        }
        LastOrder = order;
        await ClearTerminalAsync(order, cancellationToken).ConfigureAwait(false);
        return order;
    }

    private async Task ClearTerminalAsync(PurchaseOrder order, CancellationToken cancellationToken)
    {
        if (!order.IsTerminal) return;
        await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
        Pending = null;
    }

    private PendingPurchase RequirePending() =>
        Pending ?? throw new InvalidOperationException("当前没有待完成订单。");

    /// <summary>
    /// Compares against the manager's current snapshot, so a stored product can stop matching after
    /// the snapshot changes.
    /// </summary>
    private bool MatchesClient(PurchaseProduct product) =>
        product.Product == _manager.Snapshot.Product &&
        product.MajorVersion == _manager.Snapshot.MajorVersion;

    private static void ValidateOrderMatches(PurchaseOrder order, PendingPurchase pending)
    {
        order.Validate();
        // The product must always match; the id is compared only once known locally, and request
        // id or device name only when the server returns them, so a response that leaves out
        // RequestId still passes.
        if (order.Product != pending.Product ||
            pending.OrderId is not null && order.Id != pending.OrderId ||
            order.RequestId is not null && order.RequestId != pending.RequestId ||
            order.DeviceName is not null && order.DeviceName != pending.DeviceName)
        {
            throw new InvalidDataException("服务返回的订单与本地待完成订单不一致，原订单已保留。");
        }
    }
}
