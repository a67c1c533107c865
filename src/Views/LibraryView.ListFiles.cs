using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    // ONE PLACE THAT QUOTES A FILE's NUMBERS on its tile. It looks for the chip it put there
    // and never adds a second, so a later answer refines the same chip, and it changes nothing
    // when the number is the same.
    private static void ShowMatch(Border tile, FileInfo file, Matches matches, bool resay)
    {
        if (tile.Child is not StackPanel row || row.Children.Count == 0 || row.Children[0] is not Grid frame) return;
        var matched = matches.For(file);
        var chip = frame.Children.OfType<Border>().FirstOrDefault(border => border.Classes.Contains("match"));
        // The chip's Tag holds the version it shows, so an unchanged version leaves the chip in
        // place; no chip and no match compare equal as two empty strings.
        if (((chip?.Tag as string) ?? "") == (matched?.Version ?? ""))
        {
            // Resay refreshes the wording of the same chip without rebuilding it, and only when
            // asked.
            if (resay && chip != null && matched != null) MatchChip.Resay(chip, matched);
            return;
        }
        if (chip != null) frame.Children.Remove(chip);
        var shot = frame.Children.OfType<Border>().FirstOrDefault(border => border.Classes.Contains("shot"));
        if (matched != null)
        {
            // The shot's picture rides the chip only when the tile has a shot.
            var mark = shot == null
                ? MatchChip.Build(matched, null)
                : MatchChip.Build(matched, () => shot.Child as Avalonia.Controls.Image, shot);
            // The chip goes just before the picture edge when the frame has one, so the edge stays
            // drawn above it; otherwise it goes last.
            if (mark != null) frame.Children.Insert(
                frame.Children.FirstOrDefault(PictureEdge.Is) is { } edge
                    ? frame.Children.IndexOf(edge) : frame.Children.Count, mark);
        }
        var info = frame.Children.OfType<Panel>().FirstOrDefault(panel => panel.Classes.Contains("pickhit"));
        // The pick-hit panel is pushed 58 right while a match chip stands, so the two do not
        // overlap; with no chip it returns to 0.
        if (info != null) info.Margin = new Thickness(frame.Children.OfType<Border>().Any(border =>
            border.Classes.Contains("match")) ? 58 : 0, 0, 0, 0);
    }

    // The listing leaves the UI thread; a listing that does not come back in time is
    // finished later, and the page waits with a sign meanwhile.
    private void ListFiles(bool force)
    {
        if (_settings == null) return;
        SizeTiles();
        SayFilters();
        var folder = CurrentFolder();
        _stale = false;
        _sharedFolder = SharedFolder(_settings);
        _written = WrittenRecord.Latest(); // what garmeza itself wrote, read once for the whole listing
        var (of, read) = Plan(folder);
        Found found;
        // A relist for the same key takes the last listing as it is, without touching the disk
        // again.
        if (_reuse && _lastFound is { } used && used.Item1 == of) found = used.Item2;
        else if (!Gathered(of, read, force, out found))
        {
            // A listing that is still out while the tab changes takes the old tiles down rather
            // than showing another tab's files.
            if (_tabChanging) TakeDown();
            // The waiting sign shows only on an empty grid; tiles already shown stay up until the
            // listing comes back.
            Waiting(Tiles.Children.Count == 0);
            return;
        }
        _lastFound = (of, found);
        List<FileInfo> files;
        try
        {
            files = new List<FileInfo>(found.Files);
            // The mixed strip keeps the order the listing gave unless favorites are shown.
            if (!Mixed || _favorites || !_strip) Sort(files);
            if (_search.Length > 0)
            {
                // Searching spans the truthful places: in the per-kind view the one folder,
                // in the mixed view every kind's folder.
                var roots = Mixed
                    ? FileKinds.All.Select(kind => Within(FileKinds.FolderFor(_settings, kind))).ToList()
                    : new List<string> { Within(Root()) };
                files = files.Where(file => Searched(file, roots)).ToList();
            }
            files = Narrowed(files);
        }
        catch (Exception) { files = new List<FileInfo>(); }
        Waiting(false);
        var folders = found.Folders;
        var names = folders.Select(entry => entry.Item1.FullName).ToList();
        // The all-files tile is offered only at the top level and only when there are subfolders.
        bool contents = !Inside && folders.Count > 0;
        if (contents) names.Insert(0, AllPath());
        Watch(Mixed ? FileKinds.All.Select(kind => FileKinds.FolderFor(_settings, kind)).ToList() : new List<string> { Root() });
        var shown = $"{_kind}|{_favorites}|{_folderTab}|{folder}|{_sub}|{_search}|{Order}|{_narrowing}";
        Recount(found); // the folders' counts came with the listing itself
        // The cut notice shows only in the recent grid with nothing narrowing it, since a search
        // or filter lists without the cap.
        ShowCut(found.Cut && _recent > 0 && !_strip && !_favorites && _search.Length == 0 && !Filtering);
        // Nothing changed in what is asked, the files or the folders, so the tiles are only
        // restyled.
        if (!force && shown == _shown && Same(files, _files) && names.SequenceEqual(_folderNames, StringComparer.OrdinalIgnoreCase)) { Restyle(); return; }
        bool sameFolders = names.SequenceEqual(_folderNames, StringComparer.OrdinalIgnoreCase);
        _folderNames = names;
        _quietListing = _tabChanging;
        // The same view with the same folders updates the tiles in place instead of rebuilding
        // them, keeping the picks and scroll.
        if (files.Count > 0 && shown == _listing && sameFolders && Reconcile(files))
        {
            _shown = shown;
            ForgetWhatWent();
            Restyle();
            Enable(_picked.Count);
            return;
        }
        // Cancelling the old token stops thumbnails still loading for tiles about to be discarded.
        _loading.Cancel();
        _loading = new CancellationTokenSource();
        foreach (var item in Tiles.Children) Discard(item);
        Tiles.Children.Clear();
        // Outside the recent view, thumbnails of files no longer listed are let go; the comparison
        // ignores case like the paths.
        if (_recent == 0) Thumbnails.ForgetOthers(files.Select(file => file.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase));
        _files = files;
        FolderText.Text = _search.Length > 0 || Filtering ? Root() : folder;
        AutomationProperties.SetHelpText(FolderButton, Language.Of("Open this folder"));
        FolderButton.IsVisible = !Mixed;
        UpButton.IsEnabled = Inside && !_favorites;
        ForwardButton.IsEnabled = _forward.Count > 0 && !_favorites;
        HomeButton.IsEnabled = Inside && !_favorites;
        _counts.Clear();
        if (contents) Tiles.Children.Add(BuildFolderTile(AllPath(), AllTitle(), new DirectoryInfo(folder), found.AllCount, false));
        foreach (var (entry, count) in folders) Tiles.Children.Add(BuildFolderTile(entry.FullName, entry.Name, entry, count, !Inside && _folderTab == null));
        SayNothing(null);
        _shown = shown;
        // An empty folder says plainly what is in there, never a blank grid.
        if (files.Count == 0 && folders.Count == 0)
        {
            // Picks, the range anchor and the listing are cleared, since no tile is left to hold them.
            SayNothing(folder);
            _picked.Clear();
            _anchor = -1;
            _listing = null;
            Enable(0);
            return;
        }
        ForgetWhatWent();
        for (int i = 0; i < files.Count; i++) Tiles.Children.Add(BuildTile(files[i]));
        Realize();
        Enable(_picked.Count);
        _listing = shown;
    }

    // WHAT A FOLDER THAT HAS NOTHING IN IT SAYS - said plainly, never a blank grid.
    private string Nothing(string folder) => _search.Length > 0 || Filtering ? Language.Of("Nothing here matches that.")
        : _recent > 0 ? (CanEncode
            ? Language.Of("Nothing has been recorded yet. Save your first replay, recording or screenshot to see them here.")
            : Language.Of("Nothing has been saved yet. Screenshots you take will show here."))
        : _favorites ? Language.Of("Nothing favorited yet. Click the star on a file to add it here.")
        : _folderTab == null ? (Directory.Exists(folder) || !DriveMissing(folder)
            ? Language.Of("Nothing here yet.")
            : Language.Of("This folder cannot be found. If it is on another drive, check that the drive is plugged in."))
        : (Directory.Exists(folder) ? Language.Of("No videos or pictures here.")
            : Language.Of("This folder cannot be found. If it is on another drive, check that the drive is plugged in."));

    /// <summary>The token names the page the nothing card's button goes to.</summary>
    public event Action<string>? PageRequested;

    // Is the stage saying nothing - standing empty or speaking a sentence where the tiles would be?
    private bool SaysNothing => EmptyText.IsVisible || _nothingCard.IsVisible;

    // When the recent view is empty and a page can be asked for, one card speaks for the place;
    // otherwise the plain sentence does.
    private void SayNothing(string? folder)
    {
        // The card stands in only for an empty recent view with no search or filter, when encoding
        // is possible and a host listens for the page request.
        bool wanted = folder != null && _recent > 0 && _search.Length == 0 && !Filtering
            && CanEncode && PageRequested != null;
        _nothingCard.Content = wanted ? NothingCard.Middle(NothingCard.Make(_settings, token => PageRequested?.Invoke(token)), _strip ? null : Scroller) : null;
        bool before = _nothingCard.IsVisible;
        _nothingCard.IsVisible = wanted;
        PlaceStripCard();
        // The sentence is blank while the card speaks, so the two never show together.
        EmptyText.Text = folder != null && !wanted ? Nothing(folder) : "";
        EmptyText.IsVisible = EmptyText.Text.Length > 0;
        if (before != wanted) ShowsNothingCardChanged?.Invoke(); // the host resizes for the card's height
    }

    // In a strip the card takes the room it is given; elsewhere it keeps the column's width.
    public double StripRoom { set { _stripRoom = value; PlaceStripCard(); } }

    private void PlaceStripCard()
    {
        // NaN room means the host gave none, and the card then stretches like elsewhere.
        bool strip = _strip && !double.IsNaN(_stripRoom);
        _nothingCard.Width = strip ? _stripRoom : double.NaN;
        _nothingCard.HorizontalAlignment = strip ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
    }

    /// <summary>The nothing card is up instead of the word — the host's cue to size the
    /// window by the card's own height.</summary>
    public bool ShowsNothingCard => _nothingCard.IsVisible;
    public event Action? ShowsNothingCardChanged;

    // The listing brought each folder its number, so the count boxes are answered from it.
    private void Recount(Found listing)
    {
        if (_counts.Count == 0) return;
        // A count below zero means the listing did not count that folder, and its box is left as
        // it was.
        if (listing.AllCount >= 0 && _counts.TryGetValue(AllPath(), out var whole)) whole(listing.AllCount);
        foreach (var (child, count) in listing.Folders)
            if (count >= 0 && _counts.TryGetValue(child.FullName, out var box)) box(count);
    }

    // A capped listing says so, rather than pretending the folder holds no more.
    private void ShowCut(bool on)
    {
        MoreText.IsVisible = on;
        MoreText.Text = on ? Language.Of("Showing the newest 200 files. Search or filter to find older ones.") : "";
    }

    private void Sort(List<FileInfo> files)
    {
        if (Order == 6)
        {
            // By game: alphabetically by the game's plain title, files without a game last,
            // newest first within a game.
            var doubles = files.Select(file => (file, game: GameFolderOf(file))).ToList();
            // Each distinct game's plain title is worked out once, not in every comparison; a file
            // with no game gets an empty title.
            var names = doubles.Select(one => one.game).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(game => game, game => game.Length == 0 ? "" : GameArt.Plain(PlayRows.GameTitle(game)), StringComparer.OrdinalIgnoreCase);
            doubles.Sort((a, b) =>
            {
                var an = names[a.game]; var bn = names[b.game];
                // An empty title sorts after any named game, whichever side it is on.
                if ((an.Length == 0) != (bn.Length == 0)) return an.Length == 0 ? 1 : -1;
                var alpha = string.Compare(an, bn, StringComparison.CurrentCultureIgnoreCase);
                return alpha == 0 ? FileOrder.Newer(a.file, b.file) : alpha;
            });
            files.Clear();
            files.AddRange(doubles.Select(one => one.file));
            return;
        }
        // Orders 2 and 3 are by name and are sorted below; every other order takes its comparer
        // from Orders.
        if (Order is not (2 or 3))
        {
            files.Sort(Orders[Order].Item2);
            return;
        }
        // By name: the name the grid shows, then the file name.
        var settings = _settings;
        var record = _written;
        // Order 2 ascends and order 3 descends; the file name breaks ties in the same direction.
        int way = Order == 2 ? 1 : -1;
        // The key is the kind word and the time as yyyyMMddHHmmss, so files of one kind sort by
        // time; a file without a name sorts by its own stem.
        var wanted = files.Select(file => (file, by: Named(settings, record, file) is { } named ? KindWord(named.Kind, named.Clip) + " · " + named.When.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) : Path.GetFileNameWithoutExtension(file.Name))).ToList();
        wanted.Sort((a, b) =>
        {
            var date = string.Compare(a.by, b.by, StringComparison.CurrentCultureIgnoreCase);
            return way * (date != 0 ? date : string.Compare(a.file.Name, b.file.Name, StringComparison.OrdinalIgnoreCase));
        });
        files.Clear();
        files.AddRange(wanted.Select(one => one.file));
    }

    internal static string KindWord(FileKind kind, bool clip = false) => Language.Of(kind switch
    {
        FileKind.Recording => "Recording",
        FileKind.Screenshot => "Screenshot",
        _ => clip ? "Clip" : "Replay"
    });

    // SEARCH READS WHAT THE GRID SHOWS: the file name first, then the folders below the roots,
    // the game the file was made in, and the title the tile speaks. Case-insensitive.
    private bool Searched(FileInfo file, IReadOnlyList<string> roots)
    {
        var word = _search;
        if (file.Name.Contains(word, StringComparison.OrdinalIgnoreCase)) return true;
        var folder = file.DirectoryName ?? "";
        foreach (var root in roots)
            if (folder.Length > root.Length && folder.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && folder[root.Length..].Contains(word, StringComparison.OrdinalIgnoreCase)) return true;
        var stamp = GameFolderOf(file);
        if (stamp != null && stamp.Length > 0 && PlayRows.GameTitle(stamp).Contains(word, StringComparison.OrdinalIgnoreCase)) return true;
        // The titles are remembered per language, so a language change reads them afresh.
        if (_titlesIn != Language.Wording)
        {
            _titles.Clear();
            _titlesIn = Language.Wording;
        }
        // The title is worked out once per file and language and then read from the cache.
        if (!_titles.TryGetValue(file.FullName, out var title))
        {
            title = Named(_settings, _written, file) is { } named ? Title(named, true) : "";
            _titles[file.FullName] = title;
        }
        return title.Contains(word, StringComparison.OrdinalIgnoreCase);
    }

    // A folder on a drive that is gone is not an empty folder.
    internal static bool DriveMissing(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(folder);
            // An empty root means a relative path, which is never taken as a missing drive; any
            // path error also counts as not missing.
            return !string.IsNullOrEmpty(root) && !Directory.Exists(root);
        }
        catch (Exception) { return false; }
    }

    public static TimeSpan Patience { get; set; } = TimeSpan.FromMilliseconds(150);
    public static Action? ReadingForTest { get; set; }
    public static bool WaitsUnpumped { get; set; }

    private static bool InTime(Task files, TimeSpan patience)
    {
        if (!WaitsUnpumped) return files.Wait(patience);
        // With processing disabled the UI thread waits without running other dispatcher work, so
        // nothing can re-enter the listing meanwhile.
        using var _ = Avalonia.Threading.Dispatcher.UIThread.DisableProcessing();
        return files.Wait(patience);
    }

    // Relists reusing the last gathered listing when it is for the same place.
    private void Relist()
    {
        _reuse = true;
        try
        {
            Refresh(true);
        }
        finally
        {
            _reuse = false;
        }
    }

    // What to gather and the key that names it, decided on the UI thread before the work
    // rides the pool.
    private System.ValueTuple<string, Func<Found>> Plan(string folder)
    {
        var recorded = BeingRecorded;
        if (Mixed)
        {
            var stars = _favorites ? Stars.Paths.ToList() : null;
            var kinds = FileKinds.All.Where(CountableKind).Select(kind => (kind, FileKinds.FolderFor(_settings!, kind))).ToList();
            var clipsOnly = _clipsOnly;
            // A search or filter in the full mixed view lists without the cap; otherwise only the
            // newest _recent files are read.
            var count = !_strip && !_favorites && (_search.Length > 0 || Filtering) ? int.MaxValue : _recent;
            // The key carries everything the gathering depends on, so a reading is reused only for
            // an identical ask.
            return (stars != null ? $"stars|{clipsOnly}|{string.Join("|", stars)}"
                    : $"recent|{count}|{recorded}|{string.Join("|", kinds.Select(one => one.Item2))}",
                () => FindStarredOrNewest(stars, clipsOnly, kinds, count, recorded));
        }
        var shows = Shows();
        var belongs = BelongsHere();
        var root = Root();
        // A search or a filter spans every folder of the tab.
        if (_search.Length > 0 || Filtering || All)
            return ($"deep|{_kind}|{_folderTab}|{_clipsOnly}|{_sharedFolder}|{recorded}|{root}",
                () => FindBelow(root, shows, belongs, recorded));
        bool counted = _folderTab == null;
        var inDisplayOrder = StringComparer.Create(CultureInfo.CurrentCulture, true); // the File Explorer order
        return ($"here|{_kind}|{_folderTab}|{_clipsOnly}|{_sharedFolder}|{recorded}|{folder}",
            () => FindIn(folder, shows, belongs, recorded, inDisplayOrder, counted));
    }

    // Which files belong in this kind's own folder when it shares its folder with another kind.
    private System.Func<string, bool> BelongsHere()
    {
        if (_folderTab != null || _settings == null || !FileKinds.Ambiguous(_kind)
            || !_sharedFolder || FileKinds.OneTab(_settings)) return _ => true;
        var kind = _kind;
        var written = _written;
        var mine = FileKinds.PatternPrefix(_settings, kind);
        var theirs = FileKinds.PatternPrefix(_settings, kind == FileKind.Replay ? FileKind.Recording : FileKind.Replay);
        return path => Belonging(kind, path, written, mine, theirs);
    }

    // Whether this listing's gathering is settled - on this thread. A reading already made for the
    // same key is used straight away; one already under way is not started twice.
    private bool Gathered(string of, Func<Found> read, bool force, out Found found)
    {
        // A reading finished later for this same key is taken once and then dropped.
        if (_read is { } pending && pending.Item1 == of)
        {
            _read = null; found = pending.Item2; return true;
        }
        found = Found.Of(new List<FileInfo>(), false);
        // A reading under way for the same key is marked to run again when it ends, and a forced
        // ask stays forced.
        if (_reading is { Of: var open } reading && open == of)
        {
            reading.Again = true;
            reading.Force |= force;
            return false;
        }
        // LongRunning gives the disk read its own thread, so a slow drive does not hold a pool
        // thread; a failed read gives an empty listing.
        var task = Task.Factory.StartNew(() =>
        {
            try { ReadingForTest?.Invoke(); return read(); }
            catch (Exception) { return Found.Of(new List<FileInfo>(), false); }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        // While pointing, the longer of the two waits is used.
        if (InTime(task, _pointing && PointingPatience > Patience ? PointingPatience : Patience))
        {
            _reading = null;
            found = task.Result;
            return true;
        }
        // A read past its time is kept and finished later; the page shows the waiting sign until
        // then.
        _reading = new Reading { Of = of, Files = task, Force = force };
        FinishLater(_reading);
        return false;
    }
}
