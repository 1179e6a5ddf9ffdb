#!/usr/bin/env bash
# Starts the patcher here: builds it and the stand-ins in stubs/, starts stubs/LauncherApi on a loopback
# port serving the stand-in launcher's build output, lays out an install root with the patcher in
# Patcher/, runs the patcher under Xvfb against LauncherApi and stops LauncherApi when the patcher exits.
# Usage: ./start.sh [patcher options...]   (ROOT: install root, default /tmp/ssa-root; PORT: default 5080)
set -euo pipefail
cd "$(dirname "$0")"
ROOT=${ROOT:-/tmp/ssa-root}
PORT=${PORT:-5080}
for project in src stubs/LauncherApi stubs/Launcher; do
  dotnet build "$project" -v q -nologo
done
mkdir -p "$ROOT/Patcher"
cp -r src/bin/Debug/net48/. "$ROOT/Patcher/"
mono stubs/LauncherApi/bin/Debug/net48/LauncherApi.exe "$PORT" stubs/Launcher/bin/Debug/net48 &
api=$!
trap 'kill $api' EXIT
url=http://127.0.0.1:$PORT/fetch/patcher
xvfb-run -a mono "$ROOT/Patcher/SSALauncherPatcher.exe" \
  --fetchHashUrl "$url/launcher-hash-download-url" --fetchDownloadUrl "$url/launcher-download-url" "$@"
