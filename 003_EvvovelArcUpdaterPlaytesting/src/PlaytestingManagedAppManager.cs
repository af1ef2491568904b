using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// One playtesting build the updater installed and may remove again: the slot it fills, the name
/// the uninstall window shows and the folder the build went into.
/// </summary>
public sealed record PlaytestingManagedAppRecord(string SlotId, string DisplayName, string InstallDirectory);

/// <summary>
/// What an uninstall did: how many of the updater's files it removed, and whether the install
/// folder is still there because it holds files the updater never put there.
/// </summary>
public sealed record PlaytestingManagedAppUninstallResult(int RemovedFiles, bool InstallDirectoryRemains);

/// <summary>
/// Keeps one JSON record per installed slot in the updater's state directory and uninstalls a
/// slot from its installation's own .arc-state.json, so that only files the updater wrote are
/// removed and the user's own files (saves, settings, backups) stay.
/// </summary>
public sealed class PlaytestingManagedAppManager(string recordDirectory)
{
    private const string SchemaName = "evvovel.playtesting.managed-app/1";
    private readonly string recordDirectory = Path.GetFullPath(recordDirectory);

    /// <summary>
    /// The records live in "managed-apps" beside the rest of the updater's state (language.json,
    /// the session), the directory that --uninstall-state names.
    /// </summary>
    public static PlaytestingManagedAppManager CreatePlatformDefault(string stateDirectory) =>
        new(Path.Combine(Path.GetFullPath(stateDirectory), "managed-apps"));

    public async Task<PlaytestingManagedAppRecord?> FindAsync(string slotId,
        CancellationToken cancellationToken = default)
    {
        var path = RecordPath(slotId);
        // A missing record means the slot was never installed here or is already removed.
        if (!File.Exists(path)) return null;
        try
        {
            // ConfigureAwait(false): the updater's App waits for FindAsync on its UI thread during start.
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (bytes.Length > 64 * 1024) throw new InvalidDataException();
            var stored = JsonSerializer.Deserialize<StoredManagedApp>(bytes, JsonOptions);
            // A record must name its own slot and an absolute folder; anything else is not trusted
            // as a list of what to delete.
            if (stored?.Schema != SchemaName || stored.SlotId != slotId ||
                string.IsNullOrWhiteSpace(stored.InstallDirectory) ||
                !Path.IsPathFullyQualified(stored.InstallDirectory))
                throw new InvalidDataException();
            return new PlaytestingManagedAppRecord(stored.SlotId,
                string.IsNullOrWhiteSpace(stored.DisplayName) ? stored.SlotId : stored.DisplayName,
                Path.GetFullPath(stored.InstallDirectory));
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException or JsonException or
                InvalidDataException)
        {
            throw new PlaytestingLauncherException("managed_app_store_invalid",
                "Die gespeicherte Installation ist ungültig; es wurden keine Dateien verändert.",
                0, "", error, 0);
        }
    }

    /// <summary>
    /// Called after a slot is installed, so that --uninstall-slot can find it later. A second call
    /// for the same slot replaces its record (a new name or folder).
    /// </summary>
    public async Task RegisterAsync(PlaytestingManagedAppRecord app,
        CancellationToken cancellationToken = default)
    {
        var path = RecordPath(app.SlotId);
        if (string.IsNullOrWhiteSpace(app.InstallDirectory) ||
            !Path.IsPathFullyQualified(app.InstallDirectory))
            throw new PlaytestingLauncherException("installation_path_invalid",
                "Der Installationspfad ist ungültig.");
        Directory.CreateDirectory(recordDirectory);
        // Same write as PlaytestingInstallationStore: a hidden temp file in the same folder is
        // moved over the record, so a reader never sees half a record.
        var temporary = Path.Combine(recordDirectory, "." + Path.GetFileName(path) + "." +
            Guid.NewGuid().ToString("N") + ".tmp");
        var stored = new StoredManagedApp
        {
            SlotId = app.SlotId,
            DisplayName = app.DisplayName,
            InstallDirectory = Path.GetFullPath(app.InstallDirectory),
        };
        try
        {
            await File.WriteAllTextAsync(temporary,
                JsonSerializer.Serialize(stored, JsonOptions) + Environment.NewLine,
                new UTF8Encoding(false), cancellationToken);
            SetPrivatePermissions(temporary);
            File.Move(temporary, path, true);
            SetPrivatePermissions(path);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public async Task<PlaytestingManagedAppUninstallResult> UninstallAsync(string slotId,
        CancellationToken cancellationToken = default)
    {
        var app = await FindAsync(slotId, cancellationToken)
            ?? throw new PlaytestingLauncherException("managed_app_not_found",
                "Die verwaltete Installation wurde bereits entfernt.");
        cancellationToken.ThrowIfCancellationRequested();
        var installDirectory = app.InstallDirectory;
        var removed = 0;
        if (Directory.Exists(installDirectory))
        {
            var statePath = Path.Combine(installDirectory, ".arc-state.json");
            var state = ArcUpdateStateStore.Load(statePath);
            // Every path is resolved before the first delete: a state that names a path outside
            // the folder (ARC_ERR_PATH_ESCAPE) or through a link stops the uninstall with nothing
            // removed.
            var files = state.BaselineSha256.Keys
                .Select(relative => ArcUpdatePaths.Resolve(installDirectory, relative))
                .ToArray();
            var folders = new HashSet<string>(StringComparer.Ordinal);
            foreach (var file in files)
            {
                if (!File.Exists(file)) continue;
                File.Delete(file);
                removed++;
                // The folders above a removed file may have been made for it; they go later if
                // nothing else is left in them.
                for (var folder = Path.GetDirectoryName(file);
                     folder is not null && ArcUpdatePaths.IsSameOrNested(installDirectory, folder) &&
                     !ArcUpdatePaths.IsSameOrNested(folder, installDirectory);
                     folder = Path.GetDirectoryName(folder))
                    folders.Add(folder);
            }
            File.Delete(statePath);
            // Deepest first, so a parent is empty once its emptied children are gone. Folders
            // with anything else in them (.arc-backup, saves, the user's files) stay.
            foreach (var folder in folders.OrderByDescending(static folder => folder.Length))
                DeleteIfEmpty(folder);
            DeleteIfEmpty(installDirectory);
        }
        File.Delete(RecordPath(app.SlotId));
        return new PlaytestingManagedAppUninstallResult(removed, Directory.Exists(installDirectory));
    }

    private string RecordPath(string slotId)
    {
        // The id becomes a file name, so it takes the rule of installation ids (and of
        // --uninstall-slot): no separators, no "..".
        if (!Regex.IsMatch(slotId ?? "", "^[a-z0-9][a-z0-9._-]{0,159}$", RegexOptions.CultureInvariant))
            throw new PlaytestingLauncherException("installation_id_invalid",
                "Die Installationskennung ist ungültig.");
        return Path.Combine(recordDirectory, slotId + ".json");
    }

    private static void DeleteIfEmpty(string folder)
    {
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            Directory.Delete(folder, false);
    }

    private sealed class StoredManagedApp
    {
        [JsonPropertyName("schema")]
        public string Schema { get; init; } = SchemaName;
        [JsonPropertyName("slot_id")]
        public string SlotId { get; init; } = "";
        [JsonPropertyName("display_name")]
        public string DisplayName { get; init; } = "";
        [JsonPropertyName("install_directory")]
        public string InstallDirectory { get; init; } = "";
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true, PropertyNameCaseInsensitive = true
    };

    private static void SetPrivatePermissions(string target)
    {
        // Windows has no Unix mode bits; elsewhere a failure to set them leaves the save standing.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception error)
            when (error is PlatformNotSupportedException or UnauthorizedAccessException or IOException)
        {
        }
    }
}
