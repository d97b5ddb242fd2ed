/* Stand-in for the modem lines and the driver of a real UART, for Mono's SerialPort on a pseudo-terminal.
 * Loaded with LD_PRELOAD: TIOCMGET and TIOCMSET, which a pseudo-terminal refuses with ENOTTY,
 * succeed (TIOCMGET reads no line set); every other ioctl goes to the C library as it is.
 * As a Windows serial driver ends a pending read when the port is closed, a poll() on a single
 * terminal descriptor waits in slices of 100 ms and returns with nothing read once that descriptor
 * was closed meanwhile; other polls and every close go to the C library as they are. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 1024
#define SLICE_MS 100

static volatile unsigned closes[MAX_FD];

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
	if (ret == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return ret;
}

int close(int fd)
{
	static int (*real_close)(int);

	if (!real_close)
		real_close = (int (*)(int))dlsym(RTLD_NEXT, "close");
	if (fd >= 0 && fd < MAX_FD)
		__sync_fetch_and_add(&closes[fd], 1);
	return real_close(fd);
}

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
	static int (*real_poll)(struct pollfd *, nfds_t, int);
	unsigned closed;
	int fd, slice, ret;

	if (!real_poll)
		real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
	fd = nfds == 1 ? fds[0].fd : -1;
	if (fd < 0 || fd >= MAX_FD || !isatty(fd))
		return real_poll(fds, nfds, timeout);
	closed = closes[fd];
	do {
		slice = (timeout < 0 || timeout > SLICE_MS) ? SLICE_MS : timeout;
		ret = real_poll(fds, 1, slice);
		if (ret != 0)
			return ret;
		if (closes[fd] != closed)
			return 0;
		if (timeout > 0)
			timeout -= slice;
	} while (timeout != 0);
	return 0;
}
