/* Stand-in for the four kernel32.dll functions FensaRex calls, for runs under Mono on Linux.
   Built by kernel32.targets into libkernel32.so beside the exe, which a <dllmap> points at. */
#include <errno.h>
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
    int n = 0;
    for (ssize_t i = 0; i < len; ) {
        unsigned char c = (unsigned char)path[i];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint32_t cp = more ? c & (0x3F >> more) : c;
        if (i + more >= len) return 0;
        for (int j = 1; j <= more; j++) cp = (cp << 6) | (path[i + j] & 0x3F);
        i += more + 1;
        if (n + (cp > 0xFFFF ? 2 : 1) >= *size) return 0;
        if (cp > 0xFFFF) {
            cp -= 0x10000;
            name[n++] = (uint16_t)(0xD800 + (cp >> 10));
            name[n++] = (uint16_t)(0xDC00 + (cp & 0x3FF));
        } else name[n++] = (uint16_t)cp;
    }
    name[n] = 0;
    *size = n;
    return 1;
}

/* A handle holds no resource of its own. */
int CloseHandle(intptr_t handle) { (void)handle; return 1; }
