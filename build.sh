#!/usr/bin/env bash
# Builds PBM.exe and the stand-ins of stubs/ into build/, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PBM.csproj -c Release -o build
for dll in shlwapi shell32 user32; do
	gcc -shared -fPIC -o build/lib$dll.so stubs/win32.c
done
dotnet test tests
