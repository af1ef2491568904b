/*
 * Parses, formats and checks 25-character activation codes whose last character is a check digit
 * tied to a product name. ParseInput drops dashes and whitespace, upper-cases the rest and keeps
 * only alphabet characters. It then returns the first matching status key. It calls FormatPartial
 * for the display form and CheckDigit to verify the 25th character. MaskedSuffix shows only the
 * last five characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Evvovel.Arc.Activation;

public static class ArcActivationCode
{
    public const string Alphabet = "ABCDEFHKLMNPRSTUVWXYZ3457";
    public const int NormalizedLength = 25;

    public static ArcActivationCodeInput ParseInput(string product, string input)
    {
        var value = new StringBuilder(NormalizedLength);
        var hasInvalid = false;
        foreach (var raw in input ?? "")
        {
            if (raw == '-' || char.IsWhiteSpace(raw)) continue;
            var ch = char.ToUpperInvariant(raw);
            if (!char.IsAsciiLetterOrDigit(ch) ||
                !Alphabet.Contains(ch, StringComparison.Ordinal))
            {
                hasInvalid = true;
                continue;
            }
            // Characters beyond the 25th are discarded but still mark the input invalid.
            if (value.Length == NormalizedLength) { hasInvalid = true; continue; }
            value.Append(ch);
        }
        var normalized = value.ToString();
        var formatted = FormatPartial(normalized);
        // An invalid character outranks every other status; the completeness flag here is true
        // only if 25 allowed characters survived.
        if (hasInvalid) return new(normalized, formatted, normalized.Length == NormalizedLength, false, "activation.code_character_invalid");
        if (normalized.Length == 0) return ArcActivationCodeInput.Empty;
        if (normalized.Length < NormalizedLength) return new(normalized, formatted, false, false, "activation.code_incomplete");
        // A blank product is reported as a checksum failure without calling CheckDigit.
        if (string.IsNullOrWhiteSpace(product) ||
            normalized[^1] != CheckDigit(product, normalized[..24]))
            return new(normalized, formatted, true, false, "activation.code_checksum_invalid");
        return new(normalized, formatted, true, true, "activation.code_ready");
    }

    public static string FormatPartial(string normalized)
    {
        var text = (normalized ?? "").Trim().ToUpperInvariant();
        if (text.Length == 0) return "";
        var groups = new List<string>();
        // Groups of five, last group shorter: 12 characters give "ABCDE-FHKLM-NP".
        for (var i = 0; i < text.Length; i += 5)
            groups.Add(text.Substring(i, Math.Min(5, text.Length - i)));
        return string.Join('-', groups);
    }

    public static string MaskedSuffix(string normalized)
    {
        var text = (normalized ?? "").Trim().ToUpperInvariant();
        var lastGroup = text.Length > 5 ? text[^5..] : text;
        return lastGroup.Length == 0 ? "" : "•••••-•••••-•••••-•••••-" + lastGroup;
    }

    public static char CheckDigit(string product, string body)
    {
        if (body.Length != 24 || body.Any(value => !Alphabet.Contains(value, StringComparison.Ordinal)))
            throw new ArgumentException("ARC activation code body must contain 24 allowed characters.", nameof(body));
        // Trimming and lower-casing the product makes "Arc " and "arc" yield the same digit.
        var material = Encoding.UTF8.GetBytes(product.Trim().ToLowerInvariant() + "|" + body);
        var digest = SHA256.HashData(material);
        // The first hash byte (0–255) modulo the 25-symbol alphabet picks the check character.
        return Alphabet[digest[0] % Alphabet.Length];
    }
}
