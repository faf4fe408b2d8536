/* Stand-in for Windows CryptoAPI (crypt32 and advapi32) on Linux, on OpenSSL's libcrypto: only the
 * calls that CALVALINCrypto makes. Every provider type is accepted, 32819 hashes with SHA-256, and
 * the "My" store is the folder of PKCS#12 files in which .NET's X509Store (CurrentUser, My) keeps its
 * certificates; their keys are key-exchange keys (AT_KEYEXCHANGE), as CryptoAPI imports those of a
 * PKCS#12 file. Errors are left in errno, where .NET's Marshal.GetLastWin32Error reads them. */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/pkcs12.h>
#include <openssl/x509.h>
#include <openssl/x509v3.h>

typedef int BOOL;
typedef unsigned int DWORD;
typedef struct { DWORD cbData; unsigned char *pbData; } BLOB;
typedef struct { DWORD low, high; } FILETIME;
typedef struct { char *pszObjId; BLOB Parameters; } ALGORITHM;
typedef struct { DWORD dwCertEncodingType; unsigned char *pbCertEncoded; DWORD cbCertEncoded;
    void *pCertInfo; void *hCertStore; } CERT_CONTEXT;
typedef struct { BLOB SerialNumber; FILETIME RevocationDate; DWORD cExtension; void *rgExtension; } CRL_ENTRY;
typedef struct { DWORD dwVersion; ALGORITHM SignatureAlgorithm; BLOB Issuer; FILETIME ThisUpdate, NextUpdate;
    DWORD cCRLEntry; CRL_ENTRY *rgCRLEntry; DWORD cExtension; void *rgExtension; } CRL_INFO;
typedef struct { DWORD dwCertEncodingType; unsigned char *pbCrlEncoded; DWORD cbCrlEncoded;
    CRL_INFO *pCrlInfo; void *hCertStore; } CRL_CONTEXT;
typedef struct { void *pwszContainerName, *pwszProvName; DWORD dwProvType, dwFlags, cProvParam;
    void *rgProvParam; DWORD dwKeySpec; } CRYPT_KEY_PROV_INFO;

#define ENCODING 0x10001            /* X509_ASN_ENCODING | PKCS_7_ASN_ENCODING */
#define AT_KEYEXCHANGE 1
#define PROVIDER_TYPE 420           /* SignerHelper's PrimaryProviderType */
#define ERROR_MORE_DATA 234
#define NTE_BAD_ALGID 0x80090008
#define NTE_BAD_TYPE 0x8009000A
#define NTE_NO_KEY 0x8009000D
#define CRYPT_E_NO_MATCH 0x80092009
#define CRYPT_E_NOT_FOUND 0x80092004

struct prov { EVP_PKEY *key; };
struct hash { EVP_MD_CTX *md; EVP_PKEY *key; };
struct entry { X509 *x; EVP_PKEY *key; struct entry *next; };
struct store { struct entry *first; };
struct ctx { CERT_CONTEXT c; X509 *x; EVP_PKEY *key; struct ctx *next; };   /* c first: its address is the handle */
struct crl { CRL_CONTEXT c; CRL_INFO info; X509_CRL *crl; CRL_ENTRY entries[]; };

static struct ctx *contexts;         /* the certificate contexts handed out and not yet freed */

static BOOL fail(DWORD code)
{
    errno = (int)code;
    return 0;
}

static BOOL copy_out(void *dst, DWORD *len, const void *src, DWORD n)
{
    if (dst && *len < n)
    {
        *len = n;
        return fail(ERROR_MORE_DATA);
    }
    if (dst)
        memcpy(dst, src, n);
    *len = n;
    return 1;
}

static EVP_PKEY *up_ref(EVP_PKEY *key)
{
    if (key)
        EVP_PKEY_up_ref(key);
    return key;
}

/* Reads every *.pfx of the store's folder (PKCS#12, empty password); none when it is missing. */
static struct store *load_store(const char *name)
{
    struct store *s = calloc(1, sizeof *s);
    char dir[4096], path[8192];
    int n = snprintf(dir, sizeof dir, "%s/.dotnet/corefx/cryptography/x509stores/%s", getenv("HOME"), name);
    for (int i = n - (int)strlen(name); i < n; i++)
        dir[i] = tolower((unsigned char)dir[i]);
    DIR *d = opendir(dir);
    struct dirent *f;
    while (d && (f = readdir(d)))
    {
        size_t len = strlen(f->d_name);
        if (len < 4 || strcmp(f->d_name + len - 4, ".pfx"))
            continue;
        snprintf(path, sizeof path, "%s/%s", dir, f->d_name);
        FILE *fp = fopen(path, "rb");
        PKCS12 *p12 = fp ? d2i_PKCS12_fp(fp, NULL) : NULL;
        struct entry e = { NULL, NULL, s->first };
        if (p12 && PKCS12_parse(p12, "", &e.key, &e.x, NULL) && e.x)
        {
            s->first = malloc(sizeof e);
            *s->first = e;
        }
        PKCS12_free(p12);
        if (fp)
            fclose(fp);
    }
    if (d)
        closedir(d);
    return s;
}

static void free_store(struct store *s)
{
    while (s && s->first)
    {
        struct entry *e = s->first;
        s->first = e->next;
        X509_free(e->x);
        EVP_PKEY_free(e->key);
        free(e);
    }
    free(s);
}

/* Takes over x and key. */
static struct ctx *new_ctx(X509 *x, EVP_PKEY *key)
{
    struct ctx *c = calloc(1, sizeof *c);
    c->x = x;
    c->key = key;
    c->c.dwCertEncodingType = ENCODING;
    c->c.cbCertEncoded = i2d_X509(x, &c->c.pbCertEncoded);
    return c;
}

static void free_ctx(struct ctx *c)
{
    OPENSSL_free(c->c.pbCertEncoded);
    X509_free(c->x);
    EVP_PKEY_free(c->key);
    free(c);
}

/* A context handed out here, or one made for the runtime's own X509 pointer (X509Certificate2.Handle),
 * with the private key that the store holds for it when withKey; *temp tells the caller to free it. */
static struct ctx *ctx_of(const void *h, int withKey, int *temp)
{
    struct ctx *c;
    for (c = contexts; c; c = c->next)
        if (c == h)
        {
            *temp = 0;
            return c;
        }
    unsigned char *der = NULL;
    int n = h ? i2d_X509((X509 *)h, &der) : 0;
    const unsigned char *p = der;
    X509 *x = n > 0 ? d2i_X509(NULL, &p, n) : NULL;
    OPENSSL_free(der);
    if (!x)
        return NULL;
    struct store *s = withKey ? load_store("My") : NULL;
    EVP_PKEY *key = NULL;
    for (struct entry *e = s ? s->first : NULL; e && !key; e = e->next)
        if (e->key && !X509_cmp(e->x, x))
            key = up_ref(e->key);
    free_store(s);
    *temp = 1;
    return new_ctx(x, key);
}

/* The Subject Key Identifier extension's value, else the SHA-1 of the public key. */
static void key_id(X509 *x, unsigned char *out, unsigned int *len)
{
    const ASN1_OCTET_STRING *ski = X509_get0_subject_key_id(x);
    if (ski && ASN1_STRING_length(ski) <= EVP_MAX_MD_SIZE)
        memcpy(out, ASN1_STRING_get0_data(ski), *len = ASN1_STRING_length(ski));
    else
        X509_pubkey_digest(x, EVP_sha1(), out, len);
}

static unsigned int digest(struct hash *h, unsigned char *out)
{
    unsigned int n = 0;
    EVP_MD_CTX *copy = EVP_MD_CTX_new();
    EVP_MD_CTX_copy_ex(copy, h->md);
    EVP_DigestFinal_ex(copy, out, &n);
    EVP_MD_CTX_free(copy);
    return n;
}

/* advapi32 */

BOOL CryptAcquireContext(struct prov **ph, const char *container, const char *provider, DWORD type, DWORD flags)
{
    *ph = calloc(1, sizeof **ph);
    return 1;
}

BOOL CryptReleaseContext(struct prov *p, DWORD flags)
{
    if (p)
        EVP_PKEY_free(p->key);
    free(p);
    return 1;
}

BOOL CryptSetProvParam(struct prov *p, DWORD param, const unsigned char *data, DWORD flags)
{
    return param == 33 ? 1 : fail(NTE_BAD_TYPE);    /* PP_SIGNATURE_PIN */
}

BOOL CryptCreateHash(struct prov *p, DWORD alg, void *key, DWORD flags, struct hash **ph)
{
    if (alg != 32819)
        return fail(NTE_BAD_ALGID);
    struct hash *h = calloc(1, sizeof *h);
    h->md = EVP_MD_CTX_new();
    EVP_DigestInit_ex(h->md, EVP_sha256(), NULL);
    h->key = p ? up_ref(p->key) : NULL;
    *ph = h;
    return 1;
}

BOOL CryptHashData(struct hash *h, const unsigned char *data, DWORD len, DWORD flags)
{
    return EVP_DigestUpdate(h->md, data, len);
}

BOOL CryptGetHashParam(struct hash *h, DWORD param, unsigned char *data, DWORD *len, DWORD flags)
{
    unsigned char md[EVP_MAX_MD_SIZE];
    if (param != 2)                                     /* HP_HASHVAL */
        return fail(NTE_BAD_TYPE);
    return copy_out(data, len, md, digest(h, md));
}

BOOL CryptDestroyHash(struct hash *h)
{
    if (h)
    {
        EVP_MD_CTX_free(h->md);
        EVP_PKEY_free(h->key);
    }
    free(h);
    return 1;
}

/* The signature in OpenSSL's encoding of the key's type: PKCS#1 v1.5 for RSA. */
BOOL CryptSignHash(struct hash *h, DWORD keySpec, const char *description, DWORD flags, unsigned char *sig, DWORD *len)
{
    if (keySpec != AT_KEYEXCHANGE || !h->key)
        return fail(NTE_NO_KEY);
    DWORD size = EVP_PKEY_get_size(h->key);
    if (!sig || *len < size)
    {
        *len = size;
        return sig ? fail(ERROR_MORE_DATA) : 1;
    }
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int n = digest(h, md);
    size_t out = *len;
    EVP_PKEY_CTX *pc = EVP_PKEY_CTX_new(h->key, NULL);
    BOOL ok = EVP_PKEY_sign_init(pc) > 0 && EVP_PKEY_CTX_set_signature_md(pc, EVP_sha256()) > 0
        && EVP_PKEY_sign(pc, sig, &out, md, n) > 0;
    EVP_PKEY_CTX_free(pc);
    *len = out;
    return ok ? 1 : fail(NTE_NO_KEY);
}

/* crypt32 */

struct store *CertOpenSystemStore(void *prov, const char *name)
{
    return load_store(name);
}

BOOL CertCloseStore(struct store *s, DWORD flags)
{
    free_store(s);
    return 1;
}

CERT_CONTEXT *CertFindCertificateInStore(struct store *s, DWORD encoding, DWORD flags, DWORD type,
    const BLOB *para, const void *prev)
{
    unsigned char id[EVP_MAX_MD_SIZE];
    unsigned int n;
    if (type != 983040)                                 /* CERT_FIND_KEY_IDENTIFIER */
        return fail(CRYPT_E_NOT_FOUND), NULL;
    for (struct entry *e = s->first; e; e = e->next)
    {
        key_id(e->x, id, &n);
        if (n == para->cbData && !memcmp(id, para->pbData, n))
        {
            X509_up_ref(e->x);
            struct ctx *c = new_ctx(e->x, up_ref(e->key));
            c->next = contexts;
            contexts = c;
            return &c->c;
        }
    }
    return fail(CRYPT_E_NOT_FOUND), NULL;
}

BOOL CertFreeCertificateContext(const void *h)
{
    for (struct ctx **p = &contexts; *p; p = &(*p)->next)
        if (*p == h)
        {
            struct ctx *c = *p;
            *p = c->next;
            free_ctx(c);
            break;
        }
    return 1;
}

BOOL CertGetCertificateContextProperty(const void *h, DWORD prop, void *data, DWORD *len)
{
    unsigned char id[EVP_MAX_MD_SIZE];
    unsigned int n = 0;
    CRYPT_KEY_PROV_INFO info = { 0 };
    const void *src = id;
    int temp;
    struct ctx *c = ctx_of(h, prop == 2, &temp);
    if (!c)
        return fail(CRYPT_E_NOT_FOUND);
    if (prop == 20)                                     /* CERT_KEY_IDENTIFIER_PROP_ID */
        key_id(c->x, id, &n);
    else if (prop == 2 && c->key)                       /* CERT_KEY_PROV_INFO_PROP_ID */
    {
        info.dwProvType = PROVIDER_TYPE;
        info.dwKeySpec = AT_KEYEXCHANGE;
        src = &info;
        n = sizeof info;
    }
    if (temp)
        free_ctx(c);
    return n ? copy_out(data, len, src, n) : fail(CRYPT_E_NOT_FOUND);
}

BOOL CryptAcquireCertificatePrivateKey(const void *h, DWORD flags, void *params, struct prov **ph,
    DWORD *keySpec, BOOL *callerFree)
{
    int temp;
    struct ctx *c = ctx_of(h, 1, &temp);
    EVP_PKEY *key = c ? up_ref(c->key) : NULL;
    if (c && temp)
        free_ctx(c);
    if (!key)
        return fail(NTE_NO_KEY);
    *ph = calloc(1, sizeof **ph);
    (*ph)->key = key;
    *keySpec = AT_KEYEXCHANGE;
    *callerFree = 1;
    return 1;
}

/* A DER CRL; each entry's serial number is the INTEGER's content, little-endian as in CryptoAPI. */
BOOL CryptQueryObject(DWORD type, const BLOB *blob, DWORD contentFlags, DWORD formatFlags, DWORD flags,
    DWORD *encoding, DWORD *contentType, DWORD *formatType, void **store, void **msg, const void **context)
{
    const unsigned char *p = blob->pbData;
    X509_CRL *x = type == 2 && (contentFlags & 8) && (formatFlags & 2) ? d2i_X509_CRL(NULL, &p, blob->cbData) : NULL;
    if (!x)
        return fail(CRYPT_E_NO_MATCH);
    STACK_OF(X509_REVOKED) *revoked = X509_CRL_get_REVOKED(x);
    int count = revoked ? sk_X509_REVOKED_num(revoked) : 0;
    struct crl *c = calloc(1, sizeof *c + count * sizeof(CRL_ENTRY));
    c->crl = x;
    c->c.dwCertEncodingType = ENCODING;
    c->c.pCrlInfo = &c->info;
    c->info.cCRLEntry = count;
    c->info.rgCRLEntry = c->entries;
    for (int i = 0; i < count; i++)
    {
        unsigned char *der = NULL;
        int n = i2d_ASN1_INTEGER(X509_REVOKED_get0_serialNumber(sk_X509_REVOKED_value(revoked, i)), &der);
        int head = der[1] & 0x80 ? 2 + (der[1] & 0x7f) : 2;
        BLOB *sn = &c->entries[i].SerialNumber;
        sn->cbData = n - head;
        sn->pbData = malloc(sn->cbData);
        for (int j = 0; j < (int)sn->cbData; j++)
            sn->pbData[j] = der[n - 1 - j];
        OPENSSL_free(der);
    }
    if (store)
        *store = NULL;
    *context = &c->c;
    return 1;
}

BOOL CertFreeCRLContext(CRL_CONTEXT *h)
{
    struct crl *c = (struct crl *)h;
    if (!c)
        return 1;
    for (DWORD i = 0; i < c->info.cCRLEntry; i++)
        free(c->entries[i].SerialNumber.pbData);
    X509_CRL_free(c->crl);
    free(c);
    return 1;
}
