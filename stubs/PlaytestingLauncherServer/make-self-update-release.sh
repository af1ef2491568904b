#!/bin/sh
# Writes a self-update release for the launcher stand-in: packs a published updater (the output
# of `dotnet publish` of 005) as Playtesting-Updater/Playtesting-Updater, the layout
# PlaytestingDesktopPlatform.PackageEntryPoint gives for Linux, and records its size and SHA-256.
# usage: make-self-update-release.sh VERSION PUBLISH_DIR DATA_DIR [PLATFORM]
set -eu
version=$1; publish=$(realpath "$2"); data=$(realpath -m "$3"); platform=${4:-linux-x64}
folder="$data/self-update/$platform"
archive="Playtesting-Updater-$version-$platform.zip"
work=$(mktemp -d)
mkdir -p "$folder" "$work/Playtesting-Updater"
cp -a "$publish/." "$work/Playtesting-Updater/"
mv "$work/Playtesting-Updater/Evvovel.Arc.Updater.AvaloniaHost" "$work/Playtesting-Updater/Playtesting-Updater"
chmod 0755 "$work/Playtesting-Updater/Playtesting-Updater"
rm -f "$folder/$archive"
(cd "$work" && zip -qr -X "$folder/$archive" Playtesting-Updater)
rm -rf "$work"
size=$(stat -c %s "$folder/$archive")
sha=$(sha256sum "$folder/$archive" | cut -d' ' -f1)
cat > "$folder/release.json" <<JSON
{
  "version": "$version",
  "entry_point": "Playtesting-Updater/Playtesting-Updater",
  "size_bytes": $size,
  "sha256": "$sha",
  "signature_kind": "none",
  "archive": "$archive"
}
JSON
echo "$folder/release.json"
