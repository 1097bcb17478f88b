/*
 * Stand-in for the management engine, shared by the two helper stand-ins in this folder
 * (heci.c for HeciWrapper64.dll, sps.c for SPSDiscovery_x64.dll). It is not the engine or its
 * helpers: it emulates one engine whose state is read from the environment.
 *   ME_FW_VERSION           operational firmware, MajorHi.Minor.HotFix.BuildNo (unset: no firmware)
 *   ME_FW_RECOVERY_VERSION  recovery image (default: the operational one)
 *   ME_FW_MAJOR_LO          MajorLo of both images (default 0; nonzero is server firmware)
 *   ME_FWSTS1               firmware status register 1, hex (default 0)
 */
#ifndef ENGINE_H
#define ENGINE_H

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* The FW_VERSION_BLOCK that MkhiHeci and SPSDiscovery read: 8 bytes. */
typedef struct {
    uint16_t minor;
    uint8_t major_hi;
    uint8_t major_lo;
    uint16_t build_no;
    uint16_t hot_fix;
} fw_version_block;

static const char *setting(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value != NULL && *value != '\0' ? value : fallback;
}

static int read_version(const char *name, fw_version_block *block)
{
    unsigned major, minor, hot_fix, build_no;
    const char *text = setting(name, NULL);
    if (text == NULL || sscanf(text, "%u.%u.%u.%u", &major, &minor, &hot_fix, &build_no) != 4)
        return 0;
    block->major_hi = (uint8_t) major;
    block->minor = (uint16_t) minor;
    block->hot_fix = (uint16_t) hot_fix;
    block->build_no = (uint16_t) build_no;
    block->major_lo = (uint8_t) strtoul(setting("ME_FW_MAJOR_LO", "0"), NULL, 10);
    return 1;
}

/* Reads both images; returns 0 when the engine has no firmware version. */
static int read_firmware(fw_version_block *operational, fw_version_block *recovery)
{
    if (!read_version("ME_FW_VERSION", operational))
        return 0;
    if (!read_version("ME_FW_RECOVERY_VERSION", recovery))
        *recovery = *operational;
    return 1;
}

#endif
