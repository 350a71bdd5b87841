/*
 * Stand-in for the native library "sdp_proxy" (libsdp_proxy.so), the proxy
 * engine behind Shared.Proxy.SdpProxyWrapper. Written from the C# callers
 * in src/ (SdpProxyWrapper.cs, ProxyVpnDevice.cs, VpnProxySite.cs); it is
 * not the original library.
 *
 * It keeps the gateways, routes, DNS settings and PAC script it is given,
 * and while sdp_proxy_run runs it serves the current PAC script over
 * HTTP/1.0 on the PAC listen host and the first free port of the PAC port
 * range. It does not proxy traffic. It reads each gateway's tunnel (a
 * libshim handle, read with shim_read): control packets
 * [250, subtype, lenHi, lenLo, payload] go whole to the gateway's control
 * callback, IPv4 packets are dropped, and a tunnel that closes (or sends
 * anything else) is reported once to the close callback, unless the
 * gateway was removed first.
 * Gateway ids are 1, 2, 3, ... (the caller uses -1 for "none").
 * Log levels are Shared.Debug.LogLevel: Dump 0, Trace 1, Debug 2, Info 3,
 * Warn 4, Error 5, Fatal 6; a line goes out when its level >= the level set.
 */
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <netinet/in.h>
#include <unistd.h>

#define CTRL_TYPE 250

/* from libshim (stubs/native/shim.c), which this library is linked with */
int shim_read(uint32_t handle, unsigned char *buf, int len, int timeout);

enum { LOG_DEBUG = 2, LOG_INFO = 3, LOG_WARN = 4, LOG_ERROR = 5 };

#define MAX_LISTEN 8

typedef void (*log_callback)(const char *message, int level);
typedef void (*error_callback)(const char *message, void *param);
typedef void (*pac_callback)(const char *pacurl);
typedef void (*ctrl_callback)(int64_t id, void *buf, int len, void *param);
typedef void (*close_callback)(int64_t id, void *param);

struct gateway {
    int64_t id;
    char *name, *ipv4, *ipv6;
    uint32_t tunnel;
    ctrl_callback ctrl;
    void *ctrl_param;
    close_callback close;
    void *close_param;
    struct sdp_proxy *proxy;
    int removed, reading; /* guarded by proxy->lock; the reader frees a removed gateway */
    struct gateway *next;
};

struct route {
    char *ip, *cidr;
    int64_t gw;
    int excluded;
    struct route *next;
};

struct item {
    char *text;
    struct item *next;
};

struct sdp_proxy {
    pthread_mutex_t lock;
    log_callback log_cb;
    int log_level;
    error_callback err_cb;
    void *err_param;
    pac_callback pac_cb;
    char *listen_host, *pac_host;
    uint16_t listen_port, pac_port;
    int listen_num, pac_num;
    struct gateway *gateways;
    int64_t next_gw;
    struct route *routes;
    struct item *dns_servers, *search_domains, *noproxy;
    char *rewrite_servers, *rewrite_domains, *default_proxy;
    char *pac_script;
    char pac_url[320];
    int running;
    int stop_pipe[2];
};

static const char default_pac[] = "function FindProxyForURL(url, host) { return \"DIRECT\"; }\n";

static void plog(struct sdp_proxy *p, int level, const char *fmt, ...)
{
    char line[1024];
    log_callback cb = p->log_cb;
    va_list ap;

    if (!cb || level < p->log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    cb(line, level);
}

static void perror_cb(struct sdp_proxy *p, const char *fmt, ...)
{
    char line[1024];
    va_list ap;

    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    plog(p, LOG_ERROR, "%s", line);
    if (p->err_cb)
        p->err_cb(line, p->err_param);
}

static char *copy_str(const char *s)
{
    return strdup(s ? s : "");
}

static void set_text(char **slot, const char *s)
{
    free(*slot);
    *slot = copy_str(s);
}

static void add_item(struct item **list, const char *text)
{
    struct item *i = calloc(1, sizeof *i), **pp;

    if (!i)
        return;
    i->text = copy_str(text);
    for (pp = list; *pp; pp = &(*pp)->next)
        ;
    *pp = i;
}

static void free_items(struct item **list)
{
    struct item *i;

    while ((i = *list)) {
        *list = i->next;
        free(i->text);
        free(i);
    }
}

static void free_routes(struct route **list, int64_t gw) /* gw < 0: all */
{
    struct route *r, **pp = list;

    while ((r = *pp)) {
        if (gw >= 0 && r->gw != gw) {
            pp = &r->next;
            continue;
        }
        *pp = r->next;
        free(r->ip);
        free(r->cidr);
        free(r);
    }
}

static void free_gateway(struct gateway *g)
{
    free(g->name);
    free(g->ipv4);
    free(g->ipv6);
    free(g);
}

/* with the lock held, for an unlinked gateway: 1 if the caller frees it now */
static int remove_gateway(struct gateway *g)
{
    g->removed = 1;
    return !g->reading;
}

/* reads exactly len bytes; -1 when the tunnel closes or the gateway is removed */
static int read_full(struct gateway *g, unsigned char *buf, int len)
{
    int got = 0, n, removed;

    while (got < len) {
        n = shim_read(g->tunnel, buf + got, len - got, 1);
        pthread_mutex_lock(&g->proxy->lock);
        removed = g->removed;
        pthread_mutex_unlock(&g->proxy->lock);
        if (n < 0 || removed)
            return -1;
        got += n;
    }
    return 0;
}

static void *tunnel_reader(void *arg)
{
    struct gateway *g = arg;
    struct sdp_proxy *p = g->proxy;
    unsigned char head[4], *buf;
    int len, removed;

    while (read_full(g, head, sizeof head) == 0) {
        if (head[0] == CTRL_TYPE)
            len = head[2] << 8 | head[3];
        else if (head[0] >> 4 == 4 && (head[2] << 8 | head[3]) >= 20)
            len = (head[2] << 8 | head[3]) - 4;
        else {
            plog(p, LOG_WARN, "gateway %lld: unknown packet type %u, closing", (long long)g->id, head[0]);
            break;
        }
        buf = malloc(4 + (size_t)len);
        if (!buf)
            break;
        memcpy(buf, head, sizeof head);
        if (read_full(g, buf + 4, len) < 0) {
            free(buf);
            break;
        }
        if (head[0] == CTRL_TYPE && g->ctrl)
            g->ctrl(g->id, buf, 4 + len, g->ctrl_param);
        else if (head[0] != CTRL_TYPE)
            plog(p, LOG_DEBUG, "gateway %lld: IPv4 packet of %d bytes dropped", (long long)g->id, 4 + len);
        free(buf);
    }
    pthread_mutex_lock(&p->lock);
    removed = g->removed;
    pthread_mutex_unlock(&p->lock);
    if (!removed) {
        plog(p, LOG_INFO, "gateway %lld '%s': tunnel closed", (long long)g->id, g->name);
        if (g->close)
            g->close(g->id, g->close_param);
    }
    pthread_mutex_lock(&p->lock);
    g->reading = 0;
    removed = g->removed;
    pthread_mutex_unlock(&p->lock);
    if (removed)
        free_gateway(g);
    return NULL;
}

struct sdp_proxy *sdp_proxy_new(void)
{
    struct sdp_proxy *p = calloc(1, sizeof *p);

    if (!p)
        return NULL;
    if (pipe(p->stop_pipe) < 0) {
        free(p);
        return NULL;
    }
    pthread_mutex_init(&p->lock, NULL);
    p->log_level = LOG_INFO;
    p->next_gw = 1;
    p->listen_host = copy_str("localhost");
    p->pac_host = copy_str("localhost");
    p->listen_port = 3128;
    p->pac_port = 3198;
    p->listen_num = p->pac_num = 1;
    p->pac_script = copy_str(default_pac);
    return p;
}

int64_t sdp_proxy_set_logcallback(struct sdp_proxy *p, log_callback cb, int level)
{
    p->log_cb = cb;
    p->log_level = level;
    return 0;
}

int64_t sdp_proxy_set_errorcallback(struct sdp_proxy *p, error_callback cb, void *param)
{
    p->err_cb = cb;
    p->err_param = param;
    return 0;
}

void sdp_proxy_set_paccallback(struct sdp_proxy *p, pac_callback cb)
{
    p->pac_cb = cb;
}

void sdp_proxy_set_listen_port_range(struct sdp_proxy *p, uint16_t port, int8_t num)
{
    pthread_mutex_lock(&p->lock);
    p->listen_port = port;
    p->listen_num = num > 0 ? num : 1;
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_DEBUG, "proxy ports %u+%d (not served by this stand-in)", port, num);
}

void sdp_proxy_set_pac_listen_port_range(struct sdp_proxy *p, uint16_t port, int8_t num)
{
    pthread_mutex_lock(&p->lock);
    p->pac_port = port;
    p->pac_num = num > 0 ? num : 1;
    pthread_mutex_unlock(&p->lock);
}

void sdp_proxy_set_listen_host(struct sdp_proxy *p, const char *host)
{
    pthread_mutex_lock(&p->lock);
    set_text(&p->listen_host, host);
    pthread_mutex_unlock(&p->lock);
}

void sdp_proxy_set_pac_listen_host(struct sdp_proxy *p, const char *host)
{
    pthread_mutex_lock(&p->lock);
    set_text(&p->pac_host, host);
    pthread_mutex_unlock(&p->lock);
}

int64_t sdp_proxy_add_gateway(struct sdp_proxy *p, const char *name, const char *ipv4, const char *ipv6,
                              uint32_t tunnel, ctrl_callback ctrl, void *ctrl_param,
                              close_callback close_cb, void *close_param)
{
    struct gateway *g = calloc(1, sizeof *g);
    pthread_t reader;
    int64_t id;

    if (!g) {
        perror_cb(p, "out of memory adding gateway '%s'", name ? name : "");
        return -1;
    }
    g->name = copy_str(name);
    g->ipv4 = copy_str(ipv4);
    g->ipv6 = copy_str(ipv6);
    g->tunnel = tunnel;
    g->ctrl = ctrl;
    g->ctrl_param = ctrl_param;
    g->close = close_cb;
    g->close_param = close_param;
    g->proxy = p;
    pthread_mutex_lock(&p->lock);
    g->id = p->next_gw++;
    g->next = p->gateways;
    p->gateways = g;
    g->reading = tunnel != 0 && pthread_create(&reader, NULL, tunnel_reader, g) == 0;
    if (g->reading)
        pthread_detach(reader);
    id = g->id;
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "gateway %lld '%s' ipv4 '%s' ipv6 '%s' tunnel %u", (long long)id, name ? name : "",
         ipv4 ? ipv4 : "", ipv6 ? ipv6 : "", tunnel);
    return id;
}

void sdp_proxy_del_gateway(struct sdp_proxy *p, int64_t id)
{
    struct gateway *g, **pp;
    int free_now = 0;

    pthread_mutex_lock(&p->lock);
    for (pp = &p->gateways; (g = *pp); pp = &g->next)
        if (g->id == id) {
            *pp = g->next;
            break;
        }
    if (g) {
        free_routes(&p->routes, id);
        free_now = remove_gateway(g);
    }
    pthread_mutex_unlock(&p->lock);
    if (g) {
        plog(p, LOG_INFO, "gateway %lld removed", (long long)id);
        if (free_now)
            free_gateway(g);
    }
}

static void add_route(struct sdp_proxy *p, const char *ip, const char *cidr, int64_t gw, int excluded)
{
    struct route *r = calloc(1, sizeof *r);

    if (!r)
        return;
    r->ip = copy_str(ip);
    r->cidr = copy_str(cidr);
    r->gw = gw;
    r->excluded = excluded;
    pthread_mutex_lock(&p->lock);
    r->next = p->routes;
    p->routes = r;
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_DEBUG, "%sroute %s/%s via gateway %lld", excluded ? "excluded " : "", r->ip, r->cidr,
         (long long)gw);
}

static void del_route(struct sdp_proxy *p, const char *ip, const char *cidr, int64_t gw, int excluded)
{
    struct route *r, **pp;

    pthread_mutex_lock(&p->lock);
    for (pp = &p->routes; (r = *pp); pp = &r->next)
        if (r->gw == gw && r->excluded == excluded && !strcmp(r->ip, ip ? ip : "") &&
            !strcmp(r->cidr, cidr ? cidr : "")) {
            *pp = r->next;
            break;
        }
    pthread_mutex_unlock(&p->lock);
    if (!r)
        return;
    plog(p, LOG_DEBUG, "%sroute %s/%s via gateway %lld removed", excluded ? "excluded " : "", r->ip,
         r->cidr, (long long)gw);
    free(r->ip);
    free(r->cidr);
    free(r);
}

void sdp_proxy_add_route(struct sdp_proxy *p, const char *ip, const char *cidr, int64_t gw)
{
    add_route(p, ip, cidr, gw, 0);
}

void sdp_proxy_del_route(struct sdp_proxy *p, const char *ip, const char *cidr, int64_t gw)
{
    del_route(p, ip, cidr, gw, 0);
}

void sdp_proxy_add_excluded_route(struct sdp_proxy *p, const char *ip, const char *cidr, int64_t gw)
{
    add_route(p, ip, cidr, gw, 1);
}

void sdp_proxy_del_excluded_route(struct sdp_proxy *p, const char *ip, const char *cidr, int64_t gw)
{
    del_route(p, ip, cidr, gw, 1);
}

void sdp_proxy_add_dns_server(struct sdp_proxy *p, const char *dns)
{
    pthread_mutex_lock(&p->lock);
    add_item(&p->dns_servers, dns);
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_DEBUG, "DNS server %s", dns ? dns : "");
}

void sdp_proxy_add_dns_search_domain(struct sdp_proxy *p, const char *search)
{
    pthread_mutex_lock(&p->lock);
    add_item(&p->search_domains, search);
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_DEBUG, "DNS search domain %s", search ? search : "");
}

void sdp_proxy_setup_dns_rewriter(struct sdp_proxy *p, const char *servers, const char *domains)
{
    pthread_mutex_lock(&p->lock);
    set_text(&p->rewrite_servers, servers);
    set_text(&p->rewrite_domains, domains);
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_DEBUG, "DNS rewriter servers '%s' domains '%s'", servers ? servers : "", domains ? domains : "");
}

void sdp_proxy_set_default_proxy(struct sdp_proxy *p, const char *proxy)
{
    pthread_mutex_lock(&p->lock);
    set_text(&p->default_proxy, proxy);
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_DEBUG, "default proxy %s", proxy ? proxy : "");
}

void sdp_proxy_add_noproxy_regexp(struct sdp_proxy *p, const char *regex)
{
    pthread_mutex_lock(&p->lock);
    add_item(&p->noproxy, regex);
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_DEBUG, "no proxy for %s", regex ? regex : "");
}

void sdp_proxy_set_current_pac_script(struct sdp_proxy *p, const char *script)
{
    pthread_mutex_lock(&p->lock);
    set_text(&p->pac_script, script && *script ? script : default_pac);
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_DEBUG, "PAC script set (%zu bytes)", script ? strlen(script) : 0);
}

/* as set, and announces the PAC URL again when serving */
void sdp_proxy_update_current_pac_script(struct sdp_proxy *p, const char *script)
{
    char url[sizeof p->pac_url];

    sdp_proxy_set_current_pac_script(p, script);
    pthread_mutex_lock(&p->lock);
    memcpy(url, p->pac_url, sizeof url);
    pthread_mutex_unlock(&p->lock);
    if (*url && p->pac_cb)
        p->pac_cb(url);
}

/* forgets gateways, routes and DNS settings; keeps listen settings, callbacks and PAC script */
void sdp_proxy_reset(struct sdp_proxy *p)
{
    struct gateway *g;

    pthread_mutex_lock(&p->lock);
    while ((g = p->gateways)) {
        p->gateways = g->next;
        if (remove_gateway(g))
            free_gateway(g);
    }
    free_routes(&p->routes, -1);
    free_items(&p->dns_servers);
    free_items(&p->search_domains);
    free(p->rewrite_servers);
    free(p->rewrite_domains);
    p->rewrite_servers = p->rewrite_domains = NULL;
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "reset");
}

/* ---- PAC server ---- */

/* binds every address of host on the first port of the range that works */
static int pac_listen(struct sdp_proxy *p, int *fds, uint16_t *bound)
{
    struct addrinfo hints, *res, *ai;
    char service[8], host[256];
    int n = 0, i, fd, one = 1, num, rc, busy;
    uint16_t port;

    pthread_mutex_lock(&p->lock);
    snprintf(host, sizeof host, "%s", p->pac_host);
    port = p->pac_port;
    num = p->pac_num;
    pthread_mutex_unlock(&p->lock);
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    hints.ai_flags = AI_PASSIVE;
    for (i = 0; i < num && n == 0 && port + i <= 65535; i++) {
        snprintf(service, sizeof service, "%d", port + i);
        rc = getaddrinfo(*host ? host : NULL, service, &hints, &res);
        if (rc != 0) {
            perror_cb(p, "PAC listen host '%s': %s", host, gai_strerror(rc));
            return 0;
        }
        busy = 0;
        for (ai = res; ai && n < MAX_LISTEN; ai = ai->ai_next) {
            fd = socket(ai->ai_family, ai->ai_socktype | SOCK_CLOEXEC, ai->ai_protocol);
            if (fd < 0)
                continue;
            setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
            if (ai->ai_family == AF_INET6)
                setsockopt(fd, IPPROTO_IPV6, IPV6_V6ONLY, &one, sizeof one);
            if (bind(fd, ai->ai_addr, ai->ai_addrlen) == 0 && listen(fd, 16) == 0) {
                fds[n++] = fd;
            } else {
                busy |= errno == EADDRINUSE;
                close(fd);
            }
        }
        freeaddrinfo(res);
        while (busy && n > 0) /* the port is taken on some address: next port */
            close(fds[--n]);
        *bound = (uint16_t)(port + i);
    }
    if (n == 0)
        perror_cb(p, "cannot listen for PAC requests on %s ports %u-%u", host, port, port + num - 1);
    return n;
}

static void pac_serve(struct sdp_proxy *p, int fd)
{
    char req[2048], head[256], *script;
    struct timeval tv = { 2, 0 };
    size_t len = 0, sent;
    ssize_t r;
    int is_get, is_head;

    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
    while (len < sizeof req - 1) {
        r = recv(fd, req + len, sizeof req - 1 - len, 0);
        if (r <= 0)
            break;
        len += (size_t)r;
        req[len] = 0;
        if (strstr(req, "\r\n\r\n") || strstr(req, "\n\n"))
            break;
    }
    req[len] = 0;
    is_get = !strncmp(req, "GET ", 4);
    is_head = !strncmp(req, "HEAD ", 5);
    if (!is_get && !is_head) {
        static const char bad[] = "HTTP/1.0 405 Method Not Allowed\r\nAllow: GET, HEAD\r\n"
                                  "Content-Length: 0\r\nConnection: close\r\n\r\n";
        send(fd, bad, sizeof bad - 1, MSG_NOSIGNAL);
        return;
    }
    pthread_mutex_lock(&p->lock);
    script = strdup(p->pac_script);
    pthread_mutex_unlock(&p->lock);
    if (!script)
        return;
    len = strlen(script);
    snprintf(head, sizeof head,
             "HTTP/1.0 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\n"
             "Content-Length: %zu\r\nConnection: close\r\n\r\n", len);
    send(fd, head, strlen(head), MSG_NOSIGNAL);
    for (sent = 0; is_get && sent < len; sent += (size_t)r) {
        r = send(fd, script + sent, len - sent, MSG_NOSIGNAL);
        if (r <= 0)
            break;
    }
    free(script);
    plog(p, LOG_DEBUG, "PAC script served");
}

/* blocks until sdp_proxy_stop; 0 when stopped, -1 when it cannot run */
int sdp_proxy_run(struct sdp_proxy *p)
{
    struct pollfd pfd[MAX_LISTEN + 1];
    int fds[MAX_LISTEN], n, i, fd;
    uint16_t port = 0;
    char host[256], url[sizeof p->pac_url], c;

    if (!p)
        return -1;
    pthread_mutex_lock(&p->lock);
    if (p->running) {
        pthread_mutex_unlock(&p->lock);
        return -1;
    }
    p->running = 1;
    pthread_mutex_unlock(&p->lock);

    n = pac_listen(p, fds, &port);
    if (n > 0) {
        pthread_mutex_lock(&p->lock);
        snprintf(host, sizeof host, strchr(p->pac_host, ':') ? "[%s]" : "%s", p->pac_host);
        snprintf(p->pac_url, sizeof p->pac_url, "http://%s:%u/proxy.pac", host, port);
        memcpy(url, p->pac_url, sizeof url);
        pthread_mutex_unlock(&p->lock);
        plog(p, LOG_INFO, "serving PAC script at %s", url);
        if (p->pac_cb)
            p->pac_cb(url);
    }
    for (;;) {
        pfd[0].fd = p->stop_pipe[0];
        pfd[0].events = POLLIN;
        for (i = 0; i < n; i++) {
            pfd[i + 1].fd = fds[i];
            pfd[i + 1].events = POLLIN;
        }
        if (poll(pfd, (nfds_t)n + 1, -1) < 0) {
            if (errno == EINTR)
                continue;
            perror_cb(p, "poll: %s", strerror(errno));
            break;
        }
        if (pfd[0].revents)
            break;
        for (i = 0; i < n; i++) {
            if (!(pfd[i + 1].revents & POLLIN))
                continue;
            fd = accept(fds[i], NULL, NULL);
            if (fd < 0)
                continue;
            pac_serve(p, fd);
            close(fd);
        }
    }
    for (i = 0; i < n; i++)
        close(fds[i]);
    while (read(p->stop_pipe[0], &c, 1) < 0 && errno == EINTR)
        ;
    pthread_mutex_lock(&p->lock);
    p->pac_url[0] = 0;
    p->running = 0;
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "stopped");
    return 0;
}

void sdp_proxy_stop(struct sdp_proxy *p)
{
    char c = 1;

    if (p)
        while (write(p->stop_pipe[1], &c, 1) < 0 && errno == EINTR)
            ;
}

void sdp_proxy_free(struct sdp_proxy *p)
{
    if (!p)
        return;
    sdp_proxy_reset(p);
    free_items(&p->noproxy);
    free(p->listen_host);
    free(p->pac_host);
    free(p->default_proxy);
    free(p->pac_script);
    close(p->stop_pipe[0]);
    close(p->stop_pipe[1]);
    pthread_mutex_destroy(&p->lock);
    free(p);
}
