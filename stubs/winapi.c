/* Stand-in for the Windows calls the launcher makes: MessageBoxW (user32) and AllocConsole/FreeConsole (kernel32),
   built as libuser32.dll.so and libkernel32.dll.so beside the launcher when not building on Windows.
   MessageBoxW prints caption and text on stderr; a Yes/No box reads its answer from stdin (y: IDYES, else IDNO). */
#include <stdint.h>
#include <stdio.h>

static void print_utf16(const uint16_t *text)
{
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) {
            fputc((int)c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | (c >> 6), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | (c >> 12), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else {
            fputc(0xF0 | (c >> 18), stderr);
            fputc(0x80 | ((c >> 12) & 0x3F), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
}

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char answer[16];
    (void)owner;
    fputs("[", stderr);
    print_utf16(caption);
    fputs("]\n", stderr);
    print_utf16(text);
    fputc('\n', stderr);
    if (!(type & 0x4)) {
        return 1; /* IDOK */
    }
    fputs("(y/n) ", stderr);
    fflush(stderr);
    return fgets(answer, sizeof answer, stdin) && (answer[0] == 'y' || answer[0] == 'Y') ? 6 : 7; /* IDYES : IDNO */
}

int AllocConsole(void)
{
    return 1; /* the terminal already is the console */
}

int FreeConsole(void)
{
    return 1;
}
