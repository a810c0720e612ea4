/*
 * STAND-IN for FIRCore.dll, the product's native core (disk formatting, WIM apply, BCD), which
 * cannot be had here (see README). Built as libFIRCore.so beside the
 * assemblies. Only the exports that CoreRecoveryWrapper calls: strings arrive as UTF-16, bool is a
 * 4-byte int, progress callbacks are void (*)(int). The answers come from machine.txt in the current
 * folder and from the files given; the disk and image calls check that what they get exists, report
 * progress and return the result, changing no file and no machine.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef void (*progress_callback)(int);

static char log_file[4096];

/* UTF-16 to UTF-8, at most count units (all when count < 0). */
static char *utf8(const uint16_t *text, int count, char *out, size_t size)
{
    size_t n = 0;
    out[0] = 0;
    if (!text)
        return NULL;
    for (int i = 0; text[i] && (count < 0 || i < count) && n + 4 < size; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return out;
}

static void log_line(const char *format, ...)
{
    FILE *f;
    va_list args;
    if (!log_file[0] || !(f = fopen(log_file, "a")))
        return;
    fprintf(f, "%ld ", (long)time(NULL));
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    fputc('\n', f);
    fclose(f);
}

/* Value of key in a machine.txt line ("kind Key=Value Key="a b" ..."), 1 when found. */
static int field(const char *line, const char *key, char *out, size_t size)
{
    size_t len = strlen(key);
    for (const char *p = line; (p = strchr(p, ' ')) != NULL;) {
        p++;
        if (strncasecmp(p, key, len) == 0 && p[len] == '=') {
            size_t n = 0;
            int quoted = 0;
            for (p += len + 1; *p && *p != '\n' && *p != '\r' && (quoted || *p != ' '); p++) {
                if (*p == '"')
                    quoted = !quoted;
                else if (n + 1 < size)
                    out[n++] = *p;
            }
            out[n] = 0;
            return 1;
        }
    }
    return 0;
}

/* First machine.txt line of a kind whose key has the value (any line of the kind when key is NULL). */
static int find_line(const char *kind, const char *key, const char *value, char *line, size_t size)
{
    char found[256];
    size_t len = strlen(kind);
    FILE *f = fopen("machine.txt", "r");
    if (!f)
        return 0;
    while (fgets(line, (int)size, f)) {
        if (strncasecmp(line, kind, len) == 0 && line[len] == ' '
            && (!key || (field(line, key, found, sizeof found) && strcasecmp(found, value) == 0))) {
            fclose(f);
            return 1;
        }
    }
    fclose(f);
    return 0;
}

/* The partition line holding the letter of a drive such as "T:\" or "\\?\T:". */
static int drive_line(const char *drive, char *line, size_t size)
{
    char letter[2] = { 0, 0 };
    if (!drive || !drive[0])
        return 0;
    letter[0] = strncmp(drive, "\\\\?\\", 4) == 0 ? drive[4] : drive[0];
    return find_line("partition", "Letter", letter, line, size);
}

static int disk_exists(int disk)
{
    char line[1024], index[16];
    snprintf(index, sizeof index, "%d", disk);
    return find_line("disk", "Index", index, line, sizeof line);
}

static int is_dir(const char *path)
{
    struct stat st;
    return path && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Reads the 208-byte WIM header; 1 when the file is a WIM. */
static int wim_header(const char *file, unsigned char header[208])
{
    FILE *f = file ? fopen(file, "rb") : NULL;
    int ok;
    if (!f)
        return 0;
    ok = fread(header, 1, 208, f) == 208 && memcmp(header, "MSWIM\0\0\0", 8) == 0;
    fclose(f);
    return ok;
}

/* 1 when the image file is a WIM and, for a split image, every part installN.swm is one too. */
static int image_ok(const char *file, int totalParts)
{
    char part[4096];
    unsigned char h[208];
    size_t len = strlen(file);
    if (!wim_header(file, h))
        return 0;
    for (int i = 2; i <= totalParts && len > 4 && strcasecmp(file + len - 4, ".swm") == 0; i++) {
        snprintf(part, sizeof part, "%.*s%d.swm", (int)(len - 4), file, i);
        if (!wim_header(part, h))
            return 0;
    }
    return 1;
}

/* Logs the call and its result, reporting progress when the call succeeds. */
static int finish(const char *call, int ok, progress_callback progress)
{
    log_line("%s: %s", call, ok ? "done" : "failed");
    if (ok && progress) {
        progress(50);
        progress(100);
    }
    return ok;
}

int InitFIRLog(const uint16_t *folder, int count)
{
    char path[4000], part[4000];
    FILE *f;
    if (!utf8(folder, count, path, sizeof path) || !path[0])
        return 0;
    for (char *p = path; (p = strchr(p + 1, '/')) != NULL;) {
        snprintf(part, sizeof part, "%.*s", (int)(p - path), path);
        mkdir(part, 0755);
    }
    mkdir(path, 0755);
    snprintf(log_file, sizeof log_file, "%s/FIRCore.log", path);
    if (!(f = fopen(log_file, "a"))) {
        log_file[0] = 0;
        return 0;
    }
    fclose(f);
    log_line("InitFIRLog: %s", path);
    return 1;
}

int IsDell(void)
{
    char line[1024], manufacturer[256] = "";
    int ok = find_line("computer", NULL, NULL, line, sizeof line) && field(line, "Manufacturer", manufacturer, sizeof manufacturer)
             && strncasecmp(manufacturer, "Dell", 4) == 0;
    log_line("IsDell: %s -> %d", manufacturer, ok);
    return ok;
}

int GetImageCount(const uint16_t *file)
{
    char path[4096];
    unsigned char h[208];
    int count = wim_header(utf8(file, -1, path, sizeof path), h) ? (int)(h[44] | h[45] << 8 | h[46] << 16 | (uint32_t)h[47] << 24) : 0;
    log_line("GetImageCount: %s -> %d", path, count);
    return count;
}

int GetImageTotalParts(const uint16_t *file)
{
    char path[4096];
    unsigned char h[208];
    int parts = wim_header(utf8(file, -1, path, sizeof path), h) ? h[42] | h[43] << 8 : 0;
    log_line("GetImageTotalParts: %s -> %d", path, parts);
    return parts;
}

/* Index of the fixed (non-USB) disk holding the drive "\\?\X:", else -1. */
int GetSystemDisk(const uint16_t *os)
{
    char drive[64], line[1024], disk[16] = "", interface[64] = "";
    int index = -1;
    if (drive_line(utf8(os, -1, drive, sizeof drive), line, sizeof line) && field(line, "Disk", disk, sizeof disk)
        && find_line("disk", "Index", disk, line, sizeof line)) {
        field(line, "InterfaceType", interface, sizeof interface);
        if (strcasecmp(interface, "USB") != 0)
            index = atoi(disk);
    }
    log_line("GetSystemDisk: %s -> %d", drive, index);
    return index;
}

int BMR_FormatDisk(const uint16_t *source, int disk, const uint16_t *imageDir)
{
    char s[64], d[4096], line[1024];
    return finish("BMR_FormatDisk", drive_line(utf8(source, -1, s, sizeof s), line, sizeof line) && disk_exists(disk)
                  && is_dir(utf8(imageDir, -1, d, sizeof d)), NULL);
}

int BMR_OsRecoveryDir(const uint16_t *os, int disk, const uint16_t *imageDir)
{
    char d[4096];
    return finish("BMR_OsRecoveryDir", disk_exists(disk) && is_dir(utf8(imageDir, -1, d, sizeof d)), NULL);
}

int bBMR_MainBcdCommands(void)
{
    return finish("bBMR_MainBcdCommands", 1, NULL);
}

int bBMR_EnableWinRE(void)
{
    return finish("bBMR_EnableWinRE", 1, NULL);
}

/* The content calls that read from the source drive (and, where given, the image folder). */
static int content(const char *call, const uint16_t *source, const uint16_t *imageDir, progress_callback progress)
{
    char s[64], d[4096], line[1024];
    return finish(call, drive_line(utf8(source, -1, s, sizeof s), line, sizeof line)
                  && (!imageDir || is_dir(utf8(imageDir, -1, d, sizeof d))), progress);
}

int bBMR_DellEfiWim(const uint16_t *source, progress_callback progress)
{
    return content("bBMR_DellEfiWim", source, NULL, progress);
}

int bBMR_EspContent(const uint16_t *os, const uint16_t *esp, const uint16_t *source, progress_callback progress)
{
    return content("bBMR_EspContent", source, NULL, progress);
}

int bBMR_RpContent(const uint16_t *source, progress_callback progress)
{
    return content("bBMR_RpContent", source, NULL, progress);
}

int bBMR_ImageContent(const uint16_t *source, const uint16_t *imageDir, progress_callback progress)
{
    return content("bBMR_ImageContent", source, imageDir, progress);
}

int bBMR_ExcContent(const uint16_t *source, const uint16_t *imageDir, progress_callback progress)
{
    return content("bBMR_ExcContent", source, imageDir, progress);
}

int bBMR_OsContent(const uint16_t *imageFile, int totalParts, progress_callback progress)
{
    char f[4096];
    return finish("bBMR_OsContent", utf8(imageFile, -1, f, sizeof f) && image_ok(f, totalParts), progress);
}

int OsContent(const uint16_t *os, const uint16_t *imageFile, int totalParts, progress_callback progress)
{
    char o[64], f[4096], line[1024];
    return finish("OsContent", drive_line(utf8(os, -1, o, sizeof o), line, sizeof line)
                  && utf8(imageFile, -1, f, sizeof f) && image_ok(f, totalParts), progress);
}

int CreateAnsiFile(const uint16_t *fileName, const uint16_t *firstLine)
{
    char name[4096], text[65536];
    FILE *f = fopen(utf8(fileName, -1, name, sizeof name), "w");
    if (!f)
        return finish("CreateAnsiFile", 0, NULL);
    fputs(utf8(firstLine, -1, text, sizeof text) ? text : "", f);
    return finish("CreateAnsiFile", fclose(f) == 0, NULL);
}

/* A number made from where the volume lies on its disk; 0 for an unknown drive. */
int dwGetVolumeSerialNumber(const uint16_t *drive)
{
    char d[64], line[1024], disk[32] = "0", number[32] = "0", offset[32] = "0";
    if (!drive_line(utf8(drive, -1, d, sizeof d), line, sizeof line))
        return 0;
    field(line, "Disk", disk, sizeof disk);
    field(line, "Number", number, sizeof number);
    field(line, "Offset", offset, sizeof offset);
    return (int)((uint32_t)atoi(disk) << 24 ^ (uint32_t)atoi(number) << 16 ^ (uint32_t)(strtoull(offset, NULL, 10) >> 20));
}

/* This machine's RAM in GB. */
int GetTotalRAM(void)
{
    return (int)((unsigned long long)sysconf(_SC_PHYS_PAGES) * (unsigned long long)sysconf(_SC_PAGESIZE) >> 30);
}
