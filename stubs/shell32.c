/* Stand-in for the Windows shell's "Open with" dialog (shell32.dll's SHOpenWithDialog), so that
 * uninstall.exe --set-default runs under Mono: it asks on the terminal and registers nothing. */
#include <stdint.h>
#include <stdio.h>

typedef struct
{
    const uint16_t *pcszFile; /* UTF-16, as Program.OPENASINFO lays it out */
    const uint16_t *pcszClass;
    uint32_t oaifInFlags;
} OPENASINFO;

static void put_utf16(const uint16_t *s)
{
    for (; s && *s; s++)
    {
        unsigned c = *s;
        if (c < 0x80) putchar(c);
        else if (c < 0x800) { putchar(0xC0 | c >> 6); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xE0 | c >> 12); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
}

int SHOpenWithDialog(void *hwndParent, const OPENASINFO *info)
{
    char line[1024];
    printf("Open with: ");
    put_utf16(info->pcszFile);
    printf(" (flags %u)\nProgram to open this type with: ", info->oaifInFlags);
    fflush(stdout);
    /* An empty line or end of input closes the dialog without a choice. */
    if (!fgets(line, sizeof line, stdin) || line[0] == '\n' || line[0] == '\r')
        return (int)0x800704C7; /* HRESULT_FROM_WIN32(ERROR_CANCELLED) */
    return 0;
}
