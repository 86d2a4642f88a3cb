/* Stand-in for ntdll's RtlGetVersion on Linux: reports Windows 10.0.19045. */
#include <string.h>

typedef struct {
    int OSVersionInfoSize;
    int MajorVersion;
    int MinorVersion;
    int BuildNumber;
    int PlatformId;
    char CSDVersion[128];
} OSVERSIONINFO_HEAD;

int RtlGetVersion(OSVERSIONINFO_HEAD *info)
{
    info->MajorVersion = 10;
    info->MinorVersion = 0;
    info->BuildNumber = 19045;
    info->PlatformId = 2;
    memset(info->CSDVersion, 0, sizeof info->CSDVersion);
    return 0;
}
