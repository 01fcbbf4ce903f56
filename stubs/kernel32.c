/* Stand-in for Windows' kernel32.dll, built as libkernel32.so by stubs/machine.sh: only
 * GetVersionEx, which CnxTester calls to tell a workstation from a server. The stand-in machine
 * is a workstation. */
#include <stdint.h>

typedef struct {
    uint32_t dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
    char szCSDVersion[128];
    uint16_t wServicePackMajor, wServicePackMinor, wSuiteMask;
    uint8_t wProductType, wReserved;
} OSVERSIONINFOEX;

#define VER_NT_WORKSTATION 1

int GetVersionEx(OSVERSIONINFOEX *info)
{
    info->wProductType = VER_NT_WORKSTATION;
    return 1;
}
