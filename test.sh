#!/usr/bin/env bash
# Builds everything, then runs all tests under Mono on the stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
dotnet build -nologo -v q -c Release tests/ArkTunNativeDeployment.Tests.csproj
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
LD_LIBRARY_PATH="$PWD/stubs/win32" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Release/net48/ArkTunNativeDeployment.Tests.dll -parallel none "$@"
