/* Stand-in for advapi32.dll on Linux: ImpersonateLoggedOnUser and RevertToSelf, the calls the migration
   program declares. Only the current user's token is accepted; as the process already runs as that user,
   impersonating and reverting change nothing. */
#include "windowsapi.h"

BOOL ImpersonateLoggedOnUser(HANDLE token)
{
    return token == USER_TOKEN;
}

BOOL RevertToSelf(void)
{
    return 1;
}
