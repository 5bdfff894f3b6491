/*
 * Stand-in for the product's player and partner client BrilaLix.exe (not part of this code), a native
 * program so that the code finds and ends it by its process name. Started with an optional VM name, it
 * says so, brings the VM's guest up (it listens on the VM's adb port, NetworkRedirectTcp5555, read from
 * the registry Mono keeps in files: $MONO_REGISTRY_PATH, else /etc/mono/registry) and stays up until it
 * is killed.
 */
#include <ctype.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

/* The int value name in the registry key (a folder of Mono's registry), or def. */
static int registry_int(const char *key, const char *name, int def)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    char path[4096], text[65536], pattern[256];
    snprintf(path, sizeof path, "%s/LocalMachine/%s/values.xml", root ? root : "/etc/mono/registry", key);
    FILE *file = fopen(path, "r");
    if (!file)
        return def;
    size_t len = fread(text, 1, sizeof text - 1, file);
    fclose(file);
    text[len] = 0;
    snprintf(pattern, sizeof pattern, "name=\"%s\"", name);
    char *value = strstr(text, pattern);
    if (!value || !(value = strchr(value, '>')))
        return def;
    return atoi(value + 1);
}

static int listen_on(int port)
{
    int fd = socket(AF_INET, SOCK_STREAM, 0), on = 1;
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    if (bind(fd, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(fd, 16) != 0)
    {
        perror("BrilaLix player stand-in: listen");
        return -1;
    }
    return fd;
}

int main(int argc, char **argv)
{
    const char *vm = argc > 1 ? argv[1] : "Android";
    char key[512];
    snprintf(key, sizeof key, "software/brilalix/guests/%s/config", vm);
    for (char *c = key; *c; c++)
        *c = tolower((unsigned char)*c);
    int adbPort = registry_int(key, "NetworkRedirectTcp5555", 5555);
    int adb = listen_on(adbPort);
    printf("BrilaLix player stand-in running for %s (pid %d), guest adb port %d\n", vm, (int)getpid(), adbPort);
    fflush(stdout);
    /* Like a windowed program, it keeps no hold on the console of whoever started it. */
    freopen("/dev/null", "w", stdout);
    freopen("/dev/null", "w", stderr);
    for (;;)
    {
        int client = adb >= 0 ? accept(adb, NULL, NULL) : -1;
        if (client >= 0)
            close(client);
        else
            pause();
    }
    return 0;
}
