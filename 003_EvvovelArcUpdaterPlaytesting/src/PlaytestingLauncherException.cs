namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// A launcher failure with the server's snake_case code, HTTP status, request id and Retry-After
/// seconds, so the login window can pick its text and show a support reference.
/// </summary>
public sealed class PlaytestingLauncherException(
    string code,
    string message,
    int status = 0,
    string requestId = "",
    Exception? inner = null,
    int retryAfterSeconds = 0) : Exception(message, inner)
{
    public string Code { get; } = code;

    /// <summary>0 when the failure never reached the server.</summary>
    public int Status { get; } = status;

    /// <summary>Null rather than empty when the server sent none, so callers can test for it.</summary>
    public string? RequestId { get; } = string.IsNullOrWhiteSpace(requestId) ? null : requestId;

    public int RetryAfterSeconds { get; } = retryAfterSeconds;
}
