namespace Garmeza.Gui.Media;

using Avalonia;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Plays clips through the native player library: playback and seeking across a list of clips,
/// overlays, layers, shared scenes and still edits.
/// </summary>
public sealed class Player : IDisposable
{
    //Every open player, so AnyHeard can ask each of them.
    static readonly HashSet<Player> Live = new();

    /// <summary>Players still open, for the tests.</summary>
    public static int OpenCount => Volatile.Read(ref _openCount);

    /// <summary>Whether any open player would be heard speaking.</summary>
    public static bool AnyHeard
    {
        get
        {
            // A player counts as heard only while it is playing, not muted by its own choice, and
            // not under the global silence. Live is locked because players are added and removed
            // from other threads.
            lock (Live) foreach (var d in Live) if (!d._muted && !Silenced && d.Playing) return true;
            return false;
        }
    }

    /// <summary>Clips that would not open this round.</summary>
    readonly HashSet<int> _unopened = new();

    /// <summary>What the library said about the last clip that would not open.</summary>
    public string UnopenedWhy { get; private set; } = "";

    //The backdrop last given for each layer index, so an unchanged one is not written again.
    readonly (Rect?, Rect, double, double)[] _layerBackdrops = Enumerable.Repeat((default(Rect?), new Rect(0, 0, 1, 1), 1d, 0d), 8).ToArray();
    //The cut-out last given for each layer index, the same way.
    readonly (Rect, int)[] _layerParts = Enumerable.Repeat((new Rect(0, 0, 1, 1), 0), 8).ToArray();
    //And each layer's hidden rectangles, flattened four to a rectangle the way they went over.
    readonly float[][] _layerHidden = new float[8][];

    /// <summary>The presentation time of the last frame drawn.</summary>
    public double Shown { get; private set; } = -1;

    //A seek owed until the clip it lands in has been opened, and that opening, run on a thread of its own.
    sealed class Owed { public double At; public bool Fast, Play, Unopenable; }
    Owed? _owed;
    Task<(int status, int clip, string text)>? _clipOpening;
    IntPtr _handle;
    //The handle as opened, for the calls made through the close gate.
    readonly IntPtr _native;
    //What lets Close wait for the calls that still read the library.
    readonly CloseGate _gate;
    //How many players are open, for the tests.
    static int _openCount;

    /// <summary>Whether clip <paramref name="clip"/> would not open.</summary>
    public bool CannotOpen(int clip) => _unopened.Count > 0 && _unopened.Contains(clip);

    /// <summary>
    /// This flag is only ever read here. SetMuted combines it with each player's own choice.
    /// </summary>
    static bool _silenced;
    /// <summary>Whether every player is held silent right now.</summary>
    public static bool Silenced => _silenced;

    /// <summary>
    /// Opens the clip through the player library, on the adapter <paramref name="luid"/> (0 for the default).
    /// Null when the library will not; the library's own reason is in <paramref name="error"/>.
    /// </summary>
    public static Player? Open(string path, ulong luid, string output, out string error)
    {
        error = "";
        try
        {
            var text = new StringBuilder(256);
            IntPtr handle;
            // The same buffer and capacity are handed to the fallback, so the reason reads the
            // same whichever entry point answered.
            try { handle = Native.rd_open_to(path, luid, output ?? "", text, text.Capacity); }
            //A library without the output choice opens on its default output.
            catch (EntryPointNotFoundException) { handle = Native.rd_open_on(path, luid, text, text.Capacity); }
            // A zero handle is the library's refusal, and the buffer then holds its reason.
            if (handle == IntPtr.Zero) { error = text.ToString(); return null; }
            var player = new Player(handle);
            // A player opened while everything is silenced starts muted, as SetMuted keeps it.
            if (Silenced) player.SetMuted(true);
            return player;
        }
        catch (DllNotFoundException) { error = "player missing"; return null; }
    }

    Player(IntPtr handle)
    {
        _handle = handle; _native = handle;
        // The gate owns the real close. rd_close runs only after every gated call has left.
        _gate = new CloseGate(() => Native.rd_close(handle));
        // Width and Height are read once here. Turn reads them again because a quarter turn swaps
        // them.
        Native.rd_size(handle, out var width, out var height);
        Width = width; Height = height;
        Interlocked.Increment(ref _openCount);
        lock (Live) Live.Add(this);
    }

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>Whether the player is still open.</summary>
    public bool IsOpen => _handle != IntPtr.Zero;

    public void Play()
    {
        if (!IsOpen) return;
        //While a seek is owed, playing waits for it.
        if (_owed is { } o) { o.Play = !o.Unopenable; return; }
        Native.rd_play(_handle);
    }
    public void Pause()
    {
        // The wish is cleared so that a later Settle or TakeSpare does not start playing again.
        if (_owed is { } o) o.Play = false;
        if (IsOpen) Native.rd_pause(_handle);
    }
    /// <summary>
    /// While a seek is owed, the owed wish is the answer, because the library itself is held
    /// paused.
    /// </summary>
    public bool Playing => IsOpen && (_owed is { } o ? o.Play : Native.rd_playing(_handle) != 0);

    /// <summary>Whether the end was reached.</summary>
    public bool Ended => IsOpen && _owed is null && Native.rd_ended(_handle) != 0;
    public double Duration => IsOpen ? Native.rd_duration(_handle) : 0;
    /// <summary>
    /// While a seek is owed, the time reported is the target of the seek, so the playhead does not
    /// jump back in the meantime.
    /// </summary>
    public double Time => !IsOpen ? 0 : _owed?.At ?? Native.rd_time(_handle);

    /// <summary>
    /// Puts the position in the timeline. A seek into a clip that is not open yet is owed until the
    /// clip has been opened; <see cref="Settle"/> carries it out then.
    /// </summary>
    public void Seek(double seconds) => SeekTo(seconds, false);

    /// <summary>As <see cref="Seek"/>, the fast way.</summary>
    public void SeekFast(double seconds) => SeekTo(seconds, true);

    //True when a seek is owed to a clip that is still being opened.
    public bool SeekOwed => _owed is { Unopenable: false };

    /// <summary>
    /// A status of 1 means the target clip still has to be opened, and -3 means it cannot be. Both
    /// leave the seek owed. Any other status ends an owed seek, and playing resumes if the owed
    /// seek was set to play.
    /// </summary>
    void SeekTo(double seconds, bool fast)
    {
        if (!IsOpen) return;
        // The earlier owed seek is read before the call so that its wish to play carries over to
        // the new seek.
        var o = _owed;
        var status = fast ? Native.rd_seek_fast(_handle, seconds) : Native.rd_seek(_handle, seconds);
        if (status is not (-3 or 1)) { _owed = null; if (o?.Play ?? false) Native.rd_play(_handle); return; }
        //Owed: the clip is opened by OpenTheClip.
        var play = o?.Play ?? Native.rd_playing(_handle) != 0;
        // The player is paused only the first time a seek becomes owed. If one was already owed,
        // the player is paused already, and the wish to play lives in the owed seek rather than in
        // the library.
        if (o is null) Native.rd_pause(_handle);
        // Only a seek into a clip that can still open may go on to play. An unopenable one waits,
        // paused, until Clips gives a new list.
        _owed = new Owed { At = seconds, Fast = fast, Play = play && status == 1, Unopenable = status == -3 };
        // Only one opening runs at a time. If one is already running, Settle calls SeekTo again
        // once it ends, which starts the next opening if one is still needed.
        if (status == 1) OpenTheClip();
    }

    //Opens the clip the owed seek lands in, on a thread of its own; the result is taken by Settle.
    void OpenTheClip()
    {
        // The call does nothing while an opening is in flight, so repeated seeks never start more
        // than one task.
        if (_clipOpening is not null || _owed is not { } owed) return;
        // The position is copied out now, because the task must not read the owed seek while it
        // changes on the calling thread.
        var at = owed.At;
        _clipOpening = Task.Run(() =>
        {
            //The player is closing: the library must not be asked.
            if (!_gate.TryEnter()) return (-1, -1, "");
            try
            {
                var text = new StringBuilder(256);
                // The task uses _native rather than _handle, because Dispose clears _handle on
                // another thread while the native handle stays valid until the gate closes it.
                var opened = Native.rd_clip_open(_native, at, out var clip, text, text.Capacity);
                return (opened, clip, text.ToString());
            }
            catch (EntryPointNotFoundException) { return (-1, -1, ""); }
            finally { _gate.Leave(); }
        });
    }

    /// <summary>
    /// Takes the answer of a clip that was being opened, once there is one, and carries out the owed
    /// seek. Returns the clip that would not open, else -1.
    /// </summary>
    public int Settle()
    {
        // An opening that is still running, or no opening at all, leaves everything as it was.
        if (_clipOpening is not { IsCompleted: true } task) return -1;
        _clipOpening = null;
        // A task that faulted or was cancelled counts as -1, the same as a library without the
        // call.
        var (opened, clip, text) = task.IsCompletedSuccessfully ? task.Result : (-1, -1, "");
        int settled = -1;
        // -2 means the clip would not open. Add returns false for a clip that is already listed,
        // so each failing clip is reported only once per round, together with the library's
        // reason.
        if (opened == -2 && clip >= 0 && _unopened.Add(clip)) { settled = clip; UnopenedWhy = text; }
        else if (opened == 0 && clip >= 0) _unopened.Remove(clip);
        // With no owed seek, an unopenable one, or a closed player, only the failure report is
        // returned.
        if (_owed is not { } owed || owed.Unopenable || !IsOpen) return settled;
        // -1 means the opening could not be asked at all. The seek stays owed but marked
        // unopenable and paused, so Play will not start it.
        if (opened == -1) { owed.Unopenable = true; owed.Play = false; return settled; }
        // The seek is retried now that the clip is open. It may settle, or it may become owed
        // again for another clip.
        SeekTo(owed.At, owed.Fast);
        return settled;
    }

    /// <summary>Asks the library whether its device was lost, and marks the player failed if so.</summary>
    public void NoticeLostDevice()
    {
        if (IsOpen && !Failed) Try(() => Failed = Native.rd_device_lost(_handle) != 0);
    }

    public void SetVolume(double volume) { if (IsOpen) Native.rd_set_volume(_handle, volume); }

    //Whether this player wants to be silent right now.
    bool _muted;

    /// <summary>Mutes or unmutes the player; it stays muted while every player is silenced.</summary>
    public void SetMuted(bool muted)
    {
        _muted = muted;
        if (IsOpen) Native.rd_set_muted(_handle, muted || Silenced ? 1 : 0);
    }
    public void SetOutput(string deviceId)
    {
        if (!IsOpen) return;
        try { Native.rd_set_output(_handle, deviceId ?? ""); }
        catch (EntryPointNotFoundException) { }
    }
    public void SetRate(double rate) { if (IsOpen) Native.rd_set_rate(_handle, rate); }

    /// <summary>Gives the mixer a track's level.</summary>
    public void SetLevel(int track, float level) { if (IsOpen) Native.rd_set_level(_handle, track, level); }

    /// <summary>
    /// Tells the player the list of clip paths and their lengths in order, clip <c>i</c> beginning at
    /// <c>sum(seconds[..i])</c>. False when the player would not take it.
    /// </summary>
    public bool Clips(IReadOnlyList<(string path, double seconds)> clips)
    {
        if (!IsOpen || clips.Count == 0) return false;
        try
        {
            var ok = Native.rd_clips(_handle, clips.Select(clip => clip.path).ToArray(),
                clips.Select(clip => clip.seconds).ToArray(), clips.Count) == 0;
            if (ok)
            {
                // The unopened list belongs to the old clip list, so it starts over.
                _unopened.Clear();
                // A new list may make an unopenable target openable. The owed seek is cleared
                // first so SeekTo handles it as a fresh seek.
                if (_owed is { Unopenable: true } o) { _owed = null; SeekTo(o.At, o.Fast); }
            }
            return ok;
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Whether clip i is ready.</summary>
    public bool ReadyClip(int clip)
    {
        if (!_gate.TryEnter()) return false;
        try { return Native.rd_clip_ready(_native, clip) == 0; }
        catch (EntryPointNotFoundException) { return false; }
        finally { _gate.Leave(); }
    }

    /// <summary>
    /// Asks whether the spare frame for <paramref name="seconds"/> at <paramref name="rate"/> is ready;
    /// the raw answer is kept in <see cref="SpareAnswer"/>.
    /// </summary>
    public bool ReadySpare(double seconds, double rate)
    {
        if (!_gate.TryEnter()) return false;
        try
        {
            SpareAnswer = Native.rd_spare_ready(_native, seconds, rate);
            return SpareAnswer == 0;
        }
        catch (EntryPointNotFoundException) { return false; }
        finally { _gate.Leave(); }
    }

    /// <summary>The last spare question's raw answer, see <see cref="ReadySpare"/>.</summary>
    public int SpareAnswer { get; private set; } = 0;

    /// <summary>Runs the library's spare work.</summary>
    public void RunSpare()
    {
        if (!IsOpen) return;
        try { Native.rd_spare_run(_handle); }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>Sets the weight of the spare image in the mix.</summary>
    public void MixSpare(double weight) { if (IsOpen) try { Native.rd_spare_mix(_handle, weight); } catch (EntryPointNotFoundException) { } }

    /// <summary>Darkens the picture by <paramref name="amount"/>.</summary>
    public void Fade(double amount) { if (IsOpen) try { Native.rd_fade(_handle, amount); } catch (EntryPointNotFoundException) { } }

    /// <summary>Puts the webcam on top of the other overlays or not; false for a library that does not know it.</summary>
    public bool WebcamOnTop(bool on)
    {
        if (!IsOpen) return false;
        try { Native.rd_webcam_on_top(_handle, on ? 1 : 0); return true; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Gives the overlays their order; false for a library that does not know it.</summary>
    public bool OverlayOrder(IReadOnlyList<string> order)
    {
        if (!IsOpen) return false;
        var kinds = order.Select(name => name switch { "input_overlay" => 0, "webcam" => 1, "captions" => 2, _ => -1 })
                         .Where(kind => kind >= 0).ToArray();
        try { Native.rd_overlay_order(_handle, kinds, kinds.Length); return true; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Sets the picture on <paramref name="layer"/> at the given weight.</summary>
    public bool Picture(int layer, string path, double weight)
    {
        if (!IsOpen) return false;
        try { return Native.rd_picture(_handle, layer, path, (float)Math.Clamp(weight, 0, 1)) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Lays <paramref name="path"/> on layer <paramref name="index"/> (0-7) at the given rectangle.
    /// Reports whether the player put it.
    /// </summary>
    public bool Layer(int index, string path, double opacity, double x, double y, double width, double height)
    {
        if (!IsOpen) return false;
        try { return Native.rd_layer(_handle, index, path, (float)Math.Clamp(opacity, 0, 1), (float)x, (float)y, (float)width, (float)height) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Lays the key-history overlay of <paramref name="clip"/> with <paramref name="presses"/> and
    /// <paramref name="look"/> at the given opacity and rectangle.
    /// </summary>
    public bool Inputs(int clip, ClipPresses? presses, OverlayLook look, double opacity, double x, double y, double width, double height)
    {
        if (!IsOpen) return false;
        try { return Native.rd_clip_inputs(_handle, clip, presses?.Handle ?? IntPtr.Zero, ref look, (float)Math.Clamp(opacity, 0, 1), (float)x, (float)y, (float)width, (float)height) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Shows the key-history overlay of <paramref name="clip"/> as it stood at <paramref name="seconds"/>.</summary>
    public void InputsAt(int clip, double seconds) => Try(() =>
        Native.rd_inputs_at(_handle, clip, clip < 0 ? 0 : (long)Math.Round(Math.Max(0, seconds) * 1e9)));

    /// <summary>Lays the captions of <paramref name="clip"/> with <paramref name="look"/> at the given place.</summary>
    public bool Captions(int clip, ClipCaptions captions, CaptionsLook look, double opacity, double x, double foot, double width)
    {
        if (!IsOpen) return false;
        try { return Native.rd_clip_captions(_handle, clip, captions?.Handle ?? IntPtr.Zero, ref look, (float)Math.Clamp(opacity, 0, 1), (float)x, (float)foot, (float)width) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Whether the overlay in <paramref name="slot"/> is ready for <paramref name="seconds"/> at <paramref name="rate"/>.</summary>
    public bool ReadyOverlay(int slot, double seconds, double rate)
    {
        if (!_gate.TryEnter()) return false;
        try { return Native.rd_overlay_ready(_native, slot, seconds, rate) == 0; }
        catch (EntryPointNotFoundException) { return false; }
        finally { _gate.Leave(); }
    }

    /// <summary>Runs the overlay in <paramref name="slot"/>, playing or not.</summary>
    public void RunOverlay(int slot, bool playing) => Try(() =>
        Native.rd_overlay_run(_handle, slot, playing ? 1 : 0));

    /// <summary>Seeks the overlay in <paramref name="slot"/> to <paramref name="seconds"/>.</summary>
    public void SeekOverlay(int slot, double seconds, bool fast) => Try(() =>
        Native.rd_overlay_seek(_handle, slot, seconds, fast ? 1 : 0));

    /// <summary>The overlay's playhead in seconds, NaN where it is not known.</summary>
    public double OverlayTime(int slot)
    {
        var time = double.NaN;
        Try(() => time = Native.rd_overlay_time(_handle, slot));
        return time;
    }

    /// <summary>Level of the overlay's track.</summary>
    public void SetOverlayLevel(int slot, int track, float level) => Try(() => Native.rd_overlay_level(_handle, slot, track, level));

    /// <summary>Volume of the overlay's own sound, 0-1.</summary>
    public void SetOverlayVolume(int slot, double volume) => Try(() => Native.rd_overlay_volume(_handle, slot, (float)Math.Clamp(volume, 0, 1)));

    /// <summary>Drops the overlay in <paramref name="slot"/>.</summary>
    public void DropOverlay(int slot) => Try(() => Native.rd_overlay_drop(_handle, slot));

    /// <summary>Lays the overlay in <paramref name="slot"/> on layer index <paramref name="index"/> at the given rectangle.</summary>
    public bool LayOverlay(int index, int slot, double opacity, double x, double y, double width, double height)
    {
        var done = false;
        Try(() => done = Native.rd_layer_overlay(_handle, index, slot, (float)Math.Clamp(opacity, 0, 1), (float)x, (float)y, (float)width, (float)height) == 0);
        return done;
    }

    /// <summary>Sets the canvas; a size other than zero counts as an edit.</summary>
    public void Canvas(int width, int height) { Edited |= width != 0 || height != 0; Try(() => Native.rd_canvas(_handle, width, height)); }

    /// <summary>Whether something was edited on what the library opened.</summary>
    public bool Edited { get; private set; }

    /// <summary>
    /// Hides the given rectangles of a layer. Unchanged rectangles are not written again and answer false.
    /// </summary>
    public bool LayerHide(int index, IReadOnlyList<Avalonia.Rect> parts)
    {
        //Eight is all the table has.
        if (index is < 0 or >= 8) return false;
        //At most sixty-four rectangles, four values each.
        var flat = new float[Math.Min(parts.Count, 64) * 4];
        // The loop runs to flat.Length / 4, which caps it at 64 rectangles. For example, 70 parts
        // give 256 floats and only the first 64 are copied.
        for (var i = 0; i * 4 < flat.Length; i++) { flat[i * 4] = (float)parts[i].X; flat[i * 4 + 1] = (float)parts[i].Y; flat[i * 4 + 2] = (float)parts[i].Width; flat[i * 4 + 3] = (float)parts[i].Height; }
        var now = _layerHidden[index];
        // A layer that has never been hidden counts as having no rectangles, so an empty list on
        // it is not sent.
        if (now is not null ? now.AsSpan().SequenceEqual(flat) : flat.Length == 0) return false;
        var done = false;
        // An empty list goes over as a null pointer with count 0, which clears the layer's hidden
        // rectangles.
        Try(() => done = Native.rd_layer_hide(_handle, index, flat.Length != 0 ? flat : null, flat.Length / 4) == 0);
        // The rectangles are remembered only when the library took them, so a failed write is
        // tried again on the next call.
        if (done) _layerHidden[index] = flat;
        return done;
    }

    /// <summary>
    /// Draws a soft copy of the part (or the whole layer when <paramref name="copy"/> is null) filling
    /// <paramref name="frame"/> behind the layer, with <paramref name="blur"/> and <paramref name="dark"/>.
    /// An unchanged backdrop is not written again and answers false.
    /// </summary>
    public bool LayerBackdrop(int index, Rect? copy, Rect frame, double blur = 1, double dark = 0)
    {
        //Eight is all the table has.
        if (index is < 0 or >= 8) return false;
        // A copy rectangle with no area counts as no copy, meaning the whole layer, so both forms
        // compare as equal.
        var wanted = (copy is { Width: > 0, Height: > 0 } c ? (Rect?)c : null, frame, blur, dark);
        var now = _layerBackdrops[index];
        if (now.Item1 == wanted.Item1 && now.Item2 == wanted.frame && now.Item3 == wanted.blur && now.Item4 == wanted.dark) return false;
        bool done = false;
        // With no copy, zeros go over and the flag argument tells the library to ignore them.
        var at = wanted.Item1 ?? default;
        Try(() => done = Native.rd_layer_backdrop(_handle, index, wanted.Item1 != null ? 1 : 0, (float)at.X, (float)at.Y, (float)at.Width, (float)at.Height, (float)wanted.frame.X, (float)wanted.frame.Y, (float)wanted.frame.Width, (float)wanted.frame.Height, (float)wanted.blur, (float)wanted.dark) == 0);
        if (done) _layerBackdrops[index] = wanted;
        return done;
    }

    /// <summary>
    /// Lays a layer's cut-out: the part of its source that is shown, and its quarter turns.
    /// An unchanged cut-out is not written again and answers false.
    /// </summary>
    public bool LayerPart(int index, Rect? part, int turns)
    {
        //As LayerBackdrop: the table stops at eight.
        if (index is < 0 or >= 8) return false;
        // Turns are brought into 0-3 even when negative: -1 becomes 3 and 5 becomes 1. An empty
        // part counts as the whole source.
        var wanted = (part is { Width: > 0, Height: > 0 } p ? p : new Rect(0, 0, 1, 1), (turns % 4 + 4) % 4);
        var now = _layerParts[index];
        if (now == wanted) return false;
        bool done = false;
        Try(() => done = Native.rd_layer_part(_handle, index, (float)wanted.Item1.X, (float)wanted.Item1.Y, (float)wanted.Item1.Width, (float)wanted.Item1.Height, wanted.Item2) == 0);
        if (done) _layerParts[index] = wanted;
        return done;
    }

    //Runs a call while open; a library that lacks the call is ignored.
    void Try(Action call)
    {
        if (!IsOpen) return;
        // Only a missing entry point is swallowed. Any other exception from the call still
        // propagates.
        try { call(); } catch (EntryPointNotFoundException) { }
    }

    /// <summary>Draws the webcam at the given opacity and rectangle, with <paramref name="look"/>.</summary>
    public bool Webcam(
        double opacity,
        double x,
        double y,
        double width,
        double height,
        WebcamLook? look = null)
    {
        if (!IsOpen) return false;
        try { return Native.rd_webcam(_handle, (float)Math.Clamp(opacity, 0, 1), (float)x, (float)y, (float)width, (float)height,
            look ?? WebcamLook.AsItCame) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>As <see cref="Webcam"/>, for the incoming webcam.</summary>
    public bool WebcamIncoming(
        double opacity,
        double x,
        double y,
        double width,
        double height,
        WebcamLook? look = null)
    {
        if (!IsOpen) return false;
        try { return Native.rd_webcam_incoming(_handle, (float)Math.Clamp(opacity, 0, 1), (float)x, (float)y, (float)width, (float)height, look ?? WebcamLook.AsItCame) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Readies the webcam for <paramref name="seconds"/>.</summary>
    public void WebcamReady(double seconds) => Try(() => Native.rd_webcam_ready(_handle, seconds));

    /// <summary>Lays the webcam on layer index <paramref name="index"/> at the given rectangle.</summary>
    public bool LayerWebcam(int index, double x, double y, double width, double height, WebcamLook? look = null)
    {
        var done = false;
        Try(() => done = Native.rd_layer_webcam(_handle, index, (float)x, (float)y, (float)width, (float)height, look ?? WebcamLook.AsItCame) == 0);
        return done;
    }

    /// <summary>
    /// The webcam's recorded place for the file at <paramref name="path"/>: <c>(x, y, width, height)</c>,
    /// or null with no such record or a library without the lookup.
    /// </summary>
    public static (double x, double y, double width, double height)? WebcamPlace(string path)
    {
        var answer = WebcamPlaceAndLook(path);
        return answer?.place;
    }

    /// <summary>As <see cref="WebcamPlace"/>, plus the look recorded beside it.</summary>
    public static ((double x, double y, double width, double height) place, WebcamLook look)? WebcamPlaceAndLook(string path)
    {
        try { return Native.rd_webcam_place(path, out var x, out var y, out var width, out var height, out var look)
            == 1 ? ((x, y, width, height), look) : null; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return null; }
    }

    /// <summary>A picture's size read by the player library, or null where it cannot tell.</summary>
    public static (int width, int height)? PictureSize(string path)
    {
        try { return Native.rd_picture_size(path, out var width, out var height) == 0 ? (width, height) : null; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return null; }
    }

    /// <summary>Reads the picture at <paramref name="path"/> into the player.</summary>
    public bool ReadPicture(string path)
    {
        if (!_gate.TryEnter()) return false;
        try { return Native.rd_picture_read(_native, path) == 0; }
        catch (EntryPointNotFoundException) { return false; }
        finally { _gate.Leave(); }
    }

    /// <summary>Sets a track's level for the spare.</summary>
    public void SetSpareLevel(int track, float level)
    {
        if (!IsOpen) return;
        try { Native.rd_set_spare_level(_handle, track, level); }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>
    /// Takes the spare in place of what is playing; an owed seek is dropped and, if it was to play,
    /// playing starts. True once taken.
    /// </summary>
    public bool TakeSpare()
    {
        if (!IsOpen) return false;
        try
        {
            if (Native.rd_spare_take(_handle) != 0) return false;
            if (_owed is { } owed)
            {
                _owed = null;
                if (owed.Play) Native.rd_play(_handle);
            }
            return true;
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Draws the current frame into <paramref name="bitmap"/> and reports whether a frame was drawn.
    /// </summary>
    public bool Frame(WriteableBitmap bitmap, out double presentedAt, bool again = false)
    {
        presentedAt = 0;
        if (!IsOpen) return false;
        // The bitmap stays locked for the whole draw, so the library writes straight into its
        // pixels using the given stride.
        using var locked = bitmap.Lock();
        var began = Stopwatch.GetTimestamp();
        var result = Native.rd_frame(_handle, locked.Address, locked.Size.Width, locked.Size.Height,
            locked.RowBytes, (again ? 1 : 0), out presentedAt);
        TimedForTest(began, result == 1, 'f', again);
        // Any negative result marks the player failed. Failed is never cleared again.
        if (result < 0) Failed = true;
        if (result == 1) { Shown = presentedAt; DrawnForTest++; }
        return result == 1;
    }

    //Frames drawn, for the tests.
    public long DrawnForTest { get; private set; }

    //Every draw that was timed, for the tests.
    public List<(long when, double ms, bool drew, char way, bool again)>? DrawsTimedForTest { get; } = null;

    TimeSpan _drawTime;
    TimeSpan _drawLongest;
    long _drawCalls;
    long _drawOver;

    void TimedForTest(long started, bool drew, char way, bool again)
    {
        var elapsed = Stopwatch.GetElapsedTime(started);
        _drawTime += elapsed; _drawCalls++;
        if (elapsed > _drawLongest) _drawLongest = elapsed;
        // Draws that take over 2 ms are counted apart, to spot slow frames.
        if (elapsed.TotalMilliseconds > 2) _drawOver++;
        DrawsTimedForTest?.Add((started, elapsed.TotalMilliseconds, drew, way, again));
    }

    /// <summary>
    /// Every block of unmanaged memory allocated here is added to held. The caller must free them
    /// only after the library call, because the pieces point into that memory.
    /// </summary>
    static Native.ViewPiece[] Natives(IReadOnlyList<ViewPiece> taken, List<IntPtr> held)
    {
        var pieces = new Native.ViewPiece[taken.Count];
        for (var i = 0; i < taken.Count; i++)
        {
            var piece = taken[i];
            // As in LayerPart, an empty part means the whole source, and turns are brought into
            // 0-3.
            var part = piece.Part is { Width: > 0, Height: > 0 } p ? p : new Rect(0, 0, 1, 1);
            var backdrop = piece.Backdrop ?? default;
            IntPtr hide = IntPtr.Zero;
            if (piece.Hidden.Count > 0)
            {
                //At most sixty-four hidden rectangles.
                var flat = piece.Hidden.Take(64).SelectMany(rect =>
                    new float[] { (float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height }).ToArray();
                hide = Marshal.AllocHGlobal(flat.Length * sizeof(float)); held.Add(hide);
                Marshal.Copy(flat, 0, hide, flat.Length);
            }
            IntPtr path = IntPtr.Zero;
            if (piece.Path is { } text)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                path = Marshal.AllocHGlobal(bytes.Length + 1); held.Add(path);
                // The path is written as UTF-8 with a terminating zero byte, because the struct
                // carries a raw pointer and not a marshalled string.
                Marshal.Copy(bytes, 0, path, bytes.Length); Marshal.WriteByte(path, bytes.Length, 0);
            }
            pieces[i] = new Native.ViewPiece
            {
                Source = piece.Source, Path = path, Opacity = (float)Math.Clamp(piece.Opacity, 0, 1),
                X = (float)piece.Place.X, Y = (float)piece.Place.Y, Width = (float)piece.Place.Width,
                Height = (float)piece.Place.Height,
                PartX = (float)part.X, PartY = (float)part.Y, PartWidth = (float)part.Width,
                PartHeight = (float)part.Height, Turns = (piece.Turns % 4 + 4) % 4,
                Backdrop = piece.Backdrop is { Width: > 0, Height: > 0 } ? 1 : 0,
                BackdropX = (float)backdrop.X, BackdropY = (float)backdrop.Y,
                BackdropWidth = (float)backdrop.Width, BackdropHeight = (float)backdrop.Height,
                Blur = (float)piece.Blur, Dark = (float)piece.Dark,
                HiddenCount = Math.Min(64, piece.Hidden.Count), Hidden = hide,
                Webcam = piece.Webcam is { Width: > 0, Height: > 0 } ? 1 : 0,
                WebcamX = (float)(piece.Webcam?.X ?? 0), WebcamY = (float)(piece.Webcam?.Y ?? 0),
                WebcamWidth = (float)(piece.Webcam?.Width ?? 0),
                WebcamHeight = (float)(piece.Webcam?.Height ?? 0),
            };
        }
        return pieces;
    }

    /// <summary>Whether two pieces draw the same, so that a repeated question costs nothing.</summary>
    static bool SameView(ViewPiece one, ViewPiece two) =>
        one.Source == two.Source && string.Equals(one.Path, two.Path, StringComparison.OrdinalIgnoreCase)
        && Math.Abs(one.Opacity - two.Opacity) < 0.002 && Near(one.Place, two.Place)
        && NearOr(one.Part, two.Part) && one.Turns == two.Turns
        && NearOr(one.Backdrop, two.Backdrop) && Math.Abs(one.Blur - two.Blur) < 1e-4 && Math.Abs(one.Dark - two.Dark) < 1e-4
        && one.Hidden.Count == two.Hidden.Count && NearOr(one.Webcam, two.Webcam)
        && one.Hidden.Zip(two.Hidden).All(pair => Near(pair.First, pair.Second));

    /// <summary>Two rectangles within 1e-5 of each other.</summary>
    static bool Near(Rect one, Rect two) =>
        Math.Abs(one.X - two.X) < 1e-5 && Math.Abs(one.Y - two.Y) < 1e-5
        && Math.Abs(one.Width - two.Width) < 1e-5 && Math.Abs(one.Height - two.Height) < 1e-5;

    /// <summary>
    /// Two missing rectangles match, and a missing one never matches a present one.
    /// </summary>
    static bool NearOr(Rect? one, Rect? two) => one is { } one_ ? two is { } two_ && Near(one_, two_) : two is null;

    /// <summary>
    /// Sends the scene's boxes to the library, on the layer window or not. Answers 0 without asking
    /// when the same boxes were already taken.
    /// </summary>
    public int Scene(
        nint window,
        IReadOnlyList<SceneBox> boxes,
        bool onLayer)
    {
        if (!IsOpen) return -1;
        var told = onLayer ? window : IntPtr.Zero;
        // A repeat of the last accepted boxes is answered from memory. The window matters only on
        // the layer, because otherwise no window is passed at all.
        if (_sceneSent is { } sent && _sceneAnswer == 0 && _sceneOnLayer == onLayer
            && (told == IntPtr.Zero || _sceneWindow == window)
            && sent.Count == boxes.Count && sent.Zip(boxes).All(pair => pair.First.Same(pair.Second))) return 0;
        // Sending on the layer takes it over, so another player's fading scene is let go first,
        // unless this player has handed its scene over.
        if (onLayer && !_handOver) TakeFromGoing();
        // At most four boxes go over, and at most two holes each. Missing holes are sent as zero
        // rectangles with the count telling how many are real.
        var native = new Native.SceneEntry[Math.Min(4, boxes.Count)];
        for (var i = 0; i < native.Length; i++)
        {
            var box = boxes[i];
            var first = box.Holes is { Count: > 0 } holes0 ? holes0[0] : default;
            var second = box.Holes is { Count: > 1 } holes1 ? holes1[1] : default;
            native[i] = new Native.SceneEntry
            {
                X = box.Box.X, Y = box.Box.Y, Width = box.Box.Width, Height = box.Box.Height,
                Corner = Math.Max(0, box.Corner),
                Holes = Math.Min(2, box.Holes.Count),
                Hole0X = first.X, Hole0Y = first.Y, Hole0Width = first.Width, Hole0Height = first.Height,
                Hole1X = second.X, Hole1Y = second.Y, Hole1Width = second.Width, Hole1Height = second.Height,
                Own = box.Own ? 1 : 0, FrameWidth = box.Frame.Width, FrameHeight = box.Frame.Height,
                ViewX = (float)box.View.X, ViewY = (float)box.View.Y,
                ViewWidth = (float)box.View.Width, ViewHeight = (float)box.View.Height,
            };
        }
        var answer = -1;
        Try(() => answer = Native.rd_scene(_handle, told, native, native.Length, onLayer ? 1 : 0));
        // The boxes are remembered even when the answer is not 0. The check above only reuses an
        // answer of 0, so a failed send is repeated.
        _sceneSent = boxes.ToList();
        _sceneWindow = window;
        _sceneOnLayer = onLayer;
        _sceneAnswer = answer;
        return answer;
    }

    IReadOnlyList<SceneBox>? _sceneSent;
    IntPtr _sceneWindow;
    bool _sceneOnLayer;
    int _sceneAnswer;

    /// <summary>Whether the scene was handed over.</summary>
    bool _handOver;
    //The player whose scene is fading out, and what to run when it lets go.
    static (Player player, Action letGo)? _going;

    /// <summary>Sets the pieces of one scene entry, of which <paramref name="faded"/> are faded. False when nothing changed.</summary>
    public bool SceneList(int entry, IReadOnlyList<ViewPiece> pieces, int faded)
    {
        if (!IsOpen || entry < 0 || entry >= _sceneLists.Length) return false;
        //At most the last eight pieces are drawn.
        var shown = pieces.Count > 8 ? pieces.Skip(pieces.Count - 8).ToList() : pieces.ToList();
        faded = Math.Clamp(faded - (pieces.Count - shown.Count), 0, shown.Count);
        var now = _sceneLists[entry];
        if (now.pieces is { } before && now.faded == faded && before.Count == shown.Count
            && before.Zip(shown).All(pair => SameView(pair.First, pair.Second))) return false;
        var held = new List<IntPtr>();
        bool done = false;
        try { var natives = Natives(shown, held);
            Try(() => done = Native.rd_scene_list(_handle, entry, natives, natives.Length, faded) == 0);
        } finally { foreach (var pointer in held) Marshal.FreeHGlobal(pointer); }
        // The list is remembered only when it was taken, so the next call retries after a failure.
        if (done) _sceneLists[entry] = (shown, faded);
        return done;
    }

    readonly (IReadOnlyList<ViewPiece>? pieces, int faded)[] _sceneLists = new (IReadOnlyList<ViewPiece>?, int)[4];

    /// <summary>Lays the captions of a scene entry at the given place and size.</summary>
    public void SceneCaptions(int entry, double x, double foot, double width, double size) =>
        Try(() => Native.rd_scene_captions(_handle, entry, (float)x, (float)foot, (float)width, (float)size));

    //The scene's size as the library reports it.
    public PixelSize SceneSize()
    {
        var width = 0; var height = 0;
        Try(() =>
        {
            // Asking for slot 0 of a single slot, with no cell, returns only the size.
            if (Native.rd_scene_share(_handle, 1, 0, IntPtr.Zero, out var w, out var h) == 0) { width = w; height = h; }
        });
        return new PixelSize(Math.Max(0, width), Math.Max(0, height));
    }

    /// <summary>Shares the scene's <paramref name="slot"/> of <paramref name="slots"/>: its handle and size, or zero.</summary>
    public nint ShareScene(int slots, int slot, out PixelSize size)
    {
        nint handle = IntPtr.Zero;
        var width = 0; var height = 0;
        Try(() =>
        {
            // A pointer-sized cell, zeroed first, receives the shared handle. It is read only when
            // the library answers 0, so a failure still returns zero.
            var cell = Marshal.AllocHGlobal(8);
            try
            {
                Marshal.WriteIntPtr(cell, IntPtr.Zero);
                if (Native.rd_scene_share(_handle, slots, slot, cell, out var w, out var h) == 0)
                {
                    handle = Marshal.ReadIntPtr(cell);
                    width = w; height = h;
                }
            }
            finally { Marshal.FreeHGlobal(cell); }
        });
        size = new PixelSize(width, height);
        return handle;
    }

    /// <summary>The rectangle of an entry in a scene slot, and the library's answer.</summary>
    public int ScenePart(int slot, int entry, out PixelRect part)
    {
        var answer = -1;
        var found = default(PixelRect);
        Try(() =>
        {
            answer = Native.rd_scene_part(_handle, slot, entry, out var x, out var y, out var width, out var height);
            found = new PixelRect(x, y, Math.Max(0, width), Math.Max(0, height));
        });
        part = found;
        return answer;
    }

    /// <summary>Draws a scene slot; 1 when a frame was drawn.</summary>
    public int DrawScene(int slot, bool again, out double presentedAt)
    {
        presentedAt = 0;
        if (!IsOpen) return -1;
        var began = Stopwatch.GetTimestamp();
        var result = -1;
        double at = 0;
        Try(() => result = Native.rd_scene_draw(_handle, slot, again ? 1 : 0, out at));
        // 2 means the library drew a new scene that must be taken. The call reports 1 only when
        // the take succeeds, and 0 otherwise.
        if (result == 2) result = Take() == 1 ? 1 : 0;
        presentedAt = at;
        TimedForTest(began, result == 1, slot == -1 ? 'L' : 'S', again);
        // Only values below -1 mark a failure. -1 is also the answer for a closed player or a
        // missing entry point.
        if (result < -1) Failed = true;
        if (result == 1) { Shown = at; DrawnForTest++; }
        return result;
    }

    /// <summary>Draws the scene into <paramref name="bitmap"/> and reports whether a frame was drawn.</summary>
    public bool SceneFrame(WriteableBitmap bitmap, bool again, out double presentedAt)
    {
        presentedAt = 0;
        if (!IsOpen) return false;
        var result = -1;
        double at = 0;
        var began = Stopwatch.GetTimestamp();
        using (var locked = bitmap.Lock())
        {
            var address = locked.Address;
            var width = locked.Size.Width;
            var height = locked.Size.Height;
            var stride = locked.RowBytes;
            Try(() => result = Native.rd_scene_frame(_handle, address, width, height, stride, again ? 1 : 0, out at));
        }
        presentedAt = at;
        TimedForTest(began, result == 1, 'b', again);
        if (result < -1) Failed = true;
        if (result == 1) { Shown = at; DrawnForTest++; }
        return result == 1;
    }

    /// <summary>
    /// Draws a still of a scene entry into <paramref name="bitmap"/> for a frame of <paramref name="frame"/>.
    /// Null for a library that cannot.
    /// </summary>
    public bool? SceneStill(int entry, PixelSize frame, WriteableBitmap bitmap)
    {
        // A closed player, a bad entry index or an empty frame answers false, not null. Null is
        // kept to mean a library without the call.
        if (!IsOpen || entry < 0 || entry >= _sceneLists.Length || frame.Width <= 0 || frame.Height <= 0) return false;
        var shape = new Native.SceneEntry
        {
            Width = bitmap.PixelSize.Width, Height = bitmap.PixelSize.Height,
            FrameWidth = frame.Width, FrameHeight = frame.Height,
            ViewX = 0, ViewY = 0, ViewWidth = 1, ViewHeight = 1,
        };
        int answer;
        using (var locked = bitmap.Lock())
        {
            try { answer = Native.rd_scene_still(_handle, entry, in shape, locked.Address, locked.Size.Width, locked.Size.Height, locked.RowBytes); }
            catch (EntryPointNotFoundException) { return null; }
        }
        if (answer < -1) Failed = true;
        return answer == 1;
    }

    /// <summary>Takes the scene that was drawn; a player whose scene was fading out lets go first.</summary>
    int Take()
    {
        Action? finish = null;
        // A scene that another player is fading out is released before this player takes the
        // layer. Its letGo runs only after the take, so the handover has no gap.
        if (_going is { } going && going.player != this)
        {
            _going = null;
            going.player.ReleaseSceneLayer();
            finish = going.letGo;
        }
        int answer = -1;
        Try(() => answer = Native.rd_scene_take(_handle));
        finish?.Invoke();
        // A failed take gives the scene back and forgets the boxes, so the next Scene call sends
        // them again.
        if (answer != 1) { SceneHandOver(false); _sceneSent = null; }
        return answer;
    }

    /// <summary>Fades the scene out over <paramref name="fade"/>, starting at <paramref name="from"/>.</summary>
    /// <param name="letGo">Run when another player takes over.</param>
    public bool SceneGoing(TimeSpan fade, double from, Action letGo)
    {
        // A zero or negative fade counts as done without asking the library. This player then
        // becomes the one going.
        var done = fade <= TimeSpan.Zero;
        if (!done) Try(() => done = Native.rd_scene_fade_out(_handle, (float)fade.TotalSeconds, (float)Math.Clamp(from, 0, 1)) == 0);
        // Only one scene can be going at a time. Any other player's scene that was fading is let
        // go before this one is recorded.
        if (done) { TakeFromGoing(); _going = (this, letGo); }
        return done;
    }

    /// <summary>Lets another player's fading scene go.</summary>
    void TakeFromGoing()
    {
        // The player's own going scene is not let go here. DropScene clears it instead.
        if (_going is { } going && going.player != this) { _going = null; going.letGo(); }
    }

    /// <summary>Drops the scene.</summary>
    public void DropScene()
    {
        _sceneSent = null;
        Array.Fill(_sceneLists, default);
        // A scene that this player had marked as going is forgotten without running letGo.
        if (_going is { player: var player } && player == this) _going = null;
        Try(() => Native.rd_scene_drop(_handle));
    }

    public void ReleaseSceneLayer()
    {
        // The boxes are forgotten so that the next Scene call sends them again, instead of being
        // answered from memory.
        _sceneSent = null;
        Try(() => Native.rd_scene_layer_release(_handle));
    }

    /// <summary>Fades the scene in over <paramref name="fade"/>.</summary>
    public void SceneFadeIn(TimeSpan fade) =>
        Try(() => Native.rd_scene_fade_in(_handle, (float)fade.TotalSeconds));

    /// <summary>Hands the scene over, or takes it back when <paramref name="on"/> is false.</summary>
    public void SceneHandOver(bool on)
    {
        _handOver = on;
        Try(() => Native.rd_scene_hand_over(_handle, on ? 1 : 0));
    }

    /// <summary>Puts the video on the given display area. True once it is there.</summary>
    public bool ShowOn(PixelRect area) => IsOpen && Native.rd_set_display_area(_handle, area.X, area.Y, area.Width, area.Height) != 0;

    /// <summary>Whether the player wants a layer.</summary>
    public bool WantsLayer => IsOpen && Native.rd_layer_wanted(_handle) != 0;

    /// <summary>
    /// Turns the picture a quarter of a turn at a time, mirrored or not, and reads its size back.
    /// False when it could not.
    /// </summary>
    public bool Turn(int turns, bool flip)
    {
        if (!IsOpen) return false;
        // Edited is set before the call, so even a turn that fails counts as an edit.
        Edited = true;
        try
        {
            if (Native.rd_still_turn(_handle, turns, flip ? 1 : 0) != 0) return false;
        }
        catch (EntryPointNotFoundException) { return false; }
        // The size is read back because a quarter turn swaps width and height.
        Native.rd_size(_handle, out var width, out var height);
        Width = width; Height = height;
        return true;
    }

    /// <summary>Gives the picture its look values.</summary>
    public void SetLook(float[] values)
    {
        if (!IsOpen) return;
        Edited = true;
        try { Native.rd_set_look(_handle, values, values.Length); }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>Reads the picture's levels; null for a library without the call.</summary>
    public Garmeza.Gui.Views.PictureLevels? Levels()
    {
        if (!IsOpen) return null;
        var t = new float[3];
        try { return Native.rd_still_levels(_handle, t) == 0 ? new Garmeza.Gui.Views.PictureLevels(t[0], t[1], t[2]) : null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    /// <summary>Gives the picture its exposure, in stops.</summary>
    public void SetExposure(double stops)
    {
        if (!IsOpen) return;
        Edited = true;
        try { Native.rd_set_exposure(_handle, (float)stops); }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>Pixelates the given rectangles of the picture. False where the library does not have it.</summary>
    public bool Pixelate(IReadOnlyList<PixelRect> rects, int block)
    {
        if (!IsOpen) return false;
        var flat = new int[rects.Count * 4];
        for (var i = 0; i < rects.Count; i++) { flat[i * 4] = rects[i].X; flat[i * 4 + 1] = rects[i].Y; flat[i * 4 + 2] = rects[i].Width; flat[i * 4 + 3] = rects[i].Height; }
        Edited = true;
        // An empty list goes over as a null pointer with count 0.
        try { return Native.rd_still_pixelate(_handle, flat.Length != 0 ? flat : null, rects.Count, block) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Hides the given rectangles, blurred or not. False where the library does not have it.</summary>
    public bool Hide(IReadOnlyList<PixelRect> rects, int size, bool blur = true)
    {
        if (!IsOpen) return false;
        var flat = new int[rects.Count * 4];
        for (var i = 0; i < rects.Count; i++) { flat[i * 4] = rects[i].X; flat[i * 4 + 1] = rects[i].Y; flat[i * 4 + 2] = rects[i].Width; flat[i * 4 + 3] = rects[i].Height; }
        try { return Native.rd_hide(_handle, flat.Length != 0 ? flat : null, rects.Count, size, blur ? 1 : 0) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Tilts the picture by <paramref name="degrees"/>. False where the library does not have it.</summary>
    public bool Tilt(double degrees)
    {
        if (!IsOpen) return false;
        Edited = true;
        try { return Native.rd_still_tilt(_handle, (float)degrees) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>The picture's edits as the library holds them, or null.</summary>
    public StillEdits? Edits()
    {
        if (!IsOpen) return null;
        try { var handle = Native.rd_still_edits(_handle); return handle != IntPtr.Zero ? new StillEdits(handle) : null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    /// <summary>
    /// Writes the picture to <paramref name="path"/> with the given crop and size, and the given edits
    /// when there are any. False with a reason in <paramref name="error"/> where the library refuses.
    /// </summary>
    public bool SaveStill(string path, StillFormat format, int quality, PixelRect crop, PixelSize size,
        out string error, StillEdits? edits = null)
    {
        error = "";
        // A closed or closing player is refused before the library is called.
        if (!_gate.TryEnter()) { error = "nothing open"; return false; }
        try
        {
            var text = new StringBuilder(256);
            // The edits are used only when they hold a live handle. Otherwise the plain save is
            // called.
            var result = edits is { Handle: var handle } && handle != IntPtr.Zero
                ? Native.rd_still_save_edits(_native, handle, path, (int)format, quality, crop.X, crop.Y, crop.Width, crop.Height, size.Width, size.Height, text, text.Capacity)
                : Native.rd_still_save(_native, path, (int)format, quality, crop.X, crop.Y, crop.Width, crop.Height, size.Width, size.Height, text, text.Capacity);
            if (result == 0) return true;
            error = text.ToString(); return false;
        }
        catch (EntryPointNotFoundException ex) { error = ex.Message; return false; }
        catch (DllNotFoundException ex) { error = ex.Message; return false; }
        finally { _gate.Leave(); }
    }

    /// <summary>Writes the clip's current frame to <paramref name="path"/>.</summary>
    public bool SaveFrame(string path, StillFormat format, int quality, out string error)
    {
        error = "";
        if (!_gate.TryEnter()) { error = "nothing open"; return false; }
        try
        {
            var text = new StringBuilder(256);
            var result = Native.rd_clip_save(_native, path, (int)format, quality, text, text.Capacity);
            if (result == 0) return true;
            // The library's own reason comes first. -2 with no text means no frame has been drawn
            // yet.
            error = text.Length > 0 ? text.ToString() : result == -2 ? "no frame has been shown yet" : "the frame could not be written";
            return false;
        }
        catch (EntryPointNotFoundException ex) { error = ex.Message; return false; }
        catch (DllNotFoundException ex) { error = ex.Message; return false; }
        finally { _gate.Leave(); }
    }

    public bool Failed { get; private set; }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
        {
            // The player is muted before the handle is cleared, so it falls silent at once even
            // while gated calls keep the library open.
            try { Native.rd_set_muted(_handle, 1); } catch (EntryPointNotFoundException) { }
            // Clearing _handle makes IsOpen false at once. Gated calls still in flight keep using
            // _native until the gate closes it.
            _handle = IntPtr.Zero; Interlocked.Decrement(ref _openCount);
            lock (Live) Live.Remove(this);
            // The gate runs rd_close once every gated call has left.
            _gate.Close();
        }
    }

    /// <summary>One box of a scene: its rectangle, corner, holes, whether it is the player's own, its frame size and view.</summary>
    public readonly record struct SceneBox(PixelRect Box, int Corner, IReadOnlyList<PixelRect> Holes, bool Own, PixelSize Frame, Rect View)
    {
        /// <summary>
        /// The holes are compared element by element, because two lists with the same contents are
        /// still different objects.
        /// </summary>
        public bool Same(SceneBox other) => Box == other.Box && Corner == other.Corner && Own == other.Own
            && Frame == other.Frame && View == other.View && Holes.SequenceEqual(other.Holes);
    }

    /// <summary>One piece of a scene entry: its source, path, opacity, place, part, turns, backdrop with blur and darkening, hidden rectangles and webcam rectangle.</summary>
    public sealed record ViewPiece(int Source, string? Path, double Opacity, Avalonia.Rect Place,
        Avalonia.Rect? Part, int Turns, Avalonia.Rect? Backdrop, double Blur, double Dark, IReadOnlyList<Avalonia.Rect> Hidden, Avalonia.Rect? Webcam = null);
}
