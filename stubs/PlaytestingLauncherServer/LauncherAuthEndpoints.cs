// Part of the Playtesting launcher stand-in (see Program.cs): capabilities and sign-in. One
// account (from --account/--password) can sign in, by password or by device code confirmed on the
// stand-in's own /device page; the ARC licence exchange always refuses, as nothing here can check
// an ARC licence.
using System.Net;
using System.Text.Encodings.Web;

namespace PlaytestingLauncherServer;

public static class LauncherAuthEndpoints
{
    public static void MapLauncherAuth(this WebApplication app)
    {
        var api = app.MapGroup("/api/launcher/v1");

        api.MapGet("/capabilities", () => LauncherResults.Ok(new
        {
            auth_methods = new[] { "playtesting_account", "arc_license" },
        }));

        api.MapPost("/auth/sign-in", async (HttpContext context, LauncherState state) =>
        {
            var body = await LauncherResults.BodyAsync(context);
            var username = body.Text("username");
            var password = body.Text("password");
            if (username.Length == 0 || password.Length == 0)
            {
                return LauncherResults.Error(context, 400, "request_invalid", "Benutzername und Passwort fehlen.");
            }
            if (!string.Equals(username.Trim(), state.Options.Account, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(password, state.Options.Password, StringComparison.Ordinal))
            {
                return LauncherResults.Error(context, 401, "account_login_invalid", "Benutzername oder Passwort ist falsch.");
            }
            return LauncherResults.Ok(AccountSession(state));
        });

        api.MapPost("/auth/device", (HttpContext context, LauncherState state) =>
        {
            var device = state.BeginDevice();
            var page = new Uri(new Uri(context.Request.Scheme + "://" + context.Request.Host + "/"), "device");
            return LauncherResults.Ok(new
            {
                device_code = device.DeviceCode,
                user_code = device.UserCode,
                verification_uri = page.AbsoluteUri,
                verification_uri_complete = page.AbsoluteUri + "?user_code=" + Uri.EscapeDataString(device.UserCode),
                expires_in = (int)Math.Ceiling(state.Options.DeviceLifetime.TotalSeconds),
                interval = (int)Math.Ceiling(state.Options.DeviceInterval.TotalSeconds),
            });
        });

        api.MapPost("/auth/device/token", async (HttpContext context, LauncherState state) =>
        {
            var body = await LauncherResults.BodyAsync(context);
            var device = state.Device(body.Text("device_code"));
            if (device is null || device.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                if (device is not null) state.Forget(device);
                return LauncherResults.Error(context, 400, "device_authorization_expired", "Der Anmeldecode ist abgelaufen.");
            }
            switch (device.Decision)
            {
                case "denied":
                    state.Forget(device);
                    return LauncherResults.Error(context, 400, "device_authorization_denied", "Die Anmeldung wurde abgelehnt.");
                case "approved":
                    state.Forget(device);
                    return LauncherResults.Ok(AccountSession(state));
                default:
                    return LauncherResults.Error(context, 400, "authorization_pending", "Die Anmeldung ist noch nicht bestätigt.");
            }
        });

        // The verification page: GET shows the code with approve/deny buttons, POST decides.
        app.MapGet("/device", (string? user_code) => Results.Content(
            "<!doctype html><title>Playtesting sign-in</title><form method=post action=/device>" +
            "<p>Code: <input name=user_code value=\"" + HtmlEncoder.Default.Encode(user_code ?? "") + "\"></p>" +
            "<button name=action value=approve>Approve</button> <button name=action value=deny>Deny</button></form>",
            "text/html; charset=utf-8"));

        app.MapPost("/device", async (HttpContext context, LauncherState state) =>
        {
            var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            var userCode = form?["user_code"].ToString() ?? context.Request.Query["user_code"].ToString();
            var action = form?["action"].ToString() ?? context.Request.Query["action"].ToString();
            var device = state.DeviceByUserCode(userCode);
            if (device is null || device.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                return Results.Content("Unknown or expired code.", "text/plain; charset=utf-8", statusCode: 404);
            }
            device.Decision = action == "deny" ? "denied" : "approved";
            return Results.Content("Sign-in " + device.Decision + ". You can return to the updater.", "text/plain; charset=utf-8");
        });

        api.MapPost("/auth/refresh", async (HttpContext context, LauncherState state) =>
        {
            var body = await LauncherResults.BodyAsync(context);
            var session = state.Refresh(body.Text("refresh_token"));
            return session is null
                ? LauncherResults.Error(context, 401, "launcher_authentication_required", "Bitte melde dich erneut an.")
                : LauncherResults.Ok(session);
        });

        api.MapPost("/auth/logout", (HttpContext context, LauncherState state) =>
        {
            var session = state.Authenticate(context);
            if (session is null)
            {
                return LauncherResults.Error(context, 401, "launcher_authentication_required", "Bitte melde dich erneut an.");
            }
            state.End(session);
            return Results.NoContent();
        });

        // No ARC licence verifies here (the pinned keys are all-zero), so both ARC paths refuse.
        api.MapPost("/auth/arc/exchange", (HttpContext context) => LauncherResults.Error(
            context, 403, "arc_license_invalid", "Die ARC-Lizenz wurde nicht anerkannt."));
        api.MapPost("/auth/arc/refresh", (HttpContext context) => LauncherResults.Error(
            context, 403, "arc_license_invalid", "Die ARC-Lizenz wurde nicht anerkannt."));
    }

    private static LauncherSession AccountSession(LauncherState state) =>
        state.Issue("account", LauncherState.Token("pts_"), state.Options.Account, state.Options.DisplayName);
}
