using System.Text.Json.Serialization;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// A launcher sign-in as the server issues it and the session store keeps it: "account" for a
/// Playtesting account (password or device code), "arc" for an exchanged ARC licence.
/// </summary>
public sealed class PlaytestingLauncherSession
{
    /// <summary>Access tokens are renewed this long before they expire, so a call never races expiry.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

    [JsonPropertyName("auth_type")]
    public string AuthType { get; set; } = "";

    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("access_expires_at")]
    public DateTimeOffset AccessExpiresAt { get; set; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = "";

    [JsonPropertyName("refresh_expires_at")]
    public DateTimeOffset RefreshExpiresAt { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// Throws session_invalid for a session the launcher could not have issued; the store treats
    /// that as no session.
    /// </summary>
    public void Validate()
    {
        if (AuthType is not ("account" or "arc") ||
            string.IsNullOrWhiteSpace(SessionId) ||
            string.IsNullOrWhiteSpace(AccessToken) ||
            string.IsNullOrWhiteSpace(RefreshToken) ||
            AccessExpiresAt == default)
        {
            throw new PlaytestingLauncherException("session_invalid", "Die Launcher-Sitzung ist ungültig.");
        }
    }

    public bool AccessNeedsRefresh() => DateTimeOffset.UtcNow >= AccessExpiresAt - RefreshMargin;

    /// <summary>Tokens stay out of logs.</summary>
    public override string ToString() => $"PlaytestingLauncherSession({AuthType}, session={SessionId}, tokens=redacted)";
}

/// <summary>What the launcher server offers; the login window shows a method only when both sides list it.</summary>
public sealed record PlaytestingLauncherCapabilities
{
    [JsonPropertyName("auth_methods")]
    public IReadOnlyList<string> AuthMethods { get; init; } = [];
}

/// <summary>A started device-code sign-in: the code to show and the page where the user confirms it.</summary>
public sealed record PlaytestingDeviceAuthorization
{
    [JsonPropertyName("device_code")]
    public string DeviceCode { get; init; } = "";

    [JsonPropertyName("user_code")]
    public string UserCode { get; init; } = "";

    [JsonPropertyName("verification_uri_complete")]
    public string VerificationUriComplete { get; init; } = "";

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }

    /// <summary>Seconds between polls, as the server asks.</summary>
    [JsonPropertyName("interval")]
    public int Interval { get; init; }
}

public enum PlaytestingDeviceAuthorizationProgressKind
{
    /// <summary>The server has not seen the confirmation yet; the next poll follows.</summary>
    Pending,
    /// <summary>A poll failed on the network; it is tried again after NextAttemptIn.</summary>
    NetworkRetryScheduled,
}

/// <summary>One poll's outcome while waiting for the device code to be confirmed.</summary>
public sealed record PlaytestingDeviceAuthorizationProgress(
    PlaytestingDeviceAuthorizationProgressKind Kind,
    TimeSpan NextAttemptIn);
