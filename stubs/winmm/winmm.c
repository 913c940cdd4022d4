/* Stand-in de winmm.dll de Windows para Mono en Linux: las llamadas waveOut* que usa NAudio.
   No suena nada. Ofrece dos dispositivos de salida y marca cada buffer como terminado en cuanto
   se escribe, asi el hilo de WaveOutEvent los rellena una vez por DesiredLatency (tiempo real). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR     0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define WAVE_MAPPER          ((intptr_t)-1)
#define WHDR_DONE     0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE  0x10
#define NUM_DEVS      2

typedef struct {                /* WAVEHDR */
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct { int device; int paused; } WAVEOUT;

static const char *names[NUM_DEVS] = { "Altavoces (Veyra stand-in)", "Auriculares (Veyra stand-in)" };

uint32_t waveOutGetNumDevs(void) { return NUM_DEVS; }

/* WAVEOUTCAPS: wMid, wPid, vDriverVersion, szPname[32] (8 bits en Mono), dwFormats, wChannels, ... */
uint32_t waveOutGetDevCaps(intptr_t id, unsigned char *caps, uint32_t size)
{
    if (id == WAVE_MAPPER) id = 0;
    if (id < 0 || id >= NUM_DEVS) return MMSYSERR_BADDEVICEID;
    if (size < 48) return MMSYSERR_INVALHANDLE;
    memset(caps, 0, size);
    strncpy((char *)caps + 8, names[id], 31);
    caps[44] = 2;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutOpen(WAVEOUT **h, intptr_t id, void *format, void *callback, void *instance, uint32_t flags)
{
    if (id != WAVE_MAPPER && (id < 0 || id >= NUM_DEVS)) return MMSYSERR_BADDEVICEID;
    *h = calloc(1, sizeof(WAVEOUT));
    (*h)->device = id == WAVE_MAPPER ? 0 : (int)id;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(WAVEOUT *h, WAVEHDR *hdr, uint32_t size)
{
    if (!h) return MMSYSERR_INVALHANDLE;
    hdr->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(WAVEOUT *h, WAVEHDR *hdr, uint32_t size)
{
    if (!h) return MMSYSERR_INVALHANDLE;
    hdr->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

/* El buffer se da por reproducido al instante: DONE puesto, INQUEUE quitado */
uint32_t waveOutWrite(WAVEOUT *h, WAVEHDR *hdr, uint32_t size)
{
    if (!h) return MMSYSERR_INVALHANDLE;
    hdr->dwFlags = (hdr->dwFlags | WHDR_DONE) & ~WHDR_INQUEUE;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPause(WAVEOUT *h)   { if (!h) return MMSYSERR_INVALHANDLE; h->paused = 1; return MMSYSERR_NOERROR; }
uint32_t waveOutRestart(WAVEOUT *h) { if (!h) return MMSYSERR_INVALHANDLE; h->paused = 0; return MMSYSERR_NOERROR; }
uint32_t waveOutReset(WAVEOUT *h)   { if (!h) return MMSYSERR_INVALHANDLE; h->paused = 0; return MMSYSERR_NOERROR; }
uint32_t waveOutClose(WAVEOUT *h)   { if (!h) return MMSYSERR_INVALHANDLE; free(h); return MMSYSERR_NOERROR; }
