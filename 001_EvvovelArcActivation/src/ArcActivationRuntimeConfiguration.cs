/*
 * Reads the activation runtime JSON file into this record and turns it into flow options and a
 * text catalog. LoadAsync requires an object root with the expected schema, validates the optional
 * consumer block and the base URL, and reads each field through the Required, Optional, Strings
 * and Timeout helpers, which throw InvalidDataException with an ARC_ERR code as the message. It
 * then builds flow options with a placeholder binding and runs their Validate, so scope faults
 * surface when the file is loaded.
 */
using System.Text.Json;

namespace Evvovel.Arc.Activation;

/// <summary>
/// The activation window's settings, read from arc_activation_runtime.json: the product scope the
/// flow activates, the licence server, the languages and the consumer block (names, support
/// link) checked by ArcConsumerConfiguration.Validate. Every fault is an
/// ARC_ERR_ACTIVATION_CONFIG_* code, so the host can report it without the file's content.
/// </summary>
public sealed record ArcActivationRuntimeConfiguration(
    string Product,
    string Channel,
    string ProductVersion,
    string ClientVersion,
    string Platform,
    string BaseUrl,
    IReadOnlyList<string> RequiredAnyIdentifiers,
    bool RequireMachineBinding,
    TimeSpan? RequestTimeout,
    string DefaultLocale,
    bool AllowLanguageSelection,
    ArcConsumerConfiguration? ConsumerConfiguration)
{
    public const string SchemaName = "evvovel.arc.activation-runtime/1";

    public static async Task<ArcActivationRuntimeConfiguration> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        // Only a missing file is mapped before opening; OpenRead errors are not caught here and
        // reach the caller unchanged.
        if (!File.Exists(path))
            throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_MISSING");
        JsonDocument document;
        try
        {
            // ConfigureAwait(false): the host waits for this task on its UI thread during start.
            await using var stream = File.OpenRead(path);
            // MaxDepth 16 turns deeper nesting into a JsonException, which becomes JSON_INVALID
            // like any other syntax error.
            document = await JsonDocument.ParseAsync(stream, new JsonDocumentOptions { MaxDepth = 16 }, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_JSON_INVALID");
        }
        // The document is disposed when validation ends; every value kept in the record has
        // already been read out as a string or deserialized.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_INVALID");
            // A missing or null schema yields null and fails this comparison, while a non-string
            // schema throws CONFIG_INVALID from Optional rather than SCHEMA_UNSUPPORTED.
            if (Optional(root, "schema") != SchemaName)
                throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_SCHEMA_UNSUPPORTED");

            ArcConsumerConfiguration? consumer = null;
            // "consumer": null is treated as absent, and exceptions from consumer.Validate pass
            // through untranslated.
            if (root.TryGetProperty("consumer", out var consumerElement) && consumerElement.ValueKind != JsonValueKind.Null)
            {
                try { consumer = consumerElement.Deserialize<ArcConsumerConfiguration>(); }
                catch (JsonException) { throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_CONSUMER_INVALID"); }
                if (consumer is null) throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_CONSUMER_INVALID");
                consumer.Validate();
            }

            var baseUrl = Required(root, "base_url");
            // https is accepted for any host, http only for a loopback host, and a relative value
            // fails TryCreate; each rejection throws BASE_URL_INVALID.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri) || (baseUri.Scheme != Uri.UriSchemeHttps && !(baseUri.Scheme == Uri.UriSchemeHttp && baseUri.IsLoopback)))
                throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_BASE_URL_INVALID");
            // require_machine_binding stays true unless it is the JSON literal false, so a string
            // "false" keeps binding required; allow_language_selection is the reverse, enabled
            // only by literal true. default_locale falls back to the consumer's, then en-US.
            var configuration = new ArcActivationRuntimeConfiguration(
                Required(root, "product"),
                Required(root, "channel"),
                Required(root, "product_version"),
                Required(root, "client_version"),
                Optional(root, "platform") ?? "",
                baseUrl,
                Strings(root, "required_any_identifiers"),
                !root.TryGetProperty("require_machine_binding", out var binding) || binding.ValueKind != JsonValueKind.False,
                Timeout(root),
                Optional(root, "default_locale") ?? consumer?.DefaultLocale ?? "en-US",
                root.TryGetProperty("allow_language_selection", out var languages) && languages.ValueKind == JsonValueKind.True,
                consumer);

            // The flow checks the same options again with the real machine binding; here a
            // placeholder binding lets --validate-config catch a bad scope before any window opens.
            try { configuration.CreateFlowOptions(new ArcMachineBinding("validate", "validate")).Validate(); }
            catch (ArgumentException exception)
            {
                // A message such as "ARC_ERR_X bad product" keeps only its first word,
                // "ARC_ERR_X"; other messages collapse to CONFIG_INVALID, and only
                // ArgumentException is translated.
                throw new InvalidDataException(exception.Message.StartsWith("ARC_ERR_", StringComparison.Ordinal)
                    ? exception.Message.Split(' ')[0]
                    : "ARC_ERR_ACTIVATION_CONFIG_INVALID");
            }
            return configuration;
        }
    }

    /// <summary>
    /// LoadAsync calls this with a placeholder binding; a null RequestTimeout is passed through as
    /// it is.
    /// </summary>
    public ArcActivationFlowOptions CreateFlowOptions(ArcMachineBinding machineBinding) =>
        new(Product, Channel, ProductVersion, Platform, ClientVersion, machineBinding, RequiredAnyIdentifiers, RequireMachineBinding, RequestTimeout);

    /// <summary>
    /// Translations are offered when the consumer ships more than en-US or lets the user choose.
    /// </summary>
    public ArcActivationTextCatalog CreateTextCatalog() =>
        new(AllowLanguageSelection || ConsumerConfiguration?.Locales is { Count: > 1 });

    private static TimeSpan? Timeout(JsonElement root)
    {
        if (!root.TryGetProperty("request_timeout_seconds", out var value) || value.ValueKind == JsonValueKind.Null) return null;
        // Only a JSON whole number that fits Int32 is accepted: 30 gives 30 seconds, while 2.5 or
        // "30" throw CONFIG_INVALID. Sign and range are not checked here.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var seconds)
            ? TimeSpan.FromSeconds(seconds)
            : throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_INVALID");
    }

    /// <summary>
    /// Missing, null, empty and whitespace-only values all throw CONFIG_INVALID; an accepted value
    /// is returned untrimmed.
    /// </summary>
    private static string Required(JsonElement root, string name) =>
        Optional(root, name) is { Length: > 0 } value && !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_INVALID");

    private static string? Optional(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        // A present but non-string value, such as a number or a boolean, throws instead of
        // counting as missing.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_INVALID");
    }

    private static IReadOnlyList<string> Strings(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return [];
        // One non-string entry rejects the whole array; an empty array gives an empty list.
        if (value.ValueKind != JsonValueKind.Array || value.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String))
            throw new InvalidDataException("ARC_ERR_ACTIVATION_CONFIG_INVALID");
        return value.EnumerateArray().Select(item => item.GetString() ?? "").ToArray();
    }
}
