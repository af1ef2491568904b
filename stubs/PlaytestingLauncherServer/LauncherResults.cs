// Part of the Playtesting launcher stand-in (see Program.cs): the answer shapes
// PlaytestingLauncherClient reads, shared by every endpoint file.
using System.Text.Json;

namespace PlaytestingLauncherServer;

public static class LauncherResults
{
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>{"error":{"code","message","request_id"}} with the same id in X-Request-ID.</summary>
    public static IResult Error(HttpContext context, int status, string code, string message)
    {
        var requestId = "LRQ-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6));
        context.Response.Headers["X-Request-ID"] = requestId;
        return Results.Json(new { error = new { code, message, request_id = requestId } }, Json, statusCode: status);
    }

    public static IResult Ok(object value) => Results.Json(value, Json);

    /// <summary>Reads a JSON body; null when it is missing or not JSON.</summary>
    public static async Task<JsonElement?> BodyAsync(HttpContext context)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(context.Request.Body);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string Text(this JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } element && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}
