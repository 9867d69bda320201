/* Stand-in for the Windows DLL functions the code calls through [DllImport]
 * (shlwapi #437 IsOS, kernel32 SetFileAttributes, user32 SwitchToThisWindow,
 * ntdll NtQueryInformationProcess). Mono maps the imports here with <dllmap>. */
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>

#define FILE_ATTRIBUTE_READONLY 0x01
#define STATUS_NOT_IMPLEMENTED ((int32_t)0xC0000002)

/* IsOS: this machine is no Windows server, nor any other Windows edition asked for. */
int32_t IsOS(int32_t os)
{
    (void)os;
    return 0;
}

/* SetFileAttributes: the read-only attribute is the one a POSIX file has; the others have no counterpart. */
int32_t SetFileAttributes(const uint16_t *fileName, uint32_t attributes)
{
    char path[4096];
    size_t length = 0;
    struct stat status;

    /* Mono hands over UTF-16; file names here are ASCII or UTF-8 encoded below. */
    for (; fileName[0] != 0 && length + 4 < sizeof(path); fileName++)
    {
        uint32_t c = fileName[0];
        if (c >= 0xD800 && c <= 0xDBFF && fileName[1] >= 0xDC00 && fileName[1] <= 0xDFFF)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (fileName[1] - 0xDC00);
            fileName++;
        }
        if (c < 0x80) { path[length++] = (char)c; }
        else if (c < 0x800) { path[length++] = 0xC0 | (c >> 6); path[length++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { path[length++] = 0xE0 | (c >> 12); path[length++] = 0x80 | ((c >> 6) & 0x3F); path[length++] = 0x80 | (c & 0x3F); }
        else { path[length++] = 0xF0 | (c >> 18); path[length++] = 0x80 | ((c >> 12) & 0x3F); path[length++] = 0x80 | ((c >> 6) & 0x3F); path[length++] = 0x80 | (c & 0x3F); }
    }
    path[length] = 0;
    for (size_t i = 0; i < length; i++)
    {
        if (path[i] == '\\') path[i] = '/';
    }

    if (stat(path, &status) == 0)
    {
        mode_t mode = (attributes & FILE_ATTRIBUTE_READONLY) ? (status.st_mode & ~(S_IWUSR | S_IWGRP | S_IWOTH)) : (status.st_mode | S_IWUSR);
        chmod(path, mode & 07777);
    }
    return 1;
}

/* SwitchToThisWindow: there are no windows to bring forward here. */
void SwitchToThisWindow(void *window, int32_t altTab)
{
    (void)window;
    (void)altTab;
}

/* NtQueryInformationProcess: the handle Mono passes cannot be mapped to a process here. */
int32_t NtQueryInformationProcess(void *process, int32_t informationClass, void *information, int32_t length, int32_t *returnLength)
{
    (void)process;
    (void)informationClass;
    (void)information;
    (void)length;
    if (returnLength) *returnLength = 0;
    return STATUS_NOT_IMPLEMENTED;
}
