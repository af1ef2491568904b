// Stands in for the ARC licence server (see Program.cs). Tests build and start it in-process with
// Build(["--urls", "http://127.0.0.1:0"]) and read the bound address from Urls.
using System.Security.Cryptography;
using System.Text.Json;

namespace ArcLicenseServer;

public static class ArcLicenseServerStandIn
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var app = builder.Build();
        // Each endpoint refuses in its own terms; what it says comes from the request body.
        app.MapPost("/api/v1/activate", context => RefuseAsync(context,
            "ARC_ERR_ACTIVATION_DENIED", "activation_refused",
            product => $"This licence server issues no licences, so {product} cannot be activated here."));
        app.MapPost("/api/v1/license/refresh", context => RefuseAsync(context,
            "ARC_ERR_LICENSE_REFRESH_DENIED", "license_unknown",
            product => $"This licence server holds no licence for {product} to refresh."));
        app.MapPost("/api/v1/license/status", context => RefuseAsync(context,
            "ARC_ERR_LICENSE_STATUS_DENIED", "license_unknown",
            product => $"This licence server holds no licence for {product}."));
        app.MapPost("/api/v1/content/public-online-keys", context => RefuseAsync(context,
            "ARC_ERR_CONTENT_KEYS_DENIED", "content_keys_unavailable",
            product => $"This licence server holds no content keys for {product}."));
        return app;
    }

    private static async Task RefuseAsync(HttpContext context, string code, string reason, Func<string, string> message)
    {
        // ArcClient accepts only references shaped ARQ- plus 20 to 40 letters or digits.
        var requestId = "ARQ-" + RandomNumberGenerator.GetString(Alphabet, 24);
        string? product = null;
        try
        {
            using var body = await JsonDocument.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted);
            if (body.RootElement.ValueKind == JsonValueKind.Object &&
                body.RootElement.TryGetProperty("product", out var value) && value.ValueKind == JsonValueKind.String)
                product = value.GetString();
        }
        catch (JsonException)
        {
        }
        // A request without a product is refused as malformed before the endpoint's own refusal.
        var malformed = string.IsNullOrWhiteSpace(product);
        context.Response.StatusCode = malformed ? StatusCodes.Status400BadRequest : StatusCodes.Status403Forbidden;
        context.Response.Headers["X-Request-ID"] = requestId;
        await context.Response.WriteAsJsonAsync(new
        {
            error = new
            {
                code = malformed ? "ARC_ERR_REQUEST_INVALID" : code,
                message_user = malformed ? "The request does not name a product." : message(product!),
                reason_code = malformed ? "request_invalid" : reason,
                retryable = false,
                support_required = !malformed,
                request_id = requestId,
            },
        }, context.RequestAborted);
    }
}
