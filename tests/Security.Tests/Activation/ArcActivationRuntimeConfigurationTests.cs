using System.Text.Json.Nodes;
using Evvovel.Arc;
using Evvovel.Arc.Activation;

namespace Security.Tests.Activation;

public sealed class ArcActivationRuntimeConfigurationTests : IDisposable
{
    private const string Valid = """
        {
          "schema": "evvovel.arc.activation-runtime/1",
          "product": "evvovel-sample", "channel": "stable", "product_version": "1.0.0", "client_version": "0.2.0",
          "base_url": "http://127.0.0.1:5080/", "request_timeout_seconds": 20, "allow_language_selection": false,
          "consumer": { "schema": "evvovel.arc.consumer/1", "default_display_name": "Sample", "support_url": "https://support.example/",
                        "locales": ["en-US", "de-DE"], "default_locale": "de-DE" }
        }
        """;

    private readonly string root = Directory.CreateTempSubdirectory("arc-activation-config-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task LoadsScopeLanguagesAndConsumer()
    {
        var configuration = await ArcActivationRuntimeConfiguration.LoadAsync(Write(Valid));

        var options = configuration.CreateFlowOptions(new ArcMachineBinding("machine", "install"));
        Assert.Equal(("evvovel-sample", "stable", "1.0.0", TimeSpan.FromSeconds(20)), (options.Product, options.Channel, options.ProductVersion, options.EffectiveRequestTimeout));
        Assert.True(options.RequireMachineBinding);
        Assert.Equal("http://127.0.0.1:5080/", configuration.BaseUrl);
        // The consumer's default locale stands when the file names none, and its locales bring
        // the translations even without a language selector.
        Assert.Equal("de-DE", configuration.DefaultLocale);
        Assert.Equal(["en-US", "de-DE"], configuration.CreateTextCatalog().Locales);
        Assert.Equal("https://support.example/", configuration.ConsumerConfiguration!.SupportUri!.AbsoluteUri);
    }

    [Theory]
    [InlineData(null, null, "ARC_ERR_ACTIVATION_CONFIG_MISSING")]
    [InlineData("", "{", "ARC_ERR_ACTIVATION_CONFIG_JSON_INVALID")]
    [InlineData("schema", "evvovel.arc.activation-runtime/2", "ARC_ERR_ACTIVATION_CONFIG_SCHEMA_UNSUPPORTED")]
    [InlineData("base_url", "ftp://127.0.0.1/", "ARC_ERR_ACTIVATION_CONFIG_BASE_URL_INVALID")]
    [InlineData("base_url", "http://example.com/", "ARC_ERR_ACTIVATION_CONFIG_BASE_URL_INVALID")]
    [InlineData("product", "Evvovel Sample", "ARC_ERR_ACTIVATION_FLOW_SCOPE_INVALID")]
    [InlineData("client_version", "", "ARC_ERR_ACTIVATION_CONFIG_INVALID")]
    [InlineData("request_timeout_seconds", "15", "ARC_ERR_ACTIVATION_CONFIG_INVALID")]
    [InlineData("consumer.support_url", "http://support.example/", "ARC_ERR_ACTIVATION_CONFIG_SUPPORT_URL_INVALID")]
    [InlineData("consumer.schema", "evvovel.arc.consumer/2", "ARC_ERR_ACTIVATION_CONFIG_CONSUMER_INVALID")]
    [InlineData("consumer.locales", "de-DE", "ARC_ERR_ACTIVATION_CONFIG_LOCALES_INVALID")]
    public async Task BrokenFileFailsWithItsCode(string? field, string? value, string code)
    {
        string path;
        if (field is null) path = Path.Combine(root, "missing.json");
        else if (field.Length == 0) path = Write(value!);
        else
        {
            var json = JsonNode.Parse(Valid)!;
            var (node, name) = field.StartsWith("consumer.") ? (json["consumer"]!, field["consumer.".Length..]) : (json, field);
            node[name] = name == "locales" ? new JsonArray(value) : value;
            path = Write(json.ToJsonString());
        }

        var failure = await Assert.ThrowsAsync<InvalidDataException>(() => ArcActivationRuntimeConfiguration.LoadAsync(path));
        Assert.Equal(code, failure.Message);
    }

    [Theory]
    [InlineData(true, "de", "de-DE")]
    [InlineData(true, "DE_de", "de-DE")]
    [InlineData(true, "fr-FR", "en-US")]
    [InlineData(false, "de-DE", "en-US")]
    public void CatalogMatchesLanguagesAndFillsPlaceholders(bool translations, string requested, string locale)
    {
        var catalog = new ArcActivationTextCatalog(translations);
        Assert.Equal(locale, catalog.BestMatch(requested));
        var text = catalog.Resolve("support.id", requested, new Dictionary<string, object?> { ["supportId"] = "ARQ-1" });
        Assert.Equal(locale == "de-DE" ? "Support-ID: ARQ-1" : "Support ID: ARQ-1", text);
        Assert.Equal("", catalog.Resolve(null, requested));
    }

    private string Write(string content)
    {
        var path = Path.Combine(root, "arc_activation_runtime.json");
        File.WriteAllText(path, content);
        return path;
    }
}
