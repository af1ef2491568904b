/*
 * Parses command-line flags into launch options. It then either validates the runtime
 * configuration and exits, or passes the options to the Avalonia app through a static slot and
 * runs the desktop lifetime. Any exception from parsing, validation or startup is reduced to an
 * ARC_ERR code on stderr and exit code 64.
 */
using Evvovel.Arc.Activation;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Evvovel.Arc.Activation.AvaloniaHost;

public sealed record ActivationHostLaunchOptions(
    string ConfigPath,
    string? Locale,
    bool ReduceMotion,
    bool ValidateOnly)
{
    public static ActivationHostLaunchOptions Parse(IReadOnlyList<string> args)
    {
        // By default the config file is the one next to the executable. The --config flag
        // overrides it, with a relative path resolved against the current directory.
        var configPath = Path.Combine(AppContext.BaseDirectory, "arc_activation_runtime.json");
        string? locale = null;
        var reduceMotion = false;
        var validateOnly = false;
        for (var index = 0; index < args.Count; index++)
        {
            switch (args[index])
            {
                // A value-taking flag given as the last argument fails this guard and falls to
                // default, so it is rejected. When a flag is repeated, the last occurrence wins.
                case "--config" when index + 1 < args.Count:
                    configPath = Path.GetFullPath(args[++index]);
                    break;
                case "--locale" when index + 1 < args.Count:
                    locale = args[++index];
                    break;
                case "--reduce-motion":
                    reduceMotion = true;
                    break;
                case "--validate-config":
                    validateOnly = true;
                    break;
                // Any unknown flag or stray positional argument rejects the whole command line.
                default:
                    throw new ArgumentException("ARC_ERR_ACTIVATION_HOST_ARGUMENTS_INVALID");
            }
        }

        return new(configPath, locale, reduceMotion, validateOnly);
    }
}

public static class ActivationHostBootstrap
{
    /// <summary>
    /// Program writes this before the app starts and App reads it once. It is static because
    /// Configure&lt;App&gt; constructs App itself.
    /// </summary>
    public static ActivationHostLaunchOptions? LaunchOptions { get; set; }
}

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            var options = ActivationHostLaunchOptions.Parse(args);
            if (options.ValidateOnly)
            {
                // Loading the file is the entire check: a bad file throws, and the catch below
                // reports it.
                ArcActivationRuntimeConfiguration.LoadAsync(options.ConfigPath).GetAwaiter().GetResult();
                Console.WriteLine("Activation runtime configuration ok");
                return 0;
            }

            ActivationHostBootstrap.LaunchOptions = options;
            // Avalonia gets an empty argument list because the arguments are already parsed. Only
            // the Shutdown calls in App end the lifetime, and their code is returned here.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime([], ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception exception)
        {
            // This does the same prefix split as App.SafeErrorCode but without character
            // filtering. Any message without the ARC_ERR_ prefix is reported as the
            // arguments-invalid code.
            var safeCode = (exception.Message ?? string.Empty).Split(':', StringSplitOptions.TrimEntries)[0];
            Console.Error.WriteLine(safeCode.StartsWith("ARC_ERR_", StringComparison.Ordinal)
                ? safeCode
                : "ARC_ERR_ACTIVATION_HOST_ARGUMENTS_INVALID");
            return 64;
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
}
