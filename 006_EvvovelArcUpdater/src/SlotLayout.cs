/*
 * Loads, validates, edits and saves the slot layout, which lists the install directories for one
 * product, channel and platform. Load checks the schema marker and resolves relative install
 * directories against the configuration file's folder. Every construction goes through the
 * constructor's ValidatePaths, including WithInstallDirectory, so no instance exists whose
 * directories fail those checks. ValidateForManifest ties a signed manifest to a slot and resolves
 * the entry point's full path. SaveAtomic writes the layout back through a temporary file.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evvovel.Arc;

namespace Evvovel.Arc.Updater;

/// <summary>
/// AllowExistingUnmanaged defaults to false; Load sets it only for a literal JSON true.
/// </summary>
public sealed record ArcInstallationSlot(string Id, string DisplayName, string InstallDirectory, bool AllowExistingUnmanaged = false);

public sealed class ArcSlotLayout
{
    /// <summary>
    /// Load requires this exact string, and SaveAtomic writes it back unchanged.
    /// </summary>
    public const string SchemaName = "evvovel.arc.update-layout/1";
    public string Product { get; }
    public string Channel { get; }
    public string Platform { get; }
    public IReadOnlyList<ArcInstallationSlot> Slots { get; }

    /// <summary>
    /// The slot list reference is stored as given, and ValidatePaths throws on the first directory
    /// or pair that fails.
    /// </summary>
    public ArcSlotLayout(string product, string channel, string platform, IReadOnlyList<ArcInstallationSlot> slots)
    {
        Product = product; Channel = channel; Platform = platform; Slots = slots;
        ValidatePaths();
    }

    public static ArcSlotLayout Load(string path)
    {
        var fullPath = Path.GetFullPath(path);
        // The ancestors of the file itself are checked before it is read.
        ArcUpdatePaths.EnsureNoReparsePointAncestors(fullPath);
        using var document = JsonDocument.Parse(File.ReadAllText(fullPath));
        // Relative install directories resolve against this folder, not the current directory; for
        // example "slots/stable" next to "/opt/arc/layout.json" becomes "/opt/arc/slots/stable".
        var root = Path.GetDirectoryName(fullPath) ?? throw new ArcUpdateException("ARC_ERR_LAYOUT_INVALID", "Kein Konfigurationsverzeichnis verfügbar.");
        var element = document.RootElement;
        if (!element.TryGetProperty("schema", out var schema) || schema.GetString() != SchemaName) throw new ArcUpdateException("ARC_ERR_LAYOUT_SCHEMA", "Die Installationsslot-Konfiguration hat ein unbekanntes Format.");
        var product = Required(element, "product"); var channel = Required(element, "channel"); var platform = Required(element, "platform");
        if (!element.TryGetProperty("slots", out var slotsElement) || slotsElement.ValueKind != JsonValueKind.Array) throw new ArcUpdateException("ARC_ERR_LAYOUT_INVALID", "Die Installationsslot-Konfiguration enthält keine Slots.");
        var result = new List<ArcInstallationSlot>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in slotsElement.EnumerateArray())
        {
            // The id is trimmed and lowercased before the pattern and duplicate checks, so
            // "Stable" and "stable " count as the same id.
            var id = Required(item, "id").Trim().ToLowerInvariant();
            if (!Regex.IsMatch(id, "^[a-z0-9][a-z0-9._-]{0,63}$") || !ids.Add(id)) throw new ArcUpdateException("ARC_ERR_SLOT_INVALID", "Ungültige oder doppelte Slot-ID: " + id);
            var rawDirectory = Required(item, "install_directory");
            var directory = Path.GetFullPath(Path.IsPathRooted(rawDirectory) ? rawDirectory : Path.Combine(root, rawDirectory));
            result.Add(new ArcInstallationSlot(id,
                item.TryGetProperty("display_name", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString() ?? id : id,
                directory,
                item.TryGetProperty("allow_existing_unmanaged", out var unmanaged) && unmanaged.ValueKind == JsonValueKind.True));
        }
        // An empty slots array is rejected here; the constructor then validates the paths.
        if (result.Count == 0) throw new ArcUpdateException("ARC_ERR_LAYOUT_INVALID", "Mindestens ein Installationsslot ist erforderlich.");
        return new ArcSlotLayout(product, channel, platform, result);
    }

    /// <summary>
    /// The lookup ignores case and returns the first match; ids coming from Load are unique.
    /// </summary>
    public ArcInstallationSlot RequireSlot(string id)
        => Slots.FirstOrDefault(slot => slot.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArcUpdateException("ARC_ERR_SLOT_NOT_FOUND", "Installationsslot nicht gefunden: " + id);

    /// <summary>
    /// Builds a new layout in which only the matching slot's directory is replaced, made absolute.
    /// The constructor revalidates every slot, so moving a slot onto a path that overlaps another
    /// slot throws, and the current instance is left unchanged.
    /// </summary>
    public ArcSlotLayout WithInstallDirectory(string slotId, string installDirectory)
    {
        var selected = RequireSlot(slotId);
        var slots = Slots.Select(slot => slot.Id.Equals(selected.Id, StringComparison.OrdinalIgnoreCase)
            ? slot with { InstallDirectory = Path.GetFullPath(installDirectory) }
            : slot).ToArray();
        return new ArcSlotLayout(Product, Channel, Platform, slots);
    }

    /// <summary>
    /// The ancestor check runs before CreateDirectory, so no folder is created beneath a reparse
    /// point, and an existing target must not be one either. A random GUID suffix keeps the
    /// temporary file in the same folder, and the final Move with overwrite then replaces the
    /// target.
    /// </summary>
    public void SaveAtomic(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath) ?? throw new ArcUpdateException("ARC_ERR_LAYOUT_INVALID", "Kein Konfigurationsverzeichnis verfügbar.");
        ArcUpdatePaths.EnsureNoReparsePointAncestors(directory);
        if (File.Exists(fullPath)) ArcUpdatePaths.EnsureNoReparsePoint(directory, fullPath);
        Directory.CreateDirectory(directory);
        var temporary = fullPath + ".tmp-" + Guid.NewGuid().ToString("N");
        // These property names become the JSON keys Load reads. install_directory is written as an
        // absolute path, so a relative path from the loaded file is not kept.
        var document = new
        {
            schema = SchemaName,
            product = Product,
            channel = Channel,
            platform = Platform,
            slots = Slots.Select(slot => new
            {
                id = slot.Id,
                display_name = slot.DisplayName,
                install_directory = slot.InstallDirectory,
                allow_existing_unmanaged = slot.AllowExistingUnmanaged,
            }).ToArray(),
        };
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine);
            File.Move(temporary, fullPath, true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only removes a leftover
            // from a failed write or move.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Product, channel and platform must match exactly and with case, while the slot id is
    /// compared ignoring case. The result is "" when no entry point is declared; otherwise it is
    /// the entry point resolved under the slot's install directory.
    /// </summary>
    public string ValidateForManifest(ArcInstallationSlot slot, ArcUpdateManifest manifest)
    {
        if (!Product.Equals(manifest.Product, StringComparison.Ordinal) || !Channel.Equals(manifest.Channel, StringComparison.Ordinal) || !Platform.Equals(manifest.Platform, StringComparison.Ordinal))
            throw new ArcUpdateException("ARC_ERR_LAYOUT_SCOPE_MISMATCH", "Produkt, technischer Scope oder Plattform des Manifests passt nicht zur Slot-Konfiguration.");
        if (!slot.Id.Equals(manifest.Launcher.Slot, StringComparison.OrdinalIgnoreCase))
            throw new ArcUpdateException("ARC_ERR_SLOT_MANIFEST_MISMATCH", "Das signierte Manifest gehört zu einem anderen Installationsslot.");
        return manifest.Launcher.EntryPoint.Length == 0 ? "" : ArcUpdatePaths.Resolve(slot.InstallDirectory, manifest.Launcher.EntryPoint);
    }

    private void ValidatePaths()
    {
        foreach (var slot in Slots)
        {
            var full = Path.GetFullPath(slot.InstallDirectory);
            var root = Path.GetPathRoot(slot.InstallDirectory);
            // Rejects a directory with no root and the root itself, with trailing separators
            // ignored, so "C:\" or "/" cannot be a slot.
            if (string.IsNullOrWhiteSpace(root) || full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), ArcUpdatePaths.PathComparison()))
                throw new ArcUpdateException("ARC_ERR_SLOT_PATH_UNSAFE", "Ein Laufwerks-/Dateisystemroot ist kein zulässiger Installationsslot: " + slot.InstallDirectory);
            // The running application's base folder may neither lie inside a slot nor contain one.
            var launcherDirectory = Path.GetFullPath(AppContext.BaseDirectory);
            if (ArcUpdatePaths.IsSameOrNested(launcherDirectory, slot.InstallDirectory) || ArcUpdatePaths.IsSameOrNested(slot.InstallDirectory, launcherDirectory))
                throw new ArcUpdateException("ARC_ERR_SLOT_PATH_UNSAFE", "Das Updater-Verzeichnis darf nicht in einem Installationsslot liegen oder ihn enthalten: " + slot.InstallDirectory);
            // Each slot directory is compared with every directory CriticalDirectories yields.
            foreach (var critical in CriticalDirectories()) if (ArcUpdatePaths.IsSameOrNested(critical, slot.InstallDirectory)) throw new ArcUpdateException("ARC_ERR_SLOT_PATH_UNSAFE", "Systemverzeichnisse sind keine zulässigen Installationsslots: " + slot.InstallDirectory);
            ArcUpdatePaths.EnsureNoReparsePointAncestors(slot.InstallDirectory); ArcUpdatePaths.EnsureNoReparsePoint(slot.InstallDirectory, slot.InstallDirectory);
        }
        // Every pair is checked in both directions, so slots at /games/arc and /games/arc/beta are
        // rejected as overlapping.
        for (var left = 0; left < Slots.Count; left++) for (var right = left + 1; right < Slots.Count; right++)
            if (ArcUpdatePaths.IsSameOrNested(Slots[left].InstallDirectory, Slots[right].InstallDirectory) || ArcUpdatePaths.IsSameOrNested(Slots[right].InstallDirectory, Slots[left].InstallDirectory))
                throw new ArcUpdateException("ARC_ERR_SLOT_OVERLAP", "Installationsslots dürfen sich nicht überlappen: " + Slots[left].Id + ", " + Slots[right].Id);
    }

    /// <summary>
    /// Works like the manifest parser's string check but uses the layout error code; the value is
    /// returned untrimmed.
    /// </summary>
    private static string Required(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new ArcUpdateException("ARC_ERR_LAYOUT_INVALID", "Pflichtfeld fehlt: " + property);
        return value.GetString() ?? "";
    }

    /// <summary>
    /// On Windows, yields the Windows, System and Program Files folders, skipping any that give an
    /// empty path; elsewhere it yields the fixed Unix system paths that exist. The sequence is
    /// lazy, so it is evaluated again on each enumeration.
    /// </summary>
    private static IEnumerable<string> CriticalDirectories()
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            { var value = Environment.GetFolderPath(folder); if (!string.IsNullOrWhiteSpace(value)) yield return Path.GetFullPath(value); }
            yield break;
        }
        foreach (var candidate in new[] { "/bin", "/boot", "/dev", "/etc", "/lib", "/lib64", "/proc", "/sbin", "/sys", "/usr" }) if (Directory.Exists(candidate)) yield return candidate;
    }
}
