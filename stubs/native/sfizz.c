/* Stand-in for the sfizz sampler library (sfizz.dll): a synth loads any .sfz file that exists and
   plays each note as a plain decaying sine at the note's pitch and velocity, so played songs and
   keys are heard. CC 120 and 123 silence every note. */
#include <math.h>
#include <stdbool.h>
#include <stdlib.h>
#include <unistd.h>

#define VOICES 64

struct voice { int key; float level; float decay; double phase; double step; };

struct synth {
    float sample_rate;
    int block;
    struct voice voices[VOICES];
};

struct synth *sfizz_create_synth(void)
{
    struct synth *s = calloc(1, sizeof *s);
    s->sample_rate = 44100;
    s->block = 1024;
    return s;
}

void sfizz_free(struct synth *s) { free(s); }

bool sfizz_load_file(struct synth *s, const char *path) { return access(path, R_OK) == 0; }

void sfizz_set_sample_rate(struct synth *s, float rate) { s->sample_rate = rate; }

void sfizz_set_samples_per_block(struct synth *s, int block) { s->block = block; }

void sfizz_send_note_off(struct synth *s, int delay, int key, int velocity)
{
    /* Released notes fade out in about 0.1 s. */
    for (int i = 0; i < VOICES; i++)
        if (s->voices[i].level > 0 && s->voices[i].key == key)
            s->voices[i].decay = expf(-1.0f / (0.1f * s->sample_rate));
}

void sfizz_send_note_on(struct synth *s, int delay, int key, int velocity)
{
    if (velocity <= 0) { sfizz_send_note_off(s, delay, key, 0); return; }
    int slot = 0;
    for (int i = 0; i < VOICES; i++) {
        if (s->voices[i].level > 0 && s->voices[i].key == key) { slot = i; break; }
        if (s->voices[i].level < s->voices[slot].level) slot = i;
    }
    struct voice *v = &s->voices[slot];
    v->key = key;
    v->level = 0.3f * velocity / 127.0f;
    v->decay = expf(-1.0f / (1.5f * s->sample_rate));
    v->phase = 0;
    v->step = 2 * M_PI * 440.0 * pow(2.0, (key - 69) / 12.0) / s->sample_rate;
}

void sfizz_send_cc(struct synth *s, int delay, int cc, int value)
{
    if (cc == 120 || cc == 123)
        for (int i = 0; i < VOICES; i++) s->voices[i].level = 0;
}

void sfizz_send_pitch_wheel(struct synth *s, int delay, int pitch) { }

void sfizz_render_block(struct synth *s, float **channels, int num_channels, int frames)
{
    for (int f = 0; f < frames; f++) {
        float sum = 0;
        for (int i = 0; i < VOICES; i++) {
            struct voice *v = &s->voices[i];
            if (v->level <= 0) continue;
            sum += v->level * (float)sin(v->phase);
            v->phase += v->step;
            v->level *= v->decay;
            if (v->level < 1e-4f) v->level = 0;
        }
        for (int c = 0; c < num_channels; c++) channels[c][f] = sum;
    }
}
