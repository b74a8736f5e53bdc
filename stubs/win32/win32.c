/*
 * Stand-in for the few Windows APIs (kernel32, ntdll, shell32, msi) that the bootstrapper
 * application, BootstrapperCore and DTF call. Built into libwin32.so by stubs/Burn's project;
 * the *.dll.config files beside the assemblies point Mono's dllmap at it.
 *
 * WIN32_STUB_WINDOWS_VERSION  "major.minor.build[.productType]", default 10.0.22631.1 (workstation)
 * WIN32_STUB_MSI_PRODUCTS     a text file, one installed product a line:
 *                             upgradeCode|productCode|name|version|Feature=State,Feature=State
 *                             (State: Absent, Local, Source or Advertised); none when unset
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

typedef uint16_t WCHAR;

/* ---- kernel32 ---- */

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

/* The process is never under WOW64; the native machine is this machine's architecture. */
int IsWow64Process2(void *process, uint16_t *processMachine, uint16_t *nativeMachine)
{
    struct utsname name;
    (void)process;
    if (uname(&name) != 0)
        return 0;
    *processMachine = 0;
    if (strcmp(name.machine, "x86_64") == 0)
        *nativeMachine = 0x8664;
    else if (strcmp(name.machine, "aarch64") == 0 || strcmp(name.machine, "arm64") == 0)
        *nativeMachine = 0xaa64;
    else if (strncmp(name.machine, "arm", 3) == 0)
        *nativeMachine = 0x01c0;
    else if (name.machine[0] == 'i' && strcmp(name.machine + 2, "86") == 0)
        *nativeMachine = 0x014c;
    else
        *nativeMachine = 0;
    return 1;
}

/* This host has no devices: every open fails with ERROR_FILE_NOT_FOUND, handed back as errno. */
intptr_t CreateFileW(const WCHAR *fileName, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, int32_t flags, void *templateFile)
{
    (void)fileName; (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)templateFile;
    errno = 2;
    return -1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

/* ---- ntdll ---- */

/* OSVERSIONINFOEX as Mono marshals it for CharSet.Auto: ANSI, so szCSDVersion is 128 bytes. */
struct OsVersionInfoEx
{
    int32_t size, major, minor, build, platformId;
    char csdVersion[128];
    uint16_t servicePackMajor, servicePackMinor, suiteMask;
    uint8_t productType, reserved;
};

int32_t RtlGetVersion(struct OsVersionInfoEx *info)
{
    int major = 10, minor = 0, build = 22631, productType = 1;
    const char *version = getenv("WIN32_STUB_WINDOWS_VERSION");
    if (version != NULL)
        sscanf(version, "%d.%d.%d.%d", &major, &minor, &build, &productType);
    info->major = major;
    info->minor = minor;
    info->build = build;
    info->platformId = 2;
    info->csdVersion[0] = '\0';
    info->servicePackMajor = info->servicePackMinor = info->suiteMask = 0;
    info->productType = (uint8_t)productType;
    info->reserved = 0;
    return 0;
}

/* ---- shell32 ---- */

static size_t wide_length(const WCHAR *text)
{
    size_t length = 0;
    while (text[length] != 0)
        length++;
    return length;
}

static int is_blank(WCHAR c)
{
    return c == ' ' || c == '\t';
}

/*
 * Splits by Windows' rules. The first argument is a program name: quotes only delimit it.
 * After it, 2n backslashes before a quote give n backslashes and the quote opens or closes a
 * quoted part, 2n+1 give n backslashes and a literal quote, other backslashes are literal, and
 * "" inside a quoted part is a literal quote. Arguments go to one block that LocalFree releases.
 */
WCHAR **CommandLineToArgvW(const WCHAR *commandLine, int32_t *argumentCount)
{
    size_t length = wide_length(commandLine), count = 0, i = 0, o = 0;
    /* Each argument takes at most its characters and a terminator, and needs one pointer. */
    WCHAR **argv = malloc((length + 1) * sizeof(WCHAR *) + (length + 1) * 2 * sizeof(WCHAR));
    WCHAR *out = (WCHAR *)(argv + length + 1);
    if (argv == NULL)
        return NULL;

    argv[count++] = out;
    if (commandLine[0] == '"')
    {
        for (i = 1; i < length && commandLine[i] != '"'; i++)
            out[o++] = commandLine[i];
        if (i < length)
            i++;
    }
    else
    {
        for (; i < length && !is_blank(commandLine[i]); i++)
            out[o++] = commandLine[i];
    }
    out[o++] = 0;

    for (;;)
    {
        int quoted = 0;
        while (i < length && is_blank(commandLine[i]))
            i++;
        if (i >= length)
            break;
        argv[count++] = out + o;
        while (i < length && (quoted || !is_blank(commandLine[i])))
        {
            if (commandLine[i] == '\\')
            {
                size_t backslashes = 0;
                while (i < length && commandLine[i] == '\\')
                {
                    backslashes++;
                    i++;
                }
                if (i < length && commandLine[i] == '"')
                {
                    for (size_t b = 0; b < backslashes / 2; b++)
                        out[o++] = '\\';
                    if (backslashes % 2 == 1)
                    {
                        out[o++] = '"';
                        i++;
                    }
                }
                else
                {
                    for (size_t b = 0; b < backslashes; b++)
                        out[o++] = '\\';
                }
            }
            else if (commandLine[i] == '"')
            {
                if (quoted && i + 1 < length && commandLine[i + 1] == '"')
                {
                    out[o++] = '"';
                    i += 2;
                }
                else
                {
                    quoted = !quoted;
                    i++;
                }
            }
            else
            {
                out[o++] = commandLine[i++];
            }
        }
        out[o++] = 0;
    }
    *argumentCount = (int32_t)count;
    return argv;
}

/* ---- msi ---- */

#define ERROR_SUCCESS 0
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

struct Product
{
    char upgradeCode[64], productCode[64], name[256], version[64], features[1024];
};

static void narrow(const WCHAR *text, char *out, size_t size)
{
    size_t i = 0;
    for (; text != NULL && text[i] != 0 && i + 1 < size; i++)
        out[i] = text[i] < 0x80 ? (char)text[i] : '?';
    out[i] = 0;
}

static void copy_field(char **cursor, char *out, size_t size)
{
    size_t length = strcspn(*cursor, "|\r\n");
    snprintf(out, size, "%.*s", (int)length, *cursor);
    *cursor += length;
    if (**cursor == '|')
        (*cursor)++;
}

/* Reads the index-th product that match() accepts; 0 when there is none. */
static int find_product(int (*match)(const struct Product *, const char *), const char *key,
                        unsigned index, struct Product *product)
{
    const char *path = getenv("WIN32_STUB_MSI_PRODUCTS");
    char line[2048];
    FILE *file;
    int found = 0;
    if (path == NULL || (file = fopen(path, "r")) == NULL)
        return 0;
    while (!found && fgets(line, sizeof line, file) != NULL)
    {
        char *cursor = line;
        if (line[0] == '\n' || line[0] == '#')
            continue;
        copy_field(&cursor, product->upgradeCode, sizeof product->upgradeCode);
        copy_field(&cursor, product->productCode, sizeof product->productCode);
        copy_field(&cursor, product->name, sizeof product->name);
        copy_field(&cursor, product->version, sizeof product->version);
        copy_field(&cursor, product->features, sizeof product->features);
        if (match(product, key) && index-- == 0)
            found = 1;
    }
    fclose(file);
    return found;
}

static int by_upgrade_code(const struct Product *product, const char *key)
{
    return strcasecmp(product->upgradeCode, key) == 0;
}

static int by_product_code(const struct Product *product, const char *key)
{
    return strcasecmp(product->productCode, key) == 0;
}

static void widen(const char *text, WCHAR *out)
{
    size_t i = 0;
    for (; text[i] != 0; i++)
        out[i] = (unsigned char)text[i];
    out[i] = 0;
}

uint32_t MsiEnumRelatedProductsW(const WCHAR *upgradeCode, uint32_t reserved, uint32_t index, WCHAR *productCode)
{
    char key[64];
    struct Product product;
    (void)reserved;
    narrow(upgradeCode, key, sizeof key);
    if (!find_product(by_upgrade_code, key, index, &product))
        return ERROR_NO_MORE_ITEMS;
    widen(product.productCode, productCode);
    return ERROR_SUCCESS;
}

uint32_t MsiGetProductInfoW(const WCHAR *productCode, const WCHAR *property, WCHAR *value, uint32_t *valueLength)
{
    char key[64], name[64];
    const char *text;
    struct Product product;
    size_t length;
    narrow(productCode, key, sizeof key);
    narrow(property, name, sizeof name);
    if (!find_product(by_product_code, key, 0, &product))
        return ERROR_UNKNOWN_PRODUCT;
    if (strcmp(name, "InstalledProductName") == 0 || strcmp(name, "ProductName") == 0)
        text = product.name;
    else if (strcmp(name, "VersionString") == 0)
        text = product.version;
    else
        return ERROR_UNKNOWN_PROPERTY;
    length = strlen(text);
    if (value == NULL || valueLength == NULL || *valueLength <= length)
    {
        if (valueLength != NULL)
            *valueLength = (uint32_t)length;
        return value == NULL ? ERROR_SUCCESS : ERROR_MORE_DATA;
    }
    widen(text, value);
    *valueLength = (uint32_t)length;
    return ERROR_SUCCESS;
}

/* Finds the index-th "Feature=State" pair of a product; NULL past the last one. */
static const char *feature_at(const struct Product *product, unsigned index, char *feature, size_t size)
{
    const char *cursor = product->features;
    while (*cursor != 0)
    {
        size_t length = strcspn(cursor, ",");
        const char *equals = memchr(cursor, '=', length);
        if (equals != NULL && index-- == 0)
        {
            snprintf(feature, size, "%.*s", (int)(equals - cursor), cursor);
            return equals + 1;
        }
        cursor += length;
        if (*cursor == ',')
            cursor++;
    }
    return NULL;
}

uint32_t MsiEnumFeaturesW(const WCHAR *productCode, uint32_t index, WCHAR *feature, WCHAR *parent)
{
    char key[64], name[128];
    struct Product product;
    narrow(productCode, key, sizeof key);
    if (!find_product(by_product_code, key, 0, &product))
        return ERROR_UNKNOWN_PRODUCT;
    if (feature_at(&product, index, name, sizeof name) == NULL)
        return ERROR_NO_MORE_ITEMS;
    widen(name, feature);
    if (parent != NULL)
        parent[0] = 0;
    return ERROR_SUCCESS;
}

/* INSTALLSTATE: -1 unknown, 1 advertised, 2 absent, 3 local, 4 source. */
int32_t MsiQueryFeatureStateW(const WCHAR *productCode, const WCHAR *featureName)
{
    char key[64], wanted[128], name[128];
    const char *state;
    struct Product product;
    unsigned index = 0;
    narrow(productCode, key, sizeof key);
    narrow(featureName, wanted, sizeof wanted);
    if (!find_product(by_product_code, key, 0, &product))
        return -1;
    while ((state = feature_at(&product, index++, name, sizeof name)) != NULL)
    {
        if (strcmp(name, wanted) != 0)
            continue;
        if (strncmp(state, "Local", 5) == 0)
            return 3;
        if (strncmp(state, "Absent", 6) == 0)
            return 2;
        if (strncmp(state, "Source", 6) == 0)
            return 4;
        if (strncmp(state, "Advertised", 10) == 0)
            return 1;
        return -1;
    }
    return -1;
}
