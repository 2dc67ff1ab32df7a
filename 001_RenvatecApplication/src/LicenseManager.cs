/*
 * Keeps the application's current licence state and moves signed licence envelopes between the
 * activation service, an offline file, the local cache and the in-memory snapshot. Every route
 * that gains a licence (trial, activation code, refresh, offline import, purchase) ends in
 * InstallAsync. InstallAsync checks the signature and device binding through VerifyAndEvaluate,
 * stores the envelope with a trusted time, writes an optional portable copy and then publishes the
 * result. Evaluate turns the signed dates into a usable or refused state. After construction,
 * Publish is the only place that replaces Snapshot and raises SnapshotChanged. Until
 * InitializeAsync runs, Snapshot stays unactivated and no cached envelope is known.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Renvatec.Domain;

namespace Renvatec.Application;

public sealed class LicenseManager : IDisposable
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Allowance for clock drift: a cached trusted time, or a licence's NotBefore or IssuedAt, may
    /// be up to five minutes ahead of the local clock before it counts as a rollback or a future
    /// licence.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; offline import, offline
    /// request export and the portable licence file all share this one JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _product;
    private readonly int _majorVersion;
    private readonly ILicenseVerifier _verifier;
    private readonly ILicensePolicy _policy;
    private readonly ILicenseCache _cache;
    private readonly ILicenseActivationService _activationService;
    private readonly ILicenseDeviceIdentityProvider _identityProvider;
    private readonly ILicenseClock _clock;
    private readonly string? _portableLicensePath;
    /// <summary>
    /// Last envelope loaded from the cache or installed. It is kept even when its snapshot is
    /// refused, so RefreshAsync and DeactivateAsync can still send it, and it is cleared only by
    /// ClearLocalAsync.
    /// </summary>
    private SignedLicenseEnvelope? _currentEnvelope;

    public LicenseManager(string product, int majorVersion, ILicenseVerifier verifier, ILicensePolicy policy,
        ILicenseCache cache, ILicenseActivationService activationService, ILicenseDeviceIdentityProvider identityProvider,
        ILicenseClock? clock = null, string? portableLicensePath = null)
    {
        _product = string.IsNullOrWhiteSpace(product) ? throw new ArgumentException("Product is required.", nameof(product)) : product;
        if (majorVersion <= 0) throw new ArgumentOutOfRangeException(nameof(majorVersion));
        _majorVersion = majorVersion;
        _verifier = verifier;
        _policy = policy;
        _cache = cache;
        _activationService = activationService;
        _identityProvider = identityProvider;
        _clock = clock ?? new SystemLicenseClock();
        // Resolved once to a full path so later writes and deletes don't depend on the current
        // directory; a blank value means no portable copy is written.
        _portableLicensePath = string.IsNullOrWhiteSpace(portableLicensePath) ? null : Path.GetFullPath(portableLicensePath);
        // The device identity is read once here and used for every request and every binding check
        // during this instance's life.
        DeviceIdentity = _identityProvider.GetCurrent();
        Snapshot = LicenseSnapshot.Unactivated(_product, _majorVersion);
    }

    public event Action<LicenseSnapshot>? SnapshotChanged;
    public LicenseSnapshot Snapshot { get; private set; }
    public LicenseDeviceIdentity DeviceIdentity { get; }
    public bool OnlineActivationConfigured => _activationService.IsConfigured;
    public bool LicenseVerificationConfigured => _verifier is not UnconfiguredLicenseVerifier;
    public bool HasCachedLicense => _currentEnvelope is not null;
    public string PortableLicenseStatus { get; private set; } = "尚未生成离线验证文件";
    public bool IsAllowed(Capability capability, out string reason)
    {
        // Re-evaluates first, so a licence that expired since the last check is refused at this
        // call rather than at the next refresh.
        Reevaluate();
        return _policy.IsAllowed(capability, Snapshot, _clock.UtcNow, out reason);
    }

    /// <summary>
    /// Loads the cached licence at start. A cache that cannot be read leaves the licence
    /// InvalidOrTampered, and a clock set back before the last trusted time refuses the licence
    /// until the clock is corrected; the cached envelope is kept for a refresh either way.
    /// </summary>
    public async Task<LicenseSnapshot> InitializeAsync(CancellationToken cancellationToken = default)
    {
        LicenseCacheEntry? entry;
        try { entry = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidDataException or PlatformNotSupportedException)
        {
            Publish(LicenseSnapshot.Unactivated(_product, _majorVersion) with { State = LicenseState.InvalidOrTampered, Reason = "许可证缓存无法读取：" + ex.Message });
            return Snapshot;
        }
        if (entry is null) return Snapshot;
        _currentEnvelope = entry.License;
        var now = _clock.UtcNow;
        // Example: with a trusted time of 12:00, a local clock of 11:54 gives 11:59 < 12:00 and is
        // refused; 11:56 gives 12:01 and passes.
        if (now + ClockRollbackTolerance < entry.TrustedUtc)
        {
            Publish(Failed("系统时间早于上次可信时间，请校正系统时间后重试。"));
            return Snapshot;
        }
        try
        {
            // Both the cache record and the envelope inside it must carry the current schema; a
            // mismatch ends as InvalidOrTampered through the catch below.
            if (entry.SchemaVersion != CurrentSchemaVersion || entry.License.SchemaVersion != CurrentSchemaVersion)
                throw new InvalidDataException($"不支持的许可证缓存版本 {entry.SchemaVersion}。");
            // serviceUnavailable is false here, so a usable cached licence starts as Active or
            // GracePeriod, never OfflineUntilExpiry.
            Publish(VerifyAndEvaluate(entry.License, now, false));
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException or CryptographicException)
        {
            Publish(LicenseSnapshot.Unactivated(_product, _majorVersion) with { State = LicenseState.InvalidOrTampered, Reason = ex.Message });
        }
        return Snapshot;
    }

    public void Reevaluate()
    {
        if (Snapshot.State is LicenseState.Active or LicenseState.GracePeriod or LicenseState.OfflineUntilExpiry)
        {
            // An OfflineUntilExpiry snapshot stays offline; passing false here would turn it back
            // into Active or GracePeriod without any contact with the service.
            var updated = Evaluate(Snapshot, _clock.UtcNow, serviceUnavailable: Snapshot.State == LicenseState.OfflineUntilExpiry);
            // Publishes only when something changed, so SnapshotChanged listeners aren't raised on
            // every capability check.
            if (updated != Snapshot) Publish(updated);
        }
    }

    public async Task<LicenseSnapshot> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        Reevaluate();
        // Only a paid plan in a usable state blocks a trial; an expired or refused paid licence
        // still lets the user claim one.
        if (Snapshot.Plan is LicensePlan.Monthly or LicensePlan.Annual or LicensePlan.Perpetual
            && Snapshot.State is LicenseState.Active or LicenseState.GracePeriod or LicenseState.OfflineUntilExpiry)
            throw new InvalidOperationException("已有有效正式授权，无需领取试用。");
        if (!_activationService.IsConfigured)
            throw new InvalidOperationException("首次领取或恢复试用需要连接授权服务器。");
        var result = await _activationService.StartTrialAsync(
            new LicenseTrialRequest(_product, _majorVersion, DeviceIdentity.DeviceBindingHash), cancellationToken).ConfigureAwait(false);
        // Checked before installing, so a reply that isn't an active trial bound to this device is
        // refused without touching the cache; InstallAsync then verifies it again.
        var verified = VerifyAndEvaluate(result.License, _clock.UtcNow, false);
        if (verified.Plan != LicensePlan.Trial || verified.State != LicenseState.Active)
            throw new InvalidOperationException("服务器未返回有效的试用授权。");
        return await InstallAsync(result.License, result.ServerTimeUtc, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseSnapshot> ActivateAsync(string activationCode, bool releaseExistingDevice = false, CancellationToken cancellationToken = default)
    {
        var normalized = activationCode.Trim();
        // The trimmed length must be 8 to 256 inclusive, so a blank code or a 300-character code
        // throws before any network call.
        if (normalized.Length is < 8 or > 256) throw new ArgumentException("激活码长度必须为 8..256 个字符。", nameof(activationCode));
        if (!_activationService.IsConfigured) throw new InvalidOperationException("尚未配置在线激活服务。请使用离线激活或配置服务地址。");
        var result = await _activationService.ActivateAsync(
            new LicenseActivationRequest(_product, _majorVersion, normalized, DeviceIdentity.DeviceName, DeviceIdentity.DeviceBindingHash, releaseExistingDevice), cancellationToken).ConfigureAwait(false);
        return await InstallAsync(result.License, result.ServerTimeUtc, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var current = _currentEnvelope ?? throw new InvalidOperationException("当前没有可刷新的许可证。");
        if (!_activationService.IsConfigured) throw new InvalidOperationException("尚未配置在线激活服务。");
        try
        {
            var result = await _activationService.RefreshAsync(
                new LicenseRefreshRequest(_product, _majorVersion, current, DeviceIdentity.DeviceBindingHash), cancellationToken).ConfigureAwait(false);
            return await InstallAsync(result.License, result.ServerTimeUtc, cancellationToken).ConfigureAwait(false);
        }
        catch (LicenseServiceException ex) when (ex.ErrorCode is "invalid_license" or "invalid_activation_code")
        {
            // The service has rejected this licence, so the cache, the portable file and the
            // envelope are dropped and the snapshot becomes unactivated before the error is passed
            // on.
            await ClearLocalAsync(cancellationToken).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or TaskCanceledException)
        {
            // A network failure keeps the current licence. Usable states become
            // OfflineUntilExpiry, a licence past its expiry and grace becomes Expired, and other
            // states stay as they are. The outage text replaces the reason in every case, and the
            // error is still rethrown.
            var offline = Evaluate(Snapshot, _clock.UtcNow, serviceUnavailable: true) with { Reason = "激活服务暂时不可用：" + ex.Message };
            Publish(offline);
            throw;
        }
    }

    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var current = _currentEnvelope ?? throw new InvalidOperationException("当前没有可停用的许可证。");
        if (!_activationService.IsConfigured) throw new InvalidOperationException("在线服务不可用时不能完成服务器停用；可选择仅清除本机缓存。");
        await _activationService.DeactivateAsync(new LicenseDeactivationRequest(_product, _majorVersion, current, DeviceIdentity.DeviceBindingHash), cancellationToken).ConfigureAwait(false);
        // The server is told first; the local copy is cleared only after that call returns, so a
        // failed deactivation leaves the licence installed.
        await ClearLocalAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearLocalAsync(CancellationToken cancellationToken = default)
    {
        // The cache is cleared first; if that throws, the portable file, the envelope and the
        // snapshot are left as they were.
        await _cache.ClearAsync(cancellationToken).ConfigureAwait(false);
        if (_portableLicensePath is not null)
        {
            // A portable file that can't be deleted doesn't stop the clear; the failure is only
            // recorded in PortableLicenseStatus.
            try { if (File.Exists(_portableLicensePath)) File.Delete(_portableLicensePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { PortableLicenseStatus = "离线验证文件无法删除：" + ex.Message; }
        }
        _currentEnvelope = null;
        Publish(LicenseSnapshot.Unactivated(_product, _majorVersion));
    }

    public async Task<LicenseSnapshot> ImportOfflineLicenseAsync(string path, CancellationToken cancellationToken = default)
    {
        var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        var envelope = JsonSerializer.Deserialize<SignedLicenseEnvelope>(json, JsonOptions)
            ?? throw new InvalidDataException("离线许可证文件为空。");
        if (envelope.SchemaVersion != CurrentSchemaVersion) throw new InvalidDataException($"不支持的离线许可证版本 {envelope.SchemaVersion}。");
        // An offline file brings no server time, so the local clock serves as the trusted time.
        return await InstallAsync(envelope, _clock.UtcNow, cancellationToken).ConfigureAwait(false);
    }

    public async Task ExportOfflineRequestAsync(string path, CancellationToken cancellationToken = default)
    {
        var now = _clock.UtcNow;
        // 24 random bytes encode to 32 Base64Url characters (24 / 3 × 4, with no padding), giving
        // each request a fresh nonce alongside its new Guid.
        var nonce = Base64Url(RandomNumberGenerator.GetBytes(24));
        var request = new OfflineActivationRequest(CurrentSchemaVersion, Guid.NewGuid(), _product, _majorVersion,
            DeviceIdentity.DeviceName, DeviceIdentity.DeviceBindingHash, now, nonce);
        var json = JsonSerializer.Serialize(request, JsonOptions);
        await WriteAtomicAsync(path, json, cancellationToken).ConfigureAwait(false);
    }

    public Task<LicenseSnapshot> InstallPurchasedLicenseAsync(LicenseServiceResult result, LicensePlan expectedPlan,
        CancellationToken cancellationToken = default, string? expectedLicenseId = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A missing licence or an unset server time (default DateTimeOffset) rejects the response
        // before any verification.
        if (result.License is null || result.ServerTimeUtc == default)
            throw new InvalidDataException("购买授权响应缺少许可证或可信服务时间。");
        if (expectedPlan is not (LicensePlan.Monthly or LicensePlan.Annual or LicensePlan.Perpetual))
            throw new ArgumentException("购买授权必须对应正式套餐。", nameof(expectedPlan));
        // Passing the expected plan makes InstallAsync require active signed claims and match the
        // plan, product, major version, a device binding and a licence id before anything is
        // stored.
        return InstallAsync(result.License, result.ServerTimeUtc, cancellationToken, expectedPlan, expectedLicenseId);
    }

    private async Task<LicenseSnapshot> InstallAsync(SignedLicenseEnvelope envelope, DateTimeOffset trustedUtc, CancellationToken cancellationToken,
        LicensePlan? expectedPurchasedPlan = null, string? expectedLicenseId = null)
    {
        if (envelope.SchemaVersion != CurrentSchemaVersion)
            throw new InvalidDataException($"不支持的许可证信封版本 {envelope.SchemaVersion}。");
        var now = _clock.UtcNow;
        // The last argument is true only for purchases; it makes VerifyAndEvaluate throw unless
        // the signed state itself is Active.
        var verified = VerifyAndEvaluate(envelope, now, false, expectedPurchasedPlan.HasValue);
        if (expectedPurchasedPlan is { } expectedPlan
            && (verified.State != LicenseState.Active || verified.Plan != expectedPlan || verified.Product != _product
                || verified.MajorVersion != _majorVersion || string.IsNullOrWhiteSpace(verified.DeviceBindingHash)
                || string.IsNullOrWhiteSpace(verified.LicenseId)
                || expectedLicenseId is not null && verified.LicenseId != expectedLicenseId))
            throw new InvalidOperationException("购买授权的有效状态、产品、版本、设备或套餐验证失败，未安装授权。");
        // Other installs accept any verified state except InvalidOrTampered, so an expired or
        // future-dated licence is still cached and published with that state.
        if (verified.State == LicenseState.InvalidOrTampered)
            throw new InvalidOperationException(verified.Reason);
        // The trusted time is the server time unless that is more than a day ahead of the local
        // clock, and it is never stored earlier than now. Example: at 10:00, a server time of
        // 10:03 stores 10:03, two days ahead stores 10:00, and 09:50 stores 10:00.
        var safeTrustedUtc = trustedUtc > now + TimeSpan.FromDays(1) ? now : trustedUtc;
        // The cache is written before the in-memory envelope and snapshot change, so a failed save
        // leaves the previous licence in force.
        await _cache.SaveAsync(new LicenseCacheEntry(CurrentSchemaVersion, envelope, safeTrustedUtc > now ? safeTrustedUtc : now, now), cancellationToken).ConfigureAwait(false);
        await SavePortableLicenseAsync(envelope, cancellationToken).ConfigureAwait(false);
        _currentEnvelope = envelope;
        Publish(verified);
        return verified;
    }

    private async Task SavePortableLicenseAsync(SignedLicenseEnvelope envelope, CancellationToken cancellationToken)
    {
        if (_portableLicensePath is null) return;
        // The portable copy is optional: write failures are reported in PortableLicenseStatus and
        // never fail the install.
        try
        {
            await WriteAtomicAsync(_portableLicensePath, JsonSerializer.Serialize(envelope, JsonOptions), cancellationToken).ConfigureAwait(false);
            PortableLicenseStatus = "离线验证文件已更新：" + _portableLicensePath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PortableLicenseStatus = "程序目录不可写，未生成离线验证文件：" + ex.Message;
        }
    }

    private LicenseSnapshot VerifyAndEvaluate(SignedLicenseEnvelope envelope, DateTimeOffset now, bool serviceUnavailable, bool requireActiveClaims = false)
    {
        if (string.IsNullOrWhiteSpace(envelope.PayloadBase64Url) || string.IsNullOrWhiteSpace(envelope.SignatureBase64Url))
            throw new InvalidDataException("许可证信封缺少签名数据。");
        // The verifier turns the signed payload into a snapshot; this method adds only the device
        // check and the date evaluation on top of it.
        var snapshot = _verifier.Verify(envelope.PayloadBase64Url, envelope.SignatureBase64Url);
        if (requireActiveClaims && snapshot.State != LicenseState.Active)
            throw new InvalidOperationException("购买授权签名内容未处于有效状态。");
        // A licence with no binding hash skips this check. FixedTimeEquals returns false when the
        // two UTF-8 byte lengths differ.
        if (!string.IsNullOrWhiteSpace(snapshot.DeviceBindingHash) && !CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(snapshot.DeviceBindingHash), Encoding.UTF8.GetBytes(DeviceIdentity.DeviceBindingHash)))
            return snapshot with { State = LicenseState.InvalidOrTampered, Reason = "许可证绑定到另一台设备。" };
        return Evaluate(snapshot, now, serviceUnavailable);
    }

    private static LicenseSnapshot Evaluate(LicenseSnapshot snapshot, DateTimeOffset now, bool serviceUnavailable)
    {
        // Only usable states are evaluated from the dates. Any other state, such as a signed
        // Revoked, CriticallyVulnerable, a device mismatch or an expiry, is returned unchanged and
        // is never upgraded by any date check below.
        if (snapshot.State is not (LicenseState.Active or LicenseState.GracePeriod or LicenseState.OfflineUntilExpiry)) return snapshot;
        // Example: with NotBefore at 12:10 and the clock at 12:00, 12:05 < 12:10, so the licence
        // counts as not yet valid; a NotBefore of 12:04 would pass.
        if (snapshot.NotBefore is { } start && start > now + ClockRollbackTolerance)
            return snapshot with { State = LicenseState.ClockRollbackOrFuture, Reason = "许可证尚未生效或系统时间不正确。" };
        if (snapshot.IssuedAt is { } issued && issued > now + ClockRollbackTolerance)
            return snapshot with { State = LicenseState.ClockRollbackOrFuture, Reason = "许可证签发时间晚于当前系统时间。" };
        // Perpetual licences ignore ExpiresAt and GraceEndsAt entirely.
        if (snapshot.Plan == LicensePlan.Perpetual)
            return snapshot with { State = serviceUnavailable ? LicenseState.OfflineUntilExpiry : LicenseState.Active };
        if (snapshot.ExpiresAt is { } expires && expires > now)
            return snapshot with { State = serviceUnavailable ? LicenseState.OfflineUntilExpiry : LicenseState.Active };
        // Trials get no grace period, so a trial past ExpiresAt goes straight to Expired. A
        // non-perpetual licence with no ExpiresAt and no future grace end also falls through to
        // Expired.
        if (snapshot.Plan != LicensePlan.Trial && snapshot.GraceEndsAt is { } graceEnds && graceEnds > now)
            return snapshot with { State = serviceUnavailable ? LicenseState.OfflineUntilExpiry : LicenseState.GracePeriod };
        return snapshot with { State = LicenseState.Expired, Reason = "许可证已到期。" };
    }

    /// <summary>
    /// Starts from an unactivated snapshot, so nothing from the cached licence is carried into the
    /// refused state.
    /// </summary>
    private LicenseSnapshot Failed(string reason) => LicenseSnapshot.Unactivated(_product, _majorVersion) with
    { State = LicenseState.ClockRollbackOrFuture, Reason = reason };

    private void Publish(LicenseSnapshot snapshot)
    {
        // Snapshot is set before the event fires, so handlers that read it see the value they were
        // given; the handlers run before Publish returns.
        Snapshot = snapshot;
        SnapshotChanged?.Invoke(snapshot);
    }

    private static async Task WriteAtomicAsync(string path, string content, CancellationToken cancellationToken)
    {
        var fullPath = Path.GetFullPath(path);
        // GetDirectoryName gives null for a root path; any other missing directory is created.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("目标目录无效。"));
        var temporaryPath = fullPath + ".tmp";
        // The content goes to a .tmp sibling first and is then moved over the target, so readers
        // find the old file or the complete new one, never a partial write. A .tmp file left by a
        // failed move is overwritten on the next write.
        await File.WriteAllTextAsync(temporaryPath, content, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, fullPath, overwrite: true);
    }

    /// <summary>
    /// Disposes the verifier and the activation service whenever they are disposable, so those
    /// instances belong to the manager after construction.
    /// </summary>
    public void Dispose()
    {
        (_verifier as IDisposable)?.Dispose();
        (_activationService as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Standard Base64 mapped to the URL-safe alphabet: '+' becomes '-', '/' becomes '_', and
    /// trailing '=' padding is removed.
    /// </summary>
    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
