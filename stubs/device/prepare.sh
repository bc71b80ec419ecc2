#!/bin/sh
# Prepares a device folder from stubs/ for navi.exe (005_SingleInstance), laid out as the device:
#   SDMMCDisk/navi/            navi.exe and its DLLs, navi.exe.config (stubs/ce: dllmaps), the CE
#                              stand-ins libtoolhelp.so and libcoredll.so (stubs/ce), stand-ins
#                              esectional.exe and updater.exe (stubs/device/standin.cs; the real
#                              updater with $UPDATER_BIN, below), and the host's Mono runtime
#                              (mono, and under each launcher name, below)
#   SDMMCDisk/lorriRoStreets/  lorriRoStreets.exe (stand-in), SYS.txt, license/ (empty: no licence)
#   USB Disk/, ResidentFlash/APPs/
#   .host/                     host things, not the device's: the path library libhostfs.so
#                              (stubs/hostfs)
# Usage: prepare.sh <device-dir> [navia.exe|navis.exe|naviu.exe ...]
# Each extra name is a launcher under the name that picks its app. navi.exe is taken
# from $NAVI_BIN, by default from the build output (of $BUILD_SLOT when that is set).
# With $UPDATER_BIN (a build of 004_lorriRo/updater.csproj), the real updater.exe is put on the card
# in place of the stand-in: that build's files beside navi.exe, navi's own files and config kept.
# Needs gcc, mcs and mono.
set -e
stubs=$(cd "$(dirname "$0")/.." && pwd)
dev=$1
[ -n "$dev" ] || { echo "usage: $0 <device-dir> [navia.exe|navis.exe|naviu.exe ...]" >&2; exit 2; }
shift
if [ -z "$NAVI_BIN" ]; then
	NAVI_BIN=$stubs/../005_SingleInstance/bin/Debug/net48
	[ -z "$BUILD_SLOT" ] || NAVI_BIN=/tmp/build-slots/$BUILD_SLOT/navi/bin/Debug/net48
fi
navi=$dev/SDMMCDisk/navi
streets=$dev/SDMMCDisk/lorriRoStreets
mkdir -p "$navi" "$streets/license" "$dev/USB Disk" "$dev/ResidentFlash/APPs" "$dev/.host"

[ -z "$UPDATER_BIN" ] || cp -r "$UPDATER_BIN"/. "$navi/"
cp "$NAVI_BIN"/navi.exe "$NAVI_BIN"/*.dll "$navi/"
cp "$stubs/ce/navi.exe.config" "$navi/"
gcc -shared -fPIC -O2 -o "$navi/libtoolhelp.so" "$stubs/ce/toolhelp.c"
gcc -shared -fPIC -O2 -o "$navi/libcoredll.so" "$stubs/ce/coredll.c" -ldl
gcc -shared -fPIC -O2 -o "$dev/.host/libhostfs.so" "$stubs/hostfs/hostfs.c" -ldl
# The runtime that run-navi.sh starts navi.exe with lives in the card's navi folder, so the apps that
# navi.exe starts (Mono starts them on its own runtime) run from there as on the device: updater.exe
# finds WebUpdateConstants.txt beside its running program.
cp "$(readlink -f "$(command -v mono)")" "$navi/mono"

mcs -nologo -r:System.Windows.Forms -r:System.Drawing -out:"$navi/esectional.exe" "$stubs/device/standin.cs"
[ -n "$UPDATER_BIN" ] || cp "$navi/esectional.exe" "$navi/updater.exe"
cp "$navi/esectional.exe" "$streets/lorriRoStreets.exe"
[ -f "$streets/SYS.txt" ] || printf '[gps]\r\nport = 3\r\nbaud = 4800\r\n' > "$streets/SYS.txt"

# A launcher under another name: the runtime under that name in the card's navi folder, which
# run-navi.sh starts navi.exe with, so that the running program's main module is that name.
for name in "$@"; do
	cp "$navi/mono" "$navi/$name"
done
