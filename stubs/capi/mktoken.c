/*
 * Часть заглушки (stand-in) Avest CSP: создаёт контейнер на носителе заглушки (avcsp.c) и выпускает
 * его сертификат - для проб и тестов.
 *
 *   mktoken <контейнер> <субъект> <действует с, дней от сегодня> <по, дней от сегодня> <папка>
 *   mktoken user1 "/CN=Иванов Иван/serialNumber=BY1234567" -1 365 out
 *
 * Ключ контейнера (EC P-256) пишется в AVEST_TOKEN_DIR (по умолчанию ~/.avest-token). Сертификат
 * <папка>/<контейнер>.cer: алгоритм открытого ключа - OID bign, значение ключа - то, что отдаёт
 * CryptExportPublicKeyInfo, SubjectKeyIdentifier - SHA-1 этого значения. Его выпускает тестовый
 * удостоверяющий центр с ключом RSA (<папка>/ca.cer и ca.key; создаются при первом запуске).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/ec.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/x509v3.h>

#define BIGN_OID "1.2.112.0.2.0.34.101.45.2.1"
#define BIGN_CURVE_OID "1.2.112.0.2.0.34.101.45.3.1"

static void die(const char *message)
{
    fprintf(stderr, "mktoken: %s\n", message);
    exit(1);
}

/* "/CN=.../serialNumber=..." */
static X509_NAME *parse_name(const char *text)
{
    X509_NAME *name = X509_NAME_new();
    char *copy = strdup(text);
    for (char *part = strtok(copy, "/"); part != NULL; part = strtok(NULL, "/")) {
        char *value = strchr(part, '=');
        if (value == NULL)
            die("субъект задаётся как /CN=.../serialNumber=...");
        *value++ = '\0';
        if (!X509_NAME_add_entry_by_txt(name, part, MBSTRING_UTF8, (unsigned char *)value, -1, -1, 0))
            die("неизвестный атрибут субъекта");
    }
    free(copy);
    return name;
}

static void make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') {
            *p = '\0';
            mkdir(path, 0700);
            *p = '/';
        }
    mkdir(path, 0700);
}

static void add_ext(X509 *cert, X509 *issuer, int nid, const char *value)
{
    X509V3_CTX ctx;
    X509V3_set_ctx(&ctx, issuer, cert, NULL, NULL, 0);
    X509_EXTENSION *ext = X509V3_EXT_conf_nid(NULL, &ctx, nid, value);
    X509_add_ext(cert, ext, -1);
    X509_EXTENSION_free(ext);
}

static X509 *new_cert(X509_NAME *subject, long from_days, long to_days)
{
    X509 *cert = X509_new();
    unsigned char serial[16];
    RAND_bytes(serial, sizeof serial);
    serial[0] &= 0x7F;
    BIGNUM *bn = BN_bin2bn(serial, sizeof serial, NULL);
    BN_to_ASN1_INTEGER(bn, X509_get_serialNumber(cert));
    BN_free(bn);
    X509_set_version(cert, 2);
    X509_set_subject_name(cert, subject);
    X509_gmtime_adj(X509_getm_notBefore(cert), from_days * 86400);
    X509_gmtime_adj(X509_getm_notAfter(cert), to_days * 86400);
    return cert;
}

static void write_cert(const char *path, X509 *cert)
{
    FILE *f = fopen(path, "wb");
    if (f == NULL || !i2d_X509_fp(f, cert))
        die("не удалось записать сертификат");
    fclose(f);
}

/* Тестовый УЦ: загружается из папки или создаётся в ней. */
static X509 *load_ca(const char *dir, EVP_PKEY **key)
{
    char key_path[4096], cert_path[4096];
    snprintf(key_path, sizeof key_path, "%s/ca.key", dir);
    snprintf(cert_path, sizeof cert_path, "%s/ca.cer", dir);
    FILE *f = fopen(key_path, "r");
    if (f != NULL) {
        *key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
        fclose(f);
        f = fopen(cert_path, "rb");
        X509 *ca = f != NULL ? d2i_X509_fp(f, NULL) : NULL;
        if (f != NULL)
            fclose(f);
        if (*key == NULL || ca == NULL)
            die("не удалось прочитать ca.key и ca.cer");
        return ca;
    }
    *key = EVP_RSA_gen(2048);
    X509_NAME *name = parse_name("/CN=Тестовый УЦ (заглушка)");
    X509 *ca = new_cert(name, -1, 3650);
    X509_NAME_free(name);
    X509_set_issuer_name(ca, X509_get_subject_name(ca));
    X509_set_pubkey(ca, *key);
    add_ext(ca, ca, NID_basic_constraints, "critical,CA:TRUE");
    add_ext(ca, ca, NID_key_usage, "critical,keyCertSign,cRLSign");
    add_ext(ca, ca, NID_subject_key_identifier, "hash");
    X509_sign(ca, *key, EVP_sha256());
    f = fopen(key_path, "w");
    if (f == NULL || !PEM_write_PrivateKey(f, *key, NULL, NULL, 0, NULL, NULL))
        die("не удалось записать ca.key");
    fclose(f);
    write_cert(cert_path, ca);
    return ca;
}

int main(int argc, char **argv)
{
    if (argc != 6)
        die("mktoken <контейнер> <субъект> <с, дней от сегодня> <по, дней от сегодня> <папка>");
    char dir[4096], path[8192];
    if (getenv("AVEST_TOKEN_DIR") != NULL && *getenv("AVEST_TOKEN_DIR"))
        snprintf(dir, sizeof dir, "%s", getenv("AVEST_TOKEN_DIR"));
    else
        snprintf(dir, sizeof dir, "%s/.avest-token", getenv("HOME") ? getenv("HOME") : ".");
    make_dirs(dir);
    make_dirs(argv[5]);
    snprintf(path, sizeof path, "%s/%s", dir, argv[1]);
    FILE *f = fopen(path, "r");
    if (f != NULL)
        die("такой контейнер уже есть");

    EC_KEY *key = EC_KEY_new_by_curve_name(NID_X9_62_prime256v1);
    EC_KEY_generate_key(key);
    f = fopen(path, "w");
    if (f == NULL || !PEM_write_ECPrivateKey(f, key, NULL, NULL, 0, NULL, NULL))
        die("не удалось записать контейнер");
    fclose(f);

    EVP_PKEY *ca_key;
    X509 *ca = load_ca(argv[5], &ca_key);
    X509_NAME *subject = parse_name(argv[2]);
    X509 *cert = new_cert(subject, atol(argv[3]), atol(argv[4]));
    X509_set_issuer_name(cert, X509_get_subject_name(ca));

    /* Открытый ключ: OID bign с параметрами кривой и точка, как у CryptExportPublicKeyInfo. */
    int cb_key = i2o_ECPublicKey(key, NULL);
    unsigned char *bits = OPENSSL_malloc(cb_key), *p = bits;
    i2o_ECPublicKey(key, &p);
    X509_PUBKEY_set0_param(X509_get_X509_PUBKEY(cert), OBJ_txt2obj(BIGN_OID, 1), V_ASN1_OBJECT,
                           OBJ_txt2obj(BIGN_CURVE_OID, 1), bits, cb_key);

    unsigned char id[20];
    EVP_Digest(bits, cb_key, id, NULL, EVP_sha1(), NULL);
    ASN1_OCTET_STRING *ski = ASN1_OCTET_STRING_new();
    ASN1_OCTET_STRING_set(ski, id, sizeof id);
    X509_add1_ext_i2d(cert, NID_subject_key_identifier, ski, 0, 0);
    add_ext(cert, ca, NID_key_usage, "critical,digitalSignature,nonRepudiation");
    if (!X509_sign(cert, ca_key, EVP_sha256()))
        die("не удалось подписать сертификат");

    snprintf(path, sizeof path, "%s/%s.cer", argv[5], argv[1]);
    write_cert(path, cert);
    printf("%s\n", path);
    return 0;
}
