/*
 * Replacement for Windows' user32.dll, for running assmb1 under Mono on Linux.
 * Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
 * Only the three functions that KaiHu calls. A window is a named pipe (FIFO) in the folder
 * $USER32_WINDOWS, or /tmp/user32 when that is unset; the pipe's file name is its title.
 * A WM_COPYDATA message reaches the pipe as dwData (8 bytes), cbData (4 bytes) and the data.
 */
#include <dirent.h>
#include <fcntl.h>
#include <iconv.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define WM_COPYDATA 0x004A

typedef int (*EnumWindowsProc)(void *hWnd, void *lParam);

typedef struct
{
    uintptr_t dwData;
    int cbData;
    void *lpData;
} COPYDATASTRUCT;

static char titles[256][256];
static int windowCount;

static const char *WindowsFolder(void)
{
    const char *folder = getenv("USER32_WINDOWS");
    return folder && *folder ? folder : "/tmp/user32";
}

// A handle is the window's place in the list of the last EnumWindows, counted from 1.
static const char *Title(void *hWnd)
{
    intptr_t index = (intptr_t)hWnd;
    return index >= 1 && index <= windowCount ? titles[index - 1] : NULL;
}

int EnumWindows(EnumWindowsProc lpEnumFunc, void *lParam)
{
    char path[4096];
    struct stat st;
    struct dirent *entry;
    DIR *dir = opendir(WindowsFolder());

    windowCount = 0;
    while (dir && windowCount < 256 && (entry = readdir(dir)) != NULL)
    {
        snprintf(path, sizeof path, "%s/%s", WindowsFolder(), entry->d_name);
        if (stat(path, &st) == 0 && S_ISFIFO(st.st_mode))
            strcpy(titles[windowCount++], entry->d_name);
    }
    if (dir)
        closedir(dir);

    for (intptr_t i = 1; i <= windowCount; i++)
    {
        if (!lpEnumFunc((void *)i, lParam))
            break; // 停止枚举
    }
    return 1;
}

// The title goes out as UTF-16, 2 bytes a character, cut to nMaxCount including the closing 0.
int GetWindowTextW(void *hWnd, uint16_t *lpString, int nMaxCount)
{
    const char *title = Title(hWnd);
    if (nMaxCount <= 0)
        return 0;

    size_t inLeft = title ? strlen(title) : 0;
    size_t outLeft = (size_t)(nMaxCount - 1) * 2;
    char *in = (char *)title;
    char *out = (char *)lpString;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);

    int length = (int)((uint16_t *)out - lpString);
    lpString[length] = 0;
    return length;
}

intptr_t SendMessageTimeout(void *hWnd, unsigned Msg, uintptr_t wParam, void *lParam,
                            unsigned fuFlags, unsigned uTimeout, intptr_t *lpdwResult)
{
    const COPYDATASTRUCT *cds = lParam;
    const char *title = Title(hWnd);
    char path[4096];
    struct timespec start, now;

    *lpdwResult = 0;
    if (Msg != WM_COPYDATA || title == NULL)
        return 0;

    // Opening fails at once when nobody has the window's pipe open for reading.
    snprintf(path, sizeof path, "%s/%s", WindowsFolder(), title);
    int fd = open(path, O_WRONLY | O_NONBLOCK);
    if (fd < 0)
        return 0;

    size_t length = 12 + (size_t)cds->cbData, sent = 0;
    char *message = malloc(length);
    memcpy(message, &cds->dwData, 8);
    memcpy(message + 8, &cds->cbData, 4);
    memcpy(message + 12, cds->lpData, cds->cbData);

    clock_gettime(CLOCK_MONOTONIC, &start);
    while (sent < length)
    {
        clock_gettime(CLOCK_MONOTONIC, &now);
        long waited = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
        struct pollfd pfd = { fd, POLLOUT, 0 };
        if (waited >= (long)uTimeout || poll(&pfd, 1, (int)(uTimeout - waited)) <= 0)
            break;
        ssize_t written = write(fd, message + sent, length - sent);
        if (written < 0)
            break;
        sent += (size_t)written;
    }

    free(message);
    close(fd);
    return sent == length;
}
