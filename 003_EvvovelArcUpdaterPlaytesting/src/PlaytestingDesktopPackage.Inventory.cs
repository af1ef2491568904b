using System.IO.Compression;

namespace Evvovel.Arc.Updater.Playtesting;

public static partial class PlaytestingDesktopPackage
{
    // Unix file type bits as zip tools store them in the high half of ExternalAttributes.
    private const int UnixTypeMask = 0xF000;
    private const int UnixRegularFile = 0x8000;
    private const int UnixAnyExecute = 0x49; // 0111

    /// <summary>
    /// Lists the archive's files as the package holds them: every entry lies inside the package
    /// folder named by EntryPoint, has a portable relative path (no "..", no root, no reserved or
    /// colliding spelling), is a regular file, and the whole stays within MaximumFiles and
    /// MaximumUnpackedBytes. Folder entries are skipped. A file is executable when the archive
    /// marks any execute bit, and the entry point always is; it must be present.
    /// </summary>
    private static IReadOnlyList<PackageFile> Inventory(
        PlaytestingSelfUpdateRelease release,
        ZipArchive archive)
    {
        var folder = release.EntryPoint.Split('/')[0];
        var files = new List<PackageFile>();
        var spellings = new Dictionary<string, string>(ArcUpdatePaths.CollisionComparer);
        long total = 0;
        var entryPointSeen = false;
        foreach (var entry in archive.Entries)
        {
            if (entry.FullName.EndsWith('/') && entry.Length == 0) continue;
            string path;
            try
            {
                path = ArcUpdatePaths.NormalizeRelative(entry.FullName);
                ArcUpdatePaths.RegisterPathSpelling(spellings, path, "self_update_package_invalid");
            }
            catch (ArcUpdateException)
            {
                throw Invalid();
            }
            // A backslash would be read as a folder on Windows only, so the stored name must
            // already be the normalized one.
            if (!string.Equals(path, entry.FullName, StringComparison.Ordinal) ||
                !path.StartsWith(folder + "/", StringComparison.Ordinal))
            {
                throw Invalid();
            }
            var mode = (entry.ExternalAttributes >> 16) & 0xFFFF;
            // Zips written on Windows carry no Unix mode (0); anything else must be a regular file,
            // so no symlink or device entry is unpacked.
            if (mode != 0 && (mode & UnixTypeMask) != UnixRegularFile) throw Invalid();
            total += entry.Length;
            if (files.Count >= MaximumFiles || total > MaximumUnpackedBytes) throw Invalid();
            var isEntryPoint = path == release.EntryPoint;
            entryPointSeen |= isEntryPoint;
            files.Add(new PackageFile(path, entry, isEntryPoint || (mode & UnixAnyExecute) != 0));
        }
        if (!entryPointSeen) throw Invalid();
        return files;
    }
}
