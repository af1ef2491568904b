/*
 * Collects public content keys, identified by product, channel, package, content and key ID, for
 * ArcContentPack.OpenPublicAsync to decrypt packages. Keys come either from .arcpublickeys bundle
 * files in a directory (offline) or from a container fetched through ArcClient (online). Both
 * sources go through the same compatibility check and payload parser; they differ in the required
 * access_mode, and online bundles also get a machine-binding check. Parsed keys enter the store
 * through Add, which enforces a 32-byte length and replaces any key with the same identity.
 */
using System.Text.Json;

namespace Evvovel.Arc;

public sealed class ArcPublicContentKeyStore
{
    /// <summary>
    /// Holds at most one key per identity, because Add removes matches before appending.
    /// </summary>
    private readonly List<ArcPublicContentKey> keys = new();

    public IReadOnlyList<ArcPublicContentKey> Keys => keys;

    public void Add(ArcPublicContentKey key)
    {
        // Length is checked here rather than during parsing, so a bundle with one short key throws
        // partway through loading; keys added from it before that point stay in the store.
        if (key.Key.Length != 32)
        {
            throw new InvalidOperationException("ARC public content keys must be 32 bytes.");
        }

        // Later additions win: a key with the same five identifiers, compared ordinally, replaces
        // the earlier one.
        keys.RemoveAll(existing =>
            string.Equals(existing.Product, key.Product, StringComparison.Ordinal) &&
            string.Equals(existing.Channel, key.Channel, StringComparison.Ordinal) &&
            string.Equals(existing.PackageId, key.PackageId, StringComparison.Ordinal) &&
            string.Equals(existing.ContentId, key.ContentId, StringComparison.Ordinal) &&
            string.Equals(existing.KeyId, key.KeyId, StringComparison.Ordinal));
        keys.Add(key);
    }

    /// <summary>
    /// All five fields must match exactly and case-sensitively; because of Add there is at most one
    /// match.
    /// </summary>
    public ArcPublicContentKey? Find(string product, string channel, string packageId, string contentId, string keyId) =>
        keys.FirstOrDefault(key =>
            string.Equals(key.Product, product, StringComparison.Ordinal) &&
            string.Equals(key.Channel, channel, StringComparison.Ordinal) &&
            string.Equals(key.PackageId, packageId, StringComparison.Ordinal) &&
            string.Equals(key.ContentId, contentId, StringComparison.Ordinal) &&
            string.Equals(key.KeyId, keyId, StringComparison.Ordinal));

    public static async Task<ArcPublicContentKeyStore> LoadDirectoryAsync(
        string directory,
        string? expectedProduct = null,
        string? expectedChannel = null,
        CancellationToken cancellationToken = default)
    {
        var store = new ArcPublicContentKeyStore();
        // A missing directory yields an empty store rather than an error.
        if (!Directory.Exists(directory))
        {
            return store;
        }

        // Only files directly in the directory whose extension is .arcpublickeys, in any case, are
        // read; enumeration order is not fixed, so it decides which of two duplicate keys
        // survives.
        foreach (var path in Directory.EnumerateFiles(directory))
        {
            if (!string.Equals(Path.GetExtension(path), ".arcpublickeys", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A bundle that fails with one of the listed exception types is skipped silently;
            // other exceptions, including cancellation, propagate.
            try
            {
                foreach (var key in await LoadBundleAsync(path, expectedProduct, expectedChannel, cancellationToken))
                {
                    store.Add(key);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
            {
            }
        }

        return store;
    }

    public static async Task<IReadOnlyList<ArcPublicContentKey>> LoadBundleAsync(
        string path,
        string? expectedProduct = null,
        string? expectedChannel = null,
        CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        var container = await JsonSerializer.DeserializeAsync<ArcManifestContainer>(stream, ArcJson.Options, cancellationToken)
            ?? throw new InvalidOperationException("Invalid ARC public content key bundle.");
        if (ArcManifestVerifier.PublicContentKeysCompatibilityError(container) is { } bundleCompatibility)
        {
            throw new InvalidOperationException($"{bundleCompatibility.Code}: {bundleCompatibility.Message}");
        }

        // Bundles loaded from files must be marked public_offline, and no machine binding is
        // checked for them.
        return LoadBundleFromContainer(container, expectedProduct, expectedChannel, requiredAccessMode: "public_offline");
    }

    public static async Task<ArcResult<ArcPublicContentKeyStore>> FetchOnlineAsync(
        ArcClient client,
        ArcPublicOnlineContentKeyRequest request,
        CancellationToken cancellationToken = default)
    {
        // Failures from the client come back as an error result and are passed through unchanged.
        var container = await client.PublicOnlineContentKeysAsync(request, cancellationToken);
        if (!container.Success || container.Value is null)
        {
            return new ArcResult<ArcPublicContentKeyStore>(null, container.Error);
        }

        // Parse and validation errors, including a key that Add rejects for its length, become an
        // ARC_ERR_PUBLIC_CONTENT_KEYS_INVALID result instead of an exception.
        try
        {
            // Null hashes from the request become empty strings; VerifyPublicOnlineMachineBinding
            // compares only the non-blank ones.
            var machineBinding = new ArcMachineBinding(request.MachineFingerprintSha256 ?? "", request.InstallIdSha256 ?? "");
            var store = new ArcPublicContentKeyStore();
            foreach (var key in LoadBundleFromContainer(container.Value, request.Product, request.Channel, expectedMachineBinding: machineBinding, requiredAccessMode: "public_online"))
            {
                store.Add(key);
            }

            return new ArcResult<ArcPublicContentKeyStore>(store);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return new ArcResult<ArcPublicContentKeyStore>(
                null,
                new ArcError("ARC_ERR_PUBLIC_CONTENT_KEYS_INVALID", ex.Message));
        }
    }

    private static IReadOnlyList<ArcPublicContentKey> LoadBundleFromContainer(
        ArcManifestContainer container,
        string? expectedProduct,
        string? expectedChannel,
        ArcMachineBinding? expectedMachineBinding = null,
        string requiredAccessMode = "public_offline")
    {
        if (ArcManifestVerifier.PublicContentKeysCompatibilityError(container) is { } bundleCompatibility)
        {
            throw new InvalidOperationException($"{bundleCompatibility.Code}: {bundleCompatibility.Message}");
        }

        // GetString on the fields below throws InvalidOperationException when a field holds a
        // non-string value; callers turn that into a skipped bundle or an error result.
        using var doc = JsonDocument.Parse(ArcManifestVerifier.PayloadJson(container));
        var root = doc.RootElement;
        var product = root.TryGetProperty("product", out var productElement) ? productElement.GetString() ?? "" : "";
        var channel = root.TryGetProperty("channel", out var channelElement) ? channelElement.GetString() ?? "" : "";
        // Product and channel are required in the payload; the expected values are checked only
        // when the caller passes non-blank ones.
        if (string.IsNullOrWhiteSpace(product) || string.IsNullOrWhiteSpace(channel))
        {
            throw new InvalidOperationException("ARC public content key bundle is missing product or channel.");
        }

        if (!string.IsNullOrWhiteSpace(expectedProduct) && !string.Equals(product, expectedProduct, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("ARC public content key bundle product does not match this project.");
        }

        if (!string.IsNullOrWhiteSpace(expectedChannel) && !string.Equals(channel, expectedChannel, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("ARC public content key bundle channel does not match this project.");
        }

        // A missing access_mode reads as empty and so never equals the required mode.
        var bundleAccessMode = root.TryGetProperty("access_mode", out var bundleAccessModeElement)
            ? bundleAccessModeElement.GetString() ?? ""
            : "";
        if (!string.Equals(bundleAccessMode, requiredAccessMode, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"ARC public content key bundle is not marked as {requiredAccessMode}.");
        }

        // The machine check runs only for online bundles, and only when the caller supplies a
        // binding that is not IsEmpty.
        if (string.Equals(bundleAccessMode, "public_online", StringComparison.Ordinal) &&
            expectedMachineBinding is not null &&
            !expectedMachineBinding.IsEmpty)
        {
            VerifyPublicOnlineMachineBinding(root, expectedMachineBinding);
        }

        var result = new List<ArcPublicContentKey>();
        // A payload without a keys array is valid and produces no keys.
        if (!root.TryGetProperty("keys", out var keysElement) || keysElement.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var item in keysElement.EnumerateArray())
        {
            // Missing identifiers are kept as empty strings and alg defaults to aes-256-gcm; none
            // of these values makes an item be rejected here.
            var packageId = item.TryGetProperty("package_id", out var packageElement) ? packageElement.GetString() ?? "" : "";
            var contentId = item.TryGetProperty("content_id", out var contentElement) ? contentElement.GetString() ?? "" : "";
            var keyId = item.TryGetProperty("key_id", out var keyElement) ? keyElement.GetString() ?? "" : "";
            var alg = item.TryGetProperty("alg", out var algElement) ? algElement.GetString() ?? "aes-256-gcm" : "aes-256-gcm";
            var itemAccessMode = item.TryGetProperty("access_mode", out var itemAccessModeElement)
                ? itemAccessModeElement.GetString() ?? bundleAccessMode
                : bundleAccessMode;
            // Items whose own access_mode differs from the bundle's are skipped, not rejected; an
            // item without one inherits the bundle's mode.
            if (!string.Equals(itemAccessMode, bundleAccessMode, StringComparison.Ordinal))
            {
                continue;
            }

            // The wrapped_key mode must suit the bundle: public_online_plain for online bundles
            // and public_plain for offline ones. Items with any other mode, or without a string
            // key_b64, are dropped silently.
            var expectedMode = string.Equals(bundleAccessMode, "public_online", StringComparison.Ordinal)
                ? "public_online_plain"
                : "public_plain";
            if (item.TryGetProperty("wrapped_key", out var wrapped) &&
                wrapped.ValueKind == JsonValueKind.Object &&
                wrapped.TryGetProperty("mode", out var modeElement) &&
                string.Equals(modeElement.GetString(), expectedMode, StringComparison.Ordinal) &&
                wrapped.TryGetProperty("key_b64", out var keyB64Element) &&
                keyB64Element.ValueKind == JsonValueKind.String)
            {
                // The key bytes are decoded here, but their length is checked only later, by Add.
                result.Add(new ArcPublicContentKey(
                    product,
                    channel,
                    packageId,
                    contentId,
                    keyId,
                    alg,
                    ArcBase64.Decode(keyB64Element.GetString() ?? ""),
                    bundleAccessMode));
            }
        }

        return result;
    }

    private static void VerifyPublicOnlineMachineBinding(
        JsonElement payload,
        ArcMachineBinding expectedMachineBinding)
    {
        // An online bundle checked against a binding must carry a machine_binding object.
        if (!payload.TryGetProperty("machine_binding", out var binding) ||
            binding.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("ARC public_online content key bundle is missing machine binding.");
        }

        var fingerprintHash = binding.TryGetProperty("fingerprint_hash", out var fingerprintElement)
            ? fingerprintElement.GetString() ?? ""
            : "";
        var installIdHash = binding.TryGetProperty("install_id_hash", out var installElement)
            ? installElement.GetString() ?? ""
            : "";

        // Each hash is compared, ignoring case, only if the expected one is non-blank; an absent
        // payload field reads as empty and so fails against a non-blank expected hash.
        if (!string.IsNullOrWhiteSpace(expectedMachineBinding.MachineFingerprintSha256) &&
            !string.Equals(fingerprintHash, expectedMachineBinding.MachineFingerprintSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("ARC public_online content key bundle machine fingerprint does not match.");
        }

        if (!string.IsNullOrWhiteSpace(expectedMachineBinding.InstallIdSha256) &&
            !string.Equals(installIdHash, expectedMachineBinding.InstallIdSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("ARC public_online content key bundle install ID does not match.");
        }
    }
}
