/*
 * Holds the branding, support-link and locale settings read from JSON under the listed property
 * names. Validate checks the schema tag, text lengths, the support URL, the locale list and the
 * localized maps, and throws InvalidDataException with a code string on the first failed group.
 * ProductDisplayName and SupportLinkText both go through Localized, which tries an exact locale
 * match, then a same-language match, then the fallback. Neither lookup calls Validate itself.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Evvovel.Arc.Activation;

public sealed record ArcConsumerConfiguration(
    [property: JsonPropertyName("schema")]
    string Schema = ArcConsumerConfiguration.ExpectedSchema,
    [property: JsonPropertyName("default_display_name")]
    string DefaultDisplayName = "Product",
    [property: JsonPropertyName("display_names")]
    IReadOnlyDictionary<string, string>? DisplayNames = null,
    [property: JsonPropertyName("publisher_display_name")]
    string PublisherDisplayName = "",
    [property: JsonPropertyName("support_name")]
    string SupportName = "Support",
    [property: JsonPropertyName("support_url")]
    string SupportUrl = "",
    [property: JsonPropertyName("support_link_texts")]
    IReadOnlyDictionary<string, string>? SupportLinkTexts = null,
    [property: JsonPropertyName("locales")]
    IReadOnlyList<string>? Locales = null,
    [property: JsonPropertyName("default_locale")]
    string DefaultLocale = "en-US",
    [property: JsonPropertyName("consumer_brand")]
    string ConsumerBrand = "")
{
    public const string ExpectedSchema = "evvovel.arc.consumer/1";

    /// <summary>
    /// A null, empty or whitespace product gives "Product", and every other field keeps its
    /// default.
    /// </summary>
    public static ArcConsumerConfiguration ForProduct(string product) =>
        new(DefaultDisplayName: string.IsNullOrWhiteSpace(product) ? "Product" : product);

    public string ProductDisplayName(string locale)
        => Localized(DisplayNames, locale, DefaultDisplayName);

    public string SupportLinkText(string locale, string fallback)
        => Localized(SupportLinkTexts, locale, fallback);

    /// <summary>
    /// Gives null when SupportUrl is empty or not absolute. It does not check the scheme, which
    /// only Validate enforces.
    /// </summary>
    public Uri? SupportUri =>
        Uri.TryCreate(SupportUrl, UriKind.Absolute, out Uri? uri) ? uri : null;

    public void Validate()
    {
        // The schema is compared ordinally, so case must match exactly.
        if (!string.Equals(Schema, ExpectedSchema, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(DefaultDisplayName)
            || DefaultDisplayName.Length > 160
            || PublisherDisplayName.Length > 160
            || string.IsNullOrWhiteSpace(SupportName)
            || SupportName.Length > 120
            || ConsumerBrand.Length > 120)
        {
            throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_CONSUMER_INVALID");
        }
        // An empty SupportUrl is accepted. Any other value must be an absolute https URL with no
        // user info and no fragment.
        if (SupportUrl.Length > 0
            && (!Uri.TryCreate(SupportUrl, UriKind.Absolute, out Uri? uri)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase)
                || uri.UserInfo.Length > 0
                || uri.Fragment.Length > 0))
        {
            throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_SUPPORT_URL_INVALID");
        }
        // A null Locales list counts as ["en-US"]. The list must hold 1 to 32 entries and include
        // en-US in any case. DefaultLocale is only format-checked and need not appear in the list.
        IReadOnlyList<string> locales = Locales ?? ["en-US"];
        if (locales.Count is < 1 or > 32
            || !locales.Contains("en-US", StringComparer.OrdinalIgnoreCase)
            || locales.Any(value => !ValidLocale(value))
            || !ValidLocale(DefaultLocale))
        {
            throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_LOCALES_INVALID");
        }
        // Every key in each map must be a listed locale, and every value must be non-blank and at
        // most 160 characters.
        ValidateLocalized(DisplayNames, locales, 160);
        ValidateLocalized(SupportLinkTexts, locales, 160);
    }

    private static string Localized(
        IReadOnlyDictionary<string, string>? values,
        string? locale,
        string fallback)
    {
        if (values is null || values.Count == 0)
        {
            return fallback;
        }

        // Underscores become hyphens, so "pt_BR" matches a "pt-BR" key. A null locale becomes an
        // empty string.
        string requested = (locale ?? "").Replace('_', '-');
        KeyValuePair<string, string> exact = values.FirstOrDefault(
            pair => string.Equals(pair.Key, requested, StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault yields a null key when nothing matches. The length test also ignores an
        // entry whose key is empty.
        if (exact.Key is { Length: > 0 })
        {
            return exact.Value;
        }

        // For example, "fr-CA" with keys "fr-FR" and "en-US" has no exact match, so the language
        // "fr" picks "fr-FR". If several keys share the language, the first in enumeration order
        // wins.
        string language = requested.Split('-')[0];
        KeyValuePair<string, string> family = values.FirstOrDefault(
            pair => string.Equals(
                pair.Key.Split('-')[0],
                language,
                StringComparison.OrdinalIgnoreCase));
        return family.Key is null ? fallback : family.Value;
    }

    private static void ValidateLocalized(
        IReadOnlyDictionary<string, string>? values,
        IReadOnlyList<string> locales,
        int maximumLength)
    {
        if (values is not null
            && values.Any(pair => !locales.Contains(pair.Key, StringComparer.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(pair.Value)
                || pair.Value.Length > maximumLength))
        {
            throw new InvalidDataException(
                "ARC_ERR_ACTIVATION_CONFIG_LOCALIZED_TEXT_INVALID");
        }
    }

    /// <summary>
    /// The pattern needs a 2–3 letter language, an optional 4-letter script and an optional
    /// 2-letter or 3-digit region, for example "zh-Hant-TW" or "es-419".
    /// </summary>
    private static bool ValidLocale(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= 35
        && System.Text.RegularExpressions.Regex.IsMatch(
            value,
            @"^[A-Za-z]{2,3}(?:-[A-Za-z]{4})?(?:-(?:[A-Za-z]{2}|[0-9]{3}))?$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
