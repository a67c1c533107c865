using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Media;
using static Garmeza.Gui.Platform;

namespace Garmeza.Gui.Views;

/// <summary>A finished edit — every clip, line and mark — saved beside the recordings between sittings, so
/// that reopening a recording can offer the place it was left.
///
/// The list is JSON in a folder of its own rather than beside each recording, so nothing is written into the
/// folder the files came from. One file per source, named for the source's path. What JSON cannot carry
/// directly — <c>PressesPlace</c>'s fields, a <c>Rect</c> — is written out by hand beside the records. Deleting
/// files in the folder is serialised by a lock, and the stamps of the sources say when a file has moved on
/// underneath, so such an edit is dropped rather than opened over a changed recording.</summary>
public static class KeptEdits
{
    /// <summary>Whether saving the place an edit is left is switched on.</summary>
    public static bool Enabled { get; } = true;

    /// <summary>Where saved edits live, beside the in-progress list rather than inside any recording.</summary>
    public static string Folder { get; } = Path.Combine(KnownFolders.Local, "edits");

    /// <summary>Serialises deleting files in the folder against each other.</summary>
    private static readonly object Writing = new();

    /// <summary>Where a kept edit's copied pictures are kept, beside the edits.</summary>
    public static string PicturesFolder { get; } = Path.Combine(Folder, "pictures");

    /// <summary>A marker naming the edit that is open, beside the edits it names: the player clears it when
    /// one ends, and a crash leaves it behind.</summary>
    private static string OpenMarker => Path.Combine(Folder, "open.txt");

    /// <summary>The swept temporaries, whose pictures a kept edit copies before they go.</summary>
    public static string SweptFolder { get; } = ExportCard.TemporaryFolder;

    /// <summary>The file an edit of that source lives in, found from the source's path alone. One file per
    /// source: reopening the same recording finds its own edit, and two recordings never share one.</summary>
    public static string FileFor(string path)
    {
        // Uppercasing before hashing makes paths that differ only in capitalisation share one
        // file, matching the case-blind comparisons in Read and Forget.
        string full = Named(Path.GetFullPath(path));
        // Only the first 24 hex characters (96 bits) of the SHA-256 digest are kept. That keeps
        // the name short while making a clash between two sources unlikely.
        string digest = Convert
            .ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..24];
        return Path.Combine(Folder, digest + ".json");
    }

    /// <summary>How a source is named for <see cref="FileFor"/>. Capitalisation is not in it.</summary>
    private static string Named(string full) => full.ToUpperInvariant();

    /// <summary>The kept edit of a source, or null when it has none. A file that does not read, that claims
    /// another source's name, or whose recording has been changed since is no answer.</summary>
    public static KeptEdit? Read(string path)
    {
        // Any path or disc failure below reads as "no kept edit" rather than stopping the
        // recording from opening.
        try
        {
            string file = FileFor(path);
            if (!File.Exists(file))
            {
                return null;
            }
            // FromJson never hands back an edit with no paths, so Paths[0] below always exists.
            var edit = FromJson(File.ReadAllText(file), out var stamps);
            if (edit == null)
            {
                return null;
            }
            // Three tests, any of which drops the file. The first source must be this one. There
            // must be one saved stamp per source. Every source's size and write time must match
            // what was saved. A source that is now missing gives a null stamp and fails the match.
            if (!string.Equals(Path.GetFullPath(edit.Paths[0]), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)
                || edit.Paths.Count != stamps.Count
                || edit.Paths.Select(Stamp).Zip(stamps).Any(pair => pair.First is not { } stamp || stamp != pair.Second))
            {
                // The stale file is deleted as well as refused, so the next open does not weigh it
                // again.
                Forget(path);
                return null;
            }
            return edit;
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Takes the kept edit of a source out of the folder, and the open marker with it when the marker
    /// names that source.</summary>
    public static bool Forget(string path)
    {
        // Deleting the edit and clearing the marker happen under one lock, so a PutDown or another
        // Forget cannot run between the two steps.
        lock (Writing)
        {
            try
            {
                // File.Delete does not throw when the file is already gone, so forgetting an edit
                // that was never kept still returns true.
                File.Delete(FileFor(path));
                // The marker outlives the edit naming it.
                if (OpenPath() is { } open && string.Equals(open, path, StringComparison.OrdinalIgnoreCase))
                {
                    // The marker is cleared only when it names this source; a marker naming
                    // another recording is left alone.
                    File.Delete(OpenMarker);
                }
                return true;
            }
            catch (Exception error)
                when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return false;
            }
        }
    }

    /// <summary>Keeps an edit in the file of its first source, beside every source's stamp, its swept
    /// pictures copied to keep, and marks that source as the one open. False when it could not be
    /// written or a source is missing.</summary>
    public static bool Write(KeptEdit edit)
    {
        lock (Writing)
        {
            try
            {
                var stamps = edit.Paths.Select(Stamp).ToList();
                if (stamps.Any(stamp => stamp is null))
                {
                    return false;
                }
                string file = FileFor(edit.Paths[0]);
                Directory.CreateDirectory(Folder);
                // Written whole under ".part" first, so the file's own name never holds half an edit.
                File.WriteAllText(file + ".part", ToJson(edit, stamps.Select(stamp => stamp!.Value).ToList(), KeepPicture));
                File.Move(file + ".part", file, overwrite: true);
                File.WriteAllText(OpenMarker, edit.Paths[0]);
                return true;
            }
            catch (Exception error)
                when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return false;
            }
        }
    }

    /// <summary>Follows sources that were moved or renamed: an edit kept under a source's old path is
    /// kept under its new one and names it there, and so does the open marker.</summary>
    public static void Moved(IReadOnlyList<(string Old, string New)> moved)
    {
        lock (Writing)
        {
            foreach (var (old, now) in moved)
            {
                try
                {
                    string from = FileFor(old);
                    if (!File.Exists(from) || FromJson(File.ReadAllText(from), out var stamps) is not { } edit)
                    {
                        continue;
                    }
                    var paths = edit.Paths.Select(path => string.Equals(path, old, StringComparison.OrdinalIgnoreCase) ? now : path).ToList();
                    File.WriteAllText(FileFor(now), ToJson(edit with { Paths = paths }, stamps));
                    File.Delete(from);
                    if (OpenPath() is { } open && string.Equals(open, old, StringComparison.OrdinalIgnoreCase))
                    {
                        File.WriteAllText(OpenMarker, now);
                    }
                }
                catch (Exception error)
                    when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    // The edit stays under the old name, where the moved source no longer finds it.
                }
            }
        }
    }

    /// <summary>Takes the open marker down when it names this source.</summary>
    public static void PutDown(string path)
    {
        // This takes the same lock as Forget, so the marker is read and deleted without another
        // delete running between the two steps.
        lock (Writing)
        {
            try
            {
                if (OpenPath() is { } open && string.Equals(open, path, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(OpenMarker);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Left behind.
            }
        }
    }

    /// <summary>The recording the edit open in the folder belongs to, read from the marker — null has none.</summary>
    public static string? OpenPath()
    {
        try
        {
            // A missing marker and an empty or whitespace-only one both come out as null.
            string open = File.Exists(OpenMarker) ? File.ReadAllText(OpenMarker).Trim() : "";
            return open.Length > 0 ? open : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null; // unread, so not named
        }
    }

    /// <summary>Removes the edits that no longer hold anything for whoever reads them: a file whose source
    /// was deleted since it was kept, and the oldest ones once there are too many saved. Pictures no
    /// remaining edit names go too.</summary>
    public static void Tidy()
    {
        try
        {
            // With no folder there is nothing saved to tidy, and the folder is not created here.
            if (!Directory.Exists(Folder))
            {
                return;
            }

            var one = new List<(string File, DateTime Saved, IReadOnlyList<string> Pictures)>();
            foreach (string file in Directory.EnumerateFiles(Folder, "*.json"))
            {
                KeptEdit? edit = null;
                try
                {
                    // The stamps are not needed here; only whether the first source is gone
                    // decides deletion.
                    edit = FromJson(File.ReadAllText(file), out _);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                if (edit == null)
                {
                    continue; // unread: keeping it now means the next tidying reads it again
                }
                // An edit is removed only when Gone is sure its first source was deleted. A source
                // that merely cannot be reached keeps its edit.
                if (Gone(edit.Paths[0]))
                {
                    TryDelete(file);
                    continue;
                }
                // The file's own write time ranks it for the cap below, and its picture names are
                // collected for the picture sweep.
                one.Add((file, File.GetLastWriteTimeUtc(file), PicturesOf(edit.Cut).ToList()));
            }

            // The 200 most recently written edits survive and every older one is deleted. Removing
            // them from the list also lets their pictures go in the sweep that follows.
            foreach (var old in one.OrderByDescending(one => one.Saved).Skip(200).ToList())
            {
                TryDelete(old.File);
                one.Remove(old);
            }

            // And the pictures no kept edit names any more.
            if (Directory.Exists(PicturesFolder))
            {
                // Paths are compared in full form with the platform's comparer, so the same
                // picture written two ways still counts as named.
                var kept = new HashSet<string>(
                    one.SelectMany(one => one.Pictures).Select(Path.GetFullPath),
                    Platform.PathComparer);
                // Only files directly in the pictures folder are looked at. Leftover ".part" files
                // are never named by an edit, so they are swept too.
                foreach (string picture in Directory.EnumerateFiles(PicturesFolder))
                {
                    if (!kept.Contains(Path.GetFullPath(picture)))
                    {
                        TryDelete(picture);
                    }
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A tidy left behind costs its disc space and nothing else.
        }
    }

    /// <summary>
    /// Any file that cannot be deleted is left where it is; tidying never stops because one delete
    /// failed.
    /// </summary>
    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Kept, and named again the next time the folder is tidied.
        }
    }

    /// <summary>Whether the recording an edit knocks down is gone for good. A file on disk says no. A missing
    /// file in a folder that is there and holds other things was deleted; a folder that is gone or empty may
    /// be a drive that is absent, and the edit waits for the recording's return.</summary>
    internal static bool Gone(string path)
    {
        // A recording still on disk is never gone, whatever else is true of its folder.
        if (File.Exists(path))
        {
            return false;
        }
        try
        {
            string? folder = Path.GetDirectoryName(path);
            // A folder that exists and still holds entries shows the drive is present, so the
            // missing file was really deleted. A missing or empty folder says nothing sure, and
            // the edit is kept.
            return folder is { Length: > 0 }
                && Directory.Exists(folder)
                && Directory.EnumerateFileSystemEntries(folder).Any();
        }
        catch (Exception error) when (error is
            ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false; // unsure, so not taken
        }
    }

    /// <summary>Every picture copy a cut names, for judging it kept.</summary>
    public static IEnumerable<string> PicturesOf(CutState cut)
    {
        // The main pieces are searched along with every piece on the overlay and under lines; null
        // line lists count as empty. Pieces without a picture are skipped.
        return cut.Pieces.Concat((cut.Lines ?? []).Concat(cut.Under ?? []).SelectMany(line => line.Pieces))
            .Select(piece => piece.Picture)
            .OfType<string>();
    }

    /// <summary>How "have the files done visibly no more" is judged — the byte count and the timestamp of the
    /// newest writing, which a save that changed nothing of the file leaves exactly as found. Null with the
    /// file missing, which is rejected: an edit of a source nobody can find reads as nobody's answer.</summary>
    private static (long Bytes, long Written)? Stamp(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                return null;
            }
            // The size and the UTC write time in ticks together form the stamp that ToJson saves
            // and Read compares.
            return (file.Length, file.LastWriteTimeUtc.Ticks);
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Where a kept copy of <paramref name="path"/> is to be had — the path itself unless it is a
    /// file among the swept temporaries, and then a copy under <see cref="PicturesFolder"/> named for the
    /// hash of its full path alongside its own name, made once and left standing.</summary>
    private static string KeepPicture(string path)
    {
        // A trailing separator is appended so that only files inside the swept folder match. A
        // sibling whose name merely begins the same way does not.
        string from = Path.TrimEndingDirectorySeparator(Path.GetFullPath(SweptFolder)) + Path.DirectorySeparatorChar;
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path; // no name a file could be asked for by
        }
        // Pictures outside the swept temporaries, or ones that no longer exist, keep their own
        // path and are not copied.
        if (!full.StartsWith(from, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        {
            return path;
        }
        // The 12-hex digest of the uppercased full path keeps copies of same-named files from
        // different folders apart. Keeping the file's own name makes the copy recognisable.
        string digest = Convert
            .ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Named(full))))[..12];
        string kept = Path.Combine(PicturesFolder, digest + "-" + Path.GetFileName(full));
        try
        {
            // An existing copy is reused rather than copied again, so saving the same edit twice
            // costs one copy.
            if (!File.Exists(kept))
            {
                Directory.CreateDirectory(PicturesFolder);
                // The copy goes to a ".part" name first and is then moved into place. The final
                // name therefore only ever holds a whole file, and a crash mid-copy leaves only a
                // ".part" for Tidy to clear.
                File.Copy(full, kept + ".part", overwrite: true);
                File.Move(kept + ".part", kept, overwrite: true);
            }
            return kept;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // When the copy fails the original path is kept, so the edit still points somewhere.
            return path; // the temporaries it names may still be there
        }
    }

    /// <summary>An edit as the file holds it: the saved stamps of the sources beside its cut.</summary>
    public static string ToJson(KeptEdit edit, IReadOnlyList<(long Bytes, long Written)> stamps, Func<string, string>? picture = null)
    {
        // With no mapping given, picture paths are written exactly as they stand.
        picture ??= path => path;
        using var stream = new MemoryStream();
        using var w = new Utf8JsonWriter(stream);
        w.WriteStartObject();
        // Reading accepts version 1 only; a change to this layout that old readers cannot follow
        // needs a new number.
        w.WriteNumber("version", 1);
        // Dates are written as round-trip ("O") UTC text, so FromJson reads back the same instant
        // whatever the culture.
        w.WriteString("saved", edit.Saved.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        w.WriteStartArray("files");
        for (int i = 0; i < edit.Paths.Count; i++)
        {
            w.WriteStartObject();
            w.WriteString("path", edit.Paths[i]);
            // A source with no stamp supplied is saved as 0 bytes written at tick 0. Read will
            // then find its stamp does not match and drop the edit.
            w.WriteNumber("bytes", i < stamps.Count ? stamps[i].Bytes : 0);
            w.WriteNumber("written", i < stamps.Count ? stamps[i].Written : 0);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("eyes");
        foreach (bool eye in edit.Eyes)
        {
            w.WriteBooleanValue(eye);
        }
        w.WriteEndArray();
        var edited = edit.LaneTracks;
        // The "lanes" property is written only when there are some, and FromJson reads its absence
        // as null.
        if (edited is { Length: > 0 })
        {
            w.WriteStartArray("lanes");
            foreach (int track in edited)
            {
                w.WriteNumberValue(track);
            }
            w.WriteEndArray();
        }
        // The "exported" object is written only with a value. FromJson restores it only when both
        // "at" and a non-empty "path" are present.
        if (edit.Exported is (var when, var shared))
        {
            w.WriteStartObject("exported");
            w.WriteString("at", when.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            w.WriteString("path", shared);
            w.WriteEndObject();
        }
        // The range is always written, as either a two-number array or null.
        w.WritePropertyName("range");
        if (edit.Range is (var from, var length))
        {
            Pair(w, from, length);
        }
        else
        {
            w.WriteNullValue();
        }
        w.WritePropertyName("cut");
        WriteCut(w, edit.Cut, picture);
        w.WriteEndObject();
        w.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Reads an edit back, or null when it is not one this build asks of a file (a newer build's
    /// file is not taken apart). The saved stamps of its sources come back beside it, to be weighed against
    /// the files as they stand before the edit opens — the edit's own <see cref="KeptEdit.Saved"/> is the
    /// stamp of the file itself and is read back for the player's information.</summary>
    public static KeptEdit? FromJson(string json, out IReadOnlyList<(long Bytes, long Written)> stamps)
    {
        // Stamps stay empty unless the whole edit reads, so a failed read never hands back stamps
        // of its own.
        stamps = Array.Empty<(long, long)>();
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A file with a different version, or with no version, is refused whole rather than
            // read field by field.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out var version)
                || version.GetInt32() != 1)
            {
                return null;
            }
            var paths = new List<string>();
            var saved = new List<(long, long)>();
            foreach (var file in root.GetProperty("files").EnumerateArray())
            {
                paths.Add(file.GetProperty("path").GetString() ?? "");
                saved.Add((file.GetProperty("bytes").GetInt64(), file.GetProperty("written").GetInt64()));
            }
            // A file naming no source, or naming one with an empty path, is refused. Read relies
            // on this for Paths[0].
            if (paths.Count == 0 || paths.Any(path => path.Length == 0))
            {
                return null;
            }
            bool[] eyes = root.TryGetProperty("eyes", out var eye)
                ? eye.EnumerateArray().Select(value => value.GetBoolean()).ToArray()
                : [];
            var range = root.TryGetProperty("range", out var one) && one.ValueKind == JsonValueKind.Array
                ? PairOf(one)
                : default((double, double)?);
            // A missing or unreadable "saved" date comes back as DateTime.MinValue rather than
            // failing the edit.
            var saywhen = root.TryGetProperty("saved", out var savedAt)
                && DateTime.TryParse(savedAt.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var when)
                ? when.ToUniversalTime()
                : DateTime.MinValue;
            int[]? edited = root.TryGetProperty("lanes", out var lanes) && lanes.ValueKind == JsonValueKind.Array
                ? lanes.EnumerateArray().Select(track => track.GetInt32()).ToArray()
                : null;
            (DateTime When, string Path)? exported =
                root.TryGetProperty("exported", out var done) && done.ValueKind == JsonValueKind.Object
                && done.TryGetProperty("at", out var doneAt)
                && DateTime.TryParse(doneAt.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var them)
                && done.TryGetProperty("path", out var donePath) && donePath.GetString() is { Length: > 0 } shared
                    ? (them.ToUniversalTime(), shared)
                    : null;
            stamps = saved;
            return new KeptEdit(paths, ReadCut(root.GetProperty("cut")), eyes, range)
            {
                Saved = saywhen,
                LaneTracks = edited,
                Exported = exported,
            };
        }
        catch (Exception error)
            when (error is JsonException or InvalidOperationException or KeyNotFoundException
                or FormatException or ArgumentException or OverflowException or IndexOutOfRangeException)
        {
            // Every missing key, wrong kind or bad number in the file lands here, because
            // GetProperty, indexing and the Get methods throw these exceptions.
            return null; // present but unusable is the same as absent: restoring it wrong would be worse
        }
    }


    private static void WriteCut(Utf8JsonWriter w, CutState cut, Func<string, string> picture)
    {
        w.WriteStartObject();
        w.WritePropertyName("pieces");
        Clips(w, cut.Pieces, picture);
        w.WritePropertyName("fadeOut");
        Number(w, cut.FadeOut);
        w.WritePropertyName("muted");
        Bools(w, cut.Muted);
        w.WritePropertyName("lines");
        Lines(w, cut.Lines, picture);
        w.WritePropertyName("under");
        Lines(w, cut.Under, picture);
        w.WriteNumber("mainId", cut.MainId);
        w.WritePropertyName("inputs");
        Parts(w, cut.Inputs);
        w.WriteString("inputsOwn", cut.InputsOwn);
        w.WritePropertyName("inputsShown");
        Shown(w, cut.InputsShown);
        // (Left, Bottom, Pitch, Arranged) written flat as an array rather than as a named object.
        w.WritePropertyName("inputsShaped");
        // The inputs placement is written as [left, bottom, pitch or null, arranged]. ReadCut
        // reads it back by position, so the order must stay the same on both sides.
        Shaped(w, cut.InputsShaped, static (w, place) =>
        {
            w.WriteStartArray();
            Number(w, place.Left);
            Number(w, place.Bottom);
            Maybe(w, place.Pitch);
            w.WriteBooleanValue(place.Arranged);
            w.WriteEndArray();
        });
        w.WritePropertyName("webcamShaped");
        Shaped(w, cut.WebcamShaped, RectOut);
        w.WritePropertyName("webcam");
        Parts(w, cut.Webcam);
        w.WritePropertyName("webcamShown");
        Shown(w, cut.WebcamShown);
        w.WritePropertyName("webcamOwn");
        if (cut.WebcamOwn is { } own)
        {
            w.WriteStartObject();
            w.WriteString("shape", own.Shape);
            w.WriteNumber("border", own.BorderPercent);
            w.WriteString("color", own.BorderColor);
            w.WriteBoolean("flipH", own.FlipHorizontal);
            w.WriteBoolean("flipV", own.FlipVertical);
            w.WriteNumber("radius", own.RadiusPercent);
            // The key's own keys join only while it is on, so an old build's file — which those keys are
            // absent from — still opens this one's.
            if (own.Key != "none")
            {
                w.WriteString("key", own.Key);
                w.WriteNumber("keyStrength", own.KeyStrength);
            }
            w.WriteEndObject();
        }
        else
        {
            w.WriteNullValue();
        }
        w.WritePropertyName("captions");
        Parts(w, cut.Captions);
        w.WriteString("captionsOwn", cut.CaptionsOwn);
        w.WritePropertyName("captionsShown");
        Shown(w, cut.CaptionsShown);
        w.WritePropertyName("captionsShaped");
        // The captions placement is written as [left, bottom, scale or null], read back by
        // position.
        Shaped(w, cut.CaptionsShaped, static (w, place) =>
        {
            w.WriteStartArray();
            Number(w, place.Left);
            Number(w, place.Bottom);
            Maybe(w, place.Scale);
            w.WriteEndArray();
        });
        w.WritePropertyName("said");
        // A null "said" is read back as no spoken lines at all.
        if (cut.Said is (var ownLines, var taken))
        {
            w.WriteStartObject();
            w.WriteStartArray("own");
            foreach (var (id, line) in ownLines)
            {
                w.WriteStartObject();
                w.WriteNumber("id", id);
                w.WritePropertyName("from");
                Number(w, line.From);
                w.WritePropertyName("to");
                Number(w, line.To);
                w.WriteString("text", line.Text);
                w.WriteStartArray("words");
                foreach (var word in line.Words)
                {
                    // Each word is written as [from, to, start, length], and ReadCut reads it by
                    // position.
                    w.WriteStartArray();
                    Number(w, word.From);
                    Number(w, word.To);
                    w.WriteNumberValue(word.Start);
                    w.WriteNumberValue(word.Length);
                    w.WriteEndArray();
                }
                w.WriteEndArray();
                w.WritePropertyName("earliest");
                Number(w, line.Earliest);
                w.WritePropertyName("latest");
                Number(w, line.Latest);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("taken");
            foreach (long id in taken)
            {
                w.WriteNumberValue(id);
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        else
        {
            w.WriteNullValue();
        }
        w.WritePropertyName("shape");
        Number(w, cut.Shape);
        w.WritePropertyName("cropped");
        Number(w, cut.Cropped);
        w.WritePropertyName("backdropBlur");
        Number(w, cut.BackdropBlur);
        w.WritePropertyName("backdropDark");
        Number(w, cut.BackdropDark);
        w.WriteNumber("portrait", cut.Portrait);
        w.WriteEndObject();
    }

    private static CutState ReadCut(JsonElement e)
    {
        // A "said" that is absent or null is left unset rather than failing the read.
        var spoken = e.TryGetProperty("said", out var said) && said.ValueKind == JsonValueKind.Object
            ? (
                said.GetProperty("own").EnumerateArray().Select(one => (
                    one.GetProperty("id").GetInt64(),
                    new Timeline.SaidLine(Num(one.GetProperty("from")), Num(one.GetProperty("to")),
                        one.GetProperty("text").GetString() ?? "",
                        one.GetProperty("words").EnumerateArray().Select(word =>
                            new SpeechWord(Num(word[0]), Num(word[1]), word[2].GetInt32(), word[3].GetInt32())).ToList(),
                        Num(one.GetProperty("earliest")), Num(one.GetProperty("latest"))))).ToArray(),
                said.GetProperty("taken").EnumerateArray().Select(id => id.GetInt64()).ToArray())
            : default(((long, Timeline.SaidLine)[], long[])?);
        var cut = new CutState(ReadClips(e.GetProperty("pieces")), Num(e.GetProperty("fadeOut")),
            BoolsOf(e.GetProperty("muted")))
        {
            Lines = ReadLines(e.GetProperty("lines")),
            Under = ReadLines(e.GetProperty("under")),
            MainId = e.GetProperty("mainId").GetInt32(),
            Inputs = PartsOf(e.GetProperty("inputs")),
            InputsOwn = TextOf(e, "inputsOwn"),
            InputsShown = ShownOf(e.GetProperty("inputsShown")),
            InputsShaped = ShapedOf(e.GetProperty("inputsShaped"), static place => new Timeline.PressesPlace(
                Num(place[0]), Num(place[1]), MaybeOf(place[2]), place[3].GetBoolean())),
            WebcamShaped = ShapedOf(e.GetProperty("webcamShaped"), RectOf),
            Webcam = PartsOf(e.GetProperty("webcam")),
            WebcamShown = ShownOf(e.GetProperty("webcamShown")),
            WebcamOwn = e.TryGetProperty("webcamOwn", out var own) && own.ValueKind == JsonValueKind.Object
                ? new Timeline.WebcamStyle(own.GetProperty("shape").GetString() ?? "", own.GetProperty("border").GetInt32(),
                    own.GetProperty("color").GetString() ?? "", own.GetProperty("flipH").GetBoolean(),
                    own.GetProperty("flipV").GetBoolean(),
                    own.GetProperty("radius").GetInt32(),
                    // Older files predate the key: they read as keyed by nothing.
                    TextOf(own, "key") is "green" or "blue" ? TextOf(own, "key")! : "none",
                    own.TryGetProperty("keyStrength", out var strength) && strength.ValueKind == JsonValueKind.Number
                        ? Math.Clamp(strength.GetInt32(), 1, 100) : 50)
                : null,
            Captions = PartsOf(e.GetProperty("captions")),
            CaptionsOwn = TextOf(e, "captionsOwn"),
            CaptionsShown = ShownOf(e.GetProperty("captionsShown")),
            CaptionsShaped = ShapedOf(e.GetProperty("captionsShaped"), static place =>
                new Timeline.SaidPlace(Num(place[0]), Num(place[1]), MaybeOf(place[2]))),
            Said = spoken,
            Shape = Num(e.GetProperty("shape")),
            Cropped = Num(e.GetProperty("cropped")),
            BackdropBlur = Num(e.GetProperty("backdropBlur")),
            BackdropDark = Num(e.GetProperty("backdropDark")),
            Portrait = e.GetProperty("portrait").GetInt32(),
        };
        return cut;
    }

    private static void Clips(Utf8JsonWriter w, IReadOnlyList<Timeline.Clip> clips, Func<string, string> picture)
    {
        w.WriteStartArray();
        foreach (var clip in clips)
        {
            w.WriteStartObject();
            w.WritePropertyName("in");
            Number(w, clip.In);
            w.WritePropertyName("out");
            Number(w, clip.Out);
            w.WritePropertyName("speed");
            Number(w, clip.Speed);
            // The optional fields "window", "levels", "picture", "place", "hidden", "shaped",
            // "words", "backdrops", "text" and "ink" are written only when set. ReadClips turns
            // each absent one into null.
            if (clip.Window is var window && window is not null)
            {
                w.WritePropertyName("window");
                PixelRectOut(w, window.Value);
            }
            w.WritePropertyName("fade");
            Number(w, clip.Fade);
            w.WritePropertyName("at");
            Number(w, clip.At);
            if (clip.Levels is { } levels)
            {
                w.WriteStartArray("levels");
                foreach (double level in levels)
                {
                    Number(w, level);
                }
                w.WriteEndArray();
            }
            w.WritePropertyName("fadeIn");
            Number(w, clip.FadeIn);
            w.WritePropertyName("fadeOut");
            Number(w, clip.FadeOut);
            if (clip.Picture is { } path)
            {
                // Written under the name the caller gives it, so a swept picture can be saved as its kept copy.
                w.WriteString("picture", picture(path));
            }
            w.WritePropertyName("opacity");
            Number(w, clip.Opacity);
            if (clip.Place is { } place)
            {
                w.WritePropertyName("place");
                RectOut(w, place);
            }
            if (clip.Hidden is { } holes)
            {
                w.WriteStartArray("hidden");
                foreach (var hole in holes)
                {
                    PixelRectOut(w, hole);
                }
                w.WriteEndArray();
            }
            w.WriteBoolean("sound", clip.Sound);
            w.WriteBoolean("silent", clip.Silent);
            w.WriteNumber("lane", clip.Lane);
            w.WriteNumber("id", clip.Id);
            w.WriteNumber("link", clip.Link);
            w.WriteNumber("turns", clip.Turns);
            if (clip.Shaped is { } shaped)
            {
                w.WriteStartArray("shaped");
                foreach (var (at, shape) in shaped)
                {
                    w.WriteStartArray();
                    Number(w, at);
                    // A null rectangle in the shaped timeline is kept as JSON null, and ReadClips
                    // restores it as null.
                    if (shape is { } rect)
                    {
                        RectOut(w, rect);
                    }
                    else
                    {
                        w.WriteNullValue();
                    }
                    w.WriteEndArray();
                }
                w.WriteEndArray();
            }
            w.WriteBoolean("backdrop", clip.Backdrop);
            if (clip.Words is { } words)
            {
                w.WriteString("words", words);
            }
            if (clip.Backdrops is { } backdrops)
            {
                w.WriteStartArray("backdrops");
                foreach (var (at, on) in backdrops)
                {
                    w.WriteStartArray();
                    Number(w, at);
                    w.WriteBooleanValue(on);
                    w.WriteEndArray();
                }
                w.WriteEndArray();
            }
            if (clip.Text is { } style)
            {
                w.WriteStartObject("text");
                w.WriteString("look", style.Look);
                w.WriteString("color", style.Color);
                w.WriteEndObject();
            }
            if (clip.Ink is { } ink)
            {
                w.WritePropertyName("ink");
                InkOut(w, ink);
            }
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// The constructor arguments are read in the order the Clip constructor takes them; this is not
    /// the order they are written in.
    /// </summary>
    private static Timeline.Clip[] ReadClips(JsonElement e) => e.EnumerateArray().Select(c => new Timeline.Clip(
        Num(c.GetProperty("in")), Num(c.GetProperty("out")), Num(c.GetProperty("speed")),
        c.TryGetProperty("window", out var region) ? PixelRectOf(region) : null, Num(c.GetProperty("fade")),
        Num(c.GetProperty("at")),
        c.TryGetProperty("levels", out var heights) ? heights.EnumerateArray().Select(Num).ToArray() : null,
        Num(c.GetProperty("fadeIn")), Num(c.GetProperty("fadeOut")),
        TextOf(c, "picture"),
        Num(c.GetProperty("opacity")),
        c.TryGetProperty("place", out var put) ? RectOf(put) : null,
        c.TryGetProperty("hidden", out var hidden) ? hidden.EnumerateArray().Select(PixelRectOf).ToArray() : null,
        c.GetProperty("sound").GetBoolean(),
        c.GetProperty("silent").GetBoolean(),
        c.GetProperty("lane").GetInt32(),
        c.GetProperty("id").GetInt32(),
        c.GetProperty("link").GetInt32(), c.GetProperty("turns").GetInt32(),
        c.TryGetProperty("shaped", out var heard) ? heard.EnumerateArray().Select(pair =>
            (Num(pair[0]), pair[1].ValueKind == JsonValueKind.Null ? (Rect?)null : RectOf(pair[1]))).ToArray() : null,
        c.GetProperty("backdrop").GetBoolean(), TextOf(c, "words"),
        c.TryGetProperty("backdrops", out var marks)
            ? marks.EnumerateArray().Select(pair => (Num(pair[0]), pair[1].GetBoolean())).ToArray()
            : null,
        c.TryGetProperty("text", out var t)
            ? new TextStyle(t.GetProperty("look").GetString() ?? "", t.GetProperty("color").GetString() ?? "")
            : null,
        c.TryGetProperty("ink", out var ink) ? InkOf(ink) : null)).ToArray();

    private static void InkOut(Utf8JsonWriter w, InkDrawing ink)
    {
        w.WriteStartObject();
        w.WriteNumber("width", ink.Width);
        w.WriteNumber("height", ink.Height);
        w.WritePropertyName("home");
        RectOut(w, ink.Home);
        w.WriteStartArray("strokes");
        foreach (var stroke in ink.Strokes)
        {
            w.WriteStartObject();
            w.WriteString("color", stroke.Color);
            w.WritePropertyName("size");
            Number(w, stroke.Size);
            w.WriteBoolean("arrow", stroke.Arrow);
            w.WriteBoolean("outline", stroke.Outline);
            w.WriteStartArray("points");
            foreach (var point in stroke.Points)
            {
                // Rounding to 5 decimals keeps the file small. For example, 0.1234567 is saved as
                // 0.12346.
                Number(w, Math.Round(point.X, 5));
                // Points are written flat as x, y, x, y…, and InkOf pairs them back up.
                Number(w, Math.Round(point.Y, 5));
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    private static InkDrawing? InkOf(JsonElement e)
    {
        try
        {
            var strokes = e.GetProperty("strokes").EnumerateArray().Select(stroke =>
            {
                var numbers = stroke.GetProperty("points").EnumerateArray().Select(Num).ToArray();
                // The numbers are paired two by two, so an odd final number is dropped. Five
                // numbers give two points.
                var points = Enumerable.Range(0, numbers.Length / 2)
                    .Select(i => new Avalonia.Point(numbers[2 * i], numbers[2 * i + 1])).ToArray();
                // A file of another build's kind has no outline flag; it reads as the marks it always drew.
                return new InkStroke(
                    stroke.GetProperty("color").GetString() ?? "",
                    Num(stroke.GetProperty("size")),
                    stroke.GetProperty("arrow").GetBoolean(),
                    points,
                    !stroke.TryGetProperty("outline", out var outlined) || outlined.ValueKind != JsonValueKind.False);
            }).Where(stroke => stroke.Points.Count > 0).ToArray();
            // Any failure in the ink reads as no ink for this clip, while the clip itself still
            // opens.
            return new InkDrawing(e.GetProperty("width").GetInt32(), e.GetProperty("height").GetInt32(),
                RectOf(e.GetProperty("home")), strokes);
        }
        catch (Exception)
        {
            return null; // a mark that does not read is no mark, not an edit that cannot open
        }
    }

    private static void Lines(Utf8JsonWriter w, Timeline.LineState[]? lines, Func<string, string> picture)
    {
        if (lines == null)
        {
            // A null list is written as JSON null, and ReadLines restores it as null rather than
            // empty.
            w.WriteNullValue();
            return;
        }
        w.WriteStartArray();
        foreach (var line in lines)
        {
            w.WriteStartObject();
            w.WritePropertyName("pieces");
            Clips(w, line.Pieces, picture);
            w.WritePropertyName("muted");
            Bools(w, line.Muted);
            w.WriteBoolean("added", line.Added);
            w.WriteNumber("id", line.Id);
            w.WriteBoolean("captions", line.Captions);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    private static Timeline.LineState[]? ReadLines(JsonElement e) => e.ValueKind == JsonValueKind.Null ? null
        : e.EnumerateArray().Select(line => new Timeline.LineState(ReadClips(line.GetProperty("pieces")),
                BoolsOf(line.GetProperty("muted")), line.GetProperty("added").GetBoolean())
            { Id = line.GetProperty("id").GetInt32(), Captions = line.GetProperty("captions").GetBoolean() })
            .ToArray();

    /// <summary>Plain JSON when there is a number to have; a value JSON cannot hold as a number (an infinity
    /// or NaN) is written as its invariant text instead, which <see cref="Num"/> reads back.</summary>
    private static void Number(Utf8JsonWriter w, double value)
    {
        if (double.IsFinite(value))
        {
            w.WriteNumberValue(value);
        }
        else
        {
            // Invariant text such as "NaN" or "Infinity" is used here because Utf8JsonWriter
            // refuses non-finite numbers.
            w.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Reads a number as <see cref="Number"/> wrote it, text form included.</summary>
    private static double Num(JsonElement e) => e.ValueKind == JsonValueKind.String
        ? double.Parse(e.GetString() ?? "", NumberStyles.Float,
            CultureInfo.InvariantCulture)
        : e.GetDouble();

    private static void Maybe(Utf8JsonWriter w, double? value)
    {
        if (value is { } set)
        {
            Number(w, set);
        }
        else
        {
            w.WriteNullValue();
        }
    }

    /// <summary>
    /// Null marks an unset value. Any other value must be a number or a numeric string.
    /// </summary>
    private static double? MaybeOf(JsonElement e) => e.ValueKind == JsonValueKind.Null ? null : Num(e);

    /// <summary>
    /// A missing field, or one that is not a string, reads as null rather than throwing.
    /// </summary>
    private static string? TextOf(JsonElement e, string name) => e.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static void Bools(Utf8JsonWriter w, bool[] values)
    {
        w.WriteStartArray();
        foreach (bool value in values)
        {
            w.WriteBooleanValue(value);
        }
        w.WriteEndArray();
    }

    private static bool[] BoolsOf(JsonElement e) =>
        e.EnumerateArray().Select(value => value.GetBoolean()).ToArray();

    /// <summary>Written as a two-element array rather than a named object.</summary>
    private static void Pair(Utf8JsonWriter w, double one, double two)
    {
        w.WriteStartArray();
        Number(w, one);
        Number(w, two);
        w.WriteEndArray();
    }

    private static (double, double) PairOf(JsonElement e) => (Num(e[0]), Num(e[1]));

    private static void Parts(Utf8JsonWriter w, (double, double)[]? parts)
    {
        if (parts == null)
        {
            w.WriteNullValue();
            return;
        }
        w.WriteStartArray();
        foreach (var (one, two) in parts)
        {
            Pair(w, one, two);
        }
        w.WriteEndArray();
    }

    private static (double, double)[]? PartsOf(JsonElement e) =>
        e.ValueKind == JsonValueKind.Null ? null : e.EnumerateArray().Select(PairOf).ToArray();

    private static void Shown(Utf8JsonWriter w, Timeline.ShownOn shown)
    {
        static void Flag(Utf8JsonWriter w, bool? flag)
        {
            if (flag is { } on)
            {
                w.WriteBooleanValue(on);
            }
            else
            {
                w.WriteNullValue();
            }
        }
        w.WriteStartArray();
        // Order is landscape then portrait, and ShownOf reads the two by index.
        Flag(w, shown.Landscape);
        Flag(w, shown.Portrait);
        w.WriteEndArray();
    }

    private static Timeline.ShownOn ShownOf(JsonElement e)
    {
        static bool? Flag(JsonElement flag) => flag.ValueKind == JsonValueKind.Null ? null : flag.GetBoolean();
        return new Timeline.ShownOn(Flag(e[0]), Flag(e[1]));
    }

    private static void Shaped<T>(Utf8JsonWriter w, IReadOnlyDictionary<double, T>? shaped, Action<Utf8JsonWriter, T> value)
    {
        if (shaped == null)
        {
            w.WriteNullValue();
            return;
        }
        w.WriteStartArray();
        // Each entry becomes [time, value], and each key is a double time.
        foreach (var (at, shape) in shaped)
        {
            w.WriteStartArray();
            Number(w, at);
            value(w, shape);
            w.WriteEndArray();
        }
        w.WriteEndArray();
    }

    private static IReadOnlyDictionary<double, T>? ShapedOf<T>(JsonElement e, Func<JsonElement, T> value)
    {
        if (e.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        var shaped = new Dictionary<double, T>();
        foreach (var pair in e.EnumerateArray())
        {
            // When a time appears twice, the later entry wins.
            shaped[Num(pair[0])] = value(pair[1]);
        }
        return shaped;
    }

    private static void RectOut(Utf8JsonWriter w, Avalonia.Rect rect)
    {
        w.WriteStartArray();
        Number(w, rect.X);
        Number(w, rect.Y);
        Number(w, rect.Width);
        Number(w, rect.Height);
        w.WriteEndArray();
    }

    /// <summary>
    /// Order is x, y, width, height, matching RectOut.
    /// </summary>
    private static Avalonia.Rect RectOf(JsonElement e) => new(Num(e[0]), Num(e[1]), Num(e[2]), Num(e[3]));

    private static void PixelRectOut(Utf8JsonWriter w, PixelRect rect)
    {
        w.WriteStartArray();
        w.WriteNumberValue(rect.X);
        w.WriteNumberValue(rect.Y);
        w.WriteNumberValue(rect.Width);
        w.WriteNumberValue(rect.Height);
        w.WriteEndArray();
    }

    /// <summary>
    /// The integer form throws when a value has a fraction or is out of range, and the whole edit
    /// is then refused.
    /// </summary>
    private static PixelRect PixelRectOf(JsonElement e) =>
        new(e[0].GetInt32(), e[1].GetInt32(), e[2].GetInt32(), e[3].GetInt32());
}
