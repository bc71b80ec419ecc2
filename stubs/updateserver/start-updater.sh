#!/bin/sh
# Starts updater.exe as navi.exe starts it on the device: from the card's navi folder (<card>\navi\updater.exe).
# The device folder is made fresh from the build and stubs/ (default /tmp/updater-device; the card is its
# sdmmcdisk/ folder), the device's paths run on stubs/hostfs, and the update-server stand-in serves
# stubs/updateserver/files on 127.0.0.1:8765, where WebUpdateConstants.txt points. Needs a display ($DISPLAY).
# With no licence on the card (none is made) the run ends at the licence step, in the window
# "Error: Unable to load device license, ..."; OK closes it, and the server stops with the updater.
set -e
repo=$(cd "$(dirname "$0")/../.." && pwd)
device=${UPDATER_DEVICE:-/tmp/updater-device}
rm -rf "$device"
mkdir -p "$device/sdmmcdisk/navi"
dotnet build "$repo/004_lorriRo/updater.csproj" -nologo -v:q -clp:ErrorsOnly -p:OutDir="$device/sdmmcdisk/navi/"
gcc -shared -fPIC -O2 -o "$device/libhostfs.so" "$repo/stubs/hostfs/hostfs.c" -ldl
python3 "$repo/stubs/updateserver/updateserver.py" --root "$repo/stubs/updateserver/files" --port 8765 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
trap 'exit 1' INT TERM
cd "$device"
LD_PRELOAD="$device/libhostfs.so" mono sdmmcdisk/navi/updater.exe
