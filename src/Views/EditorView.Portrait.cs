/*
 * Manages the portrait (second-shape) output of the editor. It places the portrait key group in
 * the transport bar, builds the blur and darken flyout and the caption editor, keeps the side
 * "other" preview panel, and opens the crop editor with its list of frame shapes. Most methods
 * first check shared state: a known picture size in _info, and that the view is not still,
 * Reviewing or Filling. Only then do they touch controls, and after a change they set _redraw or
 * call the Show methods so the picture is redrawn. ToggleFraming saves the earlier window and
 * aspect in _framing fields before any of them are changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView
{

    /// <summary>
    /// Moves _portraitKeys into _sideKeys when the other panel is shown, into _middleKeys
    /// otherwise, or out of both when nothing should show. It then sets the look toggle and the
    /// blur key to match the timeline's portrait look.
    /// </summary>
    private void ShowPortraitKeys()
    {
        // Returns early until every key container has been built.
        if (_portraitKeys is null || _lookKeys is null || _blurKey is null ||
            _middleKeys is null || _sideKeys is null) return;
        var show = _info is { Width: > 0, Height: > 0 }
            && !_still && !Reviewing && !Filling;
        var opposite = show && OtherShown;
        // Keys sit in the middle only for a portrait main picture without the other panel beside
        // it.
        var middle = show && MainIsPortrait && !opposite;
        Panel? beneath = opposite ? _sideKeys : show ? _middleKeys : null;
        // A control can belong to one panel only, so it leaves its old parent before joining the
        // new one; nothing moves when the parent is already right.
        if (!ReferenceEquals(_portraitKeys.Parent, beneath))
        {
            (_portraitKeys.Parent as Panel)?.Children.Remove(_portraitKeys);
            // Beside the other panel the keys need no gap; in the middle they keep 12 px on their
            // left.
            _portraitKeys.Margin = opposite ? default : new Thickness(12d, 0d, 0d, 0d);
            beneath?.Children.Add(_portraitKeys);
        }
        // _portraitRoom sits in _middleKeys only while the other panel is shown; FitTransport runs
        // after each move because the row's contents changed.
        var roomBeneath = opposite ? _middleKeys : null;
        if (!ReferenceEquals(_portraitRoom.Parent, roomBeneath))
        {
            (_portraitRoom.Parent as Panel)?.Children.Remove(_portraitRoom);
            (roomBeneath as Panel)?.Children.Add(_portraitRoom);
            FitTransport();
        }
        _sideKeys.IsVisible = opposite;
        // With no look chosen, the default is Timeline.LookToStart beside the other panel and Fill
        // otherwise; toggle index 1 stands for FitOverBlur.
        var look = _timeline.PortraitLook ?? (opposite ? Timeline.LookToStart : Timeline.FrameLook.Fill);
        _lookKeys.On = look == Timeline.FrameLook.FitOverBlur ? 1 : 0;
        var offered = middle || opposite;
        Offer(_lookKeys, offered, 1);
        // The blur key is offered only while the look is FitOverBlur.
        Offer(_blurKey, offered && look == Timeline.FrameLook.FitOverBlur, 1);
        PlacePlayRow();
    }

    /// <summary>
    /// Shifts _middleKeys by a render transform so they sit centred in the room left after the
    /// format controls, between near and far with 12 px to spare. Example: row 800 and controls 200
    /// give 300; far at 600 caps it at 588 minus width 350, so 238; near ending at 100 needs at
    /// least 112, so 238 stands. The left limit is applied last, so it wins when the two limits
    /// meet.
    /// </summary>
    private void KeepMiddleKeysClear(Control near, Control far)
    {
        var stack = _middleKeys;
        if (stack is null || !stack.IsVisible || _playRow is null || _format is null) return;
        var width = stack.DesiredSize.Width;
        var row = _playRow.Bounds.Width;
        var controls = _format.DesiredSize.Width;
        if (width <= 0 || row <= 0) return;
        var want = (row - controls) / 2;
        var right = far.IsVisible ? far.Bounds.Left - 12 : row;
        var left = near.IsVisible ? near.Bounds.Right + 12 : 0;
        want = Math.Max(Math.Min(want, right - width), left);
        // A new transform is set only when the shift moves more than half a pixel, and X is
        // rounded to a whole pixel.
        if (stack.RenderTransform is not TranslateTransform shifted
            || Math.Abs(shifted.X - want) > 0.5)
        {
            stack.RenderTransform = new TranslateTransform(Math.Round(want), 0);
        }
    }

    /// <summary>
    /// Opens a flyout under _blurKey with sliders from 0 to 1 for BackdropBlur (default 0.5) and
    /// BackdropDark (default 0.25). Each slider has a reset key, shown while its value is more than
    /// 0.001 from the default.
    /// </summary>
    private void ShowBlurSettings()
    {
        Slider Slider(double value, Action<double> moved)
        {
            var slider = new Slider { Minimum = 0, Maximum = 1, Value = value, Width = 180,
                VerticalAlignment = VerticalAlignment.Center };
            slider.PropertyChanged += (_, e) =>
            {
                if (e.Property == RangeBase.ValueProperty) moved(slider.Value);
            };
            return slider;
        }
        TextBlock Words(string text) => new()
        {
            Text = text, FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center, Width = 64
        };
        StackPanel Line(string name, double value, double fallback, Action<double> set)
        {
            // back is declared first so the slider callback can capture it; the slider's value is
            // set before its handler is attached, so back is assigned before the first move
            // reaches it.
            Button? back = null;
            var slider = Slider(value, moved =>
            {
                set(moved);
                OnLookMoved();
                ShowBackKey(back!, Math.Abs(moved - fallback) > 0.001);
            });
            back = LookControls.BackKey(_ => { }, () =>
            {
                // Reset only sets the slider value, which raises PropertyChanged and so runs the
                // same set, OnLookMoved and ShowBackKey path as a drag.
                slider.Value = fallback;
            });
            ToolTip.SetTip(back, Language.Of("Reset"));
            AutomationProperties.SetName(back, Language.Of("Reset"));
            back.IsVisible = true;
            back.IsEnabled = true;
            ShowBackKey(back, Math.Abs(value - fallback) > 0.001);
            var word = Words(name);
            AutomationProperties.SetLabeledBy(slider, word);
            return new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { word, slider, back }
            };
        }
        if (_blurKey is null || _info is not { Width: > 0, Height: > 0 }
            || _still || Reviewing) return;
        var settings = new StackPanel { Spacing = 8, Margin = new Thickness(4),
            Children =
            {
                Line(Language.Of("Blur"), _timeline.BackdropBlur, 0.5,
                    value => _timeline.BackdropBlur = value),
                Line(Language.Of("Darken"), _timeline.BackdropDark, 0.25,
                    value => _timeline.BackdropDark = value)
            } };
        var flyout = new Flyout { Content = settings, Placement = PlacementMode.BottomEdgeAlignedRight };
        // On closing, the cut is remembered and focus returns to the view.
        flyout.Closed += (_, _) => { RememberCut(); Focus(); };
        _blurSettings = flyout;
        flyout.ShowAt(_blurKey);
    }

    /// <summary>
    /// The shorter side of the picture (1080 for 1920×1080), or 1080 when the size is unknown;
    /// captions are drawn at this size.
    /// </summary>
    private int CaptionSide => _info is { Width: > 0, Height: > 0 }
        ? Math.Min(_info.Value.Width, _info.Value.Height) : 1080;

    /// <summary>A caption piece given new words: drawn again, its place scaled to the new picture.</summary>
    private void SetCaption(string words, string was)
    {
        // Nothing happens when the words are unchanged, the caption cannot be drawn, or the
        // timeline refuses the new words; on success, seeking to the current position redraws the
        // frame.
        if (words == was || CaptionPicture.Render(words, CaptionSide) is not { } drawn
            || !_timeline.SetPickedWords(words, drawn.Path, drawn.Width, drawn.Height, EditFrame)) return;
        Seek(_timeline.Position);
        Summarise();
        RememberCut();
        ShowLayerBox();
    }

    /// <summary>
    /// Opens a caption editor over _screen, but only when a captioned piece is picked.
    /// </summary>
    private void EditCaption()
    {
        string? was = _timeline.PickedWords;
        if (was is null || _info is null
            || _still || Reviewing) return;
        var box = new TextBox { Text = was, Width = 420, AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap };
        var save = new Button { Content = Language.Of("Save", "file"), Classes = { "accent" },
            IsDefault = true };
        var cancel = new Button { Content = Language.Of("Cancel"), IsCancel = true };
        // The flyout is declared before the button handlers so they can capture it; it is assigned
        // before it can be shown.
        Flyout? flyout = null!;
        save.Click += (_, _) =>
        {
            flyout?.Hide();
            // Line breaks become spaces and the text is trimmed; empty input falls back to the
            // default prompt, so a caption is never blank.
            var next = box.Text?.Trim().ReplaceLineEndings(" ") ?? "";
            if (next.Length == 0) next = Language.Of("Point at the thing being selected.");
            SetCaption(next, was);
        };
        cancel.Click += (_, _) => flyout?.Hide();
        flyout = new Flyout { Placement = PlacementMode.Top,
            Content = new StackPanel { Spacing = 10, Margin = new Thickness(4), Children =
            {
                new TextBlock { Text = Language.Of("Caption"), FontSize = 13,
                    Opacity = 0.7 },
                box,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right, Children =
                    {
                        cancel, save
                    } }
            } } };
        flyout.Opened += (_, _) =>
        {
            _player?.Pause();
            // Selecting and focusing are posted to run after the Opened handler rather than inside
            // it.
            Dispatcher.UIThread.Post(() => { box.SelectAll(); box.Focus(); }, DispatcherPriority.Input);
        };
        flyout.Closed += (_, _) =>
        {
            // Closing forces a redraw whether or not the caption changed.
            _redraw = true;
            ShowLayerBox();
            Focus();
        };
        flyout.ShowAt(_screen);
    }

    public static bool ShowsBoth { get; set; } = true;
    /// <summary>The least time between two rebuilds of the scene's lists, in milliseconds; 0 rebuilds them every frame.</summary>
    public static int OtherListMs { get; set; }
    private bool OtherWanted => !Reviewing && ShowsBoth
        && _info is { Width: > 0, Height: > 0 } && !_still && !Filling;
    private double OtherAspect => _timeline.PortraitAspect;

    /// <summary>
    /// Builds the other panel on first call and returns the cached one afterwards, moving
    /// _besideOverlay out of any earlier parent into the new frame.
    /// </summary>
    private OtherFit OtherPanel()
    {
        if (_otherPanel is not null) return _otherPanel;
        _otherHost = new Panel { Background = Brushes.Transparent, ClipToBounds = true };
        // The clip is rebuilt at each new size so the host keeps 4 px rounded corners.
        _otherHost.SizeChanged += (_, e) => _otherHost.Clip =
            new RectangleGeometry(new Rect(e.NewSize), 4, 4);
        WireBeside();
        _otherHost.UseLayoutRounding = false;
        (_besideOverlay.Parent as Panel)?.Children.Remove(_besideOverlay);
        _otherFrame = new Border { Child = new Panel
        {
            UseLayoutRounding = false,
            Children = { _otherHost, _besideOverlay },
        }, CornerRadius = new CornerRadius(4),
            ClipToBounds = true, UseLayoutRounding = false };
        WireBesideFrame(_otherFrame);
        WireBesideWheel(_otherFrame);
        _otherBeside.Child = _otherFrame;
        // Across is the width of body columns 1 and 2 less 12, less 412 when both the match side
        // and the panel slot show, plus the summary and slot Short values; it is unbounded unless
        // the body has three columns.
        _otherPanel = new OtherFit
        {
            MainShape = () => FrameShape,
            Across = () => _body is { ColumnDefinitions.Count: 3 } grid
                ? grid.ColumnDefinitions[1].ActualWidth + grid.ColumnDefinitions[2].ActualWidth - 12
                  - (_matchSide.IsVisible && _panelSlot.IsVisible ? 412 : 0)
                  + (_summarySide?.Short ?? 0) + _otherSlot.Short : double.PositiveInfinity,
            Child = _otherBeside
        };
        return _otherPanel;
    }

    /// <summary>
    /// Sizes the other panel to a canvas of the portrait aspect and asks for a new layout pass; an
    /// empty canvas changes nothing.
    /// </summary>
    private void ShapeTheOther()
    {
        if (_otherPanel is null || _info is not { } info) return;
        var canvas = CanvasOf(info, OtherAspect, 0d);
        if (canvas.Width <= 0 || canvas.Height <= 0) return;
        _otherPanel.Shape = _otherBeside.Shape = BesideShape(canvas);
        _otherPanel.InvalidateMeasure();
    }

    private void ShowTheOther()
    {
        // Needs an open player as well as OtherWanted; the lists and the picture are then flagged
        // for redrawing.
        if (!OtherWanted || _player is not { IsOpen: true } || _info is not { } info) return;
        OtherPanel();
        ShapeTheOther();
        _listsDue = _redraw = true;
    }

    public long OtherListTicksForTest { get; private set; }

    private Rect? OtherWebcamForTest { get; set; }

    /// <summary>
    /// True only while the panel is visible, is the child of _otherSlot, and both the slot and the
    /// match side are visible.
    /// </summary>
    private bool OtherShown => _otherPanel is { IsVisible: true }
        && ReferenceEquals(_otherSlot.Child, _otherPanel)
        && _otherSlot.IsVisible && _matchSide.IsVisible;

    private void ShowTheShape()
    {
        // Format keys are refreshed even when the guard below returns.
        ShowFormatKeys();
        if (_info is not { } info || _still || Reviewing) return;
        var canvas = _frameShown = EditFrame;
        // Without OwnShape the player is given a 0×0 canvas.
        _player?.Canvas(OwnShape ? canvas.Width : 0, OwnShape ? canvas.Height : 0);
        _viewShown = null;
        AimAtTheView(false);
        ShowPieceKeys();
        ShowLayerBox();
        ShowPictureBlur();
        _redraw = true;
    }

    /// <summary>
    /// Holds a time in the last half frame back at that half-frame mark. Example: end 10 at 30 fps
    /// gives last ≈ 9.9833, so 9.99 and 10.0004 both map to 9.9833 and 10.001 stays as given. Times
    /// are left unchanged while Reviewing or when last is not positive.
    /// </summary>
    private double Shown(double at)
    {
        if (Reviewing) return at;
        double end = _timeline.ContentEnd, last = end - _timeline.FrameSeconds / 2;
        return at > last && at <= end + 0.0005 && last > 0 ? last : at;
    }

    /// <summary>
    /// Redraws every layer at the current position.
    /// </summary>
    private void ShowAgain()
    {
        double back = _timeline.Position;
        _redraw = true;
        ShowThePictures(back);
        ShowTheLayers(back);
        ShowTheWebcam(back);
        ShowTheInputs(back);
        ShowTheListsNow();
        ShowTheBlur(back);
    }

    private bool Framing => _framing is not null;

    /// <summary>
    /// One eighth of a side rounded up, but never under 16: 1080 gives 135 and 100 gives 16.
    /// </summary>
    private static int LeastWindow(int side) => Math.Max(16, (int)Math.Ceiling(side / 8d));

    /// <summary>
    /// A second call ends framing. Otherwise a blur piece must lie under the playhead. Pieces off
    /// the main track, a portrait main picture, or pieces the timeline does not frame go to
    /// FrameLaid. Otherwise the playhead moves to the piece's middle when it is outside the piece
    /// or within half a millisecond of its end.
    /// </summary>
    private void ToggleFraming()
    {
        if (Framing) { EndFraming(true); return; }
        if (_info is not { Width: > 0, Height: > 0 } info || Reviewing || _still
            || _timeline.BlurPieceAt(_timeline.Position) is not { } piece) return;
        int edited = piece.Track == _timeline.MainTrack && !MainIsPortrait
            && _timeline.FramesTheEdit(piece.Index) ? piece.Index : -1;
        if (edited < 0) { FrameLaid(piece, info); return; }
        if (_timeline.PieceIndexAt(_timeline.Position) != edited
            || _timeline.Position >= _timeline.EndOf(edited) - 0.0005)
        {
            Seek((_timeline.StartOf(edited) + _timeline.EndOf(edited)) / 2);
        }
        double back = _timeline.Position;
        if (HidingClip) ToggleHiding();
        var window = _timeline.Windows[edited];
        double shape = _timeline.FrameAspect;
        _framingTogether = _timeline.CroppedWith(edited);
        // The old aspect, key and window are kept in _framingFrom, then cleared so the whole
        // picture shows while framing.
        if (OwnShape || !_timeline.IsVideo(edited))
        {
            _framingFrom = (_timeline.FrameAspect, _timeline.PieceKey(_timeline.MainTrack, edited), window, false);
            _timeline.FrameAspect = 0;
            _timeline.SetWindow(edited, null);
            ShowTheShape();
            ShowAgain();
            ArrangeBoth();
        }
        var shapes = FrameShapes(info);
        bool middle = _timeline.TurnsOf(_timeline.MainTrack, edited) == 0;
        // Portrait 9:16 is offered only for pieces with no turns, as the last shape, and
        // _framePortrait records its index.
        if (middle) shapes = shapes.Append((() => Language.Of("Portrait 9:16"),
            0.5625)).ToArray();
        // Free has aspect 0 and never matches; with no frame aspect set, the picture's own aspect
        // is matched, so 1920×1080 picks Original at 0.
        int left = Array.FindIndex(shapes,
            one => one.Aspect > 0 && Math.Abs(one.Aspect - (shape > 0 ? shape : (double)info.Width / info.Height)) < 0.001);
        double seed = left >= 0 ? shapes[left].Aspect : 0; // Match, else shape-free.
        var crop = new CropBox(new PixelSize(info.Width, info.Height))
        {
            SmallestWidth = LeastWindow(info.Width), SmallestHeight = LeastWindow(info.Height)
        };
        // Starts from the piece's window or the full picture; with no window but a set aspect, the
        // box is fitted to that aspect and then applied again with the seed.
        crop.Use(window ?? new PixelRect(0, 0, info.Width, info.Height), seed);
        if (window is null && shape > 0) { crop.Fit(seed > 0 ? seed : shape); crop.Use(crop.Box, seed); }
        _framing = crop;
        _framingAt = back;
        _framingKey = _timeline.PieceKey(_timeline.MainTrack, edited);
        _framingOpened = (crop.Box, window is null);
        ShowThePiecesView(false);
        _frameLayer.Edit(crop);
        // Free, at index 1, is selected when no shape matched.
        ShowFrameShapes(shapes, left >= 0 ? left : 1, 1, 0);
        _framePortrait = middle ? shapes.Length - 1 : -1;
        ShowFraming();
        Focus();
    }

    private static (Func<string> Name, double Aspect)[] FrameShapes(ClipInfo info)
    {
        // Height is floored at 1 so an empty size cannot divide by zero.
        double own = (double)info.Width / Math.Max(1, info.Height);
        var shapes = new List<(Func<string> Name, double Aspect)>
        {
            (() => Language.Of("Original"), own),
            (() => Language.Of("Free"), 0d)
        };
        // Crop shapes within 0.01 of the picture's own aspect are left out, since Original already
        // covers them.
        shapes.AddRange(CropShapes.Where(shape => Math.Abs(shape.Ratio - own) >= 0.01)
            .Select(shape => (Name: (Func<string>)(() => shape.Label), shape.Ratio)));
        return shapes.ToArray();
    }

    private static (Func<string> Name, double Aspect)[] PortraitShapes(ClipInfo info)
    {
        double own = (double)info.Width / Math.Max(1, info.Height);
        // Whole frame first; Original last.
        var shapes = new List<(Func<string> Name, double Aspect)>
        {
            (() => PortraitCropShapes[0].Label, PortraitCropShapes[0].Ratio),
            (() => Language.Of("Free"), 0d)
        };
        // The remaining portrait shapes are filtered against the picture's own aspect in the same
        // way.
        shapes.AddRange(PortraitCropShapes.Skip(1).Where(shape => Math.Abs(shape.Ratio - own) >= 0.01)
            .Select(shape => (Name: (Func<string>)(() => shape.Label), shape.Ratio)));
        shapes.Add((() => Language.Of("Original"), own));
        return shapes.ToArray();
    }

    private void ShowFrameShapes((Func<string> Name, double Aspect)[] shapes, int chosen,
        double scale, int original = 0)
    {
        if (!_frameShapeLayer.Children.Contains(_frameShapeBox))
        {
            _frameShapeLayer.Children.Add(_frameShapeBox);
        }
        _frameShapes = shapes;
        _frameShapeOriginal = original;
        // A scale that is not positive or not finite becomes 1; the chosen index is clamped into
        // the list.
        _frameShapeScale = scale > 0 && double.IsFinite(scale) ? scale : 1;
        // _settingFrameShape stays true while the list and selection are set in code below, and is
        // false again afterwards.
        _settingFrameShape = true;
        _frameShapeBox.ItemsSource = shapes.Select(shape => shape.Name()).ToArray();
        _frameShapeBox.SelectedIndex = Math.Clamp(chosen, 0, shapes.Length - 1);
        _settingFrameShape = false;
        _frameShapeLayer.IsVisible = true;
        PlaceFrameShapes();
    }

    /// <summary>
    /// Clears the shape list and the portrait index, closes the drop-down and hides the layer.
    /// </summary>
    private void HideFrameShapes()
    {
        _frameShapes = null;
        _framePortrait = -1;
        _frameShapeBox.IsDropDownOpen = false;
        _frameShapeLayer.IsVisible = false;
    }
}
