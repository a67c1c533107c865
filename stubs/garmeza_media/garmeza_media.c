/*
 * Stand-in for garmeza_media, the native decoder/renderer the window loads as
 * libgarmeza_media.so (Linux) or garmeza_media.dll (Windows). It is NOT the real
 * library: it decodes nothing and draws nothing but a plain gradient.
 *
 * It exports every entry point src/Media/Native.cs declares (Cdecl, UTF-8 strings)
 * with the same signatures, and answers with the return codes the C# callers read
 * (Media/Player.cs, Media/Clips.cs, Media/ClipCaptions.cs, Media/LiveCamera.cs,
 * Media/InputOverlay*.cs, Media/WebcamStills.cs, Views/PreviewPictures.cs,
 * Views/Thumbnails.cs, Views/SdrCopy.cs, Views/Posters.cs):
 *   - any existing file that is not a picture is a plain clip: 10 s, 1280x720,
 *     30 fps, H.264, one audio track, a keyframe every second;
 *     a clip named with "tracks" has three named audio tracks, one named with
 *     "webcam" records a webcam place, one named with "presses" records key presses,
 *     one named with "rounds" records two Counter-Strike rounds (1-4 s, 5-9 s),
 *     one named with "unfinished" is a recording cut off before it was finished;
 *   - an existing picture file (.png .jpg ...) is a still: its PNG size when it is
 *     a PNG, 1920x1080 otherwise; a .jxr picture is HDR;
 *   - a missing file is refused (error text, NULL handle or a non-zero code);
 *   - a player's time runs on the wall clock while it plays, times its rate;
 *   - every picture asked for is a gradient of the asked size, with a bar that
 *     moves with the time; saved stills and frames are written as plain PNGs.
 * Build: stubs/build-native.sh OUTDIR
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

#define CLIP_SECONDS 10.0
#define CLIP_WIDTH 1280
#define CLIP_HEIGHT 720
#define CLIP_FPS 30

/* ---- structs as the C# side lays them out (sequential) ---------------------- */

typedef struct {
    int32_t Width, Height, FpsNum, FpsDen;
    int64_t DurationNs, FileBytes;
    int32_t Codec, AudioTracks, Keyframes, Frames, BitDepth, HdrFlag, AudioOff,
        ForeignFlag, VoicePlusOne, ReorderedFlag;
} ClipInfo;

typedef struct { int32_t Look, Font, Words; float Size; uint32_t Color, Highlight; } CaptionsLook;

typedef struct { int32_t Look; uint32_t Color; float Background; int32_t Board, Iso, Mouse, Device; } OverlayLook;

typedef struct {
    int32_t Flips; float CropX, CropY, CropWidth, CropHeight; int32_t Shape; float Radius, Border;
    uint32_t BorderRgb; int32_t Key; uint32_t KeyRgb; float KeySimilarity, KeySmoothness, KeySpill;
} WebcamLook;

typedef struct {
    int32_t X, Y, Width, Height, Corner, Holes;
    int32_t Hole0X, Hole0Y, Hole0Width, Hole0Height, Hole1X, Hole1Y, Hole1Width, Hole1Height;
    int32_t Own, FrameWidth, FrameHeight;
    float ViewX, ViewY, ViewWidth, ViewHeight;
} SceneEntry;

typedef struct {
    int32_t Source; const char *Path; float Opacity, X, Y, Width, Height, PartX, PartY, PartWidth, PartHeight;
    int32_t Turns, Backdrop; float BackdropX, BackdropY, BackdropWidth, BackdropHeight, Blur, Dark;
    int32_t HiddenCount; const float *Hidden; int32_t Webcam; float WebcamX, WebcamY, WebcamWidth, WebcamHeight;
} ViewPiece;

typedef struct { int64_t From, To; int32_t Row; char Label[120]; } RdInputsStretch;

typedef struct {
    int64_t WhenNs; int32_t Kind; char Id[32]; char Detail[24]; int32_t Side; char Who[160]; int32_t Round;
} RdEvent;

/* ---- plain helpers ----------------------------------------------------------- */

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void say(char *error, int length, const char *text)
{
    if (!error || length <= 0) return;
    snprintf(error, (size_t)length, "%s", text);
}

static int exists(const char *path, long long *bytes)
{
    struct stat st;
    if (!path || stat(path, &st) != 0 || !S_ISREG(st.st_mode)) return 0;
    if (bytes) *bytes = (long long)st.st_size;
    return 1;
}

static int is_picture(const char *path)
{
    static const char *kinds[] = { ".png", ".jpg", ".jpeg", ".jxr", ".bmp", ".webp", ".heic", ".heif",
                                   ".hif", ".avif", ".jxl", ".gif", ".tif", ".tiff", NULL };
    const char *dot = path ? strrchr(path, '.') : NULL;
    if (!dot) return 0;
    for (int i = 0; kinds[i]; i++) if (strcasecmp(dot, kinds[i]) == 0) return 1;
    return 0;
}

/* A picture's size: a PNG's own header, any other picture 1920x1080. */
static int picture_size(const char *path, int *width, int *height)
{
    *width = 1920; *height = 1080;
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    unsigned char head[24];
    if (fread(head, 1, sizeof head, file) == sizeof head && memcmp(head, "\x89PNG", 4) == 0) {
        *width = head[16] << 24 | head[17] << 16 | head[18] << 8 | head[19];
        *height = head[20] << 24 | head[21] << 16 | head[22] << 8 | head[23];
    }
    fclose(file);
    return 1;
}

/* What a file is: 0 missing, 1 clip, 2 still; its size and length. */
static int facts(const char *path, int *width, int *height, double *seconds, long long *bytes)
{
    if (!exists(path, bytes)) return 0;
    if (is_picture(path)) { picture_size(path, width, height); *seconds = 0; return 2; }
    *width = CLIP_WIDTH; *height = CLIP_HEIGHT; *seconds = CLIP_SECONDS;
    return 1;
}

/* The plain picture: a gradient, tinted by the time, with a bar where the time stands. */
static void draw(uint8_t *pixels, int width, int height, int stride, double at, double length)
{
    if (!pixels || width <= 0 || height <= 0) return;
    int bar = length > 0 ? (int)(fmin(1, fmax(0, at / length)) * (width - 1)) : -1;
    uint8_t red = (uint8_t)(64 + (int)(at * 16) % 128);
    for (int y = 0; y < height; y++) {
        uint8_t *row = pixels + (size_t)y * (size_t)stride;
        for (int x = 0; x < width; x++) {
            uint8_t *p = row + (size_t)x * 4;
            int on_bar = bar >= 0 && x >= bar - 1 && x <= bar + 1;
            p[0] = on_bar ? 255 : (uint8_t)(40 + 180 * x / width);
            p[1] = on_bar ? 255 : (uint8_t)(30 + 120 * y / height);
            p[2] = on_bar ? 255 : red;
            p[3] = 255;
        }
    }
}

/* ---- a plain PNG writer (stored deflate blocks), for saved stills and frames ---- */

static uint32_t crc_table[256];

static uint32_t crc(uint32_t c, const uint8_t *data, size_t n)
{
    if (!crc_table[1])
        for (uint32_t i = 0; i < 256; i++) {
            uint32_t k = i;
            for (int j = 0; j < 8; j++) k = k & 1 ? 0xEDB88320u ^ (k >> 1) : k >> 1;
            crc_table[i] = k;
        }
    c ^= 0xFFFFFFFFu;
    for (size_t i = 0; i < n; i++) c = crc_table[(c ^ data[i]) & 0xFF] ^ (c >> 8);
    return c ^ 0xFFFFFFFFu;
}

static void be32(uint8_t *p, uint32_t v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }

static void chunk(FILE *file, const char *type, const uint8_t *data, uint32_t n)
{
    uint8_t head[8];
    be32(head, n); memcpy(head + 4, type, 4);
    fwrite(head, 1, 8, file);
    if (n) fwrite(data, 1, n, file);
    uint32_t c = crc(crc(0, (const uint8_t *)type, 4), data, n);
    uint8_t tail[4]; be32(tail, c);
    fwrite(tail, 1, 4, file);
}

static int write_png(const char *path, int width, int height, double at, double length)
{
    if (!path || width <= 0 || height <= 0) return -1;
    size_t line = (size_t)width * 4, raw_size = (line + 1) * (size_t)height;
    uint8_t *bgra = malloc(line * (size_t)height), *raw = malloc(raw_size);
    size_t blocks = raw_size / 65535 + 1, z_size = 2 + raw_size + blocks * 5 + 4;
    uint8_t *z = malloc(z_size);
    FILE *file = bgra && raw && z ? fopen(path, "wb") : NULL;
    if (!file) { free(bgra); free(raw); free(z); return -1; }
    draw(bgra, width, height, (int)line, at, length);
    for (int y = 0; y < height; y++) {
        uint8_t *out = raw + y * (line + 1);
        out[0] = 0;
        for (int x = 0; x < width; x++) {
            const uint8_t *p = bgra + y * line + x * 4;
            out[1 + x * 4] = p[2]; out[2 + x * 4] = p[1]; out[3 + x * 4] = p[0]; out[4 + x * 4] = p[3];
        }
    }
    size_t at_z = 0, left = raw_size, from = 0;
    z[at_z++] = 0x78; z[at_z++] = 0x01;
    do {
        uint16_t n = left > 65535 ? 65535 : (uint16_t)left;
        z[at_z++] = left <= 65535;
        z[at_z++] = n & 0xFF; z[at_z++] = n >> 8; z[at_z++] = ~n & 0xFF; z[at_z++] = (uint16_t)~n >> 8;
        memcpy(z + at_z, raw + from, n); at_z += n; from += n; left -= n;
    } while (left);
    uint32_t a = 1, b = 0;
    for (size_t i = 0; i < raw_size; i++) { a = (a + raw[i]) % 65521; b = (b + a) % 65521; }
    be32(z + at_z, b << 16 | a); at_z += 4;
    uint8_t ihdr[13];
    be32(ihdr, (uint32_t)width); be32(ihdr + 4, (uint32_t)height);
    ihdr[8] = 8; ihdr[9] = 6; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
    fwrite("\x89PNG\r\n\x1a\n", 1, 8, file);
    chunk(file, "IHDR", ihdr, 13);
    chunk(file, "IDAT", z, (uint32_t)at_z);
    chunk(file, "IEND", NULL, 0);
    int failed = ferror(file);
    fclose(file);
    free(bgra); free(raw); free(z);
    return failed ? -1 : 0;
}

/* ---- the player -------------------------------------------------------------- */

typedef struct {
    int width, height, still;
    int turns;              /* the quarter turns a still is shown at: the window sends the whole turn each time */
    double length;          /* seconds: the clip's, or the clip list's sum */
    double base, since;     /* time at the last change, and the clock then */
    double rate;
    int playing, ended;
    double last_drawn;      /* time of the last frame handed out, -1 before any */
    int clips;
    double *lengths;
    char **paths;
    SceneEntry scene[4];
    int scene_count;
    int spare_ready, spare_running;   /* the spare: a second reader, at its own time and rate */
    double spare_at, spare_rate, spare_since;
} Player;

static double player_time(Player *p)
{
    if (!p) return 0;
    double t = p->base;
    if (p->playing) t += (now_seconds() - p->since) * p->rate;
    if (p->length > 0 && t >= p->length) { t = p->length; p->playing = 0; p->ended = 1; p->base = t; }
    return t < 0 ? 0 : t;
}

static void player_hold(Player *p, double t)
{
    p->base = t; p->since = now_seconds();
}

static Player *open_player(const char *path, char *error, int length)
{
    int width, height; double seconds; long long bytes;
    int kind = facts(path, &width, &height, &seconds, &bytes);
    if (!kind) { say(error, length, "the file cannot be opened: it does not exist"); return NULL; }
    Player *p = calloc(1, sizeof *p);
    if (!p) { say(error, length, "out of memory"); return NULL; }
    p->width = width; p->height = height; p->still = kind == 2;
    p->length = seconds; p->rate = 1; p->last_drawn = -1;
    player_hold(p, 0);
    return p;
}

EXPORT void *rd_open(const char *path, char *error, int errorLength) { return open_player(path, error, errorLength); }
EXPORT void *rd_open_on(const char *path, uint64_t luid, char *error, int errorLength) { (void)luid; return open_player(path, error, errorLength); }
EXPORT void *rd_open_to(const char *path, uint64_t luid, const char *deviceId, char *error, int errorLength)
{ (void)luid; (void)deviceId; return open_player(path, error, errorLength); }

static void drop_clips(Player *p)
{
    for (int i = 0; i < p->clips; i++) free(p->paths[i]);
    free(p->paths); free(p->lengths);
    p->paths = NULL; p->lengths = NULL; p->clips = 0;
}

EXPORT void rd_close(void *player)
{
    Player *p = player;
    if (!p) return;
    drop_clips(p);
    free(p);
}

EXPORT void rd_size(void *player, int *width, int *height)
{
    Player *p = player;
    *width = p ? p->width : 0; *height = p ? p->height : 0;
}

EXPORT void rd_play(void *player)
{
    Player *p = player;
    if (!p || p->still) return;
    double t = player_time(p);
    if (p->ended) { t = 0; p->ended = 0; }
    player_hold(p, t); p->playing = 1;
}

EXPORT void rd_pause(void *player)
{
    Player *p = player;
    if (!p) return;
    player_hold(p, player_time(p)); p->playing = 0;
}

EXPORT int rd_playing(void *player) { Player *p = player; if (!p) return 0; player_time(p); return p->playing; }
EXPORT int rd_ended(void *player) { Player *p = player; if (!p) return 0; player_time(p); return p->ended; }
EXPORT double rd_duration(void *player) { Player *p = player; return p ? p->length : 0; }
EXPORT double rd_time(void *player) { return player_time(player); }

static int seek(Player *p, double seconds)
{
    if (!p) return -1;
    if (seconds < 0) seconds = 0;
    if (seconds > p->length) seconds = p->length;
    p->ended = 0;
    player_hold(p, seconds);
    return 0;
}

EXPORT int rd_seek(void *player, double seconds) { return seek(player, seconds); }
EXPORT int rd_seek_fast(void *player, double seconds) { return seek(player, seconds); }

EXPORT void rd_set_rate(void *player, double rate)
{
    Player *p = player;
    if (!p) return;
    player_hold(p, player_time(p)); p->rate = rate;
}

EXPORT void rd_set_volume(void *player, double volume) { (void)player; (void)volume; }
EXPORT void rd_set_muted(void *player, int muted) { (void)player; (void)muted; }
EXPORT void rd_set_output(void *player, const char *deviceId) { (void)player; (void)deviceId; }
EXPORT void rd_set_level(void *player, int track, float level) { (void)player; (void)track; (void)level; }
EXPORT void rd_set_spare_level(void *player, int track, float level) { (void)player; (void)track; (void)level; }
EXPORT int rd_set_display_area(void *player, int x, int y, int width, int height)
{ (void)player; (void)x; (void)y; (void)width; (void)height; return 0; /* no window area: the picture is copied */ }
EXPORT int rd_layer_wanted(void *player) { (void)player; return 0; }
EXPORT int rd_device_lost(void *player) { (void)player; return 0; }

/* The clip list: paths and their lengths, clip i starting at the sum of the lengths before it. */
EXPORT int rd_clips(void *player, const char **paths, const double *lengths, int count)
{
    Player *p = player;
    if (!p || !paths || !lengths || count <= 0) return -1;
    drop_clips(p);
    p->paths = calloc((size_t)count, sizeof *p->paths);
    p->lengths = calloc((size_t)count, sizeof *p->lengths);
    if (!p->paths || !p->lengths) return -1;
    double sum = 0;
    for (int i = 0; i < count; i++) {
        p->paths[i] = strdup(paths[i] ? paths[i] : "");
        p->lengths[i] = lengths[i];
        sum += lengths[i];
    }
    p->clips = count; p->length = sum;
    if (player_time(p) > sum) player_hold(p, sum);
    return 0;
}

static int clip_at(Player *p, double seconds)
{
    double start = 0;
    for (int i = 0; i < p->clips; i++) {
        if (seconds < start + p->lengths[i]) return i;
        start += p->lengths[i];
    }
    return p->clips - 1;
}

EXPORT int rd_clip_ready(void *player, int clip)
{
    Player *p = player;
    return p && clip >= 0 && clip < p->clips && exists(p->paths[clip], NULL) ? 0 : 1;
}

EXPORT int rd_clip_open(void *player, double seconds, int *clip, char *error, int errorLength)
{
    Player *p = player;
    *clip = -1;
    if (!p || p->clips == 0) return -1;
    *clip = clip_at(p, seconds);
    if (exists(p->paths[*clip], NULL)) return 0;
    say(error, errorLength, "the clip cannot be opened: it does not exist");
    return -2;
}

/* The spare reads ahead at seconds and rate: ready at once (0). */
EXPORT int rd_spare_ready(void *player, double seconds, double rate)
{
    Player *p = player;
    if (!p) return -1;
    p->spare_ready = 1; p->spare_running = 0; p->spare_at = seconds; p->spare_rate = rate;
    return 0;
}

EXPORT void rd_spare_run(void *player)
{
    Player *p = player;
    if (!p || !p->spare_ready || p->spare_running) return;
    p->spare_running = 1; p->spare_since = now_seconds();
}

EXPORT void rd_spare_mix(void *player, double weight) { (void)player; (void)weight; }

/* 0: the spare is now what plays, from where it has got to; 1: there is no spare. */
EXPORT int rd_spare_take(void *player)
{
    Player *p = player;
    if (!p) return -1;
    if (!p->spare_ready) return 1;
    double t = p->spare_at + (p->spare_running ? (now_seconds() - p->spare_since) * p->spare_rate : 0);
    p->spare_ready = p->spare_running = 0;
    p->rate = p->spare_rate; p->ended = 0;
    player_hold(p, t);
    return 0;
}
EXPORT void rd_fade(void *player, double amount) { (void)player; (void)amount; }
EXPORT void rd_webcam_on_top(void *player, int on) { (void)player; (void)on; }
EXPORT void rd_overlay_order(void *player, const int *kinds, int count) { (void)player; (void)kinds; (void)count; }

/* 1 a fresh picture; 2 nothing new since the last one. */
EXPORT int rd_frame(void *player, uint8_t *pixels, int width, int height, int stride, int again, double *presentedAt)
{
    Player *p = player;
    *presentedAt = 0;
    if (!p || !pixels || width <= 0 || height <= 0) return -1;
    double t = player_time(p);
    *presentedAt = t;
    if (!again && t == p->last_drawn) return 2;
    draw(pixels, width, height, stride, t, p->length);
    p->last_drawn = t;
    return 1;
}

/* ---- layers, pictures, webcam, overlays: taken, nothing drawn ----------------- */

EXPORT int rd_picture(void *player, int layer, const char *path, float weight) { (void)layer; (void)path; (void)weight; return player ? 0 : -1; }
EXPORT int rd_picture_read(void *player, const char *path) { return player && exists(path, NULL) ? 0 : -1; }
EXPORT int rd_layer(void *player, int index, const char *path, float opacity, float x, float y, float width, float height)
{ (void)index; (void)path; (void)opacity; (void)x; (void)y; (void)width; (void)height; return player ? 0 : -1; }
EXPORT int rd_layer_hide(void *player, int index, const float *rects, int count) { (void)index; (void)rects; (void)count; return player ? 0 : -1; }
EXPORT int rd_layer_part(void *player, int index, float x, float y, float width, float height, int turns)
{ (void)index; (void)x; (void)y; (void)width; (void)height; (void)turns; return player ? 0 : -1; }
EXPORT int rd_layer_backdrop(void *player, int index, int on, float x, float y, float width, float height, float frameX,
    float frameY, float frameWidth, float frameHeight, float blur, float dark)
{
    (void)index; (void)on; (void)x; (void)y; (void)width; (void)height; (void)frameX; (void)frameY;
    (void)frameWidth; (void)frameHeight; (void)blur; (void)dark;
    return player ? 0 : -1;
}
EXPORT void rd_canvas(void *player, int width, int height) { (void)player; (void)width; (void)height; }
EXPORT int rd_hide(void *player, const int *rects, int count, int size, int look) { (void)rects; (void)count; (void)size; (void)look; return player ? 0 : -1; }
EXPORT int rd_webcam(void *player, float opacity, float x, float y, float width, float height, const WebcamLook *look)
{ (void)opacity; (void)x; (void)y; (void)width; (void)height; (void)look; return player ? 0 : -1; }
EXPORT int rd_webcam_incoming(void *player, float opacity, float x, float y, float width, float height, const WebcamLook *look)
{ (void)opacity; (void)x; (void)y; (void)width; (void)height; (void)look; return player ? 0 : -1; }
EXPORT int rd_layer_webcam(void *player, int index, float x, float y, float width, float height, const WebcamLook *look)
{ (void)index; (void)x; (void)y; (void)width; (void)height; (void)look; return player ? 0 : -1; }
EXPORT int rd_webcam_ready(void *player, double seconds) { (void)seconds; return player ? 0 : -1; }

/* No webcam place is recorded in a plain file: 0, not found. A file named with "webcam" records one in the
   bottom-right quarter's corner: 1, found. */
EXPORT int rd_webcam_place(const char *path, float *x, float *y, float *width, float *height, WebcamLook *look)
{
    *x = *y = *width = *height = 0;
    memset(look, 0, sizeof *look);
    if (!strstr(path, "webcam") || !exists(path, NULL)) return 0;
    *x = 0.75f; *y = 0.75f; *width = 0.2f; *height = 0.2f;
    return 1;
}

EXPORT int rd_overlay_ready(void *player, int slot, double seconds, double rate) { (void)slot; (void)seconds; (void)rate; return player ? 0 : -1; }
EXPORT void rd_overlay_run(void *player, int slot, int playing) { (void)player; (void)slot; (void)playing; }
EXPORT void rd_overlay_seek(void *player, int slot, double seconds, int fast) { (void)player; (void)slot; (void)seconds; (void)fast; }
EXPORT double rd_overlay_time(void *player, int slot) { (void)slot; return player_time(player); }
EXPORT void rd_overlay_level(void *player, int slot, int track, float level) { (void)player; (void)slot; (void)track; (void)level; }
EXPORT void rd_overlay_volume(void *player, int slot, float volume) { (void)player; (void)slot; (void)volume; }
EXPORT void rd_overlay_drop(void *player, int slot) { (void)player; (void)slot; }
EXPORT int rd_layer_overlay(void *player, int index, int slot, float opacity, float x, float y, float width, float height)
{ (void)player; (void)index; (void)slot; (void)opacity; (void)x; (void)y; (void)width; (void)height; return 0; }

/* ---- the scene: boxes on screen, drawn into a bitmap (no shared GPU texture) ---- */

EXPORT int rd_scene(void *player, void *hwnd, const SceneEntry *entries, int count, int onLayer)
{
    Player *p = player;
    (void)hwnd; (void)onLayer;
    if (!p) return -1;
    if (count > 4) count = 4;
    if (count < 0) count = 0;
    if (count) memcpy(p->scene, entries, sizeof *entries * (size_t)count);
    p->scene_count = count;
    p->last_drawn = -1;
    return 0;
}

EXPORT int rd_scene_list(void *player, int entry, const ViewPiece *pieces, int count, int faded)
{ (void)entry; (void)pieces; (void)count; (void)faded; return player ? 0 : -1; }
EXPORT void rd_scene_captions(void *player, int entry, float x, float foot, float width, float size)
{ (void)player; (void)entry; (void)x; (void)foot; (void)width; (void)size; }

/* With no cell it answers the scene's size; a shared texture is never offered (1). */
EXPORT int rd_scene_share(void *player, int slots, int slot, void **outHandle, int *width, int *height)
{
    Player *p = player;
    (void)slots; (void)slot;
    *width = 0; *height = 0;
    if (!p) return -1;
    if (outHandle) return 1;
    for (int i = 0; i < p->scene_count; i++) {
        if (p->scene[i].X + p->scene[i].Width > *width) *width = p->scene[i].X + p->scene[i].Width;
        if (p->scene[i].Y + p->scene[i].Height > *height) *height = p->scene[i].Y + p->scene[i].Height;
    }
    return 0;
}

EXPORT int rd_scene_part(void *player, int slot, int entry, int *x, int *y, int *width, int *height)
{
    Player *p = player;
    (void)slot;
    *x = *y = *width = *height = 0;
    if (!p || entry < 0 || entry >= p->scene_count) return -1;
    *x = p->scene[entry].X; *y = p->scene[entry].Y; *width = p->scene[entry].Width; *height = p->scene[entry].Height;
    return 0;
}

EXPORT int rd_scene_draw(void *player, int slot, int again, double *presentedAt)
{ (void)slot; (void)again; *presentedAt = player_time(player); return 0; /* no texture to draw into */ }

EXPORT int rd_scene_frame(void *player, uint8_t *pixels, int width, int height, int stride, int again, double *presentedAt)
{
    Player *p = player;
    *presentedAt = 0;
    if (!p || !pixels || width <= 0 || height <= 0) return -1;
    double t = player_time(p);
    *presentedAt = t;
    if (!again && t == p->last_drawn) return 2;
    for (int y = 0; y < height; y++) memset(pixels + (size_t)y * (size_t)stride, 0, (size_t)width * 4);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) pixels[(size_t)y * (size_t)stride + (size_t)x * 4 + 3] = 255;
    for (int i = 0; i < p->scene_count; i++) {
        SceneEntry *e = &p->scene[i];
        int w = e->Width, h = e->Height;
        if (e->X < 0 || e->Y < 0 || e->X + w > width || e->Y + h > height || w <= 0 || h <= 0) continue;
        draw(pixels + (size_t)e->Y * (size_t)stride + (size_t)e->X * 4, w, h, stride, t, p->length);
    }
    p->last_drawn = t;
    return 1;
}

EXPORT int rd_scene_still(void *player, int index, const SceneEntry *entry, uint8_t *pixels, int width, int height, int stride)
{
    (void)index; (void)entry;
    if (!player || !pixels) return -1;
    draw(pixels, width, height, stride, player_time(player), ((Player *)player)->length);
    return 1;
}

EXPORT void rd_scene_drop(void *player) { Player *p = player; if (p) p->scene_count = 0; }
EXPORT void rd_scene_layer_release(void *player) { (void)player; }
EXPORT int rd_scene_hand_over(void *player, int on) { (void)on; return player ? 0 : -1; }
EXPORT int rd_scene_take(void *player) { return player ? 1 : -1; }
EXPORT int rd_scene_fade_in(void *player, float seconds) { (void)seconds; return player ? 0 : -1; }
EXPORT int rd_scene_fade_out(void *player, float seconds, float from) { (void)seconds; (void)from; return player ? 0 : -1; }

/* ---- file facts, no handle ---------------------------------------------------- */

EXPORT int rd_probe(const char *path, ClipInfo *info, char *error, int errorLength)
{
    int width = 0, height = 0; double seconds = 0; long long bytes = 0;
    memset(info, 0, sizeof *info);
    int kind = facts(path, &width, &height, &seconds, &bytes);
    if (!kind) { say(error, errorLength, "the file does not exist"); return -1; }
    /* -2: a recording that was never finished. */
    if (kind == 1 && strstr(path, "unfinished")) { say(error, errorLength, "the recording was not finished"); return -2; }
    info->Width = width; info->Height = height; info->FileBytes = bytes; info->BitDepth = 8;
    if (kind == 2) { info->Frames = 1; info->HdrFlag = strcasecmp(strrchr(path, '.'), ".jxr") == 0; return 0; }
    info->FpsNum = CLIP_FPS; info->FpsDen = 1;
    info->DurationNs = (int64_t)(seconds * 1e9);
    info->AudioTracks = strstr(path, "tracks") ? 3 : 1;
    info->Keyframes = (int)seconds;
    info->Frames = (int)(seconds * CLIP_FPS);
    return 0;
}

EXPORT int rd_film_measure(const char *path, int *width, int *height, double *seconds)
{
    long long bytes;
    *width = *height = 0; *seconds = 0;
    return facts(path, width, height, seconds, &bytes) ? 0 : 4;
}

/* A keyframe every second. */
EXPORT int rd_keyframes(const char *path, int64_t *output, int capacity)
{
    int width, height; double seconds; long long bytes;
    if (facts(path, &width, &height, &seconds, &bytes) != 1) return 0;
    int count = (int)seconds;
    if (!output) return count;
    if (count > capacity) count = capacity;
    for (int i = 0; i < count; i++) output[i] = (int64_t)i * 1000000000LL;
    return count;
}

EXPORT int rd_marks(const char *path, int64_t *output, int capacity) { (void)path; (void)output; (void)capacity; return 0; }
/* A clip named with "rounds": round 1 from 1 s to 4 s, round 2 from 5 s to 9 s. Two calls: the count, then the events. */
EXPORT int rd_events(const char *path, RdEvent *output, int capacity)
{
    static const struct { double at; const char *id; int round; } rounds[] = {
        { 1, "cs2.round_start", 1 }, { 4, "cs2.round_end", 1 }, { 5, "cs2.round_start", 2 }, { 9, "cs2.round_end", 2 } };
    if (!strstr(path, "rounds") || !exists(path, NULL)) return 0;
    if (!output) return 4;
    int n = capacity < 4 ? capacity : 4;
    for (int i = 0; i < n; i++) {
        memset(&output[i], 0, sizeof output[i]);
        output[i].WhenNs = (int64_t)(rounds[i].at * 1e9);
        output[i].Kind = 4; /* Round */
        snprintf(output[i].Id, sizeof output[i].Id, "%s", rounds[i].id);
        output[i].Round = rounds[i].round;
    }
    return n;
}
EXPORT int rd_carried_captions(const char *path, char *output, int capacity) { (void)output; (void)capacity; return exists(path, NULL) ? 0 : -1; }
/* A file named with "tracks" has three named tracks (see rd_probe), each "language\tname\tplays"; a plain file names none.
   Two calls: the size, then the text. */
EXPORT int rd_audio_names(const char *path, char *output, int capacity)
{
    static const char names[] = "\tGame\t1\n\tMicrophone\t1\n\tDiscord\t1\n";
    if (!strstr(path, "tracks")) return 0;
    if (!output) return (int)sizeof names - 1;
    int n = capacity < (int)sizeof names - 1 ? capacity : (int)sizeof names - 1;
    memcpy(output, names, n);
    return n;
}

/* A plain wave: one level per bucket. */
EXPORT int rd_waveform(const char *path, int track, int64_t durationNs, float *output, int buckets)
{
    (void)track; (void)durationNs;
    if (!exists(path, NULL) || !output || buckets <= 0) return 0;
    for (int i = 0; i < buckets; i++) output[i] = 0.4f + 0.3f * (float)sin(i * 0.3);
    return buckets;
}

EXPORT int rd_can_decode(int codec) { (void)codec; return 1; }

EXPORT int rd_can_join(const char **paths, int count)
{
    if (!paths || count <= 0) return 0;
    for (int i = 0; i < count; i++) if (!exists(paths[i], NULL) || is_picture(paths[i])) return 0;
    return 1;
}

/* 0 found; 1 no file here; 2 not an image. */
EXPORT int rd_picture_size(const char *path, int *width, int *height)
{
    *width = *height = 0;
    if (!exists(path, NULL)) return 1;
    if (!is_picture(path)) return 2;
    return picture_size(path, width, height) ? 0 : 1;
}

/* ---- stills ------------------------------------------------------------------- */

EXPORT int rd_still_turn(void *player, int quarterTurns, int flip)
{
    Player *p = player;
    (void)flip;
    if (!p) return -1;
    if ((quarterTurns - p->turns) % 2) { int w = p->width; p->width = p->height; p->height = w; }
    p->turns = quarterTurns;
    return 0;
}

EXPORT int rd_still_tilt(void *player, float degrees) { (void)degrees; return player ? 0 : -1; }
EXPORT void rd_set_exposure(void *player, float stops) { (void)player; (void)stops; }
EXPORT void rd_set_look(void *player, const float *values, int count) { (void)player; (void)values; (void)count; }

/* The plain picture's levels: its low, middle and high. */
EXPORT int rd_still_levels(void *player, float *levels)
{
    Player *p = player;
    if (!p || p->last_drawn < 0) return 1;
    levels[0] = 0.12f; levels[1] = 0.45f; levels[2] = 0.86f;
    return 0;
}

EXPORT int rd_still_pixelate(void *player, const int *rects, int count, int block) { (void)rects; (void)count; (void)block; return player ? 0 : -1; }

typedef struct { int width, height; } Edits;

EXPORT void *rd_still_edits(void *player)
{
    Player *p = player;
    if (!p) return NULL;
    Edits *e = malloc(sizeof *e);
    if (e) { e->width = p->width; e->height = p->height; }
    return e;
}

EXPORT void rd_still_edits_free(void *edits) { free(edits); }

static int save(Player *p, const char *path, int cropWidth, int cropHeight, int width, int height, char *error, int length)
{
    if (!p) { say(error, length, "nothing open"); return -1; }
    if (width <= 0 || height <= 0) { width = cropWidth; height = cropHeight; }
    if (width <= 0 || height <= 0) { width = p->width; height = p->height; }
    if (write_png(path, width, height, player_time(p), p->length) != 0) {
        say(error, length, "the picture could not be written");
        return -1;
    }
    return 0;
}

EXPORT int rd_still_save(void *player, const char *path, int format, int quality, int cropX, int cropY, int cropWidth,
    int cropHeight, int width, int height, char *error, int errorLength)
{
    (void)format; (void)quality; (void)cropX; (void)cropY;
    return save(player, path, cropWidth, cropHeight, width, height, error, errorLength);
}

EXPORT int rd_still_save_edits(void *player, void *edits, const char *path, int format, int quality, int cropX, int cropY,
    int cropWidth, int cropHeight, int width, int height, char *error, int errorLength)
{
    (void)edits; (void)format; (void)quality; (void)cropX; (void)cropY;
    return save(player, path, cropWidth, cropHeight, width, height, error, errorLength);
}

/* -2: no frame shown yet. */
EXPORT int rd_clip_save(void *player, const char *path, int format, int quality, char *error, int errorLength)
{
    Player *p = player;
    (void)format; (void)quality;
    if (p && p->last_drawn < 0) return -2;
    return save(p, path, 0, 0, 0, 0, error, errorLength);
}

/* ---- captions ------------------------------------------------------------------ */

typedef struct { int unused; } Captions;

EXPORT void *rd_captions_open(const char *path) { return exists(path, NULL) ? calloc(1, sizeof(Captions)) : NULL; }
EXPORT void rd_captions_close(void *captions) { free(captions); }
EXPORT int rd_clip_captions(void *player, int clip, void *captions, CaptionsLook *look, float opacity, float x, float foot, float width)
{ (void)clip; (void)captions; (void)look; (void)opacity; (void)x; (void)foot; (void)width; return player ? 0 : -1; }

/* A plain dark box for a caption. */
EXPORT int rd_captions_draw(CaptionsLook *look, int word, uint8_t *pixels, int width, int height)
{
    (void)look; (void)word;
    if (!pixels || width <= 0 || height <= 0) return -1;
    for (size_t i = 0; i < (size_t)width * (size_t)height; i++) {
        pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = 0; pixels[i * 4 + 3] = 160;
    }
    return 0;
}

/* The stand-in reads no caption text: nothing to draw. */
EXPORT int rd_captions_extent(void *captions, CaptionsLook *look, double at, float x, float foot, float most, int width,
    int height, float *extent)
{
    (void)captions; (void)look; (void)at; (void)x; (void)foot; (void)most; (void)width; (void)height;
    if (extent) memset(extent, 0, sizeof(float) * 4);
    return 0;
}

/* ---- inputs overlay --------------------------------------------------------------- */

EXPORT void rd_overlay_font(const uint8_t *data, int size) { (void)data; (void)size; }
/* The extent is in pitch units and the pitch a share of the frame's side (OverlayChoices.PortraitPlace: an extent
   of about 20, a pitch of a few hundredths), for the sizes small, medium and large (0, 1, 2). */
EXPORT void rd_overlay_extent(OverlayLook *look, double *width, double *height) { (void)look; *width = 20; *height = 7.5; }
EXPORT double rd_overlay_pitch(OverlayLook *look, int size) { (void)look; return 0.015 + 0.005 * (size < 0 ? 0 : size > 2 ? 2 : size); }
EXPORT int rd_overlay_iso(void) { return 0; }
EXPORT void *rd_overlay_open(void) { return calloc(1, 16); }
EXPORT void rd_overlay_close(void *overlay) { free(overlay); }

EXPORT int rd_overlay_demo(void *overlay, OverlayLook *look, double t, double dt, uint8_t *pixels, int width, int height,
    int stride, float x, float y, float pitch, int late)
{
    (void)look; (void)dt; (void)x; (void)y; (void)pitch; (void)late;
    if (!overlay || !pixels) return -1;
    draw(pixels, width, height, stride, t, 0);
    return 0;
}

/* A plain file records no inputs: state 0 (none), no handle. A file named with "presses" records some:
   state 1 (ready), a handle, the clip's size, and one key held from 1 s to 3 s. */
EXPORT void *rd_inputs_open(const char *path, int *state, int *width, int *height)
{
    *state = exists(path, NULL) ? 0 : -2;
    *width = *height = 0;
    if (*state || !strstr(path, "presses")) return NULL;
    *state = 1; *width = 1280; *height = 720;
    return calloc(1, 16);
}

EXPORT void rd_inputs_close(void *inputs) { free(inputs); }
EXPORT void rd_inputs_look(void *inputs, OverlayLook *look, int autoShape, int controller) { (void)inputs; (void)look; (void)autoShape; (void)controller; }
EXPORT int rd_clip_inputs(void *player, int clip, void *inputs, OverlayLook *look, float opacity, float x, float y, float width, float height)
{ (void)clip; (void)inputs; (void)look; (void)opacity; (void)x; (void)y; (void)width; (void)height; return player ? 0 : -1; }
EXPORT void rd_inputs_at(void *player, int clip, int64_t atNs) { (void)player; (void)clip; (void)atNs; }
EXPORT int rd_inputs_stretches(void *inputs, int device, RdInputsStretch *output, int capacity)
{
    if (!inputs || device != 0) return 0;
    if (!output) return 1;
    if (capacity < 1) return 0;
    memset(output, 0, sizeof *output);
    output->From = 1000000000LL; output->To = 3000000000LL;
    strcpy(output->Label, "W");
    return 1;
}

/* ---- webcam devices and stills ------------------------------------------------------ */

typedef struct { int width, height; double last; } Camera;

EXPORT void *rd_camera_open(const char *device, int width, int height)
{
    if (!device || width <= 0 || height <= 0) return NULL;
    Camera *c = calloc(1, sizeof *c);
    if (c) { c->width = width; c->height = height; }
    return c;
}

/* 1 a fresh picture; 0 held (30 a second); 2 the picture's size is wrong, width and height say the right one. */
EXPORT int rd_camera_frame(void *camera, uint8_t *pixels, int stride, int *width, int *height, uint64_t *serial)
{
    Camera *c = camera;
    if (!c) return -1;
    if (!pixels || *width != c->width || *height != c->height) { *width = c->width; *height = c->height; return 2; }
    double now = now_seconds();
    if (now - c->last < 1.0 / CLIP_FPS) return 0;
    c->last = now;
    draw(pixels, c->width, c->height, stride, now, 0);
    (*serial)++;
    return 1;
}

EXPORT void rd_camera_close(void *camera) { free(camera); }

EXPORT int rd_webcam_still(const char *path, double seconds, int boxWidth, int boxHeight, uint8_t *pixels, int stride, int *width, int *height)
{
    *width = *height = 0;
    if (!exists(path, NULL) || !pixels || boxWidth <= 0 || boxHeight <= 0) return 1;
    *width = boxWidth; *height = boxHeight;
    draw(pixels, boxWidth, boxHeight, stride, seconds < 0 ? 0 : seconds, 0);
    return 0;
}

/* ---- filmstrip: pictures at a size, for the timeline and thumbnails -------------------- */

typedef struct { int width, height; double length; } Film;

EXPORT void *rd_film_open(const char *path, int width, int height)
{
    int w, h; double seconds; long long bytes;
    if (!facts(path, &w, &h, &seconds, &bytes) || width <= 0 || height <= 0) return NULL;
    Film *f = calloc(1, sizeof *f);
    if (f) { f->width = width; f->height = height; f->length = seconds; }
    return f;
}

/* The time of the picture got, or -1. */
EXPORT double rd_film_frame(void *film, double seconds, uint8_t *pixels, int stride)
{
    Film *f = film;
    if (!f || !pixels) return -1;
    if (seconds < 0) seconds = 0;
    if (seconds > f->length) seconds = f->length;
    draw(pixels, f->width, f->height, stride, seconds, f->length);
    return seconds;
}

EXPORT void rd_film_close(void *film) { free(film); }
EXPORT int rd_film_hdr(void *film, float *whiteNits, float *peakNits) { (void)film; *whiteNits = 0; *peakNits = 0; return 0; }
