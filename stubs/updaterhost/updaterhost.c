/*
 * Stand-in for the Windows calls updater.exe makes outside coredll, mapped by dllmaps in updater.exe.config:
 *   kernel32.dll CreateFileW / DeviceIoControl / CloseHandle, as USBEject uses them to eject the card's drive:
 *     opening \\.\X: gives a handle for drive X; each control code sent to it (lock, dismount, allow removal,
 *     eject) is appended as a line "X: <name>" to the file named by $USBEJECT_LOG (default /tmp/usbeject.log),
 *     which is what a test or a user looks at to see the drive was ejected.
 *   wininet.dll InternetGetConnectedState, as Downloader.GetInternetConnectionStatus uses it: LAN when the host
 *     has a network interface other than loopback that is up, offline otherwise.
 * Build: gcc -shared -fPIC -O2 -o libupdaterhost.so updaterhost.c
 */
#include <ifaddrs.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define INVALID_HANDLE_VALUE ((intptr_t)-1)

/* CreateFileW: only volume paths \\.\X: are devices here; the handle carries the drive letter. */
intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
	uint32_t flags, void *templ)
{
	if (name && name[0] == '\\' && name[1] == '\\' && name[2] == '.' && name[3] == '\\' && name[4] && name[5] == ':'
		&& name[6] == 0 && ((name[4] >= 'A' && name[4] <= 'Z') || (name[4] >= 'a' && name[4] <= 'z')))
		return 0x1000 + (name[4] & ~0x20);
	return INVALID_HANDLE_VALUE;
}

int DeviceIoControl(intptr_t device, uint32_t code, void *in, int inSize, void *out, int outSize, int *returned, void *overlapped)
{
	const char *what;
	if (device <= 0x1000 + 'A' - 1 || device > 0x1000 + 'Z')
		return 0;
	switch (code) {
	case 0x00090018: what = "lock"; break;
	case 0x00090020: what = "dismount"; break;
	case 0x002D4804: what = (in && inSize > 0 && *(unsigned char *)in) ? "prevent removal" : "allow removal"; break;
	case 0x002D4808: what = "eject"; break;
	default: return 0;
	}
	const char *logPath = getenv("USBEJECT_LOG");
	FILE *f = fopen(logPath && *logPath ? logPath : "/tmp/usbeject.log", "a");
	if (!f)
		return 0;
	fprintf(f, "%c: %s\n", (int)(device - 0x1000), what);
	fclose(f);
	if (returned)
		*returned = 0;
	return 1;
}

int CloseHandle(intptr_t handle)
{
	return handle != 0 && handle != INVALID_HANDLE_VALUE;
}

/* InternetGetConnectedState: INTERNET_CONNECTION_LAN | INTERNET_RAS_INSTALLED when a non-loopback interface is up. */
int InternetGetConnectedState(int *flags, int reserved)
{
	struct ifaddrs *list, *a;
	int up = 0;
	if (getifaddrs(&list) == 0) {
		for (a = list; a; a = a->ifa_next)
			if ((a->ifa_flags & IFF_UP) && !(a->ifa_flags & IFF_LOOPBACK))
				up = 1;
		freeifaddrs(list);
	}
	if (flags)
		*flags = up ? (0x2 | 0x10) : (0x20 | 0x10);
	return up;
}
