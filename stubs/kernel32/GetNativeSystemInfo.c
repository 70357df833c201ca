/*
 * Stand-in for Windows' kernel32.dll GetNativeSystemInfo: fills SYSTEM_INFO with this machine's
 * real processor architecture, numbered as Windows numbers it. Mono maps kernel32.dll to itself,
 * so LedManager.dll.config points LedManager's kernel32.dll at this library.
 */
#include <stdint.h>
#include <string.h>
#include <sys/utsname.h>
#include <unistd.h>

typedef struct
{
    uint16_t wProcessorArchitecture;
    uint16_t wReserved;
    uint32_t dwPageSize;
    void *lpMinimumApplicationAddress;
    void *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors;
    uint32_t dwProcessorType;
    uint32_t dwAllocationGranularity;
    uint16_t wProcessorLevel;
    uint16_t wProcessorRevision;
} SYSTEM_INFO;

void GetNativeSystemInfo(SYSTEM_INFO *info)
{
    struct utsname name;

    memset(info, 0, sizeof(*info));
    info->wProcessorArchitecture = 0xFFFF;
    if (uname(&name) == 0)
    {
        if (strcmp(name.machine, "x86_64") == 0)
            info->wProcessorArchitecture = 9;
        else if (name.machine[0] == 'i' && strcmp(name.machine + 2, "86") == 0)
            info->wProcessorArchitecture = 0;
        else if (strcmp(name.machine, "ia64") == 0)
            info->wProcessorArchitecture = 6;
        else if (strcmp(name.machine, "aarch64") == 0)
            info->wProcessorArchitecture = 12;
        else if (strncmp(name.machine, "arm", 3) == 0)
            info->wProcessorArchitecture = 5;
    }
    info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
    info->dwNumberOfProcessors = (uint32_t)sysconf(_SC_NPROCESSORS_ONLN);
}
