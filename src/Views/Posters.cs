using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Views;

/// <summary>
/// A picture for each video: the decisive moment of the video, decoded once and kept.
/// One picture per file version, off the window's thread. SourcesFile is the only shared
/// mutable state: its Sources read-modify-write and its Tidy are held together on SourcesGate.
/// </summary>
public static class Posters
{
    private static bool _on = true;
    private static string _folder = Path.Combine(KnownFolders.Local, "posters");
    private static readonly object SourcesGate = new object();
    private static readonly SemaphoreSlim Readers = new(2, 2);
    private static readonly TimeSpan Settled = TimeSpan.FromMinutes(2);
    private static readonly int[] OlderSizes = [256, 416, 208, 640];

    public static bool On
    {
        get => _on;
    }

    public static string Folder
    {
        get => _folder;
    }

    private static string SourcesFile
    {
        get => Path.Combine(Folder, "sources.txt");
    }

    /// <summary>
    /// When a recording's poster may first be made: its last write, held back for Settled.
    /// Null for anything that is not a video, and once that moment has passed.
    /// </summary>
    public static DateTime? SettlesAt(string path)
    {
        if (!On || !FileKinds.IsVideo(path) || !Clips.Available)
        {
            return null;
        }

        try
        {
            FileInfo file = new FileInfo(path);
            DateTime end = file.LastWriteTimeUtc + Settled;
            return file.Exists && end > DateTime.UtcNow ? end : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// What MakeAsync had to say: the fitted picture, and, when it is an older version's
    /// stand-in, the task that makes the master and says whether a better one is now kept.
    /// </summary>
    public sealed record Made(Bitmap Picture, Task<bool>? Better = null)
    { }


    /// <summary>
    /// A settled video's poster, fitted to the box: cut from the kept master, an older
    /// version's picture while the master is made, or drawn from the file.
    /// </summary>
    public static async Task<Made?> MakeAsync(string path, Thumbnails.Box box,
        CancellationToken cancel = default)
    {
        if (!On || !FileKinds.IsVideo(path) || !Clips.Available)
        {
            return null;
        }

        FileInfo file;
        try
        {
            file = new FileInfo(path);
            // Settled, and not the recording now being made.
            if (!file.Exists || DateTime.UtcNow - file.LastWriteTimeUtc < Settled ||
                string.Equals(file.FullName, LibraryView.BeingRecorded, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }
        catch (Exception)
        {
            return null;
        }

        bool hdr = IsHdr(file);
        // The rule the picture was cut by is part of the name it is kept under.
        string rule = hdr ? "fight|player" : "fight";
        // Above 768 there is no master to cut from, so each larger size is drawn once and kept
        // under its own name.
        if (box.Largest > 768)
        {
            // A picture larger than the master is drawn at its own size and kept under its
            // own name.
            string particular = Path.Combine(Folder, Name(file, box.Largest, rule) + ".jpg");
            Bitmap? ready = Open(particular);
            if (ready is not null)
            {
                return new Made(Fit(ready, box, true));
            }

            // Readers allows two decodes at a time across MakeAsync, MasterOf and EarlyAsync
            // together.
            await Readers.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                Bitmap? kept = Draw(path, box.Largest, hdr: hdr);
                if (kept is null)
                {
                    return null;
                }
                Keep(kept, particular, path);
                return new Made(Fit(kept, box, true));
            }
            finally
            {
                Readers.Release();
            }
        }
        // One 768 master per file version; every smaller size is cut from it. An older
        // version's picture stands in while the master is made (MasterLater, below).
        string master = Path.Combine(Folder, Name(file, 768, rule + "|master") + ".jpg");
        Bitmap? made = Open(master);
        if (made is not null)
        {
            return new Made(Fit(made, box, true));
        }
        // A smaller picture kept by an older scheme stands in at once; the master is made behind
        // it and Better says when it is ready.
        Bitmap? held = Older(file, rule);
        if (held is not null)
        {
            return new Made(Fit(held, box, true),
                MasterLater(master, () => MasterOf(path, master, hdr, CancellationToken.None)));
        }
        Bitmap? fresh = await MasterOf(path, master, hdr, cancel).ConfigureAwait(false);
        return fresh is null ? null : new Made(Fit(fresh, box, true));
    }

    private static Bitmap? Older(FileInfo file, string rule)
    {
        foreach (int size in OlderSizes)
        {
            Bitmap? them = Open(Path.Combine(Folder, Name(file, size, rule) + ".jpg"));
            if (them is not null)
            {
                return them;
            }
        }

        return null;
    }

    /// <summary>
    /// Once the master is kept, the file's smaller pictures under the same rule go.
    /// </summary>
    private static void ForgetOlder(FileInfo file, string rule)
    {
        foreach (int other in OlderSizes)
        {
            try
            {
                File.Delete(Path.Combine(Folder, Name(file, other, rule) + ".jpg"));
            }
            catch (Exception)
            { }
        }
    }

    private static async Task<Bitmap?> MasterOf(string path, string master, bool hdr,
        CancellationToken cancel)
    {
        await Readers.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            // Whichever ask got here first made it; the others read it back.
            Bitmap? kept = Open(master);
            if (kept is not null)
            {
                return kept;
            }
            Bitmap? made = Draw(path, 768, hdr: hdr);
            if (made is not null)
            {
                Keep(made, master, path);
                // The rule must match the one the name was made with in MakeAsync, or the older
                // pictures would not be found.
                ForgetOlder(new FileInfo(path), hdr ? "fight|player" : "fight");
            }
            return made;
        }
        finally
        {
            Readers.Release();
        }
    }

    /// <summary>
    /// Makes the master in the background, at most one writer per master, and says whether
    /// it is now kept.
    /// </summary>
    private static Task<bool> MasterLater(string master, Func<Task<Bitmap?>> make)
    {
        // GetOrAdd makes concurrent asks for the same master share one task; the entry is removed
        // when it ends, so a later ask after a failure tries again.
        return Making.GetOrAdd(master, kept => Task.Run(async () =>
        {
            try
            {
                using Bitmap? made = await make().ConfigureAwait(false);
                // True only when a picture was made and its file exists, because Keep swallows
                // write failures.
                return made is not null && File.Exists(kept);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Making.TryRemove(kept, out _);
            }
        }));
    }

    /// <summary>
    /// At most one background writer per master.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<bool>> Making = new(StringComparer.OrdinalIgnoreCase);

    private static readonly SemaphoreSlim Stills = new(2, 2);

    public static long MostBytes
    {
        get => _mostBytes;
    }
    private static long _mostBytes = 512L * 1024 * 1024;

    /// <summary>
    /// The moment a poster is taken at: shortly before the fight that led up to the
    /// biggest event, or the middle of the video when there is none.
    /// </summary>
    public static double Moment(IReadOnlyList<GameEvent> events, double seconds)
    {
        // Ordered by time so the walk back from the biggest event meets earlier events in turn;
        // Biggest's index is into this ordered array.
        GameEvent[] ordered = events.OrderBy(moment => moment.Seconds).ToArray();
        int biggest = Biggest(ordered, seconds);
        if (biggest < 0)
        {
            // No weighted event: the middle, so a 90 second video gives 45.
            return seconds / 2;
        }
        double start = ordered[biggest].Seconds;
        // Walks back over events at most 8 seconds apart, counted from the current start, so a run
        // of kills two seconds apart can reach back well past 8 seconds from the biggest event.
        for (int earlier = biggest - 1; earlier >= 0 && start - ordered[earlier].Seconds <= 8; earlier--)
        {
            EventKind kind = ordered[earlier].Kind;
            // Only kills and assists after the first instant extend the fight; events at zero
            // seconds are skipped, as Biggest skips them.
            if ((kind == EventKind.Kill || kind == EventKind.Assist) && ordered[earlier].Seconds > 0)
            {
                start = ordered[earlier].Seconds;
            }
        }
        // One second before the fight begins, floored at zero; kills at 40 and 45 before a biggest
        // event at 50 give 39.
        return Math.Max(0, start - 1);
    }

    /// <summary>
    /// The index of the weightiest event inside the video, the later one on a tie; -1 when
    /// there is none.
    /// </summary>
    public static int Biggest(IReadOnlyList<GameEvent> events, double seconds)
    {
        int best = -1;
        int found = -1;
        for (int index = 0; index < events.Count; index++)
        {
            GameEvent one = events[index];
            // Events at or before zero, or at or past the end, are outside the video and cannot be
            // the moment.
            if (one.Seconds <= 0 || one.Seconds >= seconds)
            {
                continue;
            }
            int weight = one.Kind switch
            {
                EventKind.Kill => 10 + 10 * GameEventText.Count(one),
                EventKind.Accolade => 30,
                EventKind.Objective => 15,
                _ => -1
            };
            // The >= makes the later of two equal weights win; weight > 0 leaves out every kind
            // but kills, accolades and objectives.
            if (weight >= best && weight > 0)
            {
                best = weight;
                found = index;
            }
        }
        return found;
    }

    /// <summary>
    /// One frame of the video, no larger than size on either side, at the given second or
    /// at Moment's.
    /// </summary>
    public static Bitmap? Draw(string path, int size, double? second = null, bool? hdr = null)
    {
        if (Native.rd_film_measure(path, out int sourceWidth, out int sourceHeight, out double seconds) != 0
            || sourceWidth <= 0 || sourceHeight <= 0)
        {
            return null;
        }
        // Scale never exceeds 1, so a source smaller than size is drawn at its own size; 1920x1080
        // asked at 768 gives a scale of 0.4, which is 768x432.
        double scale = Math.Min(1, Math.Min(size / (double)sourceWidth, size / (double)sourceHeight));
        // Both sides are rounded, kept at least 2 and made even by clearing the low bit, so a 1x1
        // result becomes 2x2 and 1921 wide becomes 1920.
        int width = Math.Max(2, (int)Math.Round(sourceWidth * scale)) & ~1;
        int height = Math.Max(2, (int)Math.Round(sourceHeight * scale)) & ~1;
        double moment = second ?? Moment(Clips.Events(path), seconds);
        using StillReader? reader = StillReader.Open(path, width, height, hdr);
        if (reader is null)
        {
            return null;
        }
        // Four bytes per pixel at a stride of width * 4; the Bitmap constructor is handed this
        // buffer, which is freed in finally whatever Frame returns.
        IntPtr pixels = Marshal.AllocHGlobal(width * height * 4);
        try
        {
            double shown = reader.Frame(moment, pixels, width * 4);
            if (shown < 0)
            {
                return null;
            }
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Opaque,
                pixels, new PixelSize(width, height), new Vector(96, 96), width * 4);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(pixels);
        }
    }

    /// <summary>
    /// The picture scaled down to the box by area averaging, a pass across and a pass down:
    /// covering and cropped to the middle when the box fills, otherwise fitted inside it and,
    /// for a box that is not square, centred on a transparent ground. Never enlarged.
    /// </summary>
    public static Bitmap Fit(Bitmap source, Thumbnails.Box box, bool letGo = false)
    {
        PixelSize size = source.PixelSize;
        int captured = size.Width;
        if (captured <= 0 || size.Height <= 0 ||
            source.Format is not { } kind || kind != PixelFormat.Bgra8888 && kind != PixelFormat.Rgba8888)
        {
            // Formats other than the two four-byte ones are returned unchanged, because the passes
            // below read four bytes per pixel; so is one with no format named (a greyscale PNG),
            // whose pixels cannot be copied out at all.
            return source;
        }
        double crop = box.Fill
            ? Math.Max(box.Wide / (double)captured, box.Tall / (double)size.Height)
            : Math.Min(box.Wide / (double)captured, box.Tall / (double)size.Height);
        // A box at or beyond the source's size returns the source itself, not a copy, and letGo
        // does not dispose it then.
        if (crop >= 1)
        {
            return source;
        }
        double spanWide = captured;
        double spanTall = size.Height;
        double originWide = 0;
        double originTall = 0;
        int width;
        int height;
        if (box.Fill)
        {
            width = box.Wide;
            height = box.Tall;
            // The middle of the source that covers the box exactly.
            spanWide = width / crop;
            spanTall = height / crop;
            originWide = (captured - spanWide) / 2;
            originTall = (size.Height - spanTall) / 2;
        }
        else
        {
            // Contain fits both sides inside the box, each at least 1 and at most the box side.
            width = Math.Clamp((int)Math.Round(captured * crop), 1, box.Wide);
            height = Math.Clamp((int)Math.Round(size.Height * crop), 1, box.Tall);
        }
        // A square box keeps the fitted size; any other box is padded out to its full size, with
        // the picture centred by left and top.
        int sideWide = box.IsSquare ? width : box.Wide;
        int sideTall = box.IsSquare ? height : box.Tall;
        int left = (sideWide - width) / 2;
        int top = (sideTall - height) / 2;
        // Four bytes per pixel with no padding, matching the stride CopyPixels is given.
        int stride = captured * 4;
        NativeScratch<byte> pixels = new NativeScratch<byte>(stride * size.Height);
        try
        {
            // The first pass is kept as floats at the final width but the full source height, so
            // the second pass averages unrounded values.
            NativeScratch<float> across = new NativeScratch<float>(width * size.Height * 4);
            try
            {
                NativeScratch<byte> fitted = new NativeScratch<byte>(sideWide * sideTall * 4);
                try
                {
                    Span<byte> read = pixels.Span;
                    Span<float> sums = across.Span;
                    Span<byte> written = fitted.Span;
                    source.CopyPixels(new PixelRect(size), pixels.Address, stride * size.Height, stride);

                    double stepWide = spanWide / width;
                    for (int column = 0; column < width; column++)
                    {
                        double from = originWide + column * stepWide;
                        double to = from + stepWide;
                        int first = Math.Max(0, (int)Math.Floor(from));
                        // The last column is the one containing to, clamped to the source; part
                        // below weighs partly covered columns by the share they cover.
                        int last = Math.Min(captured - 1, (int)Math.Ceiling(to) - 1);
                        for (int line = 0; line < size.Height; line++)
                        {
                            float c0 = 0, c1 = 0, c2 = 0, c3 = 0, weight = 0;
                            int lineAt = line * stride;
                            for (int x = first; x <= last; x++)
                            {
                                float part = (float)(Math.Min(to, x + 1) - Math.Max(from, x));
                                if (part <= 0)
                                {
                                    continue;
                                }
                                int at = lineAt + x * 4;
                                c0 += read[at] * part;
                                c1 += read[at + 1] * part;
                                c2 += read[at + 2] * part;
                                c3 += read[at + 3] * part;
                                weight += part;
                            }
                            int into = (line * width + column) * 4;
                            sums[into] = c0 / weight;
                            sums[into + 1] = c1 / weight;
                            sums[into + 2] = c2 / weight;
                            sums[into + 3] = c3 / weight;
                        }
                    }

                    // Cleared so the margins of a padded picture stay zero, which is transparent
                    // in premultiplied alpha.
                    written.Clear();
                    double stepTall = spanTall / height;
                    for (int row = 0; row < height; row++)
                    {
                        double from = originTall + row * stepTall;
                        double to = from + stepTall;
                        int first = Math.Max(0, (int)Math.Floor(from));
                        int last = Math.Min(size.Height - 1, (int)Math.Ceiling(to) - 1);
                        for (int column = 0; column < width; column++)
                        {
                            float c0 = 0, c1 = 0, c2 = 0, c3 = 0, weight = 0;
                            for (int y = first; y <= last; y++)
                            {
                                float part = (float)(Math.Min(to, y + 1) - Math.Max(from, y));
                                if (part <= 0)
                                {
                                    continue;
                                }
                                int at = (y * width + column) * 4;
                                c0 += sums[at] * part;
                                c1 += sums[at + 1] * part;
                                c2 += sums[at + 2] * part;
                                c3 += sums[at + 3] * part;
                                weight += part;
                            }
                            int into = ((top + row) * sideWide + left + column) * 4;
                            written[into] = (byte)Math.Clamp(Math.Round(c0 / weight), 0, 255);
                            written[into + 1] = (byte)Math.Clamp(Math.Round(c1 / weight), 0, 255);
                            written[into + 2] = (byte)Math.Clamp(Math.Round(c2 / weight), 0, 255);
                            written[into + 3] = (byte)Math.Clamp(Math.Round(c3 / weight), 0, 255);
                        }
                    }

                    PixelFormat output = source.Format ?? PixelFormat.Bgra8888;
                    // A padded picture has transparent margins.
                    AlphaFormat alpha = sideWide != width || sideTall != height
                        ? AlphaFormat.Premul
                        : source.AlphaFormat.GetValueOrDefault();
                    Bitmap cut = new Bitmap(output, alpha, fitted.Address,
                        new PixelSize(sideWide, sideTall), new Vector(96, 96), sideWide * 4);
                    if (letGo)
                    {
                        // The cut picture owns its own copy of the pixels, so the source can be
                        // disposed before fitted is freed.
                        source.Dispose();
                    }
                    return cut;
                }
                finally
                {
                    fitted.Dispose();
                }
            }
            finally
            {
                across.Dispose();
            }
        }
        finally
        {
            pixels.Dispose();
        }
    }

    /// <summary>
    /// A frame of an HDR video that is still being written, drawn at the given size and not
    /// kept. Null when this is not such a one: not a video, already settled, the recording
    /// now being made, or not HDR.
    /// </summary>
    public static async Task<Bitmap?> EarlyAsync(string path, int size,
        CancellationToken cancel = default)
    {
        if (!On || !FileKinds.IsVideo(path) || !Clips.Available)
        {
            return null;
        }
        try
        {
            FileInfo file = new FileInfo(path);
            if (!file.Exists || DateTime.UtcNow - file.LastWriteTimeUtc >= Settled ||
                string.Equals(file.FullName, LibraryView.BeingRecorded, StringComparison.OrdinalIgnoreCase) ||
                !IsHdr(file))
            {
                return null;
            }
        }
        catch (Exception)
        {
            return null;
        }
        await Readers.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            return Draw(path, size, hdr: true);
        }
        finally
        {
            Readers.Release();
        }
    }

    private static bool IsHdr(FileInfo file)
    {
        if (MediaInfo.TryKnown(file.FullName, Thumbnails.VersionOf(file), out MediaDetails? known) &&
            known is not null)
        {
            return known.Hdr;
        }
        try
        {
            return MediaInfo.Read(file.FullName)?.Hdr ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A still's poster, the same way the recordings get theirs: kept once per version and
    /// size, cut from one master at 768 that every smaller ask cuts from, and decoded by the
    /// shell. Anything this does not keep is asked of the shell directly.
    /// </summary>
    public static async Task<Made?> StillAsync(string path, Thumbnails.Box box,
        Func<int, Bitmap?> shell, CancellationToken cancel = default)
    {
        // Small square boxes ask the shell for exactly their size; every other ask is at least
        // 768, so the master can be cut from it.
        int ask = box.IsSquare && box.Largest <= 256 ? box.Largest : Math.Max(box.Largest, 768);

        Made? Shell()
        {
            Bitmap? made = shell(ask);
            return made is null ? null : new Made(Fit(made, box, true));
        }

        if (!On || !FileKinds.IsPicture(path))
        {
            return Shell();
        }
        FileInfo file;
        try
        {
            file = new FileInfo(path);
            if (!file.Exists || DateTime.UtcNow - file.LastWriteTimeUtc < Settled)
            {
                return Shell();
            }
        }
        catch (Exception)
        {
            return Shell();
        }
        // The 768 master, cut down from at any smaller ask, or a larger size under its own name.
        string master = Path.Combine(Folder,
            (box.Largest > 768 ? Name(file, box.Largest, "still") : Name(file, 768, "still|master")) + ".jpg");
        Bitmap? kept = Open(master);
        if (kept is not null)
        {
            return new Made(Fit(kept, box, true));
        }
        if (box.Largest <= 768)
        {
            Bitmap? held = Older(file, "still");
            if (held is not null)
            {
                return new Made(Fit(held, box, true),
                    MasterLater(master, () => StillMaster(path, master, 768, shell, CancellationToken.None)));
            }
        }
        Bitmap? fresh = await StillMaster(path, master, box.Largest > 768 ? box.Largest : 768,
            shell, cancel).ConfigureAwait(false);
        return fresh is null ? null : new Made(Fit(fresh, box, true));
    }

    /// <summary>
    /// A still decoded by the shell and kept, a limited number at a time; a master already
    /// kept is read back instead.
    /// </summary>
    private static async Task<Bitmap?> StillMaster(string path, string kept, int size,
        Func<int, Bitmap?> shell, CancellationToken cancel)
    {
        await Stills.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            Bitmap? them = Open(kept);
            if (them is not null)
            {
                return them;
            }
            Bitmap? made = shell(size);
            if (made is not null)
            {
                Keep(made, kept, path);
                // Only the master replaces the older sizes; a larger picture kept under its own
                // name leaves them.
                if (size == 768)
                {
                    ForgetOlder(new FileInfo(path), "still");
                }
            }
            return made;
        }
        finally
        {
            Stills.Release();
        }
    }

    private static Bitmap? Open(string kept)
    {
        if (!File.Exists(kept))
        {
            return null;
        }
        try
        {
            using FileStream state = File.OpenRead(kept);
            return new Bitmap(state);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void Keep(Bitmap made, string kept, string source)
    {
        // Written beside the target and moved over it, so a reader never opens a half-written
        // JPEG; on failure the partial file is deleted.
        string scratch = kept + ".part";
        try
        {
            Directory.CreateDirectory(Folder);
            // The source is recorded before the picture is written, so Tidy can tie every kept
            // file back to its source.
            Known(source);
            using (FileStream image = File.Create(scratch))
            {
                made.Save(image, new JpegBitmapEncoderOptions { Quality = 85 });
            }
            File.Move(scratch, kept, overwrite: true);
        }
        catch (Exception)
        {
            try
            {
                File.Delete(scratch);
            }
            catch (Exception)
            { }
        }
    }

    /// <summary>
    /// The kept name for a file version, size and rule: the path's key, then a hash of the
    /// file's length, last write, size and rule.
    /// </summary>
    private static string Name(FileInfo file, int size, string rule = "fight")
    {
        // Length and last write ticks are in the name, so a changed file misses every old name and
        // is drawn again.
        string version = $"{file.Length}|{file.LastWriteTimeUtc.Ticks}|{size}|{rule}";
        return Of(file.FullName) + "-" +
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(version))).Substring(0, 12);
    }

    public static void Forget(IEnumerable<string> paths)
    {
        foreach (string one in paths)
        {
            try
            {
                string key = Of(one);
                if (!Directory.Exists(Folder))
                {
                    continue;
                }
                // Every size and rule it was ever kept under.
                foreach (string copy in Directory.EnumerateFiles(Folder, key + "-*"))
                {
                    File.Delete(copy);
                }
            }
            catch (Exception)
            {
                // Best effort: a leftover file costs a little disk space.
            }
        }
    }

    /// <summary>
    /// Tidies the folder a minute after start.
    /// </summary>
    public static void TidyLater()
    {
        // Off the window's thread: the whole of this is file scans and would otherwise
        // hold the first paint.
        new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromMinutes(1));
            Tidy();
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "posters tidy" }.Start();
    }

    /// <summary>
    /// Keeps the folder inside MostBytes: pictures whose source is gone (and whose drive is
    /// not merely away) go, as do stale partial writes; over the limit, the oldest go until
    /// three quarters of it is left. The Sources file is rewritten without the gone sources.
    /// </summary>
    public static int Tidy()
    {
        int removed = 0;
        try
        {
            if (!Directory.Exists(Folder))
            {
                return 0;
            }
            FileInfo[] entries = new DirectoryInfo(Folder).GetFiles();
            Dictionary<string, string> known;
            lock (SourcesGate)
            {
                known = new Dictionary<string, string>(Sources(), StringComparer.OrdinalIgnoreCase);
            }
            List<FileInfo> keep = new List<FileInfo>();
            foreach (FileInfo entry in entries)
            {
                if (string.Equals(entry.FullName, SourcesFile, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string stem = Path.GetFileNameWithoutExtension(entry.Name);
                // Kept names start with the 12-character key from Of and a hyphen; anything else
                // has no key and is removed.
                string? key = stem.Length > 12 && stem[12] == '-' ? stem[..12] : null;
                if (entry.Extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) &&
                    key is not null && known.TryGetValue(key, out string? source) &&
                    (File.Exists(source) || DriveAway(source)))
                {
                    // A source on a drive that is unplugged keeps its pictures; only a file
                    // that is really gone is given up.
                    keep.Add(entry);
                    continue;
                }
                // A partial write under an hour old may still be in progress, so it is left alone.
                if (entry.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase) &&
                    DateTime.UtcNow - entry.LastWriteTimeUtc < TimeSpan.FromHours(1))
                {
                    continue;
                }
                if (Delete(entry))
                {
                    removed++;
                }
            }
            long kept = keep.Sum(file => file.Length);
            if (kept > MostBytes)
            {
                foreach (FileInfo file in keep
                    .OrderBy(file => file.LastWriteTimeUtc))
                {
                    // Removal goes oldest first and stops at three quarters of the limit, so a
                    // tidy leaves room before the next.
                    if (kept <= MostBytes * 3 / 4)
                    {
                        break;
                    }
                    long length = file.Length;
                    if (Delete(file))
                    {
                        removed++;
                        kept -= length;
                    }
                }
            }
            // Sources is read again under the lock because Known may have added entries since the
            // first read.
            lock (SourcesGate)
            {
                Dictionary<string, string> live = Sources();
                foreach ((string one, string source) in live.ToList())
                {
                    // A source on a missing drive keeps its line, as its pictures were kept above.
                    if (!File.Exists(source) && !DriveAway(source))
                    {
                        live.Remove(one);
                    }
                }
                // The whole set written at once, then moved over the old one.
                string scratch = SourcesFile + ".part";
                File.WriteAllLines(scratch, live.Select(one => one.Key + "\t" + one.Value), Encoding.UTF8);
                File.Move(scratch, SourcesFile, overwrite: true);
            }
        }
        catch (Exception)
        {
            // The folder is left as it stands; a missed tidy is tried again.
        }
        return removed;
    }

    private static bool Delete(FileInfo file)
    {
        try
        {
            file.Delete();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The source's drive itself is missing, such as an external drive that is unplugged.
    /// </summary>
    private static bool DriveAway(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(path);
            return !string.IsNullOrEmpty(root) && !Directory.Exists(root);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static Dictionary<string, string>? _sources;

    /// <summary>
    /// The key a file's pictures are kept under: the first twelve hex digits of the hash of
    /// its full path, lower-cased.
    /// </summary>
    private static string Of(string path)
    {
        return Convert.ToHexString(SHA1.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()))).Substring(0, 12);
    }

    private static void Known(string path)
    {
        string key = Of(path);
        lock (SourcesGate)
        {
            Dictionary<string, string> table = Sources();
            if (table.ContainsKey(key))
            {
                return;
            }
            // The table and the file are updated together under the gate, so a key is appended at
            // most once.
            table[key] = Path.GetFullPath(path);
            File.AppendAllText(SourcesFile, key + "\t" + Path.GetFullPath(path) + "\n", Encoding.UTF8);
        }
    }

    private static Dictionary<string, string> Sources()
    {
        if (_sources is not null)
        {
            return _sources;
        }
        Dictionary<string, string> known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string line in File.ReadLines(SourcesFile, Encoding.UTF8))
            {
                int separator = line.IndexOf('\t');
                // Only lines whose tab sits right after a 12-character key are read; anything else
                // is skipped.
                if (separator == 12)
                {
                    known[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
        }
        catch (Exception)
        { }
        // Read once and cached; Known and Tidy change it afterwards only under SourcesGate.
        return _sources = known;
    }

    private readonly unsafe struct NativeScratch<T> : IDisposable where T : unmanaged
    {
        private readonly T* _at;
        private readonly int _length;

        public NativeScratch(int length)
        {
            _length = length;
            _at = (T*)NativeMemory.Alloc((nuint)length, (nuint)sizeof(T));
        }

        public nint Address => (nint)_at;

        public Span<T> Span => new Span<T>(_at, _length);

        public void Dispose()
        {
            NativeMemory.Free(_at);
        }
    }
}
