/* Stand-in for the Windows host (user32, uxtheme, shlwapi, kernel32 exports the program imports), built as libwinstub.so for Mono. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <wctype.h>

typedef uint16_t WCHAR;

static int isdigitw(WCHAR c) { return c >= '0' && c <= '9'; }

/* Natural, case-insensitive order: digit runs compare by value. */
int StrCmpLogicalW(const WCHAR *a, const WCHAR *b)
{
    if (!a || !b) return a ? 1 : b ? -1 : 0;
    while (*a && *b) {
        if (isdigitw(*a) && isdigitw(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const WCHAR *ea = a, *eb = b;
            while (isdigitw(*ea)) ea++;
            while (isdigitw(*eb)) eb++;
            if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;
            for (; a < ea; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wint_t x = towlower(*a), y = towlower(*b);
        if (x != y) return x < y ? -1 : 1;
        a++, b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}

/* UTF-16 to a malloc'd UTF-8 string. */
static char *utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* Renames; an existing target is replaced only with MOVEFILE_REPLACE_EXISTING (1). */
int MoveFileExW(const WCHAR *from, const WCHAR *to, int flags)
{
    char *f = utf8(from), *t = utf8(to);
    struct stat st;
    int ok = 0;
    if (!f || !t) errno = ENOMEM;
    else if (!(flags & 1) && lstat(t, &st) == 0) errno = EEXIST;
    else ok = rename(f, t) == 0;
    free(f);
    free(t);
    return ok;
}

/* Windows-1252 bytes 0x80-0x9F; 0 where the code page has no character. */
static const WCHAR cp1252[32] = {
    0x20AC, 0, 0x201A, 0x0192, 0x201E, 0x2026, 0x2020, 0x2021, 0x02C6, 0x2030, 0x0160, 0x2039, 0x0152, 0, 0x017D, 0,
    0, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2013, 0x2014, 0x02DC, 0x2122, 0x0161, 0x203A, 0x0153, 0, 0x017E, 0x0178};

static int ansi(WCHAR c)
{
    if (c < 0x80 || (c >= 0xA0 && c <= 0xFF)) return c;
    for (int i = 0; i < 32; i++)
        if (cp1252[i] && cp1252[i] == c) return 0x80 + i;
    return -1;
}

/* CP_ACP taken as Windows-1252; the measuring call (no buffer) reports whether a default character was needed. */
int WideCharToMultiByte(unsigned cp, unsigned flags, const WCHAR *s, int len, char *buf, int size, const char *def, int *used)
{
    if (len < 0) for (len = 0; s[len++];);
    int any = 0;
    for (int i = 0; i < len; i++) {
        int b = ansi(s[i]);
        if (b < 0) any = 1, b = '?';
        if (buf && i < size) buf[i] = (char)b;
    }
    if (used) *used = any;
    return len;
}

int SetWindowTheme(void *h, const WCHAR *app, const WCHAR *ids) { return 0; }
void *SendMessage(void *h, int msg, void *w, void *l) { return NULL; }
void *SendMessageW(void *h, int msg, void *w, void *l) { return NULL; }
int GetWindowLong(void *h, int idx) { return 0; }
int SetWindowLong(void *h, int idx, int v) { return 0; }
int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned f) { return 1; }
int EnableWindow(void *h, int enable) { return 0; }
void *GetForegroundWindow(void) { return NULL; }
int ReleaseCapture(void) { return 1; }
int SetLayeredWindowAttributes(void *h, unsigned key, unsigned char alpha, unsigned flags) { return 1; }
