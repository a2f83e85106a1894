/*
 * Stand-in for the native relay library (relay.dll) that Relay.cs imports. The real one, shipped by
 * the relay's maker, relays the stream to the streaming server; it is not to be had here and is not
 * rebuilt. This one keeps the process-wide state that Relay reads, so Relay's code runs: nothing ever
 * streams into it, so it is never live and its figures stay 0.
 */
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

static char *stream_code;
static char *listen_addr;
static int running;

static char *copy_string(const char *s)
{
    if (s == NULL) return NULL;
    char *copy = malloc(strlen(s) + 1);
    if (copy != NULL) strcpy(copy, s);
    return copy;
}

EXPORT signed char StartRelayWithListen(const char *code, const char *addr)
{
    if (code == NULL || code[0] == '\0') return -1;
    if (running) return 1;
    /* The caller frees its strings as soon as Start returns. */
    stream_code = copy_string(code);
    listen_addr = copy_string(addr);
    running = 1;
    return 0;
}

EXPORT signed char StartRelay(const char *code)
{
    return StartRelayWithListen(code, NULL);
}

EXPORT void StopRelay(void)
{
    free(stream_code);
    free(listen_addr);
    stream_code = NULL;
    listen_addr = NULL;
    running = 0;
}

EXPORT int IsRunning(void) { return running; }
EXPORT int IsSignalConnected(void) { return running; }
EXPORT const char *GetSignalStatus(void) { return running ? "已连接" : NULL; }
EXPORT int IsSignalRetrying(void) { return 0; }
EXPORT int IsLive(void) { return 0; }
EXPORT int GetStreamStats(void) { return 0; }
EXPORT int GetLatency(void) { return 0; }
EXPORT int GetVideoBitrate(void) { return 0; }
EXPORT int GetFps(void) { return 0; }
EXPORT const char *GetResolution(void) { return NULL; }
EXPORT const char *GetPlaybackURL(void) { return NULL; }
