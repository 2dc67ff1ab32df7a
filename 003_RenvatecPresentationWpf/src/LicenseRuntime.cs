/*
 * Builds the licensing services that the WPF layer uses. CreateDefault puts together a
 * LicenseManager from a signature verifier, an activation service, a DPAPI-encrypted cache under
 * local application data, a device identity provider and an offline license file beside the
 * executable. The server URL and public key come from environment variables, which override the
 * built-in production values. A key that cannot be parsed yields a verifier that fails at
 * verification time, and an unusable URL yields unconfigured services, so startup still succeeds.
 * Purchase coordinators are cached per manager, and the pending-purchase path is shared by the
 * store and the session lease.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// 授权运行时装配点。
/// </summary>
public static class LicenseRuntime
{
    public const string Product = "RENVATEC";
    public const int MajorVersion = 1;
    private const string ProductionLicenseServerUrl = "https://license-server.example/";
    private const string ProductionLicensePublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEd1M3NGzgc1K9NzxhV76ko2h112ryo26R6Tx7Q4XXJNjc15kwchybV6EfARmwEFIsoQEL/3obqsIBA7Q3xEjFrA==";

    /// <summary>
    /// Keys are held weakly, so a manager's coordinator is released when that manager is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<LicenseManager, PurchaseCoordinator> PurchaseCoordinators = new();

    /// <summary>
    /// Takes the place of a real verifier when the key fails to load; every Verify call throws with
    /// the stored reason.
    /// </summary>
    private sealed class InvalidConfigurationLicenseVerifier : ILicenseVerifier
    {
        private string reason;

        public InvalidConfigurationLicenseVerifier(string reason)
        {
            this.reason = reason;
        }

        public LicenseSnapshot Verify(string payloadBase64Url, string signatureBase64Url) =>
            throw new InvalidOperationException($"许可证公钥配置无效：{reason}");
    }

    /// <summary>创建默认授权管理器：加密许可证缓存、设备标识与程序目录下的离线许可证文件。</summary>
    public static LicenseManager CreateDefault()
    {
        var verifier = CreateVerifier();
        var activation = CreateActivationService();
        // This resolves to ModbusMasterStudio\license.cache inside the current user's local
        // application data folder.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ModbusMasterStudio", "license.cache");
        var cache = new WindowsDpapiLicenseCache(path, Product);
        var deviceIdentity = new WindowsLicenseDeviceIdentityProvider(Product);
        // AppContext.BaseDirectory is the program directory, so the offline license is looked for
        // next to the executable.
        var offline = Path.Combine(AppContext.BaseDirectory, "renvatec-offline-license.mmslic");
        return new LicenseManager(Product, MajorVersion, verifier, new LicensePolicy(),
            cache, activation, deviceIdentity, portableLicensePath: offline);
    }

    /// <summary>每个授权管理器共用同一个购买协调器；待处理购买保存在独立的 purchase.pending 中。</summary>
    public static PurchaseCoordinator CreatePurchaseCoordinator(LicenseManager manager) =>
        PurchaseCoordinators.GetValue(manager, CreatePurchaseCore);

    /// <summary>
    /// GetValue calls this only for a manager not yet in the table, so repeated requests return the
    /// same coordinator.
    /// </summary>
    private static PurchaseCoordinator CreatePurchaseCore(LicenseManager manager)
    {
        var baseUrl = Environment.GetEnvironmentVariable("RENVATEC_LICENSE_SERVER_URL")?.Trim();
        if (string.IsNullOrWhiteSpace(baseUrl))
            baseUrl = ProductionLicenseServerUrl;
        // A relative or malformed URL falls back to the unconfigured service instead of throwing.
        IPurchaseService purchase = Uri.TryCreate(baseUrl, UriKind.Absolute, out var serverUri)
            ? new HttpPurchaseService(new HttpClient(), serverUri)
            : new UnconfiguredPurchaseService();
        var pendingPath = GetPurchasePendingPath();
        var store = new WindowsDpapiPendingPurchaseStore(pendingPath, Product);
        return new PurchaseCoordinator(manager, purchase, store);
    }

    /// <summary>
    /// The pending store and the session lease both use this path, so the lease guards the same
    /// file the store writes.
    /// </summary>
    public static string GetPurchasePendingPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ModbusMasterStudio", "purchase.pending");

    /// <summary>应用生命周期级购买恢复锁，跨主窗口/授权窗口保护同一个本机购买上下文。</summary>
    public static IDisposable AcquirePurchaseSessionLease() =>
        WindowsPurchaseSessionLease.Acquire(GetPurchasePendingPath());

    private static ILicenseVerifier CreateVerifier()
    {
        var keyText = Environment.GetEnvironmentVariable("RENVATEC_LICENSE_PUBLIC_KEY_SPKI_BASE64")?.Trim();
        if (string.IsNullOrWhiteSpace(keyText))
            keyText = ProductionLicensePublicKeySpkiBase64;
        // Bad Base64 raises FormatException and a key the verifier rejects raises
        // CryptographicException; only those two are turned into the failing verifier, and other
        // exceptions propagate.
        try
        {
            return new EcdsaLicenseVerifier(Convert.FromBase64String(keyText), Product, MajorVersion);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return new InvalidConfigurationLicenseVerifier(ex.Message);
        }
    }

    private static ILicenseActivationService CreateActivationService()
    {
        var baseUrl = Environment.GetEnvironmentVariable("RENVATEC_LICENSE_SERVER_URL")?.Trim();
        if (string.IsNullOrWhiteSpace(baseUrl))
            baseUrl = ProductionLicenseServerUrl;
        // A URL that is not absolute gives the unconfigured activation service rather than an HTTP
        // client.
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return new UnconfiguredLicenseActivationService();
        return new HttpLicenseActivationService(new HttpClient(), uri);
    }
}
