using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    private void FollowPressesStyle()
    {
        if (_pressesStyle is null || _pressesStylePopover is not { } popover) return;
        // The presses-style popover hangs on the overlay's place -2; once that place or the
        // overlay is gone it is closed instead of followed.
        if (!_laidOverlay.IsVisible || _laidOverlay.PlaceOf(PressesPiece) is null)
        {
            ClosePressesStyle();
            return;
        }
        popover.Follow();
    }

    /// <summary>Opens the key presses' style card by their box on the picture; false where there is no box
    /// to point at, or while reviewing.</summary>
    private bool OpenPressesStyle()
    {
        if (!Reviewing) StillForCard();
        if (Reviewing || _recentSettings is not { } settings || !UpForCard(PressesPiece)) return false;
        // Only one style card is open at a time.
        CloseSaidStyle();
        ClosePressesStyle();
        CloseWebcamStyle();
        var popover = new OverlayStylePopover(() =>
            new OverlayChoices(settings, OwnPresses is { } own ? OverlayChoices.ParseWords(own) : null));
        var popup = new Popup { Child = popover, IsLightDismissEnabled = true, OverlayDismissEventPassThrough = true, ShouldUseOverlayLayer = true };
        popover.Picked += (key, value) =>
        {
            MakeOwnPresses(ClipAt(_timeline.Position), new Dictionary<string, string> { [key] = value });
            ShowTheInputs(_timeline.Position);
            ShowLayerBox();
            popover.Follow();
        };
        popover.ForEveryClip += () =>
        {
            PressesForEveryClip(ClipAt(_timeline.Position), false);
            popover.Follow();
        };
        popover.CloseRequested += ClosePressesStyle;
        popup.Closed += (_, _) =>
        {
            // Cleared only while they still hold this popup; a newer card may have taken over.
            if (_pressesStyle == popup)
            {
                _pressesStyle = null;
                _pressesStylePopover = null;
            }
            UnholdBox();
        };
        PlaceByThePointer(popup);
        _stage.Children.Add(popup);
        _pressesStyle = popup;
        _pressesStylePopover = popover;
        popup.Open();
        return true;
    }

    /// <summary>Picks the box a style card is about on the picture, so the card has it to point at; false
    /// where that box is not shown.</summary>
    private bool UpForCard(int which)
    {
        if (!_laidOverlay.IsVisible || _laidOverlay.PlaceOf(which) is null) return false;
        _laidOverlay.Picked = which;
        return true;
    }

    /// <summary>Lets go of a box picked for a style card once no card is open over it.</summary>
    private void UnholdBox()
    {
        if (_saidStyle is null && _pressesStyle is null && _webcamStyle is null && _laidOverlay.Picked is >= SaidPiece and <= PressesPiece)
            _laidOverlay.Picked = -1;
    }

    private void ClosePressesStyle()
    {
        if (_pressesStyle is not { } popup) return;
        // Fields are cleared before Close so that anything Close raises sees the popup already
        // gone.
        _pressesStyle = null;
        _pressesStylePopover = null;
        popup.Close();
    }

    private void LayRail(int moved)
    {
        // The groups are the rail's as built, and how they divide between the two rows is this placing's.
        if (_railTop is null || moved == _railMoved) return;
        _railMoved = moved;
        _railTop.Children.Clear();
        _railSecond.Children.Clear();
        // The last moved groups go to the second row; with moved at 1 and five groups, groups 0 to
        // 3 stay on top.
        int first = _railGroups.Count - moved;
        for (int i = 0; i < _railGroups.Count; i++)
        {
            Controls into = i < first ? _railTop.Children : _railSecond.Children;
            // Gap i - 1 sits before group i, but not before the first group of either row.
            if (i != 0 && i != first) into.Add(_railGaps[i - 1]);
            into.AddRange(_railGroups[i]);
        }
        // Laid again inside the rail's own arrange: the second row's change measures the rail anew
        // but does not arrange it again, so its panel is told, or the foot keeps the old place.
        _rail?.Child?.InvalidateMeasure();
        FollowRail();
    }

    private void FollowRail()
    {
        // The second row follows the rail's own visibility, opacity and hit testing, and shows
        // only while some group is moved to it.
        _railSecond.IsVisible = _railMoved > 0 && _rail?.IsVisible == true;
        _railSecond.Opacity = _rail?.Opacity ?? 1;
        _railSecond.IsHitTestVisible = _rail?.IsHitTestVisible ?? true;
    }

    private double RailColumnHigh(int from, int to, int level, int hidden, bool foot)
    {
        var (gap, space) = RailLevels[level];
        var away = _railHides.Take(hidden).ToHashSet();
        var parts = new List<double>();
        for (int i = from; i < to; i++)
        {
            if (i > from && gap > 0) parts.Add(gap);
            parts.AddRange(_railGroups[i].Where(key => !away.Contains(key))
                .Select(key => key is Border { Child: null } bar ? Tall(bar) : key.Height));
        }
        // Spacing falls between every pair of parts, gaps included, so n parts add n - 1 spacings;
        // an empty column is zero high.
        double high = parts.Sum() + space * Math.Max(parts.Count - 1, 0);
        // Only the top column carries the foot, one more spacing and a 32-pixel control: the
        // foot stays at the rail's bottom whatever is moved to the second row beside it.
        return foot ? high + space + 32 : high;
    }

    private bool RoomBesideRail()
    {
        if (_rail is null || _still) return false;
        var fit = FittedPicture();
        return fit.Width >= 1 && _shownOn.TranslatePoint(fit.TopLeft, _rail) is { } at && at.X >= 80;
    }

    // Every way the rail may share itself between rows and control sizes, the one that fits best taken.
    private void FitRail()
    {
        if (_rail is null || _railTop is null || _railGroups.Count == 0 || _rail.Bounds.Height < 1) return;
        // The half pixel keeps a column that matches the height exactly, less rounding, from
        // counting as too tall.
        double high = _rail.Bounds.Height + 0.5;
        int groups = _railGroups.Count, last = RailLevels.Length - 1;
        // Tries every layout: hiding none or the first hide-able control, one or two rows (for
        // two, each split that leaves a group in both), and each spacing level. Fits that stay
        // within the rail's height sort first, then the one nearest the height in proportion,
        // then the fewest rows, tightest level and earliest split. Two candidates over by 10 and
        // 20 pixels on a 400-pixel rail rank by 0.025 against 0.05.
        var best = Enumerable.Range(0, 2).SelectMany(hidden => Enumerable.Range(0, 2).SelectMany(moved =>
                (moved == 0 ? Enumerable.Repeat(groups, 1) : Enumerable.Range(1, groups - 1)).SelectMany(split =>
                    Enumerable.Range(0, last + 1).Select(level =>
                        (split, level, moved, high: Math.Max(RailColumnHigh(0, split, level, hidden, foot: true),
                            RailColumnHigh(split, groups, level, hidden, false)),
                            hidden)))))
            .OrderBy(fit => fit.high > high)
            .ThenBy(fit => Math.Abs(fit.high - high) / Math.Max(high, 1))
            .ThenBy(fit => fit.moved)
            .ThenBy(fit => fit.level).ThenBy(fit => fit.split)
            .First();
        SetRail(groups - best.split, best.level, best.hidden);
    }

    private void SetRail(int moved, int level, int hidden)
    {
        LayRail(moved);
        var (gap, space) = RailLevels[level];
        _railLevel = level;
        _railHidden = hidden;
        foreach (var line in _railGaps)
        {
            // A zero gap hides the lines without changing their stored height.
            if (gap > 0) line.Height = gap;
            if (line.IsVisible != gap > 0) line.IsVisible = gap > 0;
        }
        _railTop!.Spacing = _railSecond.Spacing = space;
        for (int i = 0; i < _railHides.Count; i++)
            if (_railHides[i].IsVisible != (i >= hidden)) _railHides[i].IsVisible = i >= hidden;
    }

    private void MarkRangeStart() => _timeline.SetRangeStart(_timeline.Position);
    private void MarkRangeEnd() => _timeline.SetRangeEnd(_timeline.Position);

    private void MarkRangeAroundPicked()
    {
        if (_timeline.PickedSpan is { } span) _timeline.SetRange(span);
    }

    private void ClearRange() => _timeline.SetRange(null);

    private (MenuItem Around, MenuItem Clear, Action Refresh) RangeRows()
    {
        var around = new MenuItem { InputGesture = new KeyGesture(Key.X, KeyModifiers.None) };
        var clear = new MenuItem { InputGesture = new KeyGesture(Key.X, KeyModifiers.Shift) };
        // Read again each time the menu opens: the rows follow the picked pieces and the range.
        Action refresh = () =>
        {
            around.Header = _timeline.PickedSpan is null ? Language.Of("Range from picked")
                : _timeline.Range == _timeline.PickedSpan ? Language.Of("Range is picked")
                : Language.Of("Range around picked");
            clear.Header = Language.Of("Clear range");
            clear.IsEnabled = _timeline.Range is not null;
        };
        Says(refresh);
        around.Click += (_, _) => MarkRangeAroundPicked();
        clear.Click += (_, _) => ClearRange();
        return (around, clear, refresh);
    }

    private double MainAspect => MainIsPortrait ? _timeline.PortraitAspect : _timeline.FrameAspect;

    private Avalonia.PixelSize MainFrame =>
        MainIsPortrait && _info is { Width: > 0, Height: > 0 } info
            ? CanvasOf(info, _timeline.PortraitAspect, 0)
            : EditFrame;

    public static bool SceneTrace { get; set; }
    public int SceneDrawsForTest { get; private set; }

    private T OnMain<T>(Func<T> work) => MainIsPortrait ? _timeline.OnShape(_timeline.PortraitAspect, work) : work();

    private void KeepOnMain(Action work)
    {
        if (MainIsPortrait) _timeline.KeepOnShape(_timeline.PortraitAspect, work);
        else work();
    }

    private void OpenTheScene(ClipInfo info)
    {
        // The old scene is disposed before a new one is made, so only one scene at a time holds
        // the player's picture.
        _scene?.Dispose();
        ForgetTheScene();
        if (_player is null) return;
        if (TopLevel.GetTopLevel(_shownOn) is not null) _player.ShowOn(PictureOnScreen());
        var scene = new ScenePicture(_shownOn, Compositing.SlotsFor(info.Fps));
        _scene = scene;
        _sceneLostSaid = false;
        _sceneDrew = false;
        scene.Answered += () =>
        {
            // A late answer from a replaced scene is ignored; only the current, textured scene
            // starts the frame loop.
            if (ReferenceEquals(_scene, scene) && scene.Textured)
            {
                _redraw = true;
                Wake();
                FollowTheScene();
            }
        };
        scene.Ask();
        _listsDue = true;
        _redraw = true;
    }

    private void DropTheScene()
    {
        _scene?.Dispose();
        ForgetTheScene();
        _player?.DropScene();
    }

    // What the screens drew is forgotten with the scene that drew it.
    private void ForgetTheScene()
    {
        _scene = null;
        _sceneAspects.Clear();
        _sceneBeside.Clear();
        // Clears the scene-sent records with the scene, so a new scene starts with none recorded.
        Array.Fill(_sceneSaidSent, default);
        _layered = false;
        _layerShown = false;
        _partly = false;
        _underStale = false;
    }

    // Draws the scene on every animation frame while the scene is textured and the player open.
    private void FollowTheScene()
    {
        // One animation-frame chain at a time; each frame asks for the next until the scene loses
        // its texture, the player closes, the view rests or it leaves the visual tree.
        if (_sceneFollowing) return;
        var aim = TopLevel.GetTopLevel(this);
        if (aim is null) return;
        _sceneFollowing = true;
        aim.RequestAnimationFrame(Frame);
        void Frame(TimeSpan _)
        {
            if (_scene is not { Textured: true } scene || _player is not { IsOpen: true } player)
            {
                _sceneFollowing = false;
                return;
            }
            DrawTheScene(scene, player);
            if (_resting) { _sceneFollowing = false; return; }
            if (TopLevel.GetTopLevel(this) is { } next) next.RequestAnimationFrame(Frame);
            else
            {
                _sceneFollowing = false;
                // With no top level left, the player's layer is released, as nothing will draw
                // over it any more.
                player.ReleaseSceneLayer();
            }
        }
    }

    private void DrawTheScene(ScenePicture scene, Player player)
    {
        // Measured before the picture is drawn, so the placing reads the current layout.
        if ((!LaidOut(_shownOn) || _otherHost is { } host && !LaidOut(host))) _shownOn.UpdateLayout();
        if (Reviewing)
        {
            RoundThePicture();
            HandOver(scene, player);
        }
        var (layered, partly) = PlaceScene();
        // Switching between layered and copied drawing forces a redraw, and the layer counts as
        // unshown until the player confirms a draw.
        if (layered != _layered)
        {
            _layered = layered;
            _layerShown = false;
            _redraw = true;
        }
        if (layered)
        {
            bool on = player.DrawScene(-1, _redraw, out _) == 1;
            if (on)
            {
                _redraw = false;
                _layerShown = true;
                _sceneDrew = true;
                Drew();
                SceneDrawsForTest++;
            }
            // While something is cut out of the layer, the picture beneath it must be refreshed
            // after each new layer frame or when cutting first begins.
            if (partly && (on || !_partly)) _underStale = true;
            _partly = partly;
            if (_underStale && scene.Show(player, true) == 1) _underStale = false;
            else scene.Place();
            // The leaving picture is dropped only once the layer has shown, and, when parts are
            // cut out, only after the scene beneath is up too.
            if (_layerShown && _leaving is not null && _leavingLayer is null && (!partly || scene.Up)) DropLeaving();
            return;
        }
        _partly = false;
        if (scene.Show(player, _redraw) == 1)
        {
            _redraw = false;
            _sceneDrew = true;
            Drew();
            SceneDrawsForTest++;
        }
        else
        {
            scene.Place();
            scene.HideStale(player);
        }
        if (scene.Up) TakeDownTheRing();
    }

    public static int HandOverAfter { get; set; }

    private void HandOver(ScenePicture scene, Player player)
    {
        if (_leaving is null && _leavingLayer is null) { _upFrames = 0; return; }
        // Counts consecutive frames with the scene up; any frame without it starts the count
        // again.
        _upFrames = scene.Up ? _upFrames + 1 : 0;
        bool warranted = (_still || _sceneDrew) && OwnLayerWanted(scene, player);
        // A held layer hands over as soon as the own layer is warranted, or after HandOverAfter
        // frames with the scene up; otherwise one frame up is enough.
        if (_leavingLayer is not null ? warranted || _upFrames > HandOverAfter : scene.Up) DropLeaving();
    }

    private bool OwnLayerWanted(ScenePicture scene, Player player) =>
        scene.Textured && player.WantsLayer && _shownOn.IsEffectivelyVisible && !_message.IsVisible && !_ringHeld
        && ModalLayer.For(this)?.IsOpen != true && !Framing && !HidingClip && !InkShown && !_editing && _exposure == 0
        && !_blank;

    private bool BoxOverPicture => BoxUp(_laidOverlay) || BoxUp(_besideOverlay);

    /// <summary>Whether an overlay has a box picked and standing over the picture.</summary>
    private static bool BoxUp(LayerOverlay overlay) =>
        overlay.IsVisible && overlay.Picked != -1 && overlay.PlaceOf(overlay.Picked) is not null;

    private void FollowBoxOverPicture()
    {
        // Acts only on a change, flipping the stored state rather than reading it again.
        if (BoxOverPicture == _boxWasOver) return;
        _boxWasOver = !_boxWasOver;
        _redraw = true;
        Wake();
    }

    // The copied-bitmap way of showing the scene, for when the picture is not textured.
    private void DrawTheSceneBitmap()
    {
        if (_scene is not { } scene || _player is not { IsOpen: true } player) return;
        // Lost is reported once per scene; the Send message goes out only when the scene stalled,
        // and layered drawing is dropped for a full redraw.
        if (scene.Lost && !_sceneLostSaid)
        {
            _sceneLostSaid = true;
            if (scene.Stalled)
                Send?.Invoke("PLAYER_TROUBLE", "the compositor never returned a frame; the picture is being copied instead");
            _layered = false;
            _redraw = true;
        }
        if (scene.Textured) return;
        // Clipped to the picture's frame here too, as DrawTheScene does while reviewing.
        if (Reviewing) RoundThePicture();
        PlaceScene();
        if (scene.ShowBitmap(player, _redraw, out double frame))
        {
            _redraw = false;
            LastFrameForTest = frame;
            DrawsForTest++;
            SceneDrawsForTest++;
            _sceneDrew = true;
            Drew();
            TakeDownTheRing();
            // A leaving picture without a layer goes as soon as a bitmap is drawn; a held layer
            // waits until the scene is bitmapped.
            if (_leaving is not null && _leavingLayer is null || _leavingLayer is not null && scene.Bitmapped)
                DropLeaving();
        }
        else
        {
            scene.PlaceImages(player);
        }
    }

    // Tells the player where the pictures lie in client pixels and what covers them, and whether it may draw them
    // on its own layer; answers whether the layer took and whether anything is cut out of it.
    private (bool Layered, bool Partly) PlaceScene()
    {
        if (_scene is not { } scene || _player is not { IsOpen: true } player
            || _info is not { Width: > 0, Height: > 0 } info || TopLevel.GetTopLevel(this) is not { } top)
            return (false, false);
        double scaling = top.RenderScaling;
        bool reviewing = Reviewing;
        var boxes = new List<(Panel Host, PixelRect Box, double Aspect, PixelSize Frame, Rect View, int Radius)>(2);
        if (_shownOn.IsEffectivelyVisible && (!_message.IsVisible || _ringHeld))
        {
            var frame = MainFrame;
            if (frame.Width > 0 && frame.Height > 0)
            {
                var (main, view) = MainBox();
                if (main.Width >= 1)
                {
                    // Corners round to 4 logical pixels only when the rounded box has width.
                    int radius = _rounded.Width >= 1 ? (int)Math.Round(4 * scaling) : 0;
                    boxes.Add((_shownOn, ClientPixels(_shownOn, main, top, scaling), MainAspect, frame, view, radius));
                }
            }
        }
        if (!reviewing && OtherShown && _otherHost is { IsEffectivelyVisible: true } other)
        {
            var otherBounds = other.Bounds;
            if (otherBounds.Width >= 1 && otherBounds.Height >= 1)
            {
                var otherFrame = CanvasOf(info, OtherAspect, 0);
                if (otherFrame.Width > 0 && otherFrame.Height > 0)
                {
                    AimBeside();
                    boxes.Add((other, ClientPixels(other, new Rect(otherBounds.Size), top, scaling), OtherAspect,
                        otherFrame, BesideView(), (int)Math.Round(4 * scaling)));
                }
            }
        }

        var cuts = new List<PixelRect>();
        foreach (var popup in new[] { _saidStyle, _pressesStyle, _webcamStyle })
        {
            if (popup is { IsOpen: true, Child: { IsEffectivelyVisible: true } child } && child.Bounds.Width >= 1)
            {
                var pixels = ClientPixels(child, new Rect(child.Bounds.Size), top, scaling);
                cuts.Add(reviewing
                    ? Covering(child, new Rect(child.Bounds.Size), top, scaling)
                    : new PixelRect(pixels.X, pixels.Y, pixels.Width + 1, pixels.Height + 1));
            }
        }
        if (Filling && _floating.IsVisible && _floating.Opacity > 0 && _floating.Bounds.Width >= 1)
        {
            var floatingBox = new Rect(_floating.Bounds.Size);
            cuts.Add(reviewing
                ? Covering(_floating, floatingBox, top, scaling)
                : ClientPixels(_floating, floatingBox, top, scaling));
        }
        if (reviewing && _seekbar.IsEffectivelyVisible && _seekbar.LabelBox is { Width: > 0, Height: > 0 } label)
            cuts.Add(Covering(_seekbar, label, top, scaling));
        foreach (var over in Over?.Invoke() ?? Array.Empty<Control>())
        {
            if (!over.IsEffectivelyVisible) continue;
            var overBounds = over.Bounds;
            // Overlays on another top level lie in other client coordinates and are not cut.
            if (overBounds.Width >= 1 && overBounds.Height >= 1 && ReferenceEquals(TopLevel.GetTopLevel(over), top))
                cuts.Add(Covering(over, new Rect(overBounds.Size), top, scaling));
        }

        bool anyCut = false;
        var sent = new List<Player.SceneBox>(boxes.Count);
        foreach (var box in boxes)
        {
            var mine = cuts.Where(cut => cut.Intersects(box.Box)).ToList();
            // When the beside slot is short, the part of the box right of the slot is cut out
            // first, ahead of the other cuts.
            if (ReferenceEquals(box.Host, _otherHost) && _otherSlot.Short > 0.5)
            {
                var slot = ClientPixels(_otherSlot, new Rect(_otherSlot.Bounds.Size), top, scaling);
                if (slot.Right < box.Box.Right)
                {
                    int from = Math.Max(slot.Right, box.Box.X);
                    mine.Insert(0, new PixelRect(from, box.Box.Y, box.Box.Right - from, box.Box.Height));
                }
            }
            // At most two cuts per box: the rest fold into the second.
            while (mine.Count > 2)
            {
                // Unions with the second cut, so the two sent cuts together still cover every cut,
                // possibly with more area.
                mine[1] = mine[1].Union(mine[^1]);
                mine.RemoveAt(mine.Count - 1);
            }
            anyCut |= mine.Count > 0;
            sent.Add(new Player.SceneBox(box.Box, box.Radius, mine, reviewing, box.Frame, box.View));
        }

        // While reviewing, aspect changes never refresh the lists; otherwise any change in box
        // count, aspect or portrait binding redraws them.
        bool changed = !reviewing && sent.Count != _sceneAspects.Count;
        for (int i = 0; i < boxes.Count && !changed && !reviewing; i++)
            changed = Math.Abs(boxes[i].Aspect - _sceneAspects[i]) > 1e-9
                || _sceneBeside[i] != BoundToPortrait(boxes[i].Host);
        if (changed)
        {
            _sceneAspects.Clear();
            _sceneAspects.AddRange(boxes.Select(box => box.Aspect));
            _sceneBeside.Clear();
            _sceneBeside.AddRange(boxes.Select(box => BoundToPortrait(box.Host)));
            _listsDue = true;
            ShowTheLists(ShownMoment);
        }

        var handle = top.TryGetPlatformHandle();
        // A layer is asked for only with a texture, a window handle and nothing modal or boxed
        // over the picture; outside reviewing it is also only for HDR clips without mixed light.
        bool layer = scene.Textured && boxes.Count > 0 && handle is not null && player.WantsLayer
            && ModalLayer.For(this)?.IsOpen != true && !Framing && !HidingClip && !InkShown && !BoxOverPicture
            && (reviewing
                ? OwnLayerWanted(scene, player) && (_leavingLayer is not { } held || ReferenceEquals(held, player))
                : info.Hdr && !MixedLight);
        int answer = player.Scene(handle?.Handle ?? IntPtr.Zero, sent, layer);
        if (SceneTrace)
        {
            string trace = $"scene {string.Join(" | ", sent.Select(box => $"{box.Box} view {box.View}"))} layer {layer} answered {answer}, {scene.Said}";
            // Trace lines are written only when they differ from the last one, so a steady scene
            // prints once.
            if (trace != _sceneTraced)
            {
                _sceneTraced = trace;
                Console.WriteLine($"{Environment.TickCount64 % 100000L,5} {trace}");
            }
        }
        scene.Boxes(boxes.Select(box => (box.Host, box.Box)).ToList());
        // The layer counts as taken only when it was asked for and the player answered 0.
        return (layer && answer == 0, layer && answer == 0 && anyCut);
    }
}
