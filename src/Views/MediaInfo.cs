using System.IO;
using System.Text;

namespace Garmeza.Gui.Views;

/// <summary>
/// Opens a video's header and reads its real display dimensions and frame
/// rate.
/// </summary>
public static class MediaInfo
{
    /// <summary>
    /// Keys are "path|version", so a file rewritten under a new version is probed afresh; a failed
    /// probe is cached as null and is not retried for that version.
    /// </summary>
    private static readonly Dictionary<string, MediaDetails?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    /// <summary>
    /// Probed headers by file version, cheaply: only what <see cref="GetAsync"/>
    /// has already found this session, never any disk.
    /// </summary>
    public static bool TryKnown(string path, long version, out MediaDetails? details)
    {
        lock (Gate) return Cache.TryGetValue($"{path}|{version}", out details);
    }

    /// <summary>
    /// Probes in the background. Nothing is cached for a probe nobody wants
    /// any more.
    /// </summary>
    public static Task<MediaDetails?> GetAsync(string path, long version, CancellationToken cancel)
    {
        string key = $"{path}|{version}";
        lock (Gate)
            if (Cache.TryGetValue(key, out var cached))
                return Task.FromResult(cached);
        // Passing the token to Task.Run means a token already cancelled before the work starts
        // yields a cancelled task instead of a probe.
        return Task.Run<MediaDetails?>(() =>
        {
            MediaDetails? details = null;
            try { details = Read(path); }
            catch
            {
                // A reader that fails must not surface as an unobserved
                // exception.
            }
            // A cancelled probe still returns its result to the caller but leaves the cache
            // untouched, so a later request probes again.
            if (!cancel.IsCancellationRequested)
                lock (Gate) Cache[key] = details;
            return details;
        }, cancel);
    }

    /// <summary>Probes on the calling thread.</summary>
    public static MediaDetails? Read(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp4" => ReadMp4(path),
        ".png" => ReadPng(path) is { } png ? png with { Hdr = Thumbnails.IsHdrPng(path) } : null,
        ".jpg" or ".jpeg" => ReadJpeg(path),
        ".jxr" => ReadJpegXr(path) is { } jxr ? jxr with { Hdr = true } : null,
        // Anything else the program can open is probed by its clip reader;
        // a non-media file is simply no MediaDetails.
        _ => ReadOther(path),
    };

    // Files the program can open that are neither an MP4 nor an image,
    // probed by the clip reader, dimensions and all.
    private static MediaDetails? ReadOther(string path)
    {
        if (!Settings.FileKinds.CanOpen(path)) return null;
        var clip = Media.Clips.Probe(path, out _, out _);
        if (clip is null) return null;
        var c = clip.Value;
        return c.Still
            ? new MediaDetails(c.Width, c.Height, 0, TimeSpan.Zero, "", false, false)
            : new MediaDetails(
                c.Width,
                c.Height, c.Fps, c.Duration, c.CodecToken, c.Hdr, c.TenBit, c.AudioTracks);
    }

    private sealed class Track
    {
        public int Width, Height;
        public uint Timescale;
        public ulong Ticks;
        public bool Hdr, TenBit;
        public string Handler = "", Name = "", Codec = "";
        public readonly SortedDictionary<uint, ulong> Deltas = [];
    }

    private static MediaDetails? ReadMp4(string path)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        uint movieTimescale = 0;
        ulong movieDuration = 0;
        var tracks = new List<Track>();
        // Only <c>mvhd</c> and <c>trak</c> boxes directly inside <c>moov</c>
        // are read.
        Walk(f, 0, f.Length, (type, start, end) =>
        {
            if (type == "moov")
                Walk(f, start, end, (inner, innerStart, innerEnd) =>
                {
                    if (inner == "mvhd")
                    {
                        // mvhd version 0 keeps timescale and duration as 32-bit fields at +12 and
                        // +16; version 1 widens the times to 64 bits, moving the timescale to +20
                        // and the duration to +24.
                        var head = ReadBytes(f, innerStart, (int)Math.Min(32, innerEnd - innerStart));
                        byte version = head[0];
                        if (version == 0 && head.Length >= 20)
                            (movieTimescale, movieDuration) = (BE32(head, 12), BE32(head, 16));
                        else if (version == 1 && head.Length >= 32)
                            (movieTimescale, movieDuration) = (BE32(head, 20), BE64(head, 24));
                    }
                    else if (inner == "trak")
                    {
                        var t = new Track();
                        ReadTrack(f, innerStart, innerEnd, t);
                        tracks.Add(t);
                    }
                });
        });
        // The first track that has a picture's dimensions.
        var video = tracks.Find(t => t.Width > 0 && t.Height > 0);
        // A file whose tracks all lack tkhd dimensions reports nothing, even when it holds sound.
        if (video is null) return null;

        uint bestDelta = 0;
        ulong bestCoverage = 0;
        // Highest coverage wins: the sample delta that covers the most
        // samples gives the frame rate.
        foreach (var (delta, coverage) in video.Deltas)
            if (coverage > bestCoverage)
            {
                bestCoverage = coverage;
                bestDelta = delta;
            }
        // Worked example: a 90000 timescale with a delta of 3000 covering most samples gives 30
        // fps; a delta of 1501 gives about 59.96.
        double fps = bestDelta > 0 && video.Timescale > 0
            ? video.Timescale / (double)bestDelta : 0;
        // The movie header's duration is preferred; the video track's summed stts ticks are the
        // fallback, and zero results only when neither has a timescale.
        var duration = movieTimescale > 0
            ? TimeSpan.FromSeconds(movieDuration / (double)movieTimescale)
            : video.Timescale > 0
            ? TimeSpan.FromSeconds(video.Ticks / (double)video.Timescale)
            : TimeSpan.Zero;
        // Sound tracks, except the program's own narration track.
        int audioTracks = tracks.FindAll(track =>
            track.Handler == "soun" && track.Name != "GARMEZA Voice").Count;
        return new MediaDetails(
            video.Width, video.Height, fps, duration, video.Codec, video.Hdr, video.TenBit,
            audioTracks);
    }

    /// <summary>
    /// One <c>trak</c>'s dimensions, timing, and HDR signalling — plain boxes
    /// in the order encoders write them, <c>stbl</c> (and the codec boxes
    /// inside its sample description) found only by descending <c>mdia</c>
    /// and <c>minf</c>.
    /// </summary>
    private static void ReadTrack(FileStream f, long start, long end, Track t)
    {
        Walk(f, start, end, (type, boxStart, boxEnd) =>
        {
            if (type == "tkhd")
            {
                // <c>tkhd</c>: the display dimensions are the last 8 bytes,
                // 16.16 fixed point, and their offset depends on the version.
                var head = ReadBytes(f, boxStart, (int)Math.Min(96, boxEnd - boxStart));
                // The version 1 header's four 64-bit time fields push the width from +76 to +88,
                // counting from the version byte.
                int off = head[0] == 1 ? 88 : 76;
                if (head.Length >= off + 8)
                {
                    // Shifting right by 16 drops the fractional half of the 16.16 value, so 1920.5
                    // reads as 1920.
                    t.Width = (int)(BE32(head, off) >> 16);
                    t.Height = (int)(BE32(head, off + 4) >> 16);
                }
            }
            else if (type == "mdia")
                Walk(f, boxStart, boxEnd, (inner, innerStart, innerEnd) =>
                {
                    if (inner == "mdhd")
                    {
                        // <c>mdhd</c>: the track's own frame-counting timebase.
                        var head = ReadBytes(f, innerStart, (int)Math.Min(32, innerEnd - innerStart));
                        // mdhd version 1 widens the creation and modification times, moving the
                        // timescale from +12 to +20; a header too short for either leaves zero,
                        // which disables fps and tick duration.
                        t.Timescale = head[0] == 1 && head.Length >= 24
                            ? BE32(head, 20) : head.Length >= 16 ? BE32(head, 12) : 0;
                    }
                    else if (inner == "hdlr")
                    {
                        var head = ReadBytes(f, innerStart, (int)Math.Min(88, innerEnd - innerStart));
                        if (head.Length >= 12)
                        {
                            t.Handler = Encoding.ASCII.GetString(head, 8, 4);
                            // The track's name runs to the first zero byte.
                            var tail = head.AsSpan(Math.Min(24, head.Length));
                            int nul = tail.IndexOf((byte)0);
                            t.Name = Encoding.ASCII.GetString(nul < 0 ? tail : tail[..nul]);
                        }
                    }
                    else if (inner == "minf")
                        Walk(f, innerStart, innerEnd, (deep, deepStart, deepEnd) =>
                        {
                            if (deep == "stbl")
                                Walk(f, deepStart, deepEnd, (table, tableStart, tableEnd) =>
                                {
                                    if (table == "stts") ReadTimes(f, tableStart, tableEnd, t);
                                    else if (table == "stsd") ReadEntry(f, tableStart, tableEnd, t);
                                });
                        });
                });
        });
    }

    /// <summary>The first sample <i>entry</i> of an <c>stsd</c> — not merely
    /// the first codec box in its region: a second entry's own codec box must
    /// not become the track's answer.</summary>
    private static void ReadEntry(FileStream f, long start, long end, Track t)
    {
        // Only a track with a picture has a visual sample entry to read.
        if (t.Width <= 0 || t.Height <= 0) return;
        bool first = true;
        // The first 8 bytes of stsd are version/flags and the entry count; the entries follow.
        Walk(f, start + 8, end, (_, entryStart, entryEnd) =>
        {
            if (!first) return;
            first = false;
            // VisualSampleEntry's own fields run to +78: six reserved bytes,
            // the data-reference index, pre_defined/reserved, three
            // pre_defined, width, height, two resolutions, a reserved 4,
            // frame_count, compressorname(32), depth, and -1. The codec
            // boxes follow.
            Walk(f, entryStart + 78, entryEnd, (child, childStart, childEnd) =>
            {
                var head = ReadBytes(f, childStart, (int)Math.Min(24, childEnd - childStart));
                switch (child)
                {
                    case "avcC":
                        t.Codec = "h264";
                        break;
                    case "hvcC":
                        // configuration(1) · profile/tier/level(12) ·
                        // min_spatial_segmentation(2) · parallelism(1) ·
                        // 000000 + chroma_format_idc(1) ·
                        // 00000 + bit_depth_luma_minus8(3) @+17.
                        if (head.Length >= 23)
                        {
                            t.Codec = "hevc";
                            // bit_depth_luma_minus8 of 2 or more means 10 bits or deeper luma.
                            t.TenBit = (head[17] & 0x07) >= 2;
                        }
                        break;
                    case "av1C":
                        // 1·7 version, 3+5 profile/level, 1 tier, 1
                        // high_bitdepth, 1 twelve_bit @+2.
                        if (head.Length >= 4)
                        {
                            t.Codec = "av1";
                            // Bit 6 of the third byte is high_bitdepth, set for 10-bit and 12-bit
                            // streams alike.
                            t.TenBit = (head[2] >> 6 & 1) != 0;
                        }
                        break;
                    case "colr":
                        // An 'nclx' colr's transfer function at +6 is directly
                        // HDR when it is PQ (16) or HLG (18).
                        if (head.Length >= 11 && Encoding.ASCII.GetString(head, 0, 4) == "nclx")
                        {
                            int transfer = head[6] << 8 | head[7];
                            t.Hdr = transfer is 16 or 18;
                        }
                        break;
                }
            });
        });
    }

    /// <summary>Folds an <c>stts</c> table's runs into the frame-rate
    /// histogram (highest coverage then wins) and the total tick time.</summary>
    private static void ReadTimes(FileStream f, long start, long end, Track t)
    {
        // Each run is 8 bytes, so the entry count is multiplied by 8; a table claiming more than
        // its box holds is ignored entirely.
        long count = BE32(ReadBytes(f, start, 8), 4) * 8L;
        if (start + 8 + count > end) return;
        // At most 1 MiB of runs, 131072 entries, is folded; longer tables count only their opening
        // runs in ticks and in the histogram.
        var runs = ReadBytes(f, start + 8, (int)Math.Min(count, 1 << 20));
        for (int i = 0; i + 8 <= runs.Length; i += 8)
        {
            uint run = BE32(runs, i), delta = BE32(runs, i + 4);
            t.Ticks += (ulong)run * delta;
            // Zero deltas add ticks but are kept out of the histogram, so they can never be chosen
            // as the frame interval.
            if (delta > 0) t.Deltas[delta] = t.Deltas.GetValueOrDefault(delta) + run;
        }
    }

    /// <summary>
    /// Reads an MP4's box sizes without ever decoding data. Visits every box
    /// of the level it is called on; a box that claims to run past its
    /// parent is cut off at the parent's end. Every read is issued at an
    /// absolute offset.
    /// </summary>
    private static void Walk(FileStream f, long start, long end, Action<string, long, long> visit)
    {
        long offset = start;
        var head = new byte[16];
        while (offset + 8 <= end)
        {
            f.Position = offset;
            if (f.Read(head, 0, 8) < 8) return;
            long size = BE32(head, 0);
            string type = Encoding.ASCII.GetString(head, 4, 4);
            long body = offset + 8;
            // A size of 1 means a 64-bit size follows the type, and the body starts 16 bytes in
            // instead of 8.
            if (size == 1)
            {
                if (f.Read(head, 8, 8) < 8) return;
                size = (long)BE64(head, 8);
                body = offset + 16;
            }
            else if (size == 0)
                size = end - offset;
            // Sizes under 8, including a 64-bit size too large to fit a long, stop the walk, so a
            // corrupt box cannot make the loop stand still or go backwards.
            if (size < 8) return;
            visit(type, body, Math.Min(end, offset + size));
            offset += size;
        }
    }

    private static byte[] ReadBytes(FileStream f, long at, int count)
    {
        var data = new byte[Math.Max(0, count)];
        f.Position = at;
        int read = 0;
        while (read < data.Length)
        {
            int n = f.Read(data, read, data.Length - read);
            if (n <= 0) break;
            read += n;
        }
        // A short read returns only the bytes that arrived, so every caller checks the length
        // before indexing.
        return read == data.Length ? data : data[..read];
    }

    private static uint BE32(byte[] bytes, int at)
        => (uint)bytes[at] << 24 | (uint)bytes[at + 1] << 16 | (uint)bytes[at + 2] << 8 | bytes[at + 3];

    private static ulong BE64(byte[] bytes, int at) => (ulong)BE32(bytes, at) << 32 | BE32(bytes, at + 4);

    private static MediaDetails? ReadPng(string path)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var head = ReadBytes(f, 0, 24);
        // Checks the signature's first two bytes and the "I" of the IHDR chunk type, whose
        // big-endian width and height sit at +16 and +20.
        return head.Length >= 24 && head[0] == 0x89 && head[1] == 0x50 && head[12] == 'I'
            ? new MediaDetails(
                (int)BE32(head, 16), (int)BE32(head, 20),
                // A still has no timing: fields meaning video keep their
                // neutral values.
                0, TimeSpan.Zero, "", false, false)
            : null;
    }

    /// <summary>
    /// A JPEG XR still's own display size — the little-endian header and the
    /// first IFD's <c>0xBC80</c>/<c>0xBC81</c> entries, never a scan of the
    /// file's bytes for the tags.
    /// </summary>
    private static MediaDetails? ReadJpegXr(string path)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var head = ReadBytes(f, 0, 8);
        if (head.Length < 8 || head[0] != 'I' || head[1] != 'I' || head[2] != 0xBC) return null;
        long offset = LE32(head, 4);
        var count = ReadBytes(f, offset, 2);
        if (count.Length < 2) return null;
        // Each IFD entry is 12 bytes: tag(2), type(2), count(4), value or offset(4).
        var entries = ReadBytes(f, offset + 2, LE16(count, 0) * 12);
        int width = 0, height = 0;
        for (int i = 0; i + 12 <= entries.Length; i += 12)
        {
            int tag = LE16(entries, i);
            if (tag == 0xBC80) width = (int)Value(f, entries, i);
            else if (tag == 0xBC81) height = (int)Value(f, entries, i);
        }
        return width > 0 && height > 0
            ? new MediaDetails(width, height, 0, TimeSpan.Zero, "", false, false)
            : null;
    }

    /// <summary>A little-endian IFD entry's value: inline in the 4 bytes
    /// after its count when it fits, otherwise at its offset in the file.</summary>
    private static uint Value(FileStream f, byte[] entries, int at)
    {
        int type = LE16(entries, at + 2);
        // Field types 1, 2, 6, 7 are one byte wide, 3 and 8 two bytes, all others are read as
        // four.
        int width = type is 1 or 2 or 6 or 7 ? 1 : type is 3 or 8 ? 2 : 4;
        uint count = LE32(entries, at + 4);
        var data = width * (long)count <= 4
            ? entries[(at + 8)..(at + 12)]
            : ReadBytes(f, LE32(entries, at + 8), width);
        if (data.Length < width) return 0;
        return width switch { 1 => data[0], 2 => (uint)LE16(data, 0), _ => LE32(data, 0) };
    }

    private static int LE16(byte[] bytes, int at) => bytes[at] | bytes[at + 1] << 8;

    private static uint LE32(byte[] bytes, int at)
        => (uint)(bytes[at] | bytes[at + 1] << 8 | bytes[at + 2] << 16 | bytes[at + 3] << 24);

    private static MediaDetails? ReadJpeg(string path)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var head = ReadBytes(f, 0, 2);
        if (head.Length < 2 || head[0] != 0xFF || head[1] != 0xD8) return null;
        long offset = 2;
        var marker = new byte[9];
        bool hdr = false;
        // Each segment is the 0xFF marker, its code, and a big-endian length that counts itself
        // but not the marker; a stray byte where a marker belongs gives no result.
        while (offset + 4 < f.Length)
        {
            f.Position = offset;
            if (f.Read(marker, 0, 4) < 4 || marker[0] != 0xFF) return null;
            byte code = marker[1];
            int length = marker[2] << 8 | marker[3];
            // The gain map's metadata rides in APP1 ahead of the picture data,
            // so it's found before the frame header ends the scan.
            if (code == 0xE1 && !hdr && length > 2)
            {
                var body = ReadBytes(f, offset + 4, length - 2);
                hdr = Encoding.Latin1.GetString(body).Contains("hdrgm:", StringComparison.Ordinal);
            }
            // Start-of-frame markers live at 0xFFC0–0xFFCF, excluding the
            // three markers in that range that aren't frames.
            if (code is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                var sof = ReadBytes(f, offset + 4, 5);
                if (sof.Length < 5) return null;
                // The frame header holds precision(1), then height, then width, each 16 bits
                // big-endian.
                int tall = sof[1] << 8 | sof[2];
                int wide = sof[3] << 8 | sof[4];
                return new MediaDetails(wide, tall, 0, TimeSpan.Zero, "", hdr, false);
            }
            // Standalone markers without a length field are not special-cased; the walk assumes
            // every marker before the frame header carries one.
            offset += 2 + length;
        }
        return null;
    }
}
