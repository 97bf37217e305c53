/*
 * Stand-in for the video board's native SDK (libliberatus), which can't be had here.
 * It exports only the two calls that Utilities.Device.NativeMethods makes and reports
 * the board's encode and decode budgets from the environment settings
 * LIBERATUS_ENCODER_LIMIT and LIBERATUS_DECODER_LIMIT (0 when unset).
 */
#include <stdint.h>
#include <stdlib.h>

typedef struct
{
    uint32_t uiSize;
    uint32_t uiDecoderLimit;
    uint32_t uiEncoderLimit;
} LBoard_Info;

static int board;

static uint32_t setting(const char *name)
{
    const char *value = getenv(name);
    return value ? (uint32_t)strtoul(value, NULL, 10) : 0;
}

void *Liberatus_GetDevice(int index)
{
    return index == 0 ? &board : NULL;
}

int LBoard_GetBoardInformation(void *device, LBoard_Info *info)
{
    if (device != &board || info == NULL || info->uiSize < sizeof(LBoard_Info))
    {
        return -1;
    }

    info->uiDecoderLimit = setting("LIBERATUS_DECODER_LIMIT");
    info->uiEncoderLimit = setting("LIBERATUS_ENCODER_LIMIT");
    return 0;
}
