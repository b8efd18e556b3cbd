/* STAND-IN for the six Windows kernel32 functions NativePlotBase calls to load the plot engine
 * (Mono on Linux has no kernel32). LoadLibrary/LoadLibraryEx/GetModuleHandle go to dlopen; the
 * DLL-directory calls succeed. Strings arrive as UTF-16 (CharSet.Unicode). Mapped for Mono by a
 * dllmap in SydeFen.exe.config (os="!windows"). */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

static char *utf8(const uint16_t *w) {
    size_t n = 0; while (w && w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}
static void *open_(const uint16_t *name, int flags) { char *s = utf8(name); void *h = dlopen(s, flags); free(s); return h; }

void *LoadLibraryW(const uint16_t *path) { return open_(path, RTLD_NOW | RTLD_GLOBAL); }
void *LoadLibrary(const uint16_t *path) { return LoadLibraryW(path); }
void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags) { return LoadLibraryW(path); }
void *LoadLibraryEx(const uint16_t *path, void *file, uint32_t flags) { return LoadLibraryW(path); }
void *GetModuleHandleW(const uint16_t *name) { return open_(name, RTLD_NOW | RTLD_NOLOAD); }
void *GetModuleHandle(const uint16_t *name) { return GetModuleHandleW(name); }
int SetDefaultDllDirectories(uint32_t flags) { return 1; }
void *AddDllDirectory(const uint16_t *dir) { return (void *)1; }
int SetDllDirectoryW(const uint16_t *dir) { return 1; }
int SetDllDirectory(const uint16_t *dir) { return SetDllDirectoryW(dir); }
