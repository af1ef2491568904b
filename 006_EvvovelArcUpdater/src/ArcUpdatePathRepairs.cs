/*
 * Derives per-segment renames from an existing and an expected relative path, then carries out one
 * rename on disk. Move first checks that the source name still exists uniquely and with exact
 * case. It then guards against reparse points and moves through a temporary path, moving back if
 * the second step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvovel.Arc.Updater;

internal static class ArcUpdatePathRepairs
{
    // Nur der geänderte Pfadsuffix wird umbenannt. Gleichnamige Segmente im unveränderten Pfad bleiben außerhalb der Änderung.
    public static void Add(IDictionary<string, ArcUpdatePathRename> renames, string existing, string expected)
    {
        var existingSegments = existing.Split('/');
        var expectedSegments = expected.Split('/');
        // Each index of existing is read from expected as well, so expected must have at least as
        // many segments.
        for (var i = 0; i<existingSegments.Length; i++)
        {
            if (!existingSegments[i].Equals(expectedSegments[i], StringComparison.Ordinal))
            {
                // For example, "A/b/c" against "A/B/c" differs at i=1, giving the prefix "A/" and
                // the rename "A/b"→"A/B", which counts as a directory because a segment follows
                // it.
                var prefix = i == 0 ? "" : string.Join('/', expectedSegments.Take(i)) + "/";
                var rename = new ArcUpdatePathRename(prefix + existingSegments[i], prefix + expectedSegments[i], i<existingSegments.Length-1);
                // Keyed by target, so a later rename to the same target replaces the earlier one.
                renames[rename.Target] = rename;
            }
        }
    }

    public static void Move(string root, ArcUpdatePathRename rename, string temporary, bool reverse = false)
    {
        var source = ArcUpdatePaths.Resolve(root, reverse ? rename.Target : rename.Source);
        var target = ArcUpdatePaths.Resolve(root, reverse ? rename.Source : rename.Target);
        var matches = Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(source)!).Where(path => ArcUpdatePaths.CollisionComparer.Equals(Path.GetFileName(path), Path.GetFileName(source))).ToArray();
        // Exactly one entry may match under the collision comparer, its name must equal source
        // ordinally, and its kind must fit IsDirectory.
        if (matches.Length!=1 || !Path.GetFileName(matches[0]).Equals(Path.GetFileName(source), StringComparison.Ordinal) || Directory.Exists(source)!=rename.IsDirectory) throw new ArcUpdateException("ARC_ERR_LOCAL_CASE_COLLISION", "Der Dateipfad hat sich während der Reparatur geändert.");
        ArcUpdatePaths.EnsureNoReparsePoint(root, source);
        Directory.CreateDirectory(Path.GetDirectoryName(temporary)!);
        ArcUpdatePaths.EnsureNoReparsePoint(root, temporary);
        void Move(string from, string to) { if (rename.IsDirectory) Directory.Move(from, to); else File.Move(from, to, false); }
        Move(source, temporary);
        try { Move(temporary, target); }
        catch(Exception exception)
        {
            // If moving back also fails, the original stays at temporary, and the error names that
            // path.
            try { Move(temporary, source); }
            catch(Exception rollback) { throw new ArcUpdateException("ARC_ERR_UPDATE_ROLLBACK_FAILED", "Die Originaldatei wurde zur Wiederherstellung erhalten: " + temporary, new AggregateException(exception, rollback)); }
            throw;
        }
    }
}
