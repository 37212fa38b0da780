#!/usr/bin/env bash
# Builds the stand-ins in stubs/, the library, its tests and the example.
set -euo pipefail
cd "$(dirname "$0")"
for lib in advapi32 kernel32 ntdll; do gcc -shared -fPIC -O2 -Wall -o stubs/win32/lib$lib.so stubs/win32/$lib.c; done
gcc -O2 -Wall -o stubs/ArkTunService/ArkTun.exe stubs/ArkTunService/ArkTunService.c
dotnet build -nologo -v q -c Release examples/ArkTunDeploy/ArkTunDeploy.csproj
