/* Stand-in for the three Windows registry calls of advapi32.dll that RegistryOverridePredefKey declares,
 * built as libadvapi32.so for Mono where the OS is not Windows. A key is a folder in the store of Mono's
 * Microsoft.Win32.Registry ($HOME/.mono/registry/CurrentUser for HKEY_CURRENT_USER, /etc/mono/registry/<root>
 * for the other roots, subkey names lower-cased). A handle is the key's full name in UTF-16, such as
 * HKEY_CURRENT_USER\SOFTWARE\Vendor, which the stand-in of RegistrationServices reads. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <wctype.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_OUTOFMEMORY 14
#define REG_CREATED_NEW_KEY 1
#define REG_OPENED_EXISTING_KEY 2

static const char *rootNames[] = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS" };
static const char *rootFolders[] = { "ClassesRoot", "CurrentUser", "LocalMachine", "Users" };
/* The key each predefined root is overridden with, by name; NULL for the real root. */
static uint16_t *overrides[4];

static int RootIndex(uintptr_t key)
{
    return key >= 0x80000000u && key <= 0x80000003u ? (int)(key - 0x80000000u) : -1;
}

static size_t Length(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

/* Makes the folder of a key named under one of the roots, and its parents; returns 0 or errno. */
static int MakeFolder(const uint16_t *name, int root, uint32_t *disposition)
{
    const char *home = getenv("HOME");
    char *path = malloc((home ? strlen(home) : 0) + 64 + 3 * Length(name));
    if (!path)
        return ERROR_OUTOFMEMORY;
    if (root == 1)
        sprintf(path, "%s/.mono/registry/CurrentUser", home ? home : "");
    else
        sprintf(path, "/etc/mono/registry/%s", rootFolders[root]);
    char *p = path + strlen(path);
    for (const uint16_t *c = name + strlen(rootNames[root]); *c; c++)
    {
        uint16_t ch = *c == '\\' ? '/' : (uint16_t)towlower(*c);
        if (ch < 0x80)
            *p++ = (char)ch;
        else if (ch < 0x800)
        {
            *p++ = (char)(0xC0 | ch >> 6);
            *p++ = (char)(0x80 | (ch & 0x3F));
        }
        else
        {
            *p++ = (char)(0xE0 | ch >> 12);
            *p++ = (char)(0x80 | (ch >> 6 & 0x3F));
            *p++ = (char)(0x80 | (ch & 0x3F));
        }
    }
    *p = 0;
    struct stat st;
    *disposition = stat(path, &st) == 0 ? REG_OPENED_EXISTING_KEY : REG_CREATED_NEW_KEY;
    int result = 0;
    for (p = path + 1; ; p++)
    {
        if (*p != '/' && *p)
            continue;
        char c = *p;
        *p = 0;
        if (mkdir(path, 0755) != 0 && errno != EEXIST)
            result = errno;
        *p = c;
        if (result || !c)
            break;
    }
    free(path);
    return result;
}

int RegCreateKeyExW(uintptr_t key, const uint16_t *subkey, uint32_t reserved, const uint16_t *className, uint32_t options,
                    uint32_t desiredSam, uint32_t securityAttributes, uint16_t **openedKey, uint32_t *disposition)
{
    int root = RootIndex(key);
    const uint16_t *parent = root < 0 ? (const uint16_t *)key : overrides[root];
    size_t n = 0, parentLength = Length(parent), subkeyLength = Length(subkey);
    uint16_t *name = malloc((strlen(rootNames[2]) + parentLength + subkeyLength + 2) * sizeof(uint16_t));
    if (!name)
        return ERROR_OUTOFMEMORY;
    if (parent)
        memcpy(name, parent, parentLength * sizeof(uint16_t)), n = parentLength;
    else
        for (const char *c = rootNames[root]; *c; c++)
            name[n++] = (uint16_t)*c;
    name[n++] = '\\';
    for (size_t i = 0; i < subkeyLength; i++)
        if (subkey[i] != '\\' || name[n - 1] != '\\')
            name[n++] = subkey[i];
    if (name[n - 1] == '\\')
        n--;
    name[n] = 0;

    for (root = 0; root < 4; root++)
    {
        size_t i = 0;
        while (rootNames[root][i] && name[i] == (uint16_t)rootNames[root][i])
            i++;
        if (!rootNames[root][i] && (name[i] == '\\' || !name[i]))
            break;
    }
    int result = root < 4 ? MakeFolder(name, root, disposition) : ERROR_INVALID_HANDLE;
    if (result)
        free(name);
    else
        *openedKey = name;
    return result;
}

int RegOverridePredefKey(uintptr_t key, const uint16_t *newKey)
{
    int root = RootIndex(key);
    if (root < 0)
        return ERROR_INVALID_HANDLE;
    uint16_t *copy = NULL;
    if (newKey)
    {
        size_t size = (Length(newKey) + 1) * sizeof(uint16_t);
        if (!(copy = malloc(size)))
            return ERROR_OUTOFMEMORY;
        memcpy(copy, newKey, size);
    }
    free(overrides[root]);
    overrides[root] = copy;
    return 0;
}

int RegCloseKey(uintptr_t key)
{
    if (RootIndex(key) < 0)
        free((void *)key);
    return 0;
}
