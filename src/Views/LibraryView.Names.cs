using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Files in the library, shown as tiles.
///
/// Clicking a tile picks it, Ctrl+Click adds or drops one, Shift+Click takes
/// the run from the last one picked to here, and a double click opens it. A
/// pen or a finger picks by holding a tile or tapping its check.
/// </summary>
public partial class LibraryView : UserControl,
    IHeaderTools, IKeepsPlace
{
    /// <summary>
    /// Lights or dims a tile's star; a star put out while only favorites are
    /// shown lists the library again.
    /// </summary>
    void SetStar(string path, bool marked, TextBlock? star) {
        if (star is not null) Light(star, marked);
        // Only putting a star out refreshes, since lighting one cannot remove a file from a
        // favorites-only list.
        if ((_favorites || _narrowing.HasFlag(Narrowing.Favorites)) && !marked)
            Refresh(true);
    }

    /// <summary>
    /// Reads what a file holds and hands it on, unless the read failed or the
    /// tile no longer wants it.
    /// </summary>
    static async void LoadDetails(FileInfo file, CancellationToken cancel, Action<MediaDetails> read) {
        MediaDetails? details;
        try {
            details = await MediaInfo.GetAsync(file.FullName, Thumbnails.VersionOf(file), cancel);
        } catch (Exception) { return; }
        // Cancellation is checked again after the await, so a tile that was dropped during the
        // read gets nothing.
        if (details is null || cancel.IsCancellationRequested) return;
        read(details);
    }

    internal static bool SaysADay(string name) => DayInName.IsMatch(Path.GetFileNameWithoutExtension(name));

    public static string Facts(FileInfo file, MediaDetails? info, bool dated = true, bool day = true) {
        var culture = Language.Formatting;
        var parts = new List<string> { Size(file.Length) };
        if (info is not null) parts.Add(Describe(info));
        if (dated) {
            var clock = file.LastWriteTime.ToString("HH:mm", culture);
            parts.Add(day ? file.LastWriteTime.ToString("d", culture) + " " + clock
                : clock);
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The frame size of a picture; for a video its height, frame rate and
    /// length.
    /// </summary>
    public static string Describe(MediaDetails info) {
        // A picture shows only its width and height. Fps and length are added only when they are
        // above zero.
        if (!info.IsVideo) return info.Width + "×" + info.Height;

        var parts = new List<string> { info.Height + "p" };
        if (info.Fps > 0)
            parts.Add(Math.Round(info.Fps).ToString(CultureInfo.CurrentCulture) + " fps");
        if (info.Duration > TimeSpan.Zero) parts.Add(Clock(info.Duration.TotalSeconds));
        return string.Join(" · ", parts);
    }

    public static string Clock(double seconds) {
        // Negative seconds count as zero. 65 gives "1:05" and 3725 gives "1:02:05"; the hours
        // field appears only from 3600 on.
        var all = (int)Math.Round(Math.Max(seconds, 0));
        return all < 3600
            ? $"{all / 60}:{all % 60:00}"
            : $"{all / 3600}:{all % 3600 / 60:00}:{all % 60:00}";
    }

    /// <summary>
    /// Marks a name read as a clip; only the file kind can be one.
    /// </summary>
    public static WrittenName Clipped(WrittenName read, bool clip) {
        return clip && read.Kind == FileKind.Replay ? read with { Clip = true } : read;
    }

    /// <summary>
    /// The name a file was written under, read first as the kind the record
    /// holds for it or, while it is being recorded, as a recording.
    /// </summary>
    static WrittenName? Named(SettingsModel? settings, WrittenRecord record,
                              FileInfo file) {
        // A kind the record remembers wins. Failing that, a file still being written is read as a
        // recording. Otherwise every kind is tried.
        FileKind? known = record.KindOf(file.FullName) is { } remembered
            ? remembered : IsBeingRecorded(file) ? FileKind.Recording : (FileKind?)null;
        return ReadName(settings, file.Name, known) is { } read
            ? Clipped(read, record.IsClip(file.FullName)) : null;
    }

    public static WrittenName? ReadName(SettingsModel? settings, string name,
                                        FileKind? known = null) {
        var stem = Path.GetFileNameWithoutExtension(name);
        if (stem.Length == 0) return null;

        foreach (var kind in KindsToTry(name, known)) {
            foreach (var pattern in Patterns(settings, kind)) {
                if (Stamped(pattern, stem) is { } when)
                    return new WrittenName(kind, when, false);
            }
        }

        return null;
    }

    /// <summary>
    /// The kinds a name is tried as: the known kind first, then the earlier kind
    /// the name points to, then the kinds that fit whether the file is a
    /// picture, and the rest last.
    /// </summary>
    static IEnumerable<FileKind> KindsToTry(string name, FileKind? known) {
        var picture = Path.GetExtension(name).Equals(".png", StringComparison.OrdinalIgnoreCase)
                   || Path.GetExtension(name).Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                   || Path.GetExtension(name).Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
        var earlier = FileKinds.EarlierKindOf(name);
        // OrderBy is stable, so kinds with equal rank keep the order of `FileKinds.All`. Rank 3
        // goes to kinds whose screenshot-ness disagrees with the picture extension, so they are
        // tried last.
        return FileKinds.All.OrderBy(kind =>
            kind == known ? 0 : kind == earlier ? 1
                : (kind == FileKind.Screenshot) != picture ? 3 : 2).ToList();
    }

    /// <summary>
    /// The patterns a kind may have been written under: the one set in the
    /// settings, the default, and the earlier default.
    /// </summary>
    static IEnumerable<string> Patterns(SettingsModel? settings, FileKind kind) {
        // A pattern that is empty or only whitespace counts as unset, and only the default and
        // earlier patterns are tried.
        var pattern = settings?.Value(FileKinds.StorageKey(settings.Value, kind, "filename_pattern")) ?? "";
        if (pattern.Trim().Length > 0) yield return pattern.Trim();
        yield return FileKinds.DefaultPattern(kind);
        yield return FileKinds.EarlierPattern(kind);
    }

    /// <summary>The time a stem states where it has the shape of a pattern, null otherwise.</summary>
    static DateTime? Stamped(string pattern, string name) {
        Regex? expression;
        // The cache of shapes is shared across calls and guarded by the lock. A null shape is
        // cached as well, so a pattern that cannot be read is not parsed again.
        lock (ShapeGate)
            if (!Shapes.TryGetValue(pattern, out expression)) {
                expression = Shape(pattern);
                Shapes[pattern] = expression;
            }

        if (expression is null) return null;

        var match = expression.Match(name);
        if (!match.Success) return null;

        // `NumberStyles.None` takes plain digits only. A group that matched but does not parse
        // gives -1, and a group that is absent gives the default passed in.
        int Figure(string group, int missing) =>
            match.Groups[group].Success
                ? int.TryParse(match.Groups[group].Value, NumberStyles.None,
                               CultureInfo.InvariantCulture, out var value) ? value : -1
                : missing;

        // A two-digit year is read as 2000 plus its value, so "24" gives 2024. A pattern without a
        // year takes the current year.
        var year = match.Groups["yy"].Success
            ? 2000 + Figure("yy", 0)
            : Figure("year", DateTime.Now.Year);
        // A -1 figure or an impossible date, such as month 13 or 30 February, makes the
        // constructor throw an ArgumentOutOfRangeException. That is an ArgumentException, so the
        // result is null.
        try {
            return new DateTime(year, Figure("month", 1), Figure("day", 1),
                                Figure("hour", 0), Figure("minute", 0),
                                Figure("second", 0), DateTimeKind.Local);
        } catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// The expression the stems a pattern writes match, or null where the
    /// pattern holds a token that cannot be read or lacks the month, day, hour
    /// or minute. Each pattern's shape is kept, so it is built only once.
    /// </summary>
    static Regex? Shape(string pattern) {
        var shape = new StringBuilder("^");
        var tokens = "";
        for (var i = 0; i < pattern.Length; i++) {
            // Literal characters go through `NameSafe` before escaping, so the shape matches the
            // name as written on disk and not the raw pattern.
            if (pattern[i] != '%') { shape.Append(Regex.Escape(FileKinds.NameSafe(pattern[i]).ToString())); continue; }
            // A lone '%' at the very end of the pattern cannot be read.
            if (i + 1 >= pattern.Length) return null;
            var cught = pattern[++i];
            if (cught == 'g') {
                // a game name, which may be missing, and with it the space
                // that follows it
                if (i + 1 < pattern.Length && pattern[i + 1] == ' ') {
                    // The game name is lazy and optional together with its space, so a name
                    // written without a game still matches.
                    shape.Append(@"(?:(?<game>.+?) )?");
                    i++;
                } else
                    shape.Append("(?<game>.*?)");
                continue;
            }
            var piece = cught switch {
                'Y' => "(?<year>[0-9]{4})",
                'y' => "(?<yy>[0-9]{2})",
                'm' => "(?<month>[0-9]{2})",
                'd' => "(?<day>[0-9]{2})",
                'H' => "(?<hour>[0-9]{2})",
                'M' => "(?<minute>[0-9]{2})",
                'S' => "(?<second>[0-9]{2})",
                '%' => @"%",
                _ => null,
            };
            if (piece is null) return null;
            shape.Append(piece);
            // Only real tokens are recorded; "%%" is a literal and counts for nothing.
            if (cught != '%') tokens += cught;
        }
        // Windows resolves a name that is already used by adding " (n)"; a
        // file so named is still read by the pattern that wrote it
        shape.Append(@"(?: \([0-9]+\))?$");
        // The month, day, hour and minute are required. The year and the seconds may be missing
        // and are filled in by `Stamped`.
        if (!tokens.Contains('m') || !tokens.Contains('d') || !tokens.Contains('H') || !tokens.Contains('M')) return null;

        try {
            return new Regex(shape.ToString(), RegexOptions.CultureInvariant);
        } catch (ArgumentException) { return null; }
    }

    public static string Title(WrittenName written, bool day = true) {
        var what = KindWord(written.Kind, written.Clip);
        var culture = Language.Formatting;
        var clock = written.When.ToString("HH:mm", culture);
        if (!day) return what + " · " + clock;

        var long_ = written.When.Year != DateTime.Now.Year;
        return what + " · " + Language.Day(written.When, long_) + " " + clock;
    }

    /// <summary>
    /// A name as it reads in the room it has, the middle given over to an ellipsis
    /// where it would otherwise be cut, so that the end of the name is kept.
    /// </summary>
    public static string Middle(string name, Avalonia.Media.FontFamily font, double size, double room) {
        // Names under four characters, a room of zero or less, a NaN room, or a name that already
        // fits are returned unchanged.
        if (name.Length < 4 || room <= 0 || double.IsNaN(room) || Wide(name, font, size) <= room)
            return name;

        // the most of the name that fits is found by a search over how much
        // of it is kept
        var best = Cut(name, 3);
        // The search runs over how many characters are kept, from 3 up to the whole name. Width
        // grows with `keep`, so the largest `keep` that fits is found in about log2(length)
        // measurements.
        int low = 3, high = name.Length;
        while (low <= high) {
            var keep = (low + high) / 2;
            var shown = Cut(name, keep);
            if (Wide(shown, font, size) <= room) { best = shown; low = keep + 1; }
            else high = keep - 1;
        }
        return best;
    }

    /// <summary>
    /// The name with its start and end kept around an ellipsis, the larger half
    /// at the start; a surrogate pair is never cut in two.
    /// </summary>
    static string Cut(string name, int keep) {
        // `keep` is held between 2 and the name's length, so both halves index inside the string.
        keep = Math.Clamp(keep, 2, name.Length);
        var head = keep / 2;
        var tail = keep - head;
        // If the last kept character at the start is a high surrogate, it is dropped so its low
        // half is not left behind the cut.
        if (tail > 0 && char.IsHighSurrogate(name[tail - 1]))
            tail--;
        // If the first kept character at the end is a low surrogate, it is dropped for the same
        // reason. This can leave one or two fewer characters than `keep`.
        if (head > 0 && char.IsLowSurrogate(name[^head]))
            head--;
        // The first `tail` characters go before the ellipsis and the last `head` after it. `tail`
        // is never smaller than `head`, so the start gets the larger half: keep 7 gives head 3 and
        // tail 4, so "abcdefghij" becomes "abcd…hij".
        return name[..tail] + "…" + name[^head..];
    }

    /// <summary>The width the text is shown at in the font and size.</summary>
    static double Wide(string text, Avalonia.Media.FontFamily font, double size) =>
        new FormattedText(
            text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(font), size, Brushes.Black).Width;

    /// <summary>
    /// Reads a tile's picture and shows it, unless the read failed or was
    /// cancelled; a picture that had to be waited for arrives with motion
    /// unless the listing is quiet.
    /// </summary>
    static async void LoadThumbnail(Border shot, string path, long version, bool quiet,
                                    CancellationToken cancel, Thumbnails.Box box) {
        var image = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        var waited = false;

        // a bitmap that was disposed before it could be shown is read once more
        for (var attempt = 0; ; attempt++) {
            Bitmap? bitmap;
            try {
                var picture = Thumbnails.GetAsync(path, box, version, cancel);
                // `waited` is taken before the await. A picture whose task has already completed
                // does not count as waited for, so it shows without motion.
                waited |= !picture.IsCompleted;
                bitmap = await picture;
            } catch (Exception) { return; }
            if (bitmap is null || cancel.IsCancellationRequested) return;

            // a picture near the box's size may be stretched to fill it; a
            // smaller one is never blown up
            int largest;
            // A bitmap disposed in the meantime is fetched once more. A second failure gives up.
            try { largest = Math.Max(bitmap.PixelSize.Width, bitmap.PixelSize.Height); }
            catch (ObjectDisposedException) { if (attempt > 0) return; continue; }
            // Stretching is allowed from 90% of the box's largest side, with the box capped at
            // 256. A box of 200 allows it from 180 pixels; a larger box allows it from 230.4.
            image.StretchDirection = largest >= Math.Min(box.Largest, 256) * 0.9
                ? StretchDirection.Both : StretchDirection.DownOnly;

            // If `Show` refuses the bitmap, there is a single retry, the same as for a disposed
            // bitmap.
            if (Thumbnails.Show(image, Thumbnails.Key(path, box, version), bitmap)) break;
            if (attempt > 0) return;
        }

        // the picture the shot held before is released
        if (shot.Child is Image previous && previous != image)
            Thumbnails.Release(previous);
        shot.Child = image;

        if (waited && !quiet)
            Motion.Arrive(image, 0, cancel);
    }

    /// <summary>
    /// A press picks the tile the way a file manager does: Ctrl adds or drops
    /// one, Shift takes the run from the last one picked, a right press keeps a
    /// selection it lands in, and a double click opens the tile. A press by hand
    /// on a tile's check, or while picking by hand, is left to the hold and the
    /// tap.
    /// </summary>
    void OnTilePressed(string path, PointerPressedEventArgs e) {
        var index = IndexOf(path);
        if (index < 0) return;
        // a side button picks nothing
        if (IsSideButton(e.GetCurrentPoint(this).Properties.PointerUpdateKind)) return;

        Focus();

        // a press by hand keeps the selection it found, so the release can put
        // it back
        _collapseTo = null;
        // The selection is copied, so the release can put it back even after this press has
        // changed `_picked`.
        _beforeTouch = FilePicks.ByHand(e) ? (_picked.ToList(), _anchor) : null;

        // a press by hand on the check, or while picking by hand, waits for the
        // hold or the tap
        if (FilePicks.ByHand(e) && (!_picking || _pickMany)
            && !IsFolderEntry(path) && (_handPicking || OnPickCheck(e.Source))) {
            _handPress = (path, OnPickCheck(e.Source));
            _dragFrom = null; _dragPress = null;
            return;
        }
        _handPicking = false;

        var update = e.GetCurrentPoint(this).Properties.PointerUpdateKind;
        // When only one may be picked, Ctrl and Shift are ignored and every press acts as a plain
        // one.
        var modifiers = _picking && !_pickMany ? KeyModifiers.None : e.KeyModifiers;

        // while picking, nothing is dragged, and modifiers count only where
        // many may be picked
        _dragFrom = update == PointerUpdateKind.LeftButtonPressed && !_picking
            ? e.GetPosition(this) : null;
        _dragPress = update == PointerUpdateKind.LeftButtonPressed && !_picking ? e : null;

        // a right press keeps a selection it lands in
        if (update == PointerUpdateKind.RightButtonPressed) {
            if (!_picked.Contains(path)) {
                _picked.Clear(); _picked.Add(path); _anchor = index;
                Restyle();
            }
            return;
        }

        // Shift replaces the selection with the run but leaves the anchor where it was, so further
        // Shift presses extend from the same start. The run stops at `EntryCount`.
        if (modifiers.HasFlag(KeyModifiers.Shift) && _anchor >= 0) {
            var from = Math.Min(_anchor, index);
            var through = Math.Max(_anchor, index);
            _picked.Clear();
            for (var show = from; show <= through && show < EntryCount; show++)
                _picked.Add(EntryAt(show));
        } else if (modifiers.HasFlag(KeyModifiers.Control)) {
            // A false result from `Add` means the path was already picked, so it is dropped
            // instead.
            if (!_picked.Add(path)) _picked.Remove(path);
            _anchor = index;
        } else {
            // a plain press on one of several picked keeps them together
            // until the release settles it
            if (!_picked.Contains(path)) {
                _picked.Clear(); _picked.Add(path);
            } else if (_picked.Count > 1) {
                // The collapse to this one tile waits for the release, so a drag can still carry
                // the whole selection.
                _collapseTo = path;
            }
            _anchor = index;
        }
        Restyle();

        // a double click picks the tile alone and opens it
        if (e.ClickCount >= 2
            && !modifiers.HasFlag(KeyModifiers.Control) && !modifiers.HasFlag(KeyModifiers.Shift)) {
            _collapseTo = null;
            _picked.Clear(); _picked.Add(path); Restyle();
            // The event is marked handled only for folder entries.
            e.Handled = IsFolderEntry(path);
            OpenEntry(path);
        }
    }

    /// <summary>Whether a press came from a tile's pick check.</summary>
    static bool OnPickCheck(object? source) => source is Visual visual
        && visual.GetSelfAndVisualAncestors().OfType<Avalonia.Controls.Panel>().Any(panel => panel.Classes.Contains("pickhit"));

    /// <summary>
    /// Shows the pick checks where the last pointer was a hand, and stops
    /// picking by hand where it was not.
    /// </summary>
    void ShowHands() {
        var hands = FilePicks.HandsLast;
        ((StyledElement)Tiles).Classes.Set("touch", hands);
        if (!hands) _handPicking = false;
    }

    /// <summary>
    /// A tap by pen or finger on the tile whose press was held back picks or
    /// drops it.
    /// </summary>
    void OnTileTapped(string path, TappedEventArgs e) {
        if (e.Pointer.Type is not (PointerType.Touch or PointerType.Pen)
            || _handPress?.Item1 != path) return;

        _handPress = null;
        e.Handled = true;
        TogglePickByHand(path);
    }

    /// <summary>
    /// Holding a tile by hand picks it, where the press was on its check or
    /// picking by hand has begun.
    /// </summary>
    void OnTileHeld(string path) {
        // The hold counts as on the check only if that press was on this same path.
        var onCheck = _handPress is (var pressed, true) && pressed == path;
        var picked = _handPicking || onCheck;
        _handPress = null;
        if (!picked || _picked.Contains(path)) return;

        var index = IndexOf(path);
        if (index < 0) return;

        _picked.Add(path);
        _anchor = index;
        // picking by hand has begun
        _handPicking = true;
        Restyle();
    }

    /// <summary>
    /// Picks or drops a tile by hand; picking by hand ends once nothing is
    /// picked.
    /// </summary>
    void TogglePickByHand(string path) {
        var index = IndexOf(path);
        if (index < 0) return;
        if (!_picked.Add(path)) _picked.Remove(path);
        _anchor = index;
        // Picking by hand lasts while anything remains picked.
        _handPicking = _picked.Count > 0;
        Restyle();
    }

    /// <summary>
    /// Ends a press; the selection kept back by a press by hand is put back.
    /// </summary>
    void UnpressTouch() {
        _collapseTo = null; _dragFrom = null; _dragPress = null; _tapFrom = null;
        // Only a press by hand leaves a saved selection; any other press ends after the fields are
        // cleared.
        if (_beforeTouch is not (var list, var anchor)) return;
        _beforeTouch = null;
        _picked.Clear(); _picked.UnionWith(list); _anchor = anchor;
        Restyle();
    }
}
