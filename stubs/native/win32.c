/* Stand-in for the Windows API calls that AlnoTec's engine makes through DllImport, so its tests
 * run on Linux: kernel32's CreateHardLink, CreateFileW and GetPrivateProfileIntW and shell32's
 * SHGetKnownFolderPath, each doing the real work with Linux calls. The test project builds this
 * file with gcc into kernel32.dll and shell32.dll beside the test assembly.
 * Strings arrive as UTF-16; failures leave errno set, which .NET reports as the last error. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <uchar.h>
#include <unistd.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } guid;

/* UTF-16 to a malloc'd UTF-8 string; NULL for a null or malformed string. */
static char *utf8(const char16_t *s)
{
    size_t n = 0;
    if (!s) { errno = EINVAL; return NULL; }
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000) { free(out); errno = EINVAL; return NULL; }
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to a malloc'd UTF-16 string, as CoTaskMemAlloc would give it (.NET frees it with free). */
static char16_t *utf16(const char *s)
{
    size_t n = strlen(s);
    char16_t *out = malloc((n + 1) * sizeof(char16_t)), *p = out;
    if (!out) return NULL;
    for (const unsigned char *u = (const unsigned char *)s; *u; ) {
        uint32_t c = *u++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*u & 0xC0) == 0x80; more--) c = c << 6 | (*u++ & 63);
        if (more) c = 0xFFFD;
        if (c >= 0x10000) { *p++ = 0xD800 + ((c - 0x10000) >> 10); *p++ = 0xDC00 + (c & 0x3FF); }
        else *p++ = c;
    }
    *p = 0;
    return out;
}

/* kernel32 CreateHardLink(W), under the name OutputFinalizer imports (.NET on Linux adds no W):
 * a second name for an existing file; fails if the new name exists. */
int CreateHardLink(const char16_t *newName, const char16_t *existingName, void *reserved)
{
    (void)reserved;
    char *to = utf8(newName), *from = utf8(existingName);
    int ok = to && from && link(from, to) == 0, error = errno;
    free(to); free(from);
    errno = error;
    return ok;
}

/* kernel32 CreateFileW: returns a file descriptor, which .NET's SafeFileHandle holds on Linux,
 * or -1. Linux has no share modes, so share is not enforced. A directory opens only with
 * FILE_FLAG_BACKUP_SEMANTICS; FILE_FLAG_OPEN_REPARSE_POINT opens a symbolic link itself. */
intptr_t CreateFileW(const char16_t *name, uint32_t access, uint32_t share, void *security,
    uint32_t disposition, uint32_t flags, void *templateFile)
{
    (void)share; (void)security; (void)templateFile;
    static const int creation[] = { -1, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    int read = (access & 0x80000001u) != 0, write = (access & 0x40000006u) != 0;
    if (disposition < 1 || disposition > 5) { errno = EINVAL; return -1; }
    int mode = (write ? (read ? O_RDWR : O_WRONLY) : O_RDONLY) | creation[disposition] | O_CLOEXEC;
    if (flags & 0x00200000u) mode |= O_NOFOLLOW;
    char *path = utf8(name);
    if (!path) return -1;
    int fd = open(path, mode, 0666);
    if (fd < 0 && errno == ELOOP && (flags & 0x00200000u) && !write)
        fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
    int error = errno;
    free(path);
    struct stat st;
    if (fd >= 0 && !(flags & 0x02000000u) && fstat(fd, &st) == 0 && S_ISDIR(st.st_mode)) {
        close(fd); fd = -1; error = EACCES;
    }
    errno = error;
    return fd;
}

/* Compares a UTF-16 name with UTF-8 text, ignoring ASCII case, as the ini lookup does. */
static int same(const char *text, const char16_t *name)
{
    char *n = utf8(name);
    int equal = n && strcasecmp(text, n) == 0;
    free(n);
    return equal;
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n')) *--end = 0;
    return s;
}

/* kernel32 GetPrivateProfileIntW: reads key in [section] of an ini file (ANSI/UTF-8 or UTF-16LE
 * with its byte order mark) as an integer: optional sign, then 0x, 0o or 0b or decimal digits up
 * to the first other character. A missing file, section or key, or an empty value, gives
 * fallback. */
uint32_t GetPrivateProfileIntW(const char16_t *section, const char16_t *key, int32_t fallback,
    const char16_t *fileName)
{
    char *path = utf8(fileName);
    FILE *file = path ? fopen(path, "rb") : NULL;
    free(path);
    if (!file) return fallback;
    char *data = NULL; size_t size = 0, cap = 0, got;
    do {
        if (size + 4096 > cap && !(data = realloc(data, cap = size + 65536))) { fclose(file); return fallback; }
        size += got = fread(data + size, 1, 4096, file);
    } while (got);
    fclose(file);
    data[size] = data[size + 1] = 0;
    char *text = data, *owned = NULL;
    if (size >= 2 && (unsigned char)data[0] == 0xFF && (unsigned char)data[1] == 0xFE) {
        char16_t *wide = malloc(size);
        if (wide) { memcpy(wide, data + 2, size - 2); wide[(size - 2) / 2] = 0; owned = utf8(wide); }
        free(wide);
        text = owned ? owned : "";
    } else if (size >= 3 && memcmp(data, "\xEF\xBB\xBF", 3) == 0) text += 3;
    int inSection = 0; char *value = NULL;
    for (char *line = strtok(text, "\n"); line && !value; line = strtok(NULL, "\n")) {
        line = trim(line);
        char *close = strrchr(line, ']'), *equal = strchr(line, '=');
        if (*line == '[' && close) { *close = 0; inSection = same(trim(line + 1), section); }
        else if (inSection && equal) { *equal = 0; if (same(trim(line), key)) value = trim(equal + 1); }
    }
    uint32_t result = fallback;
    if (value && *value) {
        size_t n = strlen(value);
        if (n >= 2 && (*value == '"' || *value == '\'') && value[n - 1] == *value) { value[n - 1] = 0; value++; }
        int negative = *value == '-', base = 10; uint32_t number = 0;
        if (*value == '-' || *value == '+') value++;
        if (value[0] == '0' && (value[1] == 'x' || value[1] == 'X')) { base = 16; value += 2; }
        else if (value[0] == '0' && (value[1] == 'o' || value[1] == 'O')) { base = 8; value += 2; }
        else if (value[0] == '0' && (value[1] == 'b' || value[1] == 'B')) { base = 2; value += 2; }
        for (;; value++) {
            int digit = *value >= '0' && *value <= '9' ? *value - '0'
                : (*value | 32) >= 'a' && (*value | 32) <= 'f' ? (*value | 32) - 'a' + 10 : 99;
            if (digit >= base) break;
            number = number * base + digit;
        }
        result = negative ? 0u - number : number;
    }
    free(owned);
    free(data);
    return result;
}

/* shell32 SHGetKnownFolderPath for FOLDERID_Downloads: the XDG download folder
 * (XDG_DOWNLOAD_DIR in user-dirs.dirs), else $HOME/Downloads, as a string the caller frees. */
int32_t SHGetKnownFolderPath(const guid *id, uint32_t flags, void *token, char16_t **path)
{
    (void)flags; (void)token;
    static const guid downloads = { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };
    *path = NULL;
    const char *home = getenv("HOME");
    if (!id || memcmp(id, &downloads, sizeof(guid)) != 0 || !home || !*home) return (int32_t)0x80070057; /* E_INVALIDARG */
    char config[4096], line[4096], folder[4096];
    const char *xdg = getenv("XDG_CONFIG_HOME");
    if (xdg && *xdg) snprintf(config, sizeof config, "%s/user-dirs.dirs", xdg);
    else snprintf(config, sizeof config, "%s/.config/user-dirs.dirs", home);
    snprintf(folder, sizeof folder, "%s/Downloads", home);
    FILE *file = fopen(config, "r");
    while (file && fgets(line, sizeof line, file)) {
        char *value = trim(line), *end;
        if (strncmp(value, "XDG_DOWNLOAD_DIR=\"", 18) != 0 || !(end = strrchr(value += 18, '"'))) continue;
        *end = 0;
        if (strncmp(value, "$HOME", 5) == 0) snprintf(folder, sizeof folder, "%s%s", home, value + 5);
        else if (*value == '/') snprintf(folder, sizeof folder, "%s", value);
    }
    if (file) fclose(file);
    return (*path = utf16(folder)) ? 0 : (int32_t)0x8007000E; /* E_OUTOFMEMORY */
}
