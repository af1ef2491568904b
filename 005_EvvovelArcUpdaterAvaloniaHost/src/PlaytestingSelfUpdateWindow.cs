/*
 * Drives the interactive self-update: a window prepares a newer updater build with progress
 * feedback, starts it, and hands control back to the host through two events.
 * PlaytestingSelfUpdateProcessLauncher runs the prepared executable with a self-update
 * acknowledgement path and a parent id, waits for it to echo the candidate's version, and only
 * then activates the candidate. PlaytestingSelfUpdateHandshake serves both sides: it prepares the
 * handshake directory, writes the acknowledgement file after validating its location and name, and
 * refreshes the installed recovery host and Start menu shortcut once the parent has exited. A run
 * ends with UpdateActivated, with ContinueRequested, or silently when the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Evvovel.Arc.Updater.Playtesting;

namespace Evvovel.Arc.Updater.AvaloniaHost;

/// <summary>
/// Window that runs one self-update attempt when it is first opened; StatusBlock and
/// ProgressIndicator expose its two live controls.
/// </summary>
public sealed class PlaytestingSelfUpdateWindow : UpdaterWindowBase
{
    private readonly PlaytestingUpdaterConfiguration configuration;
    private readonly UpdaterTextCatalog texts;
    /// <summary>
    /// Guards against Opened firing more than once, so at most one RunAsync attempt starts per
    /// window.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Cancelled and disposed on Closed; every await in RunAsync, and in the launcher it calls,
    /// uses its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar progress = new();

    public PlaytestingSelfUpdateWindow(
        PlaytestingUpdaterConfiguration configuration,
        UpdaterTextCatalog texts,
        bool initializeOnOpen = true)
    {
        this.configuration = configuration;
        this.texts = texts;
        Title = texts.Resolve("self_update.window_title");
        Width = 580; Height = 300; CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#07121D"));
        Content = BuildContent();
        // With initializeOnOpen false, nothing starts RunAsync, so the window keeps its initial
        // checking text and indeterminate bar.
        if (initializeOnOpen)
        {
            Opened += async (_, _) => { if (initialized) { return; } initialized = true; await RunAsync(); };
        }
        // Cancel runs before Dispose so that pending awaits observe the cancellation.
        Closed += (_, _) => { lifetime.Cancel(); lifetime.Dispose(); };
    }

    public event Action? ContinueRequested;
    public event Action? UpdateActivated;
    public TextBlock StatusBlock => status;
    public ProgressBar ProgressIndicator => progress;

    /// <summary>
    /// Builds a fixed layout; status and progress are the shared fields that RunAsync and its
    /// progress reporter later change.
    /// </summary>
    private Control BuildContent()
    {
        var stack = new StackPanel { Spacing = 15, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = "LAUNCHER.EXAMPLE", FontSize = 13, FontWeight = FontWeight.Bold, LetterSpacing = 1.4,
            Foreground = new SolidColorBrush(Color.Parse("#57D7F2"))
        });
        stack.Children.Add(new TextBlock
        {
            Text = texts.Resolve("self_update.window_title"),
            FontSize = 27, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White
        });
        status.Text = texts.Resolve("self_update.checking");
        status.FontSize = 14;
        status.Foreground = new SolidColorBrush(Color.Parse("#C8D5E3"));
        stack.Children.Add(status);
        progress.IsIndeterminate = true;
        progress.Height = 7;
        progress.Foreground = new SolidColorBrush(Color.Parse("#57D7F2"));
        stack.Children.Add(progress);
        return new Border
        {
            Padding = new Thickness(24),
            BorderBrush = new SolidColorBrush(Color.Parse("#2D455A")),
            BorderThickness = new Thickness(1),
            Child = ScrollContent(stack)
        };
    }

    private async Task RunAsync()
    {
        using var service = new PlaytestingSelfUpdateService(configuration, null, null, true);
        try
        {
            // Progress<T> captures the synchronization context at construction, so when RunAsync
            // starts from the Opened handler these callbacks run on the UI thread and may touch
            // the controls.
            var reporter = new Progress<PlaytestingSelfUpdateProgress>(value =>
            {
                status.Text = value.Kind switch
                {
                    PlaytestingSelfUpdateProgressKind.Downloading => texts.Resolve("self_update.downloading"),
                    PlaytestingSelfUpdateProgressKind.Verifying => texts.Resolve("self_update.verifying"),
                    _ => texts.Resolve("self_update.checking")
                };
                // The bar shows real progress only while downloading with a known size; for
                // example, 3 MB of 12 MB gives Maximum 12 MB and Value 3 MB, a reported 15 MB is
                // clamped to 12 MB, and a TotalBytes of 0 keeps it indeterminate.
                progress.IsIndeterminate = value.Kind != PlaytestingSelfUpdateProgressKind.Downloading || value.TotalBytes <= 0;
                if (!progress.IsIndeterminate)
                {
                    progress.Maximum = value.TotalBytes;
                    progress.Value = Math.Clamp(value.CompletedBytes, 0, value.TotalBytes);
                }
            });
            PlaytestingSelfUpdateCandidate? candidate = await service.PrepareAsync("0.7.15", reporter, lifetime.Token);
            // A null candidate makes the host continue at once, with no fallback message and no
            // delay.
            if (candidate is null) { ContinueRequested?.Invoke(); return; }
            status.Text = texts.Resolve("self_update.starting");
            progress.IsIndeterminate = true;
            // Only a child that was launched and activated raises UpdateActivated; a false result
            // falls through to the fallback message.
            if (await PlaytestingSelfUpdateProcessLauncher.LaunchAndActivateAsync(
                    configuration, candidate, service, lifetime.Token))
            { UpdateActivated?.Invoke(); return; }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception exception)
        {
            // Cancellation caused by closing the window exits silently above; any other failure,
            // including cancellation from another source, is traced by type name and falls through
            // to the fallback.
            System.Diagnostics.Trace.TraceWarning("Playtesting self-update deferred: {0}", exception.GetType().Name);
        }
        // The fallback shows its message and hides the bar, then waits 350 ms before continuing;
        // closing the window during that wait suppresses ContinueRequested.
        status.Text = texts.Resolve("self_update.fallback");
        progress.IsVisible = false;
        try { await Task.Delay(350, lifetime.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) { return; }
        ContinueRequested?.Invoke();
    }
}

public static class PlaytestingSelfUpdateProcessLauncher
{
    /// <summary>
    /// Returns true only after the child acknowledged the candidate's version within 20 seconds,
    /// was still running 400 ms later, and ActivateAsync completed; unsupported platforms return
    /// false before anything is started.
    /// </summary>
    public static async Task<bool> LaunchAndActivateAsync(
        PlaytestingUpdaterConfiguration configuration,
        PlaytestingSelfUpdateCandidate candidate,
        PlaytestingSelfUpdateService service,
        CancellationToken cancellationToken = default)
    {
        if (!PlaytestingDesktopPlatform.IsSupported(configuration.Platform)) { return false; }
        PlaytestingSelfUpdateHandshake.EnsureDirectory(configuration);
        string acknowledgement = Path.Combine(configuration.SelfUpdateHandshakeDirectory,
            "ready." + Guid.NewGuid().ToString("N") + ".ack");
        System.Diagnostics.Process? child = null;
        bool activated = false;
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.GetFullPath(candidate.ExecutablePath),
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(candidate.ExecutablePath)),
                UseShellExecute = false
            };
            // These flags make Program parse the child as a self-update child rather than a
            // bootstrap child.
            start.ArgumentList.Add("--self-update-ack");
            start.ArgumentList.Add(acknowledgement);
            start.ArgumentList.Add("--self-update-parent");
            start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            child = System.Diagnostics.Process.Start(start);
            if (child is null) { return false; }
            DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(20);
            while (DateTimeOffset.UtcNow < deadline && !child.HasExited)
            {
                if (File.Exists(acknowledgement))
                {
                    string version = (await File.ReadAllTextAsync(acknowledgement, cancellationToken)).Trim();
                    // Compared with plain string equality after trimming the newline that
                    // TryAcknowledge appends.
                    if (version != candidate.Release.Version) { return false; }
                    await Task.Delay(400, cancellationToken);
                    if (child.HasExited) { return false; }
                    // Activation happens only after the child is confirmed alive; if ActivateAsync
                    // throws one of the caught types, activated stays false and the finally block
                    // kills the child.
                    await service.ActivateAsync(candidate, cancellationToken);
                    activated = true;
                    return true;
                }
                await Task.Delay(100, cancellationToken);
            }
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception or PlaytestingLauncherException)
        {
            System.Diagnostics.Trace.TraceWarning("Playtesting self-update launch failed: {0}", exception.GetType().Name);
            return false;
        }
        finally
        {
            // Any failed, timed-out or cancelled attempt kills the child's whole process tree
            // before the handle is disposed.
            if (child is not null && !child.HasExited && !activated)
            {
                try { child.Kill(true); }
                catch (Exception exception) when (exception is InvalidOperationException
                    or System.ComponentModel.Win32Exception) { }
            }
            child?.Dispose();
            // The acknowledgement file is removed in every outcome; only an IOException from the
            // delete is swallowed.
            if (File.Exists(acknowledgement)) { try { File.Delete(acknowledgement); } catch (IOException) { } }
        }
    }
}

public static class PlaytestingSelfUpdateHandshake
{
    /// <summary>
    /// The reparse-point check runs both before and after CreateDirectory, so the directory that
    /// now exists is checked as well as the path beforehand.
    /// </summary>
    public static void EnsureDirectory(PlaytestingUpdaterConfiguration configuration)
    {
        ArcUpdatePaths.EnsureNoReparsePointAncestors(configuration.SelfUpdateHandshakeDirectory);
        Directory.CreateDirectory(configuration.SelfUpdateHandshakeDirectory);
        ArcUpdatePaths.EnsureNoReparsePointAncestors(configuration.SelfUpdateHandshakeDirectory);
    }

    /// <summary>
    /// Child side of the handshake: writes the version plus a newline to the acknowledgement path,
    /// and reports the listed failures as false instead of throwing.
    /// </summary>
    public static bool TryAcknowledge(PlaytestingUpdaterConfiguration configuration, string acknowledgementPath, string version)
    {
        try
        {
            EnsureDirectory(configuration);
            string full = Path.GetFullPath(acknowledgementPath);
            // The path is accepted only if it sits directly in the handshake directory, its name
            // has the shape both launchers generate (ready., 32 lowercase hex digits, .ack), and
            // no file exists there yet; a path in a subfolder or a second acknowledgement for the
            // same name is refused.
            if ((Path.GetDirectoryName(full) ?? "").Equals(Path.GetFullPath(configuration.SelfUpdateHandshakeDirectory),
                    ArcUpdatePaths.PathComparison()) == false ||
                !Regex.IsMatch(Path.GetFileName(full), @"^ready\.[a-f0-9]{32}\.ack$",
                    RegexOptions.CultureInvariant) || File.Exists(full))
            { return false; }
            ArcUpdatePaths.EnsureNoReparsePoint(configuration.SelfUpdateHandshakeDirectory, full);
            // The text goes to a uniquely named temporary file first, so the final name appears
            // only once the version is fully written; overwrite false makes a racing duplicate
            // fail rather than replace it, and the finally block removes a leftover temporary
            // file.
            string temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, version + Environment.NewLine);
                File.Move(temporary, full, overwrite: false);
                return true;
            }
            finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or ArcUpdateException)
        { return false; }
    }

    /// <summary>
    /// Returns immediately and does its work on a background task; on Windows it waits up to 20
    /// seconds for the parent to exit, then calls EnsureInstalled for the recovery host from this
    /// executable and for the Start menu shortcut.
    /// </summary>
    public static void RefreshManagedHostAfterParentExit(
        PlaytestingUpdaterConfiguration configuration,
        int parentProcessId)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(Environment.ProcessPath)) { return; }
        _ = Task.Run(async () =>
        {
            try
            {
                // A non-positive parent id, this process's own id, or a parent already gone
                // (GetProcessById throws ArgumentException) skips the wait.
                if (parentProcessId > 0 && parentProcessId != Environment.ProcessId)
                {
                    System.Diagnostics.Process? parent = null;
                    try { parent = System.Diagnostics.Process.GetProcessById(parentProcessId); }
                    catch (ArgumentException) { }
                    using (parent)
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                    {
                        // If the parent is still running after 20 seconds, the resulting
                        // OperationCanceledException lands in the catch below and both installs
                        // are skipped.
                        if (parent is not null) { await parent.WaitForExitAsync(timeout.Token); }
                    }
                }
                PlaytestingRecoveryHost.EnsureInstalled(Environment.ProcessPath, configuration, "0.7.15");
                PlaytestingStartMenuShortcut.EnsureInstalled(configuration);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                or System.ComponentModel.Win32Exception or OperationCanceledException or IOException
                or UnauthorizedAccessException or PlaytestingLauncherException or ArcUpdateException)
            {
                System.Diagnostics.Trace.TraceWarning("Playtesting managed host refresh deferred: {0}", exception.GetType().Name);
                // Failures are recorded under host-migration with the launcher's code when
                // present, otherwise with the exception type name.
                PlaytestingDiagnostics.Record(configuration, "host-migration",
                    exception is PlaytestingLauncherException launcher ? launcher.Code : exception.GetType().Name);
            }
        });
    }
}
