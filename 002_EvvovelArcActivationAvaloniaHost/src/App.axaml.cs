/*
 * Builds the activation window once Avalonia's desktop lifetime is ready by wiring the runtime
 * configuration, machine binding, HTTP client, artifact store and activation flow into one view
 * model. It relies on Program having stored the parsed launch options in ActivationHostBootstrap
 * before the app starts. Without those options, startup throws an ARC_ERR code. If startup throws,
 * the exception is reduced to a sanitized code for tracing and a minimal failure window is shown
 * instead. The view model's close and support events lead to process shutdown and to a guarded
 * browser launch.
 */
using System.Diagnostics;

using Evvovel.Arc.Activation;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace Evvovel.Arc.Activation.AvaloniaHost;

public sealed class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            try
            {
                // This is null when Program did not set the options before starting Avalonia.
                // SafeErrorCode below picks up the thrown message as the error code.
                var options = ActivationHostBootstrap.LaunchOptions
                    ?? throw new InvalidOperationException("ARC_ERR_ACTIVATION_HOST_ARGUMENTS_INVALID");
                // The async load is blocked on because this override is synchronous and MainWindow
                // has to be assigned within it.
                var activationConfiguration = ArcActivationRuntimeConfiguration.LoadAsync(options.ConfigPath)
                    .GetAwaiter().GetResult();
                // The product selects the install-id file used for the machine binding and also
                // the license and content-key directories below.
                var installIdPath = ArcActivationStoragePaths.InstallIdPath(activationConfiguration.Product);
                var machineBinding = Evvovel.Arc.ArcMachine.CurrentBinding(
                    activationConfiguration.Product,
                    installIdPath);
                var client = new Evvovel.Arc.ArcClient(baseUrl: activationConfiguration.BaseUrl);
                var artifactStore = new ArcActivationDirectoryArtifactStore(
                    ArcActivationStoragePaths.LicenseDirectory(activationConfiguration.Product),
                    ArcActivationStoragePaths.ContentKeyDirectory(activationConfiguration.Product));
                var viewModel = new ActivationViewModel(
                    new ArcActivationFlow(
                        activationConfiguration.CreateFlowOptions(machineBinding),
                        new ArcClientActivationTransport(client),
                        artifactStore),
                    activationConfiguration.CreateTextCatalog(),
                    options.Locale ?? activationConfiguration.DefaultLocale,
                    options.ReduceMotion,
                    activationConfiguration.AllowLanguageSelection,
                    activationConfiguration.ConsumerConfiguration);
                var window = new ActivationWindow(viewModel);
                // The exit code chosen by the view model becomes the process exit code, because
                // Program returns whatever StartWithClassicDesktopLifetime returns.
                viewModel.CloseRequested += exitCode => desktop.Shutdown(exitCode);
                viewModel.SupportRequested += OpenSafeSupportUrl;
                desktop.MainWindow = window;
            }
            catch (Exception exception)
            {
                // Only the leading ARC_ERR_ token of the message reaches the trace, never the rest
                // of the exception text.
                var safeCode = SafeErrorCode(exception.Message);
                Trace.TraceError("ARC activation startup failed: {0}", safeCode);
                // Its Close button, or closing the window, exits with 64, the same code Program
                // returns for startup failures.
                var failureWindow = new Window
                {
                    Title = "Product activation",
                    Width = 640,
                    Height = 300,
                    MinWidth = 520,
                    MinHeight = 260,
                    WindowState = WindowState.Normal,
                    WindowDecorations = WindowDecorations.Full,
                    CanResize = true,
                    Topmost = false,
                    Content = new StackPanel
                    {
                        Margin = new Thickness(32),
                        Spacing = 16,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Product activation could not start.",
                                FontSize = 24,
                                FontWeight = FontWeight.SemiBold,
                            },
                            new TextBlock
                            {
                                Text = "Close this window and start the game again. "
                                    + "If the problem continues, contact support.",
                                TextWrapping = TextWrapping.Wrap,
                            },
                            new Button
                            {
                                Content = "Close",
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Command = new ActionCommand(() => desktop.Shutdown(64)),
                            },
                        },
                    },
                };
                // Under ShutdownMode.OnExplicitShutdown, closing a window does not end the
                // process, so this handler forces the exit.
                failureWindow.Closed += (_, _) => desktop.Shutdown(64);
                desktop.MainWindow = failureWindow;
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Any URI that is relative, uses a scheme other than https, carries user info or has a
    /// fragment is ignored. For example, a plain http address opens nothing.
    /// </summary>
    private static void OpenSafeSupportUrl(Uri uri)
    {
        if (!uri.IsAbsoluteUri
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            return;
        }

        try
        {
            // UseShellExecute passes the URL to the system's default handler. A failed launch is
            // swallowed, so a support request cannot take down the host.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private static string SafeErrorCode(string? message)
    {
        // Only the text before the first colon is kept, and it is trimmed, so "ARC_ERR_X: detail"
        // becomes "ARC_ERR_X". An empty or null message gives an empty string.
        var value = (message ?? string.Empty).Split(':', StringSplitOptions.TrimEntries)[0];
        // Any character that is not an ASCII letter, digit or underscore is dropped, so
        // "ARC_ERR_A-B" becomes "ARC_ERR_AB". A value without the ARC_ERR_ prefix falls back to
        // the generic start-failure code.
        return value.StartsWith("ARC_ERR_", StringComparison.Ordinal)
            ? new string(value.Where(character => char.IsAsciiLetterOrDigit(character) || character == '_').ToArray())
            : "ARC_ERR_ACTIVATION_HOST_START_FAILED";
    }
}
