/*
 * Declares the contracts and shared enums the application layer builds on: serial and network
 * transports that exchange raw bytes and can report observed traffic, baud-rate probing, a
 * licensing stack (cache, clock, policy, signature verifier, activation service, device identity),
 * telemetry sessions, and a purchase flow backed by a store for one pending purchase. Only
 * signatures are given here, so any required call order, such as connecting before exchanging, is
 * up to the implementations.
 */
using System.Text.Json.Serialization;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

public interface IBaudRateProbe
{
    Task<ScanEvidence> ProbeAsync(int baudRate, CancellationToken cancellationToken);
}

public enum AddressDisplayMode
{
    ProtocolZeroBased,
    OneBased,
    Traditional
}

/// <summary>
/// Each member has an explicit value, from manual write at 0 to scan at 3, so code that sorts or
/// compares priorities by number depends on these values staying as they are.
/// </summary>
public enum RequestPriority
{
    ManualWrite = 0,
    ManualRead = 1,
    Poll = 2,
    Scan = 3
}

public enum TrafficDirection
{
    Transmit,
    Receive,
    Error
}

public interface IObservedTransport
{
    /// <summary>
    /// The same event signature appears on IModbusSession, so a session can pass along frames
    /// raised by its transport.
    /// </summary>
    event Action<TrafficFrame>? TrafficObserved;
}

public interface ITransport : IAsyncDisposable
{
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Sends one request frame and returns the response bytes, with the timeout given per call
    /// rather than fixed on the transport.
    /// </summary>
    Task<byte[]> ExchangeAsync(byte[] request, TimeSpan timeout, CancellationToken cancellationToken);
    Task DisconnectAsync(CancellationToken cancellationToken);
}

/// <summary>
/// JsonStringEnumConverter writes these values as their member names, not as integers, so renaming
/// a member changes the JSON this type reads and writes.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PointSettingMode { Inherit, Override, Disabled }

public interface ILicenseCache
{
    Task<LicenseCacheEntry?> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(LicenseCacheEntry entry, CancellationToken cancellationToken);
    Task ClearAsync(CancellationToken cancellationToken);
}

public interface ILicenseClock
{
    DateTimeOffset UtcNow { get; }
}

public interface ILicensePolicy
{
    /// <summary>
    /// The current time is passed in rather than read inside the method, and the reason for a
    /// refusal is returned through the out parameter.
    /// </summary>
    bool IsAllowed(Capability capability, LicenseSnapshot snapshot, DateTimeOffset now, out string reason);
}

public interface ILicenseVerifier
{
    /// <summary>
    /// Takes the payload and its signature as separate base64url strings and returns the decoded
    /// snapshot.
    /// </summary>
    LicenseSnapshot Verify(string payloadBase64Url, string signatureBase64Url);
}

public interface ILicenseActivationService
{
    bool IsConfigured { get; }
    Task<LicenseServiceResult> StartTrialAsync(LicenseTrialRequest request, CancellationToken cancellationToken);
    Task<LicenseServiceResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken);
    Task<LicenseServiceResult> RefreshAsync(LicenseRefreshRequest request, CancellationToken cancellationToken);
    Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken);
}

public interface ILicenseDeviceIdentityProvider
{
    LicenseDeviceIdentity GetCurrent();
}

public interface ITelemetryService : IAsyncDisposable
{
    Task StartSessionAsync(IReadOnlyDictionary<string, object?>? properties = null, CancellationToken cancellationToken = default);
    void Track(string eventName, IReadOnlyDictionary<string, object?>? properties = null);
    Task EndSessionAsync(string exitReason, IReadOnlyDictionary<string, object?>? properties = null, CancellationToken cancellationToken = default);
    Task FlushAsync(TimeSpan timeout, CancellationToken cancellationToken = default);
}

public interface IPendingPurchaseStore
{
    /// <summary>
    /// The store holds a single pending purchase: Load returns it or null, and Clear removes it.
    /// </summary>
    Task<PendingPurchase?> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(PendingPurchase purchase, CancellationToken cancellationToken);
    Task ClearAsync(CancellationToken cancellationToken);
}

public interface IPurchaseService
{
    bool IsConfigured { get; }
    Task<PurchaseCatalog> GetProductsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Every call except GetProductsAsync takes the pending purchase.
    /// </summary>
    Task<PurchaseOrder> CreateOrderAsync(PendingPurchase purchase, CancellationToken cancellationToken);
    Task<PurchaseOrder> GetOrderAsync(PendingPurchase purchase, CancellationToken cancellationToken);
    Task<string> GetPaymentHtmlAsync(PendingPurchase purchase, CancellationToken cancellationToken);
    Task<LicenseServiceResult> ActivateAsync(PendingPurchase purchase, CancellationToken cancellationToken);
    Task<PurchaseOrder> CancelAsync(PendingPurchase purchase, CancellationToken cancellationToken);
}
