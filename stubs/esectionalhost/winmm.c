/*
 * Stand-in for the Windows multimedia library (winmm.dll) esectional.exe calls, mapped by a dllmap in
 * esectional.exe.config (002_lorriRo/App.config):
 *   waveOutSetVolume, as Platform_iPad's volume setter uses it (the user's volume, at every settings
 *   load): the level of the default output (left channel in the low 16 bits, right in the high 16) is
 *   kept, and written as a line "volume <left> <right>" to the file named by $WINMM_LOG when it is set.
 * Build: gcc -shared -fPIC -O2 -o libwinmm.so winmm.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define MMSYSERR_NOERROR 0

static uint32_t volume = 0xFFFFFFFFu;

uint32_t waveOutSetVolume(void *waveOut, uint32_t level)
{
	const char *log = getenv("WINMM_LOG");
	volume = level;
	if (log && *log) {
		FILE *f = fopen(log, "a");
		if (f) {
			fprintf(f, "volume %u %u\n", (unsigned)(level & 0xFFFF), (unsigned)(level >> 16));
			fclose(f);
		}
	}
	return MMSYSERR_NOERROR;
}
