/*
 * Holds the activation window's texts in a pipe-separated table that is parsed once into one
 * dictionary per locale, and resolves keys for a requested locale. The constructor fixes which
 * locales an instance offers, BestMatch maps a requested tag onto them, and Resolve looks the key
 * up in the matched locale and fills {name} placeholders using that locale's culture. All
 * instances share the parsed table because Parse runs in a static initializer, so a malformed row
 * fails the type's first use with a TypeInitializationException.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evvovel.Arc.Activation;

/// <summary>
/// User text of the activation window in en-US and de-DE. Texts name their values with
/// placeholders such as {productName}, {supportName}, {publisherName} and {supportId}, which
/// Resolve fills from the parameters it is given.
/// </summary>
public sealed class ArcActivationTextCatalog
{
    /// <summary>
    /// BestMatch and Resolve fall back to this tag, so it must stay a column of Raw, or the
    /// Texts[DefaultLocale] lookup throws.
    /// </summary>
    public const string DefaultLocale = "en-US";

    /// <summary>
    /// Only ASCII letters inside braces form a placeholder, so {supportId} is filled while
    /// {support_id} or {0} stay as literal text.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{([A-Za-z]+)\}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Keyed by the locale tags of the header row; each inner dictionary maps text keys to that
    /// locale's text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Texts = Parse();
    /// <summary>
    /// The locales this instance offers; BestMatch returns only one of these or en-US, each of
    /// which is a key of Texts.
    /// </summary>
    private readonly string[] locales;

    /// <summary>
    /// With includeTranslations every locale the catalog holds is offered; without it only en-US,
    /// and every requested locale falls back to it. The Playtesting login passes true, because its
    /// own language (often "de") must carry into the activation dialog.
    /// </summary>
    public ArcActivationTextCatalog(bool includeTranslations)
    {
        // Without translations the only offered locale is en-US, so BestMatch("de-DE") gives en-US
        // and every text is English.
        locales = includeTranslations ? Texts.Keys.ToArray() : [DefaultLocale];
    }

    public IEnumerable<string> Locales => locales;

    /// <summary>
    /// Maps a tag to an offered locale: an exact match (case and '_' ignored) first, then the first
    /// offered locale of the same language, so "de" gives "de-DE"; everything else gives en-US.
    /// </summary>
    public string BestMatch(string? requested)
    {
        // Example: " de_at " becomes "de-at", has no exact match, and its language "de" then
        // matches "de-DE" if that locale is offered.
        var tag = (requested ?? "").Trim().Replace('_', '-');
        var exact = locales.FirstOrDefault(locale => string.Equals(locale, tag, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        // A null or blank tag, or one like "-DE", gives an empty language that the guard below
        // matches to nothing, so the result is en-US.
        var language = tag.Split('-')[0];
        return locales.FirstOrDefault(locale => language.Length > 0 &&
            string.Equals(locale.Split('-')[0], language, StringComparison.OrdinalIgnoreCase)) ?? DefaultLocale;
    }

    /// <summary>
    /// A null or empty key is no text. A key the catalog lacks throws, since every key the window
    /// and the flow use must be written in every language.
    /// </summary>
    public string Resolve(string? key, string locale, IReadOnlyDictionary<string, object?>? parameters = null)
    {
        // An empty key returns "" before any locale is matched or any table is read.
        if (string.IsNullOrEmpty(key)) return "";
        // The matched tag is always a key of Texts, since BestMatch only returns an offered locale
        // or en-US.
        var tag = BestMatch(locale);
        // Parse fills every column of every row, so all tables hold the same keys; a key missing
        // from the matched table is missing from en-US too and reaches the throw.
        var text = Texts[tag].TryGetValue(key, out var localized) ? localized
            : Texts[DefaultLocale].TryGetValue(key, out var fallback) ? fallback
            : throw new InvalidOperationException("Missing activation text: " + key);
        // Without parameters the placeholders are returned as written, so "Activate {productName}"
        // comes back unchanged.
        if (parameters is null || parameters.Count == 0) return text;
        // Parameters are formatted with the matched culture, so a double 1.5 becomes "1,5" for
        // de-DE and "1.5" for en-US.
        var culture = CultureInfo.GetCultureInfo(tag);
        // A placeholder without a parameter stays as written, so a missing value is visible.
        return Placeholder.Replace(text, match => parameters.TryGetValue(match.Groups[1].Value, out var value)
            ? Convert.ToString(value, culture) ?? ""
            : match.Value);
    }

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Parse()
    {
        // Removing '\r' lets CRLF sources parse the same way, and RemoveEmptyEntries drops blank
        // lines so they are never read as rows.
        var lines = Raw.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The header's first cell names the key column; the cells after it are the locale tags
        // that become Texts' keys.
        var header = lines[0].Split('|');
        var tables = header.Skip(1).ToDictionary(tag => tag, _ => new Dictionary<string, string>(StringComparer.Ordinal), StringComparer.Ordinal);
        foreach (var line in lines.Skip(1))
        {
            // A text cannot contain '|': it would add a cell and fail the length check below.
            var cells = line.Split('|');
            // Every row carries every language, so no locale silently shows English.
            if (cells.Length != header.Length || cells.Any(cell => cell.Length == 0))
                throw new InvalidOperationException("Invalid activation text row: " + cells[0]);
            // Dictionary.Add throws on a duplicate, so a key written twice fails parsing and is
            // never silently overwritten.
            for (var column = 1; column < header.Length; column++)
                tables[header[column]].Add(cells[0], cells[column]);
        }
        // The inner tables are cast to read-only views here, so callers get only read access to
        // the parsed texts.
        return tables.ToDictionary(pair => pair.Key, pair => (IReadOnlyDictionary<string, string>)pair.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Adding a locale means adding one header column and a non-empty cell for it in every row;
    /// Parse rejects the table otherwise.
    /// </summary>
    private const string Raw = """
key|en-US|de-DE
app.title|Activate {productName}|{productName} aktivieren
app.subtitle|Enter the product key you received from {publisherName}.|Gib den Produktschlüssel ein, den du von {publisherName} erhalten hast.
field.code.label|Product key|Produktschlüssel
field.code.hint|25 characters, dashes are added for you|25 Zeichen, Bindestriche werden ergänzt
field.language.label|Language|Sprache
locale.en-US|English (US)|Englisch (USA)
locale.de-DE|German|Deutsch
action.activate|Activate|Aktivieren
action.retry|Try again|Erneut versuchen
action.different_code|Use a different key|Anderen Schlüssel verwenden
action.cancel|Cancel|Abbrechen
action.continue|Continue|Weiter
action.check_status|Check status|Status prüfen
action.copy_support_id|Copy support ID|Support-ID kopieren
support.id|Support ID: {supportId}|Support-ID: {supportId}
support.local_id|Local reference: {supportId}|Lokale Referenz: {supportId}
support.open|Contact {supportName}|{supportName} kontaktieren
status.progress|Working…|Wird bearbeitet…
status.online|Online|Online
status.offline|Offline|Offline
status.not_connected|Not connected|Nicht verbunden
status.secure|Licence verified on this device|Lizenz auf diesem Gerät geprüft
accessibility.reduced_motion|Reduced motion|Reduzierte Bewegung
footer.security|Your product key is sent only to the licence server and never stored on this device.|Dein Produktschlüssel wird nur an den Lizenzserver gesendet und nie auf diesem Gerät gespeichert.
activation.code_empty|Enter your product key.|Gib deinen Produktschlüssel ein.
activation.code_incomplete|The product key is not complete yet.|Der Produktschlüssel ist noch nicht vollständig.
activation.code_character_invalid|The product key contains characters that never appear in a key.|Der Produktschlüssel enthält Zeichen, die in keinem Schlüssel vorkommen.
activation.code_checksum_invalid|This product key is not valid for {productName}. Check it for typing errors.|Dieser Produktschlüssel gilt nicht für {productName}. Prüfe ihn auf Tippfehler.
activation.code_ready|The product key is complete.|Der Produktschlüssel ist vollständig.
activation.initializing.title|Checking your licence|Lizenz wird geprüft
activation.initializing.message|Looking for a licence on this device.|Auf diesem Gerät wird nach einer Lizenz gesucht.
activation.code_required.title|Activation required|Aktivierung erforderlich
activation.code_required.message|Enter your product key to activate {productName} on this device.|Gib deinen Produktschlüssel ein, um {productName} auf diesem Gerät zu aktivieren.
activation.existing_license.title|Licence found|Lizenz gefunden
activation.existing_license.message|A licence for {productName} is stored on this device.|Auf diesem Gerät ist eine Lizenz für {productName} gespeichert.
activation.checking_status.title|Checking your licence|Lizenz wird geprüft
activation.checking_status.message|Asking the licence server whether your licence is still active.|Der Lizenzserver wird gefragt, ob deine Lizenz noch aktiv ist.
activation.submitting.title|Activating|Aktivierung läuft
activation.submitting.message|Sending your product key to the licence server.|Dein Produktschlüssel wird an den Lizenzserver gesendet.
activation.verifying.title|Verifying the licence|Lizenz wird geprüft
activation.verifying.message|Checking the licence the server returned.|Die vom Server gelieferte Lizenz wird geprüft.
activation.succeeded.title|{productName} is activated|{productName} ist aktiviert
activation.succeeded.message|The licence is stored on this device. Continue to start {productName}.|Die Lizenz ist auf diesem Gerät gespeichert. Fahre fort, um {productName} zu starten.
activation.license_ready.title|Licence ready|Lizenz bereit
activation.license_ready.message|{productName} can start.|{productName} kann starten.
activation.cancelled.title|Activation cancelled|Aktivierung abgebrochen
activation.cancelled.message|{productName} was not activated.|{productName} wurde nicht aktiviert.
activation.license_invalid.title|The licence could not be verified|Die Lizenz konnte nicht geprüft werden
activation.license_invalid.message|The licence server answered, but its licence did not pass this device's check. Nothing was stored. Contact {supportName} with the support ID.|Der Lizenzserver hat geantwortet, aber seine Lizenz hat die Prüfung auf diesem Gerät nicht bestanden. Es wurde nichts gespeichert. Wende dich mit der Support-ID an {supportName}.
activation.timed_out.title|The licence server did not answer|Der Lizenzserver hat nicht geantwortet
activation.timed_out.message|The request took too long. Check your connection and try again.|Die Anfrage hat zu lange gedauert. Prüfe deine Verbindung und versuche es erneut.
activation.offline.title|No connection|Keine Verbindung
activation.offline.message|The licence server could not be reached. Check your connection and try again.|Der Lizenzserver war nicht erreichbar. Prüfe deine Verbindung und versuche es erneut.
activation.service_unavailable.title|Activation is not available right now|Aktivierung ist gerade nicht möglich
activation.service_unavailable.message|The licence server could not complete the request. Try again later.|Der Lizenzserver konnte die Anfrage nicht abschließen. Versuche es später erneut.
activation.code_rejected.title|Product key not accepted|Produktschlüssel nicht angenommen
activation.code_rejected.message|The licence server does not know this product key. Check it or use a different key.|Der Lizenzserver kennt diesen Produktschlüssel nicht. Prüfe ihn oder verwende einen anderen.
activation.denied.title|Activation refused|Aktivierung abgelehnt
activation.denied.message|The licence server refused to activate {productName} with this key. Contact {supportName} with the support ID.|Der Lizenzserver hat die Aktivierung von {productName} mit diesem Schlüssel abgelehnt. Wende dich mit der Support-ID an {supportName}.
activation.conflict.title|Key already in use|Schlüssel bereits verwendet
activation.conflict.message|This product key is active on too many devices. Contact {supportName} with the support ID.|Dieser Produktschlüssel ist auf zu vielen Geräten aktiv. Wende dich mit der Support-ID an {supportName}.
activation.revoked.title|Licence no longer valid|Lizenz nicht mehr gültig
activation.revoked.message|The licence for {productName} was withdrawn. Use a different key or contact {supportName}.|Die Lizenz für {productName} wurde zurückgezogen. Verwende einen anderen Schlüssel oder wende dich an {supportName}.
activation.status_check_failed.title|Licence status unknown|Lizenzstatus unbekannt
activation.status_check_failed.message|The licence server could not confirm your licence. You can try again or continue with the licence on this device.|Der Lizenzserver konnte deine Lizenz nicht bestätigen. Du kannst es erneut versuchen oder mit der Lizenz auf diesem Gerät fortfahren.
activation.failed.title|Activation could not start|Aktivierung konnte nicht starten
activation.failed.message|This copy of {productName} is not set up for activation. Contact {supportName} with the support ID.|Diese Kopie von {productName} ist nicht für die Aktivierung eingerichtet. Wende dich mit der Support-ID an {supportName}.
""";
}
