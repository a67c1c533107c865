/*
 * Supports the library view's drag, popup and tile work: moving entries in the "more" popup by
 * pointer or keys, finding files and subfolders to list, labelling and sizing folder and file
 * tiles, and passing picked files to the edit, share and show handlers. The pointer handlers in
 * SlipOn share _entryHeld, _entryAt and _carried: a press records the entry, a move past a small
 * threshold lifts it, and later moves carry it until a release or capture loss puts it down.
 * MoreClosed and capture loss both leave the landing to the row when _rowBefore is set. The
 * picked-file actions read _files and _picked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    private void EndSlide(object? sender, PointerCaptureLostEventArgs e)
    {
        // _holding is cleared before the parameterless EndSlide runs.
        _holding = null;
        EndSlide();
    }
    private void AddFolderChosen(ToggleButton add)
    {
        // The toggle is unchecked and the popup closed before the folder step starts; the
        // AddFolderAsync call is not awaited, so this returns at once.
        add.IsChecked = false;
        CloseMore();
        AddFolderAsync();
    }
    private void MoreKeyDown(StackPanel list, ToggleButton add, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseMore();
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Up or Key.Down)
        {
            // The popup's toggles come first and the add button last, so arrow keys wrap through
            // all of them.
            var entries = list.Children.OfType<ToggleButton>().Append(add).ToList();
            int at = entries.FindIndex(one => one.IsFocused);
            // With 3 entries and focus on index 2, Down gives (2+1)%3=0 and Up gives (2+2)%3=1;
            // with nothing focused either key picks index 0.
            int next = at < 0 ? 0 : (at + (e.Key == Key.Down ? 1 : entries.Count - 1)) % entries.Count;
            entries[next].Focus(NavigationMethod.Directional);
            e.Handled = true;
        }
    }
    private void MoreClosed(Popup more, IFocusManager? focus, IInputElement? before)
    {
        TabStrip.Children.Remove(more);
        // A folder carried from the question lands with it; one visiting the row is the row's to land.
        if (_rowBefore is null) PutDown();
        // Cleared only if this popup is still the current one, so a newer popup opened meanwhile
        // is kept.
        if (_more == more) { _more = null; _moreList = null; }
        // Focus goes back to the earlier element only when nothing holds focus after the popup
        // closes.
        if (focus?.GetFocusedElement() == null) before?.Focus();
    }
    private void SlipOn(ToggleButton entry)
    {
        // Tunnel routing with handledEventsToo records the press even when the toggle handles it
        // itself.
        entry.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            _entryHeld = entry;
            _entryAt = e.GetPosition(this);
            _entryDragged = false;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        entry.PointerMoved += (_, e) =>
        {
            if (_carried == entry) { CarryOn(e); return; }
            if (_entryHeld != entry) return;
            var here = e.GetPosition(this);
            // A 4-pixel dead zone on each axis: a move of (3,4) from the press stays a click,
            // while (5,0) lifts the entry.
            if (Math.Abs(here.X - _entryAt.X) <= 4 && Math.Abs(here.Y - _entryAt.Y) <= 4) return;
            Lift(entry, e);
        };
        entry.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // Every release clears the held entry, but only a carried entry is put down and marks
            // the release handled; a plain click passes through.
            _entryHeld = null;
            if (_carried != entry) return;
            PutDown();
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        entry.PointerCaptureLost += (_, _) =>
        {
            if (_carried == entry && _rowBefore == null) PutDown();
        };
    }
    /// <summary>
    /// An empty recorded path never matches; otherwise full paths are compared ignoring case.
    /// </summary>
    private static bool IsRecorded(FileInfo file, string recorded)
        => recorded.Length > 0 && string.Equals(file.FullName, recorded, StringComparison.OrdinalIgnoreCase);
    private static bool Lists(FileInfo file, Func<string, bool> shows, Func<string, bool> belongs, string recorded)
        => shows(file.Name) && belongs(file.FullName) && !IsRecorded(file, recorded);
    /// <summary>
    /// Only screenshots are hidden, and only while _clipsOnly is set.
    /// </summary>
    private bool ShowsKind(FileKind kind) => !_clipsOnly || kind != FileKind.Screenshot;
    private (FileKind, string) FolderOfKind(FileKind kind) => (kind, FileKinds.FolderFor(_settings, kind));
    /// <summary>
    /// Searches every level under root with the Deep options, keeping files that pass Lists.
    /// </summary>
    private Found FindBelow(string root, Func<string, bool> shows, Func<string, bool> belongs, string recorded)
        => Found.Of(new DirectoryInfo(root).EnumerateFiles("*", Deep).Where(file => Lists(file, shows, belongs, recorded)).ToList(), false);
    /// <summary>
    /// Lists the folder's own files plus its subfolders in names order. Uncounted, visible
    /// subfolders get -1 and the total is -1. Counted, every subfolder's count adds to the total,
    /// hidden or not, but only visible non-empty ones are listed: 2 files, a hidden subfolder with
    /// 3 and a visible one with 0 give total 5 and no folders.
    /// </summary>
    private Found FindIn(string folder, Func<string, bool> shows, Func<string, bool> belongs, string recorded, StringComparer names, bool counted)
    {
        var dir = new DirectoryInfo(folder);
        if (!dir.Exists) return Found.Of(new List<FileInfo>(), false);
        var files = dir.EnumerateFiles().Where(file => Lists(file, shows, belongs, recorded)).ToList();
        var folders = new List<(DirectoryInfo, int)>();
        int total = files.Count;
        foreach (var sub in dir.EnumerateDirectories().OrderBy(entry => entry.Name, names))
        {
            bool hidden = (sub.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
            if (!counted)
            {
                if (!hidden) folders.Add((sub, -1));
            }
            else
            {
                int inside = CountIn(sub, shows, belongs, file => IsRecorded(file, recorded)).Item1;
                total += inside;
                if (!hidden && inside != 0) folders.Add((sub, inside));
            }
        }
        return new Found(files, folders, counted ? total : -1, false);
    }
    /// <summary>
    /// With a star list, starred files are used and count and recorded are ignored.
    /// </summary>
    private Found FindStarredOrNewest(List<string>? stars, bool clipsOnly, List<(FileKind, string)> kinds, int count, string recorded)
        => stars != null ? Found.Of(StarredFiles(stars, clipsOnly), false) : NewestFiles(kinds, count, recorded);
    /// <summary>
    /// Like Lists, but excludes files by IsBeingRecorded rather than by a recorded path.
    /// </summary>
    private static bool TileCounts(FileInfo file, Func<string, bool> shows, Func<string, bool> belongs)
        => shows(file.Name) && belongs(file.FullName) && !IsBeingRecorded(file);
    /// <summary>
    /// Names are set only for "all" and game tiles; other tiles keep their text. A count below zero
    /// shows a single space, zero shows "Empty", and the accessible name then drops the facts.
    /// </summary>
    private void LabelFolderTile(TextBlock name, TextBlock facts, Border? tile, bool all, bool added, FileKind kind, bool game, string title, int count)
    {
        Said();
        if (all)
        {
            name.Text = added ? Language.Of("All files") : AllName(kind);
        }
        else if (game)
        {
            string plain = GameArt.Plain(PlayRows.GameTitle(title));
            // Falls back to the raw title when the plain title is null or empty.
            name.Text = !string.IsNullOrEmpty(plain) ? plain : title;
        }
        facts.Text = count < 0 ? " "
            : count == 0 ? Language.Of("Empty")
            : string.Format(CultureInfo.CurrentCulture, Language.Count(count, "1 file", "{0} files"), count);
        if (tile != null)
            AutomationProperties.SetName(tile, count < 0 ? name.Text : $"{name.Text}, {facts.Text}");
    }
    private void SizeFolderTile(StackPanel stack, Border shot, TextBlock name)
    {
        stack.Width = _shot;
        stack.Height = _body;
        shot.Width = _shot;
        shot.Height = ShotTall;
        name.MaxWidth = _shot;
    }
    private static bool HasName(string[] names, string wanted)
        => names.Any(name => name.Equals(wanted, StringComparison.CurrentCultureIgnoreCase));
    /// <summary>
    /// Reloads only when ShotBox differs from the box last used and loading is not cancelled; the
    /// box returned is what the caller compares against next time.
    /// </summary>
    private Thumbnails.Box ReloadShot(Border shot, FileInfo file, Thumbnails.Box box, CancellationTokenSource loading)
    {
        var now = ShotBox;
        if (now != box && !loading.IsCancellationRequested)
        {
            box = now;
            LoadThumbnail(shot, file.FullName, Thumbnails.VersionOf(file), true, loading.Token, box);
        }
        return box;
    }
    private void StarPressed(FileInfo file, TextBlock star, PointerPressedEventArgs e)
    {
        // Only the left-button press acts, and it is marked handled so the tile does not also take
        // it.
        if (e.GetCurrentPoint(this).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
        e.Handled = true;
        SetStar(file.FullName, Stars.Toggle(file.FullName), star);
    }
    private IReadOnlyList<string> ListedPaths() => _files.Select(one => one.FullName).ToList();
    private void LabelFileTile(FileInfo file, WrittenName? written, MediaDetails? read, TextBlock name, TextBlock facts, Border tile, Border hdrTag, TextBlock star)
    {
        Said();
        // Without a written name the existing text is kept.
        if (written is { } title) name.Text = Title(title, true);
        // The third flag is true only when there is no written name and SaysADay is false for the
        // file name.
        facts.Text = Facts(file, read, written == null && !SaysADay(file.Name), true);
        ToolTip.SetTip(facts, facts.Text);
        string label = written is { } named ? Title(named, true) : Path.GetFileNameWithoutExtension(file.Name);
        AutomationProperties.SetName(tile, $"{label}, {facts.Text}");
        // The HDR tag needs read details that report Hdr.
        hdrTag.IsVisible = read != null && read.Hdr;
        Light(star, Stars.Contains(file.FullName));
    }
    private void SizeFileTile(StackPanel stack, Border shot, Grid picture, TextBlock name, TextBlock facts)
    {
        stack.Width = _shot;
        stack.Height = _body;
        shot.Width = _shot;
        shot.Height = ShotTall;
        picture.Height = ShotTall;
        name.MaxWidth = _shot;
        facts.MaxWidth = _shot;
    }
    private void ShortenName(TextBlock name, FileInfo file)
        => name.Text = Middle(Path.GetFileNameWithoutExtension(file.Name), FontFamily, 12, _shot);
    private List<string> PickedPaths()
        => _files.Where(one => _picked.Contains(one.FullName)).Select(one => one.FullName).ToList();
    private void EditPicked()
    {
        var videos = PickedVideos();
        // Two or more picked videos go to edit together; otherwise only the first picked file is
        // edited.
        if (videos.Count > 1)
        {
            EditTogetherRequested?.Invoke(videos);
            return;
        }
        var first = FirstPickedFile();
        if (first != null) EditRequested?.Invoke(Listing(first.FullName));
    }
    private void SharePicked(string name)
    {
        var first = FirstPickedFile();
        if (first != null) ShareRequested?.Invoke(first.FullName, name);
    }
    private void EditPickedForShare(int limit)
    {
        var first = FirstPickedFile();
        if (first == null) return;
        var clip = _shareClip;
        // Nothing is edited without a share clip; the range runs from 0 to the clip's seconds
        // under the given limit.
        if (clip != null)
            EditRequested?.Invoke(Listing(first.FullName) with { Range = EditorView.RangeFor(0, clip.Seconds, limit) });
    }
    private void ShowPickedInExplorer()
    {
        string? first = FirstPicked();
        // An "all" entry opens the current folder instead of its own path.
        if (first != null) Chrome.ShowInExplorer(IsAllEntry(first) ? CurrentFolder() : first);
    }
    private void ShowPickedInLibrary()
    {
        var first = FirstPickedFile();
        if (first != null) _showInLibrary?.Invoke(first.FullName);
    }
    private void ShowPickedInHistory()
        => (_heldMatches is { Count: 1 } held ? held[0]?.InHistory : null)?.Invoke();
}
