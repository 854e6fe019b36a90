/* UTF-16 (CharSet.Unicode) to UTF-8 for the Windows stand-ins in this folder. */
#include <stdint.h>
#include <stdlib.h>

static char *utf16_to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0)
    {
        length++;
    }
    char *result = malloc(length * 3 + 1);
    char *out = result;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t code = text[i];
        if (code >= 0xD800 && code < 0xDC00 && i + 1 < length)
        {
            code = 0x10000 + ((code - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (code < 0x80)
        {
            *out++ = (char)code;
        }
        else if (code < 0x800)
        {
            *out++ = (char)(0xC0 | (code >> 6));
            *out++ = (char)(0x80 | (code & 0x3F));
        }
        else if (code < 0x10000)
        {
            *out++ = (char)(0xE0 | (code >> 12));
            *out++ = (char)(0x80 | ((code >> 6) & 0x3F));
            *out++ = (char)(0x80 | (code & 0x3F));
        }
        else
        {
            *out++ = (char)(0xF0 | (code >> 18));
            *out++ = (char)(0x80 | ((code >> 12) & 0x3F));
            *out++ = (char)(0x80 | ((code >> 6) & 0x3F));
            *out++ = (char)(0x80 | (code & 0x3F));
        }
    }
    *out = 0;
    return result;
}
