#!/usr/bin/env bash
# Installs the Debian packages the build and tests need when they are missing, builds both
# projects and runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
missing=""
for need in mono:mono-complete xvfb-run:xvfb xauth:xauth; do
  command -v "${need%%:*}" >/dev/null || missing="$missing ${need#*:}"
done
if [ -n "$missing" ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
dotnet build -c Release tests/Fire.Tests
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/Fire.Tests/bin/Release/net48/Fire.Tests.dll
