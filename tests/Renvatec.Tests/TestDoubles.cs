using Renvatec.Application;
using Renvatec.Domain;

// The device and server stand-ins answer within timeouts; test classes run one at a time so a
// busy class does not starve another's timers on a two-core machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renvatec.Tests;

/// <summary>
/// In-memory replacements for the DPAPI files, which exist only on Windows.
/// </summary>
internal sealed class MemoryLicenseCache(LicenseCacheEntry? entry = null) : ILicenseCache
{
    public LicenseCacheEntry? Entry { get; private set; } = entry;
    public Task<LicenseCacheEntry?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Entry);
    public Task SaveAsync(LicenseCacheEntry entry, CancellationToken cancellationToken) { Entry = entry; return Task.CompletedTask; }
    public Task ClearAsync(CancellationToken cancellationToken) { Entry = null; return Task.CompletedTask; }
}

internal sealed class MemoryPendingPurchaseStore : IPendingPurchaseStore
{
    public PendingPurchase? Pending { get; private set; }
    public Task<PendingPurchase?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Pending);
    public Task SaveAsync(PendingPurchase purchase, CancellationToken cancellationToken) { Pending = purchase; return Task.CompletedTask; }
    public Task ClearAsync(CancellationToken cancellationToken) { Pending = null; return Task.CompletedTask; }
}
