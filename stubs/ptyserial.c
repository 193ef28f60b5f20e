/* Stand-in for a serial port's modem lines and parity, preloaded (LD_PRELOAD) into Mono so that
 * its SerialPort opens a pseudo-terminal made by stubs/devices.py. A pseudo-terminal has no modem
 * lines: where the real ioctl fails with ENOTTY, TIOCMGET answers no lines set and TIOCMSET,
 * TIOCMBIS and TIOCMBIC succeed. Nor does it keep parity, so that tcsetattr, which fails where
 * the parity asked for does not hold, sets the other settings without it. Every other call goes
 * on to the real one.
 * Build: gcc -shared -fPIC -o ptyserial.so ptyserial.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY) {
        switch (request) {
        case TIOCMGET:
            *(int *)arg = 0;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            return 0;
        }
    }
    return result;
}

int tcsetattr(int fd, int action, const struct termios *termios)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios without_parity;
    int result;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");

    result = real_tcsetattr(fd, action, termios);
    if (result == -1 && errno == EINVAL && (termios->c_cflag & PARENB)) {
        without_parity = *termios;
        without_parity.c_cflag &= ~(PARENB | PARODD);
        result = real_tcsetattr(fd, action, &without_parity);
    }
    return result;
}
