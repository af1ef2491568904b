using System.IO.Compression;

namespace Evvovel.Arc.Updater.Playtesting;

public static partial class PlaytestingDesktopPackage
{
    /// <summary>
    /// Lists the regular files of the archive under the package folder (the first segment of
    /// EntryPoint). Extraction and tree verification both walk this list, so anything the list
    /// refuses never reaches the disk: escaping or duplicate paths, links, more than MaximumFiles
    /// files or MaximumUnpackedBytes bytes, files outside the package folder, a missing entry point.
    /// </summary>
    private static IReadOnlyList<PackageFile> Inventory(
        PlaytestingSelfUpdateRelease release,
        ZipArchive archive)
    {
        string entryPoint;
        try
        {
            entryPoint = ArcUpdatePaths.NormalizeRelative(release.EntryPoint);
        }
        catch (ArcUpdateException)
        {
            throw Invalid();
        }
        var folder = entryPoint.Split('/')[0];
        // The entry point must lie inside the package folder, not be the folder itself.
        if (!entryPoint.Contains('/')) throw Invalid();
        var files = new List<PackageFile>();
        var seen = new HashSet<string>(ArcUpdatePaths.CollisionComparer);
        long total = 0;
        var hasEntryPoint = false;
        foreach (var entry in archive.Entries)
        {
            // Directory entries carry no data; their folders are created from the file paths.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                if (entry.Length != 0) throw Invalid();
                continue;
            }
            string path;
            try
            {
                path = ArcUpdatePaths.NormalizeRelative(entry.FullName);
            }
            catch (ArcUpdateException)
            {
                throw Invalid();
            }
            if (!path.StartsWith(folder + "/", StringComparison.Ordinal)) throw Invalid();
            // The upper 16 bits of the external attributes hold the Unix mode when the archive
            // was made on Unix; a symbolic link (0xA000) could point outside the package.
            var mode = (entry.ExternalAttributes >> 16) & 0xFFFF;
            if ((mode & 0xF000) == 0xA000) throw Invalid();
            if (!seen.Add(path)) throw Invalid();
            if (files.Count + 1 > MaximumFiles) throw Invalid();
            total += entry.Length;
            if (entry.Length < 0 || total > MaximumUnpackedBytes) throw Invalid();
            var isEntryPoint = string.Equals(path, entryPoint, StringComparison.Ordinal);
            hasEntryPoint |= isEntryPoint;
            // Any execute bit in the archive makes the file 0755; the entry point always is.
            files.Add(new PackageFile(path, entry, isEntryPoint || (mode & 0x49) != 0));
        }
        if (!hasEntryPoint) throw Invalid();
        return files;
    }
}
