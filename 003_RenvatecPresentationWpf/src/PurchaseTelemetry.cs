/*
 * Helpers that keep purchase telemetry from affecting the purchase and keep its values bounded.
 * Track swallows any exception the telemetry service throws, and elapsed times are clamped. Plans
 * map to a few fixed lowercase strings. ErrorCategory reduces an exception to a short category
 * string, and SafeErrorCategory passes only known category strings through, replacing any other
 * with "unknown".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Renvatec.Application;
using Renvatec.Domain;

namespace Renvatec.Presentation.Wpf;

internal static class PurchaseTelemetry
{
    internal static void Track(ITelemetryService telemetry, string name, Dictionary<string, object?> properties)
    {
        try
        {
            telemetry.Track(name, properties);
        }
        catch (Exception)
        {
            // Telemetry must never influence purchase behavior.
        }
    }

    internal static long ElapsedMilliseconds(long started)
    {
        // started must be a Stopwatch timestamp. The elapsed time is truncated to whole
        // milliseconds and clamped to 0 through 86,400,000 (one day), so a 90,000,000 ms span
        // reports 86,400,000.
        return Math.Clamp((long)Stopwatch.GetElapsedTime(started).TotalMilliseconds, 0L, 86400000L);
    }

    internal static string Plan(LicensePlan plan)
    {
        return plan switch
        {
            LicensePlan.Trial => "trial",
            LicensePlan.Monthly => "monthly",
            LicensePlan.Annual => "annual",
            LicensePlan.Perpetual => "perpetual",
            _ => "none"
        };
    }

    internal static string SafeErrorCategory(string category)
    {
        return category switch
        {
            "none" or "cancelled" or "timeout" or "network" or "http_client" or "http_server" or
                "invalid_data" or "quote_changed" or "license_denied" or "permission_denied" or
                "io" or "component_unavailable" or "navigation_blocked" or "browser_process" => category,
            _ => "unknown"
        };
    }

    internal static string ErrorCategory(Exception exception)
    {
        // GetBaseException unwraps inner exceptions, so a wrapped TimeoutException is still
        // reported as "timeout".
        Exception root = exception.GetBaseException();
        if (root is OperationCanceledException) return "cancelled";
        if (root is TimeoutException) return "timeout";
        if (root is LicenseServiceException licenseFailure)
        {
            // Only the purchase_quote_changed error code gets its own category, and every other
            // license error becomes license_denied.
            return licenseFailure.ErrorCode == "purchase_quote_changed"
                ? "quote_changed"
                : "license_denied";
        }

        if (root is HttpRequestException httpFailure)
        {
            HttpStatusCode? status = httpFailure.StatusCode;
            // A missing status code means no HTTP response was received.
            if (!status.HasValue) return "network";
            // Codes of 500 and above count as server errors, and lower codes such as 404 count as
            // client errors.
            return (int)status.Value >= 500 ? "http_server" : "http_client";
        }

        if (root is UnauthorizedAccessException) return "permission_denied";
        if (root is InvalidDataException) return "invalid_data";
        if (root is IOException) return "io";
        return "unknown";
    }
}
