/* Replacement for the four kernel32.dll calls NativeLoader makes, over chdir and dlopen, so it
 * runs as written under Mono (gardeto.addin.dll.config maps kernel32.dll here off Windows). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <unistd.h>

/* Linux has no per-process DLL directory; the core finds its libraries through its rpath. */
int SetDllDirectory(const char *path) { (void)path; return 1; }
int SetCurrentDirectory(const char *path) { return chdir(path) == 0; }
void *LoadLibrary(const char *path) { return dlopen(path, RTLD_NOW | RTLD_GLOBAL); }
int FreeLibrary(void *handle) { return handle && dlclose(handle) == 0; }
