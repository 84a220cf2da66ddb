/* Stand-in for op20pt32.dll, the wired J2534 adapter's driver, and the car's ECUs behind it: not
   the driver. One device with one channel; an ECU's reply is queued where a filter passes it. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex; uint8_t Data[4128]; } PASSTHRU_MSG;
typedef struct { uint32_t Parameter, Value; } SCONFIG;
typedef struct { uint32_t NumOfParams; SCONFIG *ConfigPtr; } SCONFIG_LIST;

enum { NOERROR = 0, ERR_NOT_SUPPORTED = 1, ERR_INVALID_CHANNEL_ID = 2, ERR_INVALID_TIME_INTERVAL = 11,
       ERR_EXCEEDED_LIMIT = 12, ERR_INVALID_MSG_ID = 13, ERR_DEVICE_IN_USE = 14, ERR_INVALID_IOCTL_ID = 15,
       ERR_BUFFER_EMPTY = 16, ERR_INVALID_FILTER_ID = 22, ERR_INVALID_DEVICE_ID = 26 };
enum { SET_CONFIG = 2, READ_VBATT = 3, CLEAR_RX_BUFFER = 8, STMIN_TX = 0x23 };
#define DEVICE 1
#define SLOTS 10
#define QUEUE 64

static int opened, filters[SLOTS], periodic[SLOTS], queued;
static uint32_t channel, lastChannel, protocol, stmin, mask[SLOTS], pattern[SLOTS];
static char lastError[80];
static PASSTHRU_MSG queue[QUEUE];

static uint32_t fail(uint32_t code, const char *text)
{
    snprintf(lastError, sizeof lastError, "%s", text);
    return code;
}

#define CHECK_DEVICE(id) if (!opened || (id) != DEVICE) return fail(ERR_INVALID_DEVICE_ID, "Invalid device id")
#define CHECK_CHANNEL(id) if (!opened || !channel || (id) != channel) return fail(ERR_INVALID_CHANNEL_ID, "Invalid channel id")

static uint32_t be32(const uint8_t *p) { return (uint32_t)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]; }

/* Takes a free slot and gives its id; -1 when none is free. */
static int take(int *used, uint32_t *id)
{
    for (int i = 0; i < SLOTS; i++)
        if (!used[i]) {
            used[i] = 1;
            *id = i + 1;
            return i;
        }
    return -1;
}

/* Frees the slot of id; 0 when it was not taken. */
static int drop(int *used, uint32_t id)
{
    if (id < 1 || id > SLOTS || !used[id - 1]) return 0;
    used[id - 1] = 0;
    return 1;
}

/* Queues an ECU reply from id when a filter passes it. */
static void reply(uint32_t id, const uint8_t *data, uint32_t size)
{
    for (int i = 0; i < SLOTS; i++)
        if (filters[i] && (id & mask[i]) == (pattern[i] & mask[i]) && queued < QUEUE) {
            PASSTHRU_MSG *m = &queue[queued++];
            memset(m, 0, sizeof *m - sizeof m->Data);
            m->ProtocolID = protocol;
            m->DataSize = 4 + size;
            m->Data[0] = id >> 24; m->Data[1] = id >> 16; m->Data[2] = id >> 8; m->Data[3] = id;
            memcpy(m->Data + 4, data, size);
            return;
        }
}

/* The ECU at id N answers a request written to it from id N + 8. */
static void ecu(const PASSTHRU_MSG *msg)
{
    if (msg->DataSize < 5 || msg->DataSize > sizeof msg->Data) return;
    uint32_t id = be32(msg->Data) + 8, size = msg->DataSize - 4;
    uint8_t sid = msg->Data[4], answer[4128] = { 0x7F, sid, 0x11 };
    if (sid < 0x10 || sid > 0x3E) {
        reply(id, answer, 3);
        return;
    }
    if (sid == 0x31) {
        answer[2] = 0x78;
        reply(id, answer, 3);
    }
    answer[0] = sid + 0x40;
    memcpy(answer + 1, msg->Data + 5, size - 1);
    reply(id, answer, size);
}

uint32_t PassThruOpen(void *pName, uint32_t *pDeviceID)
{
    if (opened) return fail(ERR_DEVICE_IN_USE, "Device in use");
    opened = 1;
    *pDeviceID = DEVICE;
    return NOERROR;
}

uint32_t PassThruClose(uint32_t DeviceID)
{
    CHECK_DEVICE(DeviceID);
    opened = 0;
    channel = 0;
    return NOERROR;
}

uint32_t PassThruConnect(uint32_t DeviceID, uint32_t ProtocolID, uint32_t Flags, uint32_t Baudrate, uint32_t *pChannelID)
{
    CHECK_DEVICE(DeviceID);
    if (channel) return fail(ERR_EXCEEDED_LIMIT, "A channel is already connected");
    memset(filters, 0, sizeof filters);
    memset(periodic, 0, sizeof periodic);
    queued = 0;
    protocol = ProtocolID;
    *pChannelID = channel = ++lastChannel;
    return NOERROR;
}

uint32_t PassThruDisconnect(uint32_t ChannelID)
{
    CHECK_CHANNEL(ChannelID);
    channel = 0;
    return NOERROR;
}

uint32_t PassThruWriteMsgs(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pNumMsgs, uint32_t Timeout)
{
    CHECK_CHANNEL(ChannelID);
    for (uint32_t i = 0; i < *pNumMsgs; i++) ecu(&pMsg[i]);
    return NOERROR;
}

uint32_t PassThruReadMsgs(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pNumMsgs, uint32_t Timeout)
{
    CHECK_CHANNEL(ChannelID);
    if (!queued) usleep(Timeout * 1000); /* nothing arrives unasked */
    uint32_t n = *pNumMsgs < (uint32_t)queued ? *pNumMsgs : (uint32_t)queued;
    memcpy(pMsg, queue, n * sizeof *queue);
    memmove(queue, queue + n, (queued - n) * sizeof *queue);
    queued -= n;
    *pNumMsgs = n;
    return n ? NOERROR : fail(ERR_BUFFER_EMPTY, "Receive buffer empty");
}

uint32_t PassThruStartMsgFilter(uint32_t ChannelID, uint32_t FilterType, PASSTHRU_MSG *pMaskMsg, PASSTHRU_MSG *pPatternMsg,
                                PASSTHRU_MSG *pFlowControlMsg, uint32_t *pMsgID)
{
    CHECK_CHANNEL(ChannelID);
    int i = take(filters, pMsgID);
    if (i < 0) return fail(ERR_EXCEEDED_LIMIT, "No free filter");
    mask[i] = be32(pMaskMsg->Data);
    pattern[i] = be32(pPatternMsg->Data);
    return NOERROR;
}

uint32_t PassThruStopMsgFilter(uint32_t ChannelID, uint32_t MsgID)
{
    CHECK_CHANNEL(ChannelID);
    return drop(filters, MsgID) ? NOERROR : fail(ERR_INVALID_FILTER_ID, "Invalid filter id");
}

uint32_t PassThruStartPeriodicMsg(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pMsgID, uint32_t TimeInterval)
{
    CHECK_CHANNEL(ChannelID);
    if (TimeInterval < 5 || TimeInterval > 65535) return fail(ERR_INVALID_TIME_INTERVAL, "Invalid time interval");
    return take(periodic, pMsgID) < 0 ? fail(ERR_EXCEEDED_LIMIT, "No free periodic message") : NOERROR;
}

uint32_t PassThruStopPeriodicMsg(uint32_t ChannelID, uint32_t MsgID)
{
    CHECK_CHANNEL(ChannelID);
    return drop(periodic, MsgID) ? NOERROR : fail(ERR_INVALID_MSG_ID, "Invalid periodic message id");
}

uint32_t PassThruIoctl(uint32_t ID, uint32_t IoctlID, void *pInput, uint32_t *pOutput)
{
    if (IoctlID == READ_VBATT) {
        CHECK_DEVICE(ID);
        const char *mv = getenv("ADAPTER_VBATT_MV");
        *pOutput = mv ? (uint32_t)strtoul(mv, NULL, 10) : 12600;
        return NOERROR;
    }
    CHECK_CHANNEL(ID);
    if (IoctlID == CLEAR_RX_BUFFER) {
        queued = 0;
        return NOERROR;
    }
    if (IoctlID != SET_CONFIG) return fail(ERR_INVALID_IOCTL_ID, "Invalid ioctl id");
    SCONFIG_LIST *list = pInput;
    for (uint32_t i = 0; i < list->NumOfParams; i++) {
        if (list->ConfigPtr[i].Parameter != STMIN_TX) return fail(ERR_NOT_SUPPORTED, "Parameter not supported");
        stmin = list->ConfigPtr[i].Value;
    }
    return NOERROR;
}

uint32_t PassThruGetLastError(char *pErrorDescription)
{
    strcpy(pErrorDescription, lastError);
    return NOERROR;
}

uint32_t PassThruReadVersion(uint32_t DeviceID, char *pFirmwareVersion, char *pDllVersion, char *pApiVersion)
{
    CHECK_DEVICE(DeviceID);
    strcpy(pFirmwareVersion, "1.0");
    strcpy(pDllVersion, "1.0");
    strcpy(pApiVersion, "04.04");
    return NOERROR;
}
