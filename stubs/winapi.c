/* Stand-in for the Windows calls the launcher makes: MessageBoxW (user32), AllocConsole/FreeConsole (kernel32) and
   WinVerifyTrust (wintrust), built as libuser32.dll.so, libkernel32.dll.so and libwintrust.dll.so beside the launcher
   when not building on Windows.
   MessageBoxW prints caption and text on stderr; a Yes/No box reads its answer from stdin (y: IDYES, else IDNO).
   WinVerifyTrust takes the file's signature to be a PEM CMS block ("-----BEGIN CMS-----") at its end, signing every
   byte before it, and checks it with OpenSSL against the default trust store (SSL_CERT_FILE where set). */
#define _GNU_SOURCE /* memmem */
#include <openssl/pem.h> /* before cms.h, which declares PEM_read_bio_CMS only after it */
#include <openssl/cms.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void write_utf16(FILE *stream, const uint16_t *text)
{
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) {
            fputc((int)c, stream);
        } else if (c < 0x800) {
            fputc(0xC0 | (c >> 6), stream);
            fputc(0x80 | (c & 0x3F), stream);
        } else if (c < 0x10000) {
            fputc(0xE0 | (c >> 12), stream);
            fputc(0x80 | ((c >> 6) & 0x3F), stream);
            fputc(0x80 | (c & 0x3F), stream);
        } else {
            fputc(0xF0 | (c >> 18), stream);
            fputc(0x80 | ((c >> 12) & 0x3F), stream);
            fputc(0x80 | ((c >> 6) & 0x3F), stream);
            fputc(0x80 | (c & 0x3F), stream);
        }
    }
}

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char answer[16];
    (void)owner;
    fputs("[", stderr);
    write_utf16(stderr, caption);
    fputs("]\n", stderr);
    write_utf16(stderr, text);
    fputc('\n', stderr);
    if (!(type & 0x4)) {
        return 1; /* IDOK */
    }
    fputs("(y/n) ", stderr);
    fflush(stderr);
    return fgets(answer, sizeof answer, stdin) && (answer[0] == 'y' || answer[0] == 'Y') ? 6 : 7; /* IDYES : IDNO */
}

int AllocConsole(void)
{
    return 1; /* the terminal already is the console */
}

int FreeConsole(void)
{
    return 1;
}

/* The parts of WINTRUST_FILE_INFO and WINTRUST_DATA that the launcher fills. */
struct file_info {
    uint32_t size;
    const uint16_t *path;
};

struct trust_data {
    uint32_t size;
    void *policy_callback_data, *sip_client_data;
    uint32_t ui_choice, revocation_checks, union_choice;
    struct file_info *file;
};

int32_t WinVerifyTrust(void *window, void *action, struct trust_data *data)
{
    static const char marker[] = "-----BEGIN CMS-----";
    char path[4096] = "", *content = NULL, *signature = NULL;
    long length = 0;
    int trusted = 0;
    FILE *name = fmemopen(path, sizeof path - 1, "w"), *file;
    (void)window;
    (void)action;
    write_utf16(name, data->file->path);
    fclose(name);
    if ((file = fopen(path, "rb")) != NULL) {
        fseek(file, 0, SEEK_END);
        length = ftell(file);
        rewind(file);
        content = malloc(length > 0 ? (size_t)length : 1);
        if (fread(content, 1, (size_t)length, file) == (size_t)length)
            signature = memmem(content, (size_t)length, marker, sizeof marker - 1);
        fclose(file);
    }
    if (signature != NULL) {
        BIO *signed_bytes = BIO_new_mem_buf(content, (int)(signature - content));
        BIO *pem = BIO_new_mem_buf(signature, (int)(length - (signature - content)));
        CMS_ContentInfo *cms = PEM_read_bio_CMS(pem, NULL, NULL, NULL);
        X509_STORE *store = X509_STORE_new();
        X509_STORE_set_default_paths(store);
        trusted = cms != NULL && CMS_verify(cms, NULL, store, signed_bytes, NULL, CMS_BINARY) == 1;
        X509_STORE_free(store);
        CMS_ContentInfo_free(cms);
        BIO_free(pem);
        BIO_free(signed_bytes);
    }
    free(content);
    return trusted ? 0 : (int32_t)0x800B0100; /* ERROR_SUCCESS : TRUST_E_NOSIGNATURE, a 32-bit LONG as on Windows */
}
