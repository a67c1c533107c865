using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using System.Runtime.InteropServices;

namespace Garmeza.Gui.Views;

/// A picture with the caption strip drawn over it where the words would stand.
/// The strip's frames are drawn at the screen's own pitch, one per word, and
/// stepped through while the picture is shown.
public class CaptionsPicture : Control
{
    /// The look the drawing is made with, read as the tab's own.
    private readonly Func<CaptionsLook> _look;
    /// Whether the words step through their beats; otherwise the first frame stays.
    public bool Moves { get; init; } = true;
    /// Whether the owner lets the words step now.
    private bool _running = true;
    /// Steps the shown word a little over twice a second.
    private readonly DispatcherTimer _step = new() { Interval = TimeSpan.FromSeconds(0.45) };
    private int _word = 1;
    /// The picture's width over its height, which the measure keeps.
    public double Aspect { get; set; } = 16.0 / 9;
    /// The first row with ink in each kept frame, found once per frame.
    private readonly int?[] _inkRows = new int?[12];
    /// The picture shown behind the strip, where it is not bare.
    public IImage? Picture
    {
        set
        {
            _picture = value;
            InvalidateVisual();
        }
    }
    /// Drawn without the black ground and the picture behind the strip.
    public bool Bare { get; init; }
    private CornerRadius _corners;
    public CornerRadius Corners
    {
        get => _corners;
        set => _corners = value;
    }
    /// Where the strip stands, as shares across and up from the bottom.
    public virtual (double X, double Y) Place => (0.5, 0.07);
    /// Laid out to the picture's own shape: the width given and the height the
    /// aspect asks for.
    protected override Size MeasureOverride(Size availableSize)
    {
        // A NaN or zero aspect, or an unbounded width, leaves the default measure, since the
        // height would be infinite or undefined.
        if (!(Aspect > 0) || !double.IsFinite(availableSize.Width)) return base.MeasureOverride(availableSize);
        return new Size(availableSize.Width, availableSize.Width / Aspect);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = base.ArrangeOverride(finalSize);
        // the strip is drawn again once the new size has settled.
        Dispatcher.UIThread.Post(Redraw);
        return size;
    }

    /// The part of the control the picture fills: all of it, or a centred nine by
    /// sixteen column where it is portrait.
    protected Rect Frame
    {
        get
        {
            var window = new Rect(Bounds.Size);
            if (!_portrait || window.Width <= 0 || window.Height <= 0) return window;
            // The column is as wide as the height allows at 9:16, but never wider than the
            // control; e.g. 800x450 gives a 253.125x450 column.
            var width = Math.Min(window.Width, window.Height * 9 / 16);
            var height = width * 16 / 9;
            return new Rect((window.Width - width) / 2, (window.Height - height) / 2, width, height);
        }
    }

    /// The strip's space: its width the share its place allows, its height room
    /// for the lettering at the look's size, with its bottom near the chosen place.
    protected Rect Strip
    {
        get
        {
            var frame = Frame;
            var size = _look().Size * frame.Height;
            var (x, y) = Place;
            var width = frame.Width * CaptionsChoices.WidthAt(x);
            // Six text heights tall, never under 8; the bottom line of text sits 7% of the strip's
            // height above the chosen place.
            var height = Math.Max(8, size * 6);
            return new Rect(frame.X + x * frame.Width - width / 2, frame.Y + (1 - y) * frame.Height - height * 0.93, width, height);
        }
    }
    /// Draws the current word's frame of the strip where it stands, at the
    /// screen's own pitch, and keeps it for the next time.
    public void Redraw()
    {
        var pitch = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        var strip = Strip;
        var columns = (int)Math.Round(strip.Width * pitch);
        var rows = (int)Math.Round(strip.Height * pitch);
        _layerAt = default;
        // Strips under 8 or over 4096 pixels on a side are not drawn, and with _layerAt left empty
        // nothing shows and no hit is found.
        if (columns >= 8 && rows >= 8 && columns <= 4096 && rows <= 4096)
        {
            // the look's size is a share of the picture's height, while the drawing
            // only sees the strip's rows, so it is rescaled to them.
            var look = _look();
            // E.g. a 0.055 size, a 360-high picture and a 118.8-high strip give 0.055*360/118.8 =
            // 0.1667 of the strip.
            look.Size = (float)(look.Size * Frame.Height / strip.Height);
            // Any change in the look or in pixel size drops every kept frame, because they no
            // longer match.
            if (!_framesOf.Equals((look, columns, rows)))
            {
                Forget();
                _framesOf = (look, columns, rows);
            }
            // With motion off or Moves false, the first word's frame is shown and stays.
            var word = Moves && Motion.Enabled ? _word : 1;
            // each word's frame is drawn once and kept until the look or size changes.
            if (_frames[word] is null)
            {
                var frame = new WriteableBitmap(new PixelSize(columns, rows), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
                bool drawn;
                using (var buffer = frame.Lock()) { drawn = ClipCaptions.Draw(look, word, buffer.Address, columns, rows); }
                // A frame the drawing refuses is disposed and not kept, so it is tried again on
                // the next redraw.
                if (drawn) _frames[word] = frame; else frame.Dispose();
            }
            _layer = _frames[word];
            if (_layer is not null) _layerAt = strip;
        }
        InvalidateVisual();
    }
    /// Where the drawn words' top begins in the control, or nothing: the first
    /// row with ink across the kept frames.
    protected double? InkTop()
    {
        if (_layerAt.Height <= 0) return null;
        int? first = null;
        var rows = 0;
        for (var word = 0; word < _frames.Length; word++)
        {
            if (_frames[word] is not { } bitmap) continue;
            rows = bitmap.PixelSize.Height;
            if (_inkRows[word] is null)
            {
                using var buffer = bitmap.Lock();
                var line = new byte[buffer.RowBytes];
                // a frame without ink keeps its row count, below every row
                _inkRows[word] = rows;
                // The scan stops at the first row where any pixel's alpha is over 24; byte 3 of
                // each Bgra8888 pixel is alpha.
                for (var row = 0; row < rows && _inkRows[word] == rows; row++)
                {
                    Marshal.Copy(buffer.Address + row * buffer.RowBytes, line, 0, line.Length);
                    for (var at = 3; at < bitmap.PixelSize.Width * 4; at += 4)
                    {
                        // a handful of faint pixels is not yet ink.
                        if (line[at] > 24)
                        {
                            _inkRows[word] = row;
                            break;
                        }
                    }
                }
            }
            // Frames are assumed to share one height, which holds because they are all dropped
            // when the size changes.
            first = Math.Min(first ?? rows, _inkRows[word]!.Value);
        }
        // Pixel rows are mapped back to control units in proportion to the strip's height.
        return first is { } found && found < rows ? _layerAt.Y + found * _layerAt.Height / rows : null;
    }

    /// Whether the strip's drawn words are near the point, read back from the
    /// drawn pixels rather than a shape of its own.
    protected bool Drawn(Point point)
    {
        if (_layer is not { } bitmap || _layerAt.Width <= 0 || !_layerAt.Inflate(6).Contains(point)) return false;
        // Pixels per control unit; the 6-unit reach around the point becomes radius pixels,
        // sampled in about seven steps each way.
        var across = bitmap.PixelSize.Width / _layerAt.Width;
        var down = bitmap.PixelSize.Height / _layerAt.Height;
        var radius = (int)Math.Ceiling(6 * across);
        var column = (int)((point.X - _layerAt.X) * across);
        var row = (int)((point.Y - _layerAt.Y) * down);
        using var buffer = bitmap.Lock();
        for (var dy = -radius; dy <= radius; dy += Math.Max(1, radius / 3))
        for (var dx = -radius; dx <= radius; dx += Math.Max(1, radius / 3))
        {
            var y = row + dy;
            var x = column + dx;
            if (x < 0 || y < 0 || x >= bitmap.PixelSize.Width || y >= bitmap.PixelSize.Height) continue;
            if (Marshal.ReadByte(buffer.Address, y * buffer.RowBytes + x * 4 + 3) > 24) return true;
        }
        return false;
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        using (context.PushClip(new RoundedRect(bounds, Corners)))
        {
            if (!Bare)
            {
                context.FillRectangle(Brushes.Black, bounds);
                if (_picture is { } picture && picture.Size.Width > 0)
                {
                    context.DrawImage(picture, OverlayCanvas.Cover(picture.Size, bounds.Size), bounds);
                }
            }
            if (_layer is { } layer && _layerAt.Width > 0)
            {
                context.DrawImage(layer, new Rect(0, 0, layer.PixelSize.Width, layer.PixelSize.Height), _layerAt);
            }
        }
    }

    /// Whether the picture is a portrait column inside the control.
    public bool Portrait
    {
        get => _portrait;
        set
        {
            if (_portrait != value)
            {
                _portrait = value;
                Redraw();
            }
        }
    }

    /// The kept frames, one per word, and the look and size they were drawn with.
    private readonly WriteableBitmap?[] _frames = new WriteableBitmap?[12];
    private (CaptionsLook Look, int Width, int Height) _framesOf;
    /// Whether the window holding the picture is the active one.
    private bool _front = true;
    /// Whether the picture is in the visual tree.
    private bool _attached;
    /// The window the picture is shown in, heard for being activated and left.
    private WindowBase? _window;
    private bool _portrait;
    public CaptionsPicture(Func<CaptionsLook> look)
    {
        _look = look;
        ClipToBounds = true;
        _step.Tick += (_, _) =>
        {
            if (!IsEffectivelyVisible) return;
            // Wraps after the eleventh word back to 0, the same 12 slots as _frames.
            _word = (_word + 1) % 12;
            Redraw();
        };
        AttachedToVisualTree += (_, _) =>
        {
            _attached = true;
            // The window is only known once attached; detaching drops its handlers so the old
            // window does not keep this control.
            Hear(TopLevel.GetTopLevel(this) as WindowBase);
            Motion.Changed += MotionChanged;
            Follow();
            Dispatcher.UIThread.Post(Redraw, DispatcherPriority.Loaded);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _attached = false;
            Hear(null);
            Motion.Changed -= MotionChanged;
            Follow();
            // Kept bitmaps are disposed once off screen; attaching draws them again.
            Forget();
        };
    }

    /// Follows the given window's activation in place of the one heard before.
    private void Hear(WindowBase? window)
    {
        if (window == _window) return;
        if (_window is not null) { _window.Activated -= InFront; _window.Deactivated -= Behind; }
        _window = window;
        // Without a window the steps are treated as in front.
        _front = window?.IsActive ?? true;
        if (window is not null) { window.Activated += InFront; window.Deactivated += Behind; }
    }

    /// The steps stop while the window is behind another and start again when it
    /// comes back to the front.
    private void InFront(object? sender, EventArgs e) { _front = true; Follow(); }
    private void Behind(object? sender, EventArgs e) { _front = false; Follow(); }
    private void MotionChanged()
    {
        Follow();
        Redraw();
    }

    /// Whether the owner lets the words step now.
    public bool Running
    {
        set
        {
            if (_running == value) return;
            _running = value;
            Follow();
        }
    }

    private void Follow()
    {
        // Steps run only when every condition holds; with no window known, activation is not
        // asked.
        if (Moves && _running && _attached && Motion.Enabled && (_window is null || _front)) _step.Start();
        else _step.Stop();
    }

    private void Forget()
    {
        for (var i = 0; i < _frames.Length; i++)
        {
            _frames[i]?.Dispose();
            _frames[i] = null;
            _inkRows[i] = null;
        }
        _layer = null;
    }
    private WriteableBitmap? _layer;
    private Rect _layerAt;
    private IImage? _picture;
}
