/*
 * Serves as the activation service when no server is set up. IsConfigured is false, and each
 * operation returns an already-faulted task, so the error surfaces when the task is awaited rather
 * than when the method is called.
 */
using Renvatec.Domain;

namespace Renvatec.Application;

public sealed class UnconfiguredLicenseActivationService : ILicenseActivationService
{
    public bool IsConfigured => false;
    public Task<LicenseServiceResult> StartTrialAsync(LicenseTrialRequest request, CancellationToken cancellationToken) => Task.FromException<LicenseServiceResult>(NotConfigured());
    public Task<LicenseServiceResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken) => Task.FromException<LicenseServiceResult>(NotConfigured());
    public Task<LicenseServiceResult> RefreshAsync(LicenseRefreshRequest request, CancellationToken cancellationToken) => Task.FromException<LicenseServiceResult>(NotConfigured());
    public Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken) => Task.FromException(NotConfigured());

    /// <summary>
    /// A new exception is built per call, so each faulted task carries its own instance.
    /// </summary>
    private static InvalidOperationException NotConfigured() => new("尚未配置在线激活服务。可使用离线许可证，或配置 RENVATEC_LICENSE_SERVER_URL。");
}
