/*
 * Lists serial ports for selection, labelling each one with a device description from the Windows
 * registry when one exists. Port names come from SerialRtuTransport. Visit walks the device
 * enumeration tree recursively and maps each COM name to a cleaned description. Off Windows, or
 * when the registry cannot be read, the map stays empty and ports show by bare name.
 */
using Renvatec.Infrastructure;
using Microsoft.Win32;

namespace Renvatec.Presentation.Wpf;

public sealed record SerialPortOption(string PortName, string DisplayName);

public static class SerialPortCatalog
{
    public static IReadOnlyList<SerialPortOption> GetAvailablePorts()
    {
        var ports = SerialRtuTransport.GetPortNames();
        var friendlyNames = ReadFriendlyNames();

        // Ports without a non-blank description show just their name. Sorting is numeric, so COM2
        // precedes COM10, and the name breaks ties.
        return ports
            .Select(port => new SerialPortOption(
                port,
                friendlyNames.TryGetValue(port, out var friendlyName) && !string.IsNullOrWhiteSpace(friendlyName)
                    ? FormatDisplayName(port, friendlyName)
                    : port))
            .OrderBy(option => PortNumber(option.PortName))
            .ThenBy(option => option.PortName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static Dictionary<string, string> ReadFriendlyNames()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows())
        {
            return result;
        }

        // Access or I/O errors leave the map empty or partial rather than failing the whole port
        // list.
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
            if (root is not null)
            {
                Visit(root, result, 0);
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
        {
        }

        return result;
    }

    private static void Visit(RegistryKey key, IDictionary<string, string> result, int depth)
    {
        // The Enum key is depth 0, so only keys up to three levels below it are examined.
        if (depth > 3)
        {
            return;
        }

        // A key counts when its Device Parameters subkey holds a PortName starting with COM.
        // FriendlyName is preferred, with DeviceDesc as the fallback, and a later key for the same
        // port overwrites an earlier one.
        var portName = ReadString(key, "Device Parameters", "PortName");
        if (!string.IsNullOrWhiteSpace(portName) && portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
        {
            var friendlyName = key.GetValue("FriendlyName") as string;
            if (string.IsNullOrWhiteSpace(friendlyName))
            {
                friendlyName = key.GetValue("DeviceDesc") as string;
            }

            if (!string.IsNullOrWhiteSpace(friendlyName))
            {
                result[portName] = NormalizeDeviceDescription(friendlyName);
            }
        }

        foreach (var subKeyName in key.GetSubKeyNames())
        {
            // A subkey that cannot be opened is skipped, and the walk continues with its siblings.
            try
            {
                using var child = key.OpenSubKey(subKeyName);
                if (child is not null)
                {
                    Visit(child, result, depth + 1);
                }
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
            {
            }
        }
    }

    private static string? ReadString(RegistryKey key, string childName, string valueName)
    {
        using var child = key.OpenSubKey(childName);
        return child?.GetValue(valueName) as string;
    }

    private static string NormalizeDeviceDescription(string value)
    {
        var semicolon = value.LastIndexOf(';');
        return (semicolon >= 0 ? value[(semicolon + 1)..] : value).Trim();
    }

    /// <summary>
    /// Appends "(COM3)" unless the description already contains it in any case.
    /// </summary>
    private static string FormatDisplayName(string port, string friendlyName)
        => friendlyName.Contains($"({port})", StringComparison.OrdinalIgnoreCase)
            ? friendlyName
            : friendlyName + " (" + port + ")";

    /// <summary>
    /// Parses what follows the first three characters, so "COM12" gives 12. Anything non-numeric
    /// gets int.MaxValue and sorts last.
    /// </summary>
    private static int PortNumber(string value)
        => int.TryParse(value.AsSpan(3), out var number) ? number : int.MaxValue;
}
