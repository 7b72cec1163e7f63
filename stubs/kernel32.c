/*
 * Stand-in for the module loader of Windows' Kernel32.dll (not the real product): LoadLibrary,
 * GetProcAddress and FreeLibrary over dlopen/dlsym/dlclose. A module is looked for by its file
 * name alone, in the folder this library (libkernel32.so) lies in.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *path)
{
    Dl_info info;
    char file[4096];
    const char *name, *p, *slash;
    if (path == NULL)
        return NULL;
    name = path;
    for (p = path; *p; p++)
    {
        if (*p == '\\' || *p == '/')
            name = p + 1;
    }
    if (dladdr((void *)LoadLibrary, &info) == 0 || info.dli_fname == NULL)
        return NULL;
    slash = strrchr(info.dli_fname, '/');
    if (slash == NULL)
        snprintf(file, sizeof file, "./%s", name);
    else
        snprintf(file, sizeof file, "%.*s/%s", (int)(slash - info.dli_fname), info.dli_fname, name);
    return dlopen(file, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *lib, const char *name)
{
    void *proc = lib == NULL || name == NULL ? NULL : dlsym(lib, name);
    if (proc == NULL)
        errno = 127;    /* ERROR_PROC_NOT_FOUND */
    return proc;
}

int FreeLibrary(void *lib)
{
    if (lib == NULL)
        return 0;
    return dlclose(lib) == 0 ? 1 : 0;
}
