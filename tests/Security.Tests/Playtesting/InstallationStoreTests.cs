using Evvovel.Arc.Updater.Playtesting;

namespace Security.Tests.Playtesting;

public sealed class InstallationStoreTests
{
    /// <summary>The online coordinator only asks for catalog slot ids; this rule is reached only here.</summary>
    [Fact]
    public void AnInstallationIdOutsideTheAllowedShapeIsRefused()
    {
        var store = new PlaytestingInstallationStore(Path.Combine(Path.GetTempPath(), "installations.json"));

        var invalid = Assert.Throws<PlaytestingLauncherException>(() => store.Resolve("../up", Path.GetTempPath()));
        Assert.Equal("installation_id_invalid", invalid.Code);
    }
}
