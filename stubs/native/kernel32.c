/* Stand-in for kernel32's WritePrivateProfileString and GetPrivateProfileString on Linux: reads and
 * writes INI files ([section] lines, key=value lines; names compare without case). The strings come
 * as UTF-16, as CharSet.Unicode marshals them; files are written as UTF-8. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>

typedef uint16_t wchar16;

static char *to_utf8(const wchar16 *s)
{
    size_t n = 0, i = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (; i < n; i++) {
        unsigned c = s[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

static char *to_path(const wchar16 *s)
{
    char *path = to_utf8(s), *p;
    for (p = path; *p; p++) if (*p == '\\') *p = '/';
    return path;
}

static char *trim(char *s)
{
    char *end;
    while (*s == ' ' || *s == '\t') s++;
    end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n')) *--end = 0;
    return s;
}

/* Reads the file into lines; returns the count. */
static int read_lines(const char *path, char ***lines)
{
    FILE *f = fopen(path, "r");
    char buf[4096];
    int n = 0;
    *lines = NULL;
    if (!f) return 0;
    while (fgets(buf, sizeof buf, f)) {
        *lines = realloc(*lines, sizeof(char *) * (n + 1));
        (*lines)[n++] = strdup(trim(buf));
    }
    fclose(f);
    return n;
}

static int is_section(const char *line, const char *sec)
{
    size_t len = strlen(sec);
    return line[0] == '[' && strncasecmp(line + 1, sec, len) == 0 && line[len + 1] == ']';
}

/* Returns the value part when the line sets key, else NULL. */
static char *key_value(char *line, const char *key)
{
    char *eq = strchr(line, '=');
    char name[4096];
    if (!eq || line[0] == '[' || line[0] == ';') return NULL;
    snprintf(name, sizeof name, "%.*s", (int)(eq - line), line);
    return strcasecmp(trim(name), key) == 0 ? eq + 1 : NULL;
}

long WritePrivateProfileString(const wchar16 *wsec, const wchar16 *wkey, const wchar16 *wval, const wchar16 *wpath)
{
    char *sec = to_utf8(wsec), *key = to_utf8(wkey), *val = wval ? to_utf8(wval) : NULL, *path = to_path(wpath);
    char **lines;
    int n = read_lines(path, &lines), i, in = 0, end = -1, found = -1;
    FILE *f;
    for (i = 0; i < n; i++) {
        if (lines[i][0] == '[') {
            if (in) break;
            in = is_section(lines[i], sec);
            if (in) end = i + 1;
        } else if (in) {
            if (lines[i][0]) end = i + 1;
            if (key_value(lines[i], key)) found = i;
        }
    }
    f = fopen(path, "w");
    if (!f) return 0;
    for (i = 0; i < n; i++) {
        if (i == found) {
            if (val) fprintf(f, "%s=%s\n", key, val);
        } else {
            fprintf(f, "%s\n", lines[i]);
        }
        if (i + 1 == end && found < 0 && val) fprintf(f, "%s=%s\n", key, val);
    }
    if (end < 0 && val) fprintf(f, "[%s]\n%s=%s\n", sec, key, val);
    fclose(f);
    return 1;
}

int GetPrivateProfileString(const wchar16 *wsec, const wchar16 *wkey, const wchar16 *wdef, wchar16 *ret, int size, const wchar16 *wpath)
{
    char *sec = to_utf8(wsec), *key = to_utf8(wkey), *path = to_path(wpath), *value = NULL;
    char **lines;
    int n = read_lines(path, &lines), i, in = 0, count = 0;
    for (i = 0; i < n && !value; i++) {
        if (lines[i][0] == '[') in = is_section(lines[i], sec);
        else if (in) value = key_value(lines[i], key);
    }
    if (value) {
        /* ASCII and two- or three-byte UTF-8 back to UTF-16. */
        unsigned char *p = (unsigned char *)trim(value);
        while (*p && count < size - 1) {
            if (*p < 0x80) ret[count++] = *p++;
            else if ((*p & 0xE0) == 0xC0) { ret[count++] = (wchar16)((p[0] & 0x1F) << 6 | (p[1] & 0x3F)); p += 2; }
            else { ret[count++] = (wchar16)((p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F)); p += 3; }
        }
    } else if (wdef) {
        while (wdef[count] && count < size - 1) { ret[count] = wdef[count]; count++; }
    }
    if (size > 0) ret[count] = 0;
    return count;
}
