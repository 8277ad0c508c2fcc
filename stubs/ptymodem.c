/*
 * Stand-in for a real serial port's modem lines, for runs against the device stand-in.
 * Mono's SerialPort.Open sets the RTS and DTR lines, and a pty refuses those ioctls
 * ("Inappropriate ioctl for device"). Given in LD_PRELOAD, this lets the modem-line ioctls
 * (TIOCMBIS, TIOCMBIC, TIOCMSET, TIOCMGET) succeed where they fail with ENOTTY, and changes
 * nothing else.
 *
 *   gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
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
    void *arg;
    int ret;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret < 0 && errno == ENOTTY &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return ret;
}
