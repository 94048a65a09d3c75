/*
 * Stand-in for Windows' CryptoAPI (advapi32.dll) and its crypto provider, on OpenSSL (see the
 * README). SHA-256 is its only hash. Errors set errno to the Win32 or NTE code.
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <dirent.h>
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <openssl/pem.h>
#include <openssl/sha.h>

#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define NTE_NO_KEY 0x8009000D
#define NTE_BAD_KEYSET 0x80090016
#define NTE_FAIL 0x80090020
#define SCARD_E_NO_SUCH_CERTIFICATE 0x8010002C
#define SCARD_W_WRONG_CHV 0x8010006B

typedef struct { char path[4096], pin[256]; DIR *list; } Provider;
typedef struct { Provider *provider; SHA256_CTX context; unsigned char value[32]; int done; } Hash;

static int fail(unsigned code) { errno = (int) code; return 0; }

static int give(const void *data, unsigned size, unsigned char *buffer, unsigned *length)
{
    unsigned room = *length;
    *length = size;
    if (buffer && room < size) return fail(ERROR_MORE_DATA);
    if (buffer) memcpy(buffer, data, size);
    return 1;
}

static FILE *open_file(Provider *provider, const char *name)
{
    char path[4400];
    snprintf(path, sizeof path, "%s%s", provider->path, name);
    return fopen(path, "rb");
}

int CryptAcquireContext(Provider **handle, const char *container, const char *name, unsigned type, unsigned flags)
{
    *handle = calloc(1, sizeof(Provider));
    snprintf((*handle)->path, sizeof (*handle)->path, "%s/%s/", getenv("CSP_CONTAINERS"), container ? container : "");
    if (access((*handle)->path, F_OK) == 0) return 1;
    free(*handle);
    return fail(NTE_BAD_KEYSET);
}

int CryptReleaseContext(Provider *provider, unsigned flags)
{
    if (provider->list) closedir(provider->list);
    free(provider);
    return 1;
}

/* PP_ENUMCONTAINERS: CRYPT_FIRST (1) starts the list. */
int CryptGetProvParam(Provider *provider, unsigned param, unsigned char *data, unsigned *length, unsigned flags)
{
    struct dirent *entry = NULL;
    if (flags == 1 && provider->list) closedir(provider->list);
    if (flags == 1) provider->list = opendir(getenv("CSP_CONTAINERS"));
    while (provider->list && (entry = readdir(provider->list)) && entry->d_name[0] == '.') {}
    return entry ? give(entry->d_name, strlen(entry->d_name) + 1, data, length) : fail(ERROR_NO_MORE_ITEMS);
}

int CryptSetProvParam(Provider *provider, unsigned param, const char *data, unsigned flags)
{
    snprintf(provider->pin, sizeof provider->pin, "%s", data);
    return 1;
}

int CryptGetUserKey(Provider *provider, unsigned spec, Provider **key) { *key = provider; return 1; }

int CryptDestroyKey(Provider *key) { return 1; }

int CryptGetKeyParam(Provider *key, unsigned param, unsigned char *data, unsigned *length, unsigned flags)
{
    unsigned char certificate[16384];
    FILE *file = open_file(key, "cert.der");
    if (!file) return fail(SCARD_E_NO_SUCH_CERTIFICATE);
    size_t size = fread(certificate, 1, sizeof certificate, file);
    fclose(file);
    return give(certificate, size, data, length);
}

int CryptCreateHash(Provider *provider, unsigned algorithm, void *key, unsigned flags, Hash **hash)
{
    *hash = calloc(1, sizeof(Hash));
    (*hash)->provider = provider;
    return SHA256_Init(&(*hash)->context);
}

int CryptHashData(Hash *hash, const unsigned char *data, unsigned length, unsigned flags) { return SHA256_Update(&hash->context, data, length); }

static void finish(Hash *hash)
{
    if (!hash->done) SHA256_Final(hash->value, &hash->context);
    hash->done = 1;
}

int CryptGetHashParam(Hash *hash, unsigned param, unsigned char *data, unsigned *length, unsigned flags)
{
    finish(hash);
    return give(hash->value, sizeof hash->value, data, length);
}

int CryptSetHashParam(Hash *hash, unsigned param, const unsigned char *data, unsigned flags)
{
    memcpy(hash->value, data, sizeof hash->value);
    return hash->done = 1;
}

/* With no PIN set, an empty one, so that reading key.pem never prompts. */
int CryptSignHash(Hash *hash, unsigned spec, const char *description, unsigned flags, unsigned char *signature, unsigned *length)
{
    unsigned char buffer[1024];
    unsigned size;
    FILE *file = open_file(hash->provider, "key.pem");
    RSA *key = file ? PEM_read_RSAPrivateKey(file, NULL, NULL, hash->provider->pin) : NULL;
    if (file) fclose(file);
    if (!key) return fail(file ? SCARD_W_WRONG_CHV : NTE_NO_KEY);
    finish(hash);
    int done = RSA_sign(NID_sha256, hash->value, sizeof hash->value, buffer, &size, key);
    RSA_free(key);
    return done ? give(buffer, size, signature, length) : fail(NTE_FAIL);
}

int CryptDestroyHash(Hash *hash) { free(hash); return 1; }
