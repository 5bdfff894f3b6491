/*
 * Stand-in for the product's player and partner client BrilaLix.exe (not part of this code), a native
 * program so that the code finds and ends it by its process name. Started with an optional VM name, it
 * says so, brings the VM's guest up (it listens on the VM's adb port, NetworkRedirectTcp5555, read from
 * the registry Mono keeps in files: $MONO_REGISTRY_PATH, else /etc/mono/registry) and stays up until it
 * is killed. The guest that is up holds its folders system/etc/security/cacerts and sdcard, kept in
 * <DataDir>/<vm>/GuestFiles (where HD-Adb.exe serves them); as the client does when it runs, it makes its
 * cache folder UserData/Cache in the game manager's folder (GMInstallDir, by default DataDir). As the
 * partner client it answers HTTP on PartnerServerPort (default 2881): GET /ping, GET /stopinstance (the
 * guest goes down) and POST /startinstance (the guest comes up again), each with {"success":true}.
 */
#include <ctype.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

/* The text of the value name in the registry key (a folder of Mono's registry), or NULL. */
static const char *registry_value(const char *key, const char *name)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    static char text[65536];
    char path[4096], pattern[256];
    snprintf(path, sizeof path, "%s/LocalMachine/%s/values.xml", root ? root : "/etc/mono/registry", key);
    FILE *file = fopen(path, "r");
    if (!file)
        return NULL;
    size_t len = fread(text, 1, sizeof text - 1, file);
    fclose(file);
    text[len] = 0;
    snprintf(pattern, sizeof pattern, "name=\"%s\"", name);
    char *value = strstr(text, pattern);
    return value && (value = strchr(value, '>')) ? value + 1 : NULL;
}

/* The int value name in the registry key, or def. */
static int registry_int(const char *key, const char *name, int def)
{
    const char *value = registry_value(key, name);
    return value ? atoi(value) : def;
}

/* The folder path that the string value name in the registry key holds (its backslashes made slashes)
 * into dir; 0 when there is none. */
static int registry_dir(const char *key, const char *name, char *dir, size_t size)
{
    const char *value = registry_value(key, name);
    if (!value)
        return 0;
    size_t len = strcspn(value, "<");
    snprintf(dir, size, "%.*s", (int)len, value);
    for (char *c = dir; *c; c++)
        if (*c == '\\')
            *c = '/';
    return 1;
}

/* Makes the folder base/sub with the folders above it, as mkdir -p does. */
static void make_dirs(const char *base, const char *sub)
{
    char path[8192];
    snprintf(path, sizeof path, "%s/%s", base, sub);
    for (char *c = path + 1; *c; c++)
        if (*c == '/')
        {
            *c = 0;
            mkdir(path, 0755);
            *c = '/';
        }
    mkdir(path, 0755);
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

/* Answers one HTTP request on client; may bring the guest (adb listener) down or up. */
static void serve(int client, int *adb, int adbPort)
{
    char request[4096] = { 0 };
    ssize_t len = read(client, request, sizeof request - 1);
    const char *status = "404 Not Found", *body = "{\"success\":false}";
    if (len > 0)
    {
        if (strncmp(request, "GET /ping", 9) == 0)
            status = "200 OK";
        else if (strncmp(request, "GET /stopinstance", 17) == 0)
        {
            status = "200 OK";
            if (*adb >= 0)
                close(*adb);
            *adb = -1;
        }
        else if (strncmp(request, "POST /startinstance", 19) == 0)
        {
            status = "200 OK";
            if (*adb < 0)
                *adb = listen_on(adbPort);
        }
        if (status[0] == '2')
            body = "{\"success\":true}";
    }
    char response[512];
    int n = snprintf(response, sizeof response, "HTTP/1.0 %s\r\nContent-Type: application/json\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n%s",
                     status, strlen(body), body);
    if (write(client, response, n) < 0)
        perror("BrilaLix player stand-in: write");
    close(client);
}

int main(int argc, char **argv)
{
    const char *vm = argc > 1 ? argv[1] : "Android";
    char key[512];
    snprintf(key, sizeof key, "software/brilalix/guests/%s/config", vm);
    for (char *c = key; *c; c++)
        *c = tolower((unsigned char)*c);
    int adbPort = registry_int(key, "NetworkRedirectTcp5555", 5555);
    int partnerPort = registry_int("software/brilalix/config", "PartnerServerPort", 2881);
    char dataDir[4096], gmDir[4096], guest[8192];
    if (registry_dir("software/brilalix", "DataDir", dataDir, sizeof dataDir))
    {
        snprintf(guest, sizeof guest, "%s/%s/GuestFiles", dataDir, vm);
        make_dirs(guest, "system/etc/security/cacerts");
        make_dirs(guest, "sdcard");
        if (!registry_dir("software/brilalix/brilalixgamemanager", "InstallDir", gmDir, sizeof gmDir))
            strcpy(gmDir, dataDir);
        make_dirs(gmDir, "UserData/Cache");
    }
    int adb = listen_on(adbPort);
    int partner = listen_on(partnerPort);
    printf("BrilaLix player stand-in running for %s (pid %d), guest adb port %d, partner port %d\n", vm, (int)getpid(), adbPort, partnerPort);
    fflush(stdout);
    /* Like a windowed program, it keeps no hold on the console of whoever started it. */
    freopen("/dev/null", "w", stdout);
    freopen("/dev/null", "w", stderr);
    for (;;)
    {
        struct pollfd fds[2] = { { .fd = adb, .events = POLLIN }, { .fd = partner, .events = POLLIN } };
        if (poll(fds, 2, -1) < 0)
            continue;
        if (adb >= 0 && (fds[0].revents & POLLIN))
        {
            int client = accept(adb, NULL, NULL);
            if (client >= 0)
                close(client);
        }
        if (partner >= 0 && (fds[1].revents & POLLIN))
        {
            int client = accept(partner, NULL, NULL);
            if (client >= 0)
                serve(client, &adb, adbPort);
        }
    }
    return 0;
}
