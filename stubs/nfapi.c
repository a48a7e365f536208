/* Stand-in for nfapi, the library of a Windows network filtering driver, a device that can't be
   had here. nfstub_open, nfstub_data and nfstub_read play the network and the local programs. */
#include <stdint.h>
#include <string.h>

typedef struct __attribute__((packed)) { uint32_t filteringFlag, processId; uint8_t direction; uint16_t ip_family;
                 uint8_t localAddress[28], remoteAddress[28]; } NF_TCP_CONN_INFO;

typedef void (*conn_event)(uint64_t, NF_TCP_CONN_INFO *);
typedef void (*data_event)(uint64_t, char *, int);
typedef void (*id_event)(uint64_t);
typedef struct {
    void (*threadStart)(void), (*threadEnd)(void);
    conn_event tcpConnectRequest, tcpConnected, tcpClosed;
    data_event tcpReceive, tcpSend;
    id_event tcpCanReceive, tcpCanSend;
    void *udpCreated, *udpConnectRequest, *udpClosed, *udpReceive, *udpSend;
    id_event udpCanReceive, udpCanSend;
} HANDLER;

enum { FREE, TCP, UDP, MAX = 64 };
#define CALL(f, ...) if (h.f) h.f(__VA_ARGS__)
#define CHECK(id, kind) if (!started) return -3; int i = find(id, kind); if (i < 0) return -2;

static HANDLER h;
static int started, lastLen;
static struct { uint64_t id; int kind, filtered; NF_TCP_CONN_INFO info; } ep[MAX];
static char last[65536];
static uint32_t timeout;

static int find(uint64_t id, int kind)
{
    for (int i = 0; i < MAX; i++)
        if (ep[i].kind == kind && (kind == FREE || ep[i].id == id)) return i;
    return -1;
}

int nf_init(const char *driverName, const HANDLER *pHandler)
{
    if (!*driverName) return -1;
    h = *pHandler;
    started = 1;
    CALL(threadStart);
    return 0;
}

void nf_free(void)
{
    if (!started) return;
    memset(ep, 0, sizeof ep);
    started = 0;
    CALL(threadEnd);
}

int nfstub_open(uint64_t id, const NF_TCP_CONN_INFO *info)
{
    CHECK(0, FREE)
    ep[i].id = id; ep[i].kind = info ? TCP : UDP; ep[i].filtered = 1;
    if (info) { ep[i].info = *info; CALL(tcpConnected, id, &ep[i].info); }
    return 0;
}

int nf_tcpPostSend(uint64_t id, const char *buf, int len)
{
    CHECK(id, TCP)
    memcpy(last, buf, lastLen = len);
    return 0;
}

int nf_tcpPostReceive(uint64_t id, const char *buf, int len) { return nf_tcpPostSend(id, buf, len); }

int nfstub_data(uint64_t id, int in, char *buf, int len)
{
    CHECK(id, TCP)
    if (!ep[i].filtered) return nf_tcpPostSend(id, buf, len);
    if (in) { CALL(tcpReceive, id, buf, len); } else { CALL(tcpSend, id, buf, len); }
    return 0;
}

int nfstub_read(char *buf) { memcpy(buf, last, lastLen); return lastLen; }

int nf_tcpSetConnectionState(uint64_t id, int suspended)
{
    CHECK(id, TCP)
    if (!suspended) { CALL(tcpCanReceive, id); CALL(tcpCanSend, id); }
    return 0;
}

int nf_udpSetConnectionState(uint64_t id, int suspended)
{
    CHECK(id, UDP)
    if (!suspended) { CALL(udpCanReceive, id); CALL(udpCanSend, id); }
    return 0;
}

int nf_tcpClose(uint64_t id)
{
    CHECK(id, TCP)
    CALL(tcpClosed, id, &ep[i].info);
    ep[i].kind = FREE;
    return 0;
}

int nf_tcpDisableFiltering(uint64_t id) { CHECK(id, TCP) ep[i].filtered = 0; return 0; }
int nf_udpDisableFiltering(uint64_t id) { CHECK(id, UDP) ep[i].filtered = 0; return 0; }

int nf_disableFiltering(void)
{
    if (!started) return -3;
    for (int i = 0; i < MAX; i++) ep[i].filtered = 0;
    return 0;
}

int nf_deleteRules(void) { return started ? 0 : -3; }

uint32_t nf_setTCPTimeout(uint32_t t)
{
    if (!started) return -3;
    uint32_t old = timeout;
    timeout = t;
    return old;
}
