/*
 * Stand-in for the CC-Link board driver CCLinkForCSharp.dll: the board is a device and is not
 * rebuilt. No board is behind it; it keeps the link devices in memory so that UTCCLink can run:
 * the board channels 81 to 84 open, the PLC station (0) and the own station (0xFF) each have their
 * own D, R, Ww words and X, Y bits. Word devices are addressed by word, bit devices by bit number,
 * packed 16 to a word, lowest bit first. Built beside the assemblies by CCLinkStub.targets.
 */
#include <stdint.h>
#include <string.h>

#define NO_BOARD 1          /* no board on the channel */
#define NO_PATH 2           /* the path is not open */
#define NO_DEVICE 3         /* unknown station or device code */
#define NO_ADDRESS 4        /* past the device's memory, or a bit device's words not from a word's first bit */

/* device codes, as UTCCLink names them */
#define DevX 1
#define DevY 2
#define DevD 13
#define DevR 22
#define DevWw 36

#define PATHS 64
#define WORDS(a) ((int64_t)(sizeof(a) / sizeof((a)[0])))

typedef struct
{
    int16_t d[12288];
    int16_t r[32768];
    int16_t ww[8192];
    int16_t x[512];
    int16_t y[512];
} Station;

static Station mPlc, mOwn;
static int32_t mPaths[PATHS];       /* the open paths, 0 for a free slot */
static int32_t mLastPath;

static int32_t *FindPath(int32_t path)
{
    for (int i = 0; i < PATHS; i++)
        if (mPaths[i] == path)
            return &mPaths[i];
    return NULL;
}

/* Points *at to the word that holds devNo of a device and checks that count words fit from there. */
static int64_t Locate(int32_t path, int32_t stNo, int32_t devType, int32_t devNo, int64_t count,
                      int16_t **at, int *isBit)
{
    Station *st = stNo == 0 ? &mPlc : stNo == 0xFF ? &mOwn : NULL;
    int16_t *words;
    int64_t size;

    if (path <= 0 || FindPath(path) == NULL)
        return NO_PATH;
    if (st == NULL)
        return NO_DEVICE;
    *isBit = devType == DevX || devType == DevY;
    switch (devType)
    {
    case DevD: words = st->d; size = WORDS(st->d); break;
    case DevR: words = st->r; size = WORDS(st->r); break;
    case DevWw: words = st->ww; size = WORDS(st->ww); break;
    case DevX: words = st->x; size = WORDS(st->x); break;
    case DevY: words = st->y; size = WORDS(st->y); break;
    default: return NO_DEVICE;
    }
    if (*isBit)
    {
        if (devNo % 16 != 0)
            return NO_ADDRESS;
        devNo /= 16;
    }
    if (devNo < 0 || count < 0 || devNo + count > size)
        return NO_ADDRESS;
    *at = words + devNo;
    return 0;
}

int16_t OpenCClink(int16_t chan, int32_t *path)
{
    int32_t *slot = FindPath(0);

    *path = -1;
    if (chan < 81 || chan > 84)
        return NO_BOARD;
    if (slot == NULL)
        return NO_PATH;
    *slot = *path = ++mLastPath;
    return 0;
}

int16_t CloseCClink(int32_t path)
{
    int32_t *open = path > 0 ? FindPath(path) : NULL;

    if (open == NULL)
        return NO_PATH;
    *open = 0;
    return 0;
}

static int64_t Transfer(int32_t path, int32_t stNo, int32_t devType, int32_t devNo,
                       int64_t *sizeInBytes, int16_t *data, int toBoard)
{
    int16_t *at;
    int isBit;
    int64_t rc = Locate(path, stNo, devType, devNo, *sizeInBytes / 2, &at, &isBit);

    if (rc == 0)
        memcpy(toBoard ? at : data, toBoard ? data : at, *sizeInBytes / 2 * 2);
    return rc;
}

int64_t SendData(int32_t path, int32_t netNo, int32_t stNo, int32_t devType, int32_t devNo,
                 int64_t *sizeInBytes, int16_t *data)
{
    return Transfer(path, stNo, devType, devNo, sizeInBytes, data, 1);
}

int64_t ReceiveData(int32_t path, int32_t netNo, int32_t stNo, int32_t devType, int32_t devNo,
                    int64_t *sizeInBytes, int16_t *data)
{
    return Transfer(path, stNo, devType, devNo, sizeInBytes, data, 0);
}

static int64_t SetBit(int32_t path, int32_t stNo, int32_t devType, int32_t devNo, int on)
{
    int16_t *at;
    int isBit;
    int64_t rc = Locate(path, stNo, devType, devNo & ~15, 1, &at, &isBit);

    if (rc != 0)
        return rc;
    if (!isBit)
        return NO_DEVICE;
    if (on)
        *at |= (int16_t)(1 << (devNo & 15));
    else
        *at &= (int16_t)~(1 << (devNo & 15));
    return 0;
}

int64_t SetBitOn(int32_t path, int32_t netNo, int32_t stNo, int32_t devType, int32_t devNo)
{
    return SetBit(path, stNo, devType, devNo, 1);
}

int64_t SetBitOff(int32_t path, int32_t netNo, int32_t stNo, int32_t devType, int32_t devNo)
{
    return SetBit(path, stNo, devType, devNo, 0);
}
