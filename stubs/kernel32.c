/* Stand-in for Windows' kernel32.dll MoveFileEx under Mono (mapped in App.config):
   turns the UTF-16 paths into UTF-8 and renames, which replaces the destination. */
#include <errno.h>
#include <stdio.h>
#include "utf16.h"

int MoveFileEx(const uint16_t *existing, const uint16_t *replacement, int flags)
{
    char *from = utf16_to_utf8(existing);
    char *to = utf16_to_utf8(replacement);
    int result = rename(from, to) == 0;
    int error = errno;
    free(from);
    free(to);
    errno = error;
    return result;
}
