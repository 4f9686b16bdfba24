/*
 * Stands in for the modem-control lines of a real serial port (a USB card reader, a dock on a
 * serial port) when the port is a pseudo-terminal. Loaded with LD_PRELOAD (stubs/Devices/setup.sh
 * builds it with gcc): .NET's SerialPort reads and sets DTR and RTS with the TIOCMGET, TIOCMSET,
 * TIOCMBIS and TIOCMBIC ioctls, which a pseudo-terminal refuses with ENOTTY. On a terminal that
 * refuses them, this library keeps the lines in a per-process value and answers from it (with CTS,
 * DSR and CD raised, as a connected device would); every other ioctl passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

static int lines = TIOCM_DTR | TIOCM_RTS;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc, saved;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == 0 || errno != ENOTTY || arg == NULL)
        return rc;
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        return rc;
    saved = errno;
    if (!isatty(fd)) {
        errno = saved;
        return rc;
    }
    switch (request) {
    case TIOCMGET: *(int *)arg = lines | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; break;
    case TIOCMSET: lines = *(int *)arg & (TIOCM_DTR | TIOCM_RTS); break;
    case TIOCMBIS: lines |= *(int *)arg & (TIOCM_DTR | TIOCM_RTS); break;
    case TIOCMBIC: lines &= ~(*(int *)arg & (TIOCM_DTR | TIOCM_RTS)); break;
    }
    errno = 0;
    return 0;
}
