/* Stand-in for Windows' iphlpapi.dll socket tables, built as libiphlpapi.so for Mono:
   GetExtendedTcpTable (TCP_TABLE_OWNER_PID_ALL) and GetExtendedUdpTable (UDP_TABLE_OWNER_PID),
   read from /proc/net/{tcp,tcp6,udp,udp6}, each socket's owner found through /proc/<pid>/fd.
   The tables have Windows' layout: a DWORD count, then the rows. */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define AF_INET_WIN 2
#define AF_INET6_WIN 23
#define NO_ERROR 0
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87

typedef struct
{
    uint32_t local[4], local_port, remote[4], remote_port, state;
    unsigned long inode;
} Socket;

typedef struct
{
    unsigned long inode;
    int pid;
} Owner;

/* Linux's TCP states (1..11) as MIB_TCP_STATE values. */
static const uint32_t mib_state[] = {0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9};

static int read_sockets(const char *path, int words, Socket **out)
{
    FILE *f = fopen(path, "r");
    char line[512];
    int n = 0, cap = 0;
    *out = NULL;
    if (!f)
        return 0;
    fgets(line, sizeof line, f); /* header */
    while (fgets(line, sizeof line, f))
    {
        Socket s;
        char *p = strchr(line, ':') + 1;
        int i;
        memset(&s, 0, sizeof s);
        for (i = 0; i < words; i++)
            sscanf(p + 1 + i * 8, "%8x", &s.local[i]);
        p += 1 + words * 8;
        sscanf(p, ":%x", &s.local_port);
        p = strchr(p, ' ') + 1;
        for (i = 0; i < words; i++)
            sscanf(p + i * 8, "%8x", &s.remote[i]);
        p += words * 8;
        if (sscanf(p, ":%x %x %*s %*s %*s %*s %*s %lu", &s.remote_port, &s.state, &s.inode) != 3)
            continue;
        if (n == cap)
            *out = realloc(*out, (cap = cap * 2 + 16) * sizeof(Socket));
        (*out)[n++] = s;
    }
    fclose(f);
    return n;
}

static int read_owners(Owner **out)
{
    DIR *proc = opendir("/proc"), *fds;
    struct dirent *p, *fd;
    int n = 0, cap = 0;
    *out = NULL;
    if (!proc)
        return 0;
    while ((p = readdir(proc)) != NULL)
    {
        char dir[300], link[600], target[64];
        int pid = atoi(p->d_name);
        if (pid <= 0)
            continue;
        snprintf(dir, sizeof dir, "/proc/%d/fd", pid);
        if ((fds = opendir(dir)) == NULL)
            continue;
        while ((fd = readdir(fds)) != NULL)
        {
            ssize_t len;
            unsigned long inode;
            snprintf(link, sizeof link, "%s/%s", dir, fd->d_name);
            if ((len = readlink(link, target, sizeof target - 1)) <= 0)
                continue;
            target[len] = 0;
            if (sscanf(target, "socket:[%lu]", &inode) != 1)
                continue;
            if (n == cap)
                *out = realloc(*out, (cap = cap * 2 + 64) * sizeof(Owner));
            (*out)[n].inode = inode;
            (*out)[n++].pid = pid;
        }
        closedir(fds);
    }
    closedir(proc);
    return n;
}

static uint32_t owner_of(unsigned long inode, Owner *owners, int count)
{
    int i;
    for (i = 0; i < count; i++)
        if (owners[i].inode == inode)
            return owners[i].pid;
    return 0;
}

static uint32_t build(int tcp, int af, void *table, int *size)
{
    int v6 = af == AF_INET6_WIN, words = v6 ? 4 : 1;
    int row = tcp ? (v6 ? 56 : 24) : (v6 ? 28 : 12);
    char path[32];
    Socket *sockets;
    Owner *owners;
    int count, owned, need, i;
    if (af != AF_INET_WIN && !v6)
        return ERROR_INVALID_PARAMETER;
    snprintf(path, sizeof path, "/proc/net/%s%s", tcp ? "tcp" : "udp", v6 ? "6" : "");
    count = read_sockets(path, words, &sockets);
    need = 4 + count * row;
    if (!table || *size < need)
    {
        *size = need;
        free(sockets);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    owned = read_owners(&owners);
    memset(table, 0, need);
    *(uint32_t *)table = count;
    for (i = 0; i < count; i++)
    {
        Socket *s = &sockets[i];
        uint32_t *r = (uint32_t *)((char *)table + 4 + i * row);
        uint32_t local_port = htons(s->local_port), remote_port = htons(s->remote_port);
        uint32_t state = s->state < 12 ? mib_state[s->state] : 0;
        if (!v6 && tcp)
        {
            r[0] = state;
            r[1] = s->local[0];
            r[2] = local_port;
            r[3] = s->remote[0];
            r[4] = remote_port;
        }
        else if (!v6)
        {
            r[0] = s->local[0];
            r[1] = local_port;
        }
        else
        {
            memcpy(r, s->local, 16); /* then the scope id, left 0 */
            r[5] = local_port;
            if (tcp)
            {
                memcpy(r + 6, s->remote, 16);
                r[11] = remote_port;
                r[12] = state;
            }
        }
        r[row / 4 - 1] = owner_of(s->inode, owners, owned);
    }
    *size = need;
    free(sockets);
    free(owners);
    return NO_ERROR;
}

uint32_t GetExtendedTcpTable(void *table, int *size, int order, int af, int tableClass, uint32_t reserved)
{
    return build(1, af, table, size);
}

uint32_t GetExtendedUdpTable(void *table, int *size, int order, int af, int tableClass, uint32_t reserved)
{
    return build(0, af, table, size);
}
