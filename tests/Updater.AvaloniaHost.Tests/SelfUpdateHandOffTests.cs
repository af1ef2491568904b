using System.Diagnostics;
using Evvovel.Arc.Updater.AvaloniaHost;
using Evvovel.Arc.Updater.Playtesting;

namespace Updater.AvaloniaHost.Tests;

/// <summary>
/// Runs alone: the started updater inherits this process's environment, so the test sets
/// XDG_DATA_HOME (and DISPLAY) process-wide, which no other test may see meanwhile.
/// </summary>
[CollectionDefinition(nameof(SelfUpdateHandOffTests), DisableParallelization = true)]
public sealed class SelfUpdateHandOffCollection;

[Collection(nameof(SelfUpdateHandOffTests))]
public sealed class SelfUpdateHandOffTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// The built updater itself, packed as release 0.7.15 and activated over a pretended 0.7.14:
    /// started with --bootstrap-ack it must show its window and acknowledge, on its embedded
    /// default configuration, whose state folder XDG_DATA_HOME moves into the test's folder.
    /// </summary>
    [Fact]
    public async Task PlainStartHandsOffToTheActivatedUpdaterAndRejectsOneThatDoesNotAcknowledge()
    {
        var data = Directory.CreateTempSubdirectory("self-update-xdg-").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        using var display = Display.Ensure();
        try
        {
            await using var setup = await LauncherStandIn.StartAsync(stateDirectory: PlaytestingUpdaterConfiguration.ProductionDefault().StateDirectory);
            var built = AppContext.BaseDirectory;
            var folder = LauncherStandIn.EntryPoint.Split('/')[0];
            var native = Path.Combine(built, "runtimes", PlaytestingDesktopPlatform.Current);
            await setup.PublishAsync("0.7.15", Directory.EnumerateFiles(built)
                .Select(file => (Path.GetFileName(file) == "Evvovel.Arc.Updater.AvaloniaHost" ? LauncherStandIn.EntryPoint
                    : folder + "/" + Path.GetFileName(file), file))
                .Concat(Directory.EnumerateFiles(native, "*", SearchOption.AllDirectories)
                    .Select(file => (folder + "/" + Path.GetRelativePath(built, file).Replace('\\', '/'), file))));
            using var service = new PlaytestingSelfUpdateService(setup.Configuration, null, null, true);
            var candidate = (await service.PrepareAsync("0.7.14", null, Ct))!;
            await service.ActivateAsync(candidate, Ct);

            Assert.True(await PlaytestingRecoveryHostProcess.TryStartActivatedAsync(setup.Configuration, "0.7.14", Ct));
            foreach (var process in Process.GetProcesses())
            {
                try { if (process.MainModule?.FileName == candidate.ExecutablePath) process.Kill(true); }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }

            Assert.False(await PlaytestingRecoveryHostProcess.TryStartActivatedAsync(setup.Configuration, "0.7.14", service,
                (_, _) => Task.FromResult(false), Ct));
            Assert.Null(await service.LoadActivatedCandidateAsync("0.7.14", Ct));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(data, true);
        }
    }

    /// <summary>An X server for the child window: the one DISPLAY names, else a private Xvfb.</summary>
    private sealed class Display : IDisposable
    {
        private Process? server;

        public static Display Ensure()
        {
            var display = new Display();
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                var number = ":" + Random.Shared.Next(200, 900);
                display.server = Process.Start("Xvfb", [number, "-nolisten", "tcp"]);
                Environment.SetEnvironmentVariable("DISPLAY", number);
                Thread.Sleep(1000);
            }
            return display;
        }

        public void Dispose()
        {
            if (server is null) return;
            server.Kill();
            server.Dispose();
            Environment.SetEnvironmentVariable("DISPLAY", null);
        }
    }
}
