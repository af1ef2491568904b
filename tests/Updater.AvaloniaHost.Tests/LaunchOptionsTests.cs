/*
 * Calls UpdaterHostLaunchOptions.Parse directly on argument arrays. Refusals are checked by the
 * ArgumentException message, and accepted options by their resolved fields.
 */
using Evvovel.Arc.Updater.AvaloniaHost;

namespace Updater.AvaloniaHost.Tests;

/// <summary>The argument rules Main applies before any window: each mode stands alone and complete.</summary>
public sealed class LaunchOptionsTests
{
    /// <summary>
    /// Unknown, incomplete and mixed argument sets all end in the same message code, so a test only
    /// needs the arguments.
    /// </summary>
    [Theory]
    [InlineData("--unknown")]
    [InlineData("--quiet")]
    [InlineData("--uninstall-slot", "main")]
    [InlineData("--self-update-ack", "ack")]
    [InlineData("--bootstrap-ack", "b", "--bootstrap-parent", "13", "--config", "x.json")]
    public void Parse_refuses_incomplete_or_mixed_modes(params string[] args)
    {
        var error = Assert.Throws<ArgumentException>(() => UpdaterHostLaunchOptions.Parse(args));
        Assert.Equal("ARC_ERR_UPDATER_ARGUMENTS_INVALID", error.Message);
    }

    [Fact]
    public void A_given_config_is_used_and_no_config_means_the_embedded_default()
    {
        var chosen = UpdaterHostLaunchOptions.Parse(["--config", "local.json", "--validate-config"]);
        var none = UpdaterHostLaunchOptions.Parse([]);

        // A relative config path is made absolute against the current directory.
        Assert.Equal(Path.GetFullPath("local.json"), chosen.ConfigPath);
        Assert.True(chosen.ValidateOnly);
        Assert.False(chosen.UseEmbeddedPlaytestingDefault);
        // No arc_updater_runtime.json lies beside the test assembly.
        Assert.True(none.UseEmbeddedPlaytestingDefault);
    }
}
