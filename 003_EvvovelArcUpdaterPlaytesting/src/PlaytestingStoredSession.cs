/*
 * Pairs a launcher session with its ARC product and channel; ToString prints only auth type and
 * session id.
 */
namespace Evvovel.Arc.Updater.Playtesting;

public sealed record PlaytestingStoredSession(
    PlaytestingLauncherSession Session,
    string ArcProduct,
    string ArcChannel)
{
    public override string ToString() =>
        $"PlaytestingStoredSession({Session.AuthType}, session={Session.SessionId}, tokens=redacted)";
}
