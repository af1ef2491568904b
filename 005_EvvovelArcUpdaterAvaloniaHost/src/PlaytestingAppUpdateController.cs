using System;
using System.Threading;
using System.Threading.Tasks;
using Evvovel.Arc.Updater.Playtesting;

namespace Evvovel.Arc.Updater.AvaloniaHost;

/// <summary>
/// The app-update row of the login and updater windows: checks for a newer updater, downloads and
/// verifies it through PlaytestingSelfUpdateService, and on "Restart and update" starts it through
/// PlaytestingSelfUpdateProcessLauncher, then shuts this process down. Every failure ends in a
/// state, never in an exception, because the windows await it from event handlers.
/// </summary>
public sealed class PlaytestingAppUpdateController : IPlaytestingAppUpdateController
{
    private readonly PlaytestingUpdaterConfiguration configuration;
    private readonly Action shutdown;
    private readonly bool checkOnStart;
    private readonly CancellationTokenSource lifetime = new();
    // One check or restart at a time; a second click while one runs is ignored.
    private readonly SemaphoreSlim gate = new(1, 1);
    private PlaytestingSelfUpdateService? service;
    private PlaytestingSelfUpdateCandidate? candidate;
    private bool disposed;

    /// <summary>
    /// checkOnStart is false for a process that was itself just started by a self-update or
    /// bootstrap, so it does not begin another update on opening.
    /// </summary>
    public PlaytestingAppUpdateController(
        PlaytestingUpdaterConfiguration configuration,
        Action shutdown,
        bool checkOnStart)
    {
        this.configuration = configuration;
        this.shutdown = shutdown;
        this.checkOnStart = checkOnStart;
    }

    public event EventHandler? Changed;

    public PlaytestingAppUpdateState State { get; private set; }

    public string CurrentVersion => configuration.ClientVersion;

    public string AvailableVersion { get; private set; } = "";

    /// <summary>
    /// Download progress from 0 to 1; 1 once a version is ready.
    /// </summary>
    public double Progress { get; private set; }

    public DateTimeOffset? LastCheckedAt { get; private set; }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The windows draw the row only on Changed, so the first state is announced even without
        // a check.
        if (!checkOnStart)
        {
            Changed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
        return CheckAsync(cancellationToken);
    }

    public async Task CheckAsync(CancellationToken cancellationToken = default)
    {
        if (disposed || !await gate.WaitAsync(0, CancellationToken.None)) return;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
            candidate = null;
            Set(PlaytestingAppUpdateState.Checking, 0);
            service ??= new PlaytestingSelfUpdateService(configuration, null, null, true);
            var reporter = new InlineProgress(value => Set(value.Kind switch
            {
                PlaytestingSelfUpdateProgressKind.Downloading => PlaytestingAppUpdateState.Downloading,
                PlaytestingSelfUpdateProgressKind.Verifying => PlaytestingAppUpdateState.Verifying,
                _ => PlaytestingAppUpdateState.Checking
            }, value.TotalBytes > 0 ? Math.Clamp((double)value.CompletedBytes / value.TotalBytes, 0, 1) : 0));
            var prepared = await service.PrepareAsync(CurrentVersion, reporter, linked.Token);
            LastCheckedAt = DateTimeOffset.UtcNow;
            candidate = prepared;
            AvailableVersion = prepared?.Release.Version ?? "";
            Set(prepared is null ? PlaytestingAppUpdateState.UpToDate : PlaytestingAppUpdateState.Ready, prepared is null ? 0 : 1);
        }
        catch (OperationCanceledException)
        {
            if (!disposed) Set(PlaytestingAppUpdateState.Idle, 0);
        }
        catch (Exception exception)
        {
            PlaytestingDiagnostics.Record(configuration, "app-update-check",
                exception is PlaytestingLauncherException launcher ? launcher.Code : exception.GetType().Name);
            if (!disposed) Set(PlaytestingAppUpdateState.Failed, 0);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task ApplyAsync(CancellationToken cancellationToken = default)
    {
        if (disposed || candidate is null || service is null || !await gate.WaitAsync(0, CancellationToken.None)) return;
        var ready = candidate;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
            Set(PlaytestingAppUpdateState.Applying, 1);
            if (await PlaytestingSelfUpdateProcessLauncher.LaunchAndActivateAsync(configuration, ready, service, linked.Token))
            {
                // The new version has shown its window and is recorded as activated; this one
                // leaves so only one updater runs.
                shutdown();
                return;
            }
            PlaytestingDiagnostics.Record(configuration, "app-update-apply", "self_update_not_acknowledged");
            // The release is still offered but its payload did not start; it has to be checked
            // (and so verified) again before it can be applied.
            candidate = null;
            Set(PlaytestingAppUpdateState.Available, 0);
        }
        catch (OperationCanceledException)
        {
            if (!disposed) Set(PlaytestingAppUpdateState.Ready, 1);
        }
        catch (Exception exception)
        {
            PlaytestingDiagnostics.Record(configuration, "app-update-apply",
                exception is PlaytestingLauncherException launcher ? launcher.Code : exception.GetType().Name);
            candidate = null;
            if (!disposed) Set(PlaytestingAppUpdateState.Failed, 0);
        }
        finally
        {
            gate.Release();
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        lifetime.Dispose();
        service?.Dispose();
    }

    private void Set(PlaytestingAppUpdateState state, double progress)
    {
        State = state;
        Progress = progress;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reports where the service reports; the windows marshal Changed onto their own thread.
    /// </summary>
    private sealed class InlineProgress(Action<PlaytestingSelfUpdateProgress> report) : IProgress<PlaytestingSelfUpdateProgress>
    {
        public void Report(PlaytestingSelfUpdateProgress value) => report(value);
    }
}
