using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    private void ToggleStar()
    {
        if (_stars is null || !HasFile) return;
        _stars.Toggle(_path);
        ShowStar();
    }

    public void ShowStarAgain() => ShowStar();

    /// <summary>Shown without its chrome: the keys sit closer under the strip.</summary>
    public bool Bare { get; set; }

    private void SpaceKeys()
    {
        // The transport sits 12 below the timeline, or 8 when bare; in the live view the
        // timeline's tail already takes part of that gap, and the result never goes below zero.
        var margin = new Thickness(0, Math.Max((Bare ? 8 : 12) - (Reviewing ? 0 : _timeline.Tail), 0), StripEnd, 0);
        if (_transport.Margin != margin) _transport.Margin = margin;
    }

    /// <summary>
    /// An unopened editor offers only keys that serve both clips and stills, and none of the
    /// per-clip extras; each later clause keeps a key back until its own feature is there.
    /// </summary>
    private bool Allowed(Control key) => (!_unopened
        || !_notForStills.Contains(key) && !_onlyForStills.Contains(key)
        && key != _webcamKey && key != _inputsKey && key != _saidKey && key != _tracksKey)
        && (key != _webcamKey || HasWebcam)
        && (key != _tracksKey || TracksWanted)
        && (key != _inputsKey || _pressesFound is ClipPresses.Found.Elsewhere or ClipPresses.Found.Ready)
        && (key != _saidKey || SaidChoices is { Enabled: true } && !_still)
        && (key != _kindsKey || KindsWanted)
        && (key != _listKey || HasFile && !Filling)
        && (!_still ? !_onlyForStills.Contains(key) : !_notForStills.Contains(key));

    private void FitTransport()
    {
        Fit(_transport, _spare);
        if (_playRow is not null) Fit(_playRow, _playSpare);
        CentreFacts();
    }

    private void CentreFacts()
    {
        // The first visible key on the right side carries a left margin that the facts box may
        // grow into.
        var right = _transport.Children.OfType<StackPanel>().Where(side => side.IsVisible && Grid.GetColumn(side) == 2)
            .SelectMany(side => side.Children).FirstOrDefault(key => key.IsVisible);
        var wide = right?.Margin.Left ?? 0;
        var take = new Thickness(0, 0, -wide, 0);
        if (Reviewing && _transport.Bounds.Width > 0 && _transport.ColumnDefinitions.Count == 3)
        {
            var width = _transport.Bounds.Width;
            double left = _transport.ColumnDefinitions[0].ActualWidth,
                   rightEdge = width - _transport.ColumnDefinitions[2].ActualWidth + wide,
                   centre = width / 2 - (left + rightEdge) / 2;
            var room = rightEdge - left - _factsBox.Padding.Left - _factsBox.Padding.Right;
            // Headroom is half of what the summary leaves of that space; the box can only move
            // that far before its text would be cut.
            var headroom = Math.Max(0, (room - _summary.WidthFitting(room)) / 2);
            centre = Math.Truncate(Math.Clamp(centre, -headroom, headroom));
            // The box is moved by padding one side with twice the offset: an offset of 10 adds 20
            // on the left, one of -10 adds 20 on the right.
            take = new Thickness(Math.Max(0, centre * 2), 0, -wide + Math.Max(0, -centre * 2), 0);
        }
        if (_factsBox.Margin != take) _factsBox.Margin = take;
    }

    /// <summary>Playback tests only: have the facts gone into the summary, away from the details?</summary>
    public static bool FactsAwayForTest { get; private set; }

    private void Fit(Grid row, List<Control[]> spares)
    {
        var narrowed = row == _playRow ? 2 * _playInset : 0;
        var width = row.Bounds.Width - narrowed;
        if (width <= 0 || spares.Count == 0) return;
        var shown = row.Children.OfType<StackPanel>().Where(side => side.IsVisible)
            .SelectMany(side => side.Children).ToList();

        // Save each key's last real width, so a hidden one is counted at its full size.
        foreach (var key in shown)
            if (key.IsVisible && key.DesiredSize.Width > 0) _widths[key] = key.DesiredSize.Width;

        var spare = spares.SelectMany(group => group).ToHashSet();
        var first = row == _playRow && _portraitRoom.Parent == _middleKeys;
        var always = shown.Where(key => !spare.Contains(key)).Sum(WidthOf);
        var sides = row.Children.OfType<StackPanel>().Count(side => side.IsVisible && side.Children.Count > 0);
        var gaps = 12.0 * Math.Max(1, sides - 1);
        var fullName = row == _transport && _fullNameBox.IsVisible;
        if (fullName) gaps += Math.Min(FullNameWanted(), 300) + 12;
        var portrait = first ? _portraitWide + 12 : 0.0;
        // The portrait room is skipped when deciding what to hide only once the row has shrunk
        // below the width it had before the portrait moved in, so the portrait gives way first.
        var alone = first && _rowAlone > 0 && width < _rowAlone - 0.5;

        // Hide the spare keys a group at a time, in order, until the rest fit.
        int hidden = 0;
        while (hidden < spares.Count && Needed(hidden) + (alone ? 0 : portrait) > width) hidden++;

        if (first)
        {
            // The portrait gets whatever width is left after the keys still shown, never more than
            // its full size nor less than zero.
            var room = Math.Clamp(width - Needed(hidden), 0, portrait);
            if (Math.Abs(_portraitRoom.Width - room) > 0.5 || double.IsNaN(_portraitRoom.Width)) _portraitRoom.Width = room;
        }
        else if (row == _playRow && _format?.IsVisible == true && _middleKeys?.IsVisible == true)
        {
            // Remembers the row's width while the portrait is elsewhere, so the check above knows
            // when the row has become too narrow for both.
            _rowAlone = width;
        }

        bool moved = false;
        for (int group = 0; group < spares.Count; group++)
        {
            foreach (var key in spares[group])
            {
                // A group past the cut still shows only if its key is allowed now, so room alone
                // never brings back a key whose feature is off.
                var show = group >= hidden && Allowed(key);
                if (key.IsVisible != show) { key.IsVisible = show; moved = true; }
            }
        }

        // The summary stays unless a key that would be allowed was put away for lack of room.
        if (row == _transport)
        {
            // Only keys that would have been allowed count; hiding keys that could not show anyway
            // never takes the summary away.
            var shownBack = !FactsAwayForTest || !spares.Take(hidden).SelectMany(group => group).Any(Allowed);
            if (_summary.IsVisible != shownBack) _summary.IsVisible = shownBack;
        }

        // The name line keeps clear of the keys on either side (columns 0 and 2).
        if (fullName) PlaceFullName(width, Side(0), Side(2));
        // Posted rather than done at once, since changing visibility inside a pass over the row's
        // size would measure it again mid-pass.
        if (moved) Dispatcher.UIThread.Post(row.InvalidateMeasure, DispatcherPriority.Background);

        double WidthOf(Control key) => _widths.TryGetValue(key, out var old) ? old : key.DesiredSize.Width;
        double Side(int column) => row.Children.OfType<StackPanel>().Where(side => side.IsVisible && Grid.GetColumn(side) == column).Sum(side => side.DesiredSize.Width);
        double Cost(int from) => spares.Skip(from).SelectMany(group => group).Where(Allowed).Sum(WidthOf);
        // Needed(n) is the row's width with the first n spare groups hidden.
        double Needed(int from) => always + gaps + Cost(from);
    }

    public TimelineFilter? Filter { get; set; }

    private void ShowKindsHidden()
    {
        // Skips listing the kinds when nothing is hidden.
        var count = Filter!.Hidden.Count is 0 ? 0 : Kinds().Count(kind => Filter.Hidden.Contains(kind.Id));
        _kindsDot.IsVisible = count > 0;
        ToolTip.SetTip(_kindsKey, count > 0 ? string.Format(CultureInfo.CurrentCulture, Language.Of("Game Events ({0} hidden)"), count) : Language.Of("Game Events"));
    }

    public event Action? PictureShaped;
    public event Action<double>? SideMoved;
    public event Action<double>? SideSliding;

    /// <summary>The mounted picture's width over its height, or 0 while it has none yet.</summary>
    public double PictureAspect => MainFrame is { Width: > 0, Height: > 0 } frame ? (double)frame.Width / frame.Height : 0;

    /// <summary>Whether the other game is showing and not on its way out.</summary>
    public bool ShowsOther => OtherShown && !_besideGoing;

    /// <summary>Whether the portrait panel is up.</summary>
    public bool PortraitPicked => _portraitShown;

    /// <summary>The width the other game's picture takes beside this one, rounded up to whole device pixels.</summary>
    public double BesideCost
    {
        get
        {
            if (!ShowsOther || _otherPanel is not { } other || _beforeBoth is not { Width: > 0, Height: > 0 } area) return 0;

            // The other picture is scaled as large as the area allows for its shape; the 0.1 floor
            // keeps an unset shape from dividing by zero.
            var scale = Math.Min(area.Height, area.Width / Math.Max(0.1, other.MainShape()));
            var widest = Math.Min(other.Shape * scale, area.Width);
            var step = LayoutHelper.GetLayoutScale(this);
            // Rounding to six places first keeps a width such as 99.0000001 device pixels from
            // being rounded up a whole pixel.
            return Math.Ceiling(Math.Round((12 + widest) * step, 6)) / step;
        }
    }

    /// <summary>Where both pictures fit, and the shape the pair amounts to.</summary>
    public (Size Area, double Shape) FitArea
    {
        get
        {
            var film = FilmGrown;
            var area = _screen.Bounds.Size;
            area = new(area.Width, area.Height + film);
            var shape = PictureAspect;
            if (_besideGoing)
            {
                // While the other game slides out, its room is counted back into the area so the
                // main picture grows into it.
                area = new(area.Width + _otherSlot.Whole, area.Height);
            }
            // The pair is laid side by side only when the other picture is no wider in shape than
            // this one; their shapes add as widths over a shared height.
            if (shape > 0 && ShowsOther && _otherFrame is { } frame && _otherPanel is { } panel && panel.Shape <= shape)
                return (new(area.Width + frame.Bounds.Width, area.Height), shape + panel.Shape);
            return (area, shape);
        }
    }

    /// <summary>
    /// 412 is used while the other slot has not yet been given a real width.
    /// </summary>
    public double SideRoom => (ShowsOther ? _otherSlot.Whole is > 12 and var other ? other : 412 : 0)
        + (_panelGoing ? 0 : PanelRoom);

    private IReadOnlyList<GameEvent>? ShownEventsForTest { get; set; }

    public void ShowMatch(MatchSummary? match)
    {
        // Finishes a slide still under way, so its pending step runs before the new match replaces
        // what it acted on.
        _sliding?.Invoke();

        if (_still) match = null;
        // Only a new match clears the chosen viewpoint; the same match shown again keeps it.
        bool changed = match?.Id != _match?.Id;
        if (changed)
        {
            _seenBy = null;
            _leftAway = false;
        }

        _match = match;
        ShowMatchSide();
        ShowEvents();
        // Sized once the layout is idle, so the film row is measured against the new match's
        // content.
        if (changed && !Reviewing)
        {
            _filmSizedFor = default;
            Dispatcher.UIThread.Post(SizeFilmRow, DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>Shows the match as seen by the given champion, or by the player's own when none or the same is given.</summary>
    public void SeeAs(string? champion)
    {
        // Seeing as the player's own champion is stored as null, so either way of asking for it
        // gives one state.
        _seenBy = champion is not null && champion != _match?.Me?.Who ? champion : null;
        ShowMatchSide();
        ShowEvents();
        if (!IsKeyboardFocusWithin) Focus();
    }

    /// <summary>
    /// Takes the match panel away by sliding it out, or gives it its room back.
    /// With nothing to slide, it happens in one go.
    /// </summary>
    private void PutMatchAway()
    {
        _sliding?.Invoke();

        if (MatchShown)
        {
            Slide(false, () =>
            {
                // With the other game wanted, leaving only takes the panel out from beside it;
                // otherwise the panel is put away altogether.
                if (OtherWanted && _matchBeside) _matchBeside = false;
                else MatchPutAway = true;
                ShowMatchSide();
            });
            return;
        }

        bool list = ListWanted;
        MatchPutAway = false;
        _leftAway = false;
        _matchBeside = OtherWanted;
        if (list)
        {
            PlaylistUp = false;
            ShowMatchSide();
            ShowListKey();
        }
        else
        {
            // The widen-sliding flag is only set during this one layout pass, so the room handed
            // over there follows the slide.
            _widenSliding = SlidesNow;
            WindowFollows = null;
            ShowMatchSide();
            _widenSliding = false;
            Slide(true, null);
        }
    }

    public Action? WindowFollows { get; set; }

    private bool SlidesNow => Slides && Gui.Settings.Motion.Enabled && !Filling
        && TopLevel.GetTopLevel(this) is not null && IsEffectivelyVisible && _summarySide is not null;

    public static bool Slides { get; set; } = true;

    /// <summary>How far the match side has come in, 0 out to 1 in.</summary>
    private double _summarySlide = 1;

    /// <summary>Lays the match side where its slide has got to: the column as much narrower as the side
    /// has still to come in.</summary>
    private void PlaceMatchSide()
    {
        if (_summarySide is not { } summary) return;
        summary.Short = Math.Round((1 - Math.Clamp(_summarySlide, 0, 1)) * PanelRoom);
    }

    private void Slide(bool arriving, Action? then)
    {
        var top = TopLevel.GetTopLevel(this);
        if (!SlidesNow || !_matchSide.IsVisible || !_panelSlot.IsVisible || top is null || _summarySide is not { } summary)
        {
            then?.Invoke();
            return;
        }

        // Leaving: the panel gives up its room straight away, while the side slides out.
        if (!arriving)
        {
            WindowFollows = null;
            // While unfilling, the room is not handed back here.
            if (!_unfilling)
            {
                _panelGoing = true;
                SideSliding?.Invoke(-412);
                _panelGoing = false;
            }
        }

        bool follows = WindowFollows is not null;
        summary.ClipToBounds = true;
        bool finished = false;
        // Both the last frame and a later slide or match change call this; the flag makes sure the
        // follow-up runs only once.
        _sliding = () =>
        {
            if (finished) return;
            finished = true;
            then?.Invoke();
        };

        if (follows)
        {
            // When the window drives the slide, it supplies the steps through SlideStep instead of
            // an animation timer.
            SlideStep = step =>
            {
                _summarySlide = step;
                PlaceMatchSide();
            };
            Step(0);
            return;
        }

        TimeSpan? start = null;
        Step(0);
        top.RequestAnimationFrame(function);

        void function(TimeSpan now)
        {
            if (finished) return;
            start ??= now;
            var p = (now - start.Value).TotalSeconds / Gui.Settings.Motion.Normal.TotalSeconds;
            bool done = p >= 1;
            if (done) p = 1;
            // Arriving eases in and out (smoothstep); leaving starts fast and slows down.
            Step(arriving ? p * p * (3 - 2 * p) : 1 - (1 - p) * (1 - p));
            if (done) (_sliding ?? (() => { }))();
            else if (!finished) top.RequestAnimationFrame(function);
        }

        void Step(double progress)
        {
            // Leaving, the side goes out as the slide goes on.
            _summarySlide = arriving ? progress : 1 - progress;
            PlaceMatchSide();
        }
    }

    /// <summary>Hands the slide its next position while the window is carrying it — see <seealso cref="EditorView.Slide"/>.</summary>
    public Action<double>? SlideStep { get; private set; }

    /// <summary>Refreshes the audio choice, the summary and the lanes once the lanes' sound is known.</summary>
    private void LanesHeard()
    {
        ChooseAudio();
        Summarise();
        ShowLanes();
        RememberCut();
    }

    /// <summary>Redraws the timeline's lanes.</summary>
    private void ShowLanes() => _timeline.InvalidateVisual();

    /// <summary>The event kinds this match has, as seen from the side being viewed.</summary>
    private IReadOnlyList<GameEvent> Kinds() => Perspective.Kinds(Perspective.Of(_allEvents, _match, _seenBy));

    private bool HasSide => _match is not null;

    /// <summary>
    /// The panel is rebuilt when any of these change: the match version, the viewpoint, the event
    /// count, the wording or the file.
    /// </summary>
    private string PanelFor() => $"{_match?.Version}|{_seenBy}|{_allEvents.Count}|{Language.Wording}|{_path}";

    /// <summary>Shows or hides the match side: the match panel, its key, the playlist and the other game's slot.</summary>
    private void ShowMatchSide()
    {
        bool up = _match is not null;
        bool drifting = _besideGoing;
        bool stood = _matchSide.IsVisible;
        var panelBefore = PanelRoom;
        bool other = OtherShown;
        ShowKinds();
        if (_matchKey is not null)
        {
            _matchKey.IsVisible = HasSide && !Filling && !_still;
            ToolTip.SetTip(_matchKey, Language.Of(MatchShown ? "Hide the match panel" : "Show the match panel"));
        }

        // The other game's slot, shown while it is wanted or on its way out.
        _otherWas = OtherWanted;
        bool beside = OtherWanted || drifting;
        if (beside)
        {
            var fit = OtherPanel();
            if (_otherSlot.Child != fit) _otherSlot.Child = fit;
            ShapeTheOther();
        }
        _otherSlot.IsVisible = beside;
        ArrangeBoth();

        bool listUp = ListWanted;
        // Beside the other game, the panel shows only when asked to be beside it; alone, only when
        // not left away.
        bool panelUp = up && !Filling && !MatchPutAway && !listUp && (beside ? _matchBeside : !_leftAway);

        // Built when first shown and rebuilt only when what it shows changes;
        // where it was scrolled is kept.
        var scrolled = (_matchPanel?.Child as ScrollViewer)?.Offset ?? default;
        if (panelUp)
        {
            var key = PanelFor();
            if (_matchPanel is null || _panelFor != key)
            {
                _matchPanel = BuildMatchPanel();
                _panelFor = key;
            }
            if (_panelSlot.Child != _matchPanel) SwapInto(_matchPanel);
        }
        else if (!up)
        {
            if (!listUp) _panelSlot.Child = null; // the playlist's slot owns its child while it's up
            LetGoOfPanel(_matchPanel);
            _matchPanel = null;
            _panelFor = "";
        }
        if (listUp)
        {
            var listed = PlaylistNow().View;
            if (_panelSlot.Child != listed) SwapInto(listed);
        }
        _panelSlot.IsVisible = panelUp | listUp;
        _panelSlot.Margin = new Thickness(beside && panelUp | listUp ? 12 : 0, 0, 0, 0);
        _matchSide.IsVisible = beside | panelUp | listUp;

        FlushSide();
        _matchSide.Margin = new Thickness(beside ? 0 : 12, 0, 0, 0);
        Settle();
        if (beside)
        {
            ShowTheOther();
        }
        ShowBesideBox();
        LightPanelKeys();
        if (panelUp && scrolled != default && (_matchPanel?.Child as ScrollViewer) is { } back)
            Dispatcher.UIThread.Post(() =>
            {
                // Posted until after layout, since the offset of a scroll viewer not yet measured
                // would be clamped to zero.
                back.Offset = scrolled;
            }, DispatcherPriority.Loaded);

        void Settle()
        {
            PlaceHead();
            FitTransport();
            Summarise();
            // Listeners hear only when the side appears or disappears, with the change in the room
            // the panel takes.
            if (stood != _matchSide.IsVisible) SideMoved?.Invoke(PanelRoom - panelBefore);
        }
    }

    private void PlaceHead()
    {
        if (_head is null) return;
        // The title spans the side too unless the side is showing while reviewing.
        var beside = Reviewing && (_matchSide.IsVisible || _lookSide.IsVisible);
        // A title in the first column spans one more column to cover that column too.
        Grid.SetColumnSpan(_head, (beside ? 1 : 2) + (Grid.GetColumn(_head) == 0 ? 1 : 0));
        _head.InvalidateMeasure();

        // In the live view the timeline and the row stop where the match panel begins,
        // and reach under the side otherwise.
        if (!Reviewing && _rail is not null)
        {
            int span = _matchSide.IsVisible && !OtherShown ? 2 : 3;
            Grid.SetColumnSpan(_timeline, span);
            if (_playRow is not null)
            {
                Grid.SetColumnSpan(_playRow, 1);
                Grid.SetColumnSpan(_transport, span);
            }
        }

        PlaceUnderBoth();
        ShowPortraitKeys();
    }

    /// <summary>How far the live view's row and timeline stop short of the panel's edge
    /// while the other game is shown.</summary>
    private double StripEnd => Reviewing || !OtherShown ? 0 : Math.Max(0, ShortOfPanel - (_summarySide?.Short ?? 0));

    private void PlaceUnderBoth()
    {
        if (Reviewing) return;
        var both = OtherShown;
        var end = StripEnd;
        var strip = new Thickness(0, 12, end, 0);
        if (_timeline.Margin != strip) _timeline.Margin = strip;
        if (_playRow is not null) SpaceKeys();
        if (_sideKeys is not null)
        {
            var keep = both ? _otherSlot.Short : 0;
            var edge = new Thickness(0, 12, end - keep, 0);
            if (_sideKeys.Margin != edge) _sideKeys.Margin = edge;
            _sideKeys.ClipToBounds = false;
            // The clip keeps the side keys out of the part of the other slot that the row does not
            // reach under.
            _sideKeys.Clip = keep > 0 && _otherSlot.Whole > 12 ? new RectangleGeometry(new(0, -12, Math.Max(0, _otherSlot.Whole - keep), 1000)) : null;
        }
    }

    /// <summary>Whether the game-events key is offered: not while filling, not for a still,
    /// and only when the match has event kinds.</summary>
    private bool KindsWanted => !Filling && !_still && Kinds().Count > 0;

    /// <summary>Fills the game-events flyout with the kinds of the game on screen — or, when
    /// none are wanted, empties it and hides its key.</summary>
    private void ShowKinds()
    {
        var kinds = Kinds();
        var wanted = KindsWanted;
        if (!wanted)
        {
            _kindsFlyout.Hide();
            _kindsHost.Child = null;
        }
        else
        {
            _kindsHost.Child = MatchPanel.EventKeys(kinds, Filter!.Hidden,
                (id, shown) => { Filter.Set([id], shown); ShowEvents(); },
                all => { Filter.Set(kinds.Select(kind => kind.Id), all); ShowEvents(); });
        }
        if (_kindsKey.IsVisible != wanted)
        {
            _kindsKey.IsVisible = wanted;
            FitTransport();
        }
        ShowKindsHidden();
    }

    private void ShowEvents()
    {
        var all = Perspective.Of(_allEvents, _match, _seenBy);
        var shown = Perspective.Hide(all, Filter!.Hidden);
        ShownEventsForTest = shown;

        var moments = GameEventText.Moments(Array.Empty<double>(), all, null);
        bool below = moments.Any(moment => moment.Below);
        _seekbar.KeepBelowRoom = below;
        _seekbar.KeepAboveRoom = moments.Any(moment => !moment.Below);

        _timeline.SetEvents(shown, _seenBy);
        _seekbar.SetEvents(shown, _seenBy);
        ShowMoments();
    }

    /// <summary>Hides the controls while they are held, so they can't be used; the rail also
    /// stays hidden while there is no clip info.</summary>
    private void HoldControls(bool held)
    {
        // Held controls are only hidden in the live view; reviewing keeps them usable.
        held = held && !Reviewing;
        bool hide;
        foreach (var item in new Control?[] { _transport, _playRow, _timeline, _rail })
        {
            if (item is null) continue;

            hide = held || item == _rail && _info is null;
            item.Opacity = hide ? 0 : 1;
            item.IsHitTestVisible = !hide;
        }
    }

    private void ShowWaiting(string text) => ShowWait(text);

    /// <summary>The Cancel key shown while a file is loading.</summary>
    private Button StopKey()
    {
        var key = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new(0, 4, 0, 0),
            MinWidth = 96
        };
        Says(() => key.Content = Language.Of("Cancel"));
        key.Click += (_, _) => StopLoading();
        return key;
    }

    /// <summary>Puts the key up once the file has been loading a moment, so one that opens on the
    /// spot never shows it. A later put or put-down makes a pending show do nothing.</summary>
    private void PutUpStopKey()
    {
        var key = _stopKey;
        // Each put takes a fresh number; a timer firing after another put or put-down sees a newer
        // number and does nothing.
        var put = ++_stopPuts;
        _stopPut = true;
        _showStop = () =>
        {
            if (put != _stopPuts) return;
            key.Opacity = 1;
            key.IsHitTestVisible = true;
        };
        key.Opacity = 0;
        key.IsHitTestVisible = false;
        DispatcherTimer.RunOnce(_showStop, CancelAfter);
    }

    /// <summary>Takes the key away again and cancels a pending show.</summary>
    private void PutDownStopKey()
    {
        _stopPuts++;
        _stopPut = false;
        if (_stopKey is { } key)
        {
            key.Opacity = 0;
            key.IsHitTestVisible = false;
        }
    }

    /// <summary>Whether loading can be cancelled: the wait is up and the Cancel key is showing.</summary>
    public bool CanStopLoading => WaitUp() && _stopKey is { IsHitTestVisible: true, IsEffectivelyVisible: true };

    /// <summary>Stops the file being opened.</summary>
    private void StopLoading()
    {
        // Read before the opening count is cleared below, since it decides between showing the
        // stopped opening and showing nothing.
        bool resume = _pendingOpen != 0 && _pendingOpen == _resumeOpen && HoldsWork;
        PutDownStopKey();
        _pendingOpen = 0;
        _stepOwed = null;
        // Moving the opening count on makes any open still under way see it is stale.
        _opening++;
        if (resume) ShowOpeningStopped();
        else ShowNothing();
        Focus();
    }
}
