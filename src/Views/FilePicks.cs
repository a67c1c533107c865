using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Click to pick one, control-click to toggle, shift-click to run a range, and press on a
/// picked card to drag the whole pick out as files. A press on the background starts a
/// rubber band that picks whatever it sweeps over.
///
/// A match card or match row is held as one thing: picked whole, or not at all. Its
/// recordings count as one pick to the menu, the keys and the drag.
///
/// A finger or a pen never starts a rubber band: a tap on the background clears the pick,
/// and <see cref="UnpressTouch"/> puts back what a touch press changed.
///
/// Beside: the selection in the neighbouring column is cleared by a plain click here.
/// </summary>
public sealed partial class FilePicks
{
    /// <summary>
    /// Entries go with their control once it is collected, so a card that leaves the view needs no
    /// unregistering.
    /// </summary>
    readonly ConditionalWeakTable<Control, Owned> _owned = new();
    /// <summary>
    /// Paths differing only in case are one pick.
    /// </summary>
    readonly HashSet<string> _picked = new(StringComparer.OrdinalIgnoreCase);
    readonly ScrollViewer _scroll;
    readonly Canvas _layer;
    readonly LibraryView _menus;
    /// <summary>
    /// Not hit-testable, so the band never takes a press or hides the cards under it.
    /// </summary>
    readonly Border _band = new() { BorderThickness = new(1), IsVisible = false, IsHitTestVisible = false };

    /// <summary>
    /// The file a shift-click range runs from.
    /// </summary>
    string? _anchor;
    (Control Shot, Owned Owned, PointerPressedEventArgs Event, Point At)? _pressed;
    Point? _bandFrom;
    /// <summary>
    /// What was picked when a control-band began; each sweep starts from it again.
    /// </summary>
    readonly HashSet<string> _bandStarted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True only once the pointer has travelled far enough to open the band.
    /// </summary>
    bool _banding;
    Point _bandAt;
    /// <summary>
    /// Collected once per stroke and dropped when the content scrolls.
    /// </summary>
    List<(Control Shot, Control Area, string Path)>? _bandOver;
    readonly bool _doubleOpens;
    TopLevel? _keysAt;
    readonly Control _keys;
    /// <summary>
    /// Where a finger or pen touched the background; cleared once it moves 4 pixels, after which
    /// the release clears nothing.
    /// </summary>
    Point? _tapFrom;
    public FilePicks(ScrollViewer scroll, Canvas layer, LibraryView menus,
        Control keys, bool doubleOpens = false)
    {
        _doubleOpens = doubleOpens;
        _keys = keys;
        _scroll = scroll;
        _layer = layer;
        _menus = menus;
        // Clipped so the band never draws past the panel, and not hit-testable so presses reach
        // the cards below.
        _layer.ClipToBounds = true;
        _layer.IsHitTestVisible = false;
        _layer.Children.Add(_band);
        _band.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentBandBrush"));
        _band.BorderBrush = Palette.Accent;

        // Shots and match cards take their press on the way down, before the cards do.
        scroll.AddHandler(InputElement.PointerPressedEvent, OnPressedEarly, RoutingStrategies.Tunnel);
        // What no card took on the way up is a press on the background: a rubber band
        // for the mouse, a tap for a finger.
        scroll.AddHandler(InputElement.PointerPressedEvent, OnPressedLate, RoutingStrategies.Bubble);
        // Handled events too, so a drag or band armed here still sees moves and releases a card
        // has taken.
        scroll.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        scroll.AddHandler(InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Losing the capture ends a band the release will never reach.
        scroll.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => EndBand(), RoutingStrategies.Direct);
        scroll.ScrollChanged += (_, _) =>
        {
            // The cards moved under the band, so their boxes are measured again.
            if (_banding) { _bandOver = null; _bandCards = null; Sweep(); }
        };

        keys.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Bubble);
        menus.MatchesDeleting += OnMatchesDeleting;
        scroll.AttachedToVisualTree += (_, _) =>
        {
            var top = TopLevel.GetTopLevel(scroll);
            // Attaching again to the same top level adds nothing, so Ctrl+A is never handled
            // twice.
            if (top is null || top == _keysAt) return;
            // The old window's handler goes, so a moved view answers only in its new window.
            _keysAt?.RemoveHandler(InputElement.KeyDownEvent, OnWindowKey);
            _keysAt = top;
            top.AddHandler(InputElement.KeyDownEvent, OnWindowKey, RoutingStrategies.Bubble);
        };
    }

    /// <summary>
    /// Makes a part of a card answer to a pick. <paramref name="shot"/> stands for
    /// <paramref name="file"/> for hit-testing (its own press picks it and starts its
    /// drag) and is handed its state through <paramref name="mark"/>. <paramref name="play"/>
    /// is what opening the file runs; a shot that cannot open anything passes none.
    /// <paramref name="order"/> is what shift takes between two: the order the card shows it in.
    /// </summary>
    public void Own(Control shot, SavedFile file, IReadOnlyList<SavedFile> order,
        Action? play, Action<bool> mark)
    {
        // Owning a shot again replaces its entry, Area included, so Spread has to follow Own.
        _owned.AddOrUpdate(shot, new Owned(file, order, play, mark));
        if (_doubleOpens)
        {
            // Where a double click opens, a single press does not, so no hand is shown.
            shot.Cursor = Cursor.Default;
        }
        // A newly owned shot shows the current pick at once.
        mark(_picked.Contains(file.Path));
    }

    /// <summary>
    /// Gives an owned shot a larger surface that the rubber band measures instead of the
    /// shot itself. A shot that was never owned is left alone.
    /// </summary>
    public void Spread(Control shot, Control area)
    {
        if (!_owned.TryGetValue(shot, out var owned)) return;
        _owned.AddOrUpdate(shot, owned with { Area = area });
    }

    /// <summary>
    /// Makes another part of a card answer to the same file: a press on <paramref name="words"/>
    /// picks <paramref name="file"/> like one on its own shot. It has no mark and opens nothing.
    /// </summary>
    public void Own(Control words, SavedFile file, IReadOnlyList<SavedFile> order) =>
        _owned.AddOrUpdate(words, new Owned(file, order, null, null));

    /// <summary>
    /// Builds the menu for a file: <i>file</i>'s own when it is not picked, otherwise the
    /// whole pick's. <paramref name="order"/> is the card the file is shown in.
    /// </summary>
    public ContextMenu MenuOn(SavedFile file, IReadOnlyList<SavedFile> order)
    {
        var paths = order.Select(one => one.Path).ToList();
        return _picked.Contains(file.Path)
            ? _menus.MenuOn(Picked, paths, Held())
            : _menus.MenuOn([file.Path], paths, null);
    }

    /// <summary>
    /// Makes a card answer to a pick by any point on it: its menu picks the card's files
    /// whole and asks about the pick. With a <paramref name="match"/> the card stands for
    /// that match and picks it whole instead. <paramref name="matches"/>, when given, names
    /// the matches a press on the card picks along with its files. A card that holds no
    /// file shows no menu at all.
    /// </summary>
    public void Card(Control card, IReadOnlyList<SavedFile> files,
        MatchSummary? match = null, Action? inHistory = null,
        Func<IReadOnlyList<PickedMatch>>? matches = null)
    {
        _cards.AddOrUpdate(card, files);
        if (matches is not null) _sessionMatches.AddOrUpdate(card, matches);
        if (match is not null)
        {
            var held = new PickedMatch(match, files, inHistory);
            _matchCards.AddOrUpdate(card, held);
            // The card needs a menu set for a request to open one; the tunnel handler fills it in
            // first.
            card.ContextMenu = _menus.BorrowedMenu;
            card.AddHandler(InputElement.ContextRequestedEvent, (_, e) =>
            {
                // A surface nearer the press owns its own menu.
                if (Nearer(card, e)) return;
                // A right-click inside a held range keeps the range.
                if (!Held().Any(one => one.Match.Id == match.Id)) PickMatches([held]);
                var hold = Held();
                _menus.MenuOn(Files(hold),
                    hold.SelectMany(one => one.Files).Select(one => one.Path).ToList(), hold);
            }, RoutingStrategies.Tunnel);
            return;
        }
        if (files.Count == 0)
        {
            // Swallowed on the card, so no ancestor's menu opens over an empty card.
            card.AddHandler(InputElement.ContextRequestedEvent, (_, e) => e.Handled = true,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            return;
        }
        card.ContextMenu = _menus.BorrowedMenu;
        card.AddHandler(InputElement.ContextRequestedEvent, (_, e) =>
        {
            // A surface nearer the press owns its own menu.
            if (Nearer(card, e)) return;
            PickCard(card, files);
            _menus.MenuOn(Picked, files.Select(one => one.Path).ToList(), Held());
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// True when the menu request belongs nearer than this card: some control between the
    /// source and the card carries its own menu or is a card itself.
    /// </summary>
    bool Nearer(Control card, ContextRequestedEventArgs e) =>
        e.Source is Visual source && source.GetSelfAndVisualAncestors()
            .OfType<Control>().TakeWhile(one => one != card)
            .Any(one => one.ContextMenu is not null || _cards.TryGetValue(one, out _));

    /// <summary>Hands the deleting of matches to the library.</summary>
    public void DeleteMatches(IReadOnlyList<PickedMatch> matches, bool permanent = false) =>
        _menus.DeleteMatches(matches, permanent);

    /// <summary>The matches a menu from here would act on.</summary>
    public IReadOnlyList<PickedMatch> MatchesHeld => Held();

    /// <summary>
    /// Makes a match row answer to a pick: its menu picks the match when it is not held
    /// yet, and <paramref name="mark"/> is handed the row's state whenever it may have
    /// changed, with null where an open match stands with nothing picked.
    /// </summary>
    public void MatchRow(Control face, PickedMatch match, Action<bool?> mark)
    {
        _matchCards.AddOrUpdate(face, match);
        _rowMarks.AddOrUpdate(face, mark);
        mark(RowState(match.Match.Id));
        face.AddHandler(InputElement.ContextRequestedEvent, (_, e) =>
        {
            // A surface nearer the press owns its own menu.
            if (Nearer(face, e)) return;
            if (!Held().Any(one => one.Match.Id == match.Match.Id))
            {
                PickMatches([match]);
                _matchAnchor = match.Match.Id;
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// While any match is picked, only the picked matches decide; otherwise null marks the open
    /// match standing.
    /// </summary>
    bool? RowState(string id) =>
        _matches.Count > 0 ? _matches.Any(one => one.Match.Id == id)
        : _openStands ? null
        : false;

    /// <summary>The id of the match that is open, which stands as held while nothing is picked.</summary>
    string? _open;
    /// <summary>False once a toggle has emptied the pick, so the open match no longer stands as held.</summary>
    bool _openStands = true;

    /// <summary>
    /// Names the match that is open: with nothing picked it is what the menus and keys
    /// act on.
    /// </summary>
    public string? OpenMatch
    {
        set
        {
            // An unchanged value takes no restyle; a new one stands again even after a toggle
            // emptied the pick.
            if (value == _open) return;
            _open = value;
            _openStands = true;
            Restyle();
        }
    }

    /// <summary>
    /// Handed the ids of the picked matches on every restyle, and whether an open match
    /// still stands as held.
    /// </summary>
    public Action<IReadOnlySet<string>, bool>? MatchesMarked { get; set; }

    /// <summary>
    /// Returns and resets the mark a plain press on the open match's card left behind.
    /// </summary>
    public bool TakeNarrowed()
    {
        var narrowed = _narrowed;
        _narrowed = false;
        return narrowed;
    }
    bool _narrowed;

    /// <summary>The match a range of matches is counted from.</summary>
    string? _matchAnchor;


    /// <summary>What to act on: the picked matches, or the open one while nothing at all is picked.</summary>
    IReadOnlyList<PickedMatch> Held()
    {
        // A copy, so callers do not see later changes to the pick.
        if (_matches.Count > 0) return _matches.ToList();
        // The open match stands only while no file is picked either.
        if (_picked.Count == 0 && _openStands && _open is { } open && Find(open) is { } found)
            return [found];
        return [];
    }

    /// <summary>The match with <paramref name="id"/>, from the listed matches first, then from the cards.</summary>
    PickedMatch? Find(string id) =>
        _listed.FirstOrDefault(one => one.Match.Id == id)
        ?? _matchCards.Select(pair => pair.Value).FirstOrDefault(one => one.Match.Id == id);

    /// <summary>What a menu acts on: the picked files, or the files of the matches given.</summary>
    IReadOnlyList<string> Files(IReadOnlyList<PickedMatch> matches) => _picked.Count > 0
        ? Picked
        : matches.SelectMany(one => one.Files).Select(one => one.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Replaces the whole pick with these matches and their files, and forgets the file anchor.
    /// </summary>
    void PickMatches(IEnumerable<PickedMatch> matches)
    {
        Beside?.Clear();
        var ordered = Ordered(matches);
        _matches.Clear();
        _matches.AddRange(ordered);
        _picked.Clear();
        _picked.UnionWith(ordered.SelectMany(one => one.Files).Select(one => one.Path));
        _anchor = null;
        _openStands = true;
        Restyle();
    }

    /// <summary>
    /// Duplicates by id keep their first, and the rest sort by place in the listed matches;
    /// unlisted ones go last in the order given, since OrderBy is stable. Listed [a, b, c] and
    /// given [c, x, a, c] gives [a, c, x].
    /// </summary>
    List<PickedMatch> Ordered(IEnumerable<PickedMatch> matches) =>
        matches.GroupBy(one => one.Match.Id).Select(group => group.First()).ToList()
            .OrderBy(one => { for (var at = 0; at < _listed.Count; at++)
                if (_listed[at].Match.Id == one.Match.Id) return at; return int.MaxValue; }).ToList();

    /// <summary>Drops the picked matches and their files, keeping files picked on their own.</summary>
    void LetGoOfMatches()
    {
        if (_matches.Count == 0) return;
        foreach (var one in _matches.SelectMany(one => one.Files)) _picked.Remove(one.Path);
        _matches.Clear();
    }

    /// <summary>Picks a card whole: its match when it stands for one, otherwise its files, along with any matches it names.</summary>
    void PickCard(Control card, IReadOnlyList<SavedFile> files)
    {
        if (_matchCards.TryGetValue(card, out var held))
        {
            PickMatches([held]);
            _matchAnchor = held.Match.Id;
            KeysHere(card);
            return;
        }
        // Asked at press time, so the card names the matches as they are now.
        if (_sessionMatches.TryGetValue(card, out var session) && session() is { Count: > 0 } fromSession)
            PickMatches(fromSession);
        else
        {
            Beside?.Clear();
            _matches.Clear();
            _picked.Clear();
        }
        // Added after the matches, so the pick holds both the matches' files and the card's.
        _picked.UnionWith(files.Select(one => one.Path));
        // Null for an empty card, which leaves shift-click with nothing to run from.
        _anchor = files.FirstOrDefault()?.Path;
        Restyle();
        // The focus goes to the card's first shot, or to the key surface without one.
        if (Shown().FirstOrDefault(one => Avalonia.VisualTree.VisualExtensions.IsVisualAncestorOf(card, one.Shot)) is { Shot: { } shot })
            shot.Focus(NavigationMethod.Pointer);
        else KeysHere(card);
    }

    /// <summary>Gives the key surface focus, or else the first focusable control in <paramref name="card"/>.</summary>
    void KeysHere(Control card)
    {
        // The key surface wins while it can take focus and is shown.
        if (_keys.Focusable && _keys.IsEffectivelyVisible) { _keys.Focus(NavigationMethod.Pointer); return; }
        if (card.GetSelfAndVisualDescendants().OfType<InputElement>()
            .FirstOrDefault(one => one.Focusable && one.IsEffectivelyVisible) is { } element)
            element.Focus(NavigationMethod.Pointer);
    }

    /// <summary>
    /// The card a key acts on for <paramref name="hit"/>: for a match card, the file card
    /// that holds it, otherwise the card itself.
    /// </summary>
    (Control Card, IReadOnlyList<SavedFile> Files) Whole((Control Card, IReadOnlyList<SavedFile> Files) hit)
    {
        // A match card inside a file card hands the key to that outer file card, which is not
        // itself a match card.
        if (_matchCards.TryGetValue(hit.Card, out _)
            && Innermost(_cards.Where(pair => !_matchCards.TryGetValue(pair.Key, out _)
                && Avalonia.VisualTree.VisualExtensions.IsVisualAncestorOf(pair.Key, hit.Card))) is { } outer)
            return outer;
        return hit;
    }

    /// <summary>
    /// The file card holding the match last pressed, or else the open one, while it is
    /// still shown.
    /// </summary>
    (Control Card, IReadOnlyList<SavedFile> Files)? AroundPressed()
    {
        // The last pressed match comes before the open one; it counts only while shown, in a
        // window, registered as a card, and held inside a file card.
        foreach (var id in new[] { _matchAnchor, _open })
            foreach (var (card, held) in _matchCards)
                if (id is not null && held.Match.Id == id && card.IsEffectivelyVisible
                    && TopLevel.GetTopLevel(card) is not null
                    && _cards.TryGetValue(card, out var files)
                    && Whole((card, files)).Card != card)
                    return Whole((card, files));
        return null;
    }

    /// <summary>The card under the pointer and its files.</summary>
    (Control Card, IReadOnlyList<SavedFile> Files)? Hovered() =>
        Innermost(_cards.Where(pair => pair.Key.IsPointerOver && pair.Key.IsEffectivelyVisible
            && TopLevel.GetTopLevel(pair.Key) is not null && PlayRows.UnderCursor(pair.Key)));

    /// <summary>The first of <paramref name="cards"/> that holds none of the others.</summary>
    static (Control Card, IReadOnlyList<SavedFile> Files)? Innermost(
        IEnumerable<KeyValuePair<Control, IReadOnlyList<SavedFile>>> cards)
    {
        // Listed once, since it is walked twice; between unrelated cards the first one found wins.
        var list = cards.ToList();
        foreach (var (card, files) in list)
            if (!list.Any(other => other.Key != card
                && card.IsVisualAncestorOf(other.Key)))
                return (card, files);
        return null;
    }

    /// <summary>
    /// The picks of the neighbouring column, cleared when a pick is made here.
    /// </summary>
    public FilePicks? Beside { get; set; }

    /// <summary>The picked files' paths.</summary>
    public IReadOnlyList<string> Picked => _picked.ToList();

    /// <summary>Picks <paramref name="file"/>, or lets go of it when it is picked, as a control press would.</summary>
    public void Toggle(SavedFile file, IReadOnlyList<SavedFile> order) => Set(file, !_picked.Contains(file.Path));

    /// <summary>Picks or lets go of <paramref name="file"/> alone, leaving the rest of the pick as it is.</summary>
    public void Set(SavedFile file, bool on)
    {
        // A file set on its own is a file pick, so held matches go first.
        LetGoOfMatches();
        if (on) _picked.Add(file.Path); else _picked.Remove(file.Path);
        _anchor = file.Path;
        Restyle();
    }

    /// <summary>True when <paramref name="source"/> lies in a shot or match card that the picks take presses for.</summary>
    public bool Inside(StyledElement? source) => Owner(source) is not null || MatchCardAt(source) is not null;

    /// <summary>For a trial run: shoots the page with every shown file picked, then lets go.</summary>
    public void Drive(Action<string> shoot, Action<int> pump, Window owner)
    {
        _picked.UnionWith(Shown().Select(one => one.Path));
        Restyle();
        pump(800);
        shoot("picked");
        Clear();
        pump(400);
    }

    /// <summary>The matches the page lists, in the order ranges run over them. A held match the
    /// page no longer shows is let go; <paramref name="page"/> names every match the page shows
    /// where <paramref name="matches"/> is only a part of them.</summary>
    public void Listed(IReadOnlyList<PickedMatch> matches, IReadOnlySet<string>? page = null)
    {
        _listed = matches;
        // Ids compare exactly, unlike paths.
        var shown = page ?? matches.Select(one => one.Match.Id).ToHashSet(StringComparer.Ordinal);
        if (_matches.RemoveAll(one => !shown.Contains(one.Match.Id)) > 0) Restyle();
    }

    /// <summary>Matches the library is about to delete are held no more.</summary>
    void OnMatchesDeleting(IReadOnlyList<PickedMatch> matches)
    {
        var gone = matches.Select(one => one.Match.Id).ToHashSet(StringComparer.Ordinal);
        if (_matches.RemoveAll(one => gone.Contains(one.Match.Id)) > 0) Restyle();
    }

    /// <summary>True while anything is picked, for the host's Clear button.</summary>
    public bool Any => _picked.Count > 0 || _matches.Count > 0;

    /// <summary>Drops the selection. Nothing to drop takes no restyle.</summary>
    public void Clear()
    {
        // An open match that no longer stands counts as something to clear, so Clear makes it
        // stand again.
        if (_picked.Count == 0 && _matches.Count == 0 && _openStands) return;
        _picked.Clear();
        _matches.Clear();
        _anchor = null;
        _openStands = true;
        Restyle();
    }

    /// <summary>Drops whatever is picked that <paramref name="shown"/> no longer holds, for when the library changes under it.</summary>
    public void Keep(IReadOnlySet<string> shown)
    {
        // A vanished anchor is dropped so shift-click does not run from it.
        if (_anchor is { } anchor && !shown.Contains(anchor)) _anchor = null;
        if (_picked.RemoveWhere(path => !shown.Contains(path)) > 0) Restyle();
    }

    void Restyle()
    {
        foreach (var (shot, owned) in _owned) owned.Mark?.Invoke(_picked.Contains(owned.File.Path));
        // A new set each time, so the receiver may keep it.
        MatchesMarked?.Invoke(_matches.Select(one => one.Match.Id).ToHashSet(), _openStands);
        foreach (var (row, mark) in _rowMarks)
            if (_matchCards.TryGetValue(row, out var held)) mark(RowState(held.Match.Id));
    }

    /// <summary>
    /// In visual tree order, which is the order shift-click ranges run in; words, hidden,
    /// untouchable and transparent shots are left out.
    /// </summary>
    List<(Control Shot, Control Area, string Path)> Shown()
    {
        var list = new List<(Control, Control, string)>();
        if (_scroll.Content is not Visual root) return list;
        foreach (var control in root.GetVisualDescendants().OfType<Control>())
        {
            if (!_owned.TryGetValue(control, out var owned) || owned.Mark is null
                || !control.IsEffectivelyVisible || !control.IsHitTestVisible
                || control.Opacity <= 0) continue;
            list.Add((control, owned.Area ?? control, owned.File.Path));
        }
        return list;
    }

    /// <summary>
    /// The owned shot a press landed in, if any. The search stops at the scroller and at
    /// anything marked "own-press", which keeps its press to itself.
    /// </summary>
    (Control? Shot, Owned? Owned)? Owner(object? source)
    {
        if (source is not Visual visual) return null;
        foreach (var control in visual.GetSelfAndVisualAncestors().OfType<Control>())
        {
            // The search never climbs past the scroller.
            if (control == _scroll || control.Classes.Contains("own-press")) return null;
            if (_owned.TryGetValue(control, out var owned)) return (control, owned);
        }
        return null;
    }

    /// <summary>The match card a press landed in, if any, stopping where <see cref="Owner"/> stops.</summary>
    (Control? Card, PickedMatch Match)? MatchCardAt(object? source)
    {
        if (source is not Visual visual) return null;
        foreach (var control in visual.GetSelfAndVisualAncestors().OfType<Control>())
        {
            if (control == _scroll || control.Classes.Contains("own-press")) return null;
            if (_matchCards.TryGetValue(control, out var held)) return (control, held);
        }
        return null;
    }

    /// <summary>A press on a match card: picks, toggles or runs a range of matches.</summary>
    void PressedOnMatch(Control card, PickedMatch match, PointerPressedEventArgs e)
    {
        Beside?.Clear();
        var id = match.Match.Id;
        var held = Held();
        var point = e.GetCurrentPoint(_scroll).Properties.PointerUpdateKind;
        if (point == PointerUpdateKind.RightButtonPressed)
        {
            if (!held.Any(one => one.Match.Id == id))
            {
                PickMatches([match]);
                _matchAnchor = id;
            }
            return;
        }
        if (point != PointerUpdateKind.LeftButtonPressed) return;
        var toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            // The range runs from the anchor when it is still listed, else from the first held match.
            var anchor = _matchAnchor is { } last && _listed.Any(one => one.Match.Id == last)
                ? last : held.Count > 0 ? held[0].Match.Id : id;
            var page = _listed.Select(one => one.Match.Id).ToList();
            var from = page.IndexOf(anchor);
            var to = page.IndexOf(id);
            // Inclusive: from 2 to 5 takes Skip(2).Take(4), the matches at 2 through 5. A match
            // not listed picks only itself.
            List<PickedMatch> range = from >= 0 && to >= 0
                ? _listed.Skip(Math.Min(from, to)).Take(Math.Abs(from - to) + 1).ToList()
                : [match];
            // With control the range adds to what is held; Ordered drops the overlap.
            PickMatches(toggle ? held.Concat(range) : range);
            _matchAnchor = anchor;
        }
        else if (toggle)
        {
            var kept = held.Where(one => one.Match.Id != id).ToList();
            // Nothing was removed, so the match was not held and is added.
            if (kept.Count == held.Count) kept.Add(match);
            PickMatches(kept);
            // PickMatches always makes the open match stand, so this undoes that when the toggle
            // emptied the pick, and restyles again with the new value.
            _openStands = kept.Count > 0;
            _matchAnchor = id;
            Restyle();
        }
        else
        {
            // Set only when the open match's card is pressed while something other than that match
            // alone is held; TakeNarrowed reports it once.
            _narrowed = _open == id && !(held is { Count: 1 } && held[0].Match.Id == id);
            Clear();
            _matchAnchor = id;
            // Returns before marking the press handled, so the card's own press handling still
            // runs.
            return;
        }
        KeysHere(card);
        e.Handled = true;
    }

    /// <summary>
    /// A press on an owned shot or a match card, seen before the cards themselves: picks,
    /// toggles, runs a range, or arms a drag or an open for the release.
    /// </summary>
    void OnPressedEarly(object? sender, PointerPressedEventArgs e)
    {
        // A touch press remembers the pick it may change, for UnpressTouch to put back.
        _beforeTouch = ByHand(e) ? (_picked.ToList(), _anchor) : null;
        _pressed = null;
        _tapFrom = null;
        _narrowed = false;
        _moveOn = null;
        // A shot inside a match card takes the press before the match card does.
        if (Owner(e.Source) is not ({ } shot, { } owned))
        {
            // No shot, but maybe a match card, which picks its match whole.
            if (MatchCardAt(e.Source) is ({ } matchCard, { } match))
                PressedOnMatch(matchCard, match, e);
            return;
        }
        var path = owned.File.Path;
        // Any button pressed on a shot clears the neighbouring column.
        Beside?.Clear();
        var point = e.GetCurrentPoint(_scroll).Properties.PointerUpdateKind;
        if (point == PointerUpdateKind.RightButtonPressed)
        {
            // A file not already picked becomes the whole pick for its menu.
            if (!_picked.Contains(path))
            {
                // Held matches go too, so the menu acts on this file alone.
                _matches.Clear();
                _picked.Clear();
                _picked.Add(path);
                _anchor = path;
                Restyle();
            }
            return;
        }
        // Other buttons are neither picked on nor marked handled.
        if (point != PointerUpdateKind.LeftButtonPressed) return;
        LetGoOfMatches();
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            // The range runs in the order shown, or in the card's own order when the
            // anchor is not shown but sits in that card.
            var paths = Shown().Select(one => one.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var fallback = _anchor is null ? -1 : paths.FindIndex(one =>
                string.Equals(one, _anchor, StringComparison.OrdinalIgnoreCase));
            if (fallback < 0 && _anchor is { } anchor
                && owned.Order.Any(one => string.Equals(one.Path, anchor, StringComparison.OrdinalIgnoreCase)))
            {
                paths = owned.Order.Select(one => one.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                fallback = paths.FindIndex(one => string.Equals(one, anchor, StringComparison.OrdinalIgnoreCase));
            }
            var index = paths.FindIndex(one => string.Equals(one, path, StringComparison.OrdinalIgnoreCase));
            // Shift alone replaces the pick; with control the range is added.
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) _picked.Clear();
            // With the anchor nowhere to be found, the press picks just this file and makes it the
            // anchor; otherwise the anchor stays put, so the next shift-click runs from the same
            // place.
            if (fallback < 0 || index < 0)
            {
                _picked.Add(path);
                _anchor = path;
            }
            else
            {
                // Inclusive both ways: an anchor at 3 and a press at 1 picks 1, 2 and 3.
                for (var at = Math.Min(fallback, index); at <= Math.Max(fallback, index); at++)
                    _picked.Add(paths[at]);
            }
            Picking(shot, e);
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Add fails when the file is already picked, so it is removed instead.
            if (!_picked.Add(path)) _picked.Remove(path);
            _anchor = path;
            Picking(shot, e);
        }
        else
        {
            // Where a double click opens, it opens the file and makes it the pick.
            if (_doubleOpens && e.ClickCount >= 2 && Opener(owned) is { } open)
            {
                _picked.Clear();
                _picked.Add(path);
                _anchor = path;
                Restyle();
                e.Handled = true;
                open();
                return;
            }
            // A shot that does not open on the press is picked at once, keeping a
            // pick it is already part of so that it can be dragged.
            if (owned.Play is null || _doubleOpens)
            {
                // A file already in the pick keeps the whole pick so it can be dragged out; the
                // release narrows it afterwards.
                if (!_picked.Contains(path))
                {
                    _picked.Clear();
                    _picked.Add(path);
                    Restyle();
                }
                _anchor = path;
                shot.Focus(NavigationMethod.Pointer);
            }
            // Moving turns the press into a drag; releasing decides the rest.
            _pressed = (shot, owned, e, e.GetPosition(_scroll));
        }
        // Handled, so the cards below do not act on it too.
        e.Handled = true;
    }

    /// <summary>Forgets the current press and puts back the pick as it was before the last touch press.</summary>
    public void UnpressTouch()
    {
        _pressed = null;
        _tapFrom = null;
        // Only a touch press leaves anything to put back; matches are not restored.
        if (_beforeTouch is not ({ } picked, var anchor)) return;
        _beforeTouch = null;
        _picked.Clear();
        _picked.UnionWith(picked);
        _anchor = anchor;
        Restyle();
    }

    /// <summary>
    /// What opens the file: the shot's own play, or else that of any shot owning the same file.
    /// </summary>
    Action? Opener(Owned owned) => owned.Play ?? _owned.Select(pair => pair.Value)
        .FirstOrDefault(one => one.Play is not null
            && string.Equals(one.File.Path, owned.File.Path, StringComparison.OrdinalIgnoreCase))?.Play;

    void Picking(Control control, PointerPressedEventArgs e)
    {
        Restyle();
        control.Focus(NavigationMethod.Pointer);
        e.Handled = true;
    }

    /// <summary>
    /// A left press that no card took: clears for a side row, a tap for a finger, and
    /// otherwise the start of a rubber band.
    /// </summary>
    void OnPressedLate(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(_scroll).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed
            || (_scroll.Content as Visual) is not { } root) return;
        // A press on a scroll bar starts nothing.
        if (e.Source is Visual source && source.GetSelfAndVisualAncestors()
            .OfType<ScrollBar>().Any()) return;
        if (SideRow.Of(e.Source as Visual) is not null)
        {
            // A plain press on a side row clears both columns; control keeps them.
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                Clear();
                Beside?.Clear();
            }
            return;
        }
        // A finger or a pen opens no rubber band: a tap clears on release.
        if (ByHand(e))
        {
            _tapFrom = e.GetPosition(_scroll);
            return;
        }
        // The band's start is kept in content coordinates, so it stays on the cards as they
        // scroll; its moving end is kept in scroller coordinates and turned into content ones on
        // every sweep.
        _bandFrom = e.GetPosition(root);
        _bandAt = e.GetPosition(_scroll);
        _bandStarted.Clear();
        _bandMatchesStarted.Clear();
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // With control the band adds to what is already picked.
            _bandStarted.UnionWith(_picked);
            // Held, so an open match standing for the pick is kept as a picked match.
            _bandMatchesStarted.AddRange(Held());
        }
        else { Clear(); Beside?.Clear(); }
    }

    /// <summary>A press a finger or a pen made, as opposed to the mouse.</summary>
    public static bool ByHand(PointerEventArgs e) =>
        e.Pointer.Type is PointerType.Touch or PointerType.Pen;

    static int s_handsGraceMs = 1000;

    /// <summary>How long after a finger or pen contact mouse events are not taken as the mouse.</summary>
    public static int HandsGraceMs => s_handsGraceMs;

    /// <summary>True while the last device to touch the screen has been a finger or a pen.</summary>
    public static bool HandsLast { get; private set; }

    /// <summary>Fires when <see cref="HandsLast"/> turns, for anything drawn for one device at a time.</summary>
    public static event Action? HandsTurned;
    /// <summary>
    /// Half of the smallest long, so TickCount64 minus it cannot overflow and reads as a finger
    /// seen long ago, leaving the mouse in charge from the start.
    /// </summary>
    static long s_handAt = long.MinValue / 2;

    /// <summary>Watches every top level for the device in use, once.</summary>
    public static void WatchHands()
    {
        // The class handlers are added once for the whole process.
        if (s_watchingHands) return;
        s_watchingHands = true;
        // Class handlers, so every window is watched, not one in particular.
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(
            (_, e) => SawHands(e, pressed: true), RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.PointerMovedEvent.AddClassHandler<TopLevel>(
            (_, e) => SawHands(e, pressed: false), RoutingStrategies.Tunnel, handledEventsToo: true);
    }
    static bool s_watchingHands;
    static Point? s_mouseFrom;

    /// <summary>Turns to hands on a finger or pen, and back to the mouse on a press or a real mouse move.</summary>
    static void SawHands(PointerEventArgs e, bool pressed)
    {
        if (ByHand(e))
        {
            s_handAt = Environment.TickCount64;
            s_mouseFrom = null;
            TurnHands(true);
            return;
        }
        // Mouse events right after a touch are the ones the touch synthesised.
        if (!HandsLast || Environment.TickCount64 - s_handAt < HandsGraceMs) return;
        var at = e.GetPosition(null);
        if (!pressed)
        {
            // A move only counts once the mouse has travelled from where it was first seen.
            if (s_mouseFrom is not { } from) { s_mouseFrom = at; return; }
            // Counted as travel across plus travel down: 5 right and 4 down is 9, which turns back
            // to the mouse.
            if (Math.Abs(at.X - from.X) + Math.Abs(at.Y - from.Y) < 8) return;
        }
        TurnHands(false);
    }

    static void TurnHands(bool on)
    {
        // Fires only when the device actually changes.
        if (HandsLast == on) return;
        HandsLast = on;
        HandsTurned?.Invoke();
    }

    List<(Control Card, PickedMatch Match)> CardsShown()
    {
        var list = new List<(Control, PickedMatch)>();
        if (_scroll.Content is not Visual root) return list;
        // Match rows count as match cards too; only those under the scroller's content are swept.
        foreach (var (card, held) in _matchCards)
            if (card.IsEffectivelyVisible && root.IsVisualAncestorOf(card))
                list.Add((card, held));
        return list;
    }

    async void OnMoved(object? sender, PointerEventArgs e)
    {
        var pressed = e.GetCurrentPoint(_scroll).Properties.IsLeftButtonPressed;
        if (_pressed is { } hold)
        {
            // The button went up unseen, so the press is forgotten.
            if (!pressed) { _pressed = null; return; }
            var at = e.GetPosition(_scroll);
            // A press stays a press within 4 pixels on both axes: 3 right and 3 down does not
            // drag.
            if (Math.Abs(at.X - hold.At.X) < 4 && Math.Abs(at.Y - hold.At.Y) < 4) return;
            // Disarmed before the await, so moves during the drag cannot start a second one.
            _pressed = null;
            // A finger or a pen does not drag files out, nor does a sideways stroke on a side row.
            if (ByHand(e)) return;
            // Equal travel counts as sideways, which leaves the stroke to the side row.
            if (SideRow.Of(hold.Shot) is not null
                && Math.Abs(at.X - hold.At.X) >= Math.Abs(at.Y - hold.At.Y)) return;
            var path = hold.Owned.File.Path;
            // The whole pick is carried when this file is part of it.
            IReadOnlyList<string> drag = _picked.Contains(path) ? Picked : new[] { path };
            await DragOut(hold.Event, drag);
            return;
        }
        if (_tapFrom is { } tap)
        {
            if (Math.Abs(e.GetPosition(_scroll).X - tap.X) >= 4
                || Math.Abs(e.GetPosition(_scroll).Y - tap.Y) >= 4) _tapFrom = null;
            return;
        }
        if (_bandFrom is not { } from) return;
        // A missed release must not leave a band armed.
        if (!pressed) { EndBand(); return; }
        _bandAt = e.GetPosition(_scroll);
        // The band opens only once the pointer has moved a few pixels.
        if (!_banding)
        {
            var box = LibraryView.BandBox(_bandFrom.Value, Content(_bandAt));
            // Either side reaching 3 pixels opens the band.
            if (box.Width < 3 && box.Height < 3) return;
            _banding = true;
            // Captured, so moves and the release keep coming once the pointer leaves the scroller.
            e.Pointer.Capture(_scroll);
        }
        Sweep();
        e.Handled = true;
    }

    /// <summary>The point a scroller-space point is at in the panel's content, since that is what the cards are placed in.</summary>
    Point Content(Point inScroll) =>
        (_scroll.Content as Visual) is { } content
            ? _scroll.TranslatePoint(inScroll, content) ?? inScroll
            : inScroll;

    void Sweep()
    {
        if (_bandFrom is not { } at || _scroll.Content is not Visual content) return;
        var box = LibraryView.BandBox(at, Content(_bandAt));
        // The band is drawn in the layer's coordinates, not the content's.
        var shown = content.TranslatePoint(box.TopLeft, _layer) ?? box.TopLeft;
        Canvas.SetLeft(_band, shown.X);
        Canvas.SetTop(_band, shown.Y);
        _band.Width = box.Width;
        _band.Height = box.Height;
        _band.IsVisible = true;
        // Every sweep rebuilds the pick from what the stroke started with, so shrinking the band
        // lets go of what it no longer covers.
        _picked.Clear();
        _picked.UnionWith(_bandStarted);
        // The shots are collected once per stroke rather than on every move.
        _bandOver ??= Shown();
        foreach (var one in _bandOver)
        {
            // A shot with no way into the content's coordinates is passed over.
            var corner = one.Area.TranslatePoint(default, content);
            if (corner is { } point && box.Intersects(new Rect(point, one.Area.Bounds.Size)))
                _picked.Add(one.Path);
        }
        // Match cards the band touches are picked whole.
        _bandCards ??= CardsShown();
        var over = _bandCards
            .Where(one => one.Card.TranslatePoint(default, content) is { } corner
                && box.Intersects(new Rect(corner, one.Card.Bounds.Size)))
            .Select(one => one.Match);
        // Matches held at the start plus those swept, without repeats and in listed order.
        var frozen = Ordered([.. _bandMatchesStarted, .. over]);
        _matches.Clear();
        _matches.AddRange(frozen);
        _picked.UnionWith(frozen.SelectMany(one => one.Files).Select(one => one.Path));
        Restyle();
    }

    void EndBand()
    {
        // A band that never opened is just disarmed.
        if (!_banding) { _bandFrom = null; return; }
        _banding = false;
        _bandFrom = null;
        _bandOver = null;
        _bandCards = null;
        _bandStarted.Clear();
        _bandMatchesStarted.Clear();
        _band.IsVisible = false;
        // The first picked shot takes the focus, or the key surface when only matches were picked.
        if (Shown().FirstOrDefault(one => _picked.Contains(one.Path)) is { Shot: { } shot })
            shot.Focus(NavigationMethod.Pointer);
        else if (_matches.Count > 0)
            KeysHere(_scroll);
    }

    void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A tap that stayed put clears both columns on release.
        if (_tapFrom is { } tap)
        {
            _tapFrom = null;
            Clear();
            Beside?.Clear();
            return;
        }
        if (_pressed is { } hold && e.InitialPressMouseButton == MouseButton.Left)
        {
            _pressed = null;
            e.Handled = true;
            // A side row that took the press keeps it.
            if (SideRow.Of(hold.Shot) is { Took: true }) return;
            // Measured in the shot's own coordinates, so its size alone makes the box to test.
            var point = e.GetPosition(hold.Shot);
            // Where a single press opens, releasing over the shot opens it.
            if (!_doubleOpens && hold.Owned.Play is { } play
                && new Rect(hold.Shot.Bounds.Size).Contains(point))
            {
                // Opening drops the pick first.
                Clear();
                play();
                return;
            }
            // Otherwise a release over the shot narrows a larger pick down to it.
            if (hold.Owned.Play is null || _doubleOpens)
            {
                // The narrowing waits for the release, and only over the shot, so that a press on
                // a picked file can still drag the whole pick.
                if (_picked.Count > 1 && new Rect(hold.Shot.Bounds.Size).Contains(point))
                {
                    _picked.Clear();
                    _picked.Add(hold.Owned.File.Path);
                    Restyle();
                }
            }
            return;
        }
        if (_banding)
        {
            e.Pointer.Capture(null);
            EndBand();
            e.Handled = true;
            return;
        }
        // A release with an unopened band just disarms it.
        _bandFrom = null;
    }

    /// <summary>
    /// Puts <paramref name="paths"/> on the dragged pointer as copyable files and returns
    /// once the drop has been decided. A path that no longer reads as a file is left out
    /// rather than failing what did carry.
    /// </summary>
    async Task DragOut(PointerPressedEventArgs press, IReadOnlyList<string> paths)
    {
        var provider = TopLevel.GetTopLevel(_scroll)?.StorageProvider;
        // Without a window's storage provider nothing is dragged.
        if (provider is null) return;
        var transfer = new DataTransfer();
        var carried = 0;
        foreach (var path in paths)
        {
            try
            {
                // Each path is looked up in turn; one that does not resolve is left out.
                if (await provider.TryGetFileFromPathAsync(path) is { } file)
                {
                    transfer.Add(DataTransferItem.CreateFile(file));
                    carried++;
                }
            }
            catch (Exception)
            {
                // A missing or unreadable file is skipped, not a failed drag.
            }
        }
        // No drag starts when no file could be carried.
        if (carried == 0) return;
        try
        {
            // Files are only ever offered to be copied.
            await DragDrop.DoDragDropAsync(press, transfer, DragDropEffects.Copy);
        }
        catch (Exception)
        {
            // A drag the platform refuses is simply not carried.
        }
    }

    static readonly TimeSpan MoveOnFor = TimeSpan.FromSeconds(30);

    /// <summary>Ctrl+A anywhere in the window picks the card under the pointer whole, unless a text box has the focus.</summary>
    void OnWindowKey(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Exactly Ctrl+A, not yet handled, and not while a text box has the focus, which keeps its
        // own select-all.
        if (!e.Handled && e.Key == Avalonia.Input.Key.A && e.KeyModifiers == KeyModifiers.Control
            && _scroll.IsEffectivelyVisible
            && TopLevel.GetTopLevel(_scroll)?.FocusManager?.GetFocusedElement() is not TextBox
            && Hovered() is { } hit)
        {
            (var card, var files) = Whole(hit);
            PickCard(card, files);
            e.Handled = true;
        }
    }

    void OnKey(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        var scope = TopLevel.GetTopLevel(_scroll)?.FocusManager?.GetFocusedElement() as Visual;
        // The focus lies in the scroller or anything inside it.
        var inside = scope is not null && (scope == _scroll || _scroll.IsVisualAncestorOf(scope));
        // The key surface itself counts while the scroller is shown.
        var client = scope is not null && scope == _keys && _scroll.IsEffectivelyVisible;
        if (!inside && !client) return;
        if (LibraryView.UndoKey(e)) { e.Handled = true; return; }
        // Matches clear from either surface; files picked alone clear only while the focus is
        // inside.
        if (e.Key == Avalonia.Input.Key.Escape && (_matches.Count > 0 || inside && (_picked.Count > 0)))
        {
            Clear();
            e.Handled = true;
            return;
        }
        if (e.Key == Avalonia.Input.Key.A && e.KeyModifiers == KeyModifiers.Control)
        {
            // Ctrl+A picks the card under the pointer, else the focused card, else the
            // match last pressed, else everything shown.
            var fileCards = _cards.Any(pair => !_matchCards.TryGetValue(pair.Key, out _));
            if (Hovered() is { } over)
            {
                (var card, var files) = Whole(over);
                PickCard(card, files);
            }
            else if (fileCards && inside
                && Innermost(_cards.Where(pair => pair.Key == scope || pair.Key.IsVisualAncestorOf(scope!))) is { } focusedCard)
            {
                (var card, var files) = Whole(focusedCard);
                PickCard(card, files);
            }
            else if (fileCards && client && AroundPressed() is { } around)
                PickCard(around.Card, around.Files);
            else if (!fileCards && Shown().Count == 0 && _listed.Count > 0)
                PickMatches(_listed);
            else if (!fileCards && inside)
            {
                // The shown files in their card's order when they all come from one card.
                var shown = Shown();
                // Shots from one card share a single order list, so one distinct reference means
                // one card.
                var orders = shown.Select(one => _owned.TryGetValue(one.Shot, out var owner) ? owner.Order : null)
                    .Distinct(ReferenceEqualityComparer.Instance).ToList();
                var paths = orders.Count == 1 && orders[0] is IReadOnlyList<SavedFile> only
                    ? only.Select(one => one.Path).ToList()
                    : shown.Select(one => one.Path).ToList();
                // The listed matches and the shown files are picked together.
                if (_listed.Count > 0) PickMatches(_listed);
                else
                {
                    _matches.Clear();
                    _picked.Clear();
                }
                _picked.UnionWith(paths);
                Restyle();
            }
            else return;
            e.Handled = true;
            return;
        }
        var picked = Held();
        // With nothing held there is nothing for a key to act on.
        if (_picked.Count == 0 && picked.Count == 0) return;
        // From the key surface only matches count.
        if (!inside && picked.Count == 0) return;
        List<string> order;
        // The held matches' files, in match order.
        if (picked.Count > 0) order = picked.SelectMany(one => one.Files).Select(one => one.Path).ToList();
        // With no match held, the order is that of the card holding a picked file.
        else
        {
            // The first owned entry found whose file is picked gives the order.
            var owned = _owned.FirstOrDefault(pair => _picked.Contains(pair.Value.File.Path)).Value;
            order = owned?.Order.Select(one => one.Path).ToList() ?? [];
        }
        _menus.KeyOn(Files(picked), order, e, picked);
    }

    /// <summary>
    /// With no Area, the shot itself is what the band measures.
    /// </summary>
    sealed record Owned(SavedFile File, IReadOnlyList<SavedFile> Order, Action? Play, Action<bool>? Mark, Control? Area = null);
    readonly ConditionalWeakTable<Control, Action<bool?>> _rowMarks = new();
    readonly ConditionalWeakTable<Control, IReadOnlyList<SavedFile>> _cards = new();
    readonly ConditionalWeakTable<Control, PickedMatch> _matchCards = new();
    /// <summary>
    /// Kept in listed order by Ordered.
    /// </summary>
    readonly List<PickedMatch> _matches = [];
    IReadOnlyList<PickedMatch> _listed = [];
    readonly ConditionalWeakTable<Control, Func<IReadOnlyList<PickedMatch>>> _sessionMatches = new();
    (HashSet<string> Picked, string? Anchor, DateTime Asked)? _moveOn;
    (List<string> Picked, string? Anchor)? _beforeTouch;
    List<(Control Card, PickedMatch Match)>? _bandCards;
    /// <summary>Matches started with, for control to add to in a sweep.</summary>
    readonly List<PickedMatch> _bandMatchesStarted = [];
}
