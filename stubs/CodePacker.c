/* Stand-in for the maker's native CodePacker library, not the real one: it gathers each camera's
 * processed-image code of one frame and, once every camera has delivered that frame, packs the
 * touch ranges into groups. The structs share their layout with TouchRange, ProcessedImageCode
 * and CodeCollection in stubs/Helper.cs. */
#include <stdint.h>
#include <string.h>

#define MAX_RANGES 4
#define MAX_CAMERAS 2
#define MAX_GROUPS (MAX_RANGES * MAX_RANGES)

enum { PACK_NULL, PACK_INDEX_MATCH, PACK_CROSS_OVERLAP };

typedef struct { uint16_t min, max; } TouchRange;
typedef struct { uint16_t count; TouchRange ranges[MAX_RANGES]; } ProcessedImageCode;
typedef struct { TouchRange ranges[MAX_CAMERAS]; } CodeGroup;
typedef struct { uint8_t complete; uint8_t count; CodeGroup groups[MAX_GROUPS]; } CodeCollection;

typedef struct {
    uint8_t packMode, cameraCount, frameIndex, delivered[MAX_CAMERAS];
    ProcessedImageCode codes[MAX_CAMERAS];
} Context;

int SizeOfContext(void) { return sizeof(Context); }

int Initialize(Context *context, uint8_t packMode, uint8_t cameraCount)
{
    if (cameraCount == 0 || cameraCount > MAX_CAMERAS)
        return -1;
    memset(context, 0, sizeof(Context));
    context->packMode = packMode;
    context->cameraCount = cameraCount;
    return 0;
}

static uint16_t RangeCount(const ProcessedImageCode *code)
{
    return code->count < MAX_RANGES ? code->count : MAX_RANGES;
}

/* IndexMatch: the i-th range of each camera; CrossOverlap: every combination, the first camera's
 * index changing slowest. */
static void Pack(const Context *context, CodeCollection *collection)
{
    int c, g, groups = context->packMode == PACK_NULL ? 0 : 1;
    for (c = 0; c < context->cameraCount; ++c) {
        int n = RangeCount(&context->codes[c]);
        if (context->packMode == PACK_INDEX_MATCH)
            groups = c == 0 || n < groups ? n : groups;
        else
            groups *= n;
    }
    collection->count = (uint8_t)groups;
    for (g = 0; g < groups; ++g) {
        int rest = g;
        for (c = context->cameraCount - 1; c >= 0; --c) {
            int n = RangeCount(&context->codes[c]), i = g;
            if (context->packMode == PACK_CROSS_OVERLAP) {
                i = rest % n;
                rest /= n;
            }
            collection->groups[g].ranges[c] = context->codes[c].ranges[i];
        }
    }
}

int Process(Context *context, uint8_t cameraIndex, uint8_t frameIndex, ProcessedImageCode code, CodeCollection *collection)
{
    int c, all = 1;
    memset(collection, 0, sizeof(CodeCollection));
    if (cameraIndex >= context->cameraCount)
        return -1;
    if (frameIndex != context->frameIndex) {
        memset(context->delivered, 0, sizeof(context->delivered));
        context->frameIndex = frameIndex;
    }
    context->codes[cameraIndex] = code;
    context->delivered[cameraIndex] = 1;
    for (c = 0; c < context->cameraCount; ++c)
        all = all && context->delivered[c];
    if (!all)
        return 0;
    Pack(context, collection);
    collection->complete = 1;
    memset(context->delivered, 0, sizeof(context->delivered));
    return 0;
}
