/*
 * Stand-in for garmeza_speech, the native speech engine the window loads by full path
 * (libgarmeza_speech.so on Linux, garmeza_speech.dll on Windows) to turn a clip's speech
 * into captions. It is NOT the real engine: it hears nothing.
 *
 * It exports the five entry points src/Media/SpeechCore.cs declares in Speech.Native
 * (Cdecl, UTF-8 strings) plus rs_licence, whose presence Speech.Loads checks:
 *   - rs_supported: 1, this processor runs it;
 *   - rs_gpu: 0, no card (the model runs on the processor);
 *   - rs_open: a model handle when the model file exists, NULL and a reason otherwise;
 *   - rs_transcribe: for an existing clip, one plain line every 2.5 s of the stretch asked
 *     (a clip is 10 s long: a stretch past it ends at 10 s; a stretch of nothing, to <= from,
 *     is taken as 10 s), each handed to the line
 *     callback with its words (byte offsets) and followed by a progress call; 0 when done,
 *     1 when the progress callback asked to stop, -2 and a reason for a missing clip.
 * Build: stubs/build-native.sh OUTDIR
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

typedef struct { double From, To; int32_t At, Length; } Word;

typedef void (*LineFound)(void *user, double from, double to, const char *text, int words, const Word *word);
typedef int (*Going)(void *user, double done);

typedef struct { int gpu; } Model;

static void say(char *error, int length, const char *text)
{
    if (!error || length <= 0) return;
    snprintf(error, (size_t)length, "%s", text);
}

static int exists(const char *path)
{
    struct stat st;
    return path && stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

EXPORT int rs_supported(void) { return 1; }

EXPORT int rs_licence(void) { return 0; }

EXPORT int rs_gpu(char *name, int nameSize, int64_t *memory)
{
    say(name, nameSize, "");
    *memory = 0;
    return 0;
}

EXPORT void *rs_open(const char *path, int gpu, char *error, int errorSize)
{
    if (!exists(path)) { say(error, errorSize, "The speech model file is missing."); return NULL; }
    Model *model = calloc(1, sizeof *model);
    if (model) model->gpu = gpu;
    return model;
}

EXPORT void rs_close(void *model) { free(model); }

EXPORT int rs_transcribe(void *model, const char *path, int track, double from, double to, const char *language,
    int translate, int mostLetters, LineFound line, Going progress, void *user, char *heard, int heardSize,
    char *error, int errorSize)
{
    (void)track; (void)translate; (void)mostLetters;
    if (!model) { say(error, errorSize, "No model is open."); return -1; }
    if (!exists(path)) { say(error, errorSize, "The clip cannot be read."); return -2; }
    if (from < 0) from = 0;
    /* Every clip is 10 s long to the media stand-in: a stretch asked past its end (1e9 is "to the end") stops there. */
    if (to > 10) to = 10;
    if (to <= from) to = from + 10;
    say(heard, heardSize, language && *language ? language : "en");
    int count = (int)((to - from) / 2.5);
    if (count < 1) count = 1;
    double step = (to - from) / count;
    for (int i = 0; i < count; i++) {
        char text[64];
        int length = snprintf(text, sizeof text, "Words heard in line %d", i + 1);
        Word words[8];
        int n = 0, at = 0;
        double start = from + i * step, end = start + step * 0.9;
        for (int c = 0; c <= length && n < 8; c++) {
            if (c == length || text[c] == ' ') {
                words[n].At = at; words[n].Length = c - at;
                words[n].From = start + (end - start) * at / length;
                words[n].To = start + (end - start) * c / length;
                n++; at = c + 1;
            }
        }
        if (line) line(user, start, end, text, n, words);
        if (progress && !progress(user, (double)(i + 1) / count)) return 1;
    }
    return 0;
}
