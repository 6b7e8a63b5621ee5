/* Stand-in for kernel32.dll's MoveFileExW, which Mono lacks on Linux. A user-level Mono dllmap
   (written by setup.sh) sends the launcher's kernel32.dll calls here. Names arrive as UTF-16;
   the move replaces an existing file, as MOVEFILE_REPLACE_EXISTING asks. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static char *utf8(const uint16_t *text) {
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *at = out;
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *at++ = (char)c;
        else if (c < 0x800) { *at++ = 0xC0 | (c >> 6); *at++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *at++ = 0xE0 | (c >> 12); *at++ = 0x80 | ((c >> 6) & 0x3F); *at++ = 0x80 | (c & 0x3F); }
        else { *at++ = 0xF0 | (c >> 18); *at++ = 0x80 | ((c >> 12) & 0x3F); *at++ = 0x80 | ((c >> 6) & 0x3F); *at++ = 0x80 | (c & 0x3F); }
    }
    *at = 0;
    return out;
}

int MoveFileEx(const uint16_t *existing, const uint16_t *replacement, int flags) {
    (void)flags;
    char *from = utf8(existing), *to = utf8(replacement);
    int ok = from && to && rename(from, to) == 0;
    free(from);
    free(to);
    return ok;
}
