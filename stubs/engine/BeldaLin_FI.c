/* Stand-in for the vendor's scan engine (BeldaLin_FI.dll): tells PE images from other files. */
#include <windows.h>
#include <stdio.h>
#include <string.h>

#define FMT_UNKNOWN 0x1000

/* Returns 0 for a PE image ("MZ" header whose e_lfanew at 0x3C leads to "PE\0\0"), else FMT_UNKNOWN. */
int ValidatePE(const wchar_t *wstrFileName)
{
    unsigned char header[0x40], signature[4];
    long peOffset;
    int isPE;
    FILE *file = _wfopen(wstrFileName, L"rb");
    if (file == NULL)
        return FMT_UNKNOWN;
    isPE = fread(header, 1, sizeof header, file) == sizeof header && header[0] == 'M' && header[1] == 'Z';
    if (isPE)
    {
        peOffset = (long)(header[0x3C] | header[0x3D] << 8 | header[0x3E] << 16 | (unsigned long)header[0x3F] << 24);
        isPE = fseek(file, peOffset, SEEK_SET) == 0 && fread(signature, 1, 4, file) == 4 && memcmp(signature, "PE\0\0", 4) == 0;
    }
    fclose(file);
    return isPE ? 0 : FMT_UNKNOWN;
}
