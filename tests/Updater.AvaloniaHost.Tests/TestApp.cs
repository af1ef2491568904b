using Avalonia;
using Avalonia.Headless;
using Evvovel.Arc.Updater.AvaloniaHost;

[assembly: AvaloniaTestApplication(typeof(Updater.AvaloniaHost.Tests.TestAppBuilder))]

namespace Updater.AvaloniaHost.Tests;

/// <summary>The updater's own App on the headless platform; it opens nothing until a test hands it a lifetime.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
