/* Stand-in for winmm.dll: timer period, MIDI in and MIDI out.
   MIDI in: each file in the folder named by FENVIREN_MIDI_DIR is one keyboard, named by the file;
   adding or removing a file plugs or unplugs it. Once started, every line appended to the file,
   three hex bytes such as "90 3C 64", reaches the open callback as MIM_DATA with its time in ms.
   MIDI out: one device that accepts short messages. */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MIM_DATA 0x3C3
#define BAD_DEVICE 2
#define NAME_LEN 32

typedef void (*midi_callback)(void *handle, int message, intptr_t instance, intptr_t param1, intptr_t param2);

struct midi_in {
    char path[4096];
    midi_callback callback;
    intptr_t instance;
    pthread_t reader;
    volatile int running;
    long offset;
    struct timespec started;
};

#pragma pack(push, 1)
struct midi_in_caps {
    uint16_t manufacturer;
    uint16_t product;
    int32_t driver_version;
    char name[NAME_LEN];
    int32_t support;
};
#pragma pack(pop)

int timeBeginPeriod(int period) { return 0; }

static int is_keyboard(const struct dirent *entry) { return entry->d_name[0] != '.'; }

/* The keyboards in name order; *names is freed by the caller with free_names. */
static int keyboards(struct dirent ***names)
{
    const char *dir = getenv("FENVIREN_MIDI_DIR");
    *names = NULL;
    if (dir == NULL) return 0;
    int n = scandir(dir, names, is_keyboard, alphasort);
    return n < 0 ? 0 : n;
}

static void free_names(struct dirent **names, int n)
{
    for (int i = 0; i < n; i++) free(names[i]);
    free(names);
}

int midiInGetNumDevs(void)
{
    struct dirent **names;
    int n = keyboards(&names);
    free_names(names, n);
    return n;
}

int midiInGetDevCaps(intptr_t device, struct midi_in_caps *caps, int size)
{
    struct dirent **names;
    int n = keyboards(&names);
    int result = BAD_DEVICE;
    if (device >= 0 && device < n) {
        memset(caps, 0, sizeof *caps);
        snprintf(caps->name, NAME_LEN, "%.31s", names[device]->d_name);
        result = 0;
    }
    free_names(names, n);
    return result;
}

int midiInOpen(struct midi_in **handle, intptr_t device, midi_callback callback, intptr_t instance, int flags)
{
    struct dirent **names;
    int n = keyboards(&names);
    if (device < 0 || device >= n) { free_names(names, n); return BAD_DEVICE; }
    struct midi_in *in = calloc(1, sizeof *in);
    snprintf(in->path, sizeof in->path, "%s/%s", getenv("FENVIREN_MIDI_DIR"), names[device]->d_name);
    free_names(names, n);
    in->callback = callback;
    in->instance = instance;
    *handle = in;
    return 0;
}

static void *read_keys(void *arg)
{
    struct midi_in *in = arg;
    char line[256];
    while (in->running) {
        FILE *f = fopen(in->path, "r");
        if (f != NULL) {
            fseek(f, in->offset, SEEK_SET);
            while (in->running && fgets(line, sizeof line, f) != NULL && strchr(line, '\n') != NULL) {
                in->offset += (long)strlen(line);
                unsigned status, data1, data2;
                if (sscanf(line, "%x %x %x", &status, &data1, &data2) != 3) continue;
                struct timespec now;
                clock_gettime(CLOCK_MONOTONIC, &now);
                long ms = (now.tv_sec - in->started.tv_sec) * 1000 + (now.tv_nsec - in->started.tv_nsec) / 1000000;
                in->callback(in, MIM_DATA, in->instance, (intptr_t)(status | data1 << 8 | data2 << 16), (intptr_t)ms);
            }
            fclose(f);
        }
        usleep(5000);
    }
    return NULL;
}

int midiInStart(struct midi_in *in)
{
    if (in->running) return 0;
    struct stat st;
    in->offset = stat(in->path, &st) == 0 ? (long)st.st_size : 0;
    clock_gettime(CLOCK_MONOTONIC, &in->started);
    in->running = 1;
    pthread_create(&in->reader, NULL, read_keys, in);
    return 0;
}

int midiInStop(struct midi_in *in)
{
    if (!in->running) return 0;
    in->running = 0;
    pthread_join(in->reader, NULL);
    return 0;
}

int midiInReset(struct midi_in *in) { return midiInStop(in); }

int midiInClose(struct midi_in *in)
{
    midiInStop(in);
    free(in);
    return 0;
}

int midiOutGetNumDevs(void) { return 1; }

int midiOutOpen(void **handle, intptr_t device, void *callback, intptr_t instance, int flags)
{
    if (device != 0 && device != -1) return BAD_DEVICE;
    *handle = malloc(1);
    return 0;
}

int midiOutShortMsg(void *handle, int message) { return 0; }
int midiOutReset(void *handle) { return 0; }
int midiOutClose(void *handle) { free(handle); return 0; }
