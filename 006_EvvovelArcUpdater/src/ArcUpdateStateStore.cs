/*
 * Persists the local ARC update state as JSON. Load turns a missing file into an empty state,
 * fills absent strings with defaults, falls back to legacy root properties for version, build and
 * security floor, and notes whether a working directory was actually present. SaveAtomic writes a
 * temporary sibling file and then moves it over the target.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evvovel.Arc.Updater;

public static class ArcUpdateStateStore
{
    /// <summary>
    /// Shared by Load and SaveAtomic: names match ignoring case on read, and output is indented.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public static ArcUpdateState Load(string path)
    {
        var full = Path.GetFullPath(path);
        ArcUpdatePaths.EnsureNoReparsePointAncestors(Path.GetDirectoryName(full) ?? full);
        // A directory at the state path is rejected, whereas a missing file is not an error.
        if (Directory.Exists(path))
            throw new ArcUpdateException("ARC_ERR_STATE_INVALID", "Der ARC-Updatestatus ist kein regulärer Dateipfad.", null);
        if (!File.Exists(path))
            return ArcUpdateState.Empty();
        try
        {
            ArcUpdatePaths.EnsureNoReparsePoint(Path.GetDirectoryName(full) ?? ".", full);
            var text = File.ReadAllText(full, Encoding.UTF8);
            var parsed = JsonSerializer.Deserialize<ArcUpdateState>(text, Options) ?? ArcUpdateState.Empty();
            // The text is parsed again so exact-cased legacy properties can fill typed values that
            // are empty or zero: a typed Build of 0 with a root Build of 42 gives 42.
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // HasWorkingDirectory is true only when the root has a working_directory key, matched
            // ignoring case, holding a non-blank string; the defaulted "." alone does not count.
            return new ArcUpdateState
            {
                Schema = string.IsNullOrWhiteSpace(parsed.Schema) ? "evvovel.arc.update-state/1" : parsed.Schema,
                Product = parsed.Product ?? "",
                Channel = parsed.Channel ?? "",
                Platform = parsed.Platform ?? "",
                Slot = parsed.Slot ?? "",
                ReleaseTrack = parsed.ReleaseTrack ?? "",
                Version = parsed.Version?.Length > 0 ? parsed.Version : LegacyString(root, "Version"),
                Build = parsed.Build > 0 ? parsed.Build : LegacyInt(root, "Build"),
                SecurityFloor = parsed.SecurityFloor > 0 ? parsed.SecurityFloor : LegacyInt(root, "SecurityFloor"),
                EntryPoint = parsed.EntryPoint ?? "",
                WorkingDirectory = parsed.WorkingDirectory ?? ".",
                HasWorkingDirectory = root.EnumerateObject().Any(property => property.Name.Equals("working_directory", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(property.Value.GetString())),
                Status = parsed.Status ?? "unknown",
                BaselineSha256 = new Dictionary<string, string>(parsed.BaselineSha256 ?? new(), StringComparer.OrdinalIgnoreCase),
                VerifiedAt = parsed.VerifiedAt
            };
        }
        catch (JsonException exception)
        {
            // Only JSON errors are wrapped; file-system exceptions pass through unchanged.
            throw new ArcUpdateException("ARC_ERR_STATE_INVALID", "Der lokale ARC-Updatestatus ist beschädigt.", exception);
        }
    }

    public static void SaveAtomic(string path, ArcUpdateState state)
    {
        var full = Path.GetFullPath(path);
        var parent = Path.GetDirectoryName(full) ?? throw new ArcUpdateException("ARC_ERR_STATE_INVALID", "Kein Statusverzeichnis verfügbar.", null);
        ArcUpdatePaths.EnsureNoReparsePointAncestors(parent);
        Directory.CreateDirectory(parent);
        ArcUpdatePaths.EnsureNoReparsePoint(parent, full);
        // A random suffix for each call keeps the temporary file in the target's own directory.
        var temp = full + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var node = JsonSerializer.SerializeToNode(state, Options)!;
            // Dropping the key keeps a state without an explicit working directory from gaining
            // one on the next Load.
            if (!state.HasWorkingDirectory)
                node.AsObject().Remove("working_directory");
            File.WriteAllText(temp, node.ToJsonString(Options) + Environment.NewLine, new UTF8Encoding(false));
            File.Move(temp, full, true);
        }
        finally
        {
            // Cleans up after a failed write or move; after a successful move the temporary file
            // is already gone.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    static string LegacyString(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Missing properties, or values that are not 32-bit integers, give 0, which Load treats as
    /// absent.
    /// </summary>
    static int LegacyInt(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.TryGetInt32(out var number) ? number : 0;
}
