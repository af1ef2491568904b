/*
 * Keeps a map from installation ids to absolute directories, persisted as a versioned JSON file.
 * LoadAsync replaces the in-memory map from disk, and Resolve and Contains only read that map.
 * SetAsync, RemoveAsync and BindMissingAsync change the map and write all of it back through
 * SaveAsync, which writes a temporary file and moves it over the store. The file is read only in
 * LoadAsync, so callers load before reading; without a load the map starts empty.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Evvovel.Arc.Updater.Playtesting;

public sealed class PlaytestingInstallationStore(string path)
{
    private const string SchemaName = "evvovel.playtesting.installations/1";
    /// <summary>
    /// Resolved once, so later changes to the working directory do not change where the store is
    /// read or written.
    /// </summary>
    private readonly string path = Path.GetFullPath(path);
    /// <summary>
    /// Keys compare case-insensitively, although ValidId admits only lowercase ids.
    /// </summary>
    private Dictionary<string, string> directories = new(StringComparer.OrdinalIgnoreCase);

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file is not an error; the store simply starts empty.
        if (!File.Exists(path))
        {
            directories = new(StringComparer.OrdinalIgnoreCase);
            return;
        }
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
            // Files larger than 1 MiB are rejected before any parsing.
            if (bytes.Length > 1024 * 1024) throw new InvalidDataException();
            var stored = JsonSerializer.Deserialize<StoredInstallations>(bytes, JsonOptions);
            if (stored?.Schema != SchemaName || stored.Directories is null || stored.Directories.Count > 500)
                throw new InvalidDataException();
            var loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in stored.Directories)
            {
                if (!ValidId(entry.Key) || string.IsNullOrWhiteSpace(entry.Value) ||
                    !Path.IsPathFullyQualified(entry.Value))
                    throw new InvalidDataException();
                loaded.Add(entry.Key, Path.GetFullPath(entry.Value));
            }
            // The new map is swapped in only after every entry passes, so a rejected file leaves
            // the previous in-memory map untouched.
            directories = loaded;
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException or JsonException or
                InvalidDataException or ArgumentException)
        {
            // Each listed read, parse or validation failure surfaces as a single
            // "installation_store_invalid" exception that carries the original error.
            throw new PlaytestingLauncherException("installation_store_invalid",
                "Die gespeicherten Installationspfade sind ungültig; es wurden keine Dateien verändert.",
                0, "", error, 0);
        }
    }
    public string Resolve(string id, string defaultDirectory)
    {
        if (!ValidId(id))
            throw new PlaytestingLauncherException("installation_id_invalid",
                "Die Installationskennung ist ungültig.");
        // An unbound id falls back to the given default, which is returned but not stored.
        return directories.TryGetValue(id, out var directory)
            ? directory : Path.GetFullPath(defaultDirectory);
    }
    public bool Contains(string id)
    {
        if (!ValidId(id)) throw new PlaytestingLauncherException("installation_id_invalid",
            "The installation identifier is invalid.");
        return directories.ContainsKey(id);
    }
    /// <summary>
    /// Returns a copy, so callers cannot alter the store's own map.
    /// </summary>
    public IReadOnlyDictionary<string, string> Entries =>
        new Dictionary<string, string>(directories, StringComparer.OrdinalIgnoreCase);
    public async Task BindMissingAsync(
        IReadOnlyDictionary<string, string> defaults,
        CancellationToken cancellationToken = default)
    {
        var changed = false;
        foreach (var item in defaults)
        {
            // Each default must have a valid id and a fully qualified path. Existing bindings are
            // never overwritten, and the file is written only when at least one id was added.
            if (!ValidId(item.Key) || string.IsNullOrWhiteSpace(item.Value) ||
                !Path.IsPathFullyQualified(item.Value))
                throw new PlaytestingLauncherException("installation_path_invalid",
                    "The installation path is invalid.");
            if (!directories.ContainsKey(item.Key))
            {
                directories[item.Key] = Path.GetFullPath(item.Value);
                changed = true;
            }
        }
        if (changed) await SaveAsync(cancellationToken);
    }
    public async Task SetAsync(string id, string directory,
        CancellationToken cancellationToken = default)
    {
        if (!ValidId(id) || string.IsNullOrWhiteSpace(directory))
            throw new PlaytestingLauncherException("installation_path_invalid",
                "Der Installationspfad ist ungültig.");
        // Unlike loaded and bound paths, this path need not be fully qualified. A relative path is
        // resolved against the current working directory.
        directories[id] = Path.GetFullPath(directory);
        await SaveAsync(cancellationToken);
    }
    public async Task RemoveAsync(string id,
        CancellationToken cancellationToken = default)
    {
        if (!ValidId(id)) throw new PlaytestingLauncherException("installation_id_invalid",
            "The installation identifier is invalid.");
        // Writes the file only when the id was actually present.
        if (directories.Remove(id)) await SaveAsync(cancellationToken);
    }
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path) ??
            throw new PlaytestingLauncherException("installation_store_invalid",
                "Der Installationsspeicher ist ungültig.");
        Directory.CreateDirectory(directory);
        // The temporary file is placed beside the store. For example, "installs.json" becomes
        // ".installs.json.<32 hex digits>.tmp".
        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." +
            Guid.NewGuid().ToString("N") + ".tmp");
        var stored = new StoredInstallations
        {
            Directories = directories
                .OrderBy(static item => item.Key, StringComparer.Ordinal)
                .ToDictionary(static item => item.Key, static item => item.Value,
                    StringComparer.OrdinalIgnoreCase),
        };
        try
        {
            await File.WriteAllTextAsync(temporary,
                JsonSerializer.Serialize(stored, JsonOptions) + Environment.NewLine,
                new UTF8Encoding(false), cancellationToken);
            // Owner-only permissions are applied to the temporary file before it replaces the
            // store, and again on the final path afterwards.
            SetPrivatePermissions(temporary);
            File.Move(temporary, path, true);
            SetPrivatePermissions(path);
        }
        finally
        {
            // If writing or moving fails, the leftover temporary file is removed here. After a
            // successful move, the temporary file no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    private sealed class StoredInstallations
    {
        [JsonPropertyName("schema")]
        public string Schema { get; init; } = SchemaName;
        [JsonPropertyName("directories")]
        public Dictionary<string, string> Directories { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Writes indented JSON and matches property names case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true, PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// An id starts with a lowercase letter or digit, followed by at most 159 lowercase letters,
    /// digits, '.', '_' or '-', so 160 characters at most. For example, "build-2.x" passes, while
    /// "Build" and "-x" fail; null is treated as empty and fails.
    /// </summary>
    private static bool ValidId(string value) =>
        Regex.IsMatch(value ?? "", "^[a-z0-9][a-z0-9._-]{0,159}$", RegexOptions.CultureInvariant);
    private static void SetPrivatePermissions(string target)
    {
        // Windows is skipped. On other systems the file becomes owner read/write only, and errors
        // while changing the mode are ignored.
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
