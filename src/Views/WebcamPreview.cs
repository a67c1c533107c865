using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering;

namespace Garmeza.Gui.Views;

/// <summary>Your webcam's window over a picture, where new clips will have it, in a landscape frame or a
/// portrait one; dragged to move it, and the place is saved as the webcam's settings keep it. Bare, it is
/// the window alone, laid over a picture drawn by another preview.</summary>
public sealed class WebcamPreview : Control, ICustomHitTest
{
    private static readonly IPen Outline = new Pen(new SolidColorBrush(Color.FromArgb(230, 245, 245, 245)), 1);
    private static readonly IPen OutlineShadow = new Pen(new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)), 1);

    private readonly WebcamChoices _choices;
    private readonly WebcamSource _source;
    private IImage? _picture;
    private bool _showsWebcam = true, _bare, _portrait, _blur, _over;
    private WebcamSpot? _held;
    private Point _grabbed;
    private Rect _from;
    private (bool, bool) _middle;

    public WebcamPreview(WebcamChoices choices, WebcamSource source)
    {
        _choices = choices;
        _source = source;
        ClipToBounds = true;
        // The camera is taken only while a preview of it is on screen.
        AttachedToVisualTree += (_, _) =>
        {
            _source.Changed += InvalidateVisual;
            _choices.Changed += InvalidateVisual;
            _source.Join(this);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _source.Changed -= InvalidateVisual;
            _choices.Changed -= InvalidateVisual;
            _source.Leave(this);
        };
    }

    public CornerRadius Corners { get; set; }

    /// <summary>The frame's width over its height, which the measure keeps.</summary>
    public double Aspect { get; set; } = 16.0 / 9;

    /// <summary>Whether your webcam's window is drawn: off, the picture alone.</summary>
    public bool ShowsWebcam
    {
        get => _showsWebcam;
        set { if (_showsWebcam != value) { _showsWebcam = value; InvalidateVisual(); } }
    }

    /// <summary>The window alone, with no picture under it.</summary>
    public bool Bare
    {
        get => _bare;
        set { if (_bare != value) { _bare = value; InvalidateVisual(); } }
    }

    /// <summary>A portrait (9∶16) version: the picture and the window as the editor puts them there.</summary>
    public bool Portrait
    {
        get => _portrait;
        set { if (_portrait != value) { _portrait = value; InvalidateVisual(); } }
    }

    /// <summary>Which portrait place is shown and moved: the fitted picture's, over a blurred copy of it,
    /// rather than the filled one's.</summary>
    public bool Blur
    {
        get => _blur;
        set { if (_blur != value) { _blur = value; InvalidateVisual(); } }
    }

    /// <summary>The picture behind the window: the test background.</summary>
    public IImage? Picture
    {
        get => _picture;
        set { _picture = value; InvalidateVisual(); }
    }

    /// <summary>The places of the overlays laid nearby, for the window's edges to fall in line with.</summary>
    public Func<IEnumerable<(Visual, Rect)>>? Others { get; set; }

    /// <summary>The place shown: the one being dragged while held, else the one kept for this shape.</summary>
    public WebcamSpot ShownSpot => _held ?? (_portrait ? _choices.PortraitSpotOn(_blur) : _choices.Spot);

    /// <summary>In a fitted portrait, the band left under the picture for the webcam and the picture's own
    /// part of the frame, as fractions of it; the key presses are placed around them.</summary>
    public (Rect Webcam, Rect Stream)? Room => _portrait && _blur ? PortraitBands.Of(PictureShape, 9.0 / 16) : null;

    /// <summary>The picture's width over its height, 16∶9 where there is none.</summary>
    private double PictureShape => _picture is { Size: { Width: > 0, Height: > 0 } size } ? size.Width / size.Height : 16.0 / 9;

    /// <summary>Where your webcam's window goes, in the control's own units, and the part of the camera's
    /// picture it shows.</summary>
    private (Rect Box, Rect Crop) Placed()
    {
        var frame = new Rect(Bounds.Size);
        if (frame.Width <= 0 || frame.Height <= 0) return default;
        var camera = _source.Size;
        var placed = WebcamPlace.Of(ShownSpot, _choices.Crop, _choices.Shape, frame.Width, frame.Height,
            camera.Width, camera.Height, _portrait ? 100 : 50);
        var box = placed.Box;
        // A fitted portrait with no place of its own puts the window in the band under the picture.
        if (_held is null && _portrait && !_choices.PortraitPlacedOn(_blur) && Room is { } room)
        {
            var shape = placed.Crop.Width * camera.Width / (placed.Crop.Height * camera.Height);
            box = PortraitBands.Fit(room.Webcam, shape, frame.Width / frame.Height, 0.8);
        }
        return (new Rect(box.X * frame.Width, box.Y * frame.Height, box.Width * frame.Width, box.Height * frame.Height), placed.Crop);
    }

    /// <summary>Where the window is, for the overlays beside it to line up with.</summary>
    public IEnumerable<(Visual Zero, Rect Box)> Shown()
    {
        if (_showsWebcam && IsEffectivelyVisible && Bounds.Width > 0) yield return (this, Placed().Box);
    }

    /// <summary>Bare, only the window takes the pointer, so the rest of the frame is left to the layers
    /// under it.</summary>
    public bool HitTest(Point point) => !_bare || _held is not null || _showsWebcam && Placed().Box.Inflate(4).Contains(point);

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Aspect > 0 && double.IsFinite(availableSize.Width)) return new Size(availableSize.Width, availableSize.Width / Aspect);
        return base.MeasureOverride(availableSize);
    }

    public override void Render(DrawingContext context)
    {
        var whole = new Rect(Bounds.Size);
        using (context.PushClip(new RoundedRect(whole, Corners)))
        {
            if (!_bare)
            {
                context.FillRectangle(Brushes.Black, whole);
                if (_picture is { Size: { Width: > 0, Height: > 0 } size })
                {
                    var cover = OverlayCanvas.Cover(size, whole.Size);
                    if (_portrait && _blur)
                    {
                        // Fitted: the whole picture across the frame, over a dimmed copy filling it.
                        using (context.PushOpacity(0.35)) context.DrawImage(_picture, cover, whole);
                        var across = whole.Width / size.Width * size.Height;
                        context.DrawImage(_picture, new Rect(size), new Rect(0, (whole.Height - across) / 2, whole.Width, across));
                    }
                    else context.DrawImage(_picture, cover, whole);
                }
            }
            if (!_showsWebcam) return;
            var (box, crop) = Placed();
            WebcamDrawing.Draw(context, _source.Shown, box, crop, _choices.FlipHorizontal, _choices.FlipVertical,
                _choices.Shape, _choices.BorderPercent / 100.0, _choices.BorderPaint, _choices.RadiusPercent / 100.0, _source.Opening);
            if (_held is null && !_over) return;
            if (_held is not null) OverlaySnap.DrawMiddle(context, whole, _middle.Item1, _middle.Item2);
            // A dark outline beside the light one keeps the frame seen on light and dark pictures alike.
            context.DrawRectangle(null, OutlineShadow, box.Inflate(1));
            context.DrawRectangle(null, Outline, box);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetPosition(this);
        var box = Placed().Box;
        if (!_showsWebcam || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || !box.Contains(point)) return;
        _held = ShownSpot;
        _grabbed = point;
        // Every move is measured from the window as it was at the press, so no error builds up.
        _from = box;
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        if (_held is null)
        {
            var over = _showsWebcam && Placed().Box.Contains(point);
            if (over != _over)
            {
                _over = over;
                Cursor = new Cursor(over ? StandardCursorType.SizeAll : StandardCursorType.Arrow);
                InvalidateVisual();
            }
            return;
        }
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (width <= 0 || height <= 0) return;
        // Kept inside the frame, then snapped on each axis on its own.
        var maxLeft = Math.Max(0, width - _from.Width);
        var maxTop = Math.Max(0, height - _from.Height);
        var left = Math.Clamp(_from.X + point.X - _grabbed.X, 0, maxLeft);
        var top = Math.Clamp(_from.Y + point.Y - _grabbed.Y, 0, maxTop);
        _middle = (false, false);
        if (!OverlaySnap.Free(e.KeyModifiers))
        {
            var near = 0.02 * height;
            var (beside, above) = OverlaySnap.Sides(this, Others?.Invoke() ?? []);
            (left, var acrossMiddle) = OverlaySnap.Edge(left, maxLeft, near, _from.Width, beside);
            (top, var downMiddle) = OverlaySnap.Edge(top, maxTop, near, _from.Height, above);
            _middle = (acrossMiddle, downMiddle);
        }
        var share = WebcamPlace.ShareOf(_choices.Crop, _choices.Shape == "circle");
        _held = WebcamPlace.SpotOf(new Rect(left / width, top / height, _from.Width / width, _from.Height / height),
            width, height, _portrait ? 100 : 50, share);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_held is null) return;
        e.Pointer.Capture(null);
        Let();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // A capture lost without a release still ends the move and keeps it.
        Let();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_held is null && _over)
        {
            _over = false;
            InvalidateVisual();
        }
    }

    /// <summary>The dragged place is kept: the portrait's own words in portrait, else the webcam's place,
    /// which is the game's own place while a game is picked.</summary>
    private void Let()
    {
        if (_held is not { } spot) return;
        _held = null;
        _middle = (false, false);
        var kept = _portrait ? _choices.PortraitSpotOn(_blur) : _choices.Spot;
        // A press with no move writes nothing, so a portrait left to its band isn't pinned to a place.
        if (spot != kept) _choices.SetSpot(spot, _portrait, _blur);
        InvalidateVisual();
    }
}
