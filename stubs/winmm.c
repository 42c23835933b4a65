/* Stand-in for Windows' MCI sound device (winmm.dll mciSendString), built as libwinmm.so so that
   Mono finds it beside 4maze.exe. It outputs no sound: it only keeps the time of the last play and
   reports "playing" for as long as the opened WAV file lasts, then "stopped". It handles only the
   commands that Music sends: open "<path>" alias music, close music, play music [from 0], status
   music mode. As on Windows, an open fails while the alias is in use, until it is closed. */
#include <stdio.h>
#include <string.h>
#include <time.h>

static double length = 0; /* seconds of sound in the opened file */
static double started = -1; /* time of the last play, -1 before any */
static int opened = 0; /* whether the alias "music" is in use */

static double now(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec + t.tv_nsec / 1e9;
}

/* Reads the byte rate of the "fmt " chunk and the size of the "data" chunk. */
static int open_wav(const char *path)
{
	unsigned char h[8];
	unsigned int rate = 0, size;
	FILE *f = fopen(path, "rb");
	if (f == NULL) return 263;
	fseek(f, 12, SEEK_SET);
	while (fread(h, 1, 8, f) == 8)
	{
		size = h[4] | h[5] << 8 | h[6] << 16 | (unsigned int)h[7] << 24;
		if (memcmp(h, "data", 4) == 0)
		{
			length = rate ? (double)size / rate : 0;
			break;
		}
		if (memcmp(h, "fmt ", 4) == 0)
		{
			fseek(f, 8, SEEK_CUR);
			if (fread(h, 1, 4, f) != 4) break;
			rate = h[0] | h[1] << 8 | h[2] << 16 | (unsigned int)h[3] << 24;
			size -= 12;
		}
		fseek(f, size + (size & 1), SEEK_CUR);
	}
	fclose(f);
	started = -1;
	opened = 1;
	return 0;
}

int mciSendString(const char *command, char *buffer, int size, void *hwnd)
{
	char path[1024];
	(void)hwnd;
	if (sscanf(command, "open \"%1023[^\"]\" alias music", path) == 1) return opened ? 289 : open_wav(path);
	if (strcmp(command, "close music") == 0)
	{
		opened = 0;
		return 0;
	}
	if (strncmp(command, "play music", 10) == 0)
	{
		started = now();
		return 0;
	}
	if (strcmp(command, "status music mode") == 0 && buffer != NULL && size > 0)
	{
		snprintf(buffer, size, "%s", started >= 0 && now() - started < length ? "playing" : "stopped");
		return 0;
	}
	return 261;
}
