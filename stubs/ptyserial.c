/*
 * 串口替身：代替真实 RS-232 串口的调制解调器控制线（DTR/RTS 等）。
 * pty 没有这些控制线，Mono 的 SerialPort.Open() 对它做 TIOCMGET/TIOCMSET 会得到 ENOTTY 而失败。
 * 本库经 LD_PRELOAD 包装 ioctl：仅当 TIOCMGET/TIOCMSET 以 ENOTTY 失败时，应答成功且各控制线均未置位；
 * 其余调用原样转交。
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int ret = real(fd, request, arg);
    if (ret < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return ret;
}
