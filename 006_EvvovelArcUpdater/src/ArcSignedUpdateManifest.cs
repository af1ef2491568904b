/*
 * Turns a signed manifest container into a validated ArcUpdateManifest. LoadAsync reads the
 * container from a JSON file and passes it to Parse. Parse first asks ArcManifestVerifier for a
 * compatibility error, and only then parses the payload JSON. It reads the required header fields,
 * the file list and the launcher block, and rejects any malformed value with an ArcUpdateException
 * that carries an ARC_ERR code. Cross-checks then tie the launcher's entry point and working
 * directory to the file list and to the update policy.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evvovel.Arc;

namespace Evvovel.Arc.Updater;

public static class ArcSignedUpdateManifest
{
    public static async Task<ArcUpdateManifest> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(Path.GetFullPath(path));
        // Case-insensitive matching lets the container's JSON keys differ in case from its
        // property names; a JSON null literal deserializes to null and is reported as an invalid
        // manifest.
        var container = await JsonSerializer.DeserializeAsync<ArcManifestContainer>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            cancellationToken);
        if (container is null) throw new ArcUpdateException("ARC_ERR_MANIFEST_INVALID", "Das signierte Manifest konnte nicht gelesen werden.");
        return Parse(container);
    }

    public static ArcUpdateManifest Parse(ArcManifestContainer container)
    {
        // The container is checked before its payload is touched, so an incompatible container
        // fails with the verifier's own code and message.
        var compatibility = ArcManifestVerifier.CompatibilityError(container);
        if (compatibility is not null) throw new ArcUpdateException(compatibility.Code, compatibility.Message);

        using var document = JsonDocument.Parse(ArcManifestVerifier.PayloadJson(container));
        var payloadElement = document.RootElement;
        var product = RequiredString(payloadElement, "product");
        var channel = RequiredString(payloadElement, "channel");
        var platform = RequiredString(payloadElement, "platform");
        var version = RequiredString(payloadElement, "version");
        var build = RequiredInt(payloadElement, "build");
        var securityFloor = RequiredInt(payloadElement, "security_floor");
        // Only a literal JSON true enables user rollback; a missing value, false or the string
        // "true" all give false.
        var rollback = payloadElement.TryGetProperty("user_rollback_allowed", out var rollbackElement)
            && rollbackElement.ValueKind == JsonValueKind.True;
        // save_schema is optional: a missing value, a non-number or a number outside Int32 all
        // become 0.
        var saveSchema = payloadElement.TryGetProperty("save_schema", out var saveElement)
            && saveElement.ValueKind == JsonValueKind.Number && saveElement.TryGetInt32(out var save) ? save : 0;
        if (!payloadElement.TryGetProperty("files", out var filesElement) || filesElement.ValueKind != JsonValueKind.Array)
            throw new ArcUpdateException("ARC_ERR_MANIFEST_INVALID", "Das Manifest enthält keine Dateiliste.");

        var files = new List<ArcUpdateFile>();
        // Paths are compared ignoring case, so "Bin/App.dll" and "bin/app.dll" collide even on a
        // case-sensitive file system; the same set later checks the entry point and working
        // directory.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in filesElement.EnumerateArray())
        {
            var relativePath = ArcUpdatePaths.NormalizeRelative(RequiredString(item, "path"));
            if (!seenPaths.Add(relativePath)) throw new ArcUpdateException("ARC_ERR_MANIFEST_CASE_COLLISION", "Das Manifest enthält kollidierende Dateipfade: " + relativePath);
            // A missing or non-integer size becomes -1, which the next check rejects, so size is
            // effectively required; zero is accepted.
            var size = item.TryGetProperty("size", out var sizeElement) && sizeElement.ValueKind == JsonValueKind.Number && sizeElement.TryGetInt64(out var parsedSize) ? parsedSize : -1;
            // The hash is lowercased before it is checked, so upper-case hex is accepted and
            // stored in lowercase; exactly 64 hex characters, the text form of a 32-byte digest,
            // are required.
            var sha = RequiredString(item, "sha256").ToLowerInvariant();
            if (size < 0 || sha.Length != 64 || sha.Any(character => !Uri.IsHexDigit(character))) throw new ArcUpdateException("ARC_ERR_MANIFEST_INVALID", "Ungültige Größe oder SHA-256 für " + relativePath + ".");
            // url is optional and stored as an empty string when it is missing or not a string;
            // executable is set only by a literal JSON true.
            files.Add(new ArcUpdateFile(relativePath, size, sha, item.TryGetProperty("url", out var urlElement) && urlElement.ValueKind == JsonValueKind.String ? urlElement.GetString() ?? "" : "",
                                        item.TryGetProperty("executable", out var execElement) && execElement.ValueKind == JsonValueKind.True));
        }
        // An empty files array is rejected just like a missing one.
        if (files.Count == 0) throw new ArcUpdateException("ARC_ERR_MANIFEST_INVALID", "Das Manifest enthält keine Dateien.");
        var launcher = ParseLauncher(payloadElement);
        // An empty entry point means no launch target is declared, and it skips both entry-point
        // checks; otherwise the entry point must match a listed file, ignoring case.
        if (launcher.EntryPoint.Length > 0 && !seenPaths.Contains(launcher.EntryPoint))
            throw new ArcUpdateException("ARC_ERR_ENTRY_POINT_MISSING", "Der signierte Entry Point ist nicht in der Dateiliste enthalten.");
        if (launcher.EntryPoint.Length > 0)
        {
            // The policy decides the entry point's mode; a Preserve or Freeze rule would keep the
            // launched file out of the update, so such a manifest is refused.
            var entryMode = launcher.Policy.ModeFor(launcher.EntryPoint);
            if (entryMode is ArcUpdatePolicyMode.Preserve or ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification)
                throw new ArcUpdateException("ARC_ERR_ENTRY_POINT_POLICY_INVALID", "Der signierte Entry Point darf nicht durch eine Preserve-/Freeze-Regel vom Update ausgeschlossen werden.");
        }
        // "." stands for the install root itself; any other working directory must not equal a
        // listed file path.
        if (launcher.WorkingDirectory != "." && seenPaths.Contains(launcher.WorkingDirectory))
            throw new ArcUpdateException("ARC_ERR_WORKING_DIRECTORY_INVALID", "Das signierte Arbeitsverzeichnis kollidiert mit einer Manifestdatei.");
        return new ArcUpdateManifest(product, channel, platform, version, build, securityFloor, rollback, saveSchema, launcher, files);
    }

    /// <summary>
    /// The launcher object is mandatory. The slot id is trimmed and lowercased, then must be 1 to
    /// 64 characters from a-z, 0-9, dot, underscore or hyphen, starting with a letter or digit; for
    /// example " Stable " becomes "stable".
    /// </summary>
    private static ArcLauncherMetadata ParseLauncher(JsonElement payload)
    {
        if (!payload.TryGetProperty("launcher", out var launcher) || launcher.ValueKind != JsonValueKind.Object)
            throw new ArcUpdateException("ARC_ERR_LAUNCHER_METADATA_MISSING", "Das signierte Manifest enthält keinen Installationsvertrag für den Referenz-Updater.");
        var slot = RequiredString(launcher, "slot").Trim().ToLowerInvariant();
        if (!Regex.IsMatch(slot, "^[a-z0-9][a-z0-9._-]{0,63}$")) throw new ArcUpdateException("ARC_ERR_SLOT_INVALID", "Das Manifest enthält eine ungültige Slot-ID.");
        // release_track falls back to the slot id when it is missing or not a string; it is
        // trimmed and lowercased but not checked against the slot pattern.
        var releaseTrack = launcher.TryGetProperty("release_track", out var track) && track.ValueKind == JsonValueKind.String ? (track.GetString() ?? slot).Trim().ToLowerInvariant() : slot;
        var entry = launcher.TryGetProperty("entry_point", out var entryElement) && entryElement.ValueKind == JsonValueKind.String ? ArcUpdatePaths.NormalizeRelative(entryElement.GetString() ?? "", false) : "";
        var cwd = launcher.TryGetProperty("working_directory", out var cwdElement) && cwdElement.ValueKind == JsonValueKind.String ? ArcUpdatePaths.NormalizeRelative(cwdElement.GetString() ?? ".", true) : ".";
        // Without an update_policy object or a string default, every path falls back to
        // ReplaceIfUnmodified, and the rule list stays empty.
        var fallbackMode = ArcUpdatePolicyMode.ReplaceIfUnmodified;
        var rules = new List<ArcUpdateRule>();
        if (launcher.TryGetProperty("update_policy", out var policy) && policy.ValueKind == JsonValueKind.Object)
        {
            if (policy.TryGetProperty("default", out var defaultElement) && defaultElement.ValueKind == JsonValueKind.String) fallbackMode = ParseMode(defaultElement.GetString() ?? "");
            if (policy.TryGetProperty("rules", out var rulesElement) && rulesElement.ValueKind == JsonValueKind.Array)
                foreach (var ruleElement in rulesElement.EnumerateArray())
                {
                    var pattern = ArcGlob.NormalizePattern(RequiredString(ruleElement, "pattern"));
                    var mode = ParseMode(RequiredString(ruleElement, "policy"));
                    // managed defaults to true; only a literal JSON false marks the pattern as
                    // unmanaged.
                    var managed = !ruleElement.TryGetProperty("managed", out var managedElement) || managedElement.ValueKind != JsonValueKind.False;
                    // The return value is discarded, and the rule stores the pattern unchanged.
                    if (mode is ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification) ArcGlob.FreezePrefix(pattern);
                    if (!managed)
                    {
                        // An unmanaged rule must use Preserve; any other mode is rejected.
                        if (mode != ArcUpdatePolicyMode.Preserve) throw new ArcUpdateException("ARC_ERR_UPDATE_POLICY_INVALID", "Nicht verwaltete Pfade benötigen die abwärtskompatible Preserve-Regel.");
                        ArcGlob.FixedSubtreePrefix(pattern, "managed=false");
                    }
                    // Rules are kept in the order the manifest lists them.
                    rules.Add(new ArcUpdateRule(pattern, mode, managed));
                }
        }
        return new ArcLauncherMetadata(slot, releaseTrack, entry, cwd, new ArcUpdatePolicy(fallbackMode, rules));
    }

    /// <summary>
    /// Surrounding whitespace and case are ignored, so " Preserve " maps to Preserve; any other
    /// text, including an empty string, throws.
    /// </summary>
    private static ArcUpdatePolicyMode ParseMode(string value) => value.Trim().ToLowerInvariant() switch
    {
        "replace_if_unmodified" => ArcUpdatePolicyMode.ReplaceIfUnmodified,
        "always_replace_with_backup" => ArcUpdatePolicyMode.AlwaysReplaceWithBackup,
        "preserve" => ArcUpdatePolicyMode.Preserve,
        "freeze_subtree_on_any_modification" => ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification,
        _ => throw new ArcUpdateException("ARC_ERR_UPDATE_POLICY_INVALID", "Unbekannte Dateiregel: " + value),
    };

    /// <summary>
    /// Rejects a missing, non-string, empty or whitespace-only value; the string is returned
    /// untrimmed, so callers trim it where they need to.
    /// </summary>
    private static string RequiredString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new ArcUpdateException("ARC_ERR_MANIFEST_INVALID", "Manifestfeld fehlt oder ist ungültig: " + name);
        return value.GetString() ?? "";
    }

    /// <summary>
    /// The value must be a JSON number that fits in Int32 and is not negative; a fraction such as
    /// 1.5 fails TryGetInt32, while 0 is accepted.
    /// </summary>
    private static int RequiredInt(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result) || result < 0)
            throw new ArcUpdateException("ARC_ERR_MANIFEST_INVALID", "Manifestfeld fehlt oder ist ungültig: " + name);
        return result;
    }
}
