#!/usr/bin/env bash
# Installs the Debian packages that the build, the tests and the start need when they are
# missing, then builds the program, the library, the tests, the server stand-in and the example.
set -euo pipefail
cd "$(dirname "$0")"
missing=""
for need in mono:mono-complete xvfb-run:xvfb xauth:xauth wg:wireguard-tools openssl:openssl; do
  command -v "${need%%:*}" >/dev/null || missing="$missing ${need#*:}"
done
if [ -n "$missing" ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
dotnet build -c Release tests/Fire.Tests
dotnet build -c Release stubs/FireServer
dotnet build -c Release examples/FireLibraryExample
