/*
 * Stand-in for wireguard.dll, the Windows WireGuard driver's library, which can't be had here.
 * Built with gcc into a shared library named wireguard.dll, it exports the six functions that
 * WireGuardNative declares. Each adapter keeps its state and the last configuration set on it,
 * and bringing an adapter up counts one handshake (148 bytes out, 92 in) on its first peer, so
 * the counters read back through WireGuardGetConfiguration move as a real tunnel's would.
 * No packet is sent.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234

/* Byte offsets in the configuration layout: PeersCount, then the first peer's TxBytes and RxBytes. */
#define PEERS_COUNT_OFFSET 72
#define PEER_TX_OFFSET 184
#define PEER_RX_OFFSET 192

typedef struct {
    uint32_t state;
    unsigned char *config;
    uint32_t size;
} adapter_t;

void *WireGuardCreateAdapter(const uint16_t *name, const uint16_t *tunnel_type, const void *guid)
{
    (void)tunnel_type; (void)guid;
    if (name == NULL || name[0] == 0) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return calloc(1, sizeof(adapter_t));
}

void WireGuardCloseAdapter(adapter_t *adapter)
{
    if (adapter == NULL)
        return;
    free(adapter->config);
    free(adapter);
}

int WireGuardSetConfiguration(adapter_t *adapter, const void *config, uint32_t bytes)
{
    if (adapter == NULL || config == NULL || bytes < 80) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    unsigned char *copy = malloc(bytes);
    if (copy == NULL)
        return 0;
    memcpy(copy, config, bytes);
    free(adapter->config);
    adapter->config = copy;
    adapter->size = bytes;
    return 1;
}

int WireGuardGetConfiguration(adapter_t *adapter, void *config, uint32_t *bytes)
{
    if (adapter == NULL || bytes == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (config == NULL || *bytes < adapter->size) {
        *bytes = adapter->size;
        errno = ERROR_MORE_DATA;
        return 0;
    }
    memcpy(config, adapter->config, adapter->size);
    *bytes = adapter->size;
    return 1;
}

static void add_u64(unsigned char *at, uint64_t amount)
{
    uint64_t value;
    memcpy(&value, at, sizeof value);
    value += amount;
    memcpy(at, &value, sizeof value);
}

int WireGuardSetAdapterState(adapter_t *adapter, uint32_t state)
{
    if (adapter == NULL || state > 1) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (state == 1 && adapter->state == 0 && adapter->size >= PEER_RX_OFFSET + 8) {
        uint32_t peers;
        memcpy(&peers, adapter->config + PEERS_COUNT_OFFSET, sizeof peers);
        if (peers > 0) {
            add_u64(adapter->config + PEER_TX_OFFSET, 148);
            add_u64(adapter->config + PEER_RX_OFFSET, 92);
        }
    }
    adapter->state = state;
    return 1;
}

int WireGuardGetAdapterState(adapter_t *adapter, uint32_t *state)
{
    if (adapter == NULL || state == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *state = adapter->state;
    return 1;
}
