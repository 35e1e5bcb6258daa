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

/* The keyboard on the line at line of the list's text, split in place into its id, name and
   name store (NULL when it has none); returns where the next line starts, NULL past the list. */
static char *keyboard(char *line, int *id, char **name, char **store)
{
    char *next, *p;
    if (!line || !*line)
        return NULL;
    next = line + strcspn(line, "\n");
    next = *next ? (*next = 0, next + 1) : next;
    line[strcspn(line, "\r")] = 0;
    *id = atoi(line);
    *name = (p = strchr(line, '\t')) ? p + 1 : "";
    *store = (p = strchr(*name, '\t')) ? (*p = 0, p + 1) : NULL;
    return next;
}

/* A NULL buffer asks for the count; else up to *pCount entries are filled. pKeyboard is the
   keyboard's line number + 1 where it has a name store. 0 when Keyman is not running. */
int Keyman_BuildKeyboardList(KEYBOARDINFO *pKbdInfo, int *pCount)
{
    char *text, *line, *name, *store;
    int n, id;
    if (!stub_window("Keyman50"))
        return 0;
    text = line = stub_read("keyman/keyboards", NULL);
    for (n = 0; (!pKbdInfo || n < *pCount) && (line = keyboard(line, &id, &name, &store)); n++) {
        if (pKbdInfo) {
            memset(&pKbdInfo[n], 0, sizeof *pKbdInfo);
            pKbdInfo[n].KeymanID = id;
            strncpy(pKbdInfo[n].KbdName, name, 255);
            pKbdInfo[n].pKeyboard = store ? n + 1 : 0;
        }
    }
    free(text);
    *pCount = n;
    return 1;
}

/* The keyboard's store Index (TSS_NAME, 7, its name store, alone here) as a malloc'd
   UTF-16 string, which Mono frees; NULL when it has none. */
unsigned short *GetSystemStore(int pKeybd, int Index)
{
    char *text = stub_read("keyman/keyboards", NULL), *line = text;
    char *name, *store = NULL, *in, *out, *result = NULL;
    int id;
    size_t inleft, outleft;
    iconv_t cd;
    while (line && pKeybd-- > 0)
        line = keyboard(line, &id, &name, &store);
    if (Index == 7 && line && store) {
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
