/* Shared by the C stand-ins in this folder for the Windows calls of the migration program
   (src/ExchangeOnlineUtilityMigration): the Windows types they use, and how the machine's one user
   session is shown. Session 1 is the active console session and belongs to the current user; that
   user's token is the handle uid + 1. */
#include <stdint.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define ACTIVE_SESSION 1u
#define USER_TOKEN ((HANDLE)(uintptr_t)(getuid() + 1u))
