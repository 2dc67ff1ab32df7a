/*
 * Decides whether a licence snapshot permits one capability at a given moment. A time check, a
 * usable state and an entitlement must all pass, except that activating, viewing and clearing a
 * licence are always allowed.
 */
using Renvatec.Domain;

namespace Renvatec.Application;

public sealed class LicensePolicy : ILicensePolicy
{
    public bool IsAllowed(Capability capability, LicenseSnapshot snapshot, DateTimeOffset now, out string reason)
    {
        if (capability is Capability.ActivateLicense or Capability.ViewLicense or Capability.ClearLocalLicense)
        { reason = string.Empty; return true; }
        // A trial needs an ExpiresAt still in the future. Other plans pass when perpetual, when
        // ExpiresAt is absent or still ahead, or when in grace or offline with GraceEndsAt still
        // ahead.
        var timeAllowsService = snapshot.Plan == LicensePlan.Trial
            ? snapshot.ExpiresAt is { } trialExpiry && trialExpiry > now
            : snapshot.Plan == LicensePlan.Perpetual
                || snapshot.ExpiresAt is not { } expiry || expiry > now
                || snapshot.State is LicenseState.GracePeriod or LicenseState.OfflineUntilExpiry
                    && snapshot.GraceEndsAt is { } grace && grace > now;
        var stateAllowsService = snapshot.State is LicenseState.Active or LicenseState.GracePeriod or LicenseState.OfflineUntilExpiry;
        var entitled = snapshot.Entitlements.Contains(capability)
            || capability == Capability.RenewLicense && snapshot.Entitlements.Contains(Capability.ActivateLicense);
        var allowed = timeAllowsService && stateAllowsService && entitled;
        // A denial returns the snapshot's own Reason rather than naming which check failed.
        reason = allowed ? string.Empty : snapshot.Reason;
        return allowed;
    }
}
