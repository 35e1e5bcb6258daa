/* Shared part of the C stand-ins in stubs/ for Windows and Keyman (not their code): all
   state lives in files under the stand-in root folder named by KEYMANLINK_STUB_ROOT, read
   at each call, so that the program and the stand-in keyman.exe see the same machine. */
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The path of rel under the root (the current folder when KEYMANLINK_STUB_ROOT is unset). */
static void stub_path(char *out, size_t size, const char *rel)
{
    const char *root = getenv("KEYMANLINK_STUB_ROOT");
    snprintf(out, size, "%s/%s", root ? root : ".", rel);
}

/* The whole file rel under the root, malloc'd and NUL-ended; NULL when it is missing. */
static char *stub_read(const char *rel, long *len)
{
    char path[4096], *data;
    long n;
    FILE *f;
    stub_path(path, sizeof path, rel);
    if (!(f = fopen(path, "rb")))
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    rewind(f);
    data = malloc(n + 1);
    n = fread(data, 1, n, f);
    data[n] = 0;
    fclose(f);
    if (len)
        *len = n;
    return data;
}

/* The window titled title: the process id in windows/<title>, nonzero while it lives. */
static int stub_window(const char *title)
{
    char rel[1024], *text;
    int pid;
    snprintf(rel, sizeof rel, "windows/%s", title);
    if (!(text = stub_read(rel, NULL)))
        return 0;
    pid = atoi(text);
    free(text);
    return pid > 0 && (kill(pid, 0) == 0 || errno == EPERM) ? pid : 0;
}
