/* Stand-in for Windows's winmm.dll off Windows: no sound is played. mciSendString writes each
   MCI command it gets to stderr and reports success, so the installer's music code runs.
   Build: cc -shared -fPIC -o libwinmm.so winmm.c */
#include <stdio.h>

int mciSendString(const char *cmd, void *ret, int retLen, void *hwnd)
{
    (void)ret; (void)retLen; (void)hwnd;
    fprintf(stderr, "winmm: %s\n", cmd);
    return 0;
}
