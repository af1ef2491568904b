/*
 * Records an unexpected failure as a series of entries that share one 12-character incident id.
 * Each exception gets an entry with its type name and eight-digit hex HResult, followed by entries
 * for up to six of its stack frames.
 */
namespace Evvovel.Arc.Updater.Playtesting;

public static partial class PlaytestingDiagnostics
{
    private static readonly object Gate = new();
    public static void RecordUnexpected(PlaytestingUpdaterConfiguration configuration,
        string step, Exception error)
    {
        // Any failure while recording is swallowed, so this method never throws to its caller.
        try
        {
            var incident = Guid.NewGuid().ToString("N")[..12];
            for (var current = error; current is not null; current = current.InnerException)
            {
                Record(configuration, step, current.GetType().Name + "-" +
                    current.HResult.ToString("X8"), incident);
                foreach (var frame in (new System.Diagnostics.StackTrace(current, false)
                    .GetFrames() ?? []).Take(6))
                {
                    var method = frame.GetMethod();
                    Record(configuration, "failure-frame",
                        (method?.DeclaringType?.FullName ?? "unknown") + "." +
                        method?.Name, incident);
                }
                // Stops after the first inner exception, so at most two levels of the chain are
                // recorded.
                if (!ReferenceEquals(current, error)) break;
            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Keeps only ASCII letters, digits, '-', '.' and '_', capped at 100 characters. A null value
    /// yields an empty string.
    /// </summary>
    internal static string SafeToken(string value) => new(
        (value ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
        .Take(100).ToArray());
}
