#!/bin/sh
# Starts Drop Wheel here (Linux, Mono) on the X display in $DISPLAY, with the stand-ins for
# Windows in stubs/: win32/ for user32, gdi32 and kernel32, and explorer.exe on PATH.
# Usage: stubs/run.sh [--wheel | --file PATH | PATH | --welcome | --exit]
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
src=$(dirname "$stubs")/src
exe=$src/bin/Release/net48/DropWheel.exe
make -s -C "$stubs/win32"
# Built only when missing or older than a source, so quick second launches start at once.
if [ ! -f "$exe" ] || [ -n "$(find "$src" -maxdepth 1 -newer "$exe" -type f | head -1)" ]; then
    dotnet build "$src/DropWheel.csproj" -c Release -nologo -v q >&2
fi
export LD_LIBRARY_PATH="$stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$stubs:$PATH" MONO_CONFIG="$stubs/win32/mono.config"
unset MONO_IOMAP
exec mono "$exe" "$@"
