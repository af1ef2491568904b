using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Evvovel.Arc.Updater.AvaloniaHost;

[assembly: AvaloniaTestApplication(typeof(Updater.AvaloniaHost.Tests.TestAppBuilder))]

namespace Updater.AvaloniaHost.Tests;

/// <summary>The updater's own App on the headless platform; it opens nothing until a test hands it a lifetime.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The UI jobs run by hand while the work they wait for finishes on other threads.</summary>
internal static class UiJobs
{
    /// <summary>
    /// Runs the UI jobs 10 ms apart, for at least minRounds rounds, then until done holds or
    /// rounds have run; then once more.
    /// </summary>
    internal static async Task RunUntil(Func<bool> done, int rounds = 500, int minRounds = 0)
    {
        for (var round = 0; round < rounds && (round < minRounds || !done()); round++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Dispatcher.UIThread.RunJobs();
    }
}
