/*
 * Reads a JSON configuration file and chooses the updater runtime kind from its top-level schema
 * string.
 */
namespace Evvovel.Arc.Updater.AvaloniaHost;

using System.Text.Json;
using Evvovel.Arc.Updater.Playtesting;

public static class UpdaterRuntimeConfigurationDetector
{
    public static UpdaterRuntimeConfigurationKind Detect(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.GetFullPath(path)));
        // A missing or non-string schema is treated as an empty string. Malformed JSON throws from
        // Parse before any matching happens.
        var schema = document.RootElement.TryGetProperty("schema", out var schemaValue)
            && schemaValue.ValueKind == JsonValueKind.String
                ? schemaValue.GetString() ?? ""
                : "";

        return schema switch
        {
            ArcUpdaterRuntimeConfiguration.SchemaName => UpdaterRuntimeConfigurationKind.LocalFixture,
            PlaytestingUpdaterConfiguration.SchemaName => UpdaterRuntimeConfigurationKind.Playtesting,
            _ => throw new InvalidDataException("ARC_ERR_UPDATER_CONFIG_SCHEMA")
        };
    }
}
