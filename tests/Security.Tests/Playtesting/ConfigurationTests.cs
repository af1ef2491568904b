/*
 * Checks that PlaytestingUpdaterConfiguration.LoadAsync refuses a config whose schema is wrong or
 * whose base URL is plain HTTP off loopback, with the expected code as both the exception's Code
 * and the start of its message.
 */
using Evvovel.Arc.Updater.Playtesting;

namespace Security.Tests.Playtesting;

public sealed class ConfigurationTests
{
    [Theory]
    [InlineData("evvovel.arc.updater-runtime/1", "https://testportal.example/", "ARC_ERR_UPDATER_CONFIG_SCHEMA")]
    [InlineData("evvovel.playtesting.updater-runtime/1", "http://testportal.example/", "ARC_ERR_UPDATER_CONFIG_BASE_URL")]
    public async Task ConfigFileWithAWrongSchemaOrPlainHttpBeyondLoopbackIsRefused(string schema, string baseUrl, string code)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("launcher-config-").FullName, "config.json");
        // The doubled braces mark the interpolation holes, so the single braces stay literal JSON
        // and the file holds only schema and base_url.
        await File.WriteAllTextAsync(path, $$"""{"schema":"{{schema}}","base_url":"{{baseUrl}}"}""",
            TestContext.Current.CancellationToken);

        var error = await Assert.ThrowsAsync<PlaytestingLauncherException>(() =>
            PlaytestingUpdaterConfiguration.LoadAsync(path, TestContext.Current.CancellationToken));

        // The code leads the message, which is what --validate-config and the start-up window report.
        Assert.Equal(code, error.Code);
        Assert.StartsWith(code, error.Message);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
