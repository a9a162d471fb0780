#!/usr/bin/env bash
# Example of the running launcher's part in an update, and no more: stages the stand-in launcher as
# VERSION in a payload folder, hands it to `Bootstrap.exe --activate`, ends the old launcher (the
# last one in launcher.log) and, once its process is gone, lets the bootstrap go on.
# Usage: stubs/update.sh ROOT VERSION
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$1" && pwd)
version=$2
old=$(tail -n 1 "$root/launcher.log" | sed -n 's/.* pid=\([0-9]*\) .*/\1/p')
payload="$root/.evvavex-update-$version"
rm -rf "$payload"
mkdir -p "$payload/staged"
cp "$here/Launcher/bin/Debug/net48/sytaRa.exe" "$payload/staged/"
cd "$payload"
mono ../Bootstrap.exe --activate "$old" staged "$version" status.json &
boot=$!
while [ ! -e helper-ready ] && kill -0 "$boot" 2>/dev/null; do sleep 0.1; done
# Under Mono the bootstrap does not wait for a process that is not its own child, so the old
# launcher must be gone before helper-commit appears. Without helper-ready the input was rejected.
if [ -e helper-ready ]; then
    kill "$old"
    while kill -0 "$old" 2>/dev/null; do sleep 0.1; done
    touch helper-commit
fi
code=0
wait "$boot" || code=$?
echo "exit code: $code"
[ ! -e status.json ] || cat status.json
echo
