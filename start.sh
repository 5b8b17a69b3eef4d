#!/usr/bin/env bash
# Starts PriroTix under Mono on the stand-ins that the build puts beside the exe (see README):
# SystemRoot is the stand-in Windows folder, MONO_PATH holds the service manager stand-in,
# MONO_IOMAP lets the program's backslash paths resolve and FONTCONFIG_FILE adds the brand font.
# Builds first when there is no build.
root="$(cd "$(dirname "$0")" && pwd)"
out="$root/bin/Debug/net48"
[ -f "$out/PriroTix.exe" ] || dotnet build -nologo -v q "$root/PriroTix.csproj" >&2 || exit 1
export SystemRoot="${SystemRoot:-$out/windows}" MONO_PATH="$out/stubs" MONO_IOMAP=all
export FONTCONFIG_FILE="$out/fonts/fonts.conf"
exec mono "$out/PriroTix.exe" "$@"
