/*
 * Stand-in for HeciWrapper64.dll, the HECI driver helper, built as libHeciWrapper64.so where the
 * driver and its helper are missing. It is not the driver: it answers as one driver would for
 * the engine described in engine.h. HECI_CLIENTS lists the clients the driver serves,
 * comma-separated from MKHI, MKHI_FIX and FWU; unset or empty means no driver is installed.
 */
#include <string.h>
#include "engine.h"

#define HECI_NO_DRIVER 16
#define IOCTL_GET_DRIVER_VERSION 0x8000E000u
#define IOCTL_CONNECT_CLIENT 0x8000E004u
#define MAX_MESSAGE_LENGTH 512
#define MKHI_GET_FW_VERSION 0x2FFu
#define MKHI_RESPONSE 0x8000u
#define FWU_GET_VERSION 0u
#define FWU_GET_VERSION_REPLY 1u

enum client { MKHI, MKHI_FIX, FWU, CLIENT_COUNT };

/* Client names and their GUIDs in the byte order of .NET's Guid.ToByteArray. */
static const struct {
    const char *name;
    uint8_t guid[16];
} clients[CLIENT_COUNT] = {
    { "MKHI", { 0x15, 0x67, 0x6A, 0x8E, 0xBC, 0x9A, 0x43, 0x40, 0x88, 0xEF, 0x9E, 0x39, 0xC6, 0xF6, 0x3E, 0x0F } },
    { "MKHI_FIX", { 0x84, 0x35, 0x21, 0x55, 0x29, 0x9A, 0x16, 0x49, 0xBA, 0xDF, 0x0F, 0xB7, 0xED, 0x68, 0x2A, 0xEB } },
    { "FWU", { 0xE8, 0xCD, 0x9D, 0x30, 0xB1, 0xCC, 0x62, 0x40, 0x8F, 0x78, 0x60, 0x01, 0x15, 0xA3, 0x43, 0x27 } },
};

/* The driver's own version: major, minor, hotfix, then a 16-bit build. */
static const uint8_t driver_version[5] = { 11, 7, 0, 0x1D, 0x04 };

static int served[CLIENT_COUNT];
static int connected = -1;
static int has_firmware;
static fw_version_block operational, recovery;
static uint8_t reply[MAX_MESSAGE_LENGTH];
static int reply_length;

int32_t HECI_Init(const uint8_t *guid)
{
    char list[256];
    (void) guid;
    connected = -1;
    reply_length = 0;
    memset(served, 0, sizeof served);
    snprintf(list, sizeof list, "%s", setting("HECI_CLIENTS", ""));
    if (list[0] == '\0')
        return HECI_NO_DRIVER;
    for (char *name = strtok(list, ","); name != NULL; name = strtok(NULL, ","))
        for (int i = 0; i < CLIENT_COUNT; i++)
            if (strcmp(name, clients[i].name) == 0)
                served[i] = 1;
    has_firmware = read_firmware(&operational, &recovery);
    return 0;
}

void HECI_Deinit(void)
{
    connected = -1;
    reply_length = 0;
}

/* Returns the number of bytes written to outbuf; -1 for a request the driver refuses. */
int32_t HECI_doIoctl(int32_t code, const void *inbuf, int32_t inlen, void *outbuf, int32_t outlen)
{
    if ((uint32_t) code == IOCTL_GET_DRIVER_VERSION && outlen >= 5) {
        memcpy(outbuf, driver_version, 5);
        return 5;
    }
    if ((uint32_t) code != IOCTL_CONNECT_CLIENT || inlen != 16 || outlen < 5)
        return -1;
    for (int i = 0; i < CLIENT_COUNT; i++) {
        if (served[i] && memcmp(inbuf, clients[i].guid, 16) == 0) {
            int32_t length = MAX_MESSAGE_LENGTH;
            uint8_t protocol_version = 1;
            memcpy(outbuf, &length, 4);
            memcpy((uint8_t *) outbuf + 4, &protocol_version, 1);
            connected = i;
            return 5;
        }
    }
    return -1;
}

static void add_reply(const void *data, int length)
{
    memcpy(reply + reply_length, data, length);
    reply_length += length;
}

/*
 * Takes a request for the connected client and prepares its reply. An engine without firmware
 * and a request it does not know get no reply.
 */
int32_t HECI_SendMessage(const uint8_t *buffer, int32_t length, int32_t timeout)
{
    uint32_t request;
    (void) timeout;
    if (connected < 0 || length < 4)
        return 0;
    reply_length = 0;
    memcpy(&request, buffer, 4);
    if (!has_firmware)
        return length;
    if (connected != FWU && request == MKHI_GET_FW_VERSION) {
        /* Header, then the Code, NFTP and FITC blocks; server firmware has no FITC block. */
        uint32_t header = request | MKHI_RESPONSE;
        add_reply(&header, 4);
        add_reply(&operational, 8);
        add_reply(&recovery, 8);
        if (operational.major_lo == 0)
            add_reply(&operational, 8);
    } else if (connected == FWU && request == FWU_GET_VERSION) {
        /* Reply command, status, five values (SKU, PCH, vendor, last update, HW SKU), version. */
        uint32_t words[7] = { FWU_GET_VERSION_REPLY };
        uint16_t version[4] = { operational.major_hi, operational.minor, operational.hot_fix, operational.build_no };
        add_reply(words, sizeof words);
        add_reply(version, sizeof version);
    }
    return length;
}

/* Returns the pending reply's length, or 0 when none is pending. */
int32_t HECI_ReceiveMessage(uint8_t *buffer, int32_t length, int32_t timeout)
{
    int32_t count = reply_length < length ? reply_length : length;
    (void) timeout;
    memcpy(buffer, reply, count);
    reply_length = 0;
    return count;
}
