#!/usr/bin/env bash
# Builds everything (build.sh), starts the FIRE server stand-in for the run and runs every test
# under Mono and Xvfb, then the library's example; stops the stand-in afterwards.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
server=$(stubs/FireServer/serve.sh --RequestLifetime=10)
trap 'kill $server' EXIT
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/Fire.Tests/bin/Release/net48/Fire.Tests.dll
MONO_IOMAP=all mono examples/FireLibraryExample/bin/Release/net48/FireLibraryExample.exe
