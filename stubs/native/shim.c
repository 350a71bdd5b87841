/*
 * Stand-in for the native library "shim" (libshim.so), the TLS transport
 * behind Shared.Ssl.SslWrapper. Written from the C# callers in src/
 * (SslWrapper.cs, SslSocket.cs, VpnProxySite.cs, VpnDriverCommunication.cs,
 * ApplicationContext.cs); it is not the original library. Only the
 * functions src/ calls are here.
 *
 * - shim_connect: TCP + TLS (OpenSSL). timeout is in seconds. ca is the
 *   trusted CA as PEM text or base64 DER; p12 is the client certificate as
 *   base64 PKCS#12 (empty password) or PEM text with certificate and key.
 *   Returns a nonzero handle, or 0 with the error filled in.
 * - shim_read / shim_write: bytes moved, 0 on timeout, -1 on error or close.
 * - shim_pack / shim_unpack: algorithm 0 = copy, 2 = zlib.
 * - shim_mum_*: multi-user mode does not exist here (NO_DLL).
 */
#define _GNU_SOURCE /* memmem */
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/ssl.h>
#include <openssl/x509v3.h>
#if OPENSSL_VERSION_NUMBER >= 0x30000000L
#include <openssl/provider.h>
#endif
#include <zlib.h>

/* Shared.Vpn.VpnErrorCode */
enum {
    VPN_NONE = 0,
    VPN_GENERIC = 1,
    VPN_SSL = 3,
    VPN_BAD_CLIENT_CERT = 4,
    VPN_BAD_SERVER_CERT = 5,
    VPN_BAD_CA_CERT = 6,
    VPN_SERVER_NAME = 7,
    VPN_TIMEOUT = 8,
    VPN_CRL_REVOKED = 11,
    VPN_ILLEGAL_PARAMETER = 100,
    VPN_NETWORK = 107
};

/* SslWrapper.ShimMumResult */
#define MUM_NO_DLL (-2)

/* SslWrapper.SpaArgs */
typedef struct {
    const char *mode;
    const char *name;
    const char *key;
} SpaArgs;

/* SslWrapper.ConnectArgs: C# bool marshals as a 4-byte int */
typedef struct {
    const char *id;
    const char *hostname;
    const char *ip;
    int32_t port;
    int32_t timeout;
    int32_t tunnel;
    int32_t dtls;
    int32_t no_crl;
    const char *p12;
    const char *ca;
    const char *realip;
    const char *clientVersion;
} ConnectArgs;

/* Shared.Vpn.VpnDriverError: StructLayout Sequential, Pack = 1 */
#pragma pack(push, 1)
typedef struct {
    int32_t code;
    char text[512];
} VpnDriverError;
#pragma pack(pop)

typedef void (*log_callback)(const char *line);

struct conn {
    uint32_t handle;
    int fd;
    SSL_CTX *ctx;
    SSL *ssl;
    pthread_mutex_t lock; /* serialises SSL calls and err */
    int refs;             /* guarded by table_lock */
    VpnDriverError err;
    struct conn *next;
};

static log_callback log_cb;
static int log_level = -1;
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static struct conn *conns;
static uint32_t next_handle = 1;
static VpnDriverError connect_err; /* last failed shim_connect (handle 0) */
static pthread_once_t init_once = PTHREAD_ONCE_INIT;

static void shim_log(int level, const char *fmt, ...)
{
    char line[1024];
    log_callback cb = log_cb;
    va_list ap;

    if (!cb || log_level < 0 || level > log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    cb(line);
}

static void set_error(VpnDriverError *e, int code, const char *fmt, ...)
{
    va_list ap;

    memset(e, 0, sizeof *e);
    e->code = code;
    va_start(ap, fmt);
    vsnprintf(e->text, sizeof e->text, fmt, ap);
    va_end(ap);
    shim_log(1, "error %d: %s", code, e->text);
}

static const char *str(const char *s)
{
    return s ? s : "";
}

static void init(void)
{
#if OPENSSL_VERSION_NUMBER >= 0x30000000L
    /* older PKCS#12 files use legacy ciphers */
    OSSL_PROVIDER_load(NULL, "legacy");
    OSSL_PROVIDER_load(NULL, "default");
#endif
    OPENSSL_init_ssl(0, NULL);
}

static int64_t now_ms(void)
{
    struct timespec ts;

    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* timeout in seconds; <= 0 means no limit (deadline -1) */
static int64_t deadline_of(int timeout)
{
    return timeout > 0 ? now_ms() + (int64_t)timeout * 1000 : -1;
}

/* >0 ready, 0 timeout, <0 error */
static int wait_fd(int fd, short events, int64_t deadline)
{
    struct pollfd p;
    int ms, r;

    for (;;) {
        ms = -1;
        if (deadline >= 0) {
            int64_t left = deadline - now_ms();
            ms = left > 0 ? (int)left : 0;
        }
        p.fd = fd;
        p.events = events;
        p.revents = 0;
        r = poll(&p, 1, ms);
        if (r < 0 && errno == EINTR)
            continue;
        return r;
    }
}

/* ---- handles ---- */

static struct conn *conn_get(uint32_t handle)
{
    struct conn *c;

    pthread_mutex_lock(&table_lock);
    for (c = conns; c; c = c->next)
        if (c->handle == handle)
            break;
    if (c)
        c->refs++;
    pthread_mutex_unlock(&table_lock);
    return c;
}

static void conn_put(struct conn *c)
{
    int last;

    pthread_mutex_lock(&table_lock);
    last = --c->refs == 0;
    pthread_mutex_unlock(&table_lock);
    if (!last)
        return;
    if (c->ssl)
        SSL_free(c->ssl);
    if (c->ctx)
        SSL_CTX_free(c->ctx);
    if (c->fd >= 0)
        close(c->fd);
    pthread_mutex_destroy(&c->lock);
    free(c);
}

/* ---- certificates ---- */

/* PEM text as is, else base64 (of DER or of PEM) decoded; NULL if neither */
static BIO *open_blob(const char *text, int *pem)
{
    EVP_ENCODE_CTX *ctx;
    unsigned char *buf;
    int n1 = 0, n2 = 0, ok;
    size_t len = strlen(text);
    BIO *bio = NULL;

    *pem = strstr(text, "-----BEGIN") != NULL;
    if (*pem)
        return BIO_new_mem_buf(text, -1);
    buf = malloc(len + 1);
    ctx = EVP_ENCODE_CTX_new();
    if (!buf || !ctx) {
        free(buf);
        EVP_ENCODE_CTX_free(ctx);
        return NULL;
    }
    EVP_DecodeInit(ctx);
    ok = EVP_DecodeUpdate(ctx, buf, &n1, (const unsigned char *)text, (int)len) >= 0 &&
         EVP_DecodeFinal(ctx, buf + n1, &n2) >= 0 && n1 + n2 > 0;
    EVP_ENCODE_CTX_free(ctx);
    if (ok) {
        *pem = memmem(buf, (size_t)(n1 + n2), "-----BEGIN", 10) != NULL;
        bio = BIO_new(BIO_s_mem());
        if (bio) {
            BIO_write(bio, buf, n1 + n2);
            BIO_set_flags(bio, BIO_FLAGS_NONCLEAR_RST); /* BIO_reset rewinds */
        }
    }
    free(buf);
    return bio;
}

static int load_ca(SSL_CTX *ctx, const char *ca, VpnDriverError *e)
{
    X509_STORE *store = SSL_CTX_get_cert_store(ctx);
    int pem;
    BIO *bio = open_blob(ca, &pem);
    X509 *x;
    int count = 0;

    if (bio && pem) {
        while ((x = PEM_read_bio_X509(bio, NULL, NULL, NULL))) {
            if (X509_STORE_add_cert(store, x))
                count++;
            X509_free(x);
        }
    } else if (bio && (x = d2i_X509_bio(bio, NULL))) {
        if (X509_STORE_add_cert(store, x))
            count++;
        X509_free(x);
    }
    BIO_free(bio);
    ERR_clear_error();
    if (count == 0) {
        set_error(e, VPN_BAD_CA_CERT, "CA certificate could not be read");
        return -1;
    }
    X509_STORE_set_flags(store, X509_V_FLAG_PARTIAL_CHAIN);
    SSL_CTX_set_verify(ctx, SSL_VERIFY_PEER, NULL);
    shim_log(2, "loaded %d CA certificate(s)", count);
    return 0;
}

static int load_client_cert(SSL_CTX *ctx, const char *p12, VpnDriverError *e)
{
    int pem;
    BIO *bio = open_blob(p12, &pem);
    PKCS12 *pkcs = NULL;
    EVP_PKEY *key = NULL;
    X509 *cert = NULL;
    STACK_OF(X509) *chain = NULL;
    int ok = 0;

    if (bio && pem) {
        cert = PEM_read_bio_X509(bio, NULL, NULL, NULL);
        BIO_reset(bio);
        key = PEM_read_bio_PrivateKey(bio, NULL, NULL, NULL);
    } else if (bio && (pkcs = d2i_PKCS12_bio(bio, NULL))) {
        if (!PKCS12_parse(pkcs, "", &key, &cert, &chain))
            PKCS12_parse(pkcs, NULL, &key, &cert, &chain);
        PKCS12_free(pkcs);
    }
    BIO_free(bio);
    if (cert && key && SSL_CTX_use_certificate(ctx, cert) == 1 &&
        SSL_CTX_use_PrivateKey(ctx, key) == 1 && SSL_CTX_check_private_key(ctx) == 1) {
        ok = 1;
        while (chain && sk_X509_num(chain) > 0)
            SSL_CTX_add_extra_chain_cert(ctx, sk_X509_shift(chain));
    }
    X509_free(cert);
    EVP_PKEY_free(key);
    sk_X509_pop_free(chain, X509_free);
    ERR_clear_error();
    if (!ok) {
        set_error(e, VPN_BAD_CLIENT_CERT, "client certificate could not be read");
        return -1;
    }
    return 0;
}

/* error for a failed SSL call; err from SSL_get_error */
static void ssl_error(VpnDriverError *e, SSL *ssl, int err, int has_ca, const char *what)
{
    unsigned long code = ERR_peek_last_error();
    long verify = SSL_get_verify_result(ssl);
    char buf[256];

    if (has_ca && verify != X509_V_OK) {
        set_error(e, verify == X509_V_ERR_HOSTNAME_MISMATCH ? VPN_SERVER_NAME : VPN_BAD_SERVER_CERT,
                  "server certificate verification failed: %s", X509_verify_cert_error_string(verify));
    } else if (err == SSL_ERROR_ZERO_RETURN) {
        set_error(e, VPN_NETWORK, "%s: connection closed by peer", what);
    } else if (err == SSL_ERROR_SYSCALL && code == 0) {
        set_error(e, VPN_NETWORK, "%s: connection lost: %s", what, errno ? strerror(errno) : "unexpected EOF");
    } else {
        switch (ERR_GET_LIB(code) == ERR_LIB_SSL ? ERR_GET_REASON(code) : 0) {
        case SSL_R_SSLV3_ALERT_BAD_CERTIFICATE:
        case SSL_R_SSLV3_ALERT_UNSUPPORTED_CERTIFICATE:
        case SSL_R_SSLV3_ALERT_CERTIFICATE_EXPIRED:
        case SSL_R_TLSV1_ALERT_UNKNOWN_CA:
        case SSL_R_TLSV13_ALERT_CERTIFICATE_REQUIRED:
            set_error(e, VPN_BAD_CLIENT_CERT, "%s: client certificate rejected by server", what);
            break;
        case SSL_R_SSLV3_ALERT_CERTIFICATE_REVOKED:
            set_error(e, VPN_CRL_REVOKED, "%s: client certificate revoked", what);
            break;
#ifdef SSL_R_UNEXPECTED_EOF_WHILE_READING
        case SSL_R_UNEXPECTED_EOF_WHILE_READING:
            set_error(e, VPN_NETWORK, "%s: connection closed by peer", what);
            break;
#endif
        default:
            ERR_error_string_n(code, buf, sizeof buf);
            set_error(e, VPN_SSL, "%s: %s", what, code ? buf : "TLS error");
        }
    }
    ERR_clear_error();
}

/* ---- connect ---- */

static int tcp_connect(const char *host, int numeric, int port, int64_t deadline, VpnDriverError *e)
{
    struct addrinfo hints, *res, *ai;
    char service[16];
    int fd = -1, rc, soerr, timed_out = 0;
    socklen_t sl;

    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    hints.ai_flags = numeric ? AI_NUMERICHOST : 0;
    snprintf(service, sizeof service, "%d", port);
    rc = getaddrinfo(host, service, &hints, &res);
    if (rc != 0) {
        set_error(e, VPN_NETWORK, "cannot resolve '%s': %s", host, gai_strerror(rc));
        return -1;
    }
    for (ai = res; ai; ai = ai->ai_next) {
        fd = socket(ai->ai_family, ai->ai_socktype | SOCK_CLOEXEC, ai->ai_protocol);
        if (fd < 0)
            continue;
        fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK);
        if (connect(fd, ai->ai_addr, ai->ai_addrlen) == 0)
            break;
        if (errno == EINPROGRESS) {
            rc = wait_fd(fd, POLLOUT, deadline);
            soerr = 0;
            sl = sizeof soerr;
            if (rc > 0 && getsockopt(fd, SOL_SOCKET, SO_ERROR, &soerr, &sl) == 0 && soerr == 0)
                break;
            if (rc == 0)
                timed_out = 1;
            errno = soerr ? soerr : errno;
        }
        close(fd);
        fd = -1;
        if (timed_out)
            break;
    }
    freeaddrinfo(res);
    if (fd < 0) {
        if (timed_out)
            set_error(e, VPN_TIMEOUT, "timeout connecting to %s port %d", host, port);
        else
            set_error(e, VPN_NETWORK, "cannot connect to %s port %d: %s", host, port, strerror(errno));
    }
    return fd;
}

static int tls_handshake(SSL *ssl, int fd, int has_ca, int64_t deadline, VpnDriverError *e)
{
    int r, err;

    for (;;) {
        ERR_clear_error();
        r = SSL_connect(ssl);
        if (r == 1)
            return 0;
        err = SSL_get_error(ssl, r);
        if (err != SSL_ERROR_WANT_READ && err != SSL_ERROR_WANT_WRITE) {
            ssl_error(e, ssl, err, has_ca, "TLS handshake");
            return -1;
        }
        r = wait_fd(fd, err == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline);
        if (r == 0) {
            set_error(e, VPN_TIMEOUT, "timeout in TLS handshake");
            return -1;
        }
        if (r < 0) {
            set_error(e, VPN_NETWORK, "TLS handshake: %s", strerror(errno));
            return -1;
        }
    }
}

uint32_t shim_connect(const ConnectArgs *args, const SpaArgs *spa, VpnDriverError *out)
{
    VpnDriverError e;
    struct conn *c;
    const char *host;
    int has_ca, numeric;
    int64_t deadline;

    pthread_once(&init_once, init);
    memset(&e, 0, sizeof e);
    if (!args || (!*str(args->ip) && !*str(args->hostname)) || args->port <= 0 || args->port > 65535) {
        set_error(&e, VPN_ILLEGAL_PARAMETER, "no address or bad port");
        goto fail;
    }
    numeric = *str(args->ip) != 0;
    host = numeric ? args->ip : args->hostname;
    deadline = deadline_of(args->timeout);
    shim_log(1, "connect id '%s' host '%s' ip '%s' port %d timeout %ds tunnel %d dtls %d version '%s'",
             str(args->id), str(args->hostname), str(args->ip), args->port, args->timeout,
             args->tunnel, args->dtls, str(args->clientVersion));
    if (spa)
        shim_log(1, "SPA mode '%s' name '%s' (SPA is not sent by this stand-in)", str(spa->mode), str(spa->name));
    if (*str(args->realip))
        shim_log(2, "realip '%s' ignored", args->realip);
    if (args->dtls)
        shim_log(1, "DTLS is not available in this stand-in, using TLS over TCP");

    c = calloc(1, sizeof *c);
    if (!c) {
        set_error(&e, VPN_GENERIC, "out of memory");
        goto fail;
    }
    c->fd = -1;
    c->refs = 1;
    pthread_mutex_init(&c->lock, NULL);
    c->ctx = SSL_CTX_new(TLS_client_method());
    if (!c->ctx) {
        set_error(&e, VPN_SSL, "cannot create TLS context");
        goto fail_conn;
    }
    SSL_CTX_set_min_proto_version(c->ctx, TLS1_2_VERSION);
    SSL_CTX_set_mode(c->ctx, SSL_MODE_ENABLE_PARTIAL_WRITE | SSL_MODE_ACCEPT_MOVING_WRITE_BUFFER);
    has_ca = *str(args->ca) != 0;
    if (has_ca && load_ca(c->ctx, args->ca, &e) < 0)
        goto fail_conn;
    if (!has_ca) {
        SSL_CTX_set_verify(c->ctx, SSL_VERIFY_NONE, NULL);
        shim_log(1, "no CA given: server certificate is not verified");
    }
    if (*str(args->p12) && load_client_cert(c->ctx, args->p12, &e) < 0)
        goto fail_conn;

    c->fd = tcp_connect(host, numeric, args->port, deadline, &e);
    if (c->fd < 0)
        goto fail_conn;
    c->ssl = SSL_new(c->ctx);
    if (!c->ssl || !SSL_set_fd(c->ssl, c->fd)) {
        set_error(&e, VPN_SSL, "cannot create TLS session");
        goto fail_conn;
    }
    if (*str(args->hostname)) {
        SSL_set_tlsext_host_name(c->ssl, args->hostname);
        if (has_ca)
            SSL_set1_host(c->ssl, args->hostname);
    }
    if (tls_handshake(c->ssl, c->fd, has_ca, deadline, &e) < 0)
        goto fail_conn;

    pthread_mutex_lock(&table_lock);
    c->handle = next_handle++;
    if (next_handle == 0)
        next_handle = 1;
    c->next = conns;
    conns = c;
    pthread_mutex_unlock(&table_lock);
    shim_log(1, "handle %u: connected to %s port %d with %s", c->handle, host, args->port, SSL_get_version(c->ssl));
    if (out)
        memset(out, 0, sizeof *out);
    return c->handle;

fail_conn:
    conn_put(c);
fail:
    pthread_mutex_lock(&table_lock);
    connect_err = e;
    pthread_mutex_unlock(&table_lock);
    if (out)
        *out = e;
    return 0;
}

void shim_disconnect(uint32_t handle)
{
    struct conn *c, **pp;

    pthread_mutex_lock(&table_lock);
    for (pp = &conns; (c = *pp); pp = &c->next)
        if (c->handle == handle) {
            *pp = c->next;
            break;
        }
    pthread_mutex_unlock(&table_lock);
    if (!c)
        return;
    pthread_mutex_lock(&c->lock);
    SSL_shutdown(c->ssl);
    shutdown(c->fd, SHUT_RDWR); /* wakes a reader or writer still waiting */
    pthread_mutex_unlock(&c->lock);
    shim_log(1, "handle %u: disconnected", handle);
    conn_put(c);
}

void shim_get_last_error(uint32_t handle, VpnDriverError *out)
{
    struct conn *c;

    if (!out)
        return;
    if (handle == 0) {
        pthread_mutex_lock(&table_lock);
        *out = connect_err;
        pthread_mutex_unlock(&table_lock);
        return;
    }
    c = conn_get(handle);
    if (!c) {
        memset(out, 0, sizeof *out);
        out->code = VPN_GENERIC;
        snprintf(out->text, sizeof out->text, "unknown handle %u", handle);
        return;
    }
    pthread_mutex_lock(&c->lock);
    *out = c->err;
    pthread_mutex_unlock(&c->lock);
    conn_put(c);
}

/* one SSL_read or SSL_write with waiting; returns >0, 0 timeout, -1 error */
static int transfer(struct conn *c, unsigned char *buf, int len, int writing, int64_t deadline)
{
    int n, err, r;

    for (;;) {
        pthread_mutex_lock(&c->lock);
        ERR_clear_error();
        errno = 0;
        n = writing ? SSL_write(c->ssl, buf, len) : SSL_read(c->ssl, buf, len);
        err = n > 0 ? SSL_ERROR_NONE : SSL_get_error(c->ssl, n);
        if (n <= 0 && err != SSL_ERROR_WANT_READ && err != SSL_ERROR_WANT_WRITE)
            ssl_error(&c->err, c->ssl, err, 0, writing ? "write" : "read");
        pthread_mutex_unlock(&c->lock);
        if (n > 0)
            return n;
        if (err != SSL_ERROR_WANT_READ && err != SSL_ERROR_WANT_WRITE)
            return -1;
        r = wait_fd(c->fd, err == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline);
        if (r <= 0) {
            pthread_mutex_lock(&c->lock);
            if (r == 0)
                set_error(&c->err, VPN_TIMEOUT, "%s: timeout", writing ? "write" : "read");
            else
                set_error(&c->err, VPN_NETWORK, "%s: %s", writing ? "write" : "read", strerror(errno));
            pthread_mutex_unlock(&c->lock);
            return r == 0 ? 0 : -1;
        }
    }
}

int shim_read(uint32_t handle, unsigned char *buf, int len, int timeout)
{
    struct conn *c = conn_get(handle);
    int n;

    if (!c)
        return -1;
    if (!buf || len <= 0) {
        pthread_mutex_lock(&c->lock);
        set_error(&c->err, VPN_ILLEGAL_PARAMETER, "read: bad buffer");
        pthread_mutex_unlock(&c->lock);
        conn_put(c);
        return -1;
    }
    n = transfer(c, buf, len, 0, deadline_of(timeout));
    conn_put(c);
    return n;
}

int shim_write(uint32_t handle, const unsigned char *buf, int len, int timeout)
{
    struct conn *c = conn_get(handle);
    int64_t deadline = deadline_of(timeout);
    int done = 0, n;

    if (!c)
        return -1;
    while (buf && done < len) {
        n = transfer(c, (unsigned char *)buf + done, len - done, 1, deadline);
        if (n < 0)
            done = -1;
        if (n <= 0)
            break;
        done += n;
    }
    conn_put(c);
    return done;
}

void shim_set_log_callback(log_callback cb, int level)
{
    log_cb = cb;
    log_level = cb ? level : -1;
    shim_log(1, "log level %d", level);
}

/* the caller frees the returned string (free) */
char *shim_get_ssl_version(void)
{
    return strdup(OpenSSL_version(OPENSSL_VERSION));
}

void shim_log_device(const char *msg)
{
    shim_log(1, "device: %s", str(msg));
}

/* ---- compression: 0 = none (copy), 2 = zlib ---- */

int shim_pack(unsigned char alg, const unsigned char *in, int inlen, unsigned char *out, int outpos, int outlen)
{
    uLongf n = (uLongf)outlen;

    if (!in || !out || inlen < 0 || outpos < 0 || outlen < 0)
        return -1;
    out += outpos;
    switch (alg) {
    case 0:
        if (inlen > outlen)
            return -1;
        memcpy(out, in, (size_t)inlen);
        return inlen;
    case 2:
        if (compress2(out, &n, in, (uLong)inlen, Z_DEFAULT_COMPRESSION) != Z_OK)
            return -1;
        return (int)n;
    default:
        return -1;
    }
}

int shim_unpack(unsigned char alg, const unsigned char *in, int inpos, int inlen, unsigned char *out, int outlen)
{
    uLongf n = (uLongf)outlen;

    if (!in || !out || inpos < 0 || inlen < 0 || outlen < 0)
        return -1;
    in += inpos;
    switch (alg) {
    case 0:
        if (inlen > outlen)
            return -1;
        memcpy(out, in, (size_t)inlen);
        return inlen;
    case 2:
        if (uncompress(out, &n, in, (uLong)inlen) != Z_OK)
            return -1;
        return (int)n;
    default:
        return -1;
    }
}

/* ---- multi-user mode (Windows terminal server): not available ---- */

int shim_mum_enable(void)
{
    return MUM_NO_DLL;
}

int shim_mum_add_mapping(const char *ip)
{
    (void)ip;
    return MUM_NO_DLL;
}

int shim_mum_remove_mapping(void)
{
    return MUM_NO_DLL;
}
