/* Stand-in for a serial line's modem-control lines on a pseudo-terminal (host thing, not the
 * device's). The tests play serial devices (GPS, ADS-B receiver, NMEA listener) on the master
 * side of a pty; Mono's SerialPort sets RTS/DTR when it opens a port, with modem-control ioctls
 * that a pty refuses (ENOTTY), so the open fails. Preloaded (LD_PRELOAD), this library lets those
 * calls succeed on a pty: it reports CTS, DSR and CD raised and ignores line changes. Every other
 * ioctl, and these on a real serial port, go to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real)(int, unsigned long, ...) = 0;
	va_list ap;
	void *arg;
	int r;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real)
		real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	r = real(fd, request, arg);
	if (r == -1 && (errno == ENOTTY || errno == EINVAL) && isatty(fd)) {
		switch (request) {
		case TIOCMGET:
			*(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD | TIOCM_RTS | TIOCM_DTR;
			return 0;
		case TIOCMSET:
		case TIOCMBIS:
		case TIOCMBIC:
			return 0;
		}
	}
	return r;
}
