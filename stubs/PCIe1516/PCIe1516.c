/*
 * Stand-in for the PCIe1516 board and its native driver, which are not to be had here.
 * It plays two boards with 8 digital inputs, 8 digital outputs, a watchdog and interrupts,
 * so that the library's [DllImport("PCIe1516.dll")] entries run. Two extra exports play
 * the wiring: PCIe1516Stub_SetDigitalInputs and PCIe1516Stub_RaiseDigitalOutputInterrupt.
 * Every function returning short reports 0 on success and a nonzero status otherwise.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define NBR_OF_BOARDS 2
#define MAX_HANDLES 256
#define IDENTIFIER_FORMAT "PCIe1516-%d" /* a board's identifier, from its index */
#define VERSION 0x00010000

typedef void (*InterruptRoutine)(void *handle, unsigned char overflow, unsigned int source,
                                 unsigned int mask, void *args, unsigned int argsSize);

typedef struct
{
    unsigned char inputs, outputs, memoryOn;
    int watchdogRunning;
    unsigned char watchdogStatus, softwareTriggerStatus;
    long long reloadValue, unitNs, startNs, valueAtStop;
} Board;

typedef struct
{
    uintptr_t id; /* 0 = slot free */
    int board;
    InterruptRoutine routine;
    char lastError[128];
} Handle;

static Board boards[NBR_OF_BOARDS];
static Handle handles[MAX_HANDLES];
static uintptr_t nextId = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t timerOnce = PTHREAD_ONCE_INIT;

static long long NowNs(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000000000LL + ts.tv_nsec;
}

/* The open handle with this value, or NULL; the lock is held. */
static Handle *FindHandle(void *h)
{
    int i;
    for (i = 0; h != NULL && i < MAX_HANDLES; i++)
        if (handles[i].id == (uintptr_t)h)
            return &handles[i];
    return NULL;
}

/* Looks up the handle under the lock; on failure returns with the lock released. */
static Handle *Enter(void *h)
{
    Handle *handle;
    pthread_mutex_lock(&lock);
    handle = FindHandle(h);
    if (handle == NULL)
        pthread_mutex_unlock(&lock);
    return handle;
}

/* Keeps the text of a failure on the handle, releases the lock and returns a nonzero status. */
static short Fail(Handle *handle, const char *text)
{
    snprintf(handle->lastError, sizeof handle->lastError, "%s", text);
    pthread_mutex_unlock(&lock);
    return 1;
}

static short Leave(void)
{
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Calls the routine of each open handle of the board that has one; the lock is not held. */
static void RaiseInterrupt(int board, unsigned int source, unsigned int mask)
{
    uintptr_t ids[MAX_HANDLES];
    InterruptRoutine routines[MAX_HANDLES];
    int i, n = 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_HANDLES; i++)
        if (handles[i].id != 0 && handles[i].board == board && handles[i].routine != NULL)
        {
            ids[n] = handles[i].id;
            routines[n++] = handles[i].routine;
        }
    pthread_mutex_unlock(&lock);
    for (i = 0; i < n; i++)
        routines[i]((void *)ids[i], 0, source, mask, NULL, 0);
}

static long long WatchdogValue(Board *b)
{
    long long left;
    if (!b->watchdogRunning)
        return b->valueAtStop;
    left = b->reloadValue - (NowNs() - b->startNs) / b->unitNs;
    return left > 0 ? left : 0;
}

/* Runs down each started watchdog that has reached 0. */
static void *WatchdogTimer(void *unused)
{
    struct timespec tick = { 0, 200000 };
    int i, ranDown;
    for (;;)
    {
        for (i = 0; i < NBR_OF_BOARDS; i++)
        {
            pthread_mutex_lock(&lock);
            ranDown = boards[i].watchdogRunning && WatchdogValue(&boards[i]) == 0;
            if (ranDown)
            {
                boards[i].watchdogRunning = 0;
                boards[i].valueAtStop = 0;
                boards[i].watchdogStatus = 1;
                boards[i].outputs = 0;
            }
            pthread_mutex_unlock(&lock);
            if (ranDown)
                RaiseInterrupt(i, 0x2, 0);
        }
        nanosleep(&tick, NULL);
    }
    return unused;
}

static void StartTimer(void)
{
    pthread_t thread;
    pthread_create(&thread, NULL, WatchdogTimer, NULL);
    pthread_detach(thread);
}

/* Switches the outputs in bits on or off, following the output memory. */
static short SetOutputs(Handle *handle, unsigned char bits, int on)
{
    Board *b = &boards[handle->board];
    if (!on && !b->memoryOn)
        return Fail(handle, "output memory is off: outputs cannot be switched off one by one");
    if (on)
        b->outputs = b->memoryOn ? (b->outputs | bits) : bits;
    else
        b->outputs &= (unsigned char)~bits;
    return Leave();
}

/* The bit of a channel; 0, with the failure kept and the lock released, when out of range. */
static unsigned char ChannelBits(Handle *handle, unsigned char channel)
{
    if (channel <= 7)
        return (unsigned char)(1 << channel);
    Fail(handle, "channel out of range (0-7)");
    return 0;
}

/* 1 for a port and mask in range; else 0, with the failure kept and the lock released. */
static int PortOk(Handle *handle, unsigned char port, unsigned char mask)
{
    if (port <= 1 && mask <= 0xF)
        return 1;
    Fail(handle, port > 1 ? "port out of range (0-1)" : "port mask out of range (0-0xF)");
    return 0;
}

/*
 * BOARD ALL
 */
short i_PCIe1516_GetNumberOfBoards(unsigned char *pb_NbrOfBoards)
{
    *pb_NbrOfBoards = NBR_OF_BOARDS;
    return 0;
}

short i_PCIe1516_OpenBoardViaIndex(unsigned char b_BoardIndex, void **ph_DeviceHandle)
{
    int i;
    if (b_BoardIndex >= NBR_OF_BOARDS)
        return 1;
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_HANDLES && handles[i].id != 0; i++)
        ;
    if (i == MAX_HANDLES)
    {
        pthread_mutex_unlock(&lock);
        return 1;
    }
    memset(&handles[i], 0, sizeof handles[i]);
    handles[i].id = nextId++;
    handles[i].board = b_BoardIndex;
    *ph_DeviceHandle = (void *)handles[i].id;
    return Leave();
}

short i_PCIe1516_GetBoardInformation(unsigned char b_BoardIndex, unsigned int dw_IdentifierStringSize,
                                      char *pc_Identifier, unsigned int *pdw_UINumber,
                                      unsigned int *pdw_DeviceNumber, unsigned int *pdw_BusNumber,
                                      unsigned int *pdw_BaseAddress0, unsigned int *pdw_BaseAddress1,
                                      unsigned int *pdw_BaseAddress2, unsigned int *pdw_BaseAddress3,
                                      unsigned char *pb_Interrupt)
{
    unsigned int base = 0xF7000000u + 0x100000u * b_BoardIndex;
    if (b_BoardIndex >= NBR_OF_BOARDS
        || snprintf(pc_Identifier, dw_IdentifierStringSize, IDENTIFIER_FORMAT, b_BoardIndex) >= (int)dw_IdentifierStringSize)
        return 1;
    *pdw_UINumber = 1 + b_BoardIndex;
    *pdw_DeviceNumber = b_BoardIndex;
    *pdw_BusNumber = 3 + b_BoardIndex;
    *pdw_BaseAddress0 = base;
    *pdw_BaseAddress1 = base + 0x1000;
    *pdw_BaseAddress2 = base + 0x2000;
    *pdw_BaseAddress3 = base + 0x3000;
    *pb_Interrupt = (unsigned char)(16 + b_BoardIndex);
    return 0;
}

short i_PCIe1516_OpenBoardViaIdentifier(const char *pc_Identifier, void **ph_DeviceHandle)
{
    char identifier[16];
    unsigned char i;
    for (i = 0; i < NBR_OF_BOARDS; i++)
    {
        snprintf(identifier, sizeof identifier, IDENTIFIER_FORMAT, i);
        if (strcmp(pc_Identifier, identifier) == 0)
            return i_PCIe1516_OpenBoardViaIndex(i, ph_DeviceHandle);
    }
    return 1;
}

short i_PCIe1516_CloseBoard(void *h_DeviceHandle)
{
    Handle *handle = Enter(h_DeviceHandle);
    if (handle == NULL)
        return 1;
    handle->id = 0;
    return Leave();
}

short i_PCIe1516_GetDLLVersion(int *pdw_Version)
{
    *pdw_Version = VERSION;
    return 0;
}

short i_PCIe1516_GetDeviceDriverVersion(void *h_DeviceHandle, int *pdw_Version)
{
    Handle *handle = Enter(h_DeviceHandle);
    if (handle == NULL)
        return 1;
    *pdw_Version = VERSION;
    return Leave();
}

const char *pc_PCIe1516_GetLastError(void *h_DeviceHandle)
{
    Handle *handle = Enter(h_DeviceHandle);
    if (handle == NULL)
        return "handle is not open";
    Leave();
    return handle->lastError;
}

short i_PCIe1516_SetBoardIntRoutine(void *h_DeviceHandle, InterruptRoutine interruptFunction)
{
    Handle *handle = Enter(h_DeviceHandle);
    if (handle == NULL)
        return 1;
    handle->routine = interruptFunction;
    return Leave();
}

short i_PCIe1516_ResetBoardIntRoutine(void *h_DeviceHandle)
{
    return i_PCIe1516_SetBoardIntRoutine(h_DeviceHandle, NULL);
}

/*
 * BOARD DIGITAL INPUTS
 */
/* Reads a board's inputs, or its outputs, as 1 channel, a port of 4 or all 8. */
static short Read1(void *deviceHandle, unsigned char channel, unsigned char *value, int outputs)
{
    Handle *handle = Enter(deviceHandle);
    unsigned char bits;
    if (handle == NULL)
        return 1;
    if ((bits = ChannelBits(handle, channel)) == 0)
        return 1;
    *value = ((outputs ? boards[handle->board].outputs : boards[handle->board].inputs) & bits) != 0;
    return Leave();
}

static short Read4(void *deviceHandle, unsigned char port, unsigned char *value, int outputs)
{
    Handle *handle = Enter(deviceHandle);
    if (handle == NULL)
        return 1;
    if (!PortOk(handle, port, 0))
        return 1;
    *value = ((outputs ? boards[handle->board].outputs : boards[handle->board].inputs) >> (4 * port)) & 0xF;
    return Leave();
}

static short Read8(void *deviceHandle, unsigned char *value, int outputs)
{
    Handle *handle = Enter(deviceHandle);
    if (handle == NULL)
        return 1;
    *value = outputs ? boards[handle->board].outputs : boards[handle->board].inputs;
    return Leave();
}

short i_PCIe1516_Read1DigitalInput(void *deviceHandle, unsigned char channel, unsigned char *value)
{
    return Read1(deviceHandle, channel, value, 0);
}

short i_PCIe1516_Read4DigitalInputs(void *deviceHandle, unsigned char port, unsigned char *value)
{
    return Read4(deviceHandle, port, value, 0);
}

short i_PCIe1516_Read8DigitalInputs(void *deviceHandle, unsigned char *value)
{
    return Read8(deviceHandle, value, 0);
}

/*
 * BOARD DIGITAL OUTPUTS
 */
static short SetMemory(void *deviceHandle, unsigned char on)
{
    Handle *handle = Enter(deviceHandle);
    if (handle == NULL)
        return 1;
    boards[handle->board].memoryOn = on;
    return Leave();
}

short i_PCIe1516_SetDigitalOutputMemoryOn(void *deviceHandle)
{
    return SetMemory(deviceHandle, 1);
}

short i_PCIe1516_SetDigitalOutputMemoryOff(void *deviceHandle)
{
    return SetMemory(deviceHandle, 0);
}

static short Set1(void *deviceHandle, unsigned char channel, int on)
{
    Handle *handle = Enter(deviceHandle);
    unsigned char bits;
    if (handle == NULL)
        return 1;
    if ((bits = ChannelBits(handle, channel)) == 0)
        return 1;
    return SetOutputs(handle, bits, on);
}

short i_PCIe1516_Set1DigitalOutputOn(void *deviceHandle, unsigned char channel)
{
    return Set1(deviceHandle, channel, 1);
}

short i_PCIe1516_Set1DigitalOutputOff(void *deviceHandle, unsigned char channel)
{
    return Set1(deviceHandle, channel, 0);
}

static short Set4(void *deviceHandle, unsigned char port, unsigned char mask, int on)
{
    Handle *handle = Enter(deviceHandle);
    if (handle == NULL)
        return 1;
    if (!PortOk(handle, port, mask))
        return 1;
    return SetOutputs(handle, (unsigned char)(mask << (4 * port)), on);
}

short i_PCIe1516_Set4DigitalOutputsOn(void *deviceHandle, unsigned char port, unsigned char mask)
{
    return Set4(deviceHandle, port, mask, 1);
}

short i_PCIe1516_Set4DigitalOutputsOff(void *deviceHandle, unsigned char port, unsigned char mask)
{
    return Set4(deviceHandle, port, mask, 0);
}

static short Set8(void *deviceHandle, unsigned char mask, int on)
{
    Handle *handle = Enter(deviceHandle);
    if (handle == NULL)
        return 1;
    return SetOutputs(handle, mask, on);
}

short i_PCIe1516_Set8DigitalOutputsOn(void *deviceHandle, unsigned char mask)
{
    return Set8(deviceHandle, mask, 1);
}

short i_PCIe1516_Set8DigitalOutputsOff(void *deviceHandle, unsigned char mask)
{
    return Set8(deviceHandle, mask, 0);
}

short i_PCIe1516_SetAllDigitalOutputs(void *deviceHandle, unsigned char mask)
{
    Handle *handle = Enter(deviceHandle);
    if (handle == NULL)
        return 1;
    boards[handle->board].outputs = mask;
    return Leave();
}

short i_PCIe1516_Get1DigitalOutputStatus(void *deviceHandle, unsigned char channel, unsigned char *status)
{
    return Read1(deviceHandle, channel, status, 1);
}

short i_PCIe1516_Get4DigitalOutputStatus(void *deviceHandle, unsigned char port, unsigned char *status)
{
    return Read4(deviceHandle, port, status, 1);
}

short i_PCIe1516_Get8DigitalOutputsStatus(void *deviceHandle, unsigned char *status)
{
    return Read8(deviceHandle, status, 1);
}

/*
 * WATCHDOG
 */
short i_PCIe1516_InitAndStartWatchdog(void *deviceHandle, unsigned short reloadValue, unsigned char timeBase)
{
    static const long long unitsNs[] = { 1000LL, 1000000LL, 1000000000LL };
    Handle *handle = Enter(deviceHandle);
    Board *b;
    if (handle == NULL)
        return 1;
    if (timeBase > 2)
        return Fail(handle, "watchdog time base out of range (0 = us, 1 = ms, 2 = s)");
    if (reloadValue < 1)
        return Fail(handle, "watchdog reload value must be at least 1");
    pthread_once(&timerOnce, StartTimer);
    b = &boards[handle->board];
    b->reloadValue = reloadValue;
    b->unitNs = unitsNs[timeBase];
    b->startNs = NowNs();
    b->watchdogRunning = 1;
    b->watchdogStatus = 0;
    b->softwareTriggerStatus = 0;
    return Leave();
}

short i_PCIe1516_ReadWatchdogValue(void *deviceHandle, unsigned short *value)
{
    Handle *handle = Enter(deviceHandle);
    if (handle == NULL)
        return 1;
    *value = (unsigned short)WatchdogValue(&boards[handle->board]);
    return Leave();
}

short i_PCIe1516_ReadWatchdogStatus(void *deviceHandle, unsigned char *status, unsigned char *softwareTriggerStatus)
{
    Handle *handle = Enter(deviceHandle);
    if (handle == NULL)
        return 1;
    *status = boards[handle->board].watchdogStatus;
    *softwareTriggerStatus = boards[handle->board].softwareTriggerStatus;
    return Leave();
}

short i_PCIe1516_TriggerWatchdog(void *deviceHandle)
{
    Handle *handle = Enter(deviceHandle);
    if (handle == NULL)
        return 1;
    if (!boards[handle->board].watchdogRunning)
        return Fail(handle, "watchdog is not running");
    boards[handle->board].startNs = NowNs();
    boards[handle->board].softwareTriggerStatus = 1;
    return Leave();
}

short i_PCIe1516_StopAndReleaseWatchdog(void *deviceHandle)
{
    Handle *handle = Enter(deviceHandle);
    Board *b;
    if (handle == NULL)
        return 1;
    b = &boards[handle->board];
    b->valueAtStop = WatchdogValue(b);
    b->watchdogRunning = 0;
    return Leave();
}

/*
 * Extra exports of the stand-in, for tests and tries to play the wiring.
 */
void PCIe1516Stub_SetDigitalInputs(unsigned char boardIndex, unsigned char levels)
{
    pthread_mutex_lock(&lock);
    if (boardIndex < NBR_OF_BOARDS)
        boards[boardIndex].inputs = levels;
    pthread_mutex_unlock(&lock);
}

void PCIe1516Stub_RaiseDigitalOutputInterrupt(unsigned char boardIndex, unsigned int mask)
{
    RaiseInterrupt(boardIndex, 0x1, mask);
}
