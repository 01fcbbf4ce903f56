/* Stand-in for Internet Explorer, built as iexplore.exe into a folder on the stand-in machine's
 * PATH (stubs/machine.sh). It reads the RemoteUrl variable ("tcp://host:port/"), connects there,
 * sends its process id as its window handle and stays until the connection closes or it is
 * terminated. Without RemoteUrl it is a window the user opened: it stays until terminated. */
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <unistd.h>

int main(void)
{
    const char *url = getenv("RemoteUrl");
    char host[64], buf[256];
    int port;
    if (url == NULL || sscanf(url, "tcp://%63[^:]:%d", host, &port) != 2) {
        for (;;)
            pause();
    }

    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port) };
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (inet_pton(AF_INET, host, &addr.sin_addr) != 1 || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
        perror("iexplore: cannot reach RemoteUrl");
        return 1;
    }
    dprintf(fd, "%d\n", (int)getpid());
    while (read(fd, buf, sizeof buf) > 0)
        ;
    return 0;
}
