/* Stand-in for the vendor's scan engine (BeldaLin_FC.dll): loads byte signatures from
   data\signatures.txt under the working directory and looks for them in files. */
#include <windows.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SCAN_FINISHED 0x2000
#define SCAN_CAN_NOT_ACCESS 0x2001
/* The caller's result buffer holds 64 chars including the NUL. */
#define RESULT_SIZE 64
#define CHUNK_SIZE (1024 * 1024)

typedef struct
{
    char name[RESULT_SIZE];
    unsigned char *bytes;
    size_t length;
} Signature;

/* Scans hold it shared; load and clear hold it exclusive. */
static SRWLOCK signaturesLock = SRWLOCK_INIT;
static Signature *signatures;
static size_t signatureCount, longestSignature;

static char *appVer, *guid, *osVersion, *cloudQueryBaseURL;

static void FreeSignatures(Signature *list, size_t count)
{
    size_t i;
    for (i = 0; i < count; i++)
        free(list[i].bytes);
    free(list);
}

static int HexValue(char c)
{
    if (c >= '0' && c <= '9')
        return c - '0';
    if (c >= 'A' && c <= 'F')
        return c - 'A' + 10;
    if (c >= 'a' && c <= 'f')
        return c - 'a' + 10;
    return -1;
}

/* Reads "Name HEXBYTES" lines; returns 0 when at least one signature was loaded. */
int LoadVirusDB(void)
{
    char line[4096], name[RESULT_SIZE], hex[4096];
    Signature *list = NULL, *grown, *signature;
    size_t count = 0, longest = 0, i;
    int failed = 0, high, low;
    FILE *file = fopen("data\\signatures.txt", "r");
    if (file == NULL)
        return -1;
    while (!failed && fgets(line, sizeof line, file) != NULL)
    {
        if (line[0] == '#' || sscanf(line, "%63s %4095s", name, hex) != 2)
            continue;
        grown = realloc(list, (count + 1) * sizeof *list);
        if (grown == NULL)
        {
            failed = 1;
            break;
        }
        list = grown;
        signature = &list[count++];
        strcpy(signature->name, name);
        signature->length = strlen(hex) / 2;
        signature->bytes = malloc(signature->length);
        failed = signature->bytes == NULL || strlen(hex) % 2 != 0;
        for (i = 0; !failed && i < signature->length; i++)
        {
            high = HexValue(hex[2 * i]);
            low = HexValue(hex[2 * i + 1]);
            failed = high < 0 || low < 0;
            signature->bytes[i] = (unsigned char)(high * 16 + low);
        }
        if (signature->length > longest)
            longest = signature->length;
    }
    failed = failed || ferror(file) || count == 0;
    fclose(file);
    if (failed)
    {
        FreeSignatures(list, count);
        return 1;
    }
    AcquireSRWLockExclusive(&signaturesLock);
    FreeSignatures(signatures, signatureCount);
    signatures = list;
    signatureCount = count;
    longestSignature = longest;
    ReleaseSRWLockExclusive(&signaturesLock);
    return 0;
}

int ClearVirusDB(void)
{
    AcquireSRWLockExclusive(&signaturesLock);
    FreeSignatures(signatures, signatureCount);
    signatures = NULL;
    signatureCount = 0;
    longestSignature = 0;
    ReleaseSRWLockExclusive(&signaturesLock);
    return 0;
}

static void KeepCopy(char **copy, const char *value)
{
    free(*copy);
    *copy = value != NULL ? _strdup(value) : NULL;
}

void SetBasicInfo(const char *strAppVer, const char *strGUID, const char *strOSVersion, const char *strCloudQueryBaseURL)
{
    KeepCopy(&appVer, strAppVer);
    KeepCopy(&guid, strGUID);
    KeepCopy(&osVersion, strOSVersion);
    KeepCopy(&cloudQueryBaseURL, strCloudQueryBaseURL);
}

static int Contains(const unsigned char *buffer, size_t size, const Signature *signature)
{
    size_t i;
    for (i = 0; i + signature->length <= size; i++)
        if (buffer[i] == signature->bytes[0] && memcmp(buffer + i, signature->bytes, signature->length) == 0)
            return 1;
    return 0;
}

/* Writes "Clean" or the name of the first signature (in data file order) found in the file. The
   stand-in has signatures only, so the heuristic and cloud levels are not used. Chunks overlap
   by the longest signature minus one byte, so no match is split. */
int FileCheckDotNetWrapper(const wchar_t *wstrFileName, int iHeurLevel, int iCloudScanLevel, char *strResult)
{
    unsigned char *buffer;
    size_t kept = 0, size, read, found, i;
    int status = SCAN_FINISHED;
    FILE *file;
    (void)iHeurLevel;
    (void)iCloudScanLevel;
    file = _wfopen(wstrFileName, L"rb");
    if (file == NULL)
        return SCAN_CAN_NOT_ACCESS;
    AcquireSRWLockShared(&signaturesLock);
    found = signatureCount;
    buffer = malloc(CHUNK_SIZE + longestSignature);
    if (buffer == NULL)
        status = SCAN_CAN_NOT_ACCESS;
    while (buffer != NULL && found > 0 && (read = fread(buffer + kept, 1, CHUNK_SIZE, file)) > 0)
    {
        size = kept + read;
        for (i = 0; i < found; i++)
            if (Contains(buffer, size, &signatures[i]))
            {
                found = i;
                break;
            }
        kept = size < longestSignature - 1 ? size : longestSignature - 1;
        memmove(buffer, buffer + size - kept, kept);
    }
    if (ferror(file))
        status = SCAN_CAN_NOT_ACCESS;
    else if (status == SCAN_FINISHED)
        strcpy(strResult, found < signatureCount ? signatures[found].name : "Clean");
    ReleaseSRWLockShared(&signaturesLock);
    free(buffer);
    fclose(file);
    return status;
}
