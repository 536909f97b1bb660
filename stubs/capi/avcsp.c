/*
 * Заглушка (stand-in) Windows CryptoAPI с криптопровайдерами Avest и их носителями ключей
 * для запуска IxriVan под Mono. Файл IxriVan.exe.config (<dllmap>) направляет сюда
 * advapi32.dll, crypt32.dll, kernel32.dll и cryptui.dll.
 *
 * Вместо алгоритмов СТБ здесь работают алгоритмы libcrypto: SHA-256 вместо belt-hash (0x8033)
 * и СТБ 1176.1 (0x8028), ECDSA на кривой P-256 вместо bign. Всё вычисляется по-настоящему.
 *
 * - Провайдеры "Avest CSP Bign" и "Avest CSP Bel Pro"; установленные задаёт переменная
 *   AVEST_CSP_PROVIDERS (имена через запятую), по умолчанию установлены оба.
 * - Носитель: папка AVEST_TOKEN_DIR (по умолчанию ~/.avest-token), один файл на контейнер
 *   (закрытый ключ EC в PEM), имя файла - имя контейнера. Оба провайдера видят один носитель.
 * - Ошибки возвращаются как в Windows: FALSE и код ошибки Windows в errno (SetLastError).
 * - X509Certificate2.Handle в Mono - собственный указатель Mono, а не контекст Windows, поэтому
 *   CertDuplicateCertificateContext/CertFreeCertificateContext не заглядывают в него. Хранилища
 *   Windows, связывающего сертификат с контейнером, здесь нет: CryptAcquireCertificatePrivateKey
 *   открывает контейнер, который процесс последним открыл по имени.
 * - CryptUIDlgViewCertificateW: системный просмотр сертификата не воспроизводится, вызов просто
 *   завершается успешно.
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/ec.h>
#include <openssl/ecdsa.h>
#include <openssl/evp.h>
#include <openssl/objects.h>
#include <openssl/pem.h>

typedef uint32_t DWORD;
typedef int BOOL;

#define AT_SIGNATURE 2
#define CRYPT_VERIFYCONTEXT 0xF0000000u
#define CRYPT_FIRST 1
#define PP_ENUMCONTAINERS 2
#define HP_HASHVAL 2
#define HP_INIT_VECTOR 1001
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define NTE_BAD_HASH_STATE ((int)0x8009000C)
#define NTE_BAD_SIGNATURE ((int)0x80090006)
#define NTE_BAD_ALGID ((int)0x80090008)
#define NTE_BAD_FLAGS ((int)0x80090009)
#define NTE_BAD_TYPE ((int)0x8009000A)
#define NTE_BAD_KEYSET ((int)0x80090016)
#define NTE_NO_KEY ((int)0x8009000D)
#define NTE_PROV_TYPE_NOT_DEF ((int)0x80090017)
#define NTE_KEYSET_NOT_DEF ((int)0x80090019)

#define HASH_SIZE 32
#define SIGNATURE_SIZE 64
#define BIGN_OID "1.2.112.0.2.0.34.101.45.2.1"
#define BIGN_CURVE_OID "1.2.112.0.2.0.34.101.45.3.1"

typedef struct { DWORD cbData; unsigned char *pbData; } CRYPTOAPI_BLOB;
typedef struct { char *pszObjId; CRYPTOAPI_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
typedef struct { DWORD cbData; unsigned char *pbData; DWORD cUnusedBits; } CRYPT_BIT_BLOB;
typedef struct { CRYPT_ALGORITHM_IDENTIFIER Algorithm; CRYPT_BIT_BLOB PublicKey; } CERT_PUBLIC_KEY_INFO;

typedef struct { DWORD type; EC_KEY *key; int cursor; } PROV;
typedef struct { EC_KEY *key; EVP_MD_CTX *ctx; unsigned char value[HASH_SIZE]; int done; } HASH;
typedef struct { EC_KEY *key; } KEY;

static const struct { const char *name; DWORD type; } providers[] = {
    { "Avest CSP Bign", 0x71 },
    { "Avest CSP Bel Pro", 0x72 },
};
#define PROVIDER_COUNT (int)(sizeof(providers) / sizeof(providers[0]))

static char last_container[256];
static DWORD last_type;

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

static int installed(int i)
{
    const char *list = getenv("AVEST_CSP_PROVIDERS");
    if (list == NULL)
        return 1;
    size_t n = strlen(providers[i].name);
    for (const char *p = strstr(list, providers[i].name); p != NULL; p = strstr(p + 1, providers[i].name))
        if ((p == list || p[-1] == ',') && (p[n] == '\0' || p[n] == ','))
            return 1;
    return 0;
}

static const char *token_dir(char *buf, size_t size)
{
    const char *dir = getenv("AVEST_TOKEN_DIR");
    if (dir != NULL && *dir)
        return dir;
    snprintf(buf, size, "%s/.avest-token", getenv("HOME") ? getenv("HOME") : ".");
    return buf;
}

static int by_name(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* Имена контейнеров носителя по алфавиту; возвращает их число. */
static int list_containers(char ***names)
{
    char buf[4096];
    DIR *dir = opendir(token_dir(buf, sizeof buf));
    int count = 0;
    *names = NULL;
    if (dir == NULL)
        return 0;
    for (struct dirent *e; (e = readdir(dir)) != NULL;) {
        if (e->d_name[0] == '.' || e->d_type == DT_DIR)
            continue;
        *names = realloc(*names, (count + 1) * sizeof(char *));
        (*names)[count++] = strdup(e->d_name);
    }
    closedir(dir);
    qsort(*names, count, sizeof(char *), by_name);
    return count;
}

static void free_names(char **names, int count)
{
    for (int i = 0; i < count; i++)
        free(names[i]);
    free(names);
}

/* UTF-16 строка Windows (LPWStr) в UTF-8. */
static void from_wide(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w != NULL && *w && n + 4 < size; w++) {
        unsigned c = *w;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
}

static BOOL open_container(uintptr_t *phProv, const char *container, DWORD type)
{
    char buf[4096], path[8192];
    snprintf(path, sizeof path, "%s/%s", token_dir(buf, sizeof buf), container);
    FILE *f = fopen(path, "r");
    EC_KEY *key = f != NULL ? PEM_read_ECPrivateKey(f, NULL, NULL, NULL) : NULL;
    if (f != NULL)
        fclose(f);
    if (key == NULL)
        return fail(NTE_BAD_KEYSET);
    PROV *prov = calloc(1, sizeof(PROV));
    prov->type = type;
    prov->key = key;
    snprintf(last_container, sizeof last_container, "%s", container);
    last_type = type;
    *phProv = (uintptr_t)prov;
    return 1;
}

BOOL CryptEnumProvidersA(DWORD dwIndex, DWORD *pdwReserved, DWORD dwFlags, DWORD *pdwProvType,
                         char *pszProvName, DWORD *pcbProvName)
{
    for (int i = 0, index = 0; i < PROVIDER_COUNT; i++) {
        if (!installed(i) || index++ != (int)dwIndex)
            continue;
        DWORD need = (DWORD)strlen(providers[i].name) + 1;
        *pdwProvType = providers[i].type;
        if (pszProvName != NULL) {
            if (*pcbProvName < need)
                return fail(ERROR_MORE_DATA);
            memcpy(pszProvName, providers[i].name, need);
        }
        *pcbProvName = need;
        return 1;
    }
    return fail(ERROR_NO_MORE_ITEMS);
}

BOOL CryptAcquireContextW(uintptr_t *phProv, const uint16_t *pszContainer, const uint16_t *pszProvider,
                          DWORD dwProvType, DWORD dwFlags)
{
    char container[256], provider[256];
    from_wide(pszContainer, container, sizeof container);
    from_wide(pszProvider, provider, sizeof provider);
    int i = 0;
    while (i < PROVIDER_COUNT && !(installed(i) && providers[i].type == dwProvType))
        i++;
    if (i == PROVIDER_COUNT)
        return fail(NTE_PROV_TYPE_NOT_DEF);
    if (*provider && strcmp(provider, providers[i].name) != 0)
        return fail(NTE_KEYSET_NOT_DEF);
    if (dwFlags == CRYPT_VERIFYCONTEXT) {
        if (*container)
            return fail(NTE_BAD_FLAGS);
        PROV *prov = calloc(1, sizeof(PROV));
        prov->type = dwProvType;
        *phProv = (uintptr_t)prov;
        return 1;
    }
    if (dwFlags != 0)
        return fail(NTE_BAD_FLAGS);
    if (!*container)
        return fail(NTE_BAD_KEYSET);
    return open_container(phProv, container, dwProvType);
}

BOOL CryptReleaseContext(uintptr_t hProv, DWORD dwFlags)
{
    PROV *prov = (PROV *)hProv;
    EC_KEY_free(prov->key);
    free(prov);
    return 1;
}

/* Только PP_ENUMCONTAINERS. Запрос размера даёт длину самого длинного имени; при копировании
 * в *pdwDataLen записывается длина скопированного имени с нулём, как в CryptoAPI. */
BOOL CryptGetProvParam(uintptr_t hProv, DWORD dwParam, unsigned char *pbData, DWORD *pdwDataLen, DWORD dwFlags)
{
    PROV *prov = (PROV *)hProv;
    if (dwParam != PP_ENUMCONTAINERS)
        return fail(NTE_BAD_TYPE);
    char **names;
    int count = list_containers(&names);
    if (count == 0)
        return fail(ERROR_NO_MORE_ITEMS);
    if (dwFlags & CRYPT_FIRST)
        prov->cursor = 0;
    BOOL ok = 1;
    if (pbData == NULL) {
        DWORD max = 0;
        for (int i = 0; i < count; i++)
            if (strlen(names[i]) + 1 > max)
                max = (DWORD)strlen(names[i]) + 1;
        *pdwDataLen = max;
    } else if (prov->cursor >= count) {
        ok = fail(ERROR_NO_MORE_ITEMS);
    } else if (strlen(names[prov->cursor]) + 1 > *pdwDataLen) {
        ok = fail(ERROR_MORE_DATA);
    } else {
        *pdwDataLen = (DWORD)strlen(names[prov->cursor]) + 1;
        strcpy((char *)pbData, names[prov->cursor++]);
    }
    free_names(names, count);
    return ok;
}

BOOL CryptGetUserKey(uintptr_t hProv, DWORD dwKeySpec, uintptr_t *phUserKey)
{
    PROV *prov = (PROV *)hProv;
    if (prov->key == NULL || dwKeySpec != AT_SIGNATURE)
        return fail(NTE_NO_KEY);
    KEY *key = calloc(1, sizeof(KEY));
    EC_KEY_up_ref(prov->key);
    key->key = prov->key;
    *phUserKey = (uintptr_t)key;
    return 1;
}

BOOL CryptDestroyKey(uintptr_t hKey)
{
    KEY *key = (KEY *)hKey;
    EC_KEY_free(key->key);
    free(key);
    return 1;
}

BOOL CryptCreateHash(uintptr_t hProv, DWORD Algid, uintptr_t hKey, DWORD dwFlags, uintptr_t *phHash)
{
    PROV *prov = (PROV *)hProv;
    if (Algid != 0x8033 && Algid != 0x8028)
        return fail(NTE_BAD_ALGID);
    HASH *hash = calloc(1, sizeof(HASH));
    if (prov->key != NULL)
        EC_KEY_up_ref(prov->key);
    hash->key = prov->key;
    hash->ctx = EVP_MD_CTX_new();
    EVP_DigestInit_ex(hash->ctx, EVP_sha256(), NULL);
    *phHash = (uintptr_t)hash;
    return 1;
}

BOOL CryptDestroyHash(uintptr_t hHash)
{
    HASH *hash = (HASH *)hHash;
    EC_KEY_free(hash->key);
    EVP_MD_CTX_free(hash->ctx);
    free(hash);
    return 1;
}

BOOL CryptHashData(uintptr_t hHash, const unsigned char *pbData, DWORD dwDataLen, DWORD dwFlags)
{
    HASH *hash = (HASH *)hHash;
    if (hash->done)
        return fail(NTE_BAD_HASH_STATE);
    EVP_DigestUpdate(hash->ctx, pbData, dwDataLen);
    return 1;
}

static void finish(HASH *hash)
{
    if (!hash->done)
        EVP_DigestFinal_ex(hash->ctx, hash->value, NULL);
    hash->done = 1;
}

BOOL CryptGetHashParam(uintptr_t hHash, DWORD dwParam, unsigned char *pbData, DWORD *pdwDataLen, DWORD dwFlags)
{
    if (dwParam != HP_HASHVAL)
        return fail(NTE_BAD_TYPE);
    if (pbData != NULL) {
        if (*pdwDataLen < HASH_SIZE)
            return fail(ERROR_MORE_DATA);
        finish((HASH *)hHash);
        memcpy(pbData, ((HASH *)hHash)->value, HASH_SIZE);
    }
    *pdwDataLen = HASH_SIZE;
    return 1;
}

/* HP_HASHVAL задаёт готовое значение; HP_INIT_VECTOR (32 байта) начинает хэширование заново
 * с этого вектора, так что он меняет результат. */
BOOL CryptSetHashParam(uintptr_t hHash, DWORD dwParam, const unsigned char *pbData, DWORD dwFlags)
{
    HASH *hash = (HASH *)hHash;
    if (dwParam == HP_HASHVAL) {
        memcpy(hash->value, pbData, HASH_SIZE);
        hash->done = 1;
        return 1;
    }
    if (dwParam != HP_INIT_VECTOR)
        return fail(NTE_BAD_TYPE);
    if (hash->done)
        return fail(NTE_BAD_HASH_STATE);
    EVP_DigestInit_ex(hash->ctx, EVP_sha256(), NULL);
    EVP_DigestUpdate(hash->ctx, pbData, HASH_SIZE);
    return 1;
}

/* Подпись - r||s по 32 байта. */
BOOL CryptSignHashW(uintptr_t hHash, DWORD dwKeySpec, const uint16_t *sDescription, DWORD dwFlags,
                    unsigned char *pbSignature, DWORD *pdwSigLen)
{
    HASH *hash = (HASH *)hHash;
    if (hash->key == NULL || dwKeySpec != AT_SIGNATURE)
        return fail(NTE_NO_KEY);
    if (pbSignature != NULL) {
        if (*pdwSigLen < SIGNATURE_SIZE)
            return fail(ERROR_MORE_DATA);
        finish(hash);
        ECDSA_SIG *sig = ECDSA_do_sign(hash->value, HASH_SIZE, hash->key);
        BN_bn2binpad(ECDSA_SIG_get0_r(sig), pbSignature, SIGNATURE_SIZE / 2);
        BN_bn2binpad(ECDSA_SIG_get0_s(sig), pbSignature + SIGNATURE_SIZE / 2, SIGNATURE_SIZE / 2);
        ECDSA_SIG_free(sig);
    }
    *pdwSigLen = SIGNATURE_SIZE;
    return 1;
}

BOOL CryptVerifySignatureW(uintptr_t hHash, const unsigned char *pbSignature, DWORD dwSigLen, uintptr_t hPubKey,
                           const uint16_t *sDescription, DWORD dwFlags)
{
    HASH *hash = (HASH *)hHash;
    if (dwSigLen != SIGNATURE_SIZE)
        return fail(NTE_BAD_SIGNATURE);
    finish(hash);
    ECDSA_SIG *sig = ECDSA_SIG_new();
    ECDSA_SIG_set0(sig, BN_bin2bn(pbSignature, SIGNATURE_SIZE / 2, NULL),
                   BN_bin2bn(pbSignature + SIGNATURE_SIZE / 2, SIGNATURE_SIZE / 2, NULL));
    int ok = ECDSA_do_verify(hash->value, HASH_SIZE, sig, ((KEY *)hPubKey)->key);
    ECDSA_SIG_free(sig);
    return ok == 1 ? 1 : fail(NTE_BAD_SIGNATURE);
}

/* CERT_PUBLIC_KEY_INFO и его данные (OID, параметры, точка открытого ключа) в одном буфере. */
BOOL CryptExportPublicKeyInfo(uintptr_t hProv, DWORD dwKeySpec, DWORD dwCertEncodingType,
                              CERT_PUBLIC_KEY_INFO *pInfo, DWORD *pcbInfo)
{
    PROV *prov = (PROV *)hProv;
    if (prov->key == NULL || dwKeySpec != AT_SIGNATURE)
        return fail(NTE_NO_KEY);
    ASN1_OBJECT *curve = OBJ_txt2obj(BIGN_CURVE_OID, 1);
    int cbParameters = i2d_ASN1_OBJECT(curve, NULL);
    int cbKey = i2o_ECPublicKey(prov->key, NULL);
    DWORD need = (DWORD)(sizeof(CERT_PUBLIC_KEY_INFO) + sizeof(BIGN_OID) + cbParameters + cbKey);
    BOOL ok = 1;
    if (pInfo != NULL && *pcbInfo < need) {
        ok = fail(ERROR_MORE_DATA);
    } else if (pInfo != NULL) {
        unsigned char *p = (unsigned char *)(pInfo + 1);
        pInfo->Algorithm.pszObjId = memcpy(p, BIGN_OID, sizeof(BIGN_OID));
        p += sizeof(BIGN_OID);
        pInfo->Algorithm.Parameters.cbData = (DWORD)cbParameters;
        pInfo->Algorithm.Parameters.pbData = p;
        i2d_ASN1_OBJECT(curve, &p);
        pInfo->PublicKey.cbData = (DWORD)cbKey;
        pInfo->PublicKey.pbData = p;
        pInfo->PublicKey.cUnusedBits = 0;
        i2o_ECPublicKey(prov->key, &p);
    }
    if (ok)
        *pcbInfo = need;
    ASN1_OBJECT_free(curve);
    return ok;
}

BOOL CryptImportPublicKeyInfo(uintptr_t hProv, DWORD dwCertEncodingType, const CERT_PUBLIC_KEY_INFO *pInfo,
                              uintptr_t *phKey)
{
    if (strcmp(pInfo->Algorithm.pszObjId, BIGN_OID) != 0)
        return fail(NTE_BAD_ALGID);
    EC_KEY *ec = EC_KEY_new_by_curve_name(NID_X9_62_prime256v1);
    const unsigned char *p = pInfo->PublicKey.pbData;
    if (o2i_ECPublicKey(&ec, &p, pInfo->PublicKey.cbData) == NULL) {
        EC_KEY_free(ec);
        return fail(NTE_BAD_KEYSET);
    }
    KEY *key = calloc(1, sizeof(KEY));
    key->key = ec;
    *phKey = (uintptr_t)key;
    return 1;
}

void *CertDuplicateCertificateContext(void *pCertContext)
{
    return pCertContext;
}

BOOL CertFreeCertificateContext(void *pCertContext)
{
    return 1;
}

BOOL CryptAcquireCertificatePrivateKey(void *pCert, DWORD dwFlags, void *pvReserved, uintptr_t *phCryptProv,
                                       DWORD *pdwKeySpec, BOOL *pfCallerFreeProv)
{
    char container[sizeof last_container];
    snprintf(container, sizeof container, "%s", last_container);
    if (!*container)
        return fail(NTE_BAD_KEYSET);
    if (!open_container(phCryptProv, container, last_type))
        return 0;
    *pdwKeySpec = AT_SIGNATURE;
    *pfCallerFreeProv = 1;
    return 1;
}

BOOL CryptUIDlgViewCertificateW(const void *pCertViewInfo, BOOL *pfPropertiesChanged)
{
    return 1;
}

void *LocalAlloc(unsigned uFlags, size_t uBytes)
{
    return (uFlags & 0x40) ? calloc(1, uBytes ? uBytes : 1) : malloc(uBytes ? uBytes : 1);
}

void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}
