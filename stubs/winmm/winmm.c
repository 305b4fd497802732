/*
 * A stand-in for Windows' winmm.dll sound devices, for running tests under Mono on a machine
 * without them. It makes and records no real sound: it has one input and one output device
 * (id 0, and WAVE_MAPPER opens it too), and an open device completes one queued buffer every
 * 20 ms, input buffers filled with silence. Only the waveIn/waveOut functions that
 * WinMmVoiceAudio calls are exported, with Windows' types and structure layouts.
 *
 * Build: gcc -shared -fPIC -O2 -o libwinmm.so winmm.c -lpthread
 * Mono loads libwinmm.so for DllImport("winmm.dll") when it lies beside the assembly or in a
 * folder on LD_LIBRARY_PATH.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef uint16_t WCHAR;
typedef uintptr_t UINT_PTR;
typedef uintptr_t DWORD_PTR;
typedef UINT MMRESULT;
typedef UINT MMVERSION;
typedef struct wave_device *HWAVEIN;
typedef struct wave_device *HWAVEOUT;

/* mmsystem.h packs to 1 byte; of these structures only WAVEFORMATEX changes (18 bytes, not 20). */
#pragma pack(push, 1)
typedef struct {
    WORD wFormatTag;
    WORD nChannels;
    DWORD nSamplesPerSec;
    DWORD nAvgBytesPerSec;
    WORD nBlockAlign;
    WORD wBitsPerSample;
    WORD cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct wavehdr_tag {
    char *lpData;
    DWORD dwBufferLength;
    DWORD dwBytesRecorded;
    DWORD_PTR dwUser;
    DWORD dwFlags;
    DWORD dwLoops;
    struct wavehdr_tag *lpNext;
    DWORD_PTR reserved;
} WAVEHDR;

typedef struct {
    WORD wMid;
    WORD wPid;
    MMVERSION vDriverVersion;
    WCHAR szPname[32];
    DWORD dwFormats;
    WORD wChannels;
    WORD wReserved1;
} WAVEINCAPSW;

typedef struct {
    WORD wMid;
    WORD wPid;
    MMVERSION vDriverVersion;
    WCHAR szPname[32];
    DWORD dwFormats;
    WORD wChannels;
    WORD wReserved1;
    DWORD dwSupport;
} WAVEOUTCAPSW;

_Static_assert(sizeof(WAVEFORMATEX) == 18, "WAVEFORMATEX is 18 bytes");
_Static_assert(sizeof(WAVEHDR) == 4 * sizeof(void *) + 16, "WAVEHDR layout");
_Static_assert(sizeof(WAVEINCAPSW) == 80, "WAVEINCAPSW is 80 bytes");
_Static_assert(sizeof(WAVEOUTCAPSW) == 84, "WAVEOUTCAPSW is 84 bytes");

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

#define WAVE_MAPPER ((UINT)-1)
#define WAVE_FORMAT_PCM 1
#define WAVE_FORMAT_QUERY 0x00000001
#define CALLBACK_TYPEMASK 0x00070000
#define CALLBACK_NULL 0x00000000
#define CALLBACK_FUNCTION 0x00030000

#define WHDR_DONE 0x00000001
#define WHDR_PREPARED 0x00000002
#define WHDR_INQUEUE 0x00000010

#define WOM_OPEN 0x3BB
#define WOM_CLOSE 0x3BC
#define WOM_DONE 0x3BD
#define WIM_OPEN 0x3BE
#define WIM_CLOSE 0x3BF
#define WIM_DATA 0x3C0

#define BUFFER_MS 20

typedef void (*WAVE_CALLBACK)(struct wave_device *device, UINT message, DWORD_PTR instance,
                              DWORD_PTR param1, DWORD_PTR param2);

struct wave_device {
    int input;
    int running; /* input: from waveInStart to waveInReset; output: always */
    int closing;
    WAVEHDR *head;
    WAVEHDR *tail;
    DWORD open_flags;
    DWORD_PTR callback;
    DWORD_PTR instance;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
};

static int valid(struct wave_device *dev, int input)
{
    return dev != NULL && dev->input == input;
}

static void notify(struct wave_device *dev, UINT message, DWORD_PTR param1)
{
    if ((dev->open_flags & CALLBACK_TYPEMASK) == CALLBACK_FUNCTION && dev->callback != 0)
        ((WAVE_CALLBACK)dev->callback)(dev, message, dev->instance, param1, 0);
}

/* Hands a buffer back: the data and byte count first, the flags last, as the caller polls them. */
static void complete(struct wave_device *dev, WAVEHDR *hdr)
{
    if (dev->input) {
        memset(hdr->lpData, 0, hdr->dwBufferLength);
        hdr->dwBytesRecorded = hdr->dwBufferLength;
    }
    __atomic_thread_fence(__ATOMIC_RELEASE);
    hdr->dwFlags = (hdr->dwFlags & ~(DWORD)WHDR_INQUEUE) | WHDR_DONE;
}

static void *device_thread(void *arg)
{
    struct wave_device *dev = arg;
    struct timespec due;

    clock_gettime(CLOCK_MONOTONIC, &due);
    pthread_mutex_lock(&dev->lock);
    while (!dev->closing) {
        due.tv_nsec += BUFFER_MS * 1000000L;
        if (due.tv_nsec >= 1000000000L) {
            due.tv_nsec -= 1000000000L;
            due.tv_sec++;
        }
        while (!dev->closing && pthread_cond_timedwait(&dev->wake, &dev->lock, &due) != ETIMEDOUT) {
        }
        if (dev->closing || !dev->running || dev->head == NULL)
            continue;

        WAVEHDR *hdr = dev->head;
        dev->head = hdr->lpNext;
        if (dev->head == NULL)
            dev->tail = NULL;
        hdr->lpNext = NULL;
        complete(dev, hdr);
        pthread_mutex_unlock(&dev->lock);
        notify(dev, dev->input ? WIM_DATA : WOM_DONE, (DWORD_PTR)hdr);
        pthread_mutex_lock(&dev->lock);
    }
    pthread_mutex_unlock(&dev->lock);
    return NULL;
}

static MMRESULT open_device(struct wave_device **out, UINT id, const WAVEFORMATEX *format,
                            DWORD_PTR callback, DWORD_PTR instance, DWORD flags, int input)
{
    if (id != 0 && id != WAVE_MAPPER)
        return MMSYSERR_BADDEVICEID;
    if (format == NULL)
        return MMSYSERR_INVALPARAM;
    if (format->wFormatTag != WAVE_FORMAT_PCM)
        return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY)
        return MMSYSERR_NOERROR;
    if ((flags & CALLBACK_TYPEMASK) != CALLBACK_NULL && (flags & CALLBACK_TYPEMASK) != CALLBACK_FUNCTION)
        return MMSYSERR_NOTSUPPORTED;
    if (out == NULL)
        return MMSYSERR_INVALPARAM;

    struct wave_device *dev = calloc(1, sizeof(*dev));
    if (dev == NULL)
        return MMSYSERR_NOMEM;
    dev->input = input;
    dev->running = !input;
    dev->open_flags = flags;
    dev->callback = callback;
    dev->instance = instance;

    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&dev->wake, &attr);
    pthread_condattr_destroy(&attr);
    pthread_mutex_init(&dev->lock, NULL);
    if (pthread_create(&dev->thread, NULL, device_thread, dev) != 0) {
        pthread_cond_destroy(&dev->wake);
        pthread_mutex_destroy(&dev->lock);
        free(dev);
        return MMSYSERR_NOMEM;
    }

    *out = dev;
    notify(dev, input ? WIM_OPEN : WOM_OPEN, 0);
    return MMSYSERR_NOERROR;
}

static MMRESULT close_device(struct wave_device *dev, int input)
{
    if (!valid(dev, input))
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&dev->lock);
    if (dev->head != NULL) {
        pthread_mutex_unlock(&dev->lock);
        return WAVERR_STILLPLAYING;
    }
    dev->closing = 1;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&dev->lock);
    pthread_join(dev->thread, NULL);

    notify(dev, input ? WIM_CLOSE : WOM_CLOSE, 0);
    pthread_cond_destroy(&dev->wake);
    pthread_mutex_destroy(&dev->lock);
    free(dev);
    return MMSYSERR_NOERROR;
}

static MMRESULT prepare(struct wave_device *dev, int input, WAVEHDR *hdr, UINT size)
{
    if (!valid(dev, input))
        return MMSYSERR_INVALHANDLE;
    if (hdr == NULL || size < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    hdr->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

static MMRESULT unprepare(struct wave_device *dev, int input, WAVEHDR *hdr, UINT size)
{
    if (!valid(dev, input))
        return MMSYSERR_INVALHANDLE;
    if (hdr == NULL || size < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    if (hdr->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    hdr->dwFlags &= ~(DWORD)WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

static MMRESULT enqueue(struct wave_device *dev, int input, WAVEHDR *hdr, UINT size)
{
    if (!valid(dev, input))
        return MMSYSERR_INVALHANDLE;
    if (hdr == NULL || size < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    if (!(hdr->dwFlags & WHDR_PREPARED))
        return WAVERR_UNPREPARED;
    if (hdr->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;

    pthread_mutex_lock(&dev->lock);
    if (input)
        hdr->dwBytesRecorded = 0;
    hdr->dwFlags = (hdr->dwFlags & ~(DWORD)WHDR_DONE) | WHDR_INQUEUE;
    hdr->lpNext = NULL;
    if (dev->tail != NULL)
        dev->tail->lpNext = hdr;
    else
        dev->head = hdr;
    dev->tail = hdr;
    pthread_mutex_unlock(&dev->lock);
    return MMSYSERR_NOERROR;
}

/* Completes every queued buffer, in order. Input stops until the next waveInStart. */
static MMRESULT reset(struct wave_device *dev, int input)
{
    if (!valid(dev, input))
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&dev->lock);
    WAVEHDR *hdr = dev->head;
    dev->head = NULL;
    dev->tail = NULL;
    if (input)
        dev->running = 0;
    pthread_mutex_unlock(&dev->lock);

    while (hdr != NULL) {
        /* The next link is read before the buffer is handed back and may be queued again. */
        WAVEHDR *next = hdr->lpNext;
        hdr->lpNext = NULL;
        pthread_mutex_lock(&dev->lock);
        complete(dev, hdr);
        pthread_mutex_unlock(&dev->lock);
        notify(dev, input ? WIM_DATA : WOM_DONE, (DWORD_PTR)hdr);
        hdr = next;
    }
    return MMSYSERR_NOERROR;
}

static void copy_name(WCHAR *target, const char *name)
{
    size_t i = 0;
    for (; name[i] != '\0' && i < 31; i++)
        target[i] = (WCHAR)(unsigned char)name[i];
    target[i] = 0;
}

static int known_device(UINT_PTR id)
{
    return id == 0 || (UINT)id == WAVE_MAPPER;
}

UINT waveInGetNumDevs(void)
{
    return 1;
}

MMRESULT waveInGetDevCapsW(UINT_PTR id, WAVEINCAPSW *caps, UINT size)
{
    if (caps == NULL)
        return MMSYSERR_INVALPARAM;
    if (!known_device(id))
        return MMSYSERR_BADDEVICEID;
    WAVEINCAPSW value;
    memset(&value, 0, sizeof(value));
    value.vDriverVersion = 0x0100;
    copy_name(value.szPname, "Stand-in microphone");
    value.wChannels = 1;
    memcpy(caps, &value, size < sizeof(value) ? size : sizeof(value));
    return MMSYSERR_NOERROR;
}

MMRESULT waveInOpen(HWAVEIN *handle, UINT id, const WAVEFORMATEX *format, DWORD_PTR callback,
                    DWORD_PTR instance, DWORD flags)
{
    return open_device(handle, id, format, callback, instance, flags, 1);
}

MMRESULT waveInPrepareHeader(HWAVEIN handle, WAVEHDR *hdr, UINT size)
{
    return prepare(handle, 1, hdr, size);
}

MMRESULT waveInUnprepareHeader(HWAVEIN handle, WAVEHDR *hdr, UINT size)
{
    return unprepare(handle, 1, hdr, size);
}

MMRESULT waveInAddBuffer(HWAVEIN handle, WAVEHDR *hdr, UINT size)
{
    return enqueue(handle, 1, hdr, size);
}

MMRESULT waveInStart(HWAVEIN handle)
{
    if (!valid(handle, 1))
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&handle->lock);
    handle->running = 1;
    pthread_mutex_unlock(&handle->lock);
    return MMSYSERR_NOERROR;
}

MMRESULT waveInReset(HWAVEIN handle)
{
    return reset(handle, 1);
}

MMRESULT waveInClose(HWAVEIN handle)
{
    return close_device(handle, 1);
}

UINT waveOutGetNumDevs(void)
{
    return 1;
}

MMRESULT waveOutGetDevCapsW(UINT_PTR id, WAVEOUTCAPSW *caps, UINT size)
{
    if (caps == NULL)
        return MMSYSERR_INVALPARAM;
    if (!known_device(id))
        return MMSYSERR_BADDEVICEID;
    WAVEOUTCAPSW value;
    memset(&value, 0, sizeof(value));
    value.vDriverVersion = 0x0100;
    copy_name(value.szPname, "Stand-in speakers");
    value.wChannels = 1;
    memcpy(caps, &value, size < sizeof(value) ? size : sizeof(value));
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutOpen(HWAVEOUT *handle, UINT id, const WAVEFORMATEX *format, DWORD_PTR callback,
                     DWORD_PTR instance, DWORD flags)
{
    return open_device(handle, id, format, callback, instance, flags, 0);
}

MMRESULT waveOutPrepareHeader(HWAVEOUT handle, WAVEHDR *hdr, UINT size)
{
    return prepare(handle, 0, hdr, size);
}

MMRESULT waveOutUnprepareHeader(HWAVEOUT handle, WAVEHDR *hdr, UINT size)
{
    return unprepare(handle, 0, hdr, size);
}

MMRESULT waveOutWrite(HWAVEOUT handle, WAVEHDR *hdr, UINT size)
{
    return enqueue(handle, 0, hdr, size);
}

MMRESULT waveOutReset(HWAVEOUT handle)
{
    return reset(handle, 0);
}

MMRESULT waveOutClose(HWAVEOUT handle)
{
    return close_device(handle, 0);
}
