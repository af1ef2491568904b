/*
 * Drives App's startup inside the headless Avalonia session. Start parses the arguments into
 * UpdaterHostBootstrap.LaunchOptions, plants a desktop lifetime through reflection and calls
 * OnFrameworkInitializationCompleted. The tests then check which window became MainWindow. Dispose
 * clears the planted lifetime and the static options, since both sit on statics that every test
 * shares.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Evvovel.Arc.Updater.AvaloniaHost;

namespace Updater.AvaloniaHost.Tests;

/// <summary>The updater's start as App runs it: the options Main parsed pick the window.</summary>
public sealed class AppTests : IDisposable
{
    private readonly LocalSample sample = new();

    // Avalonia takes a lifetime only before the application is set up, and the headless session
    // sets up without one; the tests hand App the desktop lifetime Main would start it under.
    private static readonly System.Reflection.FieldInfo Lifetime = typeof(Application).GetField(
        "_applicationLifetime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

    public void Dispose()
    {
        Lifetime.SetValue(Application.Current, null);
        UpdaterHostBootstrap.LaunchOptions = null;
        sample.Dispose();
    }

    /// <summary>
    /// With OnExplicitShutdown, closing windows does not end the lifetime. Only an explicit
    /// shutdown, such as the error window's close command, raises Exit.
    /// </summary>
    private static ClassicDesktopStyleApplicationLifetime Start(params string[] args)
    {
        UpdaterHostBootstrap.LaunchOptions = UpdaterHostLaunchOptions.Parse(args);
        var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Lifetime.SetValue(Application.Current, desktop);
        // The options must be in place before this call, because the window chosen here depends on
        // them.
        Application.Current!.OnFrameworkInitializationCompleted();
        return desktop;
    }

    [AvaloniaFact]
    public void A_local_config_opens_the_updater_window_over_its_slots()
    {
        var desktop = Start("--config", sample.ConfigPath);

        var window = Assert.IsType<UpdaterWindow>(desktop.MainWindow);
        Assert.IsType<ArcLocalUpdaterCoordinator>(window.ViewModel.Coordinator);
        Assert.Equal(["main", "preview"], window.ViewModel.Coordinator.SlotIds);
    }

    [AvaloniaFact]
    public void A_config_of_unknown_schema_opens_the_startup_error_whose_close_exits_64()
    {
        File.WriteAllText(sample.ConfigPath, """{"schema":"evvovel.unknown/1"}""");
        var desktop = Start("--config", sample.ConfigPath);
        var exitCode = -1;
        desktop.Exit += (_, e) => exitCode = e.ApplicationExitCode;

        var window = Assert.IsType<UpdaterWindowBase>(desktop.MainWindow);
        // Single fails the test if the error window ever holds more or fewer than one button.
        var close = window.GetLogicalDescendants().OfType<Button>().Single();
        close.Command!.Execute(null);
        // Running the queued UI jobs lets the shutdown from the close command finish before
        // exitCode is read.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(64, exitCode);
    }
}
