#!/bin/sh
# Starts updater.exe as navi.exe starts it on the device: from the card's navi folder (<card>\navi\updater.exe).
# The device folder is made fresh (default /tmp/updater-device; the card is its sdmmcdisk/ folder) with the build
# in the card's navi folder and a copy of the Mono runtime there (navi/mono), which runs the program, so that the
# running program's folder is the card's navi folder, where it reads WebUpdateConstants.txt. The device's paths
# run on stubs/hostfs, and the update-server stand-in serves stubs/updateserver/files on 127.0.0.1:8765, where
# WebUpdateConstants.txt points. Needs a display ($DISPLAY).
# With no licence on the card (none is made) the run ends at the licence step, in the window
# "Error: Unable to load device license, ..."; OK closes it, and the server stops with the updater.
# Optional: $UPDATER_DEVICE (the device folder), $UPDATER_BIN (a build of updater.csproj to copy instead of
# building), $UPDATER_FILES (the folder the server serves); arguments: another program run in the updater's place
# on the same runtime, with its arguments (the tests' jobs).
set -e
repo=$(cd "$(dirname "$0")/../.." && pwd)
device=${UPDATER_DEVICE:-/tmp/updater-device}
navi=$device/sdmmcdisk/navi
rm -rf "$device"
mkdir -p "$navi" "$device/.host"
if [ -n "$UPDATER_BIN" ]; then
	cp -r "$UPDATER_BIN"/. "$navi/"
else
	dotnet build "$repo/004_lorriRo/updater.csproj" -nologo -v:q -clp:ErrorsOnly -p:OutDir="$navi/"
fi
cp "$(readlink -f "$(command -v mono)")" "$navi/mono"
gcc -shared -fPIC -O2 -o "$device/.host/libhostfs.so" "$repo/stubs/hostfs/hostfs.c" -ldl
# The port is fixed by WebUpdateConstants.txt: while another run holds it, wait for it.
for try in $(seq 120); do
	python3 "$repo/stubs/updateserver/updateserver.py" --root "${UPDATER_FILES:-$repo/stubs/updateserver/files}" --port 8765 >"$device/.host/server.out" 2>&1 &
	server=$!
	until grep -q -e listening -e Error "$device/.host/server.out"; do sleep 0.1; done
	grep -q listening "$device/.host/server.out" && break
	wait $server || sleep 1
done
trap 'kill $server 2>/dev/null' EXIT
trap 'exit 1' INT TERM
cd "$device"
[ $# -gt 0 ] || set -- sdmmcdisk/navi/updater.exe
status=0
LD_PRELOAD="$device/.host/libhostfs.so" sdmmcdisk/navi/mono "$@" || status=$?
exit $status
