/* Stand-in for Windows' registry calls in advapi32 (not Windows code), loaded by Mono as
   libadvapi32.so for KeymanLink's DllImports: key HKLM\A\B is the folder registry/HKLM/A/B
   under the stand-in root, and a value the file in it named after the value, holding its
   REG_SZ text. */
#include "stub.h"
#include <sys/stat.h>

static char *keys[64]; /* the folder under the root of each open key, by handle - 1 */

int RegOpenKeyExA(int hKey, const char *lpSubKey, int ulOptions, int samDesired, int *phkResult)
{
    static const char *roots[] = { "HKCR", "HKCU", "HKLM" };
    unsigned base = (unsigned)hKey - 0x80000000u;
    char rel[2048], path[4096], *p;
    struct stat st;
    int h = 0;
    if (base > 2)
        return 2;
    snprintf(rel, sizeof rel, "registry/%s/%s", roots[base], lpSubKey);
    for (p = rel; *p; p++)
        if (*p == '\\')
            *p = '/';
    stub_path(path, sizeof path, rel);
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return 2; /* ERROR_FILE_NOT_FOUND */
    while (h < 64 && keys[h])
        h++;
    if (h == 64)
        return 14; /* ERROR_OUTOFMEMORY */
    keys[h] = strdup(rel);
    *phkResult = h + 1;
    return 0;
}

int RegQueryValueExA(int hKey, const char *lpValueName, int lpReserved, int *lpType, char *lpData, int *lpcbData)
{
    char rel[4096], *text;
    long len;
    snprintf(rel, sizeof rel, "%s/%s", keys[hKey - 1], lpValueName);
    if (!(text = stub_read(rel, &len)))
        return 2;
    if (len + 1 > *lpcbData) {
        *lpcbData = len + 1;
        free(text);
        return 234; /* ERROR_MORE_DATA */
    }
    memcpy(lpData, text, len + 1);
    *lpType = 1; /* REG_SZ */
    *lpcbData = len + 1;
    free(text);
    return 0;
}

int RegCloseKey(int hKey)
{
    free(keys[hKey - 1]);
    keys[hKey - 1] = NULL;
    return 0;
}
