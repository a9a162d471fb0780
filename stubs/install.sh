#!/usr/bin/env bash
# Stand-in for the launcher's installer: lays out an install root with the built Bootstrap.exe,
# launcher-version.txt naming VERSION and the stand-in launcher as versions/VERSION/sytaRa.exe.
# Usage: stubs/install.sh ROOT [VERSION]   (build first with `dotnet build`)
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=$1
version=${2:-1.0.0}
mkdir -p "$root/versions/$version"
cp "$here/../src/bin/Debug/net48/Bootstrap.exe" "$root/"
cp "$here/Launcher/bin/Debug/net48/sytaRa.exe" "$root/versions/$version/"
printf '%s\n' "$version" > "$root/launcher-version.txt"
