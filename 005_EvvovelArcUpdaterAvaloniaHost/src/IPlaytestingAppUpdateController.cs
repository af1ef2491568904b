using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovel.Arc.Updater.AvaloniaHost;

public interface IPlaytestingAppUpdateController : IDisposable
{
    event EventHandler? Changed;

    PlaytestingAppUpdateState State { get; }

    string CurrentVersion { get; }

    string AvailableVersion { get; }

    double Progress { get; }

    /// <summary>
    /// Null when no check time has been recorded.
    /// </summary>
    DateTimeOffset? LastCheckedAt { get; }

    /// <summary>
    /// Each async member takes an optional token; omitting it passes CancellationToken.None, which
    /// never cancels.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    Task CheckAsync(CancellationToken cancellationToken = default);

    Task ApplyAsync(CancellationToken cancellationToken = default);
}

public enum PlaytestingAppUpdateState
{
    Idle,
    Checking,
    Downloading,
    Verifying,
    UpToDate,
    // A newer version is offered but not prepared: its restart did not take, so it is checked
    // again before it can be applied.
    Available,
    Ready,
    Applying,
    Failed
}
