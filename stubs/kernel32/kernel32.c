/*
 * Stand-in for two Windows kernel32 functions, GlobalMemoryStatusEx and
 * IsProcessorFeaturePresent, and nothing else. LocalAi calls them through
 * DllImport("kernel32.dll"); under Mono, BaDiscover.exe.config maps that name
 * to this library (libkernel32.so beside the exe). Answers come from Linux.
 */
#include <stdio.h>
#include <sys/sysinfo.h>

/* The MEMORYSTATUSEX layout that LocalAi passes. */
typedef struct
{
    unsigned int dwLength;
    unsigned int dwMemoryLoad;
    unsigned long long ullTotalPhys;
    unsigned long long ullAvailPhys;
    unsigned long long ullTotalPageFile;
    unsigned long long ullAvailPageFile;
    unsigned long long ullTotalVirtual;
    unsigned long long ullAvailVirtual;
    unsigned long long ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

#define PF_AVX2_INSTRUCTIONS_AVAILABLE 40

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo si;
    if (m == NULL || sysinfo(&si) != 0) return 0;
    m->ullTotalPhys = (unsigned long long)si.totalram * si.mem_unit;
    m->ullAvailPhys = (unsigned long long)si.freeram * si.mem_unit;
    /* Windows counts the page cache as available; MemAvailable is the same idea. */
    FILE *f = fopen("/proc/meminfo", "r");
    if (f != NULL)
    {
        char line[256];
        unsigned long long kb;
        while (fgets(line, sizeof line, f) != NULL)
            if (sscanf(line, "MemAvailable: %llu kB", &kb) == 1) { m->ullAvailPhys = kb * 1024ULL; break; }
        fclose(f);
    }
    return 1;
}

int IsProcessorFeaturePresent(unsigned int feature)
{
    if (feature != PF_AVX2_INSTRUCTIONS_AVAILABLE) return 0;
#if defined(__x86_64__) || defined(__i386__)
    __builtin_cpu_init();
    return __builtin_cpu_supports("avx2") ? 1 : 0;
#else
    return 0;
#endif
}
