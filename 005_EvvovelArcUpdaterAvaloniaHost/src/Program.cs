/*
 * Process entry point for the updater host, which chooses a run mode from the command line before
 * any UI exists. A first argument of --trailer-player hands off entirely; otherwise the arguments
 * are parsed strictly into UpdaterHostLaunchOptions, after which a quiet uninstall, a
 * configuration check, or a hand-over to an already activated self-update may finish the process
 * without a window. Only when none of these does so are the options stored in UpdaterHostBootstrap
 * and the Avalonia desktop lifetime started. Any exception escaping this flow is recorded, reduced
 * to an ARC_ERR_ code on standard error, shown on Windows in a native message box, and turned into
 * exit code 64.
 */
using System.Runtime.InteropServices;
using Evvovel.Arc.Updater.Playtesting;
using Avalonia;
using Avalonia.Controls;

namespace Evvovel.Arc.Updater.AvaloniaHost;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Checked before parsing, since Parse throws on any argument it does not recognise.
        if (args.Length > 0 && string.Equals(args[0], "--trailer-player", StringComparison.Ordinal))
        {
            return UpdaterTrailerPlayerApplication.Run(args);
        }

        try
        {
            var options = UpdaterHostLaunchOptions.Parse(args);
            // A quiet uninstall runs synchronously to completion and exits 0; a non-quiet
            // uninstall goes on to the UI.
            if (options.IsUninstall && options.QuietUninstall)
            {
                var manager = PlaytestingManagedAppManager.CreatePlatformDefault(
                    options.UninstallStateDirectory);
                manager.UninstallAsync(
                    options.UninstallSlotId!,
                    CancellationToken.None).GetAwaiter().GetResult();
                return 0;
            }
            // Validation only constructs the configuration that would be used and discards it; a
            // load failure throws into the outer catch, and success prints a fixed line and exits
            // 0.
            if (options.ValidateOnly)
            {
                if (options.UseEmbeddedPlaytestingDefault)
                {
                    _ = PlaytestingUpdaterConfiguration.ProductionDefault();
                }
                else if (UpdaterRuntimeConfigurationDetector.Detect(options.ConfigPath) ==
                    UpdaterRuntimeConfigurationKind.LocalFixture)
                {
                    _ = new ArcLocalUpdaterCoordinator(
                        ArcUpdaterRuntimeConfiguration.Load(options.ConfigPath));
                }
                else
                {
                    _ = PlaytestingUpdaterConfiguration.LoadAsync(
                        options.ConfigPath,
                        CancellationToken.None).GetAwaiter().GetResult();
                }
                Console.WriteLine("ARC updater runtime configuration ok");
                return 0;
            }

            // Launches on the embedded default configuration first try to hand over to an
            // activated build; uninstalls and processes started as self-update or bootstrap
            // children skip this.
            if (options.UseEmbeddedPlaytestingDefault &&
                !options.IsUninstall &&
                !options.IsSelfUpdateChild &&
                !options.IsBootstrapChild)
            {
                var configuration = PlaytestingUpdaterConfiguration.ProductionDefault();
                try
                {
                    // True means the activated build acknowledged and this process can exit with
                    // 0; any exception is only recorded, and startup continues with this build's
                    // own UI.
                    if (PlaytestingRecoveryHostProcess.TryStartActivatedAsync(
                        configuration,
                        "0.7.15").GetAwaiter().GetResult())
                    {
                        return 0;
                    }
                }
                catch (Exception error)
                {
                    PlaytestingDiagnostics.Record(
                        configuration,
                        "startup-fallback",
                        error.GetType().Name);
                }
            }

            // Stored statically for code that runs after the Avalonia app starts, since Avalonia
            // itself is given an empty argument array.
            UpdaterHostBootstrap.LaunchOptions = options;
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(Array.Empty<string>(), ShutdownMode.OnMainWindowClose);
        }
        catch (Exception error)
        {
            PlaytestingDiagnostics.RecordUnexpected(
                PlaytestingUpdaterConfiguration.ProductionDefault(),
                "updater-fatal",
                error);
            // The code shown is the ArcUpdateException code, or else the message text before its
            // first colon; for example, a message "ARC_ERR_SAMPLE: detail" yields ARC_ERR_SAMPLE,
            // while any text not starting with ARC_ERR_ is replaced by the generic
            // arguments-invalid code.
            var userCode = error is ArcUpdateException arcError
                ? arcError.Code
                : (error.Message ?? string.Empty).Split(
                    new[] { ':' },
                    StringSplitOptions.TrimEntries)[0];
            Console.Error.WriteLine(
                userCode.StartsWith("ARC_ERR_", StringComparison.Ordinal)
                    ? userCode
                    : "ARC_ERR_UPDATER_ARGUMENTS_INVALID");
            if (OperatingSystem.IsWindows())
            {
                // Texts are resolved for the current UI culture so the message box is localized
                // even though no Avalonia window exists.
                var quickText = new UpdaterTextCatalog(
                    System.Globalization.CultureInfo.CurrentUICulture.Name);
                MessageBoxW(
                    System.IntPtr.Zero,
                    quickText.Resolve("startup.body"),
                    quickText.Resolve("app.window_title"),
                    0x00000010);
            }
            return 64;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(
        nint owner,
        string text,
        string caption,
        uint type);

    /// <summary>
    /// Configures the App type with platform detection and the Inter font; Main starts it with a
    /// lifetime that shuts down when the main window closes.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
    }
}

/// <summary>
/// Validated command-line state: an empty string or a zero id means the flag was absent, and the
/// Is* properties derive the mode from those values.
/// </summary>
public sealed record UpdaterHostLaunchOptions(
    string ConfigPath,
    bool ValidateOnly,
    bool UseEmbeddedPlaytestingDefault,
    string UninstallSlotId,
    string UninstallStateDirectory,
    bool QuietUninstall,
    string SelfUpdateAcknowledgementPath,
    int SelfUpdateParentProcessId,
    string BootstrapAcknowledgementPath,
    int BootstrapParentProcessId)
{
    public bool IsUninstall => UninstallSlotId.Length > 0;
    public bool IsSelfUpdateChild =>
        SelfUpdateAcknowledgementPath.Length > 0;
    public bool IsBootstrapChild =>
        BootstrapAcknowledgementPath.Length > 0;

    public static UpdaterHostLaunchOptions Parse(IReadOnlyList<string> args)
    {
        // Defaults to a file next to the executable; if that file is missing and --config was not
        // given, UseEmbeddedPlaytestingDefault becomes true unless this is an uninstall.
        var configPath = Path.Combine(AppContext.BaseDirectory, "arc_updater_runtime.json");
        var selected = false;
        var validateOnly = false;
        var uninstallSlot = "";
        var uninstallState = "";
        var quiet = false;
        var acknowledgementPath = "";
        var parentProcessId = 0;
        var bootstrapAcknowledgementPath = "";
        var bootstrapParentProcessId = 0;
        for (var index = 0; index < args.Count; index++)
        {
            switch (args[index])
            {
                // A value-taking flag given last has no value, fails its when clause, reaches
                // default and throws.
                case "--config" when index + 1 < args.Count:
                    configPath = Path.GetFullPath(args[++index]);
                    selected = true;
                    break;
                case "--validate-config":
                    validateOnly = true;
                    break;
                case "--uninstall-slot" when index + 1 < args.Count:
                    uninstallSlot = args[++index];
                    break;
                case "--uninstall-state" when index + 1 < args.Count:
                    uninstallState = Path.GetFullPath(args[++index]);
                    break;
                case "--quiet":
                    quiet = true;
                    break;
                case "--self-update-ack" when index + 1 < args.Count:
                    acknowledgementPath = Path.GetFullPath(args[++index]);
                    break;
                // The parent id must parse as a positive integer, otherwise the flag falls through
                // to default; for example, --self-update-parent 0 throws. index++ consumes the
                // value that the when clause only peeked at.
                case "--self-update-parent"
                    when index + 1 < args.Count &&
                    int.TryParse(args[index + 1], out var parsedParent) &&
                    parsedParent > 0:
                    parentProcessId = parsedParent;
                    index++;
                    break;
                case "--bootstrap-ack" when index + 1 < args.Count:
                    bootstrapAcknowledgementPath = Path.GetFullPath(args[++index]);
                    break;
                case "--bootstrap-parent"
                    when index + 1 < args.Count &&
                    int.TryParse(args[index + 1], out var parsedBootstrapParent) &&
                    parsedBootstrapParent > 0:
                    bootstrapParentProcessId = parsedBootstrapParent;
                    index++;
                    break;
                default:
                    throw new ArgumentException("ARC_ERR_UPDATER_ARGUMENTS_INVALID");
            }
        }
        // A mode counts as requested if either of its two flags appears, so the checks below
        // reject a half-given pair such as --bootstrap-ack without --bootstrap-parent.
        var uninstall = uninstallSlot.Length > 0 || uninstallState.Length > 0;
        var selfUpdate = acknowledgementPath.Length > 0 || parentProcessId > 0;
        var bootstrap = bootstrapAcknowledgementPath.Length > 0 ||
            bootstrapParentProcessId > 0;
        // Uninstall excludes every other mode and needs both a slot and a state directory; the
        // slot must be 1 to 160 characters of lowercase letters, digits, dot, underscore or
        // hyphen, starting with a letter or digit.
        if (uninstall &&
            (selected ||
             validateOnly ||
             selfUpdate ||
             bootstrap ||
             uninstallSlot.Length == 0 ||
             uninstallState.Length == 0 ||
             !System.Text.RegularExpressions.Regex.IsMatch(
                uninstallSlot,
                "^[a-z0-9][a-z0-9._-]{0,159}$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)))
        {
            throw new ArgumentException("ARC_ERR_UPDATER_ARGUMENTS_INVALID");
        }
        // --quiet is accepted only together with an uninstall.
        if (quiet && !uninstall)
        {
            throw new ArgumentException("ARC_ERR_UPDATER_ARGUMENTS_INVALID");
        }
        // Self-update and bootstrap child modes each need both their path and parent id, and
        // exclude each other and every other flag.
        if (selfUpdate &&
            (selected || validateOnly || uninstall || quiet || acknowledgementPath.Length == 0 ||
             parentProcessId <= 0 || bootstrap))
        {
            throw new ArgumentException("ARC_ERR_UPDATER_ARGUMENTS_INVALID");
        }
        if (bootstrap &&
            (selected || validateOnly || uninstall || quiet ||
             bootstrapAcknowledgementPath.Length == 0 || bootstrapParentProcessId <= 0 ||
             selfUpdate))
        {
            throw new ArgumentException("ARC_ERR_UPDATER_ARGUMENTS_INVALID");
        }
        return new(
            configPath,
            validateOnly,
            !selected && !File.Exists(configPath) && !uninstall,
            uninstallSlot,
            uninstallState,
            quiet,
            acknowledgementPath,
            parentProcessId,
            bootstrapAcknowledgementPath,
            bootstrapParentProcessId);
    }
}

/// <summary>
/// Static hand-off slot that Main sets just before the Avalonia lifetime starts; it is null until
/// then.
/// </summary>
public static class UpdaterHostBootstrap
{
    public static UpdaterHostLaunchOptions? LaunchOptions { get; set; }
}
