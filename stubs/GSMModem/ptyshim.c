/* Part of the stand-in for a GSM modem: an LD_PRELOAD shim that lets Mono's SerialPort set the
 * modem-control lines (DTR/RTS) on the pseudo-terminal that plays the modem's serial port. A pty
 * has no such lines and answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY; the shim keeps
 * them per descriptor instead. Every other call goes to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	void *arg;
	int ret;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	ret = real_ioctl(fd, request, arg);
	if (ret == -1 && errno == ENOTTY && fd >= 0 && fd < 1024) {
		int *bits = (int *)arg;
		switch (request) {
		case TIOCMGET: *bits = lines[fd]; return 0;
		case TIOCMSET: lines[fd] = *bits; return 0;
		case TIOCMBIS: lines[fd] |= *bits; return 0;
		case TIOCMBIC: lines[fd] &= ~*bits; return 0;
		}
	}
	return ret;
}
