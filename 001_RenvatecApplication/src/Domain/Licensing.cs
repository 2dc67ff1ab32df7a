using System.Text.Json.Serialization;

namespace Renvatec.Domain;

/// <summary>
/// What a licence may grant. Signed entitlements carry these by name, so renaming a member
/// invalidates issued licences.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Capability>))]
public enum Capability
{
    ActivateLicense,
    ViewLicense,
    ClearLocalLicense,
    RenewLicense,
    Access,
    ConnectDevice,
    Read,
    Polling,
    Write,
    BusScanning,
    RegisterScanning,
    RawTransmission,
    SerialProtocolTools,
    OpenProject,
    SaveProject,
    ViewAndExportData
}

[JsonConverter(typeof(JsonStringEnumConverter<LicensePlan>))]
public enum LicensePlan
{
    None,
    Trial,
    Monthly,
    Annual,
    Perpetual
}

[JsonConverter(typeof(JsonStringEnumConverter<LicenseState>))]
public enum LicenseState
{
    Unactivated,
    Active,
    GracePeriod,
    OfflineUntilExpiry,
    Expired,
    Revoked,
    DeviceMismatch,
    RetiredPlan,
    ClockRollbackOrFuture,
    InvalidOrTampered,
    CriticallyVulnerable
}

/// <summary>
/// The licence as the signed payload states it, with State and Reason set by evaluation.
/// </summary>
public sealed record LicenseSnapshot(
    string Product,
    int MajorVersion,
    LicensePlan Plan,
    LicenseState State,
    string Reason,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceEndsAt,
    DateTimeOffset? NotBefore,
    DateTimeOffset? IssuedAt,
    IReadOnlyCollection<Capability> Entitlements,
    string DeviceBindingHash,
    string LicenseId)
{
    public static LicenseSnapshot Unactivated(string product, int majorVersion) => new(
        product, majorVersion, LicensePlan.None, LicenseState.Unactivated, "尚未激活许可证。",
        null, null, null, null, [], "", "");
}

public sealed record SignedLicenseEnvelope(int SchemaVersion, string PayloadBase64Url, string SignatureBase64Url);

public sealed record LicenseCacheEntry(int SchemaVersion, SignedLicenseEnvelope License, DateTimeOffset TrustedUtc, DateTimeOffset SavedUtc);

public sealed record LicenseTrialRequest(string Product, int MajorVersion, string DeviceBindingHash);

public sealed record LicenseActivationRequest(string Product, int MajorVersion, string ActivationCode, string DeviceName,
    string DeviceBindingHash, bool ReleaseExistingDevice);

public sealed record LicenseRefreshRequest(string Product, int MajorVersion, SignedLicenseEnvelope License, string DeviceBindingHash);

public sealed record LicenseDeactivationRequest(string Product, int MajorVersion, SignedLicenseEnvelope License, string DeviceBindingHash);

public sealed record OfflineActivationRequest(int SchemaVersion, Guid RequestId, string Product, int MajorVersion,
    string DeviceName, string DeviceBindingHash, DateTimeOffset CreatedAtUtc, string Nonce);

public sealed record LicenseDeviceIdentity(string DeviceName, string DeviceBindingHash);
