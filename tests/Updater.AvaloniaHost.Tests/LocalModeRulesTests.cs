/*
 * Checks that ArcLocalUpdaterCoordinator refuses a bad runtime config or slot layout while it is
 * being built. Each test copies the local sample through LocalSample and rewrites one JSON file
 * with Edit. StartFailure then loads the config, builds the coordinator and reduces the outcome to
 * one string. That string is the ArcUpdateException code, any other exception's message, or an
 * empty string when the start succeeds.
 */
using System.Text.Json.Nodes;
using Evvovel.Arc.Updater;
using Evvovel.Arc.Updater.AvaloniaHost;

namespace Updater.AvaloniaHost.Tests;

/// <summary>The rules the local mode's start rests on: its runtime config and its slot layout.</summary>
public sealed class LocalModeRulesTests : IDisposable
{
    private readonly LocalSample sample = new();

    public void Dispose() => sample.Dispose();

    /// <summary>
    /// Parses the whole file into a JsonObject, lets the change mutate it in place, then writes it
    /// back. Every field the change leaves alone keeps its sample value.
    /// </summary>
    private void Edit(string path, Action<JsonObject> change)
    {
        var document = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        change(document);
        File.WriteAllText(path, document.ToJsonString());
    }

    /// <summary>
    /// Load and the constructor run together inside Record.Exception, so a fault raised by either
    /// is reported the same way. An empty result means the start succeeded, which fails any
    /// expected code.
    /// </summary>
    private string StartFailure() =>
        Record.Exception(() => new ArcLocalUpdaterCoordinator(ArcUpdaterRuntimeConfiguration.Load(sample.ConfigPath))) switch
        {
            ArcUpdateException arc => arc.Code,
            { } other => other.Message,
            null => "",
        };

    [Fact]
    public void The_sample_starts()
    {
        var coordinator = new ArcLocalUpdaterCoordinator(ArcUpdaterRuntimeConfiguration.Load(sample.ConfigPath));

        Assert.Equal(["main", "preview"], coordinator.SlotIds);
        // The detector classifies the sample from its contents as the local fixture kind.
        Assert.Equal(UpdaterRuntimeConfigurationKind.LocalFixture, UpdaterRuntimeConfigurationDetector.Detect(sample.ConfigPath));
    }

    [Theory]
    [InlineData("schema", "ARC_ERR_UPDATER_CONFIG_SCHEMA")]
    [InlineData("mode", "ARC_ERR_UPDATER_MODE_UNSUPPORTED")]
    [InlineData("duplicate", "ARC_ERR_UPDATER_CONFIG_DUPLICATE_SLOT")]
    [InlineData("no-feeds", "ARC_ERR_UPDATER_CONFIG_INVALID")]
    [InlineData("feed-not-in-layout", "ARC_ERR_SLOT_NOT_FOUND")]
    public void A_broken_runtime_config_is_refused(string fault, string code)
    {
        // The cases edit either the root or the second feed, so the sample must hold at least two
        // feeds for feeds[1] to exist.
        Edit(sample.ConfigPath, config =>
        {
            var feeds = config["feeds"]!.AsArray();
            switch (fault)
            {
                case "schema": config["schema"] = "evvovel.arc.updater-runtime/2"; break;
                case "mode": config["mode"] = "online"; break;
                // Slot ids are trimmed and lower-cased, so " Main " is the same slot as "main".
                case "duplicate": feeds[1]!["slot"] = " Main "; break;
                // An empty feed list gets the general config-invalid code, not a dedicated one.
                case "no-feeds": feeds.Clear(); break;
                // A feed naming a slot the layout lacks is refused with the slot-not-found code.
                case "feed-not-in-layout": feeds[1]!["slot"] = "elsewhere"; break;
            }
        });

        Assert.Equal(code, StartFailure());
    }

    [Theory]
    [InlineData("schema", "ARC_ERR_LAYOUT_SCHEMA")]
    [InlineData("duplicate", "ARC_ERR_SLOT_INVALID")]
    [InlineData("overlap", "ARC_ERR_SLOT_OVERLAP")]
    [InlineData("inside-updater", "ARC_ERR_SLOT_PATH_UNSAFE")]
    public void A_broken_slot_layout_is_refused(string fault, string code)
    {
        // Layout faults are written into slot_layout.json while the runtime config stays as
        // sampled.
        Edit(sample.LayoutPath, layout =>
        {
            var slots = layout["slots"]!.AsArray();
            switch (fault)
            {
                case "schema": layout["schema"] = "evvovel.arc.update-layout/2"; break;
                // Renaming the second slot to MAIN, a case variant of the main slot, is refused
                // with the invalid-slot code.
                case "duplicate": slots[1]!["id"] = "MAIN"; break;
                // The second slot's folder becomes install/main/preview. The overlap code shows it
                // is taken to lie inside another slot's folder.
                case "overlap": slots[1]!["install_directory"] = "install/main/preview"; break;
                // The updater's own folder may neither hold a slot nor lie inside one.
                case "inside-updater": slots[0]!["install_directory"] = Path.Combine(AppContext.BaseDirectory, "games", "main"); break;
            }
        });

        Assert.Equal(code, StartFailure());
    }

    [Fact]
    public void A_config_of_unknown_schema_picks_no_mode()
    {
        Edit(sample.ConfigPath, config => config["schema"] = "evvovel.unknown/1");

        // Detect throws InvalidDataException, not ArcUpdateException, and carries the code as its
        // message.
        var error = Assert.Throws<InvalidDataException>(() => UpdaterRuntimeConfigurationDetector.Detect(sample.ConfigPath));
        Assert.Equal("ARC_ERR_UPDATER_CONFIG_SCHEMA", error.Message);
    }
}
