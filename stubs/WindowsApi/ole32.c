/* Stand-in for ole32.dll on Linux: CoTaskMemFree, the call the migration program declares. It frees what
   the other stand-ins here hand out (shell32's SHGetKnownFolderPath), which they take from malloc. */
#include <stdlib.h>

void CoTaskMemFree(void *memory)
{
    free(memory);
}
