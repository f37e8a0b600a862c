/* Stand-in for Windows' wintrust.dll, for Mono off Windows: WinVerifyTrust tells whether the
 * file that the WINTRUST_FILE_INFO names is a PE image with a non-empty certificate table
 * (data directory 4). It checks no certificate chain. Built with gcc as libwintrust.so. */
#include <stdint.h>
#include <stdio.h>

#define TRUST_E_SUBJECT_FORM_UNKNOWN ((int32_t)0x800B0003)
#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

/* Converts the UTF-16 path to UTF-8; returns 0 when it does not fit. */
static int to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (n + 5 > size) return 0;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
    return 1;
}

static int read_at(FILE *f, long offset, void *buffer, size_t size)
{
    return fseek(f, offset, SEEK_SET) == 0 && fread(buffer, 1, size, f) == size;
}

static uint32_t le32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

int32_t WinVerifyTrust(void *hwnd, const void *pgActionID, WINTRUST_DATA *pWVTData)
{
    char path[4096];
    unsigned char dos[64], pe[24 + 112 + 5 * 8];
    int32_t result = TRUST_E_SUBJECT_FORM_UNKNOWN;
    FILE *f;
    (void)hwnd; (void)pgActionID;

    if (!to_utf8(pWVTData->pFile->pcwszFilePath, path, sizeof path) || !(f = fopen(path, "rb")))
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    /* The DOS header's e_lfanew gives the PE signature, then the COFF header (20 bytes) and the
     * optional header, whose magic tells where its data directories start. */
    if (read_at(f, 0, dos, sizeof dos) && dos[0] == 'M' && dos[1] == 'Z'
        && read_at(f, (long)le32(dos + 0x3C), pe, 24 + 2)
        && pe[0] == 'P' && pe[1] == 'E' && pe[2] == 0 && pe[3] == 0) {
        unsigned magic = pe[24] | pe[25] << 8;
        size_t directories = magic == 0x10B ? 96 : magic == 0x20B ? 112 : 0;
        if (directories && read_at(f, (long)le32(dos + 0x3C), pe, sizeof pe - (112 - directories))) {
            uint32_t count = le32(pe + 24 + directories - 4);
            uint32_t size = count > 4 ? le32(pe + 24 + directories + 4 * 8 + 4) : 0;
            result = size != 0 ? 0 : TRUST_E_NOSIGNATURE;
        }
    }
    fclose(f);
    return result;
}
