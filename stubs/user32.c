/* Stand-in for Windows' user32.dll MessageBox under Mono (mapped in App.config):
   writes the caption and the text to stderr and answers IDOK. */
#include <stdio.h>
#include "utf16.h"

int MessageBox(void *owner, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char *title = utf16_to_utf8(caption);
    char *message = utf16_to_utf8(text);
    fprintf(stderr, "%s: %s\n", title, message);
    free(title);
    free(message);
    return 1;
}
