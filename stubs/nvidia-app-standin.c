/*
 * Stand-in for the NVIDIA App on a Windows desktop, for machines without one.
 * It is not NVIDIA's code and rebuilds none of it: it plays the two doors the worker uses.
 *   - user32's SendInput: the chord pressed is matched against the shortcuts in the overlay
 *     folder's ShareSettings.json (DVRToggle, RecordToggle, DVRSave) and the reaction is written
 *     to the logs the way the NVIDIA App writes it.
 *   - nvspapi64's CreateShadowPlayApiInterface: an interface whose GetStatus slot reports the
 *     Instant Replay state that CaptureCore.log shows last.
 * The files come from the worker's own settings: Overlay__OverlayDirectory and
 * Overlay__CaptureCoreLogPath (default: CaptureCore.log in the overlay folder).
 * Build: gcc -shared -fPIC -o stubs/user32.dll.so stubs/nvidia-app-standin.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>

#define KEYEVENTF_KEYUP 0x0002
#define MAX_CHORD 16

static int read_file(const char *path, char **text)
{
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    fseek(file, 0, SEEK_END);
    long length = ftell(file);
    fseek(file, 0, SEEK_SET);
    *text = malloc(length + 1);
    length = (long)fread(*text, 1, length, file);
    (*text)[length] = '\0';
    fclose(file);
    return 1;
}

static void path_in_overlay(char *out, size_t size, const char *name)
{
    const char *folder = getenv("Overlay__OverlayDirectory");
    snprintf(out, size, "%s/%s", folder ? folder : ".", name);
}

static void capture_core_path(char *out, size_t size)
{
    const char *configured = getenv("Overlay__CaptureCoreLogPath");
    if (configured && *configured) snprintf(out, size, "%s", configured);
    else path_in_overlay(out, size, "CaptureCore.log");
}

/* 1 when the last line holding `on` comes after the last holding `off`, 0 when not, -1 when neither. */
static int last_state(const char *path, const char *on, const char *off)
{
    char *text;
    if (!read_file(path, &text)) return -1;
    const char *last_on = NULL, *last_off = NULL, *at;
    for (at = text; (at = strstr(at, on)); at++) last_on = at;
    for (at = text; (at = strstr(at, off)); at++) last_off = at;
    int state = !last_on && !last_off ? -1 : last_on > last_off;
    free(text);
    return state;
}

static void append_line(const char *path, const char *format, const char *message)
{
    struct timeval now;
    struct tm local;
    char stamp[64];
    gettimeofday(&now, NULL);
    localtime_r(&now.tv_sec, &local);
    int ms = (int)(now.tv_usec / 1000);
    if (strcmp(format, "capturecore") == 0)
        snprintf(stamp, sizeof stamp, "[%02d:%02d:%02d:%02d:%03d]", local.tm_mday, local.tm_hour, local.tm_min, local.tm_sec, ms);
    else if (strcmp(format, "console") == 0)
        snprintf(stamp, sizeof stamp, "%04d-%02d-%02d %02d:%02d:%02d.%03d INFO ShadowPlay", local.tm_year + 1900, local.tm_mon + 1, local.tm_mday, local.tm_hour, local.tm_min, local.tm_sec, ms);
    else
        snprintf(stamp, sizeof stamp, "%04d-%02d-%02dT%02d:%02d:%02d.%03d[I]", local.tm_year + 1900, local.tm_mon + 1, local.tm_mday, local.tm_hour, local.tm_min, local.tm_sec, ms);
    FILE *file = fopen(path, "a");
    if (!file) return;
    fprintf(file, "%s %s\n", stamp, message);
    fclose(file);
}

/* Reads the chord bound to `name` in ShareSettings.json's shortcuts, e.g. "DVRToggle": [18, 120]. */
static int shortcut_matches(const char *settings, const char *name, const int *chord, int count)
{
    char key[64];
    snprintf(key, sizeof key, "\"%s\"", name);
    const char *at = strstr(settings, key);
    if (!at || !(at = strchr(at + strlen(key), '['))) return 0;
    int index = 0;
    for (at++; *at && *at != ']';) {
        char *end;
        long value = strtol(at, &end, 10);
        if (end == at) { at++; continue; }
        if (index >= count || chord[index] != value) return 0;
        index++;
        at = end;
    }
    return index == count;
}

static void react(const int *chord, int count)
{
    char path[4096], log[4096], *settings;
    path_in_overlay(path, sizeof path, "ShareSettings.json");
    if (!read_file(path, &settings)) return;
    capture_core_path(log, sizeof log);
    int instant_replay_on = last_state(log, "DVR Active = true", "DVR Active = false") == 1;

    if (shortcut_matches(settings, "DVRToggle", chord, count)) {
        append_line(log, "capturecore", instant_replay_on
            ? "CaptureSessionControl: IN session: 1, cmd: (IR_STOP)"
            : "CaptureSessionControl: IN session: 1, cmd: (IR_START)");
        append_line(log, "capturecore", instant_replay_on ? "DVR Active = false" : "DVR Active = true");
    } else if (shortcut_matches(settings, "RecordToggle", chord, count)) {
        path_in_overlay(path, sizeof path, "console.log");
        int recording = last_state(path, "Manual Record started", "Manual Record saved") == 1;
        append_line(path, "console", recording ? "Manual Record saved" : "Manual Record started");
    } else if (shortcut_matches(settings, "DVRSave", chord, count) && instant_replay_on) {
        path_in_overlay(path, sizeof path, "CxNative_NVIDIA Overlay.log");
        append_line(path, "cxnative", "SP Capture saved notification");
    }
    free(settings);
}

/* Windows' INPUT for the keyboard: type at 0, then KEYBDINPUT with wVk at 8 and dwFlags at 12. */
unsigned int SendInput(unsigned int count, const unsigned char *inputs, int size)
{
    int chord[MAX_CHORD], keys = 0;
    for (unsigned int i = 0; i < count; i++) {
        const unsigned char *input = inputs + (size_t)i * size;
        unsigned short key;
        unsigned int flags;
        memcpy(&key, input + 8, sizeof key);
        memcpy(&flags, input + 12, sizeof flags);
        if (!(flags & KEYEVENTF_KEYUP) && keys < MAX_CHORD) chord[keys++] = key;
    }
    react(chord, keys);
    return count;
}

/* GetStatus fills { version, enabled, user, running }: running 2 while Instant Replay is on, 1 while off. */
static int get_status(void *self, unsigned char *status, void *unused1, void *unused2)
{
    (void)self; (void)unused1; (void)unused2;
    char log[4096];
    capture_core_path(log, sizeof log);
    int state = last_state(log, "DVR Active = true", "DVR Active = false");
    int enabled = 1, running = state == 1 ? 2 : state == 0 ? 1 : 0;
    memcpy(status + 4, &enabled, sizeof enabled);
    memcpy(status + 12, &running, sizeof running);
    return 0;
}

static void *vtable[18] = { [5] = (void *)get_status };
static struct { void **vtable; } shadowplay_interface = { vtable };

/* The first argument holds the request; the second receives the interface pointer. */
int CreateShadowPlayApiInterface(void *request, void **interface_out, void *unused1, void *unused2)
{
    (void)request; (void)unused1; (void)unused2;
    *interface_out = &shadowplay_interface;
    return 0;
}
