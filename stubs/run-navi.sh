#!/bin/sh
# Starts navi.exe (005_SingleInstance) in a device folder, preparing the folder from stubs/ first
# when it has no launcher of that name yet (stubs/device/prepare.sh). The device folder is the
# current folder, so \sdmmcdisk\ names <device-dir>/SDMMCDisk/; the path library stubs/hostfs
# maps the CE paths. Without $DISPLAY the launcher runs under xvfb-run.
# With $UPDATER_BIN (a build of updater.csproj) a new device folder gets the real updater.exe.
# Usage: run-navi.sh <device-dir> [navi.exe|navia.exe|navis.exe|naviu.exe] [navi arguments...]
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
dev=$1
[ -n "$dev" ] || { echo "usage: $0 <device-dir> [navi.exe|navia.exe|navis.exe|naviu.exe] [arguments...]" >&2; exit 2; }
shift
exe=navi.exe
case "$1" in navi*.exe) exe=$1; shift;; esac
if [ ! -e "$dev/SDMMCDisk/navi/$exe" ]; then
	extra=$exe; [ "$exe" = navi.exe ] && extra=
	"$stubs/device/prepare.sh" "$dev" $extra
fi
cd "$dev"
# navi.exe runs on the runtime in the card's navi folder (navi/mono, or the runtime named as the launcher).
case "$exe" in
navi.exe) set -- SDMMCDisk/navi/mono SDMMCDisk/navi/navi.exe "$@";;
*) set -- "SDMMCDisk/navi/$exe" SDMMCDisk/navi/navi.exe "$@";;
esac
set -- env LD_PRELOAD="$PWD/.host/libhostfs.so" "$@"
[ -n "$DISPLAY" ] || set -- xvfb-run -a "$@"
exec "$@"
