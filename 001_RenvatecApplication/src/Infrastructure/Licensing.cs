using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Renvatec.Application;
using Renvatec.Domain;

namespace Renvatec.Infrastructure;

/// <summary>
/// Checks an ECDSA P-256 / SHA-256 signature (IEEE P1363 form) over the payload bytes, then reads
/// the payload's claims. A bad signature, a malformed payload or a licence for another product or
/// major version throws InvalidDataException; a malformed key fails in the constructor.
/// </summary>
public sealed class EcdsaLicenseVerifier : ILicenseVerifier, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ECDsa _key = ECDsa.Create();
    private readonly string _product;
    private readonly int _majorVersion;

    public EcdsaLicenseVerifier(byte[] subjectPublicKeyInfo, string product, int majorVersion)
    {
        _key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
        if (_key.KeySize != 256) throw new CryptographicException("许可证公钥必须是 P-256 曲线。");
        _product = product;
        _majorVersion = majorVersion;
    }

    public LicenseSnapshot Verify(string payloadBase64Url, string signatureBase64Url)
    {
        LicenseSnapshot? claims;
        try
        {
            var payload = Base64UrlDecode(payloadBase64Url);
            if (!_key.VerifyData(payload, Base64UrlDecode(signatureBase64Url), HashAlgorithmName.SHA256))
                throw new InvalidDataException("许可证签名无效，内容可能已被篡改。");
            claims = JsonSerializer.Deserialize<LicenseSnapshot>(payload, JsonOptions);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            throw new InvalidDataException("许可证数据格式无效：" + ex.Message, ex);
        }
        if (claims is null || claims.Entitlements is null) throw new InvalidDataException("许可证内容为空。");
        if (claims.Product != _product || claims.MajorVersion != _majorVersion)
            throw new InvalidDataException($"许可证适用于 {claims.Product} {claims.MajorVersion}，不适用于本产品。");
        // An unsigned state counts as Active, which evaluation turns into grace, offline or expiry
        // from the dates; any other state the server signed, such as Revoked, stands unchanged.
        return claims with { Reason = claims.Reason ?? "", State = claims.State == LicenseState.Unactivated ? LicenseState.Active : claims.State };
    }

    private static byte[] Base64UrlDecode(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }

    public void Dispose() => _key.Dispose();
}

/// <summary>
/// The licence server's JSON API: POST api/license/{trial|activate|refresh|deactivate}. A refusal
/// carries {"error": code, "message": text} and becomes LicenseServiceException; a reply without
/// that body (a 5xx or 404 from the host) and network failures are HttpRequestException, and an
/// HTTP timeout becomes TimeoutException.
/// </summary>
public sealed class HttpLicenseActivationService(HttpClient client, Uri baseAddress) : ILicenseActivationService, IDisposable
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public bool IsConfigured => true;

    public Task<LicenseServiceResult> StartTrialAsync(LicenseTrialRequest request, CancellationToken cancellationToken) =>
        PostAsync<LicenseServiceResult>(client, baseAddress, "api/license/trial", request, cancellationToken);

    public Task<LicenseServiceResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken) =>
        PostAsync<LicenseServiceResult>(client, baseAddress, "api/license/activate", request, cancellationToken);

    public Task<LicenseServiceResult> RefreshAsync(LicenseRefreshRequest request, CancellationToken cancellationToken) =>
        PostAsync<LicenseServiceResult>(client, baseAddress, "api/license/refresh", request, cancellationToken);

    public Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken) =>
        PostAsync<JsonElement>(client, baseAddress, "api/license/deactivate", request, cancellationToken);

    internal static async Task<T> PostAsync<T>(HttpClient client, Uri baseAddress, string path, object body, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await client.PostAsJsonAsync(new Uri(baseAddress, path), body, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException("授权服务响应超时。", ex);
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("授权服务返回了空响应。");
        }
    }

    internal static async Task<Exception> ErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        string? code = null;
        string message = $"服务返回 {(int)response.StatusCode} {response.ReasonPhrase}。";
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.TryGetProperty("error", out var error) && error.GetString() is { } errorCode) code = errorCode;
            if (document.RootElement.TryGetProperty("message", out var detail) && detail.GetString() is { } detailText) message = detailText;
        }
        catch (JsonException) { }
        return code is null
            ? new HttpRequestException(message, null, response.StatusCode)
            : new LicenseServiceException(message, code, response.StatusCode);
    }

    public void Dispose() => client.Dispose();
}

/// <summary>
/// The licence cache as a JSON file encrypted with Windows DPAPI for the current user, with the
/// product name as extra entropy. Written to a temporary file and moved into place.
/// </summary>
public sealed class WindowsDpapiLicenseCache(string path, string product) : ILicenseCache
{
    public Task<LicenseCacheEntry?> LoadAsync(CancellationToken cancellationToken) =>
        DpapiFile.ReadAsync<LicenseCacheEntry>(path, product, cancellationToken);

    public Task SaveAsync(LicenseCacheEntry entry, CancellationToken cancellationToken) =>
        DpapiFile.WriteAsync(path, product, entry, cancellationToken);

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        File.Delete(path);
        return Task.CompletedTask;
    }
}

internal static class DpapiFile
{
    public static async Task<T?> ReadAsync<T>(string path, string product, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return default;
        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        var json = ProtectedData.Unprotect(protectedBytes, Encoding.UTF8.GetBytes(product), DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<T>(json, HttpLicenseActivationService.JsonOptions);
    }

    public static async Task WriteAsync<T>(string path, string product, T value, CancellationToken cancellationToken)
    {
        var content = JsonSerializer.SerializeToUtf8Bytes(value, HttpLicenseActivationService.JsonOptions);
        var protectedBytes = ProtectedData.Protect(content, Encoding.UTF8.GetBytes(product), DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllBytesAsync(path + ".tmp", protectedBytes, cancellationToken).ConfigureAwait(false);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}

/// <summary>
/// Names the computer and binds licences to it: the binding hash is SHA-256 over the product and
/// the machine id (Windows MachineGuid; /etc/machine-id elsewhere), base64url without padding.
/// </summary>
public sealed class WindowsLicenseDeviceIdentityProvider(string product) : ILicenseDeviceIdentityProvider
{
    public LicenseDeviceIdentity GetCurrent()
    {
        var machineId = OperatingSystem.IsWindows()
            ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(product + "\n" + (machineId ?? Environment.MachineName)));
        return new LicenseDeviceIdentity(Environment.MachineName, Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
    }
}
