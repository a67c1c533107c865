using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

using static FileOrder;

/// <summary>
/// Finds the picture behind a preview, and a line that says where it came from. The order is:
/// the chosen file if it can be read, then the newest screenshot, then a frame from the newest
/// replay or recording. A video gives its middle frame rather than being decoded whole.
/// </summary>
public static class PreviewPictures
{
    public static readonly IReadOnlyList<string> Pictures =
        new[] { "*.png", "*.jpg", "*.jpeg", "*.jxr", "*.bmp", "*.gif", "*.webp", "*.tif", "*.tiff" };

    public static readonly IReadOnlyList<string> Videos =
        new[] { "*.mp4", "*.mkv", "*.mov", "*.webm", "*.avi", "*.m4v", "*.wmv" };

    /// <summary>
    /// What would be read instead of <see cref="Read(FileInfo)"/>. A test can then check which
    /// file is chosen without decoding it.
    /// </summary>
    public static Func<string, Bitmap?>? ReadForTest => testRead;

    /// <summary>Guards <see cref="_last"/>, the last picture that was read.</summary>
    private static readonly object Gate = new();

    /// <summary>How many preview reads are pending or running.</summary>
    private static int _waiting;

    private static (string path, Bitmap picture)? _last;

    private static Where WhereOf(SettingsModel settings, string chosenKey, string? game)
        => new(settings.Value(chosenKey).Trim(),
            FileKinds.FolderFor(settings, FileKind.Screenshot),
            FileKinds.FolderFor(settings, FileKind.Replay),
            FileKinds.FolderFor(settings, FileKind.Recording),
            FileKinds.PatternPrefix(settings, FileKind.Replay),
            FileKinds.PatternPrefix(settings, FileKind.Recording),
            LibraryView.BeingRecorded, game);

    /// <summary>Where <see cref="FindAsync"/> will look, for a status line's folder part.</summary>
    public static string PlaceOf(SettingsModel settings, string chosenKey, string? game = null)
        => WhereOf(settings, chosenKey, game).Place;

    public static async Task<PreviewPicture> FindAsync(
        SettingsModel settings,
        string chosenKey = "input_overlay.preview_picture",
        string? game = null)
    {
        var where = WhereOf(settings, chosenKey, game);
        // The count goes up before the work is queued and always comes down in the finally block,
        // even when the search throws.
        Interlocked.Increment(ref _waiting);
        try
        {
            // ConfigureAwait(true) brings the result back on the caller's context, so a caller on
            // the UI thread can use the bitmap there. The search and decode run on the pool.
            var found = await Task.Run(() => Find(where)).ConfigureAwait(true);
            return new PreviewPicture(found.Picture, Said(found), found.From is Source.Chosen or Source.ChosenVideo);
        }
        finally { Interlocked.Decrement(ref _waiting); }
    }

    /// <summary>
    /// A game's backdrop art, cut to 16:9 around its centre. It is null for no game, for the
    /// monitor, and for art that can't be loaded.
    /// </summary>
    public static async Task<Bitmap?> GameArtAsync(string game)
    {
        // "Monitor" is matched exactly and stands for no game, so it has no art.
        if (game.Length == 0 || game == "Monitor") { return null; }

        Bitmap? art;
        try { art = await GameArt.LoadAsync(game, GameArt.Kind.Backdrop); }
        catch (Exception) { return null; }

        // Art with no pixels would give an empty canvas, so it is treated like missing art.
        if (art is null || art.PixelSize is { Width: <= 0 } or { Height: <= 0 }) { return null; }

        // The widest 16:9 cut that fits inside the picture.
        var width = Math.Min(art.PixelSize.Width, (int) Math.Round(art.PixelSize.Height * 16.0 / 9.0));
        var height = Math.Min(art.PixelSize.Height, (int) Math.Round(width * 9.0 / 16.0));
        var canvas = new RenderTargetBitmap(new(width, height));
        using (var context = canvas.CreateDrawingContext())
        {
            // The source rectangle is centred on the art and drawn 1:1 onto the canvas.
            context.DrawImage(art,
                new Rect((art.PixelSize.Width - width) / 2.0, (art.PixelSize.Height - height) / 2.0, width, height),
                new Rect(0, 0, width, height));
        }
        return canvas;
    }

    /// <summary>
    /// Reads a file as a still off the UI thread. It is null when the file can't be read.
    /// </summary>
    public static async Task<Bitmap?> TryAsync(string path)
    {
        Interlocked.Increment(ref _waiting);
        try { return await Task.Run(() => Read(path)).ConfigureAwait(true); }
        finally { Interlocked.Decrement(ref _waiting); }
    }

    /// <summary>What to say when <see cref="TryAsync"/> couldn't read a file.</summary>
    public static string Unreadable(string path)
        => string.Format(CultureInfo.CurrentCulture,
            Language.Of("Couldn't read {0}, so the test background stays as it was"), Path.GetFileName(path));

    private static Found Find(Where where)
    {
        // An empty setting means nothing was chosen. A chosen file that is gone or can't be read
        // falls through to the screenshots.
        if (where.Chosen.Length > 0 && File.Exists(where.Chosen))
        {
            var file = new FileInfo(where.Chosen);
            var result = Read(file);
            if (result is not null)
            {
                // A chosen video is told apart so the status line can say its middle frame is
                // shown.
                return new(result, IsVideo(file.FullName) ? Source.ChosenVideo : Source.Chosen,
                    file.Name, "", file.LastWriteTime);
            }
        }

        // Only the three newest screenshots are tried. A folder full of broken files then can't
        // hold up the preview.
        foreach (var file in Newest(where.Shots, f => FileKinds.Matches(FileKind.Screenshot, f.Name), where).Take(3))
        {
            var shot = Read(file);
            if (shot is not null)
            {
                return new(shot, Source.Screenshot, file.Name, GameOf(file, where.Shots), file.LastWriteTime);
            }
        }

        // The written record is loaded once per search and shared by every clip's KindOf.
        var written = WrittenRecord.Load();
        // Replays and recordings together, newest first. The recordings folder is searched
        // only when it is a different folder.
        var clips =
            (from file in Newest(@where.Replays, f => FileKinds.IsVideo(f.Name), @where)
                select (file, root: @where.Replays))
            .Concat(!Same(where.Replays, where.Recordings)
                ? from file in Newest(@where.Recordings, f => FileKinds.IsVideo(f.Name), @where)
                    select (file, root: @where.Recordings)
                : []);
        // Both folders' clips are merged and sorted again, so the newest clip wins whichever
        // folder it is in. As with screenshots, only three are tried.
        foreach (var (file, root) in clips.OrderBy(pair => pair.file, Comparer<FileInfo>.Create(Newer)).Take(3))
        {
            var clip = Read(file);
            if (clip is not null)
            {
                return new(clip, KindOf(file, root, where, written), file.Name, GameOf(file, root), file.LastWriteTime);
            }
        }

        // When is default here. Said doesn't show a day for Source.Nothing.
        return new(null, Source.Nothing, "", "", default);
    }

    // The check ignores case and a trailing separator. The same folder written in different
    // ways then counts as one folder.
    private static bool Same(string a, string b)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // GetFullPath throws on a malformed path. The raw strings are compared instead, so the
            // search still goes on.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    // Every file of the wanted kind anywhere under the root, newest first. The file being
    // recorded is left out. When a game is asked for, other games' files are left out too.
    private static IEnumerable<FileInfo> Newest(string root, Func<FileInfo, bool> kind, Where where)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return [];
            }

            return new DirectoryInfo(root)
                .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Where(kind)
                .Where(file => !string.Equals(file.FullName, where.Recording, StringComparison.OrdinalIgnoreCase))
                .Where(file => where.Game is not { } game || string.Equals(GameOf(file, root), game, StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => file, Comparer<FileInfo>.Create(Newer)).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    // Whether a clip is a recording or a replay. The written record answers first, when it
    // knows the file. With separate folders, the folder the clip lives in decides. In a shared
    // folder, the recording prefix decides; when neither prefix is set, the file name's own
    // pattern decides.
    private static Source KindOf(FileInfo clip, string root, Where where, WrittenRecord written)
    {
        if (written.KindOf(clip.FullName) is { } kind)
        {
            // The written record is checked first because it knows a file's kind whatever its name
            // or folder.
            return kind == FileKind.Recording ? Source.Recording : Source.Replay;
        }

        if (!Same(where.Replays, where.Recordings))
        {
            return Same(root, where.Recordings) ? Source.Recording : Source.Replay;
        }

        // A recording prefix counts only when it is set and differs from the replay prefix. An
        // equal prefix would mark every replay as a recording.
        var prefixIs = where.RecordingPrefix.Length > 0 && !where.RecordingPrefix.Equals(where.ReplayPrefix, StringComparison.OrdinalIgnoreCase)
            && clip.Name.StartsWith(where.RecordingPrefix, StringComparison.OrdinalIgnoreCase);
        return prefixIs || where.RecordingPrefix.Length == 0 && where.ReplayPrefix.Length == 0
                && FileKinds.EarlierKindOf(clip.Name) == FileKind.Recording
            ? Source.Recording
            : Source.Replay;
    }

    // The first folder of a file's path below the root, which names its game. It is empty for
    // a file right in the root or outside it.
    private static string GameOf(FileInfo file, string root)
    {
        try
        {
            var relative = Path.GetRelativePath(root, file.DirectoryName ?? root);
            // "." means the file is right in the root. A ".." start or a rooted result means it
            // lies outside the root, for example on another drive.
            if (relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            {
                return "";
            }

            // Only the first folder names the game. For example, "Game/2024/clip.mp4" gives
            // "Game".
            return relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])[0];
        }
        catch (Exception)
        {
            return "";
        }
    }

    // The status line for what was found: where it came from and, when known, its game and
    // day.
    private static string Said(Found found)
    {
        // The year is shown only for a file from another year than the current one.
        var day = Language.Day(found.When, found.When.Year != DateTime.Now.Year, false, false);
        string Say(string withGame, string without) => found.Game.Length > 0
            ? string.Format(CultureInfo.CurrentCulture, Language.Of(withGame), found.Game, day)
            : string.Format(CultureInfo.CurrentCulture, Language.Of(without), day);
        return found.From switch
        {
            Source.Chosen => string.Format(CultureInfo.CurrentCulture, Language.Of("Chosen: {0}"), found.Name),
            Source.ChosenVideo => string.Format(CultureInfo.CurrentCulture, Language.Of("Chosen: {0}, its middle frame"), found.Name),
            Source.Screenshot => Say("Your latest screenshot, {0}, {1}", "Your latest screenshot, {0}"),
            Source.Replay => Say("No screenshots yet, so a frame from your latest replay, {0}, {1}", "No screenshots yet, so a frame from your latest replay, {0}"),
            Source.Recording => Say("No screenshots yet, so a frame from your latest recording, {0}, {1}", "No screenshots yet, so a frame from your latest recording, {0}"),
            _ => Language.Of("Black until you save a screenshot, replay or recording"),
        };
    }

    /// <summary>
    /// pattern[1..] drops the leading '*', so "*.mp4" checks that the path ends with ".mp4",
    /// ignoring case.
    /// </summary>
    public static bool IsVideo(string path) => Videos.Any(pattern => path.EndsWith(pattern[1..], StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads a file as a still. It is null when the file is gone or can't be read.
    /// </summary>
    private static Bitmap? Read(string path)
    {
        try
        {
            return File.Exists(path) ? Read(new FileInfo(path)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // A file that hasn't changed since the last read isn't decoded again.
    private static Func<string, Bitmap?>? testRead;

    private static Bitmap? Read(FileInfo file)
    {
        // The key holds path, write time and size. A file rewritten in place gets a new key and is
        // decoded again.
        var key = $"{file.FullName}|{file.LastWriteTimeUtc.Ticks}|{file.Length}";
        lock (Gate)
        {
            // A cache hit returns the same Bitmap instance that was handed out before, not a copy.
            if (_last is { } last && last.path == key) { return last.picture; }
        }

        Bitmap? picture;
        try
        {
            // When a test reader is set it takes the place of decoding, unless it returns null.
            picture = testRead?.Invoke(file.FullName)
                ?? (IsVideo(file.FullName) ? Middle(file.FullName) : Still(file.FullName));
        }
        catch (Exception)
        {
            return null;
        }

        // Only a picture is remembered. A file that couldn't be read is tried again next time.
        if (picture is not null)
        {
            lock (Gate)
            {
                _last = (key, picture);
            }
        }
        return picture;
    }

    /// <summary>
    /// A picture file as a still, at up to 1600 pixels.
    /// </summary>
    private static Bitmap? Still(string path)
    {
        // The player is used only when clips can be played. If it gives no frame, the file is
        // decoded as a plain picture.
        if (FileKinds.Matches(FileKind.Screenshot, path) && Clips.Available)
        {
            // A screenshot goes through the player first. The player decodes and turns it the
            // same way the monitor's preview does.
            var frame = ByPlayer(path);
            if (frame is not null)
            {
                return frame;
            }
        }

        if (!Thumbnails.TryReadPixels(path, 1600, out var width, out var height, out var bgra))
        {
            return null;
        }

        // The array is pinned so it can't move while the bitmap is built from its address. The pin
        // is freed as soon as the constructor returns.
        var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            return new(PixelFormat.Bgra8888, AlphaFormat.Opaque,
                pin.AddrOfPinnedObject(), new(width, height), new(96, 96), width * 4);
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>
    /// A screenshot's still, decoded by the player. It shows the same way the monitor's
    /// preview shows it.
    /// </summary>
    private static Bitmap? ByPlayer(string path)
    {
        var reader = Native.rd_open(path, new(256), 256);
        if (reader == IntPtr.Zero) { return null; }

        var buffer = IntPtr.Zero;
        try
        {
            Native.rd_size(reader, out var naturalWidth, out var naturalHeight);
            // A zero or negative size means the reader has nothing to show, and Fit would divide
            // by it.
            if (naturalWidth <= 0 || naturalHeight <= 0) { return null; }

            var (width, height) = Fit(naturalWidth, naturalHeight);
            // The buffer holds 4 bytes per pixel, BGRA, and the stride is width * 4. It is freed
            // in the finally block once the bitmap has been built from it.
            buffer = Marshal.AllocHGlobal(width * height * 4);
            // Asks up to 40 times, 5 ms apart, until the frame is ready.
            for (var attempt = 0; attempt < 40; attempt++)
            {
                // 1 means the frame is ready and a negative value means it failed. Anything else
                // means not yet, so it asks again. The wait is at most about 200 ms.
                var got = Native.rd_frame(reader, buffer, width, height, width * 4, 1, out _);
                if (got == 1)
                {
                    return new(PixelFormat.Bgra8888, AlphaFormat.Opaque,
                        buffer, new(width, height), new(96, 96), width * 4);
                }
                if (got < 0) { return null; }
                Thread.Sleep(5);
            }
            return null;
        }
        finally
        {
            if (buffer != IntPtr.Zero) { Marshal.FreeHGlobal(buffer); }
            // The reader is closed on every path, including early returns.
            Native.rd_close(reader);
        }
    }

    private static Bitmap? Middle(string path)
    {
        if (!Clips.Available
            || Native.rd_film_measure(path, out var naturalWidth, out var naturalHeight, out var duration) != 0)
        {
            return null;
        }

        // The clip's middle frame, at up to 1600x900 and in the clip's own shape.
        var (width, height) = Fit(naturalWidth, naturalHeight);
        using var reader = StillReader.Open(path, width, height);
        if (reader is null) { return null; }

        // The size the reader reports is the size of the frame it returns.
        width = reader.Width;
        // The reader may return a different size than the one asked for. The buffer and stride
        // must follow what it reports.
        height = reader.Height;
        var buffer = Marshal.AllocHGlobal(width * height * 4);
        try
        {
            // duration / 2 is the middle of the clip. A negative result from Frame means no frame
            // was read.
            return reader.Frame(duration / 2, buffer, width * 4) < 0
                ? null
                : new(PixelFormat.Bgra8888, AlphaFormat.Opaque, buffer, new(width, height), new(96, 96), width * 4);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static (int width, int height) Fit(int width, int height)
    {
        // The scale is never more than 1, so small pictures are not enlarged. For example,
        // 3840x2160 gives min(0.417, 0.417) = 0.417, so 1600x900. 1000x3000 gives min(1.6, 0.3) =
        // 0.3, so 300x900.
        var scale = Math.Min(1.0, Math.Min(1600.0 / width, 900.0 / height));
        // Each side is at least 2 pixels, even for a very thin picture.
        return (Math.Max(2, (int) Math.Round(width * scale)), Math.Max(2, (int) Math.Round(height * scale)));
    }

    private sealed record Where(
        string Chosen, string Shots, string Replays, string Recordings,
        string ReplayPrefix, string RecordingPrefix, string Recording, string? Game = null)
    {
        // Every setting the search goes by, one per line, for a status line.
        public string Place
            => string.Join('\n', [Chosen, Shots, Replays, Recordings, ReplayPrefix, RecordingPrefix, Game ?? ""]);
    }

    /// <summary>
    /// Everything found, and what it should be said to be. <see cref="Picture"/> is what the
    /// preview shows. <paramref name="When"/> is when the file was last written, for the status
    /// line. <paramref name="Game"/> is the game the file belongs to, when known.
    /// </summary>
    private sealed record Found(Bitmap? Picture, Source From, string Name, string Game, DateTime When);

    private enum Source { Chosen, ChosenVideo, Screenshot, Replay, Recording, Nothing }
}
