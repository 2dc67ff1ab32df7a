/*
 * Builds the telemetry service from environment variables, falling back to a built-in server
 * address and a "stable" channel. It hands the service a folder under local application data and
 * the entry assembly's version. An invalid URL, or an I/O, access or argument failure, yields the
 * shared no-op service.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using Renvatec.Application;
using Renvatec.Infrastructure;

namespace Renvatec.Presentation.Wpf;

public static class TelemetryRuntime
{
    private const string ProductionServerUrl = "https://telemetry.example/";

    public static ITelemetryService CreateDefault()
    {
        try
        {
            var serverUrl = Environment.GetEnvironmentVariable("RENVATEC_TELEMETRY_SERVER_URL")?.Trim();
            // An unset or blank telemetry variable falls back to the license server variable.
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                serverUrl = Environment.GetEnvironmentVariable("RENVATEC_LICENSE_SERVER_URL")?.Trim();
            }

            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                serverUrl = ProductionServerUrl;
            }

            // A relative address such as "telemetry" fails this check.
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri))
            {
                return NullTelemetryService.Instance;
            }

            var baseDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ModbusMasterStudio",
                "Telemetry");
            // Uses "unknown" only when neither version source is available.
            var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
                ?? "unknown";
            var channel = Environment.GetEnvironmentVariable("RENVATEC_BUILD_CHANNEL")?.Trim();
            if (string.IsNullOrWhiteSpace(channel))
            {
                channel = "stable";
            }

            // Redirects are not followed.
            var client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromSeconds(3),
            };
            try
            {
                return new ProductTelemetryService(client, new TelemetryOptions(uri, baseDirectory, version, channel));
            }
            catch
            {
                // The client is disposed only if construction fails.
                client.Dispose();
                throw;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return NullTelemetryService.Instance;
        }
    }
}
