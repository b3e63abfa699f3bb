/* Preload library for running the K-Bot serial code on a pseudo-terminal pair (socat) under Mono.
 * Mono's SerialPort sets DTR/RTS through the modem-line ioctls, which a pty refuses; when the real
 * call fails on one of those four, this answers success (TIOCMGET: no line raised).
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl      Use: LD_PRELOAD=/path/ptyshim.so mono ... */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
