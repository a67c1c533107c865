using System.Globalization;
using System.Text;

namespace Garmeza.Gui.Media;

/// <summary>
/// A recording's captions: <c>&lt;mp4&gt;.captions</c> next to each other (ADR-0019): the Whisper AI
/// segments the recorder bundle (garmeza_recorder caption &lt;dir&gt;; ADR-0023). Versioned, hand-readable
/// text. Word boundaries point at UTF-8 BYTE offsets so the (Russian etc.) teleprompter chunks like a
/// Lingualeo subtitle - without a UTF-8 decoder in the recorder. As long as no captions file exists the
/// lesson means nothing - never fake timings from text length (ADR-0020).
/// </summary>
/// <param name="Track">ffmpeg stream index (audio) the captions were recognized from; 0 = whatever we'll get.</param>
/// <param name="Language">Recognized by Whisper (e.g. "en"/"ru") - switches the UI locale only.</param>
/// <param name="Lines">Caption lines; the reel cycles them in @onScreenText.</param>
/// <param name="Done">Whether recognition COMPLETED for the recording. It's written progressively per
/// chunk (the op can be killed midway), and the POC can already "take" unfinished sessions - must not
/// put that in SQLite then (ADR-0019/0020).</param>
public sealed record CaptionsFile(int Track, string Language, IReadOnlyList<CaptionsLine> Lines, bool Done = false)
{
    /// <summary>Reads a captions file; null if it doesn't exist or the format is wrong (the caller
    /// treats that like "captions not done yet", ADR-0020).</summary>
    public static CaptionsFile? Read(string path)
    {
        try
        {
            using var reader = new StreamReader(path, new UTF8Encoding(false));
            var header = reader.ReadLine();
            // The check is an ordinal prefix match, so any other header makes the file count as
            // not readable.
            if (header is null || !header.StartsWith("GARMEZA captions 1", StringComparison.Ordinal))
                return null;

            // Without a T entry, Track stays -1. A T value that doesn't parse leaves 0, because
            // TryParse sets its out value to 0 on failure.
            var track = -1;
            var language = "";
            var done = false;
            var lines = new List<(double From, double To, string Text, List<(double From, double To, int ByteStart, int ByteLength)> Words)>();

            string? raw;
            while ((raw = reader.ReadLine()) is not null)
            {
                // Short lines, lines without a space after the tag, and unknown tags are skipped.
                // This lets the reader pass over entries it doesn't recognize.
                if (raw.Length < 2 || raw[1] != ' ') continue;
                var rest = raw[2..];
                switch (raw[0])
                {
                    case 'T':
                        int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out track);
                        break;
                    case 'D':
                        done = rest.Trim() == "1";
                        break;
                    case 'G':
                        language = rest.Trim();
                        break;
                    case 'L':
                    {
                        // The split stops at 3 parts, so the caption text keeps its inner spaces.
                        var p = rest.Split(' ', 3);
                        // A line is skipped if its times don't parse or if its end isn't after its
                        // start. This includes equal times and NaN values.
                        if (p.Length < 2 ||
                            !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var from) ||
                            !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var to) ||
                            !(to > from))
                            break;
                        lines.Add((from, to, p.Length > 2 ? p[2] : "", []));
                        break;
                    }
                    case 'W':
                    {
                        var p = rest.Split(' ');
                        if (lines.Count == 0 || p.Length < 4) break;
                        if (!double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var wfrom) ||
                            !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var wto) ||
                            !int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var off) ||
                            !int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var len))
                            break;
                        // W entries always belong to the most recent L line kept so far. W entries
                        // before any L line are ignored.
                        lines[^1].Words.Add((wfrom, wto, off, len));
                        break;
                    }
                }
            }

            return new CaptionsFile(track, language,
                Lines: [.. lines.Select(line =>
                {
                    var bytes = Encoding.UTF8.GetBytes(line.Text);
                    // A word as CHARACTER range within the (UTF-16) line text: ByteStart/ByteLength - UTF-8 offsets.
                    var words = new List<SpeechWord>();
                    foreach (var (wfrom, wto, off, len) in line.Words)
                    {
                        // Word ranges outside the line's UTF-8 bytes are dropped. The byte offsets
                        // become character indices. For example, in "Привет мир" the word "мир"
                        // has ByteStart 13 (12 bytes for "Привет" plus 1 for the space) and
                        // ByteLength 6, which gives Start 7 and Length 3.
                        if (off < 0 || len <= 0 || off + len > bytes.Length) continue;
                        words.Add(new SpeechWord(wfrom, wto,
                            Encoding.UTF8.GetCharCount(bytes, 0, off),
                            Encoding.UTF8.GetCharCount(bytes, off, len)));
                    }
                    return new CaptionsLine(line.From, line.To, line.Text, words);
                }).OrderBy(line => line.From)]) { Done = done };
        }
        catch (Exception) // File's locked mid-write / format's torn - as if recognition isn't done
        {
            return null;
        }
    }

    /// <summary>Atomic write (.part → rename) so the reader never sees it mid-write.</summary>
    public bool Write(string path)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append("GARMEZA captions 1").Append('\n');
            sb.Append("T ").Append(Track.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // The D entry is written only when Done is true. Read treats a missing D entry as not
            // done.
            if (Done) sb.Append("D 1\n");
            if (Language.Length > 0) sb.Append("G ").Append(Language).Append('\n');
            foreach (var line in Lines)
            {
                // Each replacement swaps one character for one, so the text keeps its length and
                // word ranges stay valid against it.
                var text = line.Text.Replace('\n', ' ').Replace('\r', ' '); // so the words fit the same line
                // The "0.000" format keeps times to the millisecond with a '.' separator in every
                // culture. This matches the invariant parsing in Read.
                sb.Append(FormattableString.Invariant($"L {line.From:0.000} {line.To:0.000} ")).Append(text).Append('\n');
                foreach (var w in line.Words)
                {
                    if (w.Start < 0 || w.Length <= 0 || w.Start + w.Length > text.Length) continue;
                    // This converts the character range back to UTF-8 bytes, so Read can rebuild
                    // the same range. For example, Start 7 and Length 3 in "Привет мир" become
                    // bytes 13 and 6.
                    var byteStart = Encoding.UTF8.GetByteCount(text.AsSpan(0, w.Start));
                    var byteLen = Encoding.UTF8.GetByteCount(text.AsSpan(w.Start, w.Length));
                    sb.Append(FormattableString.Invariant($"W {w.From:0.000} {w.To:0.000} {byteStart} {byteLen}")).Append('\n');
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".part";
            File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
            // With overwrite, an existing captions file is replaced in a single rename, so Read
            // sees either the old file or the new one.
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Current line (for the time-line progress) for position `at`; null if nothing.</summary>
    public CaptionsLine? LineAt(double at)
    {
        CaptionsLine? current = null;
        foreach (var line in Lines)
        {
            // This relies on Lines being sorted by From, as Read sorts them. Once a line starts
            // after `at`, no later line can match. If lines overlap, the last one that covers `at`
            // wins.
            if (line.From > at) break;
            // To is exclusive. At exactly line.To, that line no longer counts as current.
            if (at < line.To) current = line;
        }
        return current;
    }
}
