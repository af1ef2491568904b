/*
 * Immutable records describing an update release: its product, channel, platform, version and
 * build, launcher settings with their path policy, and each file's size, hash and download
 * location.
 */
using System.Collections.Generic;

namespace Evvovel.Arc.Updater;

public sealed record ArcUpdateFile(
    string Path,
    long Size,
    string Sha256,
    string Url,
    bool Executable);

public sealed record ArcLauncherMetadata(
    string Slot,
    string ReleaseTrack,
    string EntryPoint,
    string WorkingDirectory,
    ArcUpdatePolicy Policy);

public sealed record ArcUpdateManifest(
    string Product,
    string Channel,
    string Platform,
    string Version,
    int Build,
    int SecurityFloor,
    bool UserRollbackAllowed,
    int SaveSchema,
    ArcLauncherMetadata Launcher,
    IReadOnlyList<ArcUpdateFile> Files);
