/* Stand-in for the four kernel32.dll functions FensaRex calls, for runs under Mono on Linux.
   Built by kernel32.targets into libkernel32.so beside the exe, which a <dllmap> points at. */
#include <errno.h>
#include <iconv.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* The process already shares its parent's terminal: there is nothing to attach. */
int AttachConsole(int pid) { (void)pid; return 1; }

/* The handle is the pid itself, for a live process; 0 when there is none. */
intptr_t OpenProcess(int access, int inherit, int pid) {
    (void)access; (void)inherit;
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) return 0;
    return pid;
}

/* The image path from /proc/<pid>/exe, as UTF-16 (CharSet.Unicode); *size: capacity in, length out. */
int QueryFullProcessImageName(intptr_t process, int flags, uint16_t *name, int *size) {
    char link[64], path[4096];
    (void)flags;
    snprintf(link, sizeof link, "/proc/%ld/exe", (long)process);
    ssize_t len = readlink(link, path, sizeof path);
    if (len < 0 || len == sizeof path) return 0;
    /* glibc's iconv does the UTF-8 to UTF-16 work; one unit is kept for the terminating 0. */
    char *in = path, *out = (char *)name;
    size_t inleft = (size_t)len, outleft = *size > 0 ? (size_t)(*size - 1) * 2 : 0;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    if (cd == (iconv_t)-1) return 0;
    size_t done = iconv(cd, &in, &inleft, &out, &outleft);
    iconv_close(cd);
    if (done == (size_t)-1) return 0;
    int n = (int)((uint16_t *)out - name);
    name[n] = 0;
    *size = n;
    return 1;
}

/* A handle holds no resource of its own. */
int CloseHandle(intptr_t handle) { (void)handle; return 1; }
