/* Stand-in for Windows' User32 (not Windows code), loaded by Mono as libUser32.so for
   KeymanLink's DllImports: a window is the file windows/<title> under the stand-in root,
   holding its owner's process id, and Keyman's hook takes the posted WM_KMSELECTLANG. */
#include "stub.h"
#include <unistd.h>

int FindWindowA(const char *clName, const char *wName)
{
    /* Windows keep no class here, so any class, NULL too, matches. */
    return wName ? stub_window(wName) : 0;
}

/* The same id in 0xC000 to 0xFFFF for the same name in every process: a hash of it. */
int RegisterWindowMessageA(const char *name)
{
    unsigned h = 2166136261u;
    while (*name)
        h = (h ^ (unsigned char)*name++) * 16777619u;
    return 0xC000 + h % 0x4000;
}

/* The caller's focused window. */
int GetFocus(void)
{
    return getpid();
}

/* WM_KMSELECTLANG with wParam skKeymanID (1) switches the running Keyman to keyboard lParam. */
int PostMessageA(int hWnd, int msg, int wParam, int lParam)
{
    char path[4096];
    FILE *f;
    if (msg == RegisterWindowMessageA("WM_KMSELECTLANG") && wParam == 1 && stub_window("Keyman50")) {
        stub_path(path, sizeof path, "keyman/active");
        if ((f = fopen(path, "w"))) {
            fprintf(f, "%d", lParam);
            fclose(f);
        }
    }
    return 1;
}
