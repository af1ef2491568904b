/*
 * Loads the updater runtime JSON, rejecting any schema other than the expected name and any mode
 * other than local_fixture. Layout and feed paths are resolved against the config file's
 * directory, and the feeds become a dictionary keyed by slot id. Every validation failure throws
 * InvalidOperationException carrying an error code as its message.
 */
using System.Text.Json;

namespace Evvovel.Arc.Updater.AvaloniaHost;

public sealed record ArcUpdaterRuntimeConfiguration(
    string Schema,
    string DisplayName,
    string Mode,
    string LayoutPath,
    IReadOnlyDictionary<string, ArcUpdaterFeed> Feeds)
{
    public const string SchemaName = "evvovel.arc.updater-runtime/1";

    public static ArcUpdaterRuntimeConfiguration Load(string path)
    {
        string configuredPath = Path.GetFullPath(path);
        using var document = JsonDocument.Parse(File.ReadAllText(configuredPath));
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("schema", out JsonElement schema) || schema.GetString() != SchemaName)
            throw new InvalidOperationException("ARC_ERR_UPDATER_CONFIG_SCHEMA");
        string mode = Required(root, "mode");
        if (!mode.Equals("local_fixture", StringComparison.Ordinal))
            throw new InvalidOperationException("ARC_ERR_UPDATER_MODE_UNSUPPORTED");
        // Relative paths in the file are anchored to the directory of the config file, not to the
        // process's current directory.
        string baseDirectory = Path.GetDirectoryName(configuredPath) ?? ".";
        string layout = ResolveConfigPath(baseDirectory, Required(root, "layout"));
        string displayName = Required(root, "display_name");
        if (!root.TryGetProperty("feeds", out JsonElement feedsElement) || feedsElement.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("ARC_ERR_UPDATER_CONFIG_INVALID");
        // The dictionary ignores case, and slot ids are also trimmed and lowercased, so " Main "
        // and "main" collide and raise the duplicate-slot error.
        var feeds = new Dictionary<string, ArcUpdaterFeed>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement item in feedsElement.EnumerateArray())
        {
            string slot = Required(item, "slot").Trim().ToLowerInvariant();
            if (!feeds.TryAdd(slot, new ArcUpdaterFeed(
                    slot,
                    ResolveConfigPath(baseDirectory, Required(item, "manifest")),
                    ResolveConfigPath(baseDirectory, Required(item, "source_directory")))))
                throw new InvalidOperationException("ARC_ERR_UPDATER_CONFIG_DUPLICATE_SLOT");
        }
        // An empty feeds array is rejected even though it is a valid array.
        if (feeds.Count == 0)
            throw new InvalidOperationException("ARC_ERR_UPDATER_CONFIG_INVALID");
        return new ArcUpdaterRuntimeConfiguration(SchemaName, displayName, mode, layout, feeds);
    }
    /// <summary>
    /// Rooted paths are kept and relative ones are joined to the base; both are normalized, e.g.
    /// base /opt/arc with "feeds/main.json" gives /opt/arc/feeds/main.json.
    /// </summary>
    private static string ResolveConfigPath(string baseDirectory, string configured) =>
        Path.GetFullPath(Path.IsPathRooted(configured) ? configured : Path.Combine(baseDirectory, configured));

    /// <summary>
    /// The property must exist, be a JSON string and not be blank; the value is returned untrimmed.
    /// </summary>
    private static string Required(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out JsonElement value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidOperationException("ARC_ERR_UPDATER_CONFIG_INVALID");
        return value.GetString() ?? "";
    }
}
/// <summary>
/// Ties a slot id to the manifest path and the source directory that updates for that slot read
/// from.
/// </summary>
public sealed record ArcUpdaterFeed(string Slot, string ManifestPath, string SourceDirectory);
