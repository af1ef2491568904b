using System.Globalization;

namespace Evvovel.Arc.Updater.Playtesting;

public static partial class PlaytestingDiagnostics
{
    /// <summary>
    /// Appends one line "time step code reference" to diagnostics.log in the state folder. Every
    /// field passes SafeToken, so no message, path or user data is written; logging never throws.
    /// </summary>
    public static void Record(PlaytestingUpdaterConfiguration configuration, string step, string code,
        string? reference = null)
    {
        try
        {
            var path = Path.Combine(configuration.StateDirectory, "diagnostics.log");
            var line = string.Join(' ',
                DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                SafeToken(step), SafeToken(code), SafeToken(reference ?? "")).TrimEnd() + "\n";
            lock (Gate)
            {
                Directory.CreateDirectory(configuration.StateDirectory);
                File.AppendAllText(path, line);
            }
        }
        catch (Exception)
        {
        }
    }
}
