/*
 * Starts a separate updater executable and treats it as healthy only once it writes the expected
 * version into a one-time acknowledgement file. TryStartActivatedAsync loads the activated
 * self-update candidate for a version, launches it through a supplied or default launcher, and on
 * failure records a diagnostic and rejects that candidate. DispatchAsync does the same on Windows
 * with the recovery host's version, then falls back to relaunching its own executable and maps the
 * outcome to an exit code. LaunchAndWaitForWindowAsync owns the child process: it polls the
 * handshake directory, and it kills the child and deletes the acknowledgement file unless the
 * handshake succeeded.
 */
using Avalonia;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Evvovel.Arc.Updater.Playtesting;

namespace Evvovel.Arc.Updater.AvaloniaHost;

public static class PlaytestingRecoveryHostProcess
{
    /// <summary>
    /// Production entry point that builds its own service and wires LaunchAndWaitForWindowAsync as
    /// the launcher, so callers pass only the configuration and the version currently running.
    /// </summary>
    public static async Task<bool> TryStartActivatedAsync(
        PlaytestingUpdaterConfiguration configuration,
        string executingVersion,
        CancellationToken cancellationToken = default)
    {
        // The service is disposed when this method returns, which happens only after the awaited
        // inner call completes.
        using var service = new PlaytestingSelfUpdateService(configuration, null, null, true);
        return await TryStartActivatedAsync(configuration, executingVersion, service, (candidate, token) =>
            LaunchAndWaitForWindowAsync(configuration, candidate.ExecutablePath, candidate.Release.Version, token), cancellationToken);
    }

    /// <summary>
    /// Overload with an injected service and launch delegate; it returns true only when an
    /// activated candidate exists and the delegate reports that it started.
    /// </summary>
    public static async Task<bool> TryStartActivatedAsync(
        PlaytestingUpdaterConfiguration configuration,
        string executingVersion,
        PlaytestingSelfUpdateService service,
        Func<PlaytestingSelfUpdateCandidate, CancellationToken, Task<bool>> launch,
        CancellationToken cancellationToken = default)
    {
        PlaytestingSelfUpdateCandidate? active = await service.LoadActivatedCandidateAsync(executingVersion, cancellationToken);
        if (active is null) { return false; }
        if (await launch(active, cancellationToken)) { return true; }
        // A failed launch is recorded and the candidate rejected through the service; exceptions
        // from rejection propagate to the caller here, unlike in DispatchAsync.
        PlaytestingDiagnostics.Record(configuration, "startup", "activated_candidate_failed");
        await service.RejectActivatedCandidateAsync(active, cancellationToken);
        return false;
    }

    public static async Task<int> DispatchAsync(
        PlaytestingUpdaterConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        // Returns 69 off Windows, when the process path is unknown, or when HostVersion yields an
        // empty string, before any process is started.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(Environment.ProcessPath)) { return 69; }
        string hostPath = Path.GetFullPath(Environment.ProcessPath);
        string hostVersion = PlaytestingRecoveryHost.HostVersion(configuration);
        if (hostVersion.Length == 0) { return 69; }
        using var service = new PlaytestingSelfUpdateService(configuration, null, null, true);
        PlaytestingSelfUpdateCandidate? active = await service.LoadActivatedCandidateAsync(hostVersion, cancellationToken);
        if (active is not null)
        {
            // A working activated candidate ends dispatch with 0; otherwise rejection is
            // attempted, and its I/O, permission, state and launcher failures are only traced so
            // the fallback below still runs.
            if (await LaunchAndWaitForWindowAsync(configuration, active.ExecutablePath, active.Release.Version, cancellationToken)) { return 0; }
            try { await service.RejectActivatedCandidateAsync(active, cancellationToken); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or PlaytestingLauncherException)
            { Trace.TraceWarning("Playtesting recovery quarantine deferred: {0}", exception.GetType().Name); }
        }
        // The fallback relaunches this same executable and expects it to acknowledge hostVersion,
        // giving 0 on success and 70 otherwise.
        return await LaunchAndWaitForWindowAsync(configuration, hostPath, hostVersion, cancellationToken)
            ? 0
            : 70;
    }

    /// <summary>
    /// Starts the configured managed host with no handshake; true means only that Process.Start
    /// returned a process, which is disposed without waiting for it.
    /// </summary>
    public static bool StartInstalledHost(PlaytestingUpdaterConfiguration configuration)
    {
        if (!OperatingSystem.IsWindows()) { return false; }
        try
        {
            string hostPath = Path.GetFullPath(configuration.ManagedHostExecutablePath);
            if (!File.Exists(hostPath)) { return false; }
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = hostPath,
                WorkingDirectory = Path.GetDirectoryName(hostPath),
                UseShellExecute = false
            });
            return process is not null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            Trace.TraceWarning("Playtesting recovery host start deferred: {0}", exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Returns true only if the child writes exactly expectedVersion (ordinal, after trimming) into
    /// the acknowledgement file within 20 seconds and is still running 400 ms later. The file name
    /// embeds a fresh GUID in N format, so each launch waits on its own file.
    /// </summary>
    public static async Task<bool> LaunchAndWaitForWindowAsync(
        PlaytestingUpdaterConfiguration configuration,
        string executablePath,
        string expectedVersion,
        CancellationToken cancellationToken)
    {
        PlaytestingSelfUpdateHandshake.EnsureDirectory(configuration);
        string acknowledgement = Path.Combine(configuration.SelfUpdateHandshakeDirectory,
            "ready." + Guid.NewGuid().ToString("N") + ".ack");
        Process? child = null;
        bool acknowledged = false;
        try
        {
            string fullPath = Path.GetFullPath(executablePath);
            var start = new ProcessStartInfo
            {
                FileName = fullPath,
                WorkingDirectory = Path.GetDirectoryName(fullPath),
                UseShellExecute = false
            };
            // The child gets the acknowledgement path and this process's id; Program parses these
            // flags as a bootstrap child, which skips its own activated-candidate dispatch.
            start.ArgumentList.Add("--bootstrap-ack");
            start.ArgumentList.Add(acknowledgement);
            start.ArgumentList.Add("--bootstrap-parent");
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            child = Process.Start(start);
            if (child is null) { return false; }
            DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(20);
            // Polls every 100 ms and stops early if the child exits before acknowledging; for
            // example, a child that crashes after 3 seconds yields false without waiting out the
            // full 20 seconds.
            while (DateTimeOffset.UtcNow < deadline && !child.HasExited)
            {
                if (File.Exists(acknowledgement))
                {
                    string observed = (await File.ReadAllTextAsync(acknowledgement, cancellationToken)).Trim();
                    if (!observed.Equals(expectedVersion, StringComparison.Ordinal))
                    { return false; }
                    // The grace period catches a child that acknowledges and then exits at once.
                    await Task.Delay(400, cancellationToken);
                    if (child.HasExited) { return false; }
                    // Set before returning so the finally block does not kill the accepted child.
                    acknowledged = true;
                    return true;
                }
                await Task.Delay(100, cancellationToken);
            }
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or Win32Exception or PlaytestingLauncherException)
        {
            Trace.TraceWarning("Playtesting recovery payload failed: {0}", exception.GetType().Name);
            return false;
        }
        finally
        {
            // On every unacknowledged path, including a version mismatch or a timeout, the running
            // child and its process tree are killed; an OperationCanceledException from the token
            // is not caught, but still passes through this cleanup.
            if (child is not null && !child.HasExited && !acknowledged)
            {
                try { child.Kill(true); }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
            }
            child?.Dispose();
            // The acknowledgement file is removed in all outcomes; only an IOException from the
            // delete is swallowed.
            if (File.Exists(acknowledgement)) { try { File.Delete(acknowledgement); } catch (IOException) { } }
        }
    }
}
