/* Stand-in for the two kernel32.dll entry points the deploy tools call, for Mono on Linux,
 * where Windows itself is not the host. Each assembly that imports kernel32.dll maps it here
 * with a dllmap in its <assembly>.config. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

#define MOVEFILE_DELAY_UNTIL_REBOOT 4

/* The deploy tools are 32-bit programs: on a 64-bit host they run as WOW64 processes. */
int IsWow64Process(void *process, int *isWow64)
{
    struct utsname u;
    if (uname(&u) != 0)
        return 0;
    *isWow64 = strstr(u.machine, "64") != NULL;
    return 1;
}

/* UTF-16 (CharSet.Unicode) to UTF-8, for the characters of the basic plane. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        unsigned c = *in;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* A move or delete (no new name). A delayed one is what Windows keeps in its
 * PendingFileRenameOperations list for the next boot: it is appended to that list, a file in TEMP. */
int MoveFileEx(const uint16_t *existingName, const uint16_t *newName, unsigned flags)
{
    char from[4096], to[4096] = "";
    to_utf8(existingName, from, sizeof from);
    if (newName)
        to_utf8(newName, to, sizeof to);
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT) {
        const char *temp = getenv("TEMP");
        char list[4096];
        snprintf(list, sizeof list, "%s/PendingFileRenameOperations.txt", temp ? temp : "/tmp");
        FILE *f = fopen(list, "a");
        if (!f)
            return 0;
        fprintf(f, "%s\t%s\n", from, to);
        fclose(f);
        return 1;
    }
    return (newName ? rename(from, to) : remove(from)) == 0;
}
