#!/usr/bin/env bash
# Stand-in for the update server (the host in AppConstants.UPDATE_URL): publishes a release of a
# built setup stand-in into DIR (the package and update.json with latest, a note and packages.native)
# and serves DIR on 127.0.0.1:PORT with python3's http.server until it is stopped.
# Usage: stubs/release.sh SETUP_EXE VERSION PORT DIR
set -euo pipefail
[ $# -eq 4 ] || { echo "usage: $0 SETUP_EXE VERSION PORT DIR" >&2; exit 2; }
setup=$1 version=$2 port=$3 dir=$4
pkg=ZoteroCiteWps-Setup-$version.exe
mkdir -p "$dir"
cp "$setup" "$dir/$pkg"
# The updater refuses a download under 10 KB; Mono runs an exe with zero bytes past its image.
truncate -s 16K "$dir/$pkg"
sha=$(sha256sum "$dir/$pkg" | cut -d' ' -f1)
cat > "$dir/update.json" <<JSON
{"latest": "$version", "note": "ZoteroCiteWps $version",
 "packages": {"native": {"url": "http://127.0.0.1:$port/$pkg", "sha256": "$sha"}}}
JSON
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir"
