using System.Text;
using System.Text.Json;
using Evvovel.Arc;
using Evvovel.Arc.Updater;
using NSec.Cryptography;
using Base64Url = System.Buffers.Text.Base64Url;

namespace Security.Tests.Arc;

/// <summary>
/// The pinned keys are all-zero, so nothing signed verifies here; these tests hold the refusals.
/// </summary>
public sealed class ArcVerifierTests
{
    /// <summary>
    /// The same payload bytes go into every container, so only the schema, the kid or the signature
    /// can cause a refusal.
    /// </summary>
    private static readonly byte[] Payload = Encoding.UTF8.GetBytes("""{"v":1,"product":"demo","channel":"stable"}""");

    /// <summary>A real Ed25519 signature from a key the SDK does not pin.</summary>
    private static string ForeignSignature()
    {
        // A fresh key on each call gives a well-formed Ed25519 signature that no pinned key can
        // check.
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        return Base64Url.EncodeToString(SignatureAlgorithm.Ed25519.Sign(key, Payload));
    }

    /// <summary>
    /// Nine cases: each container kind crossed with each change, the code being the suffix after
    /// the kind's prefix.
    /// </summary>
    public static TheoryData<string, string, string> Refusals()
    {
        var data = new TheoryData<string, string, string>();
        foreach (var kind in new[] { "license", "manifest", "keys" })
        foreach (var (change, code) in new[] { ("schema", "SCHEMA_UNSUPPORTED"), ("kid", "KEY_UNTRUSTED"), ("foreign", "SIGNATURE_INVALID") })
            data.Add(kind, change, code);
        return data;
    }

    [Theory]
    [MemberData(nameof(Refusals))]
    public void PinnedVerifiersRefuse(string kind, string change, string code)
    {
        // otherKid is the kid pinned for the other role, so the kid case swaps roles rather than
        // inventing a name.
        var (schema, kid, prefix, otherKid) = kind switch
        {
            "license" => ("evvovel.arc.license/1", "arc-lic-2026-01", "ARC_ERR_LICENSE_", "arc-update-2026-01"),
            "manifest" => ("evvovel.arc.manifest/1", "arc-update-2026-01", "ARC_ERR_MANIFEST_", "arc-lic-2026-01"),
            _ => ("evvovel.arc.public-content-keys/1", "arc-update-2026-01", "ARC_ERR_PUBLIC_CONTENT_KEYS_", "arc-lic-2026-01"),
        };
        var (alg, signature) = ("Ed25519", ForeignSignature());
        // A manifest is offered the content-keys schema, so one signed kind is never read as
        // another; the rest move from /1 to /2.
        if (change == "schema") schema = kind == "manifest" ? "evvovel.arc.public-content-keys/1" : schema.Replace("/1", "/2");
        // A licence key never vouches for a manifest, nor a manifest key for a licence.
        if (change == "kid") kid = otherKid;

        // The schema and kid cases also carry the foreign signature yet expect their own codes, so
        // schema is checked before kid and kid before the signature.
        var (error, verified) = kind switch
        {
            "license" => (ArcLicenseVerifier.CompatibilityError(new(schema, alg, kid, Base64Url.EncodeToString(Payload), signature)),
                ArcLicenseVerifier.Verify(new(schema, alg, kid, Base64Url.EncodeToString(Payload), signature))),
            "manifest" => (ArcManifestVerifier.CompatibilityError(new(schema, alg, kid, Base64Url.EncodeToString(Payload), signature)),
                ArcManifestVerifier.Verify(new(schema, alg, kid, Base64Url.EncodeToString(Payload), signature))),
            _ => (ArcManifestVerifier.PublicContentKeysCompatibilityError(new(schema, alg, kid, Base64Url.EncodeToString(Payload), signature)),
                ArcManifestVerifier.VerifyPublicContentKeys(new(schema, alg, kid, Base64Url.EncodeToString(Payload), signature))),
        };

        // A null error fails here on a null code instead of throwing.
        Assert.Equal(prefix + code, error?.Code);
        Assert.False(verified);
    }

    [Fact]
    public async Task JobsThatNeedASignatureStopAtTheRefusal()
    {
        // The folder is removed in finally, so a failed assertion leaves nothing behind.
        var directory = Directory.CreateTempSubdirectory("arc-signed-").FullName;
        try
        {
            var signature = ForeignSignature();
            var manifestPath = Path.Combine(directory, "manifest.json");
            await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(new ArcManifestContainer("evvovel.arc.manifest/1", "Ed25519", "arc-update-2026-01", Base64Url.EncodeToString(Payload), signature)));
            var keysPath = Path.Combine(directory, "public.arcpublickeys");
            await File.WriteAllTextAsync(keysPath, JsonSerializer.Serialize(new ArcManifestContainer("evvovel.arc.public-content-keys/1", "Ed25519", "arc-update-2026-01", Base64Url.EncodeToString(Payload), signature)));
            var licence = new ArcLicenseContainer("evvovel.arc.license/1", "Ed25519", "arc-lic-2026-01", Base64Url.EncodeToString(Payload), signature);
            await ArcLicenseStore.SaveToDirectoryAsync(Path.Combine(directory, "licenses"), licence);

            var manifest = await Assert.ThrowsAsync<ArcUpdateException>(() => ArcSignedUpdateManifest.LoadAsync(manifestPath));
            Assert.Equal("ARC_ERR_MANIFEST_SIGNATURE_INVALID", manifest.Code);
            // Loading the whole folder drops a bundle that fails to verify and returns no keys,
            // while loading that one bundle throws.
            Assert.Empty((await ArcPublicContentKeyStore.LoadDirectoryAsync(directory)).Keys);
            Assert.StartsWith("ARC_ERR_PUBLIC_CONTENT_KEYS_SIGNATURE_INVALID", (await Assert.ThrowsAsync<InvalidOperationException>(() => ArcPublicContentKeyStore.LoadBundleAsync(keysPath))).Message);
            Assert.Equal("ARC_ERR_LICENSE_SIGNATURE_INVALID", ArcLicenseContext.FromLicense(licence).Error?.Code);
            // Loading the set does not throw for a licence that fails; it just holds none.
            using var set = await ArcLicenseSet.LoadDirectoryAsync(Path.Combine(directory, "licenses"), "demo", "stable", null, false, "1.0");
            Assert.False(set.HasAnyLicense);
        }
        finally { Directory.Delete(directory, true); }
    }
}
