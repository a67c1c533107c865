using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Garmeza.Gui.Media;

/// <summary>
/// A strip of small pictures of one clip for its timeline lane, read on a background thread. Pictures
/// someone asked for through <c>At</c> are made first, then those <c>MakeAhead</c> spread over the clip.
/// At most <c>Most</c> are held, and the least recently used goes first when there are too many.
/// </summary>
public sealed class Filmstrip : IDisposable
{
    readonly string _path;
    readonly double[] _keyframes;    // the clip's keyframe times, sorted
    readonly object _gate = new();
    readonly List<long> _wanted = new();        // pictures someone is waiting for, the newest taken first
    readonly Queue<long> _ahead = new();        // pictures set out by MakeAhead
    readonly HashSet<long> _asked = new();      // keys already asked for, set out or made
    readonly Dictionary<long, int> _missed = new();  // how often reading each key has failed
    readonly Dictionary<long, Bitmap> _made = new();                 // the pictures made
    readonly List<long> _along = new();                              // the keys made, in time order
    readonly LinkedList<long> _recent = new();                       // the keys made, most recently used first
    readonly Dictionary<long, LinkedListNode<long>> _where = new();  // each key's node in _recent
    readonly AutoResetEvent _nudge = new(false);  // the worker has been given something to do
    readonly List<(string What, double Ms)> _times = new();
    int _height;
    int _width;
    double _seconds;                // the length last given to MakeAhead, for Grow
    bool _disposed;
    bool _running;
    bool _letGo;                    // the worker is to stop
    bool _failed;                   // the file cannot be read as pictures
    Thread? _worker;
    public event Action? Arrived;          // a picture has been made
    public double Aspect { get; }
    readonly int Most = 400;         // the most pictures held at once

    public Filmstrip(string path, int width, int height, IReadOnlyList<double> keyframes, int tall = 112, int most = 400)
    {
        _path = path;
        _keyframes = keyframes.OrderBy(at => at).ToArray();
        // width over height, or 16:9 where the size is not known
        Aspect = width > 0 && height > 0 ? width / (double)height : 16d / 9;
        _height = tall;
        Most = most;
        // The width is rounded to an even number, and never below 16: at the default 112 tall and
        // 16:9 that is 112 × 1.778 / 2 = 99.6, rounded to 100, so 200.
        _width = Math.Max(16, (int)Math.Round(tall * Aspect / 2) * 2);
    }

    /// The key of the picture showing at <paramref name="seconds" />: the index of the last keyframe at or
    /// before it, or the whole second where the clip has no keyframes.
    long KeyOf(double seconds)
    {
        if (_keyframes.Length == 0)
            return (long)Math.Floor(Math.Max(seconds, 0));
        // The small nudge past the time lets a position given a little short of a keyframe, by
        // rounding, still count as that keyframe; a miss gives ~i, the first keyframe after, so
        // one back is the last at or before.
        var i = Array.BinarySearch(_keyframes, seconds + 0.0005);
        if (i < 0) i = ~i - 1;
        // A time before the first keyframe gives -1 and is clamped to key 0.
        return Math.Clamp(i, 0, _keyframes.Length - 1);
    }

    /// The time the picture of that key is read at.
    double TimeOf(long key) => _keyframes.Length == 0
        ? key
        : _keyframes[Math.Clamp(key, 0, _keyframes.Length - 1)];

    public Bitmap? At(double seconds)
    {
        var key = KeyOf(seconds);
        // Read without the lock, so At is for the UI thread, the only thread that changes _made,
        // _along and _recent.
        if (_made.TryGetValue(key, out var made))
        {
            Touch(key);  // recently used, so it is not the next one dropped
            if (made!.PixelSize.Height < _height)
                Ask(key);  // made before the strip grew: made again at the size in use
            return made;
        }

        Ask(key);
        if (_along.Count == 0)
            return null;

        var i = _along.BinarySearch(key);
        if (i < 0) i = ~i;
        // nearest made, either side, so the strip reads continuously while pictures arrive
        var nearest = i >= _along.Count ? _along[^1] : _along[i];
        // On a tie the earlier picture is shown.
        if (i > 0 && key - _along[i - 1] <= nearest - key)
            nearest = _along[i - 1];
        return _made[nearest];
    }

    public void MakeAhead(double seconds)
    {
        _seconds = seconds;
        // Without keyframes there is a key for each whole second, so a 9.5 second clip has keys 0
        // to 9, ten of them.
        var duration = _keyframes.Length == 0 ? (long)Math.Floor(Math.Max(seconds, 0)) + 1 : _keyframes.Length;
        // at most half of what may be held at once
        var taken = (int)Math.Min(duration, Most / 2);
        // places spread evenly over the clip, rounded to a key
        long keyAt(int place) => taken == 1 ? 0 : (long)Math.Round(place * (double)(duration - 1) / (taken - 1));
        if (taken <= 0)
            return;

        // The largest power of two under the place count, so the first pass puts out every
        // first-th place: with 200 places, step 128 gives places 0 and 128, then 64 adds 64 and
        // 192, and so on.
        var first = 1;
        while (first * 2 < taken) first *= 2;
        var done = new bool[taken];  // places already set out
        lock (_gate)
        {
            if (_failed || _disposed)
                return;
            _ahead.Clear();  // a new arrangement replaces anything set out
            // coarse spacing first, then each finer step fills the gaps
            for (var step = first; step >= 1; step /= 2)
                for (var place = 0; place < taken; place += step)
                    if (!done[place])
                    {
                        done[place] = true;
                        _ahead.Enqueue(keyAt(place));
                    }
            StartWorker();
        }
        _nudge.Set();
    }

    public int PixelsTall => _height;

    /// Makes the pictures this tall from now on, asking for all of them again.
    public void Grow(int tall)
    {
        if (tall <= _height) return;
        lock (_gate)
        {
            if (_failed || _disposed)
                return;
            _height = tall; _width = Math.Max(16, (int)Math.Round(tall * Aspect / 2) * 2);
            // Clearing _asked lets every key be asked for again at the new size; pictures already
            // made stay and are replaced as the taller ones arrive in Keep.
            _asked.Clear();
            _wanted.Clear();
            _missed.Clear();
        }
        // Called outside the lock, as MakeAhead takes it again.
        MakeAhead(_seconds);
    }

    /// The file cannot be read as pictures; asking again does nothing.
    public bool Failed { get { lock (_gate) return _failed; } }

    /// A strip that starts no worker, for tests.
    public bool FedForTest { get; }

    /// A reader for tests, in place of the one reading the file.
    public Func<int, int, StillReader>? ReaderForTest { get; }
    bool? _hdr;  // probed once per file rather than once per picture

    StillReader? Open(int width, int height)
    {
        if (ReaderForTest is { } read) return read(width, height);
        // The probe result is kept in _hdr so later reopenings after Grow reuse it.
        return StillReader.Open(_path, width, height, _hdr ??= StillReader.IsHdr(_path));
    }

    void Touch(long key)
    {
        if (_where.TryGetValue(key, out var node))
        {
            _recent.Remove(node);
            _recent.AddFirst(node);
        }
    }

    /// Asks for a picture: a key not asked for yet is put before everything set out, and the worker is
    /// started again if it had stopped with work still set out.
    void Ask(long key)
    {
        lock (_gate)
        {
            if (_failed || _disposed)
                return;
            if (_asked.Add(key))  // not asked for yet
                _wanted.Add(key);
            else if (_ahead.Count == 0 || _running)
                return;
            StartWorker();
        }
        _nudge.Set();
    }

    void StartWorker()
    {
        if (FedForTest) return;  // no file to read, and no thread out of a test
        // Clearing _letGo here lets a worker on its way out after Hush take the new work instead
        // of a second thread being started.
        if (_running) { _letGo = false; return; }  // the worker running carries on instead of stopping
        _running = true; _letGo = false;
        _worker = new Thread(Work) { IsBackground = true, Name = "Filmstrip", Priority = ThreadPriority.BelowNormal };
        _worker.Start();
    }

    /// Records how long a step of the worker took, up to a thousand entries.
    void Timed(string what, long since, double asked = 0, double got = 0)
    {
        lock (_gate)
            if (_times.Count < 1000)
                _times.Add((what == "picture" ? $"picture {asked:0.000} got {got:0.000}" : what,
                            System.Diagnostics.Stopwatch.GetElapsedTime(since).TotalMilliseconds));
    }

    void Work()
    {
        StillReader? frames = null;
        var (width, height) = (0, 0);
        // Copied under the lock because Grow changes both sizes together.
        lock (_gate) (width, height) = (_width, _height);  // the size in use now, not what it was when this thread was started
        var readFrom = System.Diagnostics.Stopwatch.GetTimestamp();
        // A reader that throws is treated like one that returns null.
        try { frames = Open(width, height); Timed("open", readFrom); }
        catch (Exception) { }
        if (frames == null)
        {
            // the file cannot be read, so no picture in it can be either
            lock (_gate) { _failed = true; _running = false; }
            return;
        }

        (int Wide, int Tall) shape = (width, height);  // the size frames was opened for
        (width, height) = (frames.Width, frames.Height);  // the size the reader delivers
        // Four bytes per pixel, matching the Bgra8888 bitmaps made in Keep.
        var stride = width * 4;
        var buffer = Marshal.AllocHGlobal(stride * height);  // one picture's pixels
        try
        {
            while (true)
            {
                // the size in use now: after Grow the reader is opened again at the new size, or at
                // the size it delivered before where that fails
                (int Wide, int Tall) in_mind;
                lock (_gate) in_mind = (_width, _height);
                if (in_mind != shape)
                {
                    shape = in_mind;
                    frames.Dispose();
                    StillReader? reopened = null;
                    // Where the new size cannot be opened, the size delivered before is tried, so
                    // the strip carries on at its old height.
                    try { reopened = Open(in_mind.Wide, in_mind.Tall) ?? Open(width, height); }
                    catch (Exception) { }
                    if (reopened == null)
                    {
                        frames = null;
                        lock (_gate) _running = false;
                        return;
                    }

                    frames = reopened;
                    // the buffer follows the size the reader delivers
                    (int Wide, int Tall) now = (frames.Width, frames.Height);
                    if (now != (width, height))
                    {
                        (width, height) = now;
                        stride = width * 4;
                        Marshal.FreeHGlobal(buffer);
                        buffer = Marshal.AllocHGlobal(stride * height);
                    }
                }

                long key = -1;
                lock (_gate)
                {
                    // LetGo is read on every round, not only at the wait below
                    if (_letGo) { _running = false; return; }
                    // a picture someone is waiting for goes before what was set out ahead
                    if (_wanted.Count > 0)
                    {
                        // The last asked is taken first, so the position most recently looked at
                        // is served before ones scrolled past.
                        key = _wanted[^1];
                        _wanted.RemoveAt(_wanted.Count - 1);
                    }
                    else
                    {
                        while (key < 0 && _ahead.Count > 0)
                        {
                            var set_out = _ahead.Dequeue();
                            // Set out keys already asked for or made are skipped; Add also marks
                            // this one as asked.
                            if (_asked.Add(set_out))
                                key = set_out;
                        }
                    }
                }
                if (key < 0)
                {
                    // nothing to do: wait for a nudge, and stop if none comes and nothing is left
                    if (_nudge.WaitOne(TimeSpan.FromMilliseconds(1500))) continue;
                    lock (_gate)
                    {
                        if (_wanted.Count == 0 && _ahead.Count == 0)
                        { _running = false; return; }
                    }
                    continue;
                }

                var picturedFrom = System.Diagnostics.Stopwatch.GetTimestamp();
                var got = frames.Frame(TimeOf(key), buffer, stride);
                Timed(got < 0 ? "failed" : "picture", picturedFrom, TimeOf(key), got);
                if (got < 0)
                {
                    // the first failure of a key lets it be asked for again; later ones leave it asked
                    lock (_gate)
                    {
                        _missed.TryGetValue(key, out var tries);
                        _missed[key] = tries + 1;
                        // tries is 0 on the first failure, so that key may be tried once more;
                        // after the second it stays asked and is never read again until Grow or
                        // LetGo clears _asked.
                        if (tries == 0)
                            _asked.Remove(key);
                    }
                    continue;
                }

                // The pixels are copied out because the buffer is reused for the next picture
                // while this one waits for the UI thread.
                var copy = new byte[stride * height];
                Marshal.Copy(buffer, copy, 0, copy.Length);
                var (wide, tall, stride_used) = (width, height, stride);
                // bitmaps are made on the UI thread
                var madeTall = tall; var madeWide = wide; var madeStride = stride_used;
                Dispatcher.UIThread.Post(() => Keep(key, copy, madeStride, madeWide, madeTall));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            frames?.Dispose();
        }
    }

    /// Stops the worker and waits up to two seconds for it. True if it ended in that time.
    public bool LetGo()
    {
        Thread? work;
        lock (_gate) { _letGo = true; _wanted.Clear(); _asked.Clear(); work = _worker; }
        _nudge.Set();
        var ended = work?.Join(2000) ?? true;
        // _made is read outside the lock, so LetGo belongs on the UI thread like At.
        foreach (var key in _made.Keys)
            lock (_gate) _asked.Add(key);  // pictures already made are not asked for again
        return ended;
    }

    /// Stops the worker, and returns a task that waits up to two seconds for it to end.
    public Task Closing()
    {
        Thread? worker;
        Hush();
        lock (_gate) worker = _worker;
        return worker is { IsAlive: true } alive
            ? Task.Run(() => alive.Join(2000))
            : Task.CompletedTask;
    }

    public void Hush()
    {
        lock (_gate)
        {
            _letGo = true;  // a read already under way still finishes
            // Keys waiting in _wanted have been marked asked but not made; without this they would
            // never be asked for again.
            foreach (var key in _wanted) _asked.Remove(key);  // so they are asked for again later
            _wanted.Clear();
            _ahead.Clear();
        }
        _nudge.Set();
    }

    /// A picture coming in, on the UI thread.
    void Keep(long key, byte[] pixels, int stride, int width, int height)
    {
        if (_disposed)
            return;
        // a picture already made at least this tall stays
        if (_made.TryGetValue(key, out var existing) && existing!.PixelSize.Height >= height)
            return;
        var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
                                         PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var locked = bitmap.Lock())
        {
            for (var row = 0; row < height; row++)
                Marshal.Copy(pixels, row * stride, locked.Address + row * locked.RowBytes, Math.Min(stride, locked.RowBytes));
        }

        // a taller one of a key already made takes its place
        if (existing is { } made_before)
        {
            _made[key] = bitmap;
            Touch(key);
            made_before.Dispose();
        }
        else Place(key, bitmap);
        Arrived?.Invoke();
    }

    /// Adds a picture in time order, dropping the least recently used while there are too many.
    void Place(long key, Bitmap bitmap)
    {
        _made[key] = bitmap;
        var place = _along.BinarySearch(key);
        _along.Insert(place < 0 ? ~place : place, key);
        _where[key] = _recent.AddFirst(key);   // front of the used-least-recently order
        // Only a key new to _made can push the count over Most, so one drop per call is usual; the
        // loop guards against more.
        while (_made.Count > Most && _recent.Last is { } taken_back)
        {
            _recent.RemoveLast();
            _where.Remove(taken_back.Value);
            if (_made.Remove(taken_back.Value, out var dropped))
                dropped!.Dispose();
            var i = _along.BinarySearch(taken_back.Value);
            if (i >= 0) _along.RemoveAt(i);
            lock (_gate)
                _asked.Remove(taken_back.Value);  // it may be asked for again
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The worker is stopped first so no read can post a picture after the bitmaps are
        // disposed; Keep also returns once _disposed is set.
        LetGo();
        lock (_gate) { _disposed = true; _ahead.Clear(); }
        foreach (var b in _made.Values)
            b!.Dispose();
        _made.Clear();
        _along.Clear(); _recent.Clear(); _where.Clear();
    }
}
