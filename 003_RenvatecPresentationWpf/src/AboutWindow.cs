/*
 * Opens the license center window on its about page, passing the manager and telemetry through.
 */
using Renvatec.Application;

namespace Renvatec.Presentation.Wpf;

public sealed class AboutWindow : LicenseCenterWindow
{
    public AboutWindow(LicenseManager manager, ITelemetryService? telemetry = null)
        : base(manager, telemetry, preferredPage: "about")
    {
    }
}
