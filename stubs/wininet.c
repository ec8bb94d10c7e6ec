/* Stand-in for Windows' wininet.dll, with only InternetCheckConnection: a real TCP
 * connection to the url's host and port (80 for http), or to WININET_HOST (host:port)
 * when it is set. Returns 1 when it connects, 0 otherwise. Built as libwininet.dll.so. */
#include <netdb.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int InternetCheckConnection(const char *url, int flags, int reserved)
{
    char host[256], port[16] = "80";
    const char *target = getenv("WININET_HOST"), *scheme = strstr(url, "://");
    if (target == NULL)
        target = scheme ? scheme + 3 : url;
    if (sscanf(target, "%255[^:/]:%15[0-9]", host, port) < 1)
        return 0;
    struct addrinfo hints = {.ai_socktype = SOCK_STREAM}, *addresses;
    if (getaddrinfo(host, port, &hints, &addresses) != 0)
        return 0;
    int connected = 0;
    for (struct addrinfo *a = addresses; a != NULL && !connected; a = a->ai_next) {
        int s = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (s >= 0) {
            connected = connect(s, a->ai_addr, a->ai_addrlen) == 0;
            close(s);
        }
    }
    freeaddrinfo(addresses);
    return connected;
}
