/*
 * Sends license activation, refresh, status and public content-key requests as JSON POSTs, and
 * turns each reply into an ArcResult that carries either a value or an ArcError, together with a
 * request id and an HTTP status. Each public method first resolves the platform, then checks its
 * required fields, then builds an anonymous body object and hands it to one of three Post...Async
 * helpers. The helpers share one path. SendJsonAsync reads at most 256 KiB, and non-2xx replies go
 * through ErrorFromResponse. A 2xx body is parsed as a JSON object, matched to a request id,
 * checked for an embedded error object and only then read for the expected fields. ActivateAsync
 * and the RefreshAsync overloads are thin wrappers that keep only the license from the
 * content-bearing variants.
 */
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evvovel.Arc;

/// <summary>
/// Minimal ARC licensing and encrypted content-key retrieval client.
/// Does not retain signing keys and does not decrypt or store online-only content.
/// </summary>
public sealed class ArcClient
{
    /// <summary>
    /// 262,144 bytes. It is checked twice: against the declared Content-Length before any reading,
    /// and against the running total in ReadLimitedAsync, because a chunked reply declares no
    /// length.
    /// </summary>
    private const int MaxResponseBytes = 256 * 1024;
    /// <summary>
    /// When the caller passes a client, this is that same instance. The constructor may set its
    /// BaseAddress and User-Agent, so other code holding the instance sees those changes.
    /// </summary>
    private readonly HttpClient http;

    public ArcClient(HttpClient? httpClient = null, string baseUrl = "https://arc.evvovel.com")
    {
        http = httpClient ?? new HttpClient();
        // UriKind.Absolute makes a relative or malformed baseUrl throw UriFormatException here,
        // before any of the checks below.
        var endpoint = http.BaseAddress ?? new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute);
        if (!string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !(string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && endpoint.IsLoopback)) {
            throw new ArgumentException("ARC_ERR_CLIENT_ENDPOINT_INVALID", nameof(baseUrl));
        }
        // An endpoint carrying user credentials, a query or a fragment is refused. A query or
        // fragment would not carry over to the request URIs anyway, because the relative request
        // paths are resolved against it.
        if (!string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Query) || !string.IsNullOrEmpty(endpoint.Fragment)) {
            throw new ArgumentException("ARC_ERR_CLIENT_ENDPOINT_INVALID", nameof(baseUrl));
        }
        // The BaseAddress is assigned only when the caller's client had none. HttpClient refuses
        // property changes once it has started a request, so a supplied client that already sent
        // requests without a BaseAddress makes this assignment throw.
        if (http.BaseAddress is null) {
            http.BaseAddress = endpoint;
        }
        // A User-Agent the caller already configured is kept unchanged.
        if (!http.DefaultRequestHeaders.UserAgent.Any()) {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("evvovel-product-activation/0.2");
        }
    }

    /// <summary>
    /// Delegates to ActivateWithContentAsync and drops any content keys the server returned. The
    /// error, request id and status are carried over in both branches.
    /// </summary>
    public async Task<ArcResult<ArcLicenseContainer>> ActivateAsync(ArcActivationRequest request, CancellationToken cancellationToken = default)
    {
        var result = await ActivateWithContentAsync(request, cancellationToken);
        return result is { Success: true, Value: not null }
            ? new ArcResult<ArcLicenseContainer>(result.Value.License, null, result.RequestId, result.HttpStatus)
            : new ArcResult<ArcLicenseContainer>(null, result.Error, result.RequestId, result.HttpStatus);
    }

    /// <summary>
    /// Validation failures return an error with no request id and no status, and they send nothing
    /// over the network. The platform is resolved before the required-field check so that check
    /// sees the canonical value.
    /// </summary>
    public async Task<ArcResult<ArcLicensedResponse>> ActivateWithContentAsync(ArcActivationRequest request, CancellationToken cancellationToken = default)
    {
        var platformResult = ResolvePlatform(request.Platform);
        if (platformResult.Error is not null) {
            return new ArcResult<ArcLicensedResponse>(null, platformResult.Error);
        }
        // The with-expression makes a copy, so the caller's request record keeps its original
        // Platform.
        request = request with { Platform = platformResult.Value! };
        var requestError = ActivationRequestError(request);
        if (requestError is not null) {
            return new ArcResult<ArcLicensedResponse>(null, requestError);
        }
        // JsonContent.Create uses web defaults, whose camel-case policy only lowercases a leading
        // capital. These snake_case names therefore become the JSON keys exactly as written, and
        // null members are still sent as JSON null.
        var body = new {
            product = request.Product,
            channel = request.Channel,
            code = request.Code,
            email = request.Email,
            platform = request.Platform,
            client_version = request.ClientVersion,
            product_version = request.ProductVersion,
            client = ArcProtocol.ClientInfo("evvovel-arc-csharp", "0.1.0"),
            machine = new {
                fingerprint_sha256 = request.MachineFingerprintSha256,
                install_id_sha256 = request.InstallIdSha256
            }
        };
        // The relative path is resolved against the BaseAddress that the constructor validated or
        // set.
        return await PostForLicensedResponseAsync("api/v1/activate", body, cancellationToken);
    }

    /// <summary>
    /// Shortest overload: it sends no machine binding and no product version, so both appear as
    /// JSON null in the body.
    /// </summary>
    public async Task<ArcResult<ArcLicenseContainer>> RefreshAsync(
        string product,
        string licenseId,
        string activationId,
        string platform,
        string clientVersion,
        CancellationToken cancellationToken = default)
        => await RefreshAsync(product, licenseId, activationId, platform, clientVersion, machineBinding: null, cancellationToken);

    /// <summary>
    /// Adds the machine binding and forwards a null product version.
    /// </summary>
    public async Task<ArcResult<ArcLicenseContainer>> RefreshAsync(
        string product,
        string licenseId,
        string activationId,
        string platform,
        string clientVersion,
        ArcMachineBinding? machineBinding,
        CancellationToken cancellationToken = default)
        => await RefreshAsync(product, licenseId, activationId, platform, clientVersion, machineBinding, productVersion: null, cancellationToken);

    /// <summary>
    /// Keeps only the license from RefreshWithContentAsync and discards the content keys, passing
    /// the error, request id and status through.
    /// </summary>
    public async Task<ArcResult<ArcLicenseContainer>> RefreshAsync(
        string product,
        string licenseId,
        string activationId,
        string platform,
        string clientVersion,
        ArcMachineBinding? machineBinding,
        string? productVersion,
        CancellationToken cancellationToken = default)
    {
        var result = await RefreshWithContentAsync(product, licenseId, activationId, platform, clientVersion, machineBinding, productVersion, cancellationToken);
        return result is { Success: true, Value: not null }
            ? new ArcResult<ArcLicenseContainer>(result.Value.License, null, result.RequestId, result.HttpStatus)
            : new ArcResult<ArcLicenseContainer>(null, result.Error, result.RequestId, result.HttpStatus);
    }

    /// <summary>
    /// Follows the same order as activation: resolve the platform, check the required fields, then
    /// post. The identifiers and client version are sent exactly as given, apart from the platform.
    /// </summary>
    public async Task<ArcResult<ArcLicensedResponse>> RefreshWithContentAsync(
        string product,
        string licenseId,
        string activationId,
        string platform,
        string clientVersion,
        ArcMachineBinding? machineBinding = null,
        string? productVersion = null,
        CancellationToken cancellationToken = default)
    {
        var platformResult = ResolvePlatform(platform);
        if (platformResult.Error is not null) {
            return new ArcResult<ArcLicensedResponse>(null, platformResult.Error);
        }
        platform = platformResult.Value!;
        // Unlike the activation path, the product version is optional here, as the overloads
        // without it pass null, and is not checked for canonical form; a given one only has to be
        // non-blank.
        if (string.IsNullOrWhiteSpace(product) || string.IsNullOrWhiteSpace(licenseId) || string.IsNullOrWhiteSpace(activationId)
            || string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(clientVersion) || (productVersion is not null && string.IsNullOrWhiteSpace(productVersion))) {
            // No request is sent, so the result carries neither a request id nor a status.
            return new ArcResult<ArcLicensedResponse>(null, new ArcError(
                "ARC_ERR_CLIENT_CONFIGURATION_INVALID",
                "Product, license, activation, platform and client version are required, and a given product version must not be blank."));
        }
        // The machine object is always present. Without a binding, both of its members are sent as
        // null.
        var body = new {
            product,
            license_id = licenseId,
            activation_id = activationId,
            platform,
            client_version = clientVersion,
            product_version = productVersion,
            client = ArcProtocol.ClientInfo("evvovel-arc-csharp", "0.1.0"),
            machine = new {
                fingerprint_sha256 = machineBinding?.MachineFingerprintSha256,
                install_id_sha256 = machineBinding?.InstallIdSha256
            }
        };
        return await PostForLicensedResponseAsync("api/v1/license/refresh", body, cancellationToken);
    }

    /// <summary>
    /// No required-field check is made here: context values, clientVersion and productVersion go to
    /// the server as given, and only the platform is resolved first.
    /// </summary>
    public async Task<ArcResult<ArcLicenseStatus>> SilentStatusCheckAsync(
        ArcLicenseContext context,
        string platform,
        string clientVersion,
        ArcMachineBinding? machineBinding = null,
        string? productVersion = null,
        CancellationToken cancellationToken = default)
    {
        if (!context.RevocationCheckEnabled) {
            // Answers locally without any network call. The first flag is false here, whereas
            // PostForStatusAsync sets it to true; active is true; and the third flag, which
            // PostForStatusAsync sets to !active, is false.
            return new ArcResult<ArcLicenseStatus>(new ArcLicenseStatus(false, true, false, "revocation_check_disabled", null, ""));
        }
        var platformResult = ResolvePlatform(platform);
        if (platformResult.Error is not null) {
            return new ArcResult<ArcLicenseStatus>(null, platformResult.Error);
        }
        platform = platformResult.Value!;
        var body = new {
            product = context.Product,
            license_id = context.LicenseId,
            activation_id = context.ActivationId,
            platform,
            client_version = clientVersion,
            product_version = productVersion,
            client = ArcProtocol.ClientInfo("evvovel-arc-csharp", "0.1.0"),
            machine = new {
                fingerprint_sha256 = machineBinding?.MachineFingerprintSha256,
                install_id_sha256 = machineBinding?.InstallIdSha256
            }
        };
        return await PostForStatusAsync("api/v1/license/status", body, cancellationToken);
    }

    /// <summary>
    /// ContentId, PackageId and KeyId are optional and are sent as JSON null when absent. The
    /// message's "technical scope" refers to Channel.
    /// </summary>
    public async Task<ArcResult<ArcManifestContainer>> PublicOnlineContentKeysAsync(
        ArcPublicOnlineContentKeyRequest request,
        CancellationToken cancellationToken = default)
    {
        var platformResult = ResolvePlatform(request.Platform);
        if (platformResult.Error is not null) {
            return new ArcResult<ArcManifestContainer>(null, platformResult.Error);
        }
        request = request with { Platform = platformResult.Value! };
        // Platform is not in this check because ResolvePlatform has already either produced a
        // value or returned an error.
        if (string.IsNullOrWhiteSpace(request.Product) || string.IsNullOrWhiteSpace(request.Channel)
            || string.IsNullOrWhiteSpace(request.ClientVersion)) {
            return new ArcResult<ArcManifestContainer>(null, new ArcError("ARC_ERR_CLIENT_CONFIGURATION_INVALID",
                "Product, technical scope, platform and client version are required."));
        }
        var body = new {
            product = request.Product,
            channel = request.Channel,
            content_id = request.ContentId,
            package_id = request.PackageId,
            key_id = request.KeyId,
            platform = request.Platform,
            client_version = request.ClientVersion,
            client = ArcProtocol.ClientInfo("evvovel-arc-csharp", "0.1.0"),
            machine = new {
                fingerprint_sha256 = request.MachineFingerprintSha256,
                install_id_sha256 = request.InstallIdSha256
            }
        };
        return await PostForPublicContentKeysAsync("api/v1/content/public-online-keys", body, cancellationToken);
    }

    /// <summary>
    /// Runs the steps in a fixed order: transport error, HTTP error body, JSON object parse,
    /// required request id, embedded error object, license, then optional content keys. A transport
    /// error has no request id. A non-2xx reply takes its id from the error body or the
    /// X-Request-ID header.
    /// </summary>
    private async Task<ArcResult<ArcLicensedResponse>> PostForLicensedResponseAsync(
        string url, object body, CancellationToken cancellationToken)
    {
        var response = await SendJsonAsync(url, body, cancellationToken);
        if (response.TransportError is not null) {
            return new ArcResult<ArcLicensedResponse>(null, response.TransportError, "", response.Status);
        }
        if (!response.Success) {
            var httpError = ErrorFromResponse(response);
            return new ArcResult<ArcLicensedResponse>(null, httpError, httpError.RequestId, response.Status);
        }
        var parsed = ParseSuccessfulJson(response);
        if (parsed.Error is not null || parsed.Document is null) {
            // ParseSuccessfulJson sets no request id on its errors, so this result ends up with
            // "".
            return new ArcResult<ArcLicensedResponse>(null, parsed.Error, parsed.Error?.RequestId ?? "", response.Status);
        }
        // Disposing the document returns its pooled buffers. Every value placed in the result is
        // first copied out as a string or deserialized object, so nothing refers to the document
        // after return.
        using var document = parsed.Document;
        var root = document.RootElement;
        // A request_id in the body is preferred over the X-Request-ID header. Any id that is
        // missing or malformed becomes "", and that fails the call below.
        var requestId = RequiredRequestId(root, response.HeaderRequestId);
        if (requestId.Length == 0) {
            var error = ProtocolError("ARC_ERR_RESPONSE_REQUEST_ID_MISSING", "Server response is missing a support reference.", response.Status);
            return new ArcResult<ArcLicensedResponse>(null, error, "", response.Status);
        }
        var protocolError = ArcProtocol.ResponseError(root);
        if (protocolError is not null) {
            // The server's own error is stamped with the normalized request id and this HTTP
            // status, replacing whatever ResponseError put there.
            protocolError = protocolError with { RequestId = requestId, HttpStatus = response.Status };
            return new ArcResult<ArcLicensedResponse>(null, protocolError, requestId, response.Status);
        }
        if (!TryLicenseContainer(root, out var container)) {
            var error = ProtocolError(
                "ARC_ERR_LICENSE_RESPONSE_INVALID",
                "Successful response does not contain a complete license object.",
                response.Status,
                requestId);
            return new ArcResult<ArcLicensedResponse>(null, error, requestId, response.Status);
        }
        var bundles = new List<ArcContentKeyBundle>();
        // A missing content_keys member is allowed and yields an empty list. A member that is
        // present but not an array is rejected.
        if (root.TryGetProperty("content_keys", out var content)) {
            if (content.ValueKind != JsonValueKind.Array) {
                var error = ProtocolError("ARC_ERR_CONTENT_KEYS_RESPONSE_INVALID",
                    "content_keys must be an array.", response.Status, requestId);
                return new ArcResult<ArcLicensedResponse>(null, error, requestId, response.Status);
            }
            // One bad entry fails the whole response, so a partial key list is never returned.
            try {
                foreach (var entry in content.EnumerateArray()) {
                    if (entry.ValueKind != JsonValueKind.Object) {
                        throw new JsonException("Content-key entry is not an object.");
                    }
                    // Property names are matched case-insensitively. NotSupportedException from
                    // the serializer is caught together with JsonException below.
                    var bundle = entry.Deserialize<ArcContentKeyBundle>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (bundle is null) {
                        throw new JsonException("Content-key entry is empty.");
                    }
                    bundles.Add(bundle);
                }
            } catch (Exception exception) when (exception is JsonException or NotSupportedException) {
                var error = ProtocolError("ARC_ERR_CONTENT_KEYS_RESPONSE_INVALID",
                    "content_keys failed schema validation.", response.Status, requestId);
                return new ArcResult<ArcLicensedResponse>(null, error, requestId, response.Status);
            }
        }
        // Success always carries the license container and a list of bundles, which is empty when
        // the server sent no content keys.
        return new ArcResult<ArcLicensedResponse>(new ArcLicensedResponse(container, bundles, requestId), null, requestId, response.Status);
    }

    /// <summary>
    /// Has the same shape as PostForLicensedResponseAsync with one difference: a missing or
    /// malformed request id does not fail this call, and the result then carries an empty request
    /// id.
    /// </summary>
    private async Task<ArcResult<ArcManifestContainer>> PostForPublicContentKeysAsync(
        string url, object body, CancellationToken cancellationToken)
    {
        var response = await SendJsonAsync(url, body, cancellationToken);
        if (response.TransportError is not null) {
            return new ArcResult<ArcManifestContainer>(null, response.TransportError, "", response.Status);
        }
        if (!response.Success) {
            var httpError = ErrorFromResponse(response);
            return new ArcResult<ArcManifestContainer>(null, httpError, httpError.RequestId, response.Status);
        }
        var parsed = ParseSuccessfulJson(response);
        if (parsed.Error is not null || parsed.Document is null) {
            return new ArcResult<ArcManifestContainer>(null, parsed.Error, parsed.Error?.RequestId ?? "", response.Status);
        }
        using var document = parsed.Document;
        var root = document.RootElement;
        var requestId = RequiredRequestId(root, response.HeaderRequestId);
        var protocolError = ArcProtocol.ResponseError(root);
        if (protocolError is not null) {
            protocolError = protocolError with { RequestId = requestId, HttpStatus = response.Status };
            return new ArcResult<ArcManifestContainer>(null, protocolError, requestId, response.Status);
        }
        // The bundle must sit under public_content_keys, with schema, alg, kid, payload and sig
        // all present as non-empty strings.
        if (!root.TryGetProperty("public_content_keys", out var publicKeys)
            || !TryManifestContainer(publicKeys, out var container)) {
            var error = ProtocolError("ARC_ERR_PUBLIC_CONTENT_KEYS_MISSING",
                "Successful response did not include a complete public content-key bundle.", response.Status, requestId);
            return new ArcResult<ArcManifestContainer>(null, error, requestId, response.Status);
        }
        return new ArcResult<ArcManifestContainer>(container, null, requestId, response.Status);
    }

    /// <summary>
    /// A successful status needs active as a JSON boolean, so "true" or 1 is rejected, and reason
    /// as a string, which may be empty. next_check_after is optional, and JSON null counts the same
    /// as absent.
    /// </summary>
    private async Task<ArcResult<ArcLicenseStatus>> PostForStatusAsync(
        string url, object body, CancellationToken cancellationToken)
    {
        var response = await SendJsonAsync(url, body, cancellationToken);
        if (response.TransportError is not null) {
            return new ArcResult<ArcLicenseStatus>(null, response.TransportError, "", response.Status);
        }
        if (!response.Success) {
            var httpError = ErrorFromResponse(response);
            return new ArcResult<ArcLicenseStatus>(null, httpError, httpError.RequestId, response.Status);
        }
        var parsed = ParseSuccessfulJson(response);
        if (parsed.Error is not null || parsed.Document is null) {
            return new ArcResult<ArcLicenseStatus>(null, parsed.Error, parsed.Error?.RequestId ?? "", response.Status);
        }
        using var document = parsed.Document;
        var root = document.RootElement;
        var requestId = RequiredRequestId(root, response.HeaderRequestId);
        if (requestId.Length == 0) {
            var error = ProtocolError("ARC_ERR_RESPONSE_REQUEST_ID_MISSING", "Server response is missing a support reference.", response.Status);
            return new ArcResult<ArcLicenseStatus>(null, error, "", response.Status);
        }
        var protocolError = ArcProtocol.ResponseError(root);
        if (protocolError is not null) {
            protocolError = protocolError with { RequestId = requestId, HttpStatus = response.Status };
            return new ArcResult<ArcLicenseStatus>(null, protocolError, requestId, response.Status);
        }
        if (!root.TryGetProperty("active", out var activeValue) ||
            (activeValue.ValueKind != JsonValueKind.True && activeValue.ValueKind != JsonValueKind.False)) {
            var error = ProtocolError("ARC_ERR_STATUS_RESPONSE_INVALID", "Successful status response must contain a boolean active field.", response.Status, requestId);
            return new ArcResult<ArcLicenseStatus>(null, error, requestId, response.Status);
        }
        if (!root.TryGetProperty("reason", out var reasonValue) || reasonValue.ValueKind != JsonValueKind.String) {
            var error = ProtocolError("ARC_ERR_STATUS_RESPONSE_INVALID", "Successful status response must contain a string reason field.", response.Status, requestId);
            return new ArcResult<ArcLicenseStatus>(null, error, requestId, response.Status);
        }
        DateTimeOffset? nextCheckAfter = null;
        // Any non-null value must be a string that DateTimeOffset can parse. A number or an
        // unparseable string fails the whole response instead of being dropped.
        if (root.TryGetProperty("next_check_after", out var nextCheckValue) && nextCheckValue.ValueKind != JsonValueKind.Null) {
            nextCheckAfter = ParseInstant(nextCheckValue);
            if (!nextCheckAfter.HasValue) {
                var error = ProtocolError("ARC_ERR_STATUS_RESPONSE_INVALID", "next_check_after is not a valid timestamp.", response.Status, requestId);
                return new ArcResult<ArcLicenseStatus>(null, error, requestId, response.Status);
            }
        }

        bool active = activeValue.GetBoolean();
        string reason = reasonValue.GetString() ?? "";
        return new ArcResult<ArcLicenseStatus>(
            new ArcLicenseStatus(true, active, !active, reason, nextCheckAfter, requestId),
            null,
            requestId,
            response.Status);
    }

    /// <summary>
    /// Success mirrors a 2xx status. Status is null when no response arrived. Body is empty
    /// whenever TransportError is set, and callers check TransportError first.
    /// </summary>
    private sealed record ArcHttpPayload(bool Success, int? Status, byte[] Body, string HeaderRequestId, ArcError? TransportError);

    /// <summary>
    /// ResponseHeadersRead returns once the headers arrive, so the body is read only through
    /// ReadLimitedAsync and its limit. The response is disposed on return, after its bytes have
    /// been copied into an array.
    /// </summary>
    private async Task<ArcHttpPayload> SendJsonAsync(string url, object body, CancellationToken cancellationToken)
    {
        try {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            int status = (int)response.StatusCode;
            // Only the first X-Request-ID value is kept. It is normalized later, so a malformed
            // header id ends up as "".
            string headerRequestId = response.Headers.TryGetValues("X-Request-ID", out var values) ? values.FirstOrDefault() ?? "" : "";
            // Rejects from the declared length alone, without reading the body. This error keeps
            // the status, is not retryable and needs no support. A missing Content-Length falls
            // through to the streaming limit.
            if (response.Content.Headers.ContentLength is > MaxResponseBytes) {
                return new ArcHttpPayload(false, status, Array.Empty<byte>(), headerRequestId,
                    new ArcError("ARC_ERR_RESPONSE_TOO_LARGE", "Server response exceeded the configured size limit.", "", false, false, "", status));
            }
            // An oversize body throws ResponseTooLargeException from inside ReadLimitedAsync,
            // which the handler below catches.
            var bytes = await ReadLimitedAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken);
            return new ArcHttpPayload(response.IsSuccessStatusCode, status, bytes, headerRequestId, null);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // Only cancellation of the caller's own token is rethrown, so the caller sees a normal
            // cancelled task.
            throw;
        } catch (ResponseTooLargeException) {
            // This handler must stay ahead of the IOException handler: ResponseTooLargeException
            // derives from IOException and would otherwise be reported as a retryable receive
            // error. Status and request id are lost here.
            return new ArcHttpPayload(false, null, Array.Empty<byte>(), "",
                new ArcError("ARC_ERR_RESPONSE_TOO_LARGE", "Server response exceeded the configured size limit."));
        } catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException) {
            // A cancellation the caller did not ask for is HttpClient.Timeout elapsing: a retryable
            // network error like a failed request.
            return new ArcHttpPayload(false, null, Array.Empty<byte>(), "", new ArcError("ARC_ERR_NETWORK", SafeDiagnostic(exception.Message), "", true));
        } catch (IOException exception) {
            // Failures while reading the body stream are reported as retryable receive errors.
            return new ArcHttpPayload(false, null, Array.Empty<byte>(), "", new ArcError("ARC_ERR_NETWORK_RECEIVE", SafeDiagnostic(exception.Message), "", true));
        } catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException) {
            // Serialization of the request body happens during SendAsync, so JSON and
            // unsupported-type failures surface here and become a non-retryable client protocol
            // error.
            return new ArcHttpPayload(false, null, Array.Empty<byte>(), "", new ArcError("ARC_ERR_CLIENT_PROTOCOL", SafeDiagnostic(exception.Message)));
        }
    }

    /// <summary>
    /// The size check runs before each write, so the limit is exact. After 16 full 16 KiB reads the
    /// buffer holds 262,144 bytes, which passes. A further read of 1 byte makes 262,145, which
    /// throws.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Math.Min here always yields 16 KiB as the starting capacity, and the stream grows as
        // needed up to the limit.
        using var output = new MemoryStream(Math.Min(MaxResponseBytes, 16 * 1024));
        byte[] buffer = new byte[16 * 1024];
        while (true) {
            int read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0) {
                break;
            }
            if (output.Length + read > MaxResponseBytes) {
                throw new ResponseTooLargeException();
            }
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        return output.ToArray();
    }

    /// <summary>
    /// On success the caller owns the returned document and must dispose it. A non-object root is
    /// disposed here before the error is returned. An empty body throws JsonException and is
    /// reported as invalid JSON.
    /// </summary>
    private static (JsonDocument? Document, ArcError? Error) ParseSuccessfulJson(ArcHttpPayload response)
    {
        try {
            var options = new JsonDocumentOptions { MaxDepth = 64 };
            var document = JsonDocument.Parse(response.Body, options);
            if (document.RootElement.ValueKind != JsonValueKind.Object) {
                document.Dispose();
                return (null, ProtocolError("ARC_ERR_RESPONSE_SCHEMA_INVALID", "Server response must be a JSON object.", response.Status));
            }
            return (document, null);
        } catch (JsonException) {
            return (null, ProtocolError("ARC_ERR_RESPONSE_JSON_INVALID", "Server response is not valid JSON.", response.Status));
        }
    }

    /// <summary>
    /// Builds the error for a non-2xx reply. The server's own code, message and flags are used only
    /// when error.code and error.message_user are both non-empty strings; anything less gives the
    /// generic HTTP body error. When the body is not JSON, only the header can supply the request
    /// id.
    /// </summary>
    private static ArcError ErrorFromResponse(ArcHttpPayload response)
    {
        try {
            using var document = JsonDocument.Parse(response.Body, new JsonDocumentOptions { MaxDepth = 64 });
            var root = document.RootElement;
            string requestId = RequiredRequestId(root, response.HeaderRequestId);
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("error", out var error) ||
                error.ValueKind != JsonValueKind.Object) {
                return HttpBodyError(response.Status, requestId);
            }
            string code = OptionalString(error, "code");
            string message = OptionalString(error, "message_user");
            if (code.Length == 0 || message.Length == 0) {
                return HttpBodyError(response.Status, requestId);
            }
            return new ArcError(
                code,
                message,
                OptionalString(error, "reason_code"),
                OptionalBoolean(error, "retryable"),
                OptionalBoolean(error, "support_required"),
                requestId,
                response.Status);
        } catch (JsonException) {
            return HttpBodyError(response.Status, NormalizeRequestId(response.HeaderRequestId));
        }
    }

    /// <summary>
    /// Retryable when there was no status or the status is 500 or above: 503 gives true and 404
    /// gives false. support_required is always true.
    /// </summary>
    private static ArcError HttpBodyError(int? status, string requestId)
        => new("ARC_ERR_HTTP_RESPONSE_INVALID", status is { } value
            ? $"Server returned HTTP {value} without a valid error contract."
            : "Server returned an invalid HTTP error response.",
            "http_error_body_invalid", status is null or >= 500, true, requestId, status);

    /// <summary>
    /// Protocol errors are never retryable and always ask for support. The request id defaults to
    /// "" for failures that occur before an id is known.
    /// </summary>
    private static ArcError ProtocolError(string code, string message, int? status, string requestId = "")
        => new(code, message, "protocol_response_invalid", false, true, requestId, status);

    /// <summary>
    /// Maps the two exceptions ArcPlatform.Resolve can raise into errors, with Value set to "". Any
    /// other exception propagates to the caller.
    /// </summary>
    private static (string? Value, ArcError? Error) ResolvePlatform(string? platform)
    {
        try { return (ArcPlatform.Resolve(platform), null); } catch (PlatformNotSupportedException) {
            return ("", new ArcError("ARC_ERR_PLATFORM_UNSUPPORTED", "This operating-system and processor combination is not supported by this ARC SDK."));
        } catch (ArgumentException) {
            return ("", new ArcError("ARC_ERR_PLATFORM_INVALID", "ARC platform identifiers must be canonical lower-case tokens."));
        }
    }

    /// <summary>
    /// Every activation field is required, and unlike refresh this includes the product version.
    /// ArcVersionRange.Compare is called with the version against itself, the result is ignored,
    /// and only a FormatException counts as a non-canonical version.
    /// </summary>
    private static ArcError? ActivationRequestError(ArcActivationRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Product) || string.IsNullOrWhiteSpace(request.Channel) || string.IsNullOrWhiteSpace(request.Code)
            || string.IsNullOrWhiteSpace(request.Platform) || string.IsNullOrWhiteSpace(request.ClientVersion)
            || string.IsNullOrWhiteSpace(request.ProductVersion)) {
            return new ArcError("ARC_ERR_CLIENT_CONFIGURATION_INVALID", "Product, technical scope, key, platform, client version and product version are required.");
        }
        try { ArcVersionRange.Compare(request.ProductVersion, request.ProductVersion); }
        catch (FormatException) { return new ArcError("ARC_ERR_PRODUCT_VERSION_INVALID", "Product version is not canonical."); }
        return null;
    }

    /// <summary>
    /// Accepts only when license is an object whose five members are all non-empty strings. Extra
    /// members are ignored, and container stays null when false is returned.
    /// </summary>
    private static bool TryLicenseContainer(JsonElement root, out ArcLicenseContainer container)
    {
        container = null!;
        if (!root.TryGetProperty("license", out var source) || source.ValueKind != JsonValueKind.Object) {
            return false;
        }
        string? schema = RequiredString(source, "schema");
        string? alg = RequiredString(source, "alg");
        string? kid = RequiredString(source, "kid");
        string? payload = RequiredString(source, "payload");
        string? signature = RequiredString(source, "sig");
        if (schema is null || alg is null || kid is null || payload is null || signature is null) {
            return false;
        }
        container = new ArcLicenseContainer(schema, alg, kid, payload, signature);
        return true;
    }

    /// <summary>
    /// Applies the same five-member rule as TryLicenseContainer, but to the element it is given
    /// rather than to a property of the root.
    /// </summary>
    private static bool TryManifestContainer(JsonElement source, out ArcManifestContainer container)
    {
        container = null!;
        if (source.ValueKind != JsonValueKind.Object) {
            return false;
        }
        string? schema = RequiredString(source, "schema");
        string? alg = RequiredString(source, "alg");
        string? kid = RequiredString(source, "kid");
        string? payload = RequiredString(source, "payload");
        string? signature = RequiredString(source, "sig");
        if (schema is null || alg is null || kid is null || payload is null || signature is null) {
            return false;
        }
        container = new ArcManifestContainer(schema, alg, kid, payload, signature);
        return true;
    }

    /// <summary>
    /// An empty string counts as missing and returns null, just like an absent or non-string
    /// member.
    /// </summary>
    private static string? RequiredString(JsonElement source, string name)
        => source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(value.GetString())
            ? value.GetString()
            : null;

    /// <summary>
    /// A number, boolean or JSON null gives "" rather than an error.
    /// </summary>
    private static string OptionalString(JsonElement source, string name)
        => source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    /// <summary>
    /// Only a literal JSON true counts. The string "true", the number 1 and an absent member all
    /// give false.
    /// </summary>
    private static bool OptionalBoolean(JsonElement source, string name)
        => source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Candidates are tried in order: top-level request_id, then error.request_id, then the header.
    /// Only the first non-empty one is normalized, so a malformed body id gives "" even when the
    /// header holds a valid id.
    /// </summary>
    private static string RequiredRequestId(JsonElement root, string headerRequestId)
    {
        string requestId = root.ValueKind == JsonValueKind.Object ? OptionalString(root, "request_id") : "";
        if (requestId.Length == 0 && root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object) {
            requestId = OptionalString(error, "request_id");
        }
        return NormalizeRequestId(requestId.Length > 0 ? requestId : headerRequestId);
    }

    /// <summary>
    /// Trims and uppercases, then requires "ARQ-" followed by 20 to 40 letters or digits. "
    /// arq-0123456789abcdefghij " becomes "ARQ-0123456789ABCDEFGHIJ". A value with 19 characters
    /// after the prefix, or one containing a hyphen there, becomes "".
    /// </summary>
    private static string NormalizeRequestId(string value)
    {
        value = value.Trim().ToUpperInvariant();
        return Regex.IsMatch(value, "^ARQ-[A-Z0-9]{20,40}$", RegexOptions.CultureInvariant) ? value : "";
    }

    /// <summary>
    /// Line breaks become spaces so the diagnostic stays on one line, and the text is cut to 240
    /// characters: a 300-character message keeps its first 240.
    /// </summary>
    private static string SafeDiagnostic(string value)
    {
        value = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return value.Length <= 240 ? value : value[..240];
    }

    /// <summary>
    /// Non-string values give null. A string without an offset is taken as UTC, and any offset is
    /// converted so the result has offset zero.
    /// </summary>
    private static DateTimeOffset? ParseInstant(JsonElement value)
        => value.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(value.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var instant)
                ? instant
                : null;

    /// <summary>
    /// A lenient reader: absent members become "". GetString still throws InvalidOperationException
    /// when a present member is neither a string nor null.
    /// </summary>
    private static ArcManifestContainer ManifestContainerFromJson(JsonElement source)
    {
        return new ArcManifestContainer(
            source.TryGetProperty("schema", out var schema) ? schema.GetString() ?? "" : "",
            source.TryGetProperty("alg", out var alg) ? alg.GetString() ?? "" : "",
            source.TryGetProperty("kid", out var kid) ? kid.GetString() ?? "" : "",
            source.TryGetProperty("payload", out var payload) ? payload.GetString() ?? "" : "",
            source.TryGetProperty("sig", out var signature) ? signature.GetString() ?? "" : "");
    }

    /// <summary>
    /// Derives from IOException so that a stream-level overrun unwinds like a read failure, which
    /// is why SendJsonAsync catches it ahead of its IOException handler.
    /// </summary>
    private sealed class ResponseTooLargeException : IOException;
}
