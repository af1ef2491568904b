/*
 * Reads the signed payload of an ARC license as JSON and answers policy questions about it:
 * product and channel, runtime mode and expiry, version range, identifiers, revocation schedule
 * and machine binding. FromLicense is the only way to build a context. It checks compatibility,
 * parses the payload and runs each gate in turn, returning either a ready context or the first
 * error. Properties re-read the shared JsonDocument on every access, so the context must stay
 * undisposed while it is in use. It also derives per-license keys and seeds with HMAC-SHA512.
 */
namespace Evvovel.Arc;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

/// <summary>
/// Owns a parsed JsonDocument, so callers must dispose it; payload is that document's root element
/// and is invalid after Dispose.
/// </summary>
public sealed class ArcLicenseContext : IDisposable
{
	private readonly JsonDocument document;
	private readonly JsonElement payload;

	private ArcLicenseContext(ArcLicenseContainer license, JsonDocument document)
	{
		License = license;
		this.document = document;
		this.payload = document.RootElement;
	}

	/// <summary>
	/// Absent or non-matching payload fields read as "", 0, null or an empty list rather than
	/// throwing, which keeps every check below total over partial payloads.
	/// </summary>
	public ArcLicenseContainer License { get; }
	public string Product => this.GetString("product");
	public string Channel => this.GetString("channel");
	public string Phase => this.GetString("phase");
	public string LicenseId => this.GetString("license_id");
	public string ActivationId => this.GetString("activation_id");
	public string Watermark => this.GetString("watermark");
	public int LicenseEpoch => this.GetInt("license_epoch");
	public IReadOnlyList<string> Features => this.GetStringArray("features");
	public IReadOnlyList<string> ContentRights => this.GetStringArray("content_rights");
	public IReadOnlyList<string> Identifiers => this.GetStringArray("identifiers");
	/// <summary>
	/// A payload without runtime_policy, or without its mode, is treated as online_once_permanent.
	/// </summary>
	public string RuntimeMode => this.GetRuntimeString("mode", "online_once_permanent");
	/// <summary>
	/// Falls back to the lease expiry when no explicit refresh time is set, so a lease with only
	/// lease_expires_at still triggers NeedsRefresh at that instant.
	/// </summary>
	public DateTimeOffset? RefreshAfterAt => this.GetRuntimeInstant("refresh_after_at") ?? this.LeaseExpiresAt;
	public DateTimeOffset? LeaseExpiresAt => this.GetRuntimeInstant("lease_expires_at");
	public DateTimeOffset? NotAfter => this.GetInstant("not_after");
	public string ProductVersion => this.GetString("product_version");
	public string VersionMin => this.GetVersionRangeString("min");
	public string VersionMax => this.GetVersionRangeString("max");
	public bool RevocationCheckEnabled => this.GetRevocationBool("enabled");
	/// <summary>
	/// Defaults to 24 hours when the setting is absent or not a 32-bit integer.
	/// </summary>
	public int RevocationCheckIntervalHours => this.GetRevocationInt("interval_hours", 24);
	public DateTimeOffset? NextRevocationCheckAfter => this.GetRevocationInstant("next_check_after");
	/// <summary>
	/// True when either hash is present; MatchesMachine then decides which of the two is actually
	/// compared.
	/// </summary>
	public bool HasMachineBinding => !string.IsNullOrWhiteSpace(this.BoundMachineFingerprintSha256) || !string.IsNullOrWhiteSpace(this.BoundInstallIdSha256);
	public string BoundMachineFingerprintSha256 => this.GetMachineBindingString("fingerprint_hash");
	public string BoundInstallIdSha256 => this.GetMachineBindingString("install_id_hash");

	/// <summary>
	/// Null or blank expectations skip their check, and a null machineBinding skips the binding
	/// gate entirely, even when requireMachineBinding is true. Gates run in a fixed order:
	/// compatibility, product, channel, binding, version, identifiers. The first failure is the one
	/// reported.
	/// </summary>
	public static ArcResult<ArcLicenseContext> FromLicense(
		ArcLicenseContainer license,
		string? expectedProduct = null,
		string? expectedChannel = null,
		ArcMachineBinding? machineBinding = null,
		bool requireMachineBinding = false,
		string? expectedProductVersion = null,
		IEnumerable<string>? requiredAnyIdentifiers = null)
	{
		// Compatibility is checked before parsing, so an incompatible container never reaches
		// JsonDocument.Parse.
		ArcError? err = ArcLicenseVerifier.CompatibilityError(license);
		if (err is not null)
		{
			return new ArcResult<ArcLicenseContext>(null, err);
		}

		try
		{
			JsonDocument document = JsonDocument.Parse(ArcLicenseVerifier.PayloadJson(license));
			ArcLicenseContext context = new ArcLicenseContext(license, document);
			if (!string.IsNullOrWhiteSpace(expectedProduct) && !string.Equals(context.Product, expectedProduct, StringComparison.Ordinal))
			{
				// Every rejection disposes the context before returning, because the caller never
				// receives it and would otherwise leave the parsed document undisposed.
				context.Dispose();
				return new ArcResult<ArcLicenseContext>(null, new ArcError("ARC_ERR_LICENSE_PRODUCT_MISMATCH", "ARC license product does not match."));
			}
			if (!string.IsNullOrWhiteSpace(expectedChannel) && !string.Equals(context.Channel, expectedChannel, StringComparison.Ordinal))
			{
				context.Dispose();
				return new ArcResult<ArcLicenseContext>(null, new ArcError("ARC_ERR_LICENSE_CHANNEL_MISMATCH", "ARC license channel does not match."));
			}
			if (machineBinding is not null)
			{
				ArcError? bindingError = context.MachineBindingError(machineBinding, requireMachineBinding);
				if (bindingError is not null)
				{
					context.Dispose();
					return new ArcResult<ArcLicenseContext>(null, bindingError);
				}
			}
			ArcError? versionError = context.VersionError(expectedProductVersion);
			if (versionError is not null)
			{
				context.Dispose();
				return new ArcResult<ArcLicenseContext>(null, versionError);
			}
			ArcError? identifierError = context.IdentifierRequirementError(requiredAnyIdentifiers);
			if (identifierError is not null)
			{
				context.Dispose();
				return new ArcResult<ArcLicenseContext>(null, identifierError);
			}
			// Only on this path does ownership of the context, and its document, pass to the
			// caller.
			return new ArcResult<ArcLicenseContext>(context);
		}
		catch (JsonException error)
		{
			// Only JSON syntax errors are mapped here; any other exception from the checks
			// propagates to the caller.
			return new ArcResult<ArcLicenseContext>(null, new ArcError("ARC_ERR_LICENSE_PAYLOAD_INVALID", error.Message));
		}
	}

	public bool HasFeature(string feature) => this.Features.Contains(feature, StringComparer.Ordinal);

	public bool RequireContentRight(string right) => this.ContentRights.Contains(right, StringComparer.Ordinal);

	/// <summary>
	/// The argument is trimmed and upper-cased, but stored identifiers are compared exactly as they
	/// appear in the payload. Only entries already written in trimmed upper case can match; for
	/// example, " abc" matches a stored "ABC" but never a stored "abc".
	/// </summary>
	public bool HasIdentifier(string identifier)
	{
		string normalizedIdentifier = (identifier ?? "").Trim().ToUpperInvariant();
		return this.Identifiers.Contains(normalizedIdentifier, StringComparer.Ordinal);
	}

	public bool SatisfiesAnyIdentifier(IEnumerable<string>? requiredAnyIdentifiers)
	{
		// Normalises and de-duplicates the requirements. For example, [" x ", "X", "", null]
		// becomes ["X"]. HasIdentifier then normalises each entry again, which changes nothing.
		string[] requirements = (requiredAnyIdentifiers ?? Array.Empty<string>())
			.Select(value => (value ?? "").Trim().ToUpperInvariant())
			.Where(value => value.Length > 0)
			.Distinct(StringComparer.Ordinal)
			.ToArray();
		// An empty or all-blank requirement list places no restriction and is satisfied.
		return requirements.Length == 0 || requirements.Any(this.HasIdentifier);
	}

	public ArcError? IdentifierRequirementError(IEnumerable<string>? requiredAnyIdentifiers)
	{
		return this.SatisfiesAnyIdentifier(requiredAnyIdentifiers) ? null : new ArcError("ARC_ERR_LICENSE_IDENTIFIER_NOT_ALLOWED", "ARC license does not contain any identifier accepted by this build.");
	}

	public bool NeedsRefresh(DateTimeOffset? now = null)
	{
		// Only lease and always-online modes ever need a refresh. The check is inclusive, so at
		// exactly the refresh instant it already returns true.
		return this.RuntimeMode is "online_lease" or "online_always"
			&& this.RefreshAfterAt is DateTimeOffset refreshAfter
			&& (now ?? DateTimeOffset.UtcNow) >= refreshAfter;
	}

	public bool IsRuntimeAllowed(DateTimeOffset? now = null)
	{
		return this.RuntimeError(now) is null;
	}

	public ArcError? RuntimeError(DateTimeOffset? now = null)
	{
		// Any mode outside these four, including a misspelt one, is rejected before expiry is
		// considered.
		if (this.RuntimeMode is not ("online_once_permanent" or "online_lease" or "offline_signed_permanent" or "online_always"))
		{
			return new ArcError("ARC_ERR_LICENSE_RUNTIME_MODE_UNSUPPORTED", "ARC license runtime mode is not supported.");
		}
		// Expiry is inclusive: a license with not_after at 12:00 UTC is expired when now is 12:00
		// exactly. A missing or unparsable not_after means no expiry.
		if (this.NotAfter is DateTimeOffset notAfter && (now ?? DateTimeOffset.UtcNow) >= notAfter)
		{
			return new ArcError("ARC_ERR_LICENSE_EXPIRED", "ARC license has expired and must be refreshed online.");
		}
		return null;
	}

	public ArcError? VersionError(string? productVersion)
	{
		bool hasMin = !string.IsNullOrWhiteSpace(this.VersionMin);
		bool hasMax = !string.IsNullOrWhiteSpace(this.VersionMax);
		// A license with no range accepts any build, even one that supplies no version.
		if (!hasMin && !hasMax)
		{
			return null;
		}
		if (string.IsNullOrWhiteSpace(productVersion))
		{
			return new ArcError("ARC_ERR_VERSION_REQUIRED", "ARC license is restricted to a product version range.");
		}

		try
		{
			// A malformed version string makes ArcVersionRange.Allows throw FormatException, which
			// is reported as ARC_ERR_VERSION_INVALID rather than as a mismatch.
			return ArcVersionRange.Allows(productVersion, this.VersionMin, this.VersionMax)
				? null
				: new ArcError("ARC_ERR_VERSION_NOT_ALLOWED", "ARC license is not valid for this product version.");
		}
		catch (FormatException error)
		{
			return new ArcError("ARC_ERR_VERSION_INVALID", error.Message);
		}
	}

	public bool NeedsSilentRevocationCheck(DateTimeOffset? lastSuccessfulCheckAt = null, DateTimeOffset? now = null)
	{
		if (!this.RevocationCheckEnabled)
		{
			return false;
		}
		DateTimeOffset checkAt = now ?? DateTimeOffset.UtcNow;
		// A server-set next_check_after forces a check once reached, whatever the last successful
		// check time.
		if (this.NextRevocationCheckAfter is DateTimeOffset nextCheckAfter && checkAt >= nextCheckAfter)
		{
			return true;
		}
		// With no record of a successful check, a check is always due.
		if (lastSuccessfulCheckAt is not DateTimeOffset lastCheckedAt)
		{
			return true;
		}
		// The interval is floored at one hour, so 0 or a negative value still waits an hour. For
		// example, with the last check at 10:00 and the default of 24, a check is due from 10:00
		// the next day.
		return checkAt >= lastCheckedAt.AddHours(Math.Max(1, this.RevocationCheckIntervalHours));
	}

	public bool MatchesMachine(string? fingerprintSha256, string? installIdSha256)
	{
		string? boundFingerprint = this.BoundMachineFingerprintSha256;
		string? boundInstallId = this.BoundInstallIdSha256;
		// A license carrying neither hash matches any machine.
		if (string.IsNullOrWhiteSpace(boundFingerprint) && string.IsNullOrWhiteSpace(boundInstallId))
		{
			return true;
		}
		// When a fingerprint is bound it alone decides, and the install-id hash is ignored. Hex
		// comparison ignores case, so upper- and lower-case digests match.
		if (!string.IsNullOrWhiteSpace(boundFingerprint))
		{
			return !string.IsNullOrWhiteSpace(fingerprintSha256) && string.Equals(boundFingerprint, fingerprintSha256, StringComparison.OrdinalIgnoreCase);
		}
		return !string.IsNullOrWhiteSpace(installIdSha256) && string.Equals(boundInstallId, installIdSha256, StringComparison.OrdinalIgnoreCase);
	}

	public ArcError? MachineBindingError(ArcMachineBinding binding, bool requireMachineBinding = false)
	{
		if (!this.HasMachineBinding)
		{
			// Unbound licenses pass unless the caller demands binding.
			return requireMachineBinding
				? new ArcError("ARC_ERR_LICENSE_MACHINE_BINDING_MISSING", "ARC license is not bound to this machine.")
				: null;
		}
		if (!this.MatchesMachine(binding.MachineFingerprintSha256, binding.InstallIdSha256))
		{
			return new ArcError("ARC_ERR_LICENSE_MACHINE_MISMATCH", "ARC license is not valid for this machine.");
		}
		return null;
	}

	public byte[] DeriveSaveKey(string purpose, string salt = "", int bytes = 32)
	{
		return this.DeriveBytes("save", purpose, salt, bytes);
	}

	public ulong DeriveGameplaySeed(string purpose, string salt = "")
	{
		// Takes the first eight derived bytes and reads them in the platform's native byte order.
		byte[] bytes = this.DeriveBytes("gameplay", purpose, salt, sizeof(ulong));
		return BitConverter.ToUInt64(bytes, 0);
	}

	public void Dispose()
	{
		this.document.Dispose();
	}

	private byte[] DeriveBytes(string domain, string purpose, string salt, int bytes)
	{
		// HMAC-SHA512 yields 64 bytes, so requests are clamped to 1..64. For example, 100 returns
		// 64 bytes and 0 returns 1.
		bytes = Math.Clamp(bytes, 1, 64);
		// The key comes from license-specific values, while the info string separates outputs by
		// domain, product, channel, purpose and salt. The same license therefore gives different
		// bytes for "save" and "gameplay", and for each purpose.
		byte[] ikm = Encoding.UTF8.GetBytes($"{this.LicenseId}:{this.ActivationId}:{this.Watermark}");
		byte[] info = Encoding.UTF8.GetBytes($"evvovel.arc.kdf/1:{domain}:{this.Product}:{this.Channel}:{purpose}:{salt}");
		using System.Security.Cryptography.HMACSHA512 hmac = new System.Security.Cryptography.HMACSHA512(ikm);
		return hmac.ComputeHash(info).AsSpan(0, bytes).ToArray();
	}

	private string GetString(string name)
	{
		return this.payload.TryGetProperty(name, out JsonElement value) ? value.GetString() ?? "" : "";
	}

	private int GetInt(string name)
	{
		return this.payload.TryGetProperty(name, out JsonElement value) && value.TryGetInt32(out int result) ? result : 0;
	}

	private string GetRuntimeString(string name, string fallback)
	{
		// A runtime_policy that is missing or not an object yields the fallback, as does a null
		// mode value.
		if (!this.payload.TryGetProperty("runtime_policy", out JsonElement runtimePolicy) || runtimePolicy.ValueKind != JsonValueKind.Object)
		{
			return fallback;
		}
		return runtimePolicy.TryGetProperty(name, out JsonElement value) ? value.GetString() ?? fallback : fallback;
	}

	private DateTimeOffset? GetRuntimeInstant(string name)
	{
		if (!this.payload.TryGetProperty("runtime_policy", out JsonElement runtimePolicy) || runtimePolicy.ValueKind != JsonValueKind.Object)
		{
			return null;
		}
		return runtimePolicy.TryGetProperty(name, out JsonElement value) ? ParseInstant(value) : null;
	}

	private DateTimeOffset? GetInstant(string name)
	{
		return this.payload.TryGetProperty(name, out JsonElement value) ? ParseInstant(value) : null;
	}

	private string GetMachineBindingString(string name)
	{
		if (!this.payload.TryGetProperty("machine_binding", out JsonElement machineBinding) || machineBinding.ValueKind != JsonValueKind.Object)
		{
			return "";
		}
		return machineBinding.TryGetProperty(name, out JsonElement value) ? value.GetString() ?? "" : "";
	}

	private string GetVersionRangeString(string name)
	{
		if (!this.payload.TryGetProperty("version_range", out JsonElement versionRange) || versionRange.ValueKind != JsonValueKind.Object)
		{
			return "";
		}
		return versionRange.TryGetProperty(name, out JsonElement value) ? value.GetString() ?? "" : "";
	}

	private bool GetRevocationBool(string name)
	{
		// Only a JSON literal true enables checking; a string "true", a number or a missing value
		// all count as disabled.
		return this.payload.TryGetProperty("revocation_policy", out JsonElement settings)
			&& settings.ValueKind == JsonValueKind.Object
			&& settings.TryGetProperty(name, out JsonElement value)
			&& value.ValueKind == JsonValueKind.True;
	}

	private int GetRevocationInt(string name, int fallback)
	{
		return this.payload.TryGetProperty("revocation_policy", out JsonElement settings)
			&& settings.ValueKind == JsonValueKind.Object
			&& settings.TryGetProperty(name, out JsonElement value)
			&& value.TryGetInt32(out int result)
				? result
				: fallback;
	}

	private DateTimeOffset? GetRevocationInstant(string name)
	{
		if (!this.payload.TryGetProperty("revocation_policy", out JsonElement settings) || settings.ValueKind != JsonValueKind.Object)
		{
			return null;
		}
		return settings.TryGetProperty(name, out JsonElement value) ? ParseInstant(value) : null;
	}

	private static DateTimeOffset? ParseInstant(JsonElement value)
	{
		// Null or missing values, non-string kinds and unparsable text all yield null, so callers
		// treat them as "not set".
		if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
		{
			return null;
		}
		if (value.ValueKind != JsonValueKind.String)
		{
			return null;
		}
		// Timestamps without an offset are assumed to be UTC, and every result is normalised to
		// UTC.
		return DateTimeOffset.TryParse(
			value.GetString(),
			CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
			out DateTimeOffset result)
			? result
			: null;
	}

	private IReadOnlyList<string> GetStringArray(string name)
	{
		if (!this.payload.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
		{
			return Array.Empty<string>();
		}
		// Null and blank entries are dropped, so the returned list holds only non-empty strings.
		return value.EnumerateArray().Select(item => item.GetString()).Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item!).ToArray();
	}
}
