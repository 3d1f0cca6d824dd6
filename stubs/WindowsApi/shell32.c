/* Stand-in for shell32.dll on Linux: SHGetKnownFolderPath, the call the migration program declares, for
   FOLDERID_LocalAppData of the current user (token NULL or that user's token). The folder is the one .NET
   gives for Environment.SpecialFolder.LocalApplicationData: $XDG_DATA_HOME when it is an absolute path,
   else $HOME/.local/share ($HOME from the user database when unset). The path is returned as UTF-16 in
   memory that ole32's CoTaskMemFree frees. */
#include <pwd.h>
#include <stdlib.h>
#include <string.h>
#include "windowsapi.h"

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

static const GUID FOLDERID_LocalAppData =
    { 0xF1B32785, 0x6FBA, 0x4FCF, { 0x9D, 0x55, 0x7B, 0x8E, 0x7F, 0x15, 0x70, 0x91 } };

#define E_OUTOFMEMORY ((int)0x8007000E)
#define E_INVALIDARG ((int)0x80070057)

int SHGetKnownFolderPath(const GUID *rfid, DWORD flags, HANDLE token, uint16_t **path)
{
    (void)flags;
    *path = NULL;
    if (memcmp(rfid, &FOLDERID_LocalAppData, sizeof *rfid) != 0 || (token != NULL && token != USER_TOKEN))
        return E_INVALIDARG;

    const char *base = getenv("XDG_DATA_HOME"), *home = getenv("HOME"), *tail = "";
    if (base == NULL || base[0] != '/')
    {
        struct passwd *pw = home == NULL || home[0] == '\0' ? getpwuid(getuid()) : NULL;
        base = pw != NULL ? pw->pw_dir : home != NULL ? home : "";
        tail = "/.local/share";
    }
    size_t size = strlen(base) + strlen(tail) + 1;
    char *utf8 = malloc(size);
    uint16_t *out = malloc(size * sizeof *out), *o = out;
    if (utf8 == NULL || out == NULL)
    {
        free(utf8);
        free(out);
        return E_OUTOFMEMORY;
    }
    strcat(strcpy(utf8, base), tail);

    /* UTF-8 to UTF-16: never more units than bytes. */
    for (const unsigned char *s = (const unsigned char *)utf8; *s != '\0';)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 0 ? 0x7F : 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80)
            c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            *o++ = (uint16_t)(0xD800 | (c - 0x10000) >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        *o++ = (uint16_t)c;
    }
    *o = 0;
    free(utf8);
    *path = out;
    return 0;
}
