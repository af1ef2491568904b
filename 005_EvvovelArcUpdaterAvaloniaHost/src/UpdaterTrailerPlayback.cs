/*
 * Packs a trailer request into Base64 of its JSON and unpacks it again. Encode serializes only a
 * request whose IsValid holds, and Decode caps the input size, deserializes, and checks IsValid
 * again, so both directions reject a bad origin, an unknown language, a bad trailer list or an
 * out-of-range index.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Evvovel.Arc.Updater.Playtesting;

namespace Evvovel.Arc.Updater.AvaloniaHost;

public sealed record UpdaterTrailerPlayback {
    public string Origin { get; init; } = "";
    public string Language { get; init; } = "en";
    public IReadOnlyList<PlaytestingLauncherTrailer> Trailers { get; init; } = Array.Empty<PlaytestingLauncherTrailer>();
    public int Index { get; init; }

    /// <summary>
    /// Excluded from the JSON because it is derived. It requires an origin accepted by
    /// UpdaterTrailerAddress.SafeOrigin, a Language in UpdaterTextCatalog.Languages, one to six
    /// non-null valid trailers, and an Index within the list.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Uri.TryCreate(Origin, UriKind.Absolute, out var origin)
        && UpdaterTrailerAddress.SafeOrigin(origin)
        && UpdaterTextCatalog.Languages.Contains(Language)
        && Trailers is { Count: > 0 and <= 6 }
        && Trailers.All(t => t is not null && t.IsValid)
        && Index >= 0 && Index < Trailers.Count;

    public string Encode() {
        if (!IsValid) {
            throw new ArgumentException("Invalid public trailer request.");
        }
        return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(this));
    }

    public static UpdaterTrailerPlayback Decode(string encoded) {
        // The length check runs before Base64 decoding, so oversized input is rejected before its
        // bytes are decoded.
        if (encoded.Length > 16384) {
            throw new ArgumentException("Invalid trailer request size.");
        }
        var playback = JsonSerializer.Deserialize<UpdaterTrailerPlayback>(Convert.FromBase64String(encoded));
        // JSON null deserializes to null, and this check turns that into the same
        // ArgumentException as any invalid field.
        if (playback?.IsValid != true) {
            throw new ArgumentException("Invalid public trailer request.");
        }
        return playback;
    }
}
