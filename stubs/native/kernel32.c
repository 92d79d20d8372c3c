/* Stand-in for Windows' kernel32: LoadLibraryA and GetProcAddress over dlopen and dlsym.
   Windows paths use '\', so it is taken as '/'. Built as libkernel32.so beside CALSTRING.dll. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibraryA(const char *fileName)
{
    char *path = strdup(fileName);
    for (char *c = path; *c; c++)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    void *module = dlopen(path, RTLD_NOW);
    free(path);
    return module;
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}
