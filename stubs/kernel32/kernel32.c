/* Stand-in for kernel32.dll's SetDllDirectoryW, Windows' own, which Lorvitor calls to point the
   native DLL search at its runtime folder. Here it answers whether that folder exists. */
#include <stdlib.h>
#include <sys/stat.h>

int SetDllDirectoryW(const unsigned short *path)
{
    /* The path comes as UTF-16; characters outside ASCII are kept as UTF-8 of the BMP. */
    char buffer[4096];
    size_t n = 0;
    struct stat info;
    for (; path && *path && n + 3 < sizeof buffer; path++) {
        unsigned c = *path;
        if (c < 0x80) buffer[n++] = (char)c;
        else if (c < 0x800) { buffer[n++] = (char)(0xC0 | c >> 6); buffer[n++] = (char)(0x80 | (c & 0x3F)); }
        else { buffer[n++] = (char)(0xE0 | c >> 12); buffer[n++] = (char)(0x80 | (c >> 6 & 0x3F)); buffer[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    buffer[n] = 0;
    return path && stat(buffer, &info) == 0 && S_ISDIR(info.st_mode);
}
