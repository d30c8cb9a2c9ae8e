/*
 * Stand-in for the Windows kernel32 calls that WinISP makes, for machines without Windows:
 * the performance counter (a monotonic clock in nanoseconds) and native library loading
 * (dlopen, dlsym, dlclose). Built as kernel32.dll.so, the name .NET probes for "kernel32.dll".
 */
#include <dlfcn.h>
#include <stdint.h>
#include <time.h>

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;

    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
