/* Stands in for what a Windows COM port does and a pseudo-terminal does not: an LD_PRELOAD
 * library for every process that opens the link with Mono's SerialPort (which always sets DTR
 * and RTS, so it cannot open a pty without this one; device stand-ins included).
 * The modem-line ioctls succeed on a pty, a serial port (/dev/ttyUSB* or \\.\COM*) refuses
 * a second open while it is open, and a read time-out on a terminal holds although Mono's
 * garbage collector interrupts the wait (Mono restarts an interrupted poll with its whole
 * time-out, so a port that stops sending would never time out). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <string.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <poll.h>
#include <time.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    if (!real_ioctl)
    {
        real_ioctl = dlsym(RTLD_NEXT, "ioctl");
    }
    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = 0;
        }
        return 0;
    }
    return result;
}

static int lock_port(const char *path, int fd)
{
    if (fd < 0 || (strncmp(path, "/dev/ttyUSB", 11) != 0 && strstr(path, "\\\\.\\COM") == NULL))
    {
        return fd;
    }
    if (flock(fd, LOCK_EX | LOCK_NB) != 0)
    {
        close(fd);
        errno = EBUSY;
        return -1;
    }
    return fd;
}

static int open_with(const char *name, const char *path, int flags, va_list args)
{
    int (*real_open)(const char *, int, ...) = dlsym(RTLD_NEXT, name);
    mode_t mode = 0;

    if (flags & (O_CREAT | O_TMPFILE))
    {
        mode = va_arg(args, mode_t);
    }
    return lock_port(path, real_open(path, flags, mode));
}

int open(const char *path, int flags, ...)
{
    va_list args;
    int fd;

    va_start(args, flags);
    fd = open_with("open", path, flags, args);
    va_end(args);
    return fd;
}

int open64(const char *path, int flags, ...)
{
    va_list args;
    int fd;

    va_start(args, flags);
    fd = open_with("open64", path, flags, args);
    va_end(args);
    return fd;
}

static long now_ms(void)
{
    struct timespec now;

    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec * 1000L + now.tv_nsec / 1000000L;
}

int poll(struct pollfd *fds, nfds_t count, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int);
    long deadline = now_ms() + timeout;
    int result;

    if (!real_poll)
    {
        real_poll = dlsym(RTLD_NEXT, "poll");
    }
    if (count != 1 || timeout <= 0 || !isatty(fds[0].fd))
    {
        return real_poll(fds, count, timeout);
    }
    while ((result = real_poll(fds, count, timeout)) == -1 && errno == EINTR)
    {
        timeout = (int)(deadline - now_ms());
        if (timeout <= 0)
        {
            fds[0].revents = 0;
            return 0;
        }
    }
    return result;
}
