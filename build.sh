#!/usr/bin/env bash
# Builds PBM.exe and the stand-ins of stubs/ into build/, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PBM.csproj -c Release -o build
for dll in shlwapi shell32 user32; do
	gcc -shared -fPIC -o build/lib$dll.so stubs/win32.c
done
if [ ! -f build/javafx/lib/javafx.base.jar ]; then
	fx="$(mktemp -d)"
	(cd "$fx" && apt-get download libopenjfx-java && dpkg -x libopenjfx-java_*.deb .)
	mkdir -p build/javafx/lib
	cp "$fx/usr/share/java/javafx-base.jar" build/javafx/lib/javafx.base.jar
	rm -rf "$fx"
fi
javac -d build/polarbar stubs/Polarbar.java
jar cfe build/Polarbar.jar Polarbar -C build/polarbar .
dotnet test tests
