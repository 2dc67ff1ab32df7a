/*
 * Immutable row holding a capability's name, status text and foreground value.
 */
namespace Renvatec.Presentation.Wpf;

public sealed record LicenseCapabilityRow(string Name, string Status, string Foreground);
