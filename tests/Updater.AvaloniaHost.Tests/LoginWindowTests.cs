/*
 * Opens PlaytestingLoginWindow in the headless session against a LauncherStandIn. Each test drives
 * the window by setting inputs and raising Click events, and polls with Until for the window's
 * state to change. Open records every URI the window would hand to a browser and tracks the
 * Authenticated event. Tests first wait for the initial authentication check to settle and the
 * relevant button to enable, then act, then close the window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Evvovel.Arc.Updater.AvaloniaHost;
using Evvovel.Arc.Updater.Playtesting;

namespace Updater.AvaloniaHost.Tests;

/// <summary>PlaytestingLoginWindow's sign-in jobs against the launcher stand-in, wired as App wires it.</summary>
public sealed class LoginWindowTests
{
    /// <summary>
    /// Bundles the window with a reader for the Authenticated flag and the list of browser URIs
    /// captured by Open.
    /// </summary>
    private sealed record Opened(PlaytestingLoginWindow Window, Func<bool> Authenticated, List<Uri> Browser);

    private static Opened Open(LauncherStandIn standIn)
    {
        var (client, sessions, resolver) = standIn.Start();
        var browser = new List<Uri>();
        // The browser callback stores the URI and returns true, reporting a successful launch
        // without opening anything.
        var window = new PlaytestingLoginWindow(standIn.Configuration, client, sessions, resolver, true,
            new PlaytestingUpdaterLanguageManager(standIn.Configuration), true, null, uri => { browser.Add(uri); return true; });
        var authenticated = false;
        // The handler is attached before Show, so a sign-in that starts when the window opens
        // still sets the flag.
        window.Authenticated += () => authenticated = true;
        window.Show();
        return new Opened(window, () => authenticated, browser);
    }

    /// <summary>Runs the UI jobs until the condition holds, the stand-in answering on its own threads.</summary>
    private static async Task Until(Func<bool> condition)
    {
        await UiJobs.RunUntil(condition);
        // The assert fails the test if RunUntil returned while the condition is still false.
        Assert.True(condition());
    }

    /// <summary>
    /// Raising ClickEvent directly runs the button's click handlers without any pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The arc sign-in button is found by its Tag value among the window's visual descendants.
    /// </summary>
    private static Button[] ArcButtons(Window window) =>
        window.GetVisualDescendants().OfType<Button>().Where(button => button.Tag as string == "arc").ToArray();

    /// <summary>
    /// With only playtesting_account configured, the account and browser buttons are visible while
    /// the arc button stays hidden.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(new[] { "playtesting_account" }, false)]
    public async Task Offers_the_methods_both_the_server_and_the_config_allow(string[] configured, bool arcOffered)
    {
        await using var standIn = await LauncherStandIn.StartAsync(configured);
        var opened = Open(standIn);

        // Waiting for the check to end and the button to enable keeps the test from acting while
        // the window is still busy.
        await Until(() => !opened.Window.IsAuthenticating && opened.Window.AccountButton.IsEffectivelyEnabled);

        Assert.True(opened.Window.AccountButton.IsVisible);
        Assert.True(opened.Window.BrowserAccountButton.IsVisible);
        Assert.Equal(arcOffered, ArcButtons(opened.Window).Single().IsVisible);
        opened.Window.Close();
    }

    [AvaloniaFact]
    public async Task Account_sign_in_refuses_a_wrong_password_and_signs_in_the_stand_in_account()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var opened = Open(standIn);
        await Until(() => !opened.Window.IsAuthenticating && opened.Window.AccountButton.IsEffectivelyEnabled);

        opened.Window.UsernameInput.Text = LauncherStandIn.Account;
        opened.Window.PasswordInput.Text = "wrong";
        Click(opened.Window.AccountButton);
        // A refused password sets LastErrorCode to account_login_invalid, and the next assert
        // shows the password box is cleared.
        await Until(() => opened.Window.LastErrorCode == "account_login_invalid" && !opened.Window.IsAuthenticating);
        Assert.Equal("", opened.Window.PasswordInput.Text);

        opened.Window.PasswordInput.Text = LauncherStandIn.Password;
        Click(opened.Window.AccountButton);
        await Until(opened.Authenticated);
        // A successful account sign-in writes the session file to the configured session path.
        Assert.True(File.Exists(standIn.Configuration.SessionPath));
        opened.Window.Close();
    }

    [AvaloniaFact]
    public async Task Browser_sign_in_shows_the_code_and_completes_once_the_page_approves_it()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var opened = Open(standIn);
        await Until(() => !opened.Window.IsAuthenticating && opened.Window.BrowserAccountButton.IsEffectivelyEnabled);

        Click(opened.Window.BrowserAccountButton);
        await Until(() => opened.Browser.Count == 1 && !string.IsNullOrEmpty(opened.Window.DeviceCodeBlock.Text));
        // The code shown in the window must appear, escaped, in the query of the URI handed to the
        // browser.
        Assert.Contains(Uri.EscapeDataString(opened.Window.DeviceCodeBlock.Text!), opened.Browser[0].Query);
        // The first poll finds the code pending; then the user confirms it on the page.
        await Until(() => opened.Window.StatusBlock.Text == new UpdaterTextCatalog("en").Resolve("login.waiting"));
        // Decide approves the code for that URI on the server side, and the window's next poll
        // then completes the sign-in.
        await LauncherStandIn.Decide(opened.Browser[0], opened.Window.DeviceCodeBlock.Text!, "approve");

        await Until(opened.Authenticated);
        opened.Window.Close();
    }

    [AvaloniaFact]
    public async Task A_stored_session_signs_in_at_the_next_start_without_asking()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        // The coordinator's sign-in stores the session the way the login window does.
        await standIn.SignedInCoordinatorAsync(TestContext.Current.CancellationToken);
        // No per-user protection on Linux: the file is kept plain, readable by its owner only.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(standIn.Configuration.SessionPath));

        // A fresh window over the same configuration finds the stored session and signs in with no
        // input.
        var opened = Open(standIn);

        await Until(opened.Authenticated);
        opened.Window.Close();
    }
}
