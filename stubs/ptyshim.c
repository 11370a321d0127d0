/*
 * Stand-in for the modem lines of a real serial port: an LD_PRELOAD library for processes that
 * open a pseudo-terminal with Mono's SerialPort. A pseudo-terminal has no modem lines, so the
 * DTR/RTS calls TIOCMGET and TIOCMSET fail there with ENOTTY and SerialPort.Open fails. Where
 * they do, this makes them succeed, TIOCMGET reporting no lines set. Nothing else changes.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);

    if (realIoctl == NULL)
    {
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    int result = realIoctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
        {
            *(int *)argument = 0;
        }
        result = 0;
    }
    return result;
}
