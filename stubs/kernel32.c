/*
 * Stand-in for the two kernel32 calls SteamSession makes (LoadLibraryExW, GetProcAddress), so
 * that it can load the steam_api stand-in under Mono on Linux. Mono looks kernel32.dll's
 * functions up in its own process, so this library is loaded with LD_PRELOAD.
 *     gcc -shared -fPIC -o libkernel32stub.so stubs/kernel32.c -ldl
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

/* Mono passes the path as UTF-16 (CharSet.Unicode); it is turned into UTF-8 for dlopen. */
void *LoadLibraryExW(const uint16_t *path, void *reserved, uint32_t flags)
{
    (void)reserved; (void)flags;
    size_t n = 0;
    while (path[n]) n++;
    char *utf8 = malloc(n * 3 + 1), *o = utf8;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | ((c >> 12) & 0x3F)); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    void *h = dlopen(utf8, RTLD_NOW | RTLD_LOCAL);
    free(utf8);
    return h;
}

void *LoadLibraryEx(const uint16_t *path, void *reserved, uint32_t flags) { return LoadLibraryExW(path, reserved, flags); }

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
