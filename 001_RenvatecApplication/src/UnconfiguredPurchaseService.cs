/*
 * Purchase service used when no online service is configured. The catalog reports disabled with no
 * products, and every order operation returns an already-faulted task rather than throwing, so
 * callers see the exception only when they await.
 */
namespace Renvatec.Application;

public sealed class UnconfiguredPurchaseService : IPurchaseService
{
    public bool IsConfigured => false;
    /// <summary>
    /// A disabled, empty catalog makes PurchaseCoordinator.CreateOrderAsync stop at its Enabled
    /// check.
    /// </summary>
    public Task<PurchaseCatalog> GetProductsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new PurchaseCatalog(false, Array.Empty<PurchaseProduct>()));
    public Task<PurchaseOrder> CreateOrderAsync(PendingPurchase purchase, CancellationToken cancellationToken) =>
        Task.FromException<PurchaseOrder>(Unavailable());
    public Task<PurchaseOrder> GetOrderAsync(PendingPurchase purchase, CancellationToken cancellationToken) =>
        Task.FromException<PurchaseOrder>(Unavailable());
    public Task<string> GetPaymentHtmlAsync(PendingPurchase purchase, CancellationToken cancellationToken) =>
        Task.FromException<string>(Unavailable());
    public Task<LicenseServiceResult> ActivateAsync(PendingPurchase purchase, CancellationToken cancellationToken) =>
        Task.FromException<LicenseServiceResult>(Unavailable());
    public Task<PurchaseOrder> CancelAsync(PendingPurchase purchase, CancellationToken cancellationToken) =>
        Task.FromException<PurchaseOrder>(Unavailable());

    /// <summary>
    /// A new exception is built on each call, so each faulted task carries its own instance.
    /// </summary>
    private static Exception Unavailable() =>
        new InvalidOperationException("尚未配置在线购买服务。");
}
