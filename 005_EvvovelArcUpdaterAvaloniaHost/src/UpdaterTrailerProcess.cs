/*
 * Launches the trailer player as a child process and passes it an encoded playback request plus a
 * fresh temporary profile directory. It waits for a ready line on standard output within a startup
 * deadline, then waits for the process to exit. PlayAsync plugs the production start-info builder,
 * a 25-second startup deadline and a diagnostics recorder into RunAsync. RunAsync reports short
 * status codes tagged with a reference taken from the profile name, and treats exit code 0 as
 * success. Its finally block shuts the child down and removes the profile directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Evvovel.Arc.Updater.Playtesting;

namespace Evvovel.Arc.Updater.AvaloniaHost;

/// <summary>Runs the trailer player as a separate process under a wall-clock deadline.</summary>
public static class UpdaterTrailerProcess
{
    public static Task<bool> PlayAsync(UpdaterTrailerPlayback request, CancellationToken token) =>
        RunAsync(request,
            CreateStartInfo,
            TimeSpan.FromSeconds(25),
            token,
            static (code, reference) => PlaytestingDiagnostics.Record(PlaytestingUpdaterConfiguration.ProductionDefault(), "trailer-process", code, reference));

    public static ProcessStartInfo CreateStartInfo(string payload, string profileRoot)
    {
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("Player executable unavailable.");
        var start = new ProcessStartInfo(executable);
        // Under the dotnet host, the assembly path goes first so that the host runs this assembly.
        // Otherwise the current executable itself acts as the player.
        if (string.Equals(Path.GetFileNameWithoutExtension(executable), "dotnet", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(typeof(UpdaterTrailerProcess).Assembly.Location);
        start.ArgumentList.Add("--trailer-player");
        start.ArgumentList.Add(payload);
        start.ArgumentList.Add(profileRoot);
        return start;
    }

    public static async Task<bool> RunAsync(
        UpdaterTrailerPlayback request,
        Func<string, string, ProcessStartInfo> startInfo,
        TimeSpan startupTimeout,
        CancellationToken token,
        Action<string, string>? diagnostic = null)
    {
        var payload = request.Encode();
        token.ThrowIfCancellationRequested();
        // The GUID "N" format yields 32 hex digits, so each run gets a distinct directory.
        var profile = Path.Combine(Path.GetTempPath(), "Playtesting-Trailer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(profile, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The marker holds the directory's own name and is checked before the directory is
        // deleted.
        File.WriteAllText(Path.Combine(profile, ".owned-player"), Path.GetFileName(profile));
        // The last 12 characters of the name, all GUID hex digits, tag every diagnostic from this
        // run.
        var reference = Path.GetFileName(profile)[^12..];

        void Emit(string code)
        {
            // Diagnostic failures are swallowed, so recording can never change the result or the
            // cleanup.
            try { diagnostic?.Invoke(code, reference); }
            catch (Exception) { }
        }

        using var process = new Process();
        bool started = false;
        try
        {
            try
            {
                process.StartInfo = startInfo(payload, profile);
                // These flags are set after the caller's builder runs, so they override its
                // values; redirection needs UseShellExecute off.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                Emit("launch");
                started = process.Start();
                if (!started)
                {
                    Emit("not-started");
                    return false;
                }
                // Standard error is drained from the start so the child cannot stall on a full
                // pipe.
                var stderr = DrainAsync(process.StandardError);
                using (var startup = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    startup.CancelAfter(startupTimeout);
                    var ready = false;
                    // At most 8 lines are read while looking for the ready marker. End of stream
                    // or a line over 4096 characters stops the search early.
                    for (var i = 0; i < 8; i++)
                    {
                        var line = await process.StandardOutput.ReadLineAsync(startup.Token);
                        if (line == null || line.Length > 4096) break;
                        if (line == "PLAYTESTING_TRAILER_READY")
                        {
                            ready = true;
                            break;
                        }
                    }
                    if (!ready)
                    {
                        Emit("ended-before-ready");
                        return false;
                    }
                }
                Emit("ready-received");
                // After readiness, output is discarded in the background. The exit wait is bounded
                // only by the caller's token.
                var output = DrainAsync(process.StandardOutput);
                await process.WaitForExitAsync(token);
                // Pipe draining gets at most 2 seconds after exit, bounding the wait if a
                // grandchild keeps the pipes open; running out of it does not change the result.
                try { await Task.WhenAll(stderr, output).WaitAsync(TimeSpan.FromSeconds(2), token); }
                catch (TimeoutException) { }
                Emit("exit-" + process.ExitCode);
                return process.ExitCode == 0;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The filter checks the caller's token, so only caller cancellation propagates.
                Emit("cancelled");
                throw;
            }
            catch (OperationCanceledException)
            {
                // Otherwise the cancellation came from CancelAfter, meaning readiness did not
                // arrive in time.
                Emit("startup-timeout");
                return false;
            }
            catch (Exception exception)
            {
                // Any other error, including the builder throwing, becomes a false result with the
                // exception type name.
                Emit("failure-" + exception.GetType().Name);
                return false;
            }
        }
        finally
        {
            if (started)
            {
                try
                {
                    // Closes the child's input first, then allows 500 ms to exit before killing
                    // the whole tree and waiting up to 3 seconds more.
                    process.StandardInput.Close();
                    if (!process.HasExited)
                    {
                        try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(500)); }
                        catch (TimeoutException)
                        {
                            process.Kill(entireProcessTree: true);
                            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
                        }
                    }
                }
                catch (Exception) { }
            }
            // Remove only the profile directory this updater created, if its
            // marker still identifies it. A live process keeps its root.
            try { if (!started || process.HasExited)
            if (File.ReadAllText(Path.Combine(profile, ".owned-player")) == Path.GetFileName(profile)) Directory.Delete(profile, true); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Reads into a reusable buffer and discards everything until end of stream. Errors are
    /// swallowed so awaiting this task never throws.
    /// </summary>
    private static async Task DrainAsync(StreamReader reader)
    {
        try
        {
            var buffer = new char[2048];
            while (await reader.ReadAsync(buffer) > 0) { }
        }
        catch (Exception) { }
    }
}
