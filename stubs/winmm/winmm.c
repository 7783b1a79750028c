/* Stand-in for the Windows audio device API (winmm.dll): not the real library; nothing is played. */
#include <stdint.h>

/* WAVEHDR with natural alignment, matching the sequential layout DALVEVIKVoiceOutput marshals. */
typedef struct wavehdr {
	char *lpData;
	uint32_t dwBufferLength;
	uint32_t dwBytesRecorded;
	uintptr_t dwUser;
	uint32_t dwFlags;
	uint32_t dwLoops;
	struct wavehdr *lpNext;
	uintptr_t reserved;
} WAVEHDR;

enum { WHDR_DONE = 1, WHDR_PREPARED = 2, MMSYSERR_NOERROR = 0, MMSYSERR_INVALPARAM = 11 };

static int device;

uint32_t waveOutOpen(void **out, uint32_t id, const void *format, void *callback, void *instance, uint32_t flags) {
	(void)id; (void)format; (void)callback; (void)instance; (void)flags;
	if (!out) return MMSYSERR_INVALPARAM;
	*out = &device;
	return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(void *dev, WAVEHDR *header, uint32_t size) {
	(void)dev; (void)size;
	if (header) header->dwFlags = (header->dwFlags & ~WHDR_DONE) | WHDR_PREPARED;
	return MMSYSERR_NOERROR;
}

/* Playback finishes at once: the header comes back marked done. */
uint32_t waveOutWrite(void *dev, WAVEHDR *header, uint32_t size) {
	(void)dev; (void)size;
	if (header) header->dwFlags |= WHDR_DONE;
	return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(void *dev, WAVEHDR *header, uint32_t size) {
	(void)dev; (void)size;
	if (header) header->dwFlags &= ~WHDR_PREPARED;
	return MMSYSERR_NOERROR;
}

uint32_t waveOutPause(void *dev) { (void)dev; return MMSYSERR_NOERROR; }
uint32_t waveOutRestart(void *dev) { (void)dev; return MMSYSERR_NOERROR; }
uint32_t waveOutReset(void *dev) { (void)dev; return MMSYSERR_NOERROR; }
uint32_t waveOutClose(void *dev) { (void)dev; return MMSYSERR_NOERROR; }
