/*
 * Keeps register scan settings for each device in one JSON file under the local application data
 * folder. Load reads the file and returns that device's entry. Save reads the whole file, replaces
 * or adds that device's entry and writes it all back, so entries for other devices are kept. Both
 * swallow every exception: Load then returns null and Save does nothing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// Every setting except Function is stored as a string, so nothing here checks that the values are
/// numbers.
/// </summary>
internal sealed record RegisterScanPreferences(
    string UnitId,
    ModbusFunction Function,
    string StartAddress,
    string EndAddress,
    string BatchSize,
    string RequestInterval,
    string RetryCount);

internal static class RegisterScanPreferencesStore
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ModbusMasterStudio",
        "register-scan-settings.json");

    public static RegisterScanPreferences? Load(string deviceKey)
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return null;
            }

            var file = JsonSerializer.Deserialize<RegisterScanPreferencesFile>(File.ReadAllText(SettingsPath));
            // A file that deserializes to null, or has no entry for the key, yields null.
            return file?.Devices.GetValueOrDefault(deviceKey);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string deviceKey, RegisterScanPreferences preferences)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // A file that holds JSON null is treated like a missing file.
            var file = File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<RegisterScanPreferencesFile>(File.ReadAllText(SettingsPath)) ?? new RegisterScanPreferencesFile()
                : new RegisterScanPreferencesFile();
            // The indexer overwrites an existing entry whose key differs only in case.
            file.Devices[deviceKey] = preferences;
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }
}

internal sealed class RegisterScanPreferencesFile
{
    public int Version { get; init; } = 1;

    /// <summary>
    /// Device keys match without regard to case, so "PLC1" and "plc1" share one entry. Loading
    /// fills this dictionary instead of replacing it, so the comparer survives a reload.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, RegisterScanPreferences> Devices { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
