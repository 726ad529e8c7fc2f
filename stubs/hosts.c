/* Stands in for the internet's name service and web server for the names the program uses but
 * settings cannot point elsewhere (Troubleshooting's www.google.com). Loaded with LD_PRELOAD:
 * - getaddrinfo answers a name listed in STUB_HOSTS ("name=address,other=") with that address,
 *   or as unknown when the address is empty, without asking DNS; other names go on as usual;
 * - connect to 127.0.0.1:80 goes to 127.0.0.1:STUB_HTTP_PORT when that is set (the website
 *   stand-in), as a non-root user cannot serve port 80.
 * Both variables are read at each call, so a test may set them while it runs. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <netdb.h>
#include <netinet/in.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>

int getaddrinfo(const char *node, const char *service, const struct addrinfo *hints, struct addrinfo **res)
{
    static int (*real)(const char *, const char *, const struct addrinfo *, struct addrinfo **);
    const char *p = getenv("STUB_HOSTS");
    size_t n = node ? strlen(node) : 0;
    char addr[64];

    if (!real)
        real = dlsym(RTLD_NEXT, "getaddrinfo");
    while (node && p && *p) {
        const char *end = strchr(p, ',');
        const char *eq = memchr(p, '=', (end ? end : p + strlen(p)) - p);
        if (!end)
            end = p + strlen(p);
        if (eq && (size_t)(eq - p) == n && strncasecmp(p, node, n) == 0) {
            size_t len = end - eq - 1;
            if (len == 0 || len >= sizeof addr)
                return EAI_NONAME;
            memcpy(addr, eq + 1, len);
            addr[len] = 0;
            return real(addr, service, hints, res);
        }
        p = *end ? end + 1 : end;
    }
    return real(node, service, hints, res);
}

int connect(int fd, const struct sockaddr *sa, socklen_t len)
{
    static int (*real)(int, const struct sockaddr *, socklen_t);
    const char *port = getenv("STUB_HTTP_PORT");

    if (!real)
        real = dlsym(RTLD_NEXT, "connect");
    if (port && sa && sa->sa_family == AF_INET && len >= sizeof(struct sockaddr_in)) {
        struct sockaddr_in in = *(const struct sockaddr_in *)sa;
        if (in.sin_addr.s_addr == htonl(INADDR_LOOPBACK) && in.sin_port == htons(80)) {
            in.sin_port = htons(atoi(port));
            return real(fd, (struct sockaddr *)&in, sizeof in);
        }
    }
    return real(fd, sa, len);
}
