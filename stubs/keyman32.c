/* Stand-in for Keyman 6.0's keyman32.dll (not Keyman code), loaded by Mono as
   libkeyman32.so for KeymanLink's DllImports: the running Keyman's keyboards are the lines
   of keyman/keyboards under the stand-in root (KeymanID, TAB, name, and TAB and its name
   store where it has one), and its active keyboard the id in keyman/active. */
#include "stub.h"
#include <iconv.h>

typedef struct {
    int KeymanID, HotKey, KeyboardID;
    char KbdName[256];
    int pKeyboard, nIMDLLs, IMDLLs;
} KEYBOARDINFO;

/* Line n (from 0) of the running Keyman's list split into its id, name and name store (NULL
   when it has none); returns the malloc'd text that holds them, or NULL past the list. */
static char *keyboard(int n, int *id, char **name, char **store)
{
    char *text = stub_read("keyman/keyboards", NULL), *line = text, *p;
    for (; line && n > 0; n--)
        line = (p = strchr(line, '\n')) ? p + 1 : NULL;
    if (!line || !*line) {
        free(text);
        return NULL;
    }
    line[strcspn(line, "\r\n")] = 0;
    *id = atoi(line);
    *name = (p = strchr(line, '\t')) ? p + 1 : "";
    *store = (p = strchr(*name, '\t')) ? (*p = 0, p + 1) : NULL;
    return text;
}

/* A NULL buffer asks for the count; else up to *pCount entries are filled. pKeyboard is the
   keyboard's line number + 1 where it has a name store. 0 when Keyman is not running. */
int Keyman_BuildKeyboardList(KEYBOARDINFO *pKbdInfo, int *pCount)
{
    char *text, *name, *store;
    int n, id;
    if (!stub_window("Keyman50"))
        return 0;
    for (n = 0; (!pKbdInfo || n < *pCount) && (text = keyboard(n, &id, &name, &store)); n++) {
        if (pKbdInfo) {
            memset(&pKbdInfo[n], 0, sizeof *pKbdInfo);
            pKbdInfo[n].KeymanID = id;
            strncpy(pKbdInfo[n].KbdName, name, 255);
            pKbdInfo[n].pKeyboard = store ? n + 1 : 0;
        }
        free(text);
    }
    *pCount = n;
    return 1;
}

/* The keyboard's store Index (TSS_NAME, 7, its name store, alone here) as a malloc'd
   UTF-16 string, which Mono frees; NULL when it has none. */
unsigned short *GetSystemStore(int pKeybd, int Index)
{
    char *name, *store, *in, *out, *result = NULL;
    int id;
    char *text = Index == 7 ? keyboard(pKeybd - 1, &id, &name, &store) : NULL;
    size_t inleft, outleft;
    iconv_t cd;
    if (text && store) {
        in = store;
        inleft = strlen(store);
        outleft = 2 * inleft;
        result = out = calloc(1, outleft + 2);
        cd = iconv_open("UTF-16LE", "UTF-8");
        iconv(cd, &in, &inleft, &out, &outleft);
        iconv_close(cd);
    }
    free(text);
    return (unsigned short *)result;
}

/* The running Keyman's active keyboard, or -1 (KEYMANID_NONKEYMAN) when none. */
int GetActiveKeymanID(void)
{
    char *text = stub_window("Keyman50") ? stub_read("keyman/active", NULL) : NULL;
    int id = text ? atoi(text) : -1;
    free(text);
    return id;
}
