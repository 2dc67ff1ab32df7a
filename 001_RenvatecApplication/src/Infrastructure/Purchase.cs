using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Renvatec.Application;

namespace Renvatec.Infrastructure;

/// <summary>
/// The purchase server's JSON API on the licence server's base address. Every order call posts the
/// pending purchase (request id, credential, quoted product, device and order id); refusals become
/// LicenseServiceException, a stale quote as 409 purchase_quote_changed, and a reply without the
/// server's error body (a 404 or 5xx) HttpRequestException with its status.
/// </summary>
public sealed class HttpPurchaseService(HttpClient client, Uri baseAddress) : IPurchaseService, IDisposable
{
    public bool IsConfigured => true;

    public async Task<PurchaseCatalog> GetProductsAsync(CancellationToken cancellationToken)
    {
        using var response = await client.GetAsync(new Uri(baseAddress, "api/purchase/catalog"), cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw await HttpLicenseActivationService.ErrorAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<PurchaseCatalog>(HttpLicenseActivationService.JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("购买服务返回了空商品列表。");
    }

    public Task<PurchaseOrder> CreateOrderAsync(PendingPurchase purchase, CancellationToken cancellationToken) =>
        HttpLicenseActivationService.PostAsync<PurchaseOrder>(client, baseAddress, "api/purchase/orders", purchase, cancellationToken);

    public Task<PurchaseOrder> GetOrderAsync(PendingPurchase purchase, CancellationToken cancellationToken) =>
        HttpLicenseActivationService.PostAsync<PurchaseOrder>(client, baseAddress, "api/purchase/orders/get", purchase, cancellationToken);

    public async Task<string> GetPaymentHtmlAsync(PendingPurchase purchase, CancellationToken cancellationToken)
    {
        using var response = await client.PostAsJsonAsync(new Uri(baseAddress, "api/purchase/orders/payment"), purchase,
            HttpLicenseActivationService.JsonOptions, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw await HttpLicenseActivationService.ErrorAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<LicenseServiceResult> ActivateAsync(PendingPurchase purchase, CancellationToken cancellationToken) =>
        HttpLicenseActivationService.PostAsync<LicenseServiceResult>(client, baseAddress, "api/purchase/orders/activate", purchase, cancellationToken);

    public Task<PurchaseOrder> CancelAsync(PendingPurchase purchase, CancellationToken cancellationToken) =>
        HttpLicenseActivationService.PostAsync<PurchaseOrder>(client, baseAddress, "api/purchase/orders/cancel", purchase, cancellationToken);

    public void Dispose() => client.Dispose();
}

/// <summary>
/// The pending purchase as a DPAPI-encrypted JSON file, like the licence cache.
/// </summary>
public sealed class WindowsDpapiPendingPurchaseStore(string path, string product) : IPendingPurchaseStore
{
    public Task<PendingPurchase?> LoadAsync(CancellationToken cancellationToken) =>
        DpapiFile.ReadAsync<PendingPurchase>(path, product, cancellationToken);

    public Task SaveAsync(PendingPurchase purchase, CancellationToken cancellationToken) =>
        DpapiFile.WriteAsync(path, product, purchase, cancellationToken);

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        File.Delete(path);
        return Task.CompletedTask;
    }
}

/// <summary>
/// One purchase session per pending-purchase file: the lease holds a lock file open without
/// sharing, so a second window or process cannot drive the same order at the same time.
/// </summary>
public sealed class WindowsPurchaseSessionLease : IDisposable
{
    private readonly FileStream _lock;

    private WindowsPurchaseSessionLease(FileStream lockFile) => _lock = lockFile;

    public static IDisposable Acquire(string pendingPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pendingPath))!);
        try
        {
            return new WindowsPurchaseSessionLease(new FileStream(pendingPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose));
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("另一个购买窗口正在处理本机订单，请先完成或关闭它。", ex);
        }
    }

    public void Dispose() => _lock.Dispose();
}
