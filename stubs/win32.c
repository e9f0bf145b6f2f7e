/*
 * Stand-in for the Windows calls that the programs P/Invoke (kernel32 MoveFileEx and
 * GetLongPathName, shell32 SHChangeNotify, Shlwapi AssocQueryString), which Mono has no
 * replacement for. Strings arrive as UTF-16; backslashes count as separators, as on Windows.
 * There are no 8.3 names, no shell and no file associations here.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

/* UTF-16 to a UTF-8 path with '/' for '\\'; the caller frees the result. */
static char *path_of(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* Renames from to to; an existing target is replaced only with flag 1 (MOVEFILE_REPLACE_EXISTING). */
int MoveFileEx(const uint16_t *from, const uint16_t *to, int flags)
{
    char *source = path_of(from), *target = path_of(to);
    struct stat st;
    int ok;
    if (!(flags & 1) && lstat(target, &st) == 0) { errno = EEXIST; ok = 0; }
    else ok = rename(source, target) == 0;
    free(source); free(target);
    return ok;
}

/* Copies an existing path unchanged and returns its length; returns the size needed, terminator
   included, when the buffer is too small, and 0 when the path does not exist. */
uint32_t GetLongPathName(const uint16_t *name, uint16_t *buffer, uint32_t size)
{
    char *path = path_of(name);
    struct stat st;
    int exists = stat(path, &st) == 0;
    free(path);
    if (!exists) { errno = ENOENT; return 0; }
    uint32_t n = 0;
    while (name[n]) n++;
    if (n >= size) return n + 1;
    for (uint32_t i = 0; i <= n; i++) buffer[i] = name[i];
    return n;
}

/* Nothing is told: there is no shell to notify. */
void SHChangeNotify(int change, uint32_t flags, const void *item, const void *other)
{
}

/* No association is ever found: HRESULT_FROM_WIN32(ERROR_NO_ASSOCIATION) with an empty result. */
int32_t AssocQueryString(uint32_t flags, uint32_t type, const uint16_t *association,
                         const uint16_t *verb, uint16_t *result, uint32_t *size)
{
    if (result && *size) result[0] = 0;
    *size = 0;
    return (int32_t)0x80070483;
}
