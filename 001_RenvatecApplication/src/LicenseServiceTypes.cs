using System.Net;
using Renvatec.Domain;

namespace Renvatec.Application;

/// <summary>
/// A licence issued by the server, with the server's time for the trusted clock.
/// </summary>
public sealed record LicenseServiceResult(SignedLicenseEnvelope License, DateTimeOffset ServerTimeUtc);

/// <summary>
/// A refusal from the licence or purchase server; ErrorCode is the server's machine-readable code.
/// </summary>
public sealed class LicenseServiceException(string message, string errorCode, HttpStatusCode? statusCode = null) : Exception(message)
{
    public string ErrorCode { get; } = errorCode;
    public HttpStatusCode? StatusCode { get; } = statusCode;
}

public sealed class SystemLicenseClock : ILicenseClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>
/// Stands in when no public key is built in: every licence is refused.
/// </summary>
public sealed class UnconfiguredLicenseVerifier : ILicenseVerifier
{
    public LicenseSnapshot Verify(string payloadBase64Url, string signatureBase64Url) =>
        throw new InvalidOperationException("未配置许可证验证公钥，无法验证许可证。");
}
