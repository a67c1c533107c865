using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The library's file view: filters, the star and pick marks on tiles, and the
/// context menu and file keys it shares with other surfaces.</summary>
public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>Relabels the filter rows and hides the ones the current view makes moot;
    /// unless held, updates the filter button's count and the clear button.</summary>
    void SayFilters()
    {
        Narrowing moot = Moot;
        foreach ((Narrowing flag, MenuItem menu) in _filterRows)
        {
            SayRow(menu, Language.Of(Narrowings.First(one => one.Flag == flag).Word), _narrowing.HasFlag(flag));
            menu.IsVisible = !moot.HasFlag(flag);
        }
        if (_matchAllRow is not null) SayRow(_matchAllRow, Language.Of("Match all filters"), !_matchAny);
        // While held, the rows are still relabelled, but the button count and the clear button are
        // left as they are.
        if (_filtersHeld) return;
        // The count skips moot filters, so the button shows only the filters that narrow this
        // view.
        int count = Narrowings.Count(one => _narrowing.HasFlag(one.Flag) && !moot.HasFlag(one.Flag));
        if (_filterWord is not null) _filterWord.Text = count == 0 ? Language.Of("Filter") : $"{Language.Of("Filter")} · {count}";
        FilterButton.Classes.Set("on", count > 0);
        ClearFiltersButton.IsVisible = count > 0;
        string clear = Language.Of("Clear filters");
        ToolTip.SetTip(ClearFiltersButton, clear);
        Avalonia.Automation.AutomationProperties.SetName(ClearFiltersButton, clear);
    }

    void ClearFilters()
    {
        if (_narrowing == 0) return;
        _narrowing = 0;
        SayFilters();
        Relist();
    }

    void Narrow(Narrowing flag, bool on)
    {
        // Setting a flag to its current state is a no-op, which avoids a needless Relist.
        if (_narrowing.HasFlag(flag) == on) return;
        if (on)
        {
            _narrowing |= flag;
            // When every filter must match, videos and pictures (and replays and recordings)
            // exclude each other, so picking one drops the other.
            if (!_matchAny && flag == Narrowing.Videos) _narrowing &= ~Narrowing.Pictures;
            else if (!_matchAny && flag == Narrowing.Pictures) _narrowing &= ~Narrowing.Videos;
            else if (!_matchAny && flag == Narrowing.Replays) _narrowing &= ~Narrowing.Recordings;
            else if (!_matchAny && flag == Narrowing.Recordings) _narrowing &= ~Narrowing.Replays;
        }
        else _narrowing &= ~flag;
        SayFilters();
        Relist();
    }

    /// <summary>Applies the chosen filters, less the ones the current view makes moot, and
    /// keeps the files that pass every one, or any one where not all must match. Files whose HDR state is not known yet are read
    /// in the background, after which the listing is rebuilt.</summary>
    List<FileInfo> Narrowed(List<FileInfo> found)
    {
        if (!Filtering) return found;
        // Moot filters stay chosen in _narrowing but are ignored here. This keeps them in place
        // for a view where they apply again.
        Narrowing left = _narrowing & ~Moot;
        var unread = new List<FileInfo>();
        var tests = new List<Func<FileInfo, bool>>();
        if (left.HasFlag(Narrowing.Favorites)) tests.Add(file => Stars.Contains(file.FullName));
        if (left.HasFlag(Narrowing.Videos)) tests.Add(file => FileKinds.IsVideo(file.Name));
        if (left.HasFlag(Narrowing.Pictures)) tests.Add(file => !FileKinds.IsVideo(file.Name));
        if (left.HasFlag(Narrowing.Replays)) tests.Add(file => KindWritten(file) == FileKind.Replay);
        if (left.HasFlag(Narrowing.Recordings)) tests.Add(file => KindWritten(file) != FileKind.Replay);
        if (left.HasFlag(Narrowing.Hdr)) tests.Add(file =>
        {
            bool? hdr = Thumbnails.HdrCached(file);
            // Only the HDR test adds to unread. It is added last and All stops at the first
            // failing test, so only files that passed every other filter get queued for reading.
            if (hdr is null) unread.Add(file);
            return hdr == true;
        });
        // Files whose HDR state is unknown fail the HDR test for now, so they are hidden until the
        // read finishes.
        var kept = found.Where(file => _matchAny ? tests.Any(test => test(file)) : tests.All(test => test(file))).ToList();
        // Only one background read runs at a time. Files that are still unknown on later listings
        // wait for the Relist that follows the current read.
        if (unread.Count > 0 && !_readingForHdr)
        {
            _readingForHdr = true;
            _ = ReadForHdrAsync(unread);
        }
        return kept;
    }

    async Task ReadForHdrAsync(List<FileInfo> unread)
    {
        try
        {
            // The read is not cancelled when filters or the view change. It runs to the end, and
            // the result is checked afterwards.
            await Task.WhenAll(unread.Select(file => MediaInfo.GetAsync(file.FullName, Thumbnails.VersionOf(file), CancellationToken.None)));
        }
        catch (Exception) { }
        // The flag is reset on the UI thread even after a failed read. Without this, a failure
        // would block every later read.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _readingForHdr = false;
            // Rebuild only if the HDR filter is still chosen. Otherwise the new values would not
            // change the listing.
            if (_narrowing.HasFlag(Narrowing.Hdr)) Relist();
        });
    }

    /// <summary>The favourite star: a filled backing, the star that takes the click, and an
    /// outline on top, in a box at the tile's top right.</summary>
    (Panel, TextBlock) BuildStar(bool starred)
    {
        TextBlock back = Icons.Ink("\uF15C", 14, null);
        back.Classes.Add("starback");
        back.IsHitTestVisible = false;
        TextBlock star = Icons.Ink("\uF15D", 14, null);
        star.Classes.Add("star");
        TextBlock edge = Icons.Ink("\uF15D", 14, null);
        edge.Classes.Add("staredge");
        edge.IsHitTestVisible = false;
        var box = new Grid
        {
            Classes = { "starbox" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = StarMargin(14),
        };
        // Children are drawn in the order they are added. The outline goes on top of the star, and
        // only the star is hit-testable, so clicks reach it through the outline.
        box.Children.Add(back);
        box.Children.Add(star);
        box.Children.Add(edge);
        // This runs after the star is placed in the box, so Light finds the box as its Parent and
        // marks it as well.
        Light(star, starred);
        return (box, star);
    }

    public static Thickness StarMargin(double size)
    {
        Thickness room = Icons.Room("\uF15D", size);
        // Subtracting the glyph's own side room puts the visible star 6 from the top and right
        // edges. For example, room.Right of 2 gives a right margin of 4.
        return new Thickness(0, 6 - room.Top, 6 - room.Right, 0);
    }

    /// <summary>Fills or empties the star and marks its box to match.</summary>
    static void Light(TextBlock star, bool on)
    {
        star.Text = on ? "\uF15C" : "\uF15D";
        star.Classes.Set("on", on);
        ToolTip.SetTip(star, Language.Of(on ? "Remove from favorites" : "Add to favorites"));
        // A star that is not in a panel changes only its own look.
        if (star.Parent is Panel box) box.Classes.Set("on", on);
    }

    /// <summary>The pick tick at a tile's top left, inside a larger transparent hit area.</summary>
    static Panel BuildPickCheck()
    {
        double size = 20;
        var mark = new Avalonia.Controls.Shapes.Path
        {
            Classes = { "pickmark" },
            Data = new PolylineGeometry(new[]
            {
                new Point(size * 0.27, size * 0.52),
                new Point(size * 0.43, size * 0.68),
                new Point(size * 0.74, size * 0.36),
            }, false),
            StrokeThickness = size / 10,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        var check = new Grid
        {
            Classes = { "pickcheck" },
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6, 6, 0, 0),
            IsHitTestVisible = false,
            Children = { new Border { Classes = { "pickbox" }, CornerRadius = new CornerRadius(4) } },
        };
        check.Children.Add(mark);
        // The 44 by 44 transparent panel takes the clicks for a 20-pixel tick. The tick itself is
        // not hit-testable.
        var hit = new Panel
        {
            Classes = { "pickhit" },
            Background = Brushes.Transparent,
            Width = 44,
            Height = 44,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        hit.Children.Add(check);
        return hit;
    }

    internal static Border HdrTag(Control sized)
    {
        var corner = new TagCorner(sized, 0, 0, false, false);
        corner.Add(new PictureTag("HDR"));
        corner.Classes.Add("hdrtag");
        corner.IsVisible = false;
        return corner;
    }

    public void ShowOnly(SettingsModel settings, Action changed, Action<string> showInLibrary)
    {
        _settings = settings;
        _strip = true;
        // An earlier held list survives a second call. It is set to empty only if there was none.
        _only ??= [];
        _onlyChanged = changed;
        _showInLibrary = showInLibrary;
    }

    /// <summary>The context menu, remembered as this view's so that file keys pressed while
    /// it is open reach the view through <see cref="KeyOnMenu"/>.</summary>
    public ContextMenu BorrowedMenu { get { ContextMenu menu = Menu(); Lent.AddOrUpdate(menu, this); return menu; } }

    public static void KeyOnMenu(ContextMenu menu, KeyEventArgs e)
    {
        // Only file keys are forwarded, and only for menus handed out through BorrowedMenu.
        if (IsFileKey(e) && Lent.TryGetValue(menu, out LibraryView? owner)) owner.OnKeyDown(e);
    }

    public static bool IsFileKey(KeyEventArgs e) =>
        e.Key is Key.Delete or Key.F2 || IsCopyKey(e) || e.Key == Key.D && e.KeyModifiers == KeyModifiers.Control;

    public static bool IsCopyKey(KeyEventArgs e) => (e.Key is Key.C or Key.X) && e.KeyModifiers.HasFlag(KeyModifiers.Control);

    /// <summary>Right-clicking a file outside the selection makes that one file the
    /// selection, so the menu acts on what is under the pointer.</summary>
    bool PickForHover(string path)
    {
        int index = IndexOf(path);
        if (index < 0) return false;
        // A file that is already picked keeps the whole selection, so the menu acts on all of it.
        if (!_picked.Contains(path))
        {
            _picked.Clear();
            _picked.Add(path);
            _anchor = index;
            Restyle();
        }
        return true;
    }

    /// <summary>The menu for files another surface hands over: those files become the
    /// selection, and its listing the one the library holds.</summary>
    public ContextMenu MenuOn(string path, IReadOnlyList<string> listing) => MenuOn([path], listing);

    public ContextMenu MenuOn(IReadOnlyList<string> picked, IReadOnlyList<string> listing, IReadOnlyList<PickedMatch>? matches = null)
    {
        Take(picked, listing);
        // An empty match list is stored as null, the same as passing none.
        _heldMatches = matches is { Count: > 0 } ? matches : null;
        return Menu();
    }

    /// <summary>Deletes the files of these matches directly, without a menu, the way the
    /// menu's delete does.</summary>
    public void DeleteMatches(IReadOnlyList<PickedMatch> matches, bool permanent)
    {
        // Paths are de-duplicated without regard to case. The same list serves as both the
        // selection and the listing.
        var targets = matches.SelectMany(one => one.Files).Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Take(targets, targets);
        _heldMatches = matches;
        DeletePicked(permanent);
    }

    /// <summary>The library's file keys, run on files another surface hands over; the
    /// matches are held only for this one key.</summary>
    public void KeyOn(IReadOnlyList<string> picked, IReadOnlyList<string> listing, KeyEventArgs e, IReadOnlyList<PickedMatch>? matches = null)
    {
        if (!IsFileKey(e)) return;
        Take(picked, listing);
        _heldMatches = matches is { Count: > 0 } ? matches : null;
        // The held matches are cleared even if the key handler throws, so they never carry over to
        // a later action.
        try { OnKeyDown(e); }
        finally { _heldMatches = null; }
    }

    /// <summary>Holds the library to exactly these files: the listing, plus any picked file
    /// outside it, becomes its own, and the picked files that still exist the selection.
    /// <see cref="RefreshOnly"/> re-narrows onto the survivors.</summary>
    void Take(IReadOnlyList<string> picked, IReadOnlyList<string> listing)
    {
        // Picked files missing from the listing come first, and the listing follows in its own
        // order. Matching ignores case.
        IEnumerable<string> extra = picked.Where(path => !listing.Contains(path, StringComparer.OrdinalIgnoreCase));
        _only = extra.Concat(listing).ToList();
        Hold();
        _picked.Clear();
        // Only picked files that still exist on disk join the selection.
        _picked.UnionWith(picked.Where(File.Exists));
    }

    void Hold()
    {
        // With no held list, the library shows nothing. Paths that no longer exist are dropped.
        _files = (_only ?? []).Where(File.Exists).Select(path => new FileInfo(path)).ToList();
        _folderNames.Clear();
        _picked.RemoveWhere(path => !File.Exists(path));
    }

    bool RefreshOnly()
    {
        // Returns false when the library is not held to a given list, so the caller refreshes
        // normally.
        if (_only is null) return false;
        Hold();
        _onlyChanged?.Invoke();
        return true;
    }

}
