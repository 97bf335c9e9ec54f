/*
 * Stand-in for the RFID card reader's serial cable (virtual card reader), test use only.
 * An LD_PRELOAD library: Mono's SerialPort.Open sets the modem lines (RTS/DTR) with
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a pty refuses. Those four ioctls are let
 * succeed on a pty so a socat pty pair can stand in for the reader's port.
 * Build: gcc -shared -fPIC -o libptyserial.so ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    rc = real_ioctl(fd, request, arg);
    if (rc < 0 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
