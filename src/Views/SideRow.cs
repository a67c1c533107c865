using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using static Garmeza.Gui.Views.FoldSweep;
using Garmeza.Gui.Settings;

// One horizontal strip of cards laid end to end that can carry more than
// fits. It glides under the wheel, follows a drag and coasts after a fling,
// pages by its chevrons, fades and shades the edges where cards lie beyond,
// and brings a card that gets keyboard focus into sight.
namespace Garmeza.Gui.Views;

public sealed class SideRow : Panel, ISwept
{
    // What the strip's content says of itself: how wide it all is, the step
    // and gap of a page, how much room it may have (0 for all of it), and
    // whether it is scrolled. Placed fires whenever any of these changes.
    public interface IRow
    {
        double Extent { get; }
        double Step { get; }
        double Gap { get; }
        double Room { get; }
        bool Scrolled { set; }
        event Action Placed;
    }

    // The shadow laid over cards tucked under either edge, drawn by the
    // control over the view and below the chevrons.
    private static readonly IBrush ShadeBack = SideRow.Shade(-1);
    private static readonly IBrush ShadeOn = SideRow.Shade(1);

    /// <summary>
    /// Decay does two jobs. It is how far a fling carries, in seconds of its speed: a 1000 points a
    /// second release rests 325 points further on. It is also the time constant of the coast: after
    /// 1 s, e^(−1/0.325) ≈ 5% of the way is left.
    /// </summary>
    private const double Decay = 0.325;

    private static IEnumerable<(double Reach, double Faded)> FadeStops()
    {
        // bend is log 0.5 / log 0.25, which is 0.5, so share is the square root of along. A
        // quarter of the way across the tuck is already half of the way to gone.
        double bend = Math.Log(0.5) / Math.Log(0.25);

        for (int step = 0; step <= 12; step++)
        {
            double along = step / 12d;             // across the tuck
            double share = Math.Pow(along, bend);  // of the way to gone
            // Smoothstep of share gives faded from 1 at the edge to 0 at 80 points. At along 0.25,
            // share is 0.5 and faded is 1 − 0.25·(3 − 1) = 0.5.
            yield return (along * 80, 1 - share * share * (3 - 2 * share));
        }
    }

    private static IBrush Shade(int way)
    {
        var shade = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(way >= 0 ? 1 : 0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(way < 0 ? 1 : 0, 0, RelativeUnit.Relative),
        };

        foreach ((double Reach, double Faded) at in FadeStops())
            shade.GradientStops.Add(new GradientStop(Color.FromArgb(
                (byte)Math.Round(255 * at.Faded * 0.5), 0, 0, 0), at.Reach / 80));

        return shade;
    }

    // The opacity mask that fades the view out at either edge by how much
    // lies hidden beyond it; none when nothing is hidden.
    private static IBrush? FadeMask(double before, double after, double width)
    {
        Color Seen(double faded) =>
            Color.FromArgb((byte)Math.Round(255 * (1 - faded)), 0, 0, 0);

        // Where along the mask a depth sits, as a share of the width.
        double In(double at) => Math.Min(at, width / 2) / width;

        if (before <= 0 && after <= 0 || width <= 0)
            return null;

        var fade = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute),
            EndPoint = new RelativePoint(width, 0, RelativeUnit.Absolute),
        };

        foreach ((double reach, double faded) in FadeStops())
            fade.GradientStops.Add(new GradientStop(Seen(before * faded), In(reach)));

        // Reversed so the far side's stops run in rising order after the near side's.
        foreach ((double reach, double faded) in FadeStops().Reverse())
            fade.GradientStops.Add(new GradientStop(Seen(after * faded), 1 - In(reach)));

        return fade;
    }

    // The strip a visual is laid in, found by who holds it.
    public static SideRow? Of(Visual? control) =>
        control?.GetSelfAndVisualAncestors().OfType<SideRow>().FirstOrDefault();

    private readonly Control _row;
    private readonly IRow _says;
    private readonly Panel _view = new();
    private readonly double _bleedLeft, _bleedRight;
    private readonly Border _back, _on;
    private readonly TranslateTransform _moved = new();
    private double _offset, _target;
    private int _glide;
    private bool _moving;        // a glide or a coast in flight
    private bool _paging;         // the glide in flight came from a page
    private bool _arrowKeyed;
    private double _column;       // the column the strip rests on, kept between measures
    private double _step;         // the step the column was last measured in
    private readonly Action<double> _scrolled;
    private (Point Start, double Offset)? _press;
    private bool _dragging;
    private readonly Queue<(double When, double X)> _trail = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private sealed class EdgeShade(SideRow reel) : Control
    {
        public override void Render(DrawingContext context) => reel.DrawShade(context);
    }

    private readonly EdgeShade _shade;
    private double _shadeBack, _shadeOn;
    private double _width, _height;

    // The size the strip had when a change of size began, and how much of
    // the way back to it is still left; none when nothing changes.
    private (double Width, double Height)? _sweptFrom;
    private double _sweptLeft;

    private double Most => Math.Max(0, _says.Extent - _width);

    // How wide the strip is painted: its own width, or on the way there
    // from the width it had while a change is in flight.
    private double Cut => _sweptFrom?.Width is double was
        ? _width + (was - _width) * _sweptLeft
        : _width;

    // How tall, like the width above.
    private double Tall => _sweptFrom?.Height is double was
        ? _height + (was - _height) * _sweptLeft
        : _height;

    // Whether a change of size is in flight.
    private bool Swept => _sweptFrom is (double wide, double tall) && (Math.Abs(wide - _width) > 0.5 || Math.Abs(tall - _height) > 0.5);

    void ISwept.From() { _sweptFrom = (_width, _height); _sweptLeft = 1; }
    void ISwept.Step(double left) { if (Swept) { _sweptLeft = left; Say(); } }
    void ISwept.End() { bool moved = Swept; _sweptFrom = null; if (moved) Say(); }

    // What a card is drawn as, the transform it rests under applied about
    // its own middle.
    private static Rect Shown(Visual card)
    {
        ITransform? made = card.RenderTransform;

        // An untransformed card is drawn at its bounds. This skips building a matrix.
        if (made is null || made.Value.IsIdentity)
            return card.Bounds;

        Point middle = card.RenderTransformOrigin.ToPixels(card.Bounds.Size);
        Matrix lean = Matrix.CreateTranslation(-middle.X, -middle.Y) * made.Value
                     * Matrix.CreateTranslation(middle.X, middle.Y);

        return new Rect(card.Bounds.Size).TransformToAABB(lean).Translate(card.Bounds.Position);
    }

    public bool Took { get; private set; }

    public SideRow(Control row, IRow says, double column = 0, Action<double>? scrolled = null, Thickness bleed = default)
    {
        _row = row;
        _says = says;
        _column = Math.Max(0, column);
        _scrolled = scrolled;
        _bleedLeft = Math.Max(0, bleed.Left);
        _bleedRight = Math.Max(0, bleed.Right);

        says.Placed += Placed;

        row.RenderTransform = _moved;
        row.Margin = new Thickness(_bleedLeft, 0, _bleedRight, 0);
        _view.Children.Add(row);
        Children.Add(_view);

        _back = Chevron("\uE48C", "Back", -1);
        _on = Chevron("\uE48E", "Next", 1);

        _shade = new EdgeShade(this);
        Children.Add(_shade);
        Children.Add(_back);
        Children.Add(_on);

        AddHandler(PointerWheelChangedEvent, Wheel, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel and handledEventsToo let the strip see presses and moves even when a card handles
        // them first.
        AddHandler(PointerPressedEvent, Pressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerMovedEvent, Dragged, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, Released, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Losing capture ends the drag where it is, with no fling.
        AddHandler(PointerCaptureLostEvent, (_, _) => LetGo(false), RoutingStrategies.Direct);
        AddHandler(GotFocusEvent, (_, e) =>
        {
            // Only Tab or arrow focus scrolls a card into view; pointer focus would fight the
            // drag. Focus on a chevron scrolls nothing.
            if (e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional && e.Source is Visual got
                && !_back.IsVisualAncestorOf(got) && !_on.IsVisualAncestorOf(got))
                Show(got);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void DrawShade(DrawingContext context)
    {
        if (_row is not Panel panel || _shadeBack <= 0 && _shadeOn <= 0)
            return;

        double wide = Cut;
        double tall = Tall;

        // The shaded band at either end, never wider than half the strip.
        double take = Math.Min(80, (wide + _bleedLeft + _bleedRight) / 2);
        var sides = new (Rect At, IBrush Fill, double How)[]
        {
            (new Rect(-_bleedLeft, 0, take, tall), ShadeBack, _shadeBack),
            (new Rect(wide + _bleedRight - take, 0, take, tall), ShadeOn, _shadeOn),
        };

        foreach (Control card in panel.Children)
        {
            if (!card.IsVisible)
                continue;

            // Cards sit in row coordinates. Adding the translate places them where they are drawn.
            Rect shown = Shown(card).Translate(new Vector(_moved.X, 0));

            foreach ((Rect At, IBrush Fill, double How) in sides)
            {
                if (How <= 0 || !shown.Intersects(At))
                    continue;

                // Each band is clipped to the card it falls on, rounded by 4, so gaps between
                // cards stay unshaded.
                using (context.PushClip(new RoundedRect(shown, 4)))
                using (context.PushOpacity(How))
                    context.DrawRectangle(Fill, null, At);
            }
        }
    }

    // The chevron at one end of the strip: a glyph with a soft shadow on a
    // transparent button that pages that way, hidden until there is
    // something beyond it. Hovering swells the glyph.
    private Border Chevron(string glyph, string name, int way)
    {
        var mark = Icons.Ink(glyph, 28, Palette.White);

        mark.Effect = new DropShadowEffect
        {
            OffsetX = 0, OffsetY = 0, BlurRadius = 6, Color = Colors.Black, Opacity = 0.7,
        };
        mark.Opacity = 0.85;
        mark.RenderTransform = TransformOperations.Parse("scale(1)");
        mark.Transitions = Motion.On(Visual.OpacityProperty, Visual.RenderTransformProperty, Motion.Quick);

        Thickness room = Icons.Room(glyph, 28);
        var chv = new Button
        {
            BorderThickness = default,
            Background = Brushes.Transparent,
            CornerRadius = default,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = way < 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = way < 0
                ? new Thickness(Math.Max(0, 12 - room.Left), 0, 0, 0)
                : new Thickness(0, 0, Math.Max(0, 12 - room.Right), 0),
            Content = mark,

            // The focus ring hugs the glyph at the chevron's outer end.
            FocusAdorner = new FuncTemplate<Control>(() =>
            {
                Control glow = FocusGlow.Fixed(Icons.InkSize(glyph, 28).Width + 12, Icons.InkSize(glyph, 28).Height + 12, 4);
                glow.HorizontalAlignment = way < 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                glow.Margin = way < 0 ? new Thickness(6, 0, 0, 0) : new Thickness(0, 0, 6, 0);
                return glow;
            }),
        };
        // Remembers whether the chevron was reached by keyboard, so focus handed on in Say keeps
        // showing the keyboard ring.
        chv.GotFocus += (_, e) => _arrowKeyed = e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional;
        chv.Classes.Add("reelchevron");
        AutomationProperties.SetName(chv, Language.Of(name));
        ToolTip.SetTip(chv, Language.Of(name));
        chv.Click += (_, _) => Page(way);

        chv.PointerEntered += (_, _) => Hover(true);
        chv.PointerExited += (_, _) => Hover(false);
        void Hover(bool over)
        {
            mark.Opacity = over ? 1 : 0.85;
            mark.RenderTransform = TransformOperations.Parse(over ? "scale(1.15)" : "scale(1)");
        }

        var frame = new Border
        {
            Width = 80,
            Child = chv,
            Opacity = 0,
            IsHitTestVisible = false,
        };

        return frame;
    }

    public void Page(int way)
    {
        // As many whole steps as fit in the strip, at least one.
        double step = Math.Max(1, _says.Step);
        // The +1 lets a step that fits exactly, within rounding, still count. With width 900, gap
        // 20 and step 230, floor(921 / 230) = 4 steps a page.
        double over = Math.Max(1, Math.Floor((_width + Math.Max(0, _says.Gap) + 1) / step));

        // From the column nearest where it is headed, so every stop lands on
        // a whole column.
        double at = Math.Round(_target / step) * step;

        GlideTo(at + way * over * step);
        // This is set after GlideTo, because GlideTo clears it. It stays true only when a glide is
        // actually animating.
        _paging = _moving;
        Say();
    }

    private void Wheel(object? sender, PointerWheelEventArgs e)
    {
        // A mostly sideways wheel delta, or Shift with a vertical one, scrolls. It is negated so
        // wheeling right moves content left. Anything else stays with outer scrollers.
        double along = e.Delta.X != 0 && Math.Abs(e.Delta.X) >= Math.Abs(e.Delta.Y) ? -e.Delta.X
                     : e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -e.Delta.Y
                     : 0;

        if (along == 0 || Most <= 0)
            return;

        double to = Math.Clamp(_target + along * Math.Max(1, _says.Step), 0, Most);

        // Already at an end, the event is left unhandled so an outer scroller can take it.
        if (Math.Abs(to - _target) < 0.01)
            return;

        e.Handled = true;

        // Fractional deltas, as touchpads send them, move the strip at once rather than restarting
        // a 260 ms glide on every event.
        if (Math.Abs(along) < 1)
        {
            Stop();
            _target = to;
            MoveTo(to);
        }
        else
        {
            GlideTo(to);
        }
    }

    // Drag from anywhere on the strip — a card's own click still fires if it
    // moved fewer than a few pixels, a drag past that is the gesture.
    private void Pressed(object? sender, PointerPressedEventArgs e)
    {
        Took = false;
        _dragging = false;
        _press = null;

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && Most > 0
            && (e.Source is not Visual chev || !_back.IsVisualAncestorOf(chev) && !_on.IsVisualAncestorOf(chev)))
        {
            if (_moving)
            {
                Stop();
                // Catching a moving strip stops it where it is. Took then swallows the release, so
                // a card's click doesn't fire from that tap.
                _target = _offset;
                Took = true;
            }

            _press = (e.GetPosition(this), _offset);
            _trail.Clear();
        }
    }

    private void Dragged(object? sender, PointerEventArgs e)
    {
        if (_press is not (Point start, double cast))
            return;

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _press = null;
            return;
        }

        var delta = e.GetPosition(this) - start;

        if (!_dragging)
        {
            // The gesture starts only once horizontal motion reaches 6 points and outweighs
            // vertical. Until then the card keeps its click.
            if (Math.Abs(delta.X) < 6 || Math.Abs(delta.X) < Math.Abs(delta.Y))
            {
                if (Math.Abs(delta.Y) >= 6)
                    _press = null; // a vertical pan is the scroller's hand, not ours

                return;
            }

            _dragging = true;
            Took = true;
            // Capture keeps moves and the release coming here once the pointer leaves the strip.
            e.Pointer.Capture(this);
        }

        e.Handled = true;

        // Past either end it stretches, a rubber band that lets go back.
        double target = cast - delta.X;

        if (target < 0)
            target = -Math.Min(24, -target / 3);
        else if (target > Most)
            target = Most + Math.Min(24, (target - Most) / 3);

        MoveTo(target, stretch: true);

        double now = _clock.Elapsed.TotalSeconds;
        _trail.Enqueue((now, target));

        // Keep a tenth of a second of the pulling, for how fast it was let go.
        while (_trail.Count > 2 && now - _trail.Peek().When > 0.1)
            _trail.Dequeue();
    }

    private void Released(object? sender, PointerReleasedEventArgs e)
    {
        if (Took)
            e.Handled = true;

        bool dragged = _dragging;
        _press = null;
        LetGo(true);

        if (dragged)
            e.Pointer.Capture(null);
    }

    // The end of a drag: what it was let go at keeps coasting a way further,
    // by how fast it was moving.
    private void LetGo(bool fling)
    {
        if (!_dragging)
            return;

        _dragging = false;

        double velocity = 0;

        if (fling && _trail.Count >= 2)
        {
            var (from, origin) = _trail.First();
            var (to, at) = _trail.Last();

            // There is no fling if the samples span under 5 ms, or if the last move was over 60 ms
            // before release. Holding still before letting go means it comes to rest.
            if (to - from > 0.005 && _clock.Elapsed.TotalSeconds - to < 0.06)
                velocity = (at - origin) / (to - from); // points a second, the way it was thrown
        }

        _trail.Clear();

        double rest = _offset + velocity * Decay;
        // The rest point is clamped so a fling never coasts past the ends. A release while
        // stretched eases back inside.
        Coasting(Math.Clamp(rest, 0, Most));
    }

    // Eases from where the drag was let go to where it comes to rest,
    // slowing down all the way.
    private void Coasting(double to)
    {
        _target = to;

        int glide = ++_glide;
        double from = _offset;

        // With motion off, or no window to animate in, it jumps straight there.
        if (!Motion.Enabled || Math.Abs(to - from) < 0.5)
        {
            _moving = _paging = false;
            MoveTo(to);
            return;
        }

        var top = TopLevel.GetTopLevel(this);

        if (top is null)
        {
            _moving = _paging = false;
            MoveTo(to);
            return;
        }

        _moving = true;
        var clock = Stopwatch.StartNew();

        void Frame(TimeSpan _)
        {
            // A newer glide, coast or Stop has bumped _glide, so this frame drops out and asks for
            // no more.
            if (glide != _glide)
                return;

            // The way still left shrinks by e^(−t/Decay), so the coast slows all the way. It stops
            // once under 0.4 points remain.
            double left = (to - from) * Math.Exp(-clock.Elapsed.TotalSeconds / Decay);

            if (Math.Abs(left) < 0.4)
            {
                _moving = _paging = false;
                MoveTo(to);
            }
            else
            {
                MoveTo(to - left, stretch: true);
                top.RequestAnimationFrame(Frame);
            }
        }

        top.RequestAnimationFrame(Frame);
    }

    private void Stop()
    {
        _glide++;
        _moving = _paging = false;
    }

    // Glides a focused card into sight.
    private void Show(Visual focused)
    {
        if (focused.TranslatePoint(new Point(0, 0), this) is not Point seen)
            return;

        double span = focused.Bounds.Width;

        // Past the near edge, else past the far one whole: it never shows
        // less of a card than that.
        if (seen.X < 0)
            GlideTo(_offset + seen.X);
        else if (seen.X + span > _width)
            GlideTo(_offset + seen.X + span - _width);
    }

    private void GlideTo(double to)
    {
        to = Math.Clamp(to, 0, Most);
        _target = to;

        int glide = ++_glide;
        double from = _offset;

        if (!Motion.Enabled || Math.Abs(to - from) < 0.5)
        {
            _moving = _paging = false;
            MoveTo(to);
            return;
        }

        var top = TopLevel.GetTopLevel(this);

        if (top is null)
        {
            _moving = _paging = false;
            MoveTo(to);
            return;
        }

        _moving = true;
        var ease = Motion.Ease;
        var clock = Stopwatch.StartNew();
        var span = TimeSpan.FromMilliseconds(260);

        void Frame(TimeSpan _)
        {
            if (glide != _glide)
                return;

            // Clamped to 1 so a late last frame lands exactly on the target.
            double into = Math.Min(1, clock.Elapsed / span);

            MoveTo(from + (to - from) * ease.Ease(into));

            if (into < 1)
                top.RequestAnimationFrame(Frame);
            else
                _moving = _paging = false;
        }

        top.RequestAnimationFrame(Frame);
    }

    private void MoveTo(double offset, bool stretch = false)
    {
        double scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;

        // Stretch allows up to 24 points past either end, matching the rubber band's cap in
        // Dragged.
        _offset = stretch ? Math.Clamp(offset, -24, Most + 24) : Math.Clamp(offset, 0, Most);
        // Snaps the translate to whole device pixels so cards don't blur. At scaling 1.5, offset
        // 10.2 becomes round(15.3) / 1.5 = 10.
        _moved.X = -Math.Round(_offset * scaling) / scaling;
        _says.Scrolled = _offset > 0.5;

        // Remember the column it rests on, so a change of step can put it
        // back there, and tell whoever listens.
        if (_says.Step > 0)
        {
            // Kept as a column, not points, so a later change of step can restore it.
            _column = Math.Clamp(_offset, 0, Most) / _says.Step;
            _scrolled?.Invoke(_column);
        }

        Say();
    }

    // Clips the view, lights the chevrons, fades and shades the edges by
    // how much lies beyond them, and moves focus off a chevron that goes out.
    private void Say()
    {
        // The depth hidden beyond an edge, as a share of 80 points: 40 points hidden gives 0.5.
        static double Hidden(double past) => Math.Clamp(past / 80, 0, 1);

        double cut = Cut;
        double wide = cut + _bleedLeft + _bleedRight;
        double tall = Tall;

        // Past an end the strip rests at, the bleed shows; elsewhere the
        // view is clipped at the strip's own edge.
        bool back = _offset > 0.5;
        bool on = _offset < Most - 0.5;
        // At a resting end, the clip reaches up to 24 points into the bleed so the rubber band
        // stretch stays visible.
        double left = back ? 0 : Math.Min(0, _bleedLeft - 24);
        double right = on ? wide : Math.Max(wide, _bleedLeft + cut + 24);
        // 24 points above and below leave room for cards drawn past the strip's height.
        _view.Clip = new RectangleGeometry(new Rect(left, -24, Math.Max(0, right - left), tall + 48));

        // While paging, the chevrons follow where the glide is headed, so the one at an end dims
        // at once instead of on arrival.
        double aim = _paging ? _target : _offset;
        // The bleed already shows part of what lies beyond, so only the depth past it fades.
        double fadeBack = Hidden(_offset - _bleedLeft);
        double fadeOn = Hidden(Most - _offset - _bleedRight);
        double showBack = Hidden(aim - _bleedLeft);
        double showOn = Hidden(Most - aim - _bleedRight);
        // Chevrons stay out during a drag.
        bool litBack = showBack > 0.02 && !_dragging;
        bool litOn = showOn > 0.02 && !_dragging;

        // This is worked out before Lit, since Lit makes a chevron that goes out unfocusable.
        Border? lost = Holds(_back) && !litBack ? _back : Holds(_on) && !litOn ? _on : null;

        Lit(_back, litBack, showBack);
        Lit(_on, litOn, showOn);

        _view.OpacityMask = FadeMask(fadeBack, fadeOn, wide);
        _shadeBack = fadeBack;
        _shadeOn = fadeOn;
        _shade.InvalidateVisual();

        // A chevron that went out while focused hands focus to the other
        // one, else to the first card wholly in sight.
        if (lost is not null)
        {
            Border other = lost == _back ? _on : _back;
            NavigationMethod how = _arrowKeyed ? NavigationMethod.Directional : NavigationMethod.Pointer;

            if (other.IsHitTestVisible && other.Child is Button button)
            {
                button.Focus(how);
                return;
            }

            FirstInSight()?.Focus(how);
        }
    }

    private static bool Holds(Border card) =>
        card.Child is Button button && button.IsFocused;

    private InputElement? FirstInSight()
    {
        if (_row is not Panel panel)
            return null;

        foreach (Control card in panel.Children)
        {
            if (card.TranslatePoint(default, this) is not Point at
                || at.X < -0.5 || at.X + card.Bounds.Width > _width + 0.5)
                continue;

            InputElement? first = card.GetVisualDescendants().Prepend(card).OfType<InputElement>()
                .FirstOrDefault(one => one.Focusable && one.IsEffectivelyVisible);

            if (first is not null)
                return first;
        }

        return null;
    }

    private static void Lit(Border card, bool lit, double how = 1)
    {
        card.Opacity = lit ? how : 0;
        card.IsHitTestVisible = lit;

        if (card.Child is Button button)
        {
            button.IsTabStop = lit;
            button.Focusable = lit;
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double past = _bleedLeft + _bleedRight;

        // The view is measured with the bleeds added, since it is arranged over them.
        _view.Measure(availableSize.WithWidth(availableSize.Width + past));
        _back.Measure(Size.Infinity);
        _on.Measure(Size.Infinity);
        _shade.Measure(Size.Infinity);

        // The bleeds are drawn past the strip and take no room of their own.
        return new Size(Math.Max(0, _view.DesiredSize.Width - past), _view.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Room 0 means the whole width. Otherwise it is the narrower of the two.
        double room = _says.Room > 0 ? Math.Min(finalSize.Width, _says.Room) : finalSize.Width;

        _width = room;
        _height = finalSize.Height;

        _view.Arrange(new Rect(-_bleedLeft, 0, finalSize.Width + _bleedLeft + _bleedRight, finalSize.Height));

        double take = Math.Min(80, (room + _bleedLeft + _bleedRight) / 2);
        _shade.Arrange(new Rect(finalSize));
        _back.Arrange(new Rect(-_bleedLeft, 0, take, finalSize.Height));
        _on.Arrange(new Rect(room + _bleedRight - take, 0, take, finalSize.Height));

        // The arrange calls Placed itself, so a new width re-clamps the offset even when the
        // content says nothing.
        Placed();

        return finalSize;
    }

    // The content or its size changed: keep the strip on its column when
    // the step changed, else within its new reach.
    void Placed()
    {
        // A drag or a glide in flight owns the offset. It is clamped when it ends.
        if (_dragging || _moving)
            return;

        double a = _says.Step;

        if (a > 0 && Math.Abs(a - _step) > 0.01)
        {
            _step = a;
            Stop();
            // The strip goes back to the column it rested on under the new step. Column 3 with a
            // step changing from 200 to 250 gives offset 750.
            _target = Math.Clamp(_column * a, 0, Most);
            MoveTo(_target);
            return;
        }

        _target = Math.Clamp(_target, 0, Most);
        // Only a shrinking reach moves the strip; a growing one leaves it where it was.
        MoveTo(Math.Min(_offset, Most));
    }
}
