/* Stand-in for a sound card, built as libasound.so.2 and found before the system's ALSA library
   through LD_LIBRARY_PATH (README) or loaded first by the tests. It outputs no sound. Mono's
   SoundPlayer plays WAV files through these calls: with no card the real library makes every
   play spin forever, and on ALSA's null device two plays of one SoundPlayer at once (the walk
   sound while an arrow is held) crash it. Here a write only waits as long as its frames last, and
   nothing is kept that two plays could race on. Only the calls that Mono makes are here, with the
   types that Mono passes. */
#include <stdlib.h>
#include <unistd.h>

typedef struct { unsigned int rate; } pcm;

static char params[64]; /* hardware and software parameters are never read back */

int snd_pcm_open(pcm **handle, const char *name, int stream, int mode)
{
	*handle = calloc(1, sizeof(pcm));
	return *handle ? 0 : -12;
}
int snd_pcm_close(pcm *handle) { free(handle); return 0; }
int snd_pcm_drain(pcm *handle) { return 0; }
int snd_pcm_prepare(pcm *handle) { return 0; }
int snd_pcm_state(pcm *handle) { return 2; }

/* Takes the frames in the time that a card would play them. */
int snd_pcm_writei(pcm *handle, const void *buffer, int frames)
{
	if (handle->rate > 0) usleep(frames * 1000000UL / handle->rate);
	return frames;
}

int snd_pcm_hw_params_malloc(void **p) { *p = params; return 0; }
int snd_pcm_sw_params_malloc(void **p) { *p = params; return 0; }
void snd_pcm_hw_params_free(void *p) {}
void snd_pcm_sw_params_free(void *p) {}
int snd_pcm_hw_params_any(pcm *handle, void *p) { return 0; }
int snd_pcm_hw_params(pcm *handle, void *p) { return 0; }
int snd_pcm_hw_params_set_access(pcm *handle, void *p, int access) { return 0; }
int snd_pcm_hw_params_set_format(pcm *handle, void *p, int format) { return 0; }
int snd_pcm_hw_params_set_channels(pcm *handle, void *p, unsigned int channels) { return 0; }
int snd_pcm_hw_params_set_rate_near(pcm *handle, void *p, unsigned int *rate, int *dir)
{
	handle->rate = *rate;
	return 0;
}
int snd_pcm_hw_params_get_buffer_time_max(void *p, unsigned int *time, int *dir) { *time = 500000; return 0; }
int snd_pcm_hw_params_set_buffer_time_near(pcm *handle, void *p, unsigned int *time, int *dir) { return 0; }
int snd_pcm_hw_params_set_period_time_near(pcm *handle, void *p, unsigned int *time, int *dir) { return 0; }
/* The period is the chunk that Mono writes at a time. */
int snd_pcm_hw_params_get_period_size(void *p, unsigned int *frames, int *dir) { *frames = 256; return 0; }
int snd_pcm_hw_params_get_buffer_size(void *p, unsigned int *frames) { *frames = 1024; return 0; }
int snd_pcm_sw_params_current(pcm *handle, void *p) { return 0; }
int snd_pcm_sw_params_set_avail_min(pcm *handle, void *p, unsigned int frames) { return 0; }
int snd_pcm_sw_params_set_start_threshold(pcm *handle, void *p, unsigned int frames) { return 0; }
int snd_pcm_sw_params(pcm *handle, void *p) { return 0; }
