/*
 * Immutable records map snake_case JSON keys onto a package description: a header that nests index
 * metadata, and an index whose file entries each list their chunk entries. They hold no logic of
 * their own.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evvovel.Arc;

/// <summary>
/// Properties bind only through the listed JSON keys, so renaming a C# parameter leaves the JSON
/// format unchanged, while changing a key string breaks matching with existing JSON.
/// </summary>
public sealed record PackageHeader(
    [property: JsonPropertyName("schema")]
    string Schema,
    [property: JsonPropertyName("format_version")]
    int FormatVersion,
    [property: JsonPropertyName("product")]
    string Product,
    [property: JsonPropertyName("channel")]
    string Channel,
    [property: JsonPropertyName("content_id")]
    string ContentId,
    [property: JsonPropertyName("package_id")]
    string PackageId,
    [property: JsonPropertyName("key_id")]
    string KeyId,
    [property: JsonPropertyName("encryption")]
    string Encryption,
    [property: JsonPropertyName("chunk_size")]
    int ChunkSize,
    [property: JsonPropertyName("index")]
    EncryptedIndexInfo Index,
    [property: JsonPropertyName("file_count")]
    int FileCount,
    [property: JsonPropertyName("created_at")]
    string CreatedAt);

/// <summary>
/// Size is an int, so a JSON value above Int32.MaxValue makes deserialization throw.
/// </summary>
public sealed record EncryptedIndexInfo(
    [property: JsonPropertyName("encrypted")]
    bool Encrypted,
    [property: JsonPropertyName("nonce")]
    string Nonce,
    [property: JsonPropertyName("size")]
    int Size,
    [property: JsonPropertyName("sha256_plain")]
    string Sha256Plain);

public sealed record PackageIndex(
    [property: JsonPropertyName("files")]
    List<ArcPakFileEntry> Files);

/// <summary>
/// If the chunks key is absent, deserialization leaves Chunks null rather than an empty list.
/// </summary>
public sealed record ArcPakFileEntry(
    [property: JsonPropertyName("path")]
    string Path,
    [property: JsonPropertyName("path_hash")]
    string PathHash,
    [property: JsonPropertyName("size_plain")]
    long SizePlain,
    [property: JsonPropertyName("sha256_plain")]
    string Sha256Plain,
    [property: JsonPropertyName("right")]
    string Right,
    [property: JsonPropertyName("chunks")]
    List<ArcPakChunkEntry> Chunks);

/// <summary>
/// Offset is a long while Size and PlainSize are int, so offsets can pass 2 GB but one chunk's
/// sizes cannot.
/// </summary>
public sealed record ArcPakChunkEntry(
    [property: JsonPropertyName("offset")]
    long Offset,
    [property: JsonPropertyName("size")]
    int Size,
    [property: JsonPropertyName("plain_size")]
    int PlainSize,
    [property: JsonPropertyName("nonce")]
    string Nonce);
