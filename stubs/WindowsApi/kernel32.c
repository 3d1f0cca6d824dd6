/* Stand-in for kernel32.dll on Linux: ProcessIdToSessionId, WTSGetActiveConsoleSessionId and CloseHandle,
   the kernel32 calls the migration program declares. Built as kernel32.dll.so and Kernel32.dll.so,
   as the program names the DLL both ways. Every process runs in the one session, the current user's. */
#include <errno.h>
#include <signal.h>
#include "windowsapi.h"

BOOL ProcessIdToSessionId(DWORD processId, DWORD *sessionId)
{
    if (kill((pid_t)processId, 0) != 0 && errno != EPERM)
        return 0;
    *sessionId = ACTIVE_SESSION;
    return 1;
}

DWORD WTSGetActiveConsoleSessionId(void)
{
    return ACTIVE_SESSION;
}

BOOL CloseHandle(HANDLE handle)
{
    return handle != NULL;
}
