/* Stand-in for the three Windows kernel32.dll functions NlpwinAmrAnalyzer calls, over dlopen/dlsym/dlclose:
   LoadLibrary(name) looks, as Windows does, first in the folder of the program (where this file is built), then in
   the current directory; a name with a '/' is opened as it is. GetProcAddress and FreeLibrary. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

void *LoadLibrary(const char *name)
{
    char path[4096];
    Dl_info self;
    if (strchr(name, '/'))
        return dlopen(name, RTLD_NOW | RTLD_LOCAL);
    if (dladdr((void *)LoadLibrary, &self) && strrchr(self.dli_fname, '/'))
    {
        snprintf(path, sizeof path, "%.*s/%s", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname, name);
        if (access(path, F_OK) == 0)
            return dlopen(path, RTLD_NOW | RTLD_LOCAL);
    }
    snprintf(path, sizeof path, "./%s", name);
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
