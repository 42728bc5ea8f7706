/*
 * Serial link stand-in, part 1: an LD_PRELOAD library for testing on Linux. Mono's SerialPort
 * sets the DTR and RTS modem lines when it opens a port, and a pseudo-terminal (the socat link
 * the tests use in place of a cable) refuses those ioctls with ENOTTY. This ioctl passes every
 * call on, and where TIOCMGET or TIOCMSET fails with ENOTTY it succeeds with no modem lines.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...)) dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *) arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
