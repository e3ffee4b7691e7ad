/* Stand-in for msi.dll (Windows Installer, the host), which can't be had off Windows; not Windows Installer itself.
   It holds one install session in memory: its properties, its records, and its log messages, written to standard
   output. The installed products come from the text file named by the environment variable MSI_PRODUCTS, one a line,
   tab-separated: ProductCode, UpgradeCode, install state, InstalledProductName, VersionString.
   Strings are UTF-16, as the W functions of msi.dll take them; the file is UTF-8. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wch;

enum { NoError = 0, ErrorInvalidHandle = 6, ErrorInvalidParameter = 87, ErrorMoreData = 234, ErrorNoMoreItems = 259,
       ErrorUnknownProduct = 1605, ErrorUnknownProperty = 1608, MaxRecords = 256, FirstRecord = 16 };

typedef struct { int used; unsigned count; wch **fields; } Record;

static wch **names, **values;
static int propertyCount;
static Record records[MaxRecords];

static size_t wlen(const wch *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static wch *wdup(const wch *s)
{
    size_t n = wlen(s);
    wch *copy = malloc((n + 1) * sizeof(wch));
    if (n) memcpy(copy, s, n * sizeof(wch));
    copy[n] = 0;
    return copy;
}

/* UTF-16 to UTF-8, for the log and for comparing with the products file. */
static char *narrow(const wch *s)
{
    char *out = malloc(3 * wlen(s) + 1), *p = out;
    for (; s && *s; s++)
    {
        if (*s < 0x80) *p++ = (char)*s;
        else if (*s < 0x800) { *p++ = (char)(0xC0 | *s >> 6); *p++ = (char)(0x80 | (*s & 0x3F)); }
        else { *p++ = (char)(0xE0 | *s >> 12); *p++ = (char)(0x80 | (*s >> 6 & 0x3F)); *p++ = (char)(0x80 | (*s & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16, for the values read from the products file. */
static wch *widen(const char *s)
{
    wch *out = malloc((strlen(s) + 1) * sizeof(wch)), *p = out;
    const unsigned char *b = (const unsigned char *)s;
    while (*b)
    {
        if (*b < 0x80) *p++ = *b++;
        else if (*b < 0xE0 && b[1]) { *p++ = (wch)((b[0] & 0x1F) << 6 | (b[1] & 0x3F)); b += 2; }
        else if (b[1] && b[2]) { *p++ = (wch)((b[0] & 0x0F) << 12 | (b[1] & 0x3F) << 6 | (b[2] & 0x3F)); b += 3; }
        else break;
    }
    *p = 0;
    return out;
}

/* Copies a value as Windows Installer does: *count is the buffer's size in characters with its terminator on entry,
   and the value's length without it on return. */
static unsigned copyOut(const wch *value, wch *buf, unsigned *count)
{
    size_t n = wlen(value);
    if (!buf || !count || n + 1 > *count)
    {
        if (count) *count = (unsigned)n;
        return ErrorMoreData;
    }
    memcpy(buf, value, n * sizeof(wch));
    buf[n] = 0;
    *count = (unsigned)n;
    return NoError;
}

static int findProperty(const wch *name)
{
    for (int i = 0; i < propertyCount; i++)
    {
        if (wlen(names[i]) == wlen(name) && !memcmp(names[i], name, wlen(name) * sizeof(wch))) return i;
    }
    return -1;
}

int MsiGetMode(unsigned session, int mode) { return 0; }

unsigned MsiGetPropertyW(unsigned session, const wch *name, wch *buf, unsigned *count)
{
    int i = findProperty(name);
    return copyOut(i < 0 ? NULL : values[i], buf, count);
}

unsigned MsiSetPropertyW(unsigned session, const wch *name, const wch *value)
{
    if (!name) return ErrorInvalidParameter;
    int i = findProperty(name);
    if (i < 0)
    {
        i = propertyCount++;
        names = realloc(names, propertyCount * sizeof(wch *));
        values = realloc(values, propertyCount * sizeof(wch *));
        names[i] = wdup(name);
    }
    else free(values[i]);
    values[i] = wdup(value);
    return NoError;
}

static Record *record(unsigned handle)
{
    return handle >= FirstRecord && handle < FirstRecord + MaxRecords && records[handle - FirstRecord].used
        ? &records[handle - FirstRecord] : NULL;
}

unsigned MsiCreateRecord(unsigned count)
{
    for (int i = 0; i < MaxRecords; i++)
    {
        if (!records[i].used)
        {
            records[i] = (Record){ 1, count, calloc(count + 1, sizeof(wch *)) };
            return FirstRecord + i;
        }
    }
    return 0;
}

unsigned MsiRecordGetFieldCount(unsigned handle)
{
    Record *r = record(handle);
    return r ? r->count : (unsigned)-1;
}

unsigned MsiRecordSetStringW(unsigned handle, unsigned field, const wch *value)
{
    Record *r = record(handle);
    if (!r) return ErrorInvalidHandle;
    if (field > r->count) return ErrorInvalidParameter;
    free(r->fields[field]);
    r->fields[field] = wdup(value);
    return NoError;
}

unsigned MsiCloseHandle(unsigned handle)
{
    Record *r = record(handle);
    if (r)
    {
        for (unsigned i = 0; i <= r->count; i++) free(r->fields[i]);
        free(r->fields);
        r->used = 0;
    }
    return NoError;
}

/* The install log: field 0 of the record, one line. */
int MsiProcessMessage(unsigned session, int type, unsigned handle)
{
    Record *r = record(handle);
    if (!r) return -1;
    char *line = narrow(r->fields[0]);
    printf("%s\n", line);
    fflush(stdout);
    free(line);
    return 1;
}

/* Finds the index-th product of MSI_PRODUCTS whose column (0 ProductCode, 1 UpgradeCode) is key, without regard to
   case, and splits its line into fields; answers 0 when there is none. */
static int findProduct(int column, const wch *key, unsigned index, char *fields[5], char **line)
{
    const char *path = getenv("MSI_PRODUCTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char *wanted = narrow(key);
    size_t size = 0;
    int found = 0;
    *line = NULL;
    while (file && !found && getline(line, &size, file) >= 0)
    {
        (*line)[strcspn(*line, "\r\n")] = 0;
        char *rest = *line;
        for (int i = 0; i < 5; i++) fields[i] = rest ? strsep(&rest, "\t") : "";
        found = !strcasecmp(fields[column], wanted) && index-- == 0;
    }
    if (file) fclose(file);
    free(wanted);
    return found;
}

static int isBracedGuid(const wch *s)
{
    for (int i = 0; i < 38; i++)
    {
        wch c = s[i];
        int ok = i == 0 ? c == '{' : i == 37 ? c == '}' : i == 9 || i == 14 || i == 19 || i == 24 ? c == '-'
               : c < 0x80 && isxdigit(c);
        if (!ok) return 0;
    }
    return s[38] == 0;
}

unsigned MsiEnumRelatedProductsW(const wch *upgradeCode, unsigned reserved, unsigned index, wch *productBuf)
{
    if (!upgradeCode || !isBracedGuid(upgradeCode) || reserved || !productBuf) return ErrorInvalidParameter;
    char *fields[5], *line;
    int found = findProduct(1, upgradeCode, index, fields, &line);
    if (found)
    {
        wch *code = widen(fields[0]);
        unsigned count = 39;
        copyOut(code, productBuf, &count);
        free(code);
    }
    free(line);
    return found ? NoError : ErrorNoMoreItems;
}

int MsiQueryProductStateW(const wch *product)
{
    char *fields[5], *line;
    int state = findProduct(0, product, 0, fields, &line) ? atoi(fields[2]) : -1;
    free(line);
    return state;
}

unsigned MsiGetProductInfoW(const wch *product, const wch *property, wch *buf, unsigned *count)
{
    char *fields[5], *line, *name = narrow(property);
    int column = !strcmp(name, "InstalledProductName") ? 3 : !strcmp(name, "VersionString") ? 4 : -1;
    unsigned result = ErrorUnknownProduct;
    free(name);
    if (findProduct(0, product, 0, fields, &line))
    {
        result = ErrorUnknownProperty;
        if (column >= 0)
        {
            wch *value = widen(fields[column]);
            result = copyOut(value, buf, count);
            free(value);
        }
    }
    free(line);
    return result;
}
