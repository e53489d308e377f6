/* Stand-in for the modem lines of a serial port, which a pseudo-terminal lacks: loaded with
 * LD_PRELOAD beside Mono, it answers the modem-line ioctls (TIOCMGET, TIOCMSET, TIOCMBIS,
 * TIOCMBIC) with success when the real call fails with ENOTTY or EINVAL, TIOCMGET reporting no
 * lines, so Mono's SerialPort can open, write and read one end of a socat pty pair. Every other
 * call, and every call that succeeds, goes through unchanged.
 *
 * Build: gcc -shared -fPIC -O2 -o libwrgsmodemlines.so modemlines.c -ldl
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
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (real_ioctl == 0)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg != 0)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
