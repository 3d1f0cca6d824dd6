/* Stand-in for Wtsapi32.dll on Linux: WTSQueryUserToken, WTSEnumerateSessions (the ANSI form, as the
   program marshals WTS_SESSION_INFO's name as LPStr) and WTSFreeMemory, the calls the migration program
   declares. Built as Wtsapi32.dll.so and wtsapi32.dll.so, as the program names the DLL both ways.
   The one session is the active console session of the current user. */
#include <stdlib.h>
#include <string.h>
#include "windowsapi.h"

typedef struct
{
    DWORD SessionId;
    char *pWinStationName;
    int State; /* WTS_CONNECTSTATE_CLASS; 0 is WTSActive */
} WTS_SESSION_INFOA;

BOOL WTSQueryUserToken(DWORD sessionId, HANDLE *token)
{
    *token = sessionId == ACTIVE_SESSION ? USER_TOKEN : NULL;
    return *token != NULL;
}

/* One block holds the entry and its name, so WTSFreeMemory frees both. */
BOOL WTSEnumerateSessions(HANDLE server, DWORD reserved, DWORD version, WTS_SESSION_INFOA **sessions, DWORD *count)
{
    static const char name[] = "Console";
    if (server != NULL || reserved != 0 || version != 1)
        return 0;
    WTS_SESSION_INFOA *info = malloc(sizeof *info + sizeof name);
    if (info == NULL)
        return 0;
    info->SessionId = ACTIVE_SESSION;
    info->pWinStationName = memcpy(info + 1, name, sizeof name);
    info->State = 0;
    *sessions = info;
    *count = 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}
