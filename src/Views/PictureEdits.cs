using Avalonia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

// Kept picture edits — a small private store of what the editor knew about a picture, beside the
// settings rather than inside them: a look of a picture kept for years has no place in a settings
// out of which you read and copy your setup.

/// <summary>The kept edits of pictures, one file each, with the originals they were made from.</summary>
public static partial class PictureEdits
{
    /// <summary>
    /// 0 keeps edits with no age limit, a negative value keeps nothing, and a positive value is the
    /// age in days past which an edit is dropped by Tidy.
    /// </summary>
    public static int KeepDays { get; set; } = 30;
    /// <summary>
    /// Any setting other than "forever" or "off" (null included) falls back to 30 days; the match
    /// is case- and space-insensitive, so " Forever " gives 0.
    /// </summary>
    public static int DaysFor(string? setting) => setting?.Trim().ToLowerInvariant() switch
    {
        "forever" => 0,
        "off" => -1,
        _ => 30,
    };
    public static bool Keeping => KeepDays >= 0;

    /// <summary>
    /// 2 shifted left by 30 is 2 GiB (2,147,483,648 bytes), the total the originals may fill before
    /// Tidy drops the oldest edits.
    /// </summary>
    private const long ceiling = 2L << 30;
    public static long Ceiling => ceiling;

    public static string Folder => folder;
    private static string folder = Path.Combine(KnownFolders.Local, "picture-edits");
    public static string OriginalsFolder => Path.Combine(Folder, "originals");

    // Two roots that spell the same path in different cases keep the same name.
    private static string NameOf(string path)
    {
        // Full path first, so relative and absolute spellings of one picture give one name;
        // upper-cased after, so names differing only in case share a file.
        var full = Path.GetFullPath(path);
        full = full.ToUpperInvariant();
        // The first 24 hex digits (96 bits) of the hash; a name depends on the path only, so a
        // moved picture needs Rename to carry its files.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..24].ToLowerInvariant();
    }
    public static string FileFor(string path) => Path.Combine(Folder, NameOf(path) + ".json");
    // An edit being made — kept for the draft, not for the ledger.
    public static string UnsavedFor(string path) => Path.Combine(Folder, NameOf(path) + ".unsaved.json");
    private static readonly object Writing = new();

    public static bool Write(string path, KeptPictureEdit edit) => WriteTo(FileFor(path), path, edit);
    public static bool WriteUnsaved(string path, KeptPictureEdit edit) => WriteTo(UnsavedFor(path), path, edit);
    public static (KeptPictureEdit Edit, bool Current)? Read(string path) => ReadFrom(FileFor(path), path);
    public static (KeptPictureEdit Edit, bool Current)? ReadUnsaved(string path) => ReadFrom(UnsavedFor(path), path);

    // The record written with the picture's stamp as it stands; false when the picture can't be
    // read or the record can't be written.
    private static bool WriteTo(string file, string path, KeptPictureEdit edit)
    {
        if (Stamp(path) is not { } stamp) return false;
        lock (Writing)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                WholeFile.WriteAllText(file, ToJson(path, edit, stamp));
                _byStamp = null;
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    // The record in a file, and whether the picture still stands as the record left it.
    private static (KeptPictureEdit Edit, bool Current)? ReadFrom(string file, string path)
    {
        if (!File.Exists(file) || FromJson(SafeRead(file), out _, out var stamp) is not { } edit) return null;
        return (edit, Stamp(path) == stamp);
    }

    // A picture moved or renamed outside this app: the record of the same size and write time whose
    // own picture is gone is carried over to this name.
    private static (KeptPictureEdit Edit, bool Current)? Adopt(string path)
    {
        if (Stamp(path) is not { } stamp) return null;
        string? file;
        lock (Writing)
        {
            _byStamp ??= Stamps();
            if (!_byStamp.TryGetValue(stamp, out file)) return null;
        }
        if (FromJson(SafeRead(file), out var was, out _) is null || File.Exists(was)) return null;
        Rename(was, path);
        return ReadFrom(FileFor(path), path);
    }

    /// <summary>The edit still to hold for <paramref name="path"/>, if one is: the picture as it
    /// stands is the picture the edit left it at, so an edit made outside this app can never be
    /// held over. An edit recorded before the original was kept for this — made after it emptied,
    /// or by the build that didn't copy beside it — is one the marks' reading owns; it is adopted,
    /// and kept from then on as this build keeps all of them.</summary>
    public static KeptPictureEdit? Find(string path)
    {
        // A stored record wins; only when there is none is Adopt asked. The edit is held over only
        // when the picture still matches and its original file still exists.
        var found = Read(path) ?? Adopt(path);
        return found is { Current: true, Edit.Original: { } } kept && File.Exists(kept.Edit.Original)
            ? found.Value.Edit : null;
    }

    /// <summary>The draft made of <paramref name="path"/>, if there is one to hold: the one wrote
    /// its own names and kept its own original, so holding is all there is.</summary>
    public static KeptPictureEdit? FindUnsaved(string path)
    {
        var kept = ReadUnsaved(path);
        // A draft with no original is still held, while a stored edit without one never is.
        return kept is { Current: true } && (kept.Value.Edit.Original is null || File.Exists(kept.Value.Edit.Original))
            ? kept.Value.Edit : null;
    }

    // First of each stamp kept — a picture is a set of names that is usually one, and never many,
    // over.
    private static Dictionary<(long Bytes, long Written), string>? _byStamp;

    private static Dictionary<(long Bytes, long Written), string> Stamps()
    {
        // TryAdd keeps the first file met for each size-and-time stamp, so a duplicate stamp never
        // throws and the enumeration order decides the winner.
        var found = new Dictionary<(long, long), string>();
        foreach (var (file, _, stamp, _) in Saved())
            found.TryAdd(stamp, file);
        return found;
    }

    // The edits there are, as far as the folder can say — and no question asked of either.
    private static IEnumerable<(string File, string Path, (long Bytes, long Written) Stamp, KeptPictureEdit Edit)> Saved()
    {
        IEnumerable<string> files;
        try
        {
            if (!Directory.Exists(Folder)) yield break;
            // Drafts are left out, so the stamp index and Tidy's age and size pass see saved edits
            // only.
            files = Directory.EnumerateFiles(Folder, "*.json")
                             .Where(file => !file.EndsWith(".unsaved.json", StringComparison.Ordinal))
                             .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { yield break; }

        foreach (var file in files)
        {
            KeptPictureEdit? edit;
            string path;
            (long Bytes, long Written) stamp;
            // A file that fails to parse comes back null from FromJson and is skipped below, the
            // same as one that can't be read.
            try { edit = FromJson(File.ReadAllText(file), out path, out stamp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            if (edit is not null) yield return (file, path, stamp, edit);
        }
    }

    // One miss answered, the job has its folder to itself: the pictures write no other way, and
    // the next outcome re-finds whatever this one's readers look up.
    private static void Rename(string from, string to)
    {
        lock (Writing)
        {
            // The saved edit and the draft each move; either may be missing alone.
            foreach (var (file, wrote) in new[] { (FileFor(from), FileFor(to)), (UnsavedFor(from), UnsavedFor(to)) })
            {
                if (!File.Exists(file)) continue;
                KeptPictureEdit? edit;
                string was;
                (long Bytes, long Written) stamp;
                edit = FromJson(File.ReadAllText(file), out was, out stamp);
                // The record is rewritten with the new path but the old stamp, so a pure move
                // still matches the picture's size and write time.
                if (edit is not null) WholeFile.WriteAllText(wrote, ToJson(to, edit, stamp));
                // When the text of the name is all that changed, the file just written is the file.
                if (!string.Equals(file, wrote, StringComparison.OrdinalIgnoreCase)) File.Delete(file);
            }
            // The stamp index is dropped so the next lookup rebuilds it from the renamed files.
            _byStamp = null;
        }
    }

    /// <summary>Carries every edit with a name in <paramref name="moved"/> to the name the move
    /// gave it.</summary>
    public static void Moved(IEnumerable<(string From, string To)> moved)
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            // Both sides are made full, so comparisons below match paths as NameOf sees them.
            var follow = moved.Select(one => (From: Path.GetFullPath(one.From), To: Path.GetFullPath(one.To))).ToList();
            foreach (var kept in Directory.EnumerateFiles(Folder, "*.json")
                                          .Select(file => FromJson(SafeRead(file), out var path, out _) is not null
                                              ? path : null).OfType<string>().Distinct(Platform.PathComparer).ToList())
            {
                var path = Path.GetFullPath(kept);
                foreach (var (from, to) in follow)
                {
                    // The trailing separator keeps a folder from matching a sibling that only
                    // shares a prefix, e.g. "a/b" against "a/bc/x".
                    var within = Path.TrimEndingDirectorySeparator(from) + Path.DirectorySeparatorChar;
                    // Ordinal, case-sensitive matching: a move spelled in another case from the
                    // recorded path is not followed.
                    if (string.Equals(path, from, StringComparison.Ordinal)) { Rename(path, to); break; }
                    // The first matching move wins; later entries in the list are not tried for
                    // this path.
                    if (path.StartsWith(within, StringComparison.Ordinal))
                    { Rename(path, Path.Combine(to, path[within.Length..])); break; }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    }

    private static string SafeRead(string file)
    {
        // An empty string makes FromJson fail and return null, so an unreadable file counts as no
        // record.
        try { return File.ReadAllText(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>Keeps the bytes of <paramref name="path"/> as the edit's first; memoizes them for
    /// the picture's life, so a bad click keeps one. Null when the copy failed — which like any
    /// other keeping failure forbids the destructive save it was for.</summary>
    public static string? KeepOriginal(string path, KeptPictureEdit? kept)
    {
        // The file it names being there keeps it — and not carrying its own memory alongside can
        // no longer lose it.
        var named = kept?.Original;
        // An original already kept for this picture is reused rather than copied again, so
        // repeated saves keep the very first bytes.
        if (named is not null && File.Exists(named)) return named;

        try
        {
            Directory.CreateDirectory(OriginalsFolder);
            // The tick stamp in hex makes each copy's name distinct from earlier originals of the
            // same picture.
            var stamp = Path.Combine(OriginalsFolder, NameOf(path) + "-" + DateTime.UtcNow.Ticks.ToString("x", CultureInfo.InvariantCulture)
                                     + Path.GetExtension(path).ToLowerInvariant());
            // Beside it and swapped in — another process holds the file, and a half of it is no
            // original at all.
            File.Copy(path, stamp + ".part", overwrite: true);
            // Renaming the finished copy into place means a crash leaves only a .part file, which
            // Tidy removes after an hour.
            File.Move(stamp + ".part", stamp, overwrite: true);
            return stamp;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return null; }
    }

    /// <summary>Puts the picture back to its kept original, and records that it is the original
    /// again. Null on success, else what went wrong.</summary>
    public static string? Revert(string path)
    {
        var kept = Find(path);
        if (kept?.Original is not { } original) return "There is no original kept for this picture.";
        var part = path + ".part";
        try
        {
            // Taken before the picture changes back, so the timestamping that follows writes the files back.
            var was = FileTimes.Of(path);
            File.Copy(original, part, overwrite: true);
            // The copy lands beside the picture and is moved over it, so a failed copy never
            // leaves the picture half written.
            File.Move(part, path, overwrite: true);
            // Its own times back.
            was?.Stamp(path, KeptTimes.Both);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A leftover partial copy is removed on failure; if that also fails the error reported
            // is still the first.
            try { File.Delete(part); } catch (Exception again) when (again is IOException or UnauthorizedAccessException) { }
            return e.Message;
        }
        // The record is written only after the file change succeeded, so a failed revert leaves
        // the memory as it was.
        Write(path, kept.Then(PictureEditState.Blank));
        return null;
    }

    public static string AsideFolder => Path.Combine(Folder, "undo");

    /// <summary>The edit at <paramref name="path"/> set aside under a name of its own; the file
    /// holds its own memory, so <see cref="PutBack"/> has what the set-aside is to be compared
    /// with. Null when there is nothing of it here to set aside, or nowhere to put it.</summary>
    public static (string Copy, KeptPictureEdit Edit)? SetAside(string path)
    {
        var kept = Find(path);
        if (kept is null) return null;
        // A fresh GUID name means two set-asides of the same picture never collide; File.Copy
        // without overwrite relies on that.
        var copy = Path.Combine(AsideFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(path));
        try
        {
            Directory.CreateDirectory(AsideFolder);
            File.Copy(path, copy);
            // The age of a set-aside is when it was made, not what the copy carries.
            File.SetLastWriteTimeUtc(copy, DateTime.UtcNow);
            return (copy, kept);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { TryDelete(copy); return null; }
    }

    /// <summary>Puts a set-aside copy back to <paramref name="path"/> as-is, and the memory edit
    /// as it was. Null on success.</summary>
    public static string? PutBack(string path, string aside, KeptPictureEdit kept)
    {
        var part = path + ".part";
        try
        {
            // Taken before the picture changes back, so the timestamping that follows writes the files back.
            var was = FileTimes.Of(path);
            File.Copy(aside, part, overwrite: true);
            File.Move(part, path, overwrite: true);
            was?.Stamp(path, KeptTimes.Both);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { TryDelete(part); return e.Message; }
        // The edit given back is written as-is, with the stamp of the restored picture.
        Write(path, kept);
        return null;
    }

    /// <summary>Whether the kept memory for <paramref name="path"/> holds an edit worth setting
    /// aside — a Forget where nothing was edited sets nothing aside.</summary>
    public static bool CanRevert(string path)
    {
        var kept = Find(path);
        // A kept edit whose current state is blank has nothing worth setting aside.
        return kept is not null && !kept.Now.Nothing(default);
    }

    /// <summary>Deletes the draft of <paramref name="path"/> — the edit being made, for the one
    /// that leaves the picture as it stood.</summary>
    public static void ForgetUnsaved(string path)
    {
        try { File.Delete(UnsavedFor(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    }

    /// <summary>What the folder's originals hold, in bytes — for the caption that names it.</summary>
    public static long Bytes()
    {
        try
        {
            return Directory.Exists(OriginalsFolder)
                ? new DirectoryInfo(OriginalsFolder).EnumerateFiles().Sum(file => file.Length)
                : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>Gives up everything — every edit and every kept original.</summary>
    public static void Clear()
    {
        lock (Writing)
        {
            try
            {
                if (!Directory.Exists(Folder)) return;
                foreach (var file in Directory.EnumerateFiles(Folder, "*.json").ToList())
                {
                    // A draft whose picture kept nothing holds up nothing.
                    if (file.EndsWith(".unsaved.json", StringComparison.Ordinal)
                        && FromJson(SafeRead(file), out _, out _) is { Original: null }) continue;
                    TryDelete(file);
                }
                if (Directory.Exists(OriginalsFolder))
                    foreach (var file in Directory.EnumerateFiles(OriginalsFolder).ToList()) TryDelete(file);
                // Dropped under the lock so no rebuild can see a half-cleared folder.
                _byStamp = null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Files away edits whose picture is gone or long done with, sets aside what the
    /// size ceiling empties, and files away originals nothing remembers.</summary>
    public static void Tidy() => Tidy(DateTime.UtcNow);
    public static void Tidy(DateTime now)
    {
        lock (Writing)
        {
            try
            {
                if (!Directory.Exists(Folder)) return;
                // A set-aside is held for a day, and no longer.
                if (Directory.Exists(AsideFolder))
                    foreach (var file in Directory.EnumerateFiles(AsideFolder).ToList())
                        if (now - File.GetLastWriteTimeUtc(file) > TimeSpan.FromDays(1)) TryDelete(file);
                // Survivors of the age pass, with the size of each original for the ceiling pass.
                var edited = new List<(DateTime Lately, string File, string Original, long Bytes)>();
                foreach (var (file, path, _, edit) in Saved().ToList())
                {
                    var original = edit.Original;
                    // An edit goes when its picture is gone, its original is missing, keeping is
                    // off, or it is older than KeepDays; its original goes with it.
                    if (KeptEdits.Gone(path) || original is null || !File.Exists(original)
                        || KeepDays < 0 || (KeepDays > 0 && now - edit.Kept > TimeSpan.FromDays(KeepDays)))
                    { TryDelete(file); if (original is not null) TryDelete(original); continue; }
                    edited.Add((edit.Kept, file, original, new FileInfo(original).Length));
                }
                // Only with a day limit: "forever" (0) keeps everything regardless of size.
                if (KeepDays > 0)
                {
                    var filled = 0L;
                    // Newest first, so the running total keeps the most recent edits and drops the
                    // older ones once it passes the ceiling; with 1.5 GiB and 1 GiB originals the
                    // older one goes.
                    foreach (var one in edited.OrderByDescending(one => one.Lately).ToList())
                    {
                        filled += one.Bytes;
                        if (filled > Ceiling) { TryDelete(one.File); TryDelete(one.Original); edited.Remove(one); }
                    }
                }
                // Originals still held by a saved edit; everything else in the originals folder is
                // unowned.
                var keeping = new HashSet<string>(edited.Select(one => Path.GetFullPath(one.Original)), StringComparer.OrdinalIgnoreCase);
                foreach (var file in Directory.EnumerateFiles(Folder, "*.unsaved.json").ToList())
                {
                    var edit = FromJson(SafeRead(file), out var path, out _);
                    if (edit is not null
                        && (KeptEdits.Gone(path) || now - edit.Saved > TimeSpan.FromDays(30)
                            || edit.Original is { } original && !keeping.Contains(Path.GetFullPath(original))))
                        TryDelete(file);
                }
                if (Directory.Exists(OriginalsFolder))
                    foreach (var file in Directory.EnumerateFiles(OriginalsFolder).ToList())
                        if (!keeping.Contains(Path.GetFullPath(file))
                            && (!file.EndsWith(".part", StringComparison.Ordinal) || now - File.GetLastWriteTimeUtc(file) > TimeSpan.FromHours(1)))
                            TryDelete(file);
                _byStamp = null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // The picture as it stands, as far as a wrong guess can matter.
    private static (long Bytes, long Written)? Stamp(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Size and last write ticks together stand for the picture's content; a missing file
            // gives null.
            return info.Exists ? (info.Length, info.LastWriteTimeUtc.Ticks) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return null; }
    }

    public static string ToJson(string path, KeptPictureEdit edit, (long Bytes, long Written) stamp)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteNumber("version", 1);
            w.WriteString("saved", edit.Saved.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            w.WriteString("kept", edit.Kept.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            w.WriteString("path", path);
            w.WriteNumber("bytes", stamp.Bytes);
            w.WriteNumber("written", stamp.Written);
            if (edit.Original is { } original) w.WriteString("original", original);
            w.WritePropertyName("now"); StateOut(w, edit.Now);
            // The far end of the memory is nothing anyone would give back an hour late.
            StatesOut(w, "back", edit.Back.Skip(Math.Max(0, edit.Back.Count - 64)));
            StatesOut(w, "forward", edit.Forward.Skip(Math.Max(0, edit.Forward.Count - 64)));
            w.WriteEndObject();
        }
        // The writer is disposed first, flushing everything into the stream before it is read.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static KeptPictureEdit? FromJson(string json, out string path, out (long Bytes, long Written) stamp)
    {
        path = ""; stamp = default;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var version) || version.GetInt32() != 1)
                return null;
            var file = root.GetProperty("path").GetString() ?? "";
            if (file.Length == 0) return null;
            var original = root.TryGetProperty("original", out var was) ? was.GetString() : null;
            var edit = new KeptPictureEdit(StateOf(root.GetProperty("now")),
                                           StatesOf(root, "back"), StatesOf(root, "forward"),
                                           string.IsNullOrEmpty(original) ? null : original)
                { Saved = TimeOf(root, "saved"), Kept = TimeOf(root, "kept") };
            path = file;
            stamp = (root.GetProperty("bytes").GetInt64(), root.GetProperty("written").GetInt64());
            return edit;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException
                                     or FormatException or ArgumentException or OverflowException or IndexOutOfRangeException)
        { return null; }
    }

    // Read back as it was written, and held in UTC.
    private static DateTime TimeOf(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var was)
            || !DateTime.TryParse(was.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when))
            return DateTime.MinValue;
        // Missing or unparsable times become DateTime.MinValue, which makes an edit old enough for
        // Tidy to drop.
        return when.ToUniversalTime();
    }

    private static void StatesOut(Utf8JsonWriter w, string name, IEnumerable<PictureEditState> states)
    {
        w.WritePropertyName(name); w.WriteStartArray();
        foreach (var state in states) StateOut(w, state);
        w.WriteEndArray();
    }

    private static IReadOnlyList<PictureEditState> StatesOf(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var was) || was.ValueKind != JsonValueKind.Array)
            return Array.Empty<PictureEditState>();
        // Materialized now: a lazy query would pin the whole document past the using above it.
        return was.EnumerateArray().Select(StateOf).ToList();
    }

    private static void StateOut(Utf8JsonWriter w, PictureEditState state)
    {
        w.WriteStartObject();
        w.WriteNumber("turns", state.Turns);
        w.WriteBoolean("flip", state.Flip);
        w.WriteBoolean("flip_down", state.FlipDown);
        w.WritePropertyName("crop"); PixelRectOut(w, state.Crop);
        w.WriteNumber("aspect", state.Aspect);
        w.WriteNumber("tilt", state.Tilt);
        w.WriteNumber("exposure", state.Exposure);
        w.WritePropertyName("blurred"); w.WriteStartArray();
        foreach (var region in state.Regions) PixelRectOut(w, region);
        w.WriteEndArray();
        w.WritePropertyName("look"); w.WriteStartObject();
        foreach (var kind in PictureLook.Kinds) w.WriteNumber(kind.ToString().ToLowerInvariant(), state.Look[kind]);
        w.WriteBoolean("mono", state.Look.Mono);
        w.WriteEndObject();
        w.WriteEndObject();
    }

    private static PictureEditState StateOf(JsonElement e)
    {
        var look = new PictureLook();
        if (e.TryGetProperty("look", out var was))
        {
            foreach (var kind in PictureLook.Kinds)
                if (was.TryGetProperty(kind.ToString().ToLowerInvariant(), out var value)) look[kind] = value.GetDouble();
            look.Mono = was.TryGetProperty("mono", out var mono) && mono.GetBoolean();
        }
        return new PictureEditState(
            e.GetProperty("turns").GetInt32() & 3,
            e.GetProperty("flip").GetBoolean(), e.GetProperty("flip_down").GetBoolean(),
            PixelRectOf(e.GetProperty("crop")), e.GetProperty("aspect").GetDouble(), e.GetProperty("tilt").GetDouble(),
            e.GetProperty("blurred").EnumerateArray().Select(PixelRectOf).ToArray(),
            e.GetProperty("exposure").GetDouble(), look);
    }

    private static void PixelRectOut(Utf8JsonWriter w, PixelRect rect)
    {
        w.WriteStartArray();
        w.WriteNumberValue(rect.X); w.WriteNumberValue(rect.Y);
        w.WriteNumberValue(rect.Width); w.WriteNumberValue(rect.Height);
        w.WriteEndArray();
    }

    /// <summary>
    /// A crop is a four-number array of X, Y, Width, Height, in that order, as PixelRectOut writes
    /// it.
    /// </summary>
    private static PixelRect PixelRectOf(JsonElement e) => new(e[0].GetInt32(), e[1].GetInt32(), e[2].GetInt32(), e[3].GetInt32());
}
