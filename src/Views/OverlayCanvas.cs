/*
 * Animates bitmap-backed overlay canvases from one shared clock. A canvas joins the clock when it
 * is attached to a visual tree and leaves when it is detached. While any canvas is joined, the
 * clock listens for motion-setting changes and for activation of the window of the canvas that
 * joined most recently. While motion is enabled, that window is active and some canvas moves, the
 * clock chains animation-frame callbacks, advancing T by elapsed time and redrawing each moving,
 * on-screen canvas that is due. A canvas redraws by locking its writable bitmap and passing the
 * raw pixels to the subclass's Draw. Render then paints the fill, a picture if one is set and that
 * layer, all clipped to rounded corners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Garmeza.Gui.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Garmeza.Gui.Views;

// One clock for every animation, paced to the window's animation frames.
public sealed class OverlayClock
{
    private readonly List<OverlayCanvas> _canvases = new();
    private readonly Stopwatch _since = new();
    private double _last;
    /// <summary>
    /// Generation counter: each start or stop increments it, so a frame callback requested under an
    /// older value returns at once instead of running a second chain.
    /// </summary>
    private int _run;
    /// <summary>
    /// _drawing is true while a frame chain is live and keeps Start from requesting another; _front
    /// records whether the watched window is active.
    /// </summary>
    private bool _drawing, _front = true;
    private WindowBase? _window;

    /// <summary>
    /// Animation time in seconds, kept in [0, 10) by the wrap in Frame and reset to 8.45 whenever
    /// Start runs with motion disabled.
    /// </summary>
    public double T { get; private set; } = 8.45;
    private bool InFront => _window is null || _front;

    public double? AtForTest { get; }

    public static bool Paced { get; } = true;

    public void Join(OverlayCanvas canvas)
    {
        if (!_canvases.Contains(canvas)) _canvases.Add(canvas);
        // Subscribing only on the first join keeps a single Follow handler however many canvases
        // join; Leave removes it with the last canvas.
        if (_canvases.Count == 1) Settings.Motion.Changed += Follow;
        Hear(TopLevel.GetTopLevel(canvas) as WindowBase);
        Start();
    }

    public void Leave(OverlayCanvas canvas)
    {
        _canvases.Remove(canvas);
        // Dropping the window handlers and incrementing _run orphans any pending frame, so the
        // chain ends.
        if (_canvases.Count == 0) { Settings.Motion.Changed -= Follow; Hear(null); _drawing = false; _run++; }
    }

    private void Hear(WindowBase? window)
    {
        if (!ReferenceEquals(window, _window))
        {
            if (_window is { } last) { last.Activated -= InFrontAgain; last.Deactivated -= Behind; }
            // With no window the clock counts as in front; a newly watched window starts in front
            // only if it is already active.
            _window = window; _front = window?.IsActive ?? true;
            if (window is not null) { window.Activated += InFrontAgain; window.Deactivated += Behind; }
        }
    }

    private void InFrontAgain(object? sender, EventArgs e) { _front = true; Follow(); }
    /// <summary>
    /// Going behind stops the chain the same way Leave does; InFrontAgain restarts it through
    /// Follow, which also redraws every canvas once.
    /// </summary>
    private void Behind(object? sender, EventArgs e) { _front = false; _drawing = false; _run++; }

    public void Wake() => Start();

    private void Follow()
    {
        Start();
        // Iterating a copy keeps a join or leave during Redraw from changing the list
        // mid-enumeration.
        foreach (var canvas in _canvases.ToList()) canvas.Redraw();
    }

    private void Start()
    {
        // A test time pins T and, like disabled motion, prevents any frame chain from starting.
        if (AtForTest is { } at) T = at;
        else if (!Settings.Motion.Enabled) T = 8.45;
        if (!Settings.Motion.Enabled || AtForTest is not null || _drawing || !InFront) return;
        if (!_canvases.Any(canvas => canvas.Moves)) return;
        // A canvas can outlive its window: without one there is nothing to animate.
        if (_canvases.Select(TopLevel.GetTopLevel).FirstOrDefault(top => top is not null) is not { } window) return;
        _drawing = true;
        if (!_since.IsRunning) _since.Start();
        // The stopwatch is never reset, so this keeps one timeline across runs; resetting _last
        // here keeps the idle gap out of the first step.
        _last = _since.Elapsed.TotalSeconds;
        var run = ++_run;
        window.RequestAnimationFrame(_ => Frame(run));
    }

    private void Frame(int run)
    {
        // A callback from a stopped or superseded run ends here without requesting another frame.
        if (run != _run) return;
        var window = _canvases.Select(TopLevel.GetTopLevel).FirstOrDefault(top => top is not null);
        if (!Settings.Motion.Enabled || AtForTest is not null || window is null || !InFront || !_canvases.Any(canvas => canvas.Moves))
        { _drawing = false; return; }
        // Advanced by the time that passed rather than by one step a frame.
        var since = _since.Elapsed.TotalSeconds;
        // The step is capped at 0.1 s, so a 0.5 s stall advances T by only 0.1; at T = 9.95 that
        // gives 10.05 % 10 = 0.05.
        T = (T + Math.Min(0.1, since - _last)) % 10d;
        _last = since;
        foreach (var canvas in _canvases.ToList())
            if (canvas.Moves && OnScreen(canvas, window) && canvas.Due(since)) canvas.Redraw(true);
        window.RequestAnimationFrame(_ => Frame(run));
    }

    private static bool OnScreen(Visual canvas, TopLevel window)
    {
        if (!canvas.IsEffectivelyVisible || canvas.TranslatePoint(default, window) is not { } at) return false;
        // The canvas's rectangle, moved into window coordinates, must overlap the client area.
        return new Rect(at, canvas.Bounds.Size).Intersects(new Rect(window.ClientSize));
    }
}

// A canvas keeps its pixels on a writable bitmap and only rewrites them
// when what it shows changes.
public abstract class OverlayCanvas : Control
{
    protected readonly OverlayChoices Choices;
    protected readonly OverlayClock Clock;
    private InputOverlay? _painter;
    private WriteableBitmap? _layer;
    private Rect _layerAt;
    private IImage? _picture;
    private double _due;
    private object? _shown;
    private (int w, int h, double s) _shownAt;
    private bool _bare;
    public virtual bool Moves => true;
    protected virtual object? Showing => null;
    public int Draws { get; private set; }

    private readonly Stopwatch _sinceDrawn = new();
    protected double Dt { get; private set; }

    public IBrush Fill { get; set; } = Brushes.Black;
    public CornerRadius Corners { get; set; }
    public double Aspect { get; set; }

    protected OverlayCanvas(OverlayChoices choices, OverlayClock clock)
    { Choices = choices; Clock = clock; ClipToBounds = true;
        // The painter is opened once per attachment; detaching disposes it and the layer, so a
        // reattached canvas opens a new painter and allocates a new bitmap.
        AttachedToVisualTree += (_, _) => { _painter ??= InputOverlay.Open(); Clock.Join(this); };
        DetachedFromVisualTree += (_, _) => { Clock.Leave(this); _painter?.Dispose(); _painter = null; _layer?.Dispose(); _layer = null; };
    }

    // Width decides height when an aspect is set.
    protected override Size MeasureOverride(Size availableSize)
    {
        // With Aspect 1.5, a width of 300 gives a height of 200; an infinite width falls back to
        // the base measure.
        if (Aspect > 0 && double.IsFinite(availableSize.Width)) return new Size(availableSize.Width, availableSize.Width / Aspect);
        return base.MeasureOverride(availableSize);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var result = base.ArrangeOverride(finalSize);
        // Posting lets the redraw run after this arrange pass, when Bounds holds the arranged
        // size.
        Dispatcher.Post(Redraw);
        return result;
    }

    // The device's scale, so the layer is drawn in device pixels.
    protected double Scale => TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;

    public void Redraw() => Redraw(false);

    internal void Redraw(bool late)
    {
        var s = Scale;
        // Sizes are rounded to device pixels: 100.4 wide at scale 1.5 is 150.6, so 151.
        var width = (int)Math.Round(Bounds.Width * s);
        var height = (int)Math.Round(Bounds.Height * s);
        // Nothing to do when the same content is already drawn at the same size.
        if (Showing is { } showing && _layerAt.Width > 0 && Equals(showing, _shown) && _shownAt == (width, height, s)) return;
        var had = _layerAt.Width > 0;
        var drew = false;
        // Clearing first hides the layer if nothing is drawn; had ensures a previously shown layer
        // is still invalidated away.
        _layerAt = new Rect();
        _shown = null;
        if (_painter is not null && width > 0 && height > 0 && Area(width, height, s) is { Width: > 0, Height: > 0 } at)
        {
            if (_layer is null || _layer.PixelSize != at.Size)
            {
                _layer?.Dispose();
                // The bitmap is sized in device pixels; Render stretches it onto _layerAt, which
                // is in device-independent units.
                _layer = new WriteableBitmap(at.Size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            }
            // Seconds since this canvas last drew, capped at 0.1 and 0 on its first draw.
            Dt = _sinceDrawn.IsRunning ? Math.Min(0.1, _sinceDrawn.Elapsed.TotalSeconds) : 0;
            _sinceDrawn.Restart();
            bool done;
            using (var frame = _layer.Lock())
                done = Draw(_painter, frame.Address, at.Width, at.Height, frame.RowBytes, at.X, at.Y, width, height, s, late);
            if (done)
            {
                // Converted back from device pixels: X of 30 at scale 1.5 is 20.
                _layerAt = new Rect(at.X / s, at.Y / s, at.Width / s, at.Height / s);
                _shown = Showing;
                _shownAt = (width, height, s);
                Draws++;
                drew = true;
            }
        }
        if (drew || had) InvalidateVisual();
    }

    // Frames a second an animated canvas is redrawn at.
    protected virtual double Rate => 30;

    public bool Due(double now)
    {
        if (!OverlayClock.Paced) return true;
        // The 0.001 s tolerance lets a frame that arrives slightly early still count.
        if (now < _due - .001) return false;
        var every = 1d / Rate;
        // Due times step by 1/Rate to keep an even pace, but after falling more than one interval
        // behind they restart from now. At 30 per second, with _due 1.0: now 1.01 gives 1.0333,
        // and now 1.2 gives 1.2333.
        _due = now - _due > every ? now + every : _due + every;
        return true;
    }

    protected abstract bool Draw(InputOverlay painter, IntPtr pixels, int width, int height, int stride, int left, int top, int wholeWidth, int wholeHeight, double scale, bool late);

    // Where the layer goes, over the whole surface unless overridden.
    protected virtual PixelRect? Area(int width, int height, double scale) => new(0, 0, width, height);

    // The overlay alone, with nothing filling it.
    public bool Bare
    {
        get => _bare;
        set { if (_bare != value) { _bare = value; InvalidateVisual(); } }
    }

    public override void Render(DrawingContext context)
    {
        var whole = new Rect(Bounds.Size);
        using (context.PushClip(new RoundedRect(whole, Corners)))
        {
            if (!_bare) context.FillRectangle(Fill, whole);
            if (!_bare && _picture is { Size.Width: > 0, Size.Height: > 0 } picture) context.DrawImage(picture, Cover(picture.Size, whole.Size), whole);
            // The whole bitmap is drawn into _layerAt.
            if (_layer is { } layer && _layerAt.Width > 0) context.DrawImage(layer, new Rect(0, 0, layer.PixelSize.Width, layer.PixelSize.Height), _layerAt);
        }
    }

    // The part of a picture that covers the box, centred.
    public static Rect Cover(Size picture, Size box)
    {
        // With an empty box, the whole picture is returned.
        if (box.Width <= 0 || box.Height <= 0) return new Rect(picture);
        // The larger ratio makes the picture cover both dimensions. For a 200×100 picture in a
        // 100×100 box, fit is 1, giving the centred 100×100 square at x 50.
        var fit = Math.Max(box.Width / picture.Width, box.Height / picture.Height);
        var width = box.Width / fit;
        var height = box.Height / fit;
        return new Rect((picture.Width - width) / 2, (picture.Height - height) / 2, width, height);
    }
}
