/*
 * Declares the managed entry points into the native garmeza_media library, every one with the C
 * calling convention. Native objects come back as IntPtr handles that later calls take as their
 * first argument, and each open call has a close or free import that takes such a handle. Pixel
 * buffers, result arrays and error text are allocated by the caller and passed with their stride,
 * capacity or length. String parameters are marked to cross as UTF-8. The two calls that take
 * string arrays go through Utf8Strings, which makes UTF-8 copies that are freed as soon as the
 * call returns.
 */
using System;
using System.Runtime.InteropServices;

namespace Garmeza.Gui.Media;

#pragma warning disable CA1707, CA1711, CA2101 // native entry point names

/// <summary>
/// Every member is a static import, a thin wrapper or a nested helper, so the class holds no state.
/// Lifetime and ordering rules belong to the handles each caller keeps.
/// </summary>
internal static class Native
{
    /// <summary>
    /// The LPUTF8Str attribute on device sends the name as UTF-8 and overrides the Ansi char set
    /// for this parameter. The returned handle is the camera argument of rd_camera_frame and
    /// rd_camera_close.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern IntPtr rd_camera_open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string device, int width, int height);

    /// <returns>
    /// 0 held; 1 a fresh picture (width and height updated); 2 none within the
    /// wait; 3 ended.
    /// </returns>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_camera_frame(IntPtr camera, IntPtr pixels,
        int stride, ref int width, ref int height, ref ulong serial);

    /// <summary>
    /// Takes the handle from rd_camera_open. An IntPtr is a plain value, so nothing here clears the
    /// caller's copy after the close.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_camera_close(IntPtr camera);

    /// <summary>
    /// The outs come back from native, so their values before the call do not matter. pixels names
    /// caller memory that must stay valid for the whole call. stride is passed separately from the
    /// box size, which lets rows be padded.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_webcam_still(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, double seconds,
        int boxWidth, int boxHeight, IntPtr pixels, int stride, out int width,
        out int height);

    /// <summary>
    /// The path crosses as UTF-8. The handle returned here is the captions argument of
    /// rd_clip_captions and rd_captions_extent, and it is released through rd_captions_close.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern IntPtr rd_captions_open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    /// <summary>
    /// Takes the handle that rd_captions_open returned.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_captions_close(IntPtr captions);

    /// <summary>
    /// look crosses by reference. opacity and the x, foot and width placement go by value. clip is
    /// an int index into the player's clips.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_clip_captions(IntPtr player, int clip,
        IntPtr captions, ref CaptionsLook look, float opacity, float x, float foot,
        float width);

    /// <summary>
    /// Unlike rd_webcam_still and rd_film_frame, this call takes no stride, so the pixels buffer is
    /// described by width and height alone.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_captions_draw(ref CaptionsLook look, int word,
        IntPtr pixels, int width, int height);

    /// <returns>
    /// 0 nothing to draw; 1 a lone caption, extent[0..3]; 2 a pair,
    /// extent[0..7] is caption A then caption B.
    /// </returns>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_captions_extent(IntPtr captions,
        ref CaptionsLook look, double at, float x, float foot, float most,
        int width, int height, [Out] float[] extent);

    /// <summary>
    /// The byte array is marshaled only for the duration of the call. size travels separately, so
    /// it should match the number of bytes actually in data.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_overlay_font(byte[] data, int size);

    /// <summary>
    /// look crosses by reference, and both measurements come back through out doubles rather than
    /// as a return value.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_overlay_extent(ref OverlayLook look,
        out double width, out double height);

    /// <summary>
    /// size goes by value, and the result is returned directly as a double instead of through an
    /// out.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern double rd_overlay_pitch(ref OverlayLook look, int size);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_overlay_iso();

    /// <summary>
    /// The returned handle is the overlay argument of rd_overlay_demo and rd_overlay_close.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr rd_overlay_open();

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_overlay_close(IntPtr overlay);

    /// <summary>
    /// Draws into the caller buffer described by pixels, width, height and stride. t and dt are
    /// doubles, and x, y and pitch are floats.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_overlay_demo(IntPtr overlay, ref OverlayLook look,
        double t, double dt, IntPtr pixels, int width, int height, int stride, float x, float y,
        float pitch, int late);

    /// <summary>0; 1 cannot open; 2 empty; 3 no video; 4 missing.</summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_film_measure(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out int width, out int height,
        out double seconds);

    /// <summary>
    /// Besides returning the handle, this call reports three more ints through outs: state, width
    /// and height. The handle goes to rd_inputs_look, rd_clip_inputs and rd_inputs_stretches, and
    /// it is released through rd_inputs_close.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern IntPtr rd_inputs_open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out int state,
        out int width, out int height);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_inputs_close(IntPtr inputs);

    /// <summary>
    /// look crosses by reference. autoShape and controller are plain ints.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_inputs_look(IntPtr inputs, ref OverlayLook look,
        int autoShape, int controller);

    /// <summary>
    /// Follows the same shape as rd_clip_captions, but it adds a height and takes an OverlayLook.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_clip_inputs(IntPtr player, int clip,
        IntPtr inputs, ref OverlayLook look, float opacity, float x, float y,
        float width, float height);

    /// <summary>
    /// atNs is a 64-bit integer, where the player calls below take double seconds.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_inputs_at(IntPtr player, int clip, long atNs);

    /// <summary>
    /// output is an [Out] array, so the marshaler copies results back into it. capacity is the only
    /// bound the native side receives, so it should not exceed output.Length.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_inputs_stretches(IntPtr inputs, int device,
        [Out] RdInputsStretch[] output, int capacity);

    /// <summary>
    /// error is a StringBuilder. The native side writes into it as UTF-8, and the marshaler copies
    /// the text back afterwards. errorLength is the native side's only limit, so it should not
    /// exceed the room the builder was created with. info comes back as an out ClipInfo.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_probe([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        out ClipInfo info,
        [MarshalAs(UnmanagedType.LPUTF8Str)] System.Text.StringBuilder error, int errorLength);

    /// <summary>
    /// Uses the same array contract as rd_inputs_stretches: output receives 64-bit values, bounded
    /// only by capacity.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_keyframes([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [Out] long[] output, int capacity);

    /// <summary>
    /// Has the same shape and capacity rule as rd_keyframes.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_marks([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [Out] long[] output, int capacity);

    /// <summary>
    /// output is a raw byte buffer, not a string. Whatever comes back is not decoded by the
    /// marshaler, and capacity bounds the bytes written.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_carried_captions(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] output,
        int capacity);

    /// <summary>
    /// Has the same raw-byte contract as rd_carried_captions.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_audio_names(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] output,
        int capacity);

    /// <summary>
    /// Fills an [Out] array of RdEvent structs, with capacity as the only bound.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_events([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [Out] RdEvent[] output, int capacity);

    /// <summary>
    /// Takes a single int codec and returns an int.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_can_decode(int codec);

    /// <summary>
    /// Returns the player handle that most calls below take first. Error text comes back through
    /// the builder, with the same length rule as rd_probe.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern IntPtr rd_open([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] System.Text.StringBuilder error,
        int errorLength);

    /// <summary>On the device the window draws to, which is what a GPU renderer
    /// needs, since a decoder's frame lives on one device and cannot be drawn
    /// on another.</summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern IntPtr rd_open_on([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        ulong luid,
        [MarshalAs(UnmanagedType.LPUTF8Str)] System.Text.StringBuilder error, int errorLength);

    /// <summary>
    /// Named after the device the window has chosen to put its audio on, which is
    /// the same endpoint's immediate play device, so sync never depends on matching
    /// aliased speakers to the endpoint by name text.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern IntPtr rd_open_to([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        ulong luid, [MarshalAs(UnmanagedType.LPUTF8Str)] string? deviceId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] System.Text.StringBuilder error, int errorLength);

    /// <summary>
    /// The area is given as four ints: position first, then size.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_set_display_area(IntPtr player, int x, int y, int width,
        int height);

    /// <summary>
    /// Takes only the player and returns an int.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_layer_wanted(IntPtr player);

    /// <summary>
    /// Takes the player handle that rd_open, rd_open_on or rd_open_to returned.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_close(IntPtr player);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_play(IntPtr player);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_pause(IntPtr player);

    /// <summary>
    /// rd_playing and rd_ended return ints rather than bools.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_playing(IntPtr player);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_ended(IntPtr player);

    /// <summary>
    /// rd_duration and rd_time return plain doubles.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern double rd_duration(IntPtr player);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern double rd_time(IntPtr player);

    /// <summary>
    /// This and rd_seek_fast have the same signature. Both take a double position and return an
    /// int.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_seek(IntPtr player, double seconds);

    /// <summary>
    /// volume is a double. The per-track levels set further down are floats.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_set_volume(IntPtr player, double volume);

    /// <summary>
    /// muted is an int, not a bool.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_set_muted(IntPtr player, int muted);

    /// <summary>null for the default endpoint.</summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern void rd_set_output(IntPtr player,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? deviceId);

    /// <summary>
    /// rate is a double, the same type that rd_spare_ready and rd_overlay_ready take.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_set_rate(IntPtr player, double rate);

    /// <summary>
    /// EntryPoint binds this private method to the native rd_clips symbol. That lets the public
    /// wrapper below keep the native name while the native side receives an array of UTF-8 string
    /// pointers.
    /// </summary>
    [DllImport("garmeza_media", EntryPoint = "rd_clips",
        CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    static extern int rd_clips_utf8(IntPtr player, IntPtr[] paths, double[] starts, int count);

    /// <summary>
    /// Converts paths to UTF-8 copies, makes the native call, then frees the copies. For example,
    /// paths {"a.mp4", null} with count 2 becomes pointers {buffer, zero}. count is passed through
    /// unchanged, so it should not exceed paths.Length or starts.Length.
    /// </summary>
    public static int rd_clips(IntPtr player, string[] paths, double[] starts, int count)
    {
        // The using declaration runs Dispose at the end of the method. That happens after
        // rd_clips_utf8 returns, or after it throws, so the native side cannot rely on the
        // pointers after this call.
        using var strings = new Utf8Strings(paths);
        // The IntPtr array and the double array each cross as a pointer to their elements.
        return rd_clips_utf8(player, strings.Pointers,
            starts, count);
    }

    /// <summary>
    /// clip is an int index, the same kind that rd_clip_open reports through its out.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_clip_ready(IntPtr player, int clip);

    /// <returns>
    /// 0 held; 1 blocked; 2 nothing ahead; 3 a file; 4 the device lost.
    /// </returns>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_clip_open(IntPtr player, double seconds, out int clip,
        [MarshalAs(UnmanagedType.LPUTF8Str)] System.Text.StringBuilder error, int errorLength);

    /// <summary>
    /// Takes only the player and returns an int.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_device_lost(IntPtr player);

    /// <summary>
    /// The spare calls take the same player handle. seconds and rate are doubles here, and
    /// rd_spare_mix takes a double weight.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_spare_ready(IntPtr player, double seconds, double rate);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_spare_run(IntPtr player);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_spare_mix(IntPtr player, double weight);

    /// <summary>
    /// amount is a double.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_fade(IntPtr player, double amount);

    /// <summary>
    /// on is an int.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_webcam_on_top(IntPtr player, int on);

    /// <summary>
    /// kinds crosses as a pointer to its ints, and count is the only bound the native side has.
    /// count should not exceed kinds.Length.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_overlay_order(IntPtr player, int[] kinds, int count);

    /// <summary>
    /// Takes only the player and returns an int.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_spare_take(IntPtr player);

    /// <summary>null: the file does not open, or it opens without a picture.</summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern IntPtr rd_film_open([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int width, int height);

    /// <summary>
    /// The native side writes into the caller buffer at pixels using stride, and returns a double.
    /// No width or height is passed here because rd_film_open already took them.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern double rd_film_frame(IntPtr film, double seconds, IntPtr pixels,
        int stride);

    /// <summary>
    /// Takes the handle that rd_film_open returned.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_film_close(IntPtr film);

    /// <summary>
    /// Both nit values come back as out floats, next to an int result.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_film_hdr(IntPtr film, out float whiteNits,
        out float peakNits);

    /// <summary>
    /// Width and height come back through outs.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_size(IntPtr player, out int width, out int height);

    /// <returns>1 a fresh picture; 2 none within the wait; 3 ended, or not a window.</returns>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_frame(IntPtr player, IntPtr pixels, int width,
        int height, int stride, int again, out double presentedAt);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_seek_fast(IntPtr player, double seconds);

    /// <summary>
    /// This and rd_set_spare_level take an int track and a float level.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_set_level(IntPtr player, int track, float level);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_set_spare_level(IntPtr player, int track, float level);

    /// <summary>
    /// output must hold at least buckets floats, since buckets is the only bound the native side
    /// gets. The path crosses as UTF-8, and durationNs is a long.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_waveform([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int track, long durationNs, [Out] float[] output, int buckets);

    /// <summary>
    /// Uses the same EntryPoint arrangement as rd_clips_utf8, but without a player handle.
    /// </summary>
    [DllImport("garmeza_media", EntryPoint = "rd_can_join",
        CallingConvention = CallingConvention.Cdecl)]
    static extern int rd_can_join_utf8(IntPtr[] paths, int count);

    /// <summary>
    /// Uses the same conversion and lifetime as rd_clips. Each path becomes a UTF-8 copy, a null
    /// path stays a zero pointer, and every copy is freed when the method returns. count should not
    /// exceed paths.Length.
    /// </summary>
    public static int rd_can_join(string[] paths, int count)
    {
        using var strings = new Utf8Strings(paths);
        return rd_can_join_utf8(strings.Pointers,
            count);
    }

    /// <summary>
    /// quarterTurns and flip are plain ints.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_still_turn(IntPtr player, int quarterTurns, int flip);

    /// <summary>
    /// The whole strip's exposure in stops, -3 through 3. There is no getter: the
    /// setter records, and a buffer still decoding takes the value when it lands,
    /// which is the image the strip waited for being correct.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_set_exposure(IntPtr player, float stops);

    /// <summary>
    /// values crosses as a pointer to its floats, with count as the only bound.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_set_look(IntPtr player, float[] values, int count);

    /// <summary>
    /// The histogram reads off the picture the window holds, whatever the renderer
    /// is drawing, because the strip's picture is a different buffer under video.
    /// Zero until the first frame arrives.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_still_levels(IntPtr player, [Out] float[] levels);

    /// <summary>
    /// A rectangle over the stored frame, picture pixels, x y width height four
    /// numbers each. Block is the average's square.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_still_pixelate(IntPtr player, int[] rects, int count,
        int block);

    /// <summary>
    /// Returns an edits handle. It goes to rd_still_save_edits and is released through
    /// rd_still_edits_free.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern IntPtr rd_still_edits(IntPtr player);

    /// <summary>
    /// Takes the handle that rd_still_edits returned.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_still_edits_free(IntPtr edits);

    /// <summary>
    /// rects is an int array sent with count. Unlike rd_still_pixelate, it also takes a size and a
    /// look int.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_hide(IntPtr player, int[] rects, int count, int size,
        int look);

    /// <summary>
    /// path may be null, which the marshaler passes as a null pointer.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_picture(IntPtr player, int layer,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? path, float weight);

    /// <summary>
    /// Also takes a nullable UTF-8 path.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_picture_read(IntPtr player,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? path);

    /// <summary>
    /// Takes a nullable path, plus opacity and a float rectangle for the layer at index.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_layer(IntPtr player, int index,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? path,
        float opacity, float x, float y, float width, float height);

    /// <summary>
    /// These rects are floats, whereas rd_hide and rd_still_pixelate take int rectangles.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_layer_hide(IntPtr player, int index, float[] rects,
        int count);

    /// <summary>
    /// A float part rectangle and an int turns value are given for the layer at index.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_layer_part(IntPtr player, int index, float x, float y,
        float width, float height, int turns);

    /// <summary>
    /// on is an int. The floats come as a backdrop rectangle, then a frame rectangle, then blur and
    /// dark.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_layer_backdrop(IntPtr player, int index, int on, float x,
        float y, float width, float height, float frameX, float frameY, float frameWidth,
        float frameHeight, float blur, float dark);

    /// <summary>
    /// Sets the canvas size as two ints.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_canvas(IntPtr player, int width, int height);

    /// <summary>
    /// SceneEntry holds only ints and floats, so the array is blittable. The native side sees the
    /// elements in place, in field order, and count is their only bound.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene(IntPtr player, IntPtr hwnd, SceneEntry[] entries,
        int count, int onLayer);

    /// <summary>
    /// ViewPiece is blittable too, but its Path and Hidden fields are raw pointers. The marshaler
    /// neither copies nor keeps alive the memory they name.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene_list(IntPtr player, int entry, ViewPiece[] pieces,
        int count, int faded);

    /// <summary>
    /// Four floats place and size the captions of one entry.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_scene_captions(IntPtr player, int entry, float x,
        float foot, float width, float size);

    /// <summary>Several slots for several windows over one decode device, which is
    /// what a shared texture is opened with.</summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene_share(IntPtr player, int slots, int slot,
        IntPtr outHandle, out int width, out int height);

    /// <summary>Where a drawn piece went, which is how the window overlays its
    /// media controls on the picture.</summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene_part(IntPtr player, int slot, int entry,
        out int x, out int y, out int width, out int height);

    /// <summary>
    /// slot selects the shared slot. presentedAt comes back through an out double.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene_draw(IntPtr player, int slot, int again,
        out double presentedAt);

    /// <summary>
    /// Has the same buffer and out arguments as rd_frame.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene_frame(IntPtr player, IntPtr pixels, int width,
        int height, int stride, int again, out double presentedAt);

    /// <summary>
    /// in passes a single SceneEntry by reference, so no array is needed for one entry.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene_still(IntPtr player, int index,
        in SceneEntry entry, IntPtr pixels, int width, int height, int stride);

    /// <summary>
    /// rd_scene_drop and rd_scene_layer_release take only the player.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_scene_drop(IntPtr player);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_scene_layer_release(IntPtr player);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene_hand_over(IntPtr player, int on);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene_take(IntPtr player);

    /// <summary>
    /// rd_scene_fade_in takes float seconds. rd_scene_fade_out also takes a from value.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene_fade_in(IntPtr player, float seconds);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_scene_fade_out(IntPtr player, float seconds, float from);

    /// <summary>
    /// The overlay calls take the player plus an int slot. seconds and rate are doubles here, as in
    /// rd_spare_ready.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_overlay_ready(IntPtr player, int slot, double seconds,
        double rate);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_overlay_run(IntPtr player, int slot, int playing);

    /// <summary>
    /// fast is an int, next to the double position.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_overlay_seek(IntPtr player, int slot, double seconds,
        int fast);

    /// <summary>
    /// Returns the slot's time as a double.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern double rd_overlay_time(IntPtr player, int slot);

    /// <summary>
    /// Adjusts per-track levels within one slot, matching rd_set_level for the main player.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_overlay_level(IntPtr player, int slot, int track,
        float level);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_overlay_volume(IntPtr player, int slot, float volume);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern void rd_overlay_drop(IntPtr player, int slot);

    /// <summary>0 when no such slot has been opened.</summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_layer_overlay(IntPtr player, int index, int slot,
        float opacity, float x, float y, float width, float height);

    /// <returns>1 no file here; 2 not an image.</returns>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_picture_size([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        out int width, out int height);

    /// <summary>
    /// look crosses by reference through in. This call, rd_webcam_incoming and rd_layer_webcam all
    /// take WebcamLook the same way.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_webcam(IntPtr player, float opacity, float x, float y,
        float width, float height, in WebcamLook look);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_webcam_incoming(IntPtr player, float opacity, float x,
        float y, float width, float height, in WebcamLook look);

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_layer_webcam(IntPtr player, int index, float x, float y,
        float width, float height, in WebcamLook look);

    /// <summary>
    /// Takes a double seconds and returns an int.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_webcam_ready(IntPtr player, double seconds);

    /// <summary>
    /// The path crosses as UTF-8. The placement and the WebcamLook all come back through outs.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_webcam_place([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        out float x, out float y, out float width, out float height, out WebcamLook look);

    // ---- still ------------------------------------------------------------

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl)]
    public static extern int rd_still_tilt(IntPtr player, float degrees);

    /// <summary>
    /// format and quality are ints. Then come the crop rectangle and an output width and height.
    /// Error text uses the same builder and length rule as rd_probe.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_still_save(IntPtr player,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int format,
        int quality, int cropX, int cropY, int cropWidth, int cropHeight,
        int width, int height,
        [MarshalAs(UnmanagedType.LPUTF8Str)] System.Text.StringBuilder error, int errorLength);

    /// <summary>
    /// edits is the handle that rd_still_edits returned. The other arguments match rd_still_save.
    /// </summary>
    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_still_save_edits(IntPtr player, IntPtr edits,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int format, int quality,
        int cropX, int cropY, int cropWidth,
        int cropHeight, int width, int height,
        [MarshalAs(UnmanagedType.LPUTF8Str)] System.Text.StringBuilder error,
        int errorLength);

    // ---- clip ---------------------------------------------------------------

    [DllImport("garmeza_media", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int rd_clip_save(IntPtr player,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int format,
        int quality,
        [MarshalAs(UnmanagedType.LPUTF8Str)] System.Text.StringBuilder error, int errorLength);

    /// <summary>
    /// Holds one unmanaged UTF-8 copy per input string for the length of a using scope. Pointers
    /// lines up index for index with the input array.
    /// </summary>
    sealed class Utf8Strings : IDisposable
    {
        /// <summary>
        /// readonly fixes only the array reference. Dispose still writes zeros into its elements.
        /// </summary>
        public readonly IntPtr[] Pointers;

        public Utf8Strings(string[] strings)
        {
            // The array is allocated before any string. If an allocation fails part way, the
            // untouched slots are still zero, so Dispose frees only what exists.
            Pointers = new IntPtr[strings.Length];
            try
            {
                for (int i = 0; i < strings.Length; i++)
                {
                    // null entries are allowed and become IntPtr.Zero instead of an allocation.
                    string? value = strings[i];
                    // StringToCoTaskMemUTF8 allocates a zero-terminated UTF-8 copy in COM task
                    // memory, which is why Dispose frees with FreeCoTaskMem.
                    Pointers[i] = value != null
                        ? Marshal.StringToCoTaskMemUTF8(value)
                        : IntPtr.Zero;
                }
            }
            catch
            {
                // The caller never receives an object to dispose when a constructor throws, so the
                // buffers made so far are freed here.
                Dispose();
                // A bare throw rethrows the original exception, with its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Calling Dispose again frees nothing, because each slot is zeroed after its free.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < Pointers.Length; i++)
            {
                // Skips slots that were null from the start and slots already freed.
                if (Pointers[i] != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(Pointers[i]);
                    // Zeroing marks the slot as freed, so a repeat Dispose skips it.
                    Pointers[i] = IntPtr.Zero;
                }
            }
        }
    }

    /// <summary>
    /// Field order is the layout the native side reads, since a C# struct without a StructLayout
    /// attribute is sequential. Inserting, removing or reordering fields shifts the offsets that
    /// native code sees. Every field is a 4-byte int or float, so no padding sits between them.
    /// </summary>
    public struct SceneEntry
    {
        /// <summary>
        /// X, Y, Width and Height give the entry's rectangle as ints.
        /// </summary>
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public int Corner;
        /// <summary>
        /// There is room for just two hole rectangles, Hole0 and Hole1, each stored as four ints.
        /// </summary>
        public int Holes;
        public int Hole0X;
        public int Hole0Y;
        public int Hole0Width;
        public int Hole0Height;
        public int Hole1X;
        public int Hole1Y;
        public int Hole1Width;
        public int Hole1Height;
        /// <summary>
        /// Own is a plain int between the hole rectangles and the frame size.
        /// </summary>
        public int Own;
        /// <summary>
        /// FrameWidth and FrameHeight are ints, followed by the View rectangle in floats.
        /// </summary>
        public int FrameWidth;
        public int FrameHeight;
        public float ViewX;
        public float ViewY;
        public float ViewWidth;
        public float ViewHeight;
    }

    /// <summary>
    /// Follows the same sequential layout rule as SceneEntry, but Path and Hidden are
    /// pointer-sized. The struct's size therefore differs between 32-bit and 64-bit processes. For
    /// example, on 64-bit Source sits at offset 0 and Path at 8, after 4 bytes of padding.
    /// </summary>
    public struct ViewPiece
    {
        public int Source;
        /// <summary>
        /// Path is a raw pointer. Nothing in this struct allocates or frees what it points to, so
        /// the caller must keep that memory alive while the native side reads the piece.
        /// </summary>
        public IntPtr Path;
        public float Opacity;
        public float X;
        public float Y;
        public float Width;
        public float Height;
        /// <summary>
        /// PartX through PartHeight are a second float rectangle, separate from X through Height.
        /// </summary>
        public float PartX;
        public float PartY;
        public float PartWidth;
        public float PartHeight;
        /// <summary>
        /// Turns is an int, like the turns argument of rd_layer_part.
        /// </summary>
        public int Turns;
        /// <summary>
        /// Backdrop is an int, and the backdrop rectangle, Blur and Dark that follow are floats.
        /// </summary>
        public int Backdrop;
        public float BackdropX;
        public float BackdropY;
        public float BackdropWidth;
        public float BackdropHeight;
        public float Blur;
        public float Dark;
        /// <summary>
        /// HiddenCount pairs with the Hidden pointer after it. The memory behind Hidden belongs to
        /// the caller, as with Path.
        /// </summary>
        public int HiddenCount;
        public IntPtr Hidden;
        /// <summary>
        /// Webcam is an int, followed by the webcam's float rectangle.
        /// </summary>
        public int Webcam;
        public float WebcamX;
        public float WebcamY;
        public float WebcamWidth;
        public float WebcamHeight;
    }
}
