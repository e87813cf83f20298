#!/usr/bin/env bash
# Builds (build.sh), starts the FIRE server stand-in as https://service.example, then runs
# FireNative with no arguments on the current display; the stand-in stops when the program exits.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh >/dev/null
server=$(stubs/FireServer/serve.sh "$@")
trap 'kill $server' EXIT
echo "Device side: https://service.example/device lists pending requests by code"
MONO_IOMAP=all mono src/FireNative/bin/Release/net48/FireNative.exe
