using System.Text;
using System.Text.Json;

namespace Renvatec.Application;

public sealed record WorkspaceProjectLoadResult(WorkspaceProject Project, bool LoadedFromBackup);

/// <summary>
/// Saves a workspace atomically: the new file is written beside the old one and swapped in, and
/// the previous version stays as "*.bak". A file that cannot be read loads from that backup.
/// </summary>
public sealed class WorkspaceProjectStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task SaveAsync(string path, WorkspaceProject project, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        var temporaryPath = fullPath + ".tmp";
        // The whole file is written to .tmp first, without a BOM, so a failure here leaves the
        // existing file untouched.
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(project, JsonOptions), new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        // File.Replace needs an existing target. The first save has nothing to back up, so it
        // moves the file instead.
        if (File.Exists(fullPath)) File.Replace(temporaryPath, fullPath, fullPath + ".bak");
        else File.Move(temporaryPath, fullPath);
    }

    public async Task<WorkspaceProjectLoadResult> LoadWithRecoveryAsync(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        try
        {
            return new(await LoadAsync(fullPath, cancellationToken).ConfigureAwait(false), false);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException && File.Exists(fullPath + ".bak"))
        {
            return new(await LoadAsync(fullPath + ".bak", cancellationToken).ConfigureAwait(false), true);
        }
    }

    private static async Task<WorkspaceProject> LoadAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var project = await JsonSerializer.DeserializeAsync<WorkspaceProject>(stream, JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("工程文件为空。");
        // A file from a newer schema is rejected here too, which also sends the load to the
        // backup.
        if (project.SchemaVersion is < 1 or > WorkspaceProject.CurrentSchemaVersion)
            throw new InvalidDataException($"不支持的工程文件版本 {project.SchemaVersion}。");
        return project;
    }
}
