/*
 * Handles the editor view's events: pointer presses and releases, drag and drop, timers, resizes,
 * focus changes and menu choices. Most handlers only forward to other methods of the view, and a
 * few static builders make tool buttons and look slider rows. Three negative constants mark the
 * overlay pieces, so they stay apart from ordinary layer indices of zero or above, and -1 stands
 * for no hit. NotePress sets the shared _pressClosedCard flag, and OnScreenClicked reads it later
 * to skip its click timer. The drag handlers set and clear drop state on _timeline and
 * _laidOverlay.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using SkiaSharp;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using AvFile = Avalonia.Platform.Storage.IStorageFile;

namespace Garmeza.Gui.Views;
public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>
    /// The piece values -2, -3 and -4 sit next to each other, so the range test `&gt;= SaidPiece
    /// and &lt;= PressesPiece` (from -4 to -2) matches exactly these three pieces.
    /// </summary>
    private const int PressesPiece = -2;
    private const int WebcamPiece = -3;
    private const int SaidPiece = -4;
    /// <summary>
    /// These are compared with the layer that PickOverlayUnder returns in ChooseTimelineMenu. A
    /// layer matching neither lane value falls through to the presses menu.
    /// </summary>
    private const int WebcamOverlayLane = int.MinValue + 2;
    private const int SaidOverlayLane = int.MinValue + 3;
    private void JumpIntoPickedSpan()
    {
        // Seeks only when the position lies outside the half-open span from Item1 to Item2. With
        // span (2, 5), a position of 5 seeks back to 2, and a position of 4.9 stays where it is.
        if (_timeline.PickedSpan is var span && span != null && (_timeline.Position < span.Value.Item1 || _timeline.Position >= span.Value.Item2))
            Seek(span.Value.Item1);
        // Posted at background priority rather than called directly, so it runs after the
        // dispatcher's queued higher-priority work.
        Dispatcher.UIThread.Post(() => PickUpInk(_timeline.SelectedLayer), DispatcherPriority.Background);
    }
    private void PutDownInkOnPress(object? sender, PointerPressedEventArgs e)
    {
        // Inking ends on any press except a left press that the timeline would take as a scrub. A
        // right press, or a left press away from the scrub area, puts the ink down.
        if (Inking && (!e.GetCurrentPoint(_timeline).Properties.IsLeftButtonPressed || !_timeline.ScrubsAt(e.GetPosition(_timeline), e.KeyModifiers)))
            PutDownInk(true);
    }
    private void KeepFramingOnPress(object? sender, PointerPressedEventArgs e)
    {
        // Framing is kept only for a left press that lands on a track, where TrackAt returns zero
        // or more.
        if (Framing && e.GetCurrentPoint(_timeline).Properties.IsLeftButtonPressed
            && _timeline.TrackAt(e.GetPosition(_timeline)) >= 0) KeepFraming();
    }
    private void NotePress(object? sender, PointerPressedEventArgs e)
    {
        // Recorded in this control's coordinates, not the timeline's.
        _pressedAt = e.GetPosition(this);
        int hit = _laidOverlay.IsVisible
            ? _laidOverlay.PictureAt(e.GetPosition(_laidOverlay)) : -1;
        // An overlay piece under the pointer, or a text layer while the text card
        // is open, stays reachable - the open card must not swallow that press.
        bool overPiece = hit is >= SaidPiece and <= PressesPiece
            || (hit >= 0 && _textCard?.IsOpen == true && _timeline.IsTextLayer(hit));
        // True when a card is open and the press is neither over a reachable piece nor on the card
        // itself. OnScreenClicked then returns early, so this press closes the card without
        // toggling play.
        _pressClosedCard = CardOpen && !overPiece && !PressOnCard(e.Source);
        // Only a left press is marked handled, so a right press still reaches the context menu
        // handlers.
        if (_pressClosedCard && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            e.Handled = true;
    }
    private void OnSaidStyleRow()
    {
        OpenSaidStyleFromRow();
    }
    private void OnWebcamStyle()
    {
        OpenWebcamStyle();
    }
    private void OnPressesStyleRow()
    {
        OpenPressesStyleFromRow();
    }
    private IImage? PictureThumbFor(string path)
    {
        // Only reads the cache. It returns null for a path with no cached thumbnail and builds
        // nothing.
        return _pictureThumbs.TryGetValue(path, out var made) ? made.Item1 : null;
    }
    private void ChooseTimelineMenu(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(_timeline);
        // Acts only on a right press, only when _info is loaded and only when the clip is not
        // still.
        if (!point.Properties.IsRightButtonPressed || _info is null || _still) return;
        int lane;
        // Menus are chosen in a fixed order: lane head (only when lanes can swap), then track
        // head, then overlay piece, then the general piece menu.
        if (LanesToSwap && (lane = _timeline.HeadLaneAt(point.Position)) >= 0)
        {
            _menuLane = lane;
            _timeline.ContextMenu = LaneMenu();
            return;
        }
        int track = _timeline.HeadTrackAt(point.Position);
        if (track >= 0)
        {
            _menuTrack = track;
            _timeline.ContextMenu = TrackMenu();
            return;
        }
        var picked = _timeline.PickOverlayUnder(point.Position);
        if (picked != null)
        {
            var (layer, at) = picked.Value;
            // _menuAt holds the time the menu acts on. It returns to NaN when the menu closes.
            _menuAt = at;
            ShowLayerBox();
            var menu = layer == WebcamOverlayLane
                ? WebcamMenuFor(onStrip: true, beside: false)
                : layer == SaidOverlayLane
                    ? SaidMenuFor(onStrip: true, beside: false)
                    : PressesMenuFor(onStrip: true, beside: false);
            if (menu is not null)
            {
                // Once closed, the next right-click opens the piece menu again.
                menu.Closed += (_, _) => { _menuAt = double.NaN; _timeline.ContextMenu = PieceMenu(); };
                _timeline.ContextMenu = menu;
                return;
            }
        }
        // Fallback when no header or overlay piece is under the pointer, or when the overlay gave
        // no menu.
        _timeline.ContextMenu = PieceMenu();
        _menuAt = _timeline.PickUnder(point.Position);
    }
    private void OnTimelineSeek(double seconds, bool scrubbing)
    {
        // Focus is taken back after a seek so keyboard shortcuts reach the editor again.
        if (scrubbing) Scrub(seconds); else Seek(seconds);
        Focus();
    }
    private string? PlayerKeyFor(string who)
    {
        // Returns the key of the first player whose Who matches. It is null with no _match or no
        // such player.
        return _match?.Players.FirstOrDefault(player => player.Who == who)?.Key;
    }
    private void OnAudioPicked(int _)
    {
        ChooseAudio();
        Summarise();
        ShowLanes();
    }
    private void SayCloseTip()
    {
        ToolTip.SetTip(_close, Language.Of("Close this clip"));
    }
    /// <summary>Closes the open file, asking first whether to throw away work held on it.</summary>
    private async Task CloseAskedAsync()
    {
        // Asks only when work is held and a modal layer exists that is not already open. In every
        // other case the file closes at once.
        if (HoldsWork && ModalLayer.For(this) is { IsOpen: false } layer)
        {
            // The path is captured before the await so a file opened while the card was up can be
            // detected.
            var path = _path;
            var card = DiscardCard(false);
            await layer.ShowAsync(card);
            Focus();
            // The work is kept, or another file was opened while the card was up.
            if (!card.Result || _path != path) return;
        }
        ShowNothing();
    }

    /// <summary>Once the piece menu over the picture closes, no menu is open and the strip has its own menu again.</summary>
    private void AfterPieceMenu(object? sender, RoutedEventArgs e)
    {
        _menuAt = double.NaN;
        _screen.ContextMenu = null;
        _timeline.ContextMenu = PieceMenu();
    }

    private void OnCloseClicked(object? _, RoutedEventArgs __)
    {
        // The close task is started but not awaited, so the click returns while the card may still
        // be shown.
        CloseAskedAsync();
    }
    private void OnStarClicked(object? _, RoutedEventArgs __)
    {
        ToggleStar();
    }
    private void OnShapePicked(int index)
    {
        PickShape(index);
    }
    private void OnPortraitLookPicked(int index)
    {
        // Index 0 maps to Fill. Every other index maps to FitOverBlur.
        SetPortraitLook(index == 0 ? Timeline.FrameLook.Fill : Timeline.FrameLook.FitOverBlur);
    }
    internal static Button ToolKey(string glyph, Action press)
    {
        // A borderless 26 by 26 transparent button holding a size-14 glyph. The caller supplies
        // the tooltip text.
        var button = new Button { Width = 26, Height = 26, Padding = new Avalonia.Thickness(0), BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new CornerRadius(5), Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Content = Icons.Ink(glyph, 14) };
        ToolTip.SetPlacement(button, PlacementMode.Bottom);
        button.Click += (_, _) => press();
        return button;
    }
    private void OnTransportResized(object? _, SizeChangedEventArgs __)
    {
        FitTransport();
    }
    private void OnPortraitKeysResized(object? _, SizeChangedEventArgs __)
    {
        // The 0.1 tolerance skips refits for tiny width changes. A change from 300 to 300.05 keeps
        // the old width, and a zero width is ignored.
        if (_portraitKeys.Bounds.Width > 0 && Math.Abs(_portraitWide - _portraitKeys.Bounds.Width) > 0.1) { _portraitWide = _portraitKeys.Bounds.Width; FitTransport(); }
    }
    private void SayKeys()
    {
        _versionKeys.Say();
        _lookKeys.Say();
    }
    private (double shown, double depth)? SummaryReach()
    {
        var side = _summarySide;
        // Null unless the summary side spans more than one grid row and the screen has a height. A
        // top margin of -40 gives shown = 40.
        return side is not null && Grid.GetRowSpan(side) > 1 && _screen.Bounds.Height > 0
            ? (-side.Margin.Top, _screen.Bounds.Height) : null;
    }
    private void OnPictureToolsChanged(object? _, EventArgs __)
    {
        ToolsOverPicture();
    }
    private void OnOtherWidthChanged(object? _, SizeChangedEventArgs e)
    {
        // Reacts only to width changes, and only while the other panel is shown.
        if (e.WidthChanged && OtherShown) { _otherPanel.PageMoved(); _head?.InvalidateMeasure(); }
    }
    private void OnHeadResized(object? _, SizeChangedEventArgs __)
    {
        _head?.InvalidateMeasure();
    }
    private void OnRailChanged(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        // Follows the rail only on visibility, opacity or hit-test changes. Other property changes
        // are ignored.
        if (e.Property == IsVisibleProperty || e.Property == OpacityProperty || e.Property == IsHitTestVisibleProperty) FollowRail();
    }
    private void ForgetRemembered()
    {
        Remember("");
    }
    private void OnFrameShapesMoved(object? _, EventArgs __)
    {
        PlaceFrameShapes();
    }
    private void OnFrameShapeChosen(object? _, SelectionChangedEventArgs __)
    {
        // The flag keeps a selection set from code from feeding back into PickFrameShape.
        if (!_settingFrameShape) PickFrameShape(_frameShapeBox.SelectedIndex);
    }
    private void RefocusOnEvent(object? _, EventArgs __)
    {
        Focus();
    }
    private void OnPiecePicked(int index)
    {
        // The negative piece values pick the overlay pieces, and any other value is treated as a
        // layer index. The piece keys are refreshed either way.
        if (index == PressesPiece) _timeline.PickTheInputs();
        else if (index == WebcamPiece) _timeline.PickTheWebcam();
        else if (index == SaidPiece) _timeline.PickTheCaptions();
        else _timeline.PickLayer(index);
        ShowPieceKeys();
    }
    private void OnPieceCarried()
    {
        _carriedBeside = false;
        // Home is recomputed from the picked piece and the current orientation before the piece is
        // taken.
        _laidOverlay.Home = HomeFor(_laidOverlay.Picked, MainIsPortrait);
        if (_laidOverlay.Picked == PressesPiece) TakePresses();
        else if (_laidOverlay.Picked == WebcamPiece) TakeWebcam();
        else if (_laidOverlay.Picked == SaidPiece) TakeSaid();
    }
    private void OnPiecePlaced(int index, Avalonia.Rect place)
    {
        if (index == PressesPiece) PlacePresses(place);
        else if (index == WebcamPiece) PlaceWebcam(place);
        else if (index == SaidPiece) PlaceSaid(place);
        else _timeline.PlaceLayer(index, place.X, place.Y, place.Width, place.Height);
    }
    private void OnPieceLet()
    {
        // Only the first moving piece found is let go. Summarise and RememberCut run only when no
        // piece is moving.
        if (_pressesMoving is not null) { LetPresses(); return; }
        if (_webcamMoving is not null) { LetWebcam(); return; }
        if (_saidMoving is not null) { LetSaid(); return; }
        Summarise();
        RememberCut();
    }
    private void OnScreenClicked()
    {
        if (_pressClosedCard) return;
        Focus();
        // TogglePlay waits for this timer in OnClickTimer, so each click restarts the wait. A
        // still clip never starts it.
        _click.Stop();
        if (!_still) _click.Start();
    }
    private void OnScreenReleased(object? _, PointerReleasedEventArgs e)
    {
        // A right-click on the picture picks what lies under it and opens the
        // piece menu there.
        if (e.InitialPressMouseButton != MouseButton.Right || Reviewing || _info is null || _still || Framing || HidingClip) return;
        // A portrait main picture uses the beside overlay. Otherwise the laid overlay is used.
        var overlay = MainIsPortrait ? _besideOverlay : _laidOverlay;
        int hit = overlay.IsVisible
            ? overlay.PictureAt(e.GetPosition(overlay)) : -1;
        // The overlay pieces bring their own menus.
        if (hit is >= SaidPiece and <= PressesPiece) return;
        if (hit != -1)
        {
            // In portrait the hit index belongs to the other aspect's layers.
            if (MainIsPortrait) _timeline.PickLayerOn(OtherAspect, hit);
            else _timeline.PickLayer(hit);
        }
        else _timeline.PickAt(_timeline.Position);
        ShowPieceKeys();
        ShowLayerBox();
        _menuAt = _timeline.Position;
        var menu = PieceMenu();
        // The ready check can stop the menu from opening after the pick and layer box have already
        // been updated.
        if (!_readyPieceMenu()) return;
        // Closed is subscribed only when the menu is newly attached, so AfterPieceMenu is not
        // added twice to a menu that PieceMenu returns again.
        if (!ReferenceEquals(_screen.ContextMenu, menu))
        {
            _screen.ContextMenu = menu;
            menu.Closed += AfterPieceMenu;
        }
        menu.Open(_screen);
        e.Handled = true;
    }
    private void OnPieceMenuAsked(int index, Point at)
    {
        if (index == PressesPiece) PressesMenu();
        else if (index == WebcamPiece) WebcamMenu();
        else if (index == SaidPiece) OpenSaidMenu();
    }
    private bool OnPieceStyleAsked(int index)
    {
        // Checks run in this order. An index that is neither a piece, text nor ink yields false,
        // because of the final &&.
        return index == PressesPiece ? OpenPressesStyle()
            : index == SaidPiece ? OpenSaidStyle()
            : index == WebcamPiece ? OpenWebcamStyle()
            : _timeline.IsTextLayer(index) ? OpenTextAt(index)
            : _timeline.IsInkLayer(index) && OpenInkAt(index);
    }
    private void OnCoalesced()
    {
        _coalescing = "";
        Summarise();
    }
    private void OnBlurDone()
    {
        _blurWith = null;
        Summarise();
        RememberCut();
    }
    private void OnFadeTick(object? _, EventArgs __)
    {
        // The timer is stopped on each tick and restarted while filling with the pointer over the
        // floating panel, so settling waits until the pointer leaves.
        _fade.Stop();
        if (Filling && _floating.IsPointerOver) { _fade.Start(); return; }
        Settle();
    }
    private void OnFloatingEntered(object? _, PointerEventArgs __)
    {
        Rouse();
    }
    private void OnStageEntered(object? _, PointerEventArgs __)
    {
        Rouse();
    }
    private void OnStageLeft(object? _, PointerEventArgs e)
    {
        // With nothing holding the pointer and the pointer no longer over the
        // stage, let the frame settle at once.
        if (Filling && e.Pointer.Captured is null
            && (!PlayRows.CursorChecked || !PlayRows.UnderCursor(_stage)))
        {
            _fade.Stop();
            Settle();
        }
    }
    private void OnDragOver(object? _, DragEventArgs e)
    {
        // Materialised once, because the list is read several times below.
        var files = DroppedFiles(e).ToList();
        // A file that can't be opened is still taken, so the drop can say why.
        e.DragEffects = (OnTheFrame(e) is { } at && HeldOverFrame(files, at)) || HeldOver(files, OnTheStrip(e))
            || (files.Count > 0 && DroppedPath(files) is null)
            ? DragDropEffects.Copy : DragDropEffects.None;
        // The drop hint shows only while the empty view is visible and the drag is accepted.
        HoldingADrop(_empty.IsVisible && e.DragEffects != DragDropEffects.None);
    }
    private void OnDragLeave(object? _, DragEventArgs __)
    {
        HoldingADrop(false);
        // Clear whatever the drag held, whichever way it ends.
        _timeline.HeldDrop = null;
        _timeline.HoldingPictures = false;
        _laidOverlay.Ghost = null;
        FollowBoxOverPicture();
        ForgetHeld();
    }
    private void OnDrop(object? _, DragEventArgs e)
    {
        HoldingADrop(false);
        var files = DroppedFiles(e).ToList();
        // The first dropped file is named when no openable path is found among all of them.
        if (files.Count > 0 && DroppedPath(files) is null)
        {
            // A dropped file that can't be opened must not vanish silently.
            _timeline.HeldDrop = null;
            _timeline.HoldingPictures = false;
            _laidOverlay.Ghost = null;
            _ = TellCantOpenAsync(files[0]);
            e.Handled = true;
            return;
        }
        // A drop on the frame and a drop on the strip go to different handlers. The event is
        // marked handled only when the drop was taken.
        if (OnTheFrame(e) is { } at ? DroppedOnFrame(files, at) : Dropped(files, OnTheStrip(e)))
            e.Handled = true;
    }
    private void OnClickTimer(object? _, EventArgs __)
    {
        _click.Stop();
        TogglePlay();
    }
    private void OnGlideTick(object? _, EventArgs __)
    {
        GlideOn();
    }
    private void OnTick(object? _, EventArgs __)
    {
        Tick();
    }
    private void WakeOnMove(object? _, PointerEventArgs __)
    {
        Wake();
    }
    private void WakeOnPress(object? _, PointerPressedEventArgs __)
    {
        Wake();
    }
    private void WakeOnRelease(object? _, PointerReleasedEventArgs __)
    {
        Wake();
    }
    private void WakeOnWheel(object? _, PointerWheelEventArgs __)
    {
        Wake();
    }
    private void WakeOnKeyDown(object? _, KeyEventArgs __)
    {
        Wake();
    }
    private void WakeOnKeyUp(object? _, KeyEventArgs __)
    {
        Wake();
    }
    private void WakeOnResize(object? _, SizeChangedEventArgs __)
    {
        Wake();
    }
    private void WakeOnStageResize(object? _, SizeChangedEventArgs __)
    {
        Wake();
    }
    private void OnKeyUp(object? _, KeyEventArgs e)
    {
        // _deleteHeld is cleared when Delete is released or when keyboard focus leaves the view,
        // since a lost focus means no key-up arrives.
        if (e.Key == Key.Delete) _deleteHeld = false;
    }
    private void OnFocusLost(object? _, Avalonia.Input.FocusChangedEventArgs __)
    {
        if (!IsKeyboardFocusWithin) _deleteHeld = false;
    }
    private Button HeadKey(string icon, Func<string> tip, Action press, double size = 18)
    {
        var made = TransportKey(Glyph(icon, size), "");
        // The tooltip comes from a function and is set inside the Says callback, not fixed once
        // here.
        Says(() => made.SetValue(ToolTip.TipProperty, tip()));
        ToolTip.SetPlacement(made, PlacementMode.Right);
        made.Click += (_, _) => press();
        return made;
    }
    private void TurnPiecesOnce()
    {
        TurnPieces(1);
    }
    private void AddTextHere()
    {
        AddText(_timeline.Position);
    }
    private void OnRailBoundsChanged(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == BoundsProperty) FitRail();
    }
    private void RefocusOnClosed(object? _, EventArgs __)
    {
        Focus();
    }
    internal static Slider LookSlider(double value, Action<double> moved)
    {
        // Look values run from 0 to 1. The starting value is set before the change handler is
        // attached, so it does not trigger moved.
        var slider = new Slider { Minimum = 0, Maximum = 1, Value = value,
            Width = 180, VerticalAlignment = VerticalAlignment.Center };
        // Fires for every value change, including ones set from code such as a reset to the
        // fallback.
        slider.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty) moved(slider.Value);
        };
        return slider;
    }
    private void OnLookMoved()
    {
        ShowAgain();
    }
    internal static TextBlock LookLabel(string text)
    {
        return new TextBlock
        {
            Text = text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Width = 64
        };
    }
    internal static void ShowBackKey(Button back, bool moved)
    {
        // The faded Reset stays visible so the row width matches the other rows.
        back.Opacity = moved ? 1 : 0.35;
        // At the fallback value the key can be neither clicked nor focused.
        back.IsHitTestVisible = moved;
        back.Focusable = moved;
    }
    private StackPanel LookRow(string name, double value, double fallback,
        Action<double> set)
    {
        // Declared before the slider so the slider callback can capture it. The callback runs only
        // after Value changes, and by then the back key is assigned.
        Button? back = null;
        var slider = LookSlider(value, moved =>
        {
            set(moved);
            OnLookMoved();
            // Values within 0.001 of the fallback count as unmoved. With a fallback of 0.5, a
            // value of 0.5005 keeps the key faded.
            ShowBackKey(back!, Math.Abs(moved - fallback) > 0.001);
        });
        back = LookControls.BackKey(_ => { }, () =>
        {
            // The reset goes through the slider, so its callback runs set, OnLookMoved and
            // ShowBackKey in the same way as a drag.
            slider.Value = fallback;
        });
        ToolTip.SetTip(back, Language.Of("Reset"));
        AutomationProperties.SetName(back, Language.Of("Reset"));
        back.IsVisible = true;
        back.IsEnabled = true;
        // The first state follows the starting value, because setting the slider's starting value
        // did not run the callback.
        ShowBackKey(back, Math.Abs(value - fallback) > 0.001);

        var label = LookLabel(name);
        // Ties the slider's accessible name to the row label.
        AutomationProperties.SetLabeledBy(slider, label);
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { label, slider, back } };
    }
    private void SetBackdropBlur(double value)
    {
        _timeline.BackdropBlur = value;
    }
    private void SetBackdropDark(double value)
    {
        _timeline.BackdropDark = value;
    }
    private void OnCutEdited(object? _, EventArgs __)
    {
        RememberCut();
        Focus();
    }
    private void ClipOtherHost(object? _, SizeChangedEventArgs e)
    {
        // The clip is rebuilt on each resize from the new size, with corners of radius 4.
        _otherHost.Clip = new RectangleGeometry(new Rect(e.NewSize), 4, 4);
    }
    private double CurrentFrameShape()
    {
        return FrameShape;
    }
}
