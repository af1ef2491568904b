// Part of the Playtesting launcher stand-in (see Program.cs): the sign-ins and device codes it has
// handed out, held in memory for as long as it runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace PlaytestingLauncherServer;

public sealed record LauncherSession(
    string AuthType,
    string SessionId,
    string AccessToken,
    DateTimeOffset AccessExpiresAt,
    string RefreshToken,
    DateTimeOffset RefreshExpiresAt,
    string Username,
    string DisplayName);

public sealed class LauncherDevice(string deviceCode, string userCode, DateTimeOffset expiresAt)
{
    public string DeviceCode { get; } = deviceCode;
    public string UserCode { get; } = userCode;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    /// <summary>"pending", "approved" or "denied"; set from the verification page.</summary>
    public string Decision { get; set; } = "pending";
}

public sealed class LauncherState(LauncherServerOptions options)
{
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    private readonly ConcurrentDictionary<string, LauncherSession> byAccess = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, LauncherSession> byRefresh = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, LauncherDevice> devices = new(StringComparer.Ordinal);

    public LauncherServerOptions Options { get; } = options;

    public LauncherSession Issue(string authType, string sessionId, string username, string displayName)
    {
        var now = DateTimeOffset.UtcNow;
        var session = new LauncherSession(authType, sessionId, Token("pta_"), now + Options.AccessLifetime,
            Token("ptr_"), now + RefreshLifetime, username, displayName);
        byAccess[session.AccessToken] = session;
        byRefresh[session.RefreshToken] = session;
        return session;
    }

    /// <summary>Refresh tokens rotate: the old pair stops working once the new one is issued.</summary>
    public LauncherSession? Refresh(string refreshToken)
    {
        if (!byRefresh.TryRemove(refreshToken, out var old) || old.RefreshExpiresAt <= DateTimeOffset.UtcNow)
        {
            return null;
        }
        byAccess.TryRemove(old.AccessToken, out _);
        return Issue(old.AuthType, old.SessionId, old.Username, old.DisplayName);
    }

    /// <summary>The session behind "Authorization: Bearer …", if its access token is live.</summary>
    public LauncherSession? Authenticate(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return byAccess.TryGetValue(header["Bearer ".Length..].Trim(), out var session) &&
            session.AccessExpiresAt > DateTimeOffset.UtcNow ? session : null;
    }

    public void End(LauncherSession session)
    {
        byAccess.TryRemove(session.AccessToken, out _);
        byRefresh.TryRemove(session.RefreshToken, out _);
    }

    public LauncherDevice BeginDevice()
    {
        // Eight letters without look-alikes, shown as XXXX-XXXX.
        const string alphabet = "BCDFGHJKLMNPQRSTVWXZ";
        var letters = Enumerable.Range(0, 8).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray();
        var device = new LauncherDevice(Token("ptd_"), new string(letters, 0, 4) + "-" + new string(letters, 4, 4),
            DateTimeOffset.UtcNow + Options.DeviceLifetime);
        devices[device.DeviceCode] = device;
        return device;
    }

    public LauncherDevice? Device(string deviceCode) => devices.TryGetValue(deviceCode, out var device) ? device : null;

    public LauncherDevice? DeviceByUserCode(string userCode) =>
        devices.Values.FirstOrDefault(device => string.Equals(device.UserCode, userCode.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A device code is used once: after its sign-in it is gone.</summary>
    public void Forget(LauncherDevice device) => devices.TryRemove(device.DeviceCode, out _);

    public static string Token(string prefix) => prefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
}
