/*
 * Stand-in for SPSDiscovery_x64.dll, the server-firmware helper, built as libSPSDiscovery_x64.so
 * where the helper is missing. It is not the helper: it reads the engine described in engine.h.
 */
#include "engine.h"

static int initialized;
static fw_version_block operational, recovery;
static uint32_t fw_status1;

int SPS_Initialize(void)
{
    initialized = read_firmware(&operational, &recovery);
    fw_status1 = (uint32_t) strtoul(setting("ME_FWSTS1", "0"), NULL, 16);
    return initialized;
}

int SPS_Deinitialize(void)
{
    initialized = 0;
    return 1;
}

int SPS_GetFwStatus(uint32_t *fw_sts1, uint32_t *fw_sts2)
{
    if (!initialized)
        return 0;
    *fw_sts1 = fw_status1;
    *fw_sts2 = 0;
    return 1;
}

int SPS_GetFwVersion(fw_version_block *rcv, fw_version_block *opr)
{
    if (!initialized)
        return 0;
    *rcv = recovery;
    *opr = operational;
    return 1;
}
