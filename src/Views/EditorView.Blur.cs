using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The editor for one clip, cut against a timeline: the blur painted over its pieces, the shape its
/// frame is shown in, and the switch between its landscape and portrait versions.
/// </summary>
public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    #region Blurring the clip

    /// <summary>Picks up whatever paint the piece the playhead is on already had, when it's opened or moved
    /// to, and stands the layer's boxes up.</summary>
    void LoadBlur()
    {
        // While a move holds its matched boxes in _blurWith, the layer is left alone, so the
        // picked box and the indexes the move relies on keep pointing at the same boxes.
        if (_blurWith is not null) return;
        var on = _info is { } && !_still ? _timeline.BlurPieceAt(_timeline.Position) : null;
        var hidden = on is null ? (IReadOnlyList<PixelRect>)[] : _timeline.HiddenOf(on.Value.Track, on.Value.Index);
        // Box indexes belong to one piece's list, so moving to another piece drops the pick before
        // it can point at a stranger's box.
        if (on != _blurOn)
        {
            _blurLayer.Pick(-1);
            _blurOn = on;
        }
        // The layer's parts are only rebuilt when the stored list really differs, so a reload over
        // the same boxes doesn't disturb the layer.
        if (!_hidden.SequenceEqual(hidden))
        {
            _hidden.Clear();
            _hidden.AddRange(hidden);
            _blurLayer.Parts = ShownParts(_hidden);
        }
        // With no piece under the playhead, the layer covers the whole frame, from 0 to 1 each
        // way.
        _blurLayer.Place = on is null ? new(0, 0, 1, 1) : OnMain(() => _timeline.PlaceOfPiece(on.Value.Track, on.Value.Index));
        // A piece off the main track, or one that isn't video, is drawn inside its crop window of the clip;
        // a piece with no crop window, or the clip's own video, is drawn over the whole frame.
        _blurLayer.Part = on is { } p && (p.Track != _timeline.MainTrack || !OnMain(() => _timeline.IsVideo(p.Index)))
            ? _timeline.WindowOf(p.Track, p.Index) is { } w && _info is { } i && i.Width > 0 && i.Height > 0
                ? new Rect((double)w.X / i.Width, (double)w.Y / i.Height, (double)w.Width / i.Width, (double)w.Height / i.Height)
                : null
            : null;
        _blurLayer.Turns = on is { } r ? _timeline.TurnsOf(r.Track, r.Index) : 0;
    }

    /// <summary>Turns the selected pieces a quarter either way and shows the result in the picture.</summary>
    void TurnPieces(int quarters)
    {
        if (Reviewing || _still || _info is null) return;
        DropFraming();
        if (!_timeline.TurnPicked(quarters, _timeline.BlurPieceAt(_timeline.Position))) return;
        Seek(_timeline.Position);
        Summarise();
        RememberCut();
        ShowLayerBox();
        LoadBlur();
    }

    /// <summary>Turns the darker backdrop behind the selected pieces on, or off again.</summary>
    void ToggleBackdrop()
    {
        if (Reviewing || _still || _info is null) return;
        var on = _timeline.BlurPieceAt(_timeline.Position);
        bool go = on is not { } v || !_timeline.BackdropOn(v.Track, v.Index);
        if (!_timeline.SetBackdrop(go, on)) return;
        ShowAgain();
        Summarise();
        RememberCut();
    }

    /// <summary>The pieces the Blur keys reach: every spot the strip is picked down to, or the one under the
    /// playhead when nothing is picked.</summary>
    IReadOnlyList<(int Track, int Index)> BlurTargets()
    {
        var picked = _timeline.PickedSpots;
        return picked is { Count: > 0 } ? picked : _timeline.BlurPieceAt(_timeline.Position) is { } v ? [v] : [];
    }

    /// <summary>Adds the paint laid over the clip.</summary>
    void DrawBlur(PixelRect part)
    {
        if (_blurOn is null) LoadBlur();
        // A piece holds at most 64 boxes; past that, a new box is ignored, not added.
        if (_blurOn is not { } i || _hidden.Count >= 64) return;
        part = StoredPart(part);
        _hidden.Add(part);
        _timeline.SetHidden(i.Track, i.Index, _hidden);
        // The same part of the frame is painted over the other picked pieces too, wherever each one lies.
        var frame = BlurFrame;
        // The box is taken to frame pixels through this piece's place and then back through each
        // other piece's place. With a place of (0.25, 0, 0.5, 1) on a 1920×1080 frame, the box
        // (100, 50, 200, 100) lands at (530, 50, 100, 100) on the frame. A piece placed the same
        // way maps it back to (100, 50, 200, 100).
        var at = OnTheFrame(part, _timeline.WholePlaceOf(i.Track, i.Index), frame);
        foreach (var spot in _timeline.PickedSpots.Where(spot => spot != (i.Track, i.Index)))
        {
            var laid = _timeline.HiddenOf(spot.Track, spot.Index);
            var piece = OffTheFrame(at, _timeline.WholePlaceOf(spot.Track, spot.Index), frame);
            // A copy goes only onto pieces still under 64 boxes, and only when it is at least 8
            // pixels each way there. A piece that barely overlaps the box gets no sliver.
            if (laid.Count < 64 && piece.Width >= 8 && piece.Height >= 8)
                _timeline.SetHidden(spot.Track, spot.Index, [.. laid, piece]);
        }
        ShowHidden();
        // The new box is the last in the list, so it is the one picked.
        _blurLayer.Pick(_hidden.Count - 1);
        Summarise();
        RememberCut();
    }

    /// <summary>Puts a moved or resized piece back.</summary>
    void MoveBlur(int index, PixelRect part)
    {
        if (_blurOn is not { } on || index < 0 || index >= _hidden.Count) return;
        var frame = BlurFrame;
        var whole = _timeline.WholePlaceOf(on.Track, on.Index);
        // The matches are found once, from where the box sat before the move began. After the
        // first step the boxes no longer line up, so searching again would find nothing.
        _blurWith ??= SamePartOnThePicked(on, _hidden[index], whole, frame);
        part = StoredPart(part);
        _hidden[index] = part;
        _timeline.SetHidden(on.Track, on.Index, _hidden);
        var screen = OnTheFrame(part, whole, frame);
        foreach (var (track, clip, at) in _blurWith)
        {
            var laid = _timeline.HiddenOf(track, clip).ToList();
            var piece = OffTheFrame(screen, _timeline.WholePlaceOf(track, clip), frame);
            // The matched index is checked against the piece's current list, which may have lost
            // boxes since the match was made. A copy that would vanish there is skipped and the
            // old box stays.
            if (at < laid.Count && piece.Width > 0 && piece.Height > 0)
            {
                laid[at] = piece;
                _timeline.SetHidden(track, clip, laid);
            }
        }
        ShowHidden();
    }

    /// <summary>Lets a piece go.</summary>
    void RemoveBlur(int index)
    {
        if (_blurOn is not { } on || index < 0 || index >= _hidden.Count) return;
        var frame = BlurFrame;
        var whole = _timeline.WholePlaceOf(on.Track, on.Index);
        // The matches have to be found before the box is taken out, because finding them reads the
        // box at this index.
        var at = SamePartOnThePicked(on, _hidden[index], whole, frame);
        _hidden.RemoveAt(index);
        _timeline.SetHidden(on.Track, on.Index, _hidden);
        foreach (var (track, clip, i) in at)
        {
            var laid = _timeline.HiddenOf(track, clip).ToList();
            if (i < laid.Count) { laid.RemoveAt(i); _timeline.SetHidden(track, clip, laid); }
        }
        ShowHidden();
        _blurLayer.Pick(-1);
        Summarise();
        RememberCut();
    }

    /// <summary>
    /// The same part on each of the other picked pieces: the first one that lands within two pixels of it
    /// on the frame.
    /// </summary>
    List<(int Track, int Clip, int Index)> SamePartOnThePicked((int Track, int Clip) on, PixelRect part, Rect place, PixelSize frame)
    {
        var found = new List<(int Track, int Clip, int Index)>();
        var whole = OnTheFrame(part, place, frame);
        foreach (var spot in _timeline.PickedSpots.Where(spot => spot != on))
        {
            var laid = _timeline.HiddenOf(spot.Track, spot.Index);
            var position = _timeline.WholePlaceOf(spot.Track, spot.Index);
            for (int i = 0; i < laid.Count; i++)
            {
                var piece = OnTheFrame(laid[i], position, frame);
                // A leeway of two pixels each way absorbs the rounding of the trip to the frame
                // and back. The first box within it is taken, so each piece gives at most one
                // match.
                if (Math.Abs(piece.X - whole.X) <= 2 && Math.Abs(piece.Y - whole.Y) <= 2
                    && Math.Abs(piece.Width - whole.Width) <= 2 && Math.Abs(piece.Height - whole.Height) <= 2)
                {
                    found.Add((spot.Track, spot.Index, i));
                    break;
                }
            }
        }
        return found;
    }

    /// <summary>The part of the clip's frame one blur spot is at, in pixels.</summary>
    static PixelRect OnTheFrame(PixelRect part, Rect place, PixelSize frame)
    {
        double x0 = Math.Max(0, place.X * frame.Width + part.X * place.Width);
        double y0 = Math.Max(0, place.Y * frame.Height + part.Y * place.Height);
        double x1 = Math.Min(frame.Width, place.X * frame.Width + part.Right * place.Width);
        double y1 = Math.Min(frame.Height, place.Y * frame.Height + part.Bottom * place.Height);
        // Anything under one pixel wide or tall comes back as an empty rectangle, and callers drop
        // those by their zero size.
        return x1 - x0 < 1 || y1 - y0 < 1
            ? default
            : new PixelRect((int)Math.Round(x0), (int)Math.Round(y0), (int)Math.Round(x1 - x0), (int)Math.Round(y1 - y0));
    }

    /// <summary>A part of a clip's frame in terms of where it lies across the clip.</summary>
    static PixelRect OffTheFrame(PixelRect part, Rect place, PixelSize frame)
    {
        // A place with no width or height cannot be divided by, so it yields an empty rectangle.
        if (place.Width <= 0 || place.Height <= 0) return default;
        // This undoes OnTheFrame: it takes off the place's offset on the frame and scales by the
        // place's share. The result is clamped to the frame's bounds.
        double x0 = Math.Max(0, (part.X - place.X * frame.Width) / place.Width);
        double y0 = Math.Max(0, (part.Y - place.Y * frame.Height) / place.Height);
        double x1 = Math.Min(frame.Width, (part.Right - place.X * frame.Width) / place.Width);
        double y1 = Math.Min(frame.Height, (part.Bottom - place.Y * frame.Height) / place.Height);
        return x1 - x0 < 1 || y1 - y0 < 1
            ? default
            : new PixelRect((int)Math.Round(x0), (int)Math.Round(y0), (int)Math.Round(x1 - x0), (int)Math.Round(y1 - y0));
    }

    /// <summary>The pieces laid over a clip, as shares of its frame.</summary>
    static Rect[] SharesOf(IReadOnlyList<PixelRect>? parts, PixelSize frame)
        => parts is null || frame.Width <= 0 || frame.Height <= 0
            ? []
            : [.. parts.Select(part => new Rect((double)part.X / frame.Width, (double)part.Y / frame.Height,
                (double)part.Width / frame.Width, (double)part.Height / frame.Height))];

    /// <summary>Lights the hide key while the clip is being painted over.</summary>
    void ShowHideKey()
    {
        if (_hideKey is null) return;
        // The class is checked first, so repeated calls don't stack up "accent" entries.
        if (HidingClip && !_hideKey.Classes.Contains("accent")) _hideKey.Classes.Add("accent");
        else if (!HidingClip) _hideKey.Classes.Remove("accent");
    }

    /// <summary>Paints over a region of the clip.</summary>
    void HideOfClip(PixelRect region)
        => DrawBlur(region);

    /// <summary>Takes the paint off every piece the Blur keys reach.</summary>
    void ShowEverything()
    {
        bool changed = false;
        foreach (var spot in BlurTargets())
            changed |= _timeline.SetHidden(spot.Track, spot.Index, Array.Empty<PixelRect>());
        if (!changed) return;
        LoadBlur();
        ShowHidden();
        Summarise();
        RememberCut();
    }

    /// <summary>Redraws the paint on the overlay and on the deck.</summary>
    void ShowHidden()
    {
        _blurLayer.Parts = ShownParts(_hidden);
        ShowTheBlur(_timeline.Position);
        _redraw = true;
    }

    /// <summary>Puts the paint the deck draws at <paramref name="at"/> — where the stored boxes are laid over the
    /// deck, mapped from the boxes as the editor frames them.</summary>
    void ShowTheBlur(double at)
    {
        at = Shown(at);
        if (Reviewing || _still || _player is not { IsOpen: true })
            return;
        var frame = BlurFrame;
        // The deck's boxes at this time are mapped onto the frame, and any that fall wholly off it
        // are left out.
        var parts = _timeline.DeckHiddenAt(at) is var (boxes, whole)
            ? boxes.Select(part => OnTheFrame(part, whole, frame)).Where(part => part.Width > 0 && part.Height > 0).ToArray()
            : [];
        // The kept boxes change only when the player takes the new ones. A refusal leaves them as
        // they were, so the next call tries again.
        if (!parts.SequenceEqual(_deckHidden) && _player!.Hide(parts, 0))
        {
            _deckHidden = parts;
            _redraw = true;
        }
    }

    #endregion

    /// <summary>
    /// The shape the editor's own frame fills: the clip's source, except when it has a shape of its
    /// own chosen here.
    /// </summary>
    PixelSize EditFrame => CanvasOf(_info, _timeline.FrameAspect,
        _info is { Width: > 0, Height: > 0 } i ? _timeline.FramePixelsTall(i.Width, i.Height) : 0);

    /// <summary>The width-to-height ratio of the editor's frame, 16:9 while it has none.</summary>
    double FrameShape
    {
        get
        {
            var frame = EditFrame;
            // Without a frame size, the shape falls back to 16:9 so callers never divide by zero.
            return frame.Width > 0 && frame.Height > 0 ? (double)frame.Width / frame.Height : 16.0 / 9.0;
        }
    }
    /// <summary>Whether the editor's frame has a shape of its own rather than the clip's, while a moving
    /// clip is being edited.</summary>
    bool OwnShape => _timeline.FrameAspect > 0 && !_still && !Reviewing;

    /// <summary>
    /// The size a preview of a clip plays at in the given shape: the clip's own size when no shape is
    /// given or the shape is the clip's own; otherwise the given height, or the clip's shorter side, at
    /// that shape — brought back within the clip's longer side and rounded down to even sizes.
    /// </summary>
    /// <param name="pixelsTall">How many pixels tall the result should be; below 2 the clip's shorter side is used.</param>
    public static PixelSize CanvasOf(ClipInfo? info, double shape, double pixelsTall = 0)
    {
        if (info is not { Width: > 0, Height: > 0 } c) return default;
        // A shape within 0.01 of the clip's own ratio counts as the clip's own, so rounding in a
        // stored ratio doesn't cause a resize.
        if (shape <= 0 || Math.Abs(shape - (double)c.Width / c.Height) < 0.01) return new PixelSize(c.Width, c.Height);
        int small = Math.Min(c.Width, c.Height);
        int w, h;
        // For example, a 1920×1080 clip at shape 0.5625 with no height given takes its shorter
        // side: 1080 tall and 608 wide. At 16/9 and 2160 tall it would be 3840 wide, so it is
        // brought back to 1920×1080.
        if (pixelsTall >= 2)
        {
            int ph = (int)Math.Round(pixelsTall * shape);
            h = (int)Math.Round(pixelsTall);
            w = ph;
        }
        else
        {
            w = (int)Math.Round(small * shape);
            h = small;
        }
        int big = Math.Max(c.Width, c.Height);
        // Whichever side runs past the clip's longer side is pinned to it, and the other side is
        // worked out from the shape.
        if (Math.Max(w, h) > big)
        {
            if (shape >= 1)
            {
                int ph = (int)Math.Round(big / shape);
                h = ph;
                w = big;
            }
            else
            {
                int pw = (int)Math.Round(big * shape);
                h = big;
                w = pw;
            }
        }
        // Both sides are at least 2 and are rounded down to even numbers.
        w = Math.Max(2, w);
        h = Math.Max(2, h);
        return new PixelSize(w - w % 2, h - h % 2);
    }

    /// <summary>Switches the editor to its landscape (0), portrait (1) or both versions (2), sliding the other
    /// version in or out where it can.</summary>
    void PickShape(int index)
    {
        // A slide still running is told to finish before this pick starts its own.
        _sliding?.Invoke();
        bool ticked = _match is not null && MatchShown;
        bool beforeBoth = OtherWanted;
        SwitchBeforePick = SwitchOnScreen;
        int from = beforeBoth ? 2 : _portraitShown ? 1 : 0;
        if (!beforeBoth && index == 2 && _body is
            {
                ColumnDefinitions.Count: 3,
                RowDefinitions.Count: > 1,
            } grid)
        {
            // The editor column's size before both versions show is kept, taken from the middle
            // column and second row of the body grid.
            _beforeBoth = new Size(grid.ColumnDefinitions[1].ActualWidth, grid.RowDefinitions[1].ActualHeight);
        }
        bool switchedShown = (index == 2) != beforeBoth;
        bool slides = switchedShown && SlidesNow;
        // A version sliding in starts fully out of view.
        if (slides && !beforeBoth) _otherSlot.Shown = 0;
        _besideGoing = slides && beforeBoth;
        // Leaving both versions remembers whether the match was not beside the editor.
        if (beforeBoth && index != 2) _leftAway = !_matchBeside;
        ShowsBoth = index == 2;
        if (OtherWanted && !beforeBoth && ticked) _matchBeside = true;
        if (index != 2) _portraitShown = index == 1;
        ShowTheVersions();
        ShowFormatKeys();
        VersionPicked?.Invoke(index == 1);
        // The view change is raised only when the pick really moves to another version.
        // SlidesBeside is true only while its handlers run.
        if (index != from)
        {
            WindowFollows = null;
            SlidesBeside = slides;
            ViewPicked?.Invoke();
            SlidesBeside = false;
        }
        if (slides) SlideBeside(!beforeBoth);
        Focus();
    }

    /// <summary>True while the view change raised by a pick is to slide the other version in beside the editor.</summary>
    public bool SlidesBeside { get; private set; }

    /// <summary>Slides the other version into or out of its place beside the editor, the window following it
    /// each frame; without a window to follow, or with the other version not on screen, it's simply put in place.</summary>
    void SlideBeside(bool arriving)
    {
        var top = TopLevel.GetTopLevel(this);
        if (WindowFollows is null || top is null || !OtherShown)
        {
            WindowFollows?.Invoke();
            PlaceOtherBesideSlot();
            return;
        }
        bool finished = false;
        // Setting _sliding lets the next pick end this slide on its next frame.
        _sliding = () => finished = true;
        TimeSpan? start = null;
        void advance(double progress)
        {
            _otherSlot.Shown = Ease(Math.Clamp(progress, 0, 1));
            PlaceOtherBesideSlot();
        }
        void step(TimeSpan time)
        {
            // The slide stops once it is told to finish or has no window left to follow.
            if (finished || WindowFollows is null) { finished = true; return; }
            start ??= time;
            // BesideSlide is in milliseconds. At 150 ms into a 300 ms slide, progress is 0.5
            // before easing.
            double progress = (time - start.Value).TotalSeconds * 1000 / BesideSlide;
            advance(progress);
            WindowFollows?.Invoke();
            if (progress >= 1) finished = true;
            else top.RequestAnimationFrame(step);
        }
        // The first position is drawn now, so the version doesn't show at its old place until the
        // first frame arrives.
        advance(0);
        top.RequestAnimationFrame(step);
    }

    /// <summary>Raised when a pick changes which views are shown.</summary>
    public event Action? ViewPicked;

    /// <summary>Whether the editor's own preview is on the portrait version.</summary>
    bool MainIsPortrait => Filling && _fillingPortrait || (!ShowsBoth && _portraitShown);

    /// <summary>
    /// Tells the timeline which of the editor's versions is on screen — both together while the switch
    /// is showing both — and, when the editor's own version changes, lays the editor out again for it.
    /// </summary>
    void ShowTheVersions()
    {
        if (_info is not { Width: > 0, Height: > 0 } || _still || Reviewing) return;
        KeepTheStripOnItsShape();
        bool main = MainIsPortrait;
        _timeline.EyesOnPortrait = main;
        _timeline.EyesOnBoth = OtherWanted;
        // The heavier work below runs only when the editor's own version actually changes, not on
        // every call.
        if (main == _mainWasPortrait) return;
        _mainWasPortrait = main;
        // The framing, painting, zoom and side box of the version left are let go.
        DropFraming();
        if (HidingClip) ToggleHiding();
        HangBesideBox();
        ResetZoom(true);
        LookBackBeside(true);
        ShowTheShape();
        ShowAgain();
        Summarise();
        ShowLayerBox();
        ShowBesideBox();
    }

    /// <summary>While the strip is on a portrait but not a landscape, and nothing is being framed, it's put
    /// back on the landscape shape.</summary>
    void KeepTheStripOnItsShape()
    {
        if (_timeline.IsPortrait && !_timeline.IsLandscape && _framingFrom is null)
            _timeline.ShowShape(_timeline.LandscapeAspect);
    }

    /// <summary>Whether a clip the editor opens starts on its portrait version.</summary>
    public static bool OpensOnPortrait { get; set; }

    /// <summary>Raised when the editor switches versions: true for its portrait, false for its landscape.</summary>
    public event Action<bool>? VersionPicked;

    /// <summary>
    /// Sets the look of the portrait version while a moving clip is being edited and the look is a new
    /// one; a landscape strip keeps the shape it was on.
    /// </summary>
    void SetPortraitLook(Timeline.FrameLook look)
    {
        bool portrait = _timeline.IsPortrait;
        var onBehalf = _info is { Width: > 0, Height: > 0 } && !_still && !Reviewing
            && (portrait ? _timeline.PortraitLook : _timeline.PortraitLook ?? Timeline.LookToStart) != look;
        if (!onBehalf) return;
        DropFraming();
        // The shape, taken before the look changes it, so it can be put back.
        double shape = _timeline.FrameAspect;
        // While the look changes, ShowFormatKeys does nothing. The finally block clears this even
        // when the change throws.
        _layingAside = !portrait;
        try
        {
            _timeline.SetPortraitLook(look);
            // The new look's presses are laid out again.
            ArrangePresses();
            // The version stays the shape the user set it to while it's on: the keys don't take a shape away.
            if (!portrait) _timeline.ShowShape(shape);
        }
        finally { _layingAside = false; }
        PortraitLookPicked?.Invoke(look);
        ShowTheShape();
        ShowAgain();
        Summarise();
        RememberCut();
        ShowLayerBox();
    }

    /// <summary>Raised when the portrait look is picked here, so the match clip's version can follow it.</summary>
    public event Action<Timeline.FrameLook>? PortraitLookPicked;

    /// <summary>Where the top centre of the version switch is on the screen, or null while it isn't shown.</summary>
    public PixelPoint? SwitchOnScreen
    {
        get
        {
            if (_versionKeys is not { IsEffectivelyVisible: true } v || v.Bounds.Width <= 0 || TopLevel.GetTopLevel(v) is null) return null;
            return v.PointToScreen(new Point(v.Bounds.Width / 2, 0));
        }
    }

    /// <summary>Keeps where the version switch sat on the screen before a pick re-lays the keys.</summary>
    PixelPoint? SwitchBeforePick { get; set; }

    /// <summary>Shows a key and decides whether it can be picked, without the moving parts getting in the way.</summary>
    static void Offer(Control key, bool offered, double opacity = 1)
    {
        key.IsVisible = true;
        key.IsEnabled = offered;
        key.IsHitTestVisible = offered;
        // A key that can't be picked stays in the layout but is fully clear, so the other keys
        // don't shift.
        key.Opacity = offered ? opacity : 0;
    }

    void ShowFormatKeys()
    {
        // Keys aren't re-laid while a look is being set or a framing is under way.
        if (_format is null || _versionKeys is null || _layingAside || _framingFrom is not null) return;
        bool any = _info is { Width: > 0, Height: > 0 } && !_still;
        _format.IsVisible = any;
        if (!any)
        {
            if (_otherWas) { _otherWas = false; ShowMatchSide(); }
            ShowPortraitKeys();
            return;
        }
        _versionKeys.On = OtherWanted ? 2 : MainIsPortrait ? 1 : 0;
        ArrangeBoth();
        // The match side is shown again only when the wish for the other version changes.
        // Otherwise the other version is just refreshed while it is wanted.
        if (OtherWanted != _otherWas)
        {
            _otherWas = OtherWanted;
            ShowMatchSide();
        }
        else if (_otherWas) ShowTheOther();
        ShowPortraitKeys();
    }
}
