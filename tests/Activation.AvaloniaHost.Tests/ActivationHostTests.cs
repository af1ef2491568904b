using System.Reflection;
using System.Text.Json.Nodes;
using ArcLicenseServer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evvovel.Arc;
using Evvovel.Arc.Activation;
using Evvovel.Arc.Activation.AvaloniaHost;
using Microsoft.AspNetCore.Builder;

[assembly: AvaloniaTestApplication(typeof(Activation.AvaloniaHost.Tests.TestAppBuilder))]

namespace Activation.AvaloniaHost.Tests;

/// <summary>
/// The assembly attribute above names this class as the Avalonia test application, so the headless
/// test framework builds the application from BuildAvaloniaApp.
/// </summary>
public static class TestAppBuilder
{
    // The desktop lifetime Program's StartWithClassicDesktopLifetime would give 002's App.
    public static ClassicDesktopStyleApplicationLifetime Lifetime { get; } = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    // 002's own App (and its App.axaml) on the headless platform. The session sets the application
    // up itself, and an application takes its lifetime only from the builder before it registers
    // its services; AppBuilder offers no public setter for that short of starting, hence the field.
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).WithInterFont();
        // GetField returns null if AppBuilder has no instance field of that name, and the
        // null-forgiving operator then turns that into a NullReferenceException at start-up
        // instead of a silently missing lifetime.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(builder, Lifetime);
        return builder;
    }
}

/// <summary>
/// Each test starts the activation program as Program does (launch options, then App's
/// OnFrameworkInitializationCompleted) under a desktop lifetime whose Exit event gives the exit code, and
/// the licence stand-in in-process on a free port.
/// </summary>
public sealed class ActivationHostTests : IAsyncDisposable
{
    private const string ValidCode = "abcdefhklmnprstuvwxyz345p";
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary folder for config
    /// files, licences and state, and DisposeAsync removes it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("arc-activation-host-").FullName;
    /// <summary>
    /// Set by Start; it stays null in tests that never call Start, which is why DisposeAsync reads
    /// it with ?..
    /// </summary>
    private ClassicDesktopStyleApplicationLifetime lifetime = null!;
    /// <summary>
    /// Null until the lifetime raises Exit; tests compare it with 2 or 64 after a user action ends
    /// the program.
    /// </summary>
    private int? exitCode;
    private WebApplication? server;

    public async ValueTask DisposeAsync()
    {
        // Closes a main window that is still visible, so it does not outlive its test.
        if (lifetime?.MainWindow is { IsVisible: true } window) window.Close();
        if (server is not null) await server.DisposeAsync();
        Directory.Delete(root, true);
    }

    [Theory]
    [InlineData(null, 0, "Activation runtime configuration ok")]
    [InlineData("http://support.example/", 64, "ARC_ERR_ACTIVATION_CONFIG_SUPPORT_URL_INVALID")]
    public void ValidateConfigPrintsOkOrExits64WithItsCode(string? config, int exitCode, string expected)
    {
        string[] args = config switch
        {
            null => ["--validate-config"],
            // Only an https support link is safe to open, so any other is refused at load.
            _ => ["--validate-config", "--config", WriteConfig("http://127.0.0.1:1/", config)],
        };
        var output = new StringWriter();
        // Both streams go to one writer, so the assertion holds whether Program prints on stdout
        // or stderr. The finally block restores them even when Main throws or the exit-code
        // assertion fails, so later tests keep the real console.
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            Assert.Equal(exitCode, Evvovel.Arc.Activation.AvaloniaHost.Program.Main(args));
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
        Assert.Equal(expected, output.ToString().Trim());
    }

    [AvaloniaFact]
    public async Task OpensOnCodeEntryAndFormatsTypedAndPastedCodes()
    {
        var window = await StartAsync();
        Assert.True(window.IsActivationSurfaceAttached);
        Assert.Equal("Activation required", window.StatusTitleBlock.Text);
        Assert.Contains("Enter your product key.", Texts(window));

        // Typed characters are upper-cased and grouped in fives with a hyphen: abcdefhklm becomes
        // ABCDE-FHKLM.
        window.KeyTextInput("abcdefhklm");
        Assert.Equal("ABCDE-FHKLM", window.CodeTextBox.Text);
        Assert.Contains("The product key is not complete yet.", Texts(window));
        // 0 is outside the key's alphabet, so the hint changes from incomplete to invalid
        // characters.
        window.KeyTextInput("0");
        Assert.Contains("The product key contains characters that never appear in a key.", Texts(window));

        // Cleared first, so the paste replaces the text instead of being inserted into it.
        window.CodeTextBox.Text = "";
        await window.Clipboard!.SetTextAsync("abcde fhklm-nprst uvwxy z345a");
        // Ctrl+V goes through the text box's paste handling. The spaces and the hyphen in the
        // clipboard text are dropped and the 25 letters are regrouped. Clipboard access is
        // asynchronous, so the result is awaited with Until.
        window.KeyPress(Key.V, RawInputModifiers.Control, PhysicalKey.V, "v");
        await Until(() => window.CodeTextBox.Text == "ABCDE-FHKLM-NPRST-UVWXY-Z345A");
        // The pasted key differs from ValidCode only in its last character; it is reported as not
        // valid for the product rather than as incomplete.
        Assert.Contains("This product key is not valid for Evvovel Sample. Check it for typing errors.", Texts(window));
    }

    [AvaloniaFact]
    public async Task TypingInTheMiddleOfTheKeyKeepsTheCaretThere()
    {
        var window = await StartAsync();
        window.KeyTextInput("abcdefhklm");
        // Caret between B and C. Typing n gives ABNCD-EFHKL-M with the caret after N. Typing p
        // there gives ABNPC-DEFHK-LM, and the caret stays after P at index 4, even though the
        // regrouping moves the hyphens.
        window.CodeTextBox.CaretIndex = 2;
        window.KeyTextInput("n");
        // Runs the queued reformatting before the next key, so each keystroke starts from the
        // caret the previous one left.
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("p");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("ABNPC-DEFHK-LM", window.CodeTextBox.Text);
        Assert.Equal(4, window.CodeTextBox.CaretIndex);
    }

    [AvaloniaFact]
    public async Task ClosingWhileStoredLicencesAreReadLeavesTheProgramRunning()
    {
        // Unreadable licence files, each read under the window's token, so the close lands mid-read.
        var licences = Directory.CreateDirectory(Path.Combine(root, "licenses")).FullName;
        // 20 files × 200,000 characters, 4,000,000 bytes in all.
        for (var index = 0; index < 20; index++) File.WriteAllText(Path.Combine(licences, $"{index}.arclic"), new string('x', 200_000));
        // Its base URL is never contacted: the window closes before any key is entered.
        using var flow = new ArcActivationFlow(
            new ArcActivationFlowOptions("evvovel-sample", "stable", "1.0.0", "", "0.2.0", new ArcMachineBinding("test", "test"), []),
            new ArcClientActivationTransport(new ArcClient(baseUrl: "http://127.0.0.1:1/")),
            new ArcActivationDirectoryArtifactStore(licences, Path.Combine(root, "content-keys")));
        // Shown as the updater shows it: closing it ends the window, not the program.
        var window = new ActivationWindow(new ActivationViewModel(flow, new ArcActivationTextCatalog(true), "en-US", false, true));
        // Closing on Opened cancels the flow while its start-up read of the store is still
        // running.
        window.Opened += (_, _) => window.Close();
        window.Show();
        // Pumps the dispatcher for about half a second (25 × 20 ms), so the cancellation and the
        // flow's continuations finish before the state is read.
        for (var attempt = 0; attempt < 25; attempt++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // Start is never called in this test, so no Exit handler is attached and only the flow's
        // state is checked.
        Assert.Equal(ArcActivationState.Cancelled, flow.Presentation.State);
    }

    [AvaloniaFact]
    public async Task ActivateShowsTheStandInsRefusalWithItsSupportId()
    {
        var window = await StartAsync();
        window.KeyTextInput(ValidCode);
        Assert.Contains("The product key is complete.", Texts(window));
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Until(() => window.StatusTitleBlock.Text == "Activation refused");
        // Exactly one visible text may start with the prefix; the slice keeps only the id that
        // follows "Support ID: ".
        var supportId = Assert.Single(Texts(window), text => text.StartsWith("Support ID: ARQ-", StringComparison.Ordinal))["Support ID: ".Length..];
        // The consumer's https support link is offered beside the refusal.
        Assert.Contains("Open Evvovel Support", Texts(window));

        Click(window, "Copy support ID");
        // Until takes a plain predicate, so the clipboard read is waited on synchronously inside
        // it.
        await Until(() => window.Clipboard!.TryGetTextAsync().GetAwaiter().GetResult() == supportId);

        Click(window, "Try again");
        // A retry brings a fresh refusal; the old id disappearing shows the new attempt carries
        // its own support ID.
        await Until(() => window.StatusTitleBlock.Text == "Activation refused" && !Texts(window).Contains("Support ID: " + supportId));

        Click(window, "Use a different key");
        await Until(() => window.CodeTextBox.Text == "");
        Assert.Equal("Activation required", window.StatusTitleBlock.Text);
        // A refusal leaves nothing behind but the install id.
        Assert.Equal(["install.id"], Directory.EnumerateFiles(Path.Combine(root, "state"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));

        // Escape on the refusal screen ends the program with exit code 2.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Equal(2, exitCode);
    }

    [AvaloniaFact]
    public async Task LocaleReducedMotionAndLanguageSelectorSwitchEveryText()
    {
        // Extra arguments follow --config, so locale and reduced motion come from the command line
        // as in a real launch.
        var window = await StartAsync("--locale", "de", "--reduce-motion");
        Assert.Equal("Evvovel Beispiel aktivieren", window.Title);
        Assert.Equal("Aktivierung erforderlich", window.StatusTitleBlock.Text);
        Assert.True(window.ReducedMotion);
        Assert.Contains("Reduzierte Bewegung", Texts(window));

        // The item is matched by its Tag, the locale name, not by its shown text.
        window.LanguageSelector.SelectedItem = window.LanguageSelector.Items.Cast<ComboBoxItem>().Single(item => (string?)item.Tag == "en-US");
        await Until(() => window.StatusTitleBlock.Text == "Activation required");
        Assert.Equal("Activate Evvovel Sample", window.Title);
        Assert.Equal("Product key", window.CodeLabelBlock.Text);
        Assert.Equal("Your product key is sent only to the licence server and never stored on this device.", window.FooterBlock.Text);
        // No German text may remain anywhere in the visible tree after the switch.
        Assert.DoesNotContain(Texts(window), text => text.Contains("Produktschlüssel") || text.Contains("Abbrechen"));
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void BrokenConfigShowsTheStartupFailureWhoseCloseExits64(bool closedByTitleBar)
    {
        // A lone { is not valid JSON, so loading the configuration fails at start-up.
        ActivationHostBootstrap.LaunchOptions = ActivationHostLaunchOptions.Parse(["--config", Write("broken.json", "{")]);
        Start();
        var window = lifetime.MainWindow!;
        window.Show();
        // Start-up shows its failure window, not the activation window.
        Assert.IsNotType<ActivationWindow>(window);
        Assert.Contains("Product activation could not start.", Texts(window));
        // Both paths, Window.Close as from the title bar and the Close button, must end with exit
        // code 64.
        if (closedByTitleBar) window.Close();
        else Click(window, "Close");
        Assert.Equal(64, exitCode);
    }

    private async Task<ActivationWindow> StartAsync(params string[] args)
    {
        // Port 0 lets the system choose; server.Urls holds the actual address once StartAsync has
        // run.
        server = ArcLicenseServerStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        ActivationHostBootstrap.LaunchOptions = ActivationHostLaunchOptions.Parse(
            ["--config", WriteConfig(server.Urls.First(), null), .. args]);
        Start();
        // IsType both asserts the window's type and returns it cast.
        var window = Assert.IsType<ActivationWindow>(lifetime.MainWindow);
        window.Show();
        // The activation surface attaches only after Show, through queued work, so it is awaited.
        await Until(() => window.IsActivationSurfaceAttached);
        // Focus makes the tests' KeyTextInput and key presses go to the code box.
        window.CodeTextBox.Focus();
        return window;
    }

    private void Start()
    {
        // Licences and the install id go below XDG_STATE_HOME, here a folder of this test.
        Environment.SetEnvironmentVariable("XDG_STATE_HOME", Path.Combine(root, "state"));
        // The lifetime is one static instance, so every Start adds another Exit handler to it;
        // each handler writes only to the exitCode of the test instance that added it.
        lifetime = TestAppBuilder.Lifetime;
        lifetime.Exit += (_, args) => exitCode = args.ApplicationExitCode;
        // Application.Current is the App built from TestAppBuilder. Calling this by hand runs the
        // start-up Program would trigger, which reads LaunchOptions and sets the lifetime's
        // MainWindow.
        Application.Current!.OnFrameworkInitializationCompleted();
    }

    // The shipped configuration, pointed at this test's stand-in.
    private string WriteConfig(string baseUrl, string? supportUrl)
    {
        // Read from the test output folder, so the build must copy the shipped file there.
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "arc_activation_runtime.json")))!;
        config["base_url"] = baseUrl;
        // The shipped file must already have a consumer object, or the ! lets a
        // NullReferenceException through.
        if (supportUrl is not null) config["consumer"]!["support_url"] = supportUrl;
        return Write("config.json", config.ToJsonString());
    }

    private string Write(string name, string content)
    {
        // A second write under the same name overwrites the first.
        var path = Path.Combine(root, name);
        File.WriteAllText(path, content);
        return path;
    }

    private static string[] Texts(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        // Only text a user could see counts; a null Text becomes "" so callers can use string
        // methods on every entry.
        return window.GetVisualDescendants().OfType<TextBlock>().Where(block => block.IsEffectivelyVisible)
            .Select(block => block.Text ?? "").ToArray();
    }

    private static void Click(Window window, string label)
    {
        // Pending work runs first, so a button that has just appeared is in the tree. Single fails
        // the test unless exactly one visible button has this label as its string content.
        Dispatcher.UIThread.RunJobs();
        // Enter on the focused button clicks it the way a user does, command included.
        window.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && (button.Content as string) == label).Focus();
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Up to 500 tries 20 ms apart, about ten seconds. The final assertion checks once more, so
        // a condition still false after the last try fails the test.
        for (var attempt = 0; attempt < 500 && !condition(); attempt++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition());
    }
}
