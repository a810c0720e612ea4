/*
 * STAND-IN for kernel32.dll's profile calls, GetPrivateProfileInt and WritePrivateProfileString
 * (see README): real INI reading and writing, section and key names in any
 * case; the write creates a missing file, section or key. Built as libkernel32.so; the library's
 * FIRCoreWrapper.dll.config maps kernel32.dll to it under Mono. Strings arrive as UTF-8.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_LINES 4096
#define LINE_SIZE 1024

static char lines[MAX_LINES][LINE_SIZE];

static int read_lines(const char *file)
{
    int n = 0;
    FILE *f = fopen(file, "r");
    if (!f)
        return 0;
    while (n < MAX_LINES && fgets(lines[n], LINE_SIZE, f))
        lines[n][strcspn(lines[n], "\r\n")] = 0, n++;
    fclose(f);
    return n;
}

static char *trim(char *s)
{
    char *end;
    while (*s == ' ' || *s == '\t')
        s++;
    end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t'))
        *--end = 0;
    return s;
}

/* 1 when the line is "[section]", ignoring case and blanks. */
static int is_section(const char *line, const char *section)
{
    char copy[LINE_SIZE], *s, *close;
    snprintf(copy, sizeof copy, "%s", line);
    s = trim(copy);
    if (*s != '[' || !(close = strchr(s, ']')))
        return 0;
    *close = 0;
    return strcasecmp(trim(s + 1), section) == 0;
}

/* The value when the line is "key=value" for this key, else NULL; value points into copy. */
static char *key_value(const char *line, const char *key, char *copy)
{
    char *eq;
    snprintf(copy, LINE_SIZE, "%s", line);
    if (!(eq = strchr(copy, '=')))
        return NULL;
    *eq = 0;
    return strcasecmp(trim(copy), key) == 0 ? trim(eq + 1) : NULL;
}

int GetPrivateProfileInt(const char *section, const char *key, int defaultValue, const char *file)
{
    char copy[LINE_SIZE], *value;
    int n = read_lines(file), in_section = 0;
    for (int i = 0; i < n; i++) {
        if (*trim(lines[i]) == '[')
            in_section = is_section(lines[i], section);
        else if (in_section && (value = key_value(lines[i], key, copy)) != NULL)
            return atoi(value);
    }
    return defaultValue;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char copy[LINE_SIZE];
    int n = read_lines(file), in_section = 0, section_end = -1, found = 0;
    FILE *f;
    for (int i = 0; i < n && !found; i++) {
        if (*trim(lines[i]) == '[') {
            if (in_section)
                break;
            in_section = is_section(lines[i], section);
            if (in_section)
                section_end = i + 1;
        } else if (in_section) {
            if (key_value(lines[i], key, copy)) {
                snprintf(lines[i], LINE_SIZE, "%s=%s", key, value);
                found = 1;
            } else if (trim(lines[i])[0])
                section_end = i + 1;
        }
    }
    if (!found && n + 2 > MAX_LINES)
        return 0;
    if (!found && section_end < 0) {
        snprintf(lines[n++], LINE_SIZE, "[%s]", section);
        section_end = n;
    }
    if (!found) {
        memmove(lines[section_end + 1], lines[section_end], (size_t)(n - section_end) * LINE_SIZE);
        snprintf(lines[section_end], LINE_SIZE, "%s=%s", key, value);
        n++;
    }
    if (!(f = fopen(file, "w")))
        return 0;
    for (int i = 0; i < n; i++)
        fprintf(f, "%s\r\n", lines[i]);
    return fclose(f) == 0;
}
