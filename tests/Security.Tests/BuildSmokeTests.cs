using Evvovel.Arc;

namespace Security.Tests;

public sealed class BuildSmokeTests
{
    [Fact]
    public void PlatformTokensAreCanonical()
    {
        Assert.Equal("linux-x64", ArcPlatform.Resolve("linux-x64"));
        Assert.Throws<ArgumentException>(() => ArcPlatform.Resolve("Linux-X64"));
    }
}
