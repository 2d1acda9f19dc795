/*
 * Stand-in for the modem lines of a USB CDC serial port, on the pseudo-terminal of the panel stand-in.
 * Mono's SerialPort.Open sets DTR/RTS with TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a pty refuses;
 * preloaded (LD_PRELOAD=libmodemlines.so), this lets those ioctls succeed where the real one says the
 * device has no such lines, and keeps the bits that were set. Every other ioctl goes through unchanged.
 * Build: gcc -shared -fPIC -o libmodemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_bits = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == 0 || (errno != ENOTTY && errno != EINVAL))
        return ret;
    switch (request) {
    case TIOCMGET:
        *(int *)arg = modem_bits;
        return 0;
    case TIOCMSET:
        modem_bits = *(int *)arg;
        return 0;
    case TIOCMBIS:
        modem_bits |= *(int *)arg;
        return 0;
    case TIOCMBIC:
        modem_bits &= ~*(int *)arg;
        return 0;
    }
    return ret;
}
