using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

/// <summary>
/// Lets a page measure itself at its finished size, then takes the measuring off it and
/// carries its every piece from where it stood to where it now lies, so whatever showed
/// last is what the motion starts from and the page comes to rest exactly where it would
/// have without any of this.
/// </summary>
internal sealed class FoldSweep
{
    /// <summary>Marks a panel that fills its row across rather than keeping hugging its words.</summary>
    static readonly ConditionalWeakTable<Control, object> Stretched = new();

    /// <summary>A control's arrival is covered for it; one just carrying deeper motion begins for itself.</summary>
    public interface ISwept
    {
        /// <summary>Where this control's own motion stands while the page still lays out.</summary>
        void From();

        /// <summary>How much of its own motion is left, 1 at the arriving page and 0 at rest here.</summary>
        void Step(double left);

        /// <summary>Ends its own motion even where the page never laid out to hand it back.</summary>
        void End();
    }

    static int _running;

    /// <summary>
    /// A counter rather than a flag, so sweeps that overlap keep Running true until every one of
    /// them has ended.
    /// </summary>
    public static bool Running => _running > 0;

    /// <summary>Marks a control to keep its requested width while its container stretches across.</summary>
    public static void Stretches(Control control) => Stretched.AddOrUpdate(control, Stretched);

    /// <summary>The controls carrying their own motion rather than taking the page's, which find themselves at their own pace.</summary>
    readonly List<ISwept> _swept = [];

    /// <summary>Where every measured control stood before the page laid out.</summary>
    readonly Dictionary<Visual, Rect> _was = new(ReferenceEqualityComparer.Instance);

    /// <summary>What each moved control was, moved where and by which matrix transform.</summary>
    readonly List<(Visual Visual, Vector From, double Scale, MatrixTransform Move, ITransform? Then, RelativePoint Origin, Transitions? Transitions)> _movers = [];

    /// <summary>Each control that stretched across, where it began and where it ended.</summary>
    readonly List<(Control Control, double From, double To, HorizontalAlignment Alignment)> _stretched = [];

    /// <summary>Each clipping wall that was never its own, and how wide it had left.</summary>
    readonly List<(Visual Visual, double Away, bool ClipToBounds, Geometry? Clip)> _clips = [];

    readonly Control _page;
    bool _ended;

    FoldSweep(Control page) => _page = page;

    /// <summary>
    /// Notes where a page's controls stand before it lays out, or nothing when there's no
    /// motion to do: the setting off, the sweep off for a test, or a display that won't have it.
    /// </summary>
    public static FoldSweep? Before(Control? page)
    {
        // Returning null means the caller lays out with no motion; Laid, Step and End need an
        // instance, so there is nothing for them to act on.
        if (page is null || !Settings.Motion.Enabled || Reflow.OffForTest || !Reflow.WindowsAnimates())
            return null;

        var sweep = new FoldSweep(page);
        sweep.Note(page);
        // Published so Reflow can see which sweep is under way while the page lays out; Laid
        // clears it afterwards.
        Reflow.Sweeping = sweep;
        _running++;
        return sweep;
    }

    /// <summary>Notes a measured control where it stood, descending only where its place would still be what it was afterwards.</summary>
    void Note(Visual visual)
    {
        // Every visited control is noted, including ones whose children are skipped, because Find
        // only looks at controls present in this table.
        _was[visual] = visual.Bounds;

        if (visual is ISwept swept)
        {
            swept.From();
            _swept.Add(swept);
        }

        if (!Descends(visual)) return;

        foreach (var child in visual.GetVisualChildren())
            if (child.IsVisible) Note(child);
    }

    /// <summary>Descends through everything measured except a control that Reflow places itself, or a panel that stretches across.</summary>
    static bool Descends(Visual visual)
    {
        if (Reflow.Places(visual)) return false;
        return visual is not Control control || !Stretched.TryGetValue(control, out _);
    }

    /// <summary>
    /// Finds every control the page did not lay out where it stood, carries it to where it
    /// now lies, holds a panel that stretched across at its measured width, and widens the
    /// clip of every wall that narrowed.
    /// </summary>
    public void Laid(TopLevel top)
    {
        // Cleared only when still ours, so a newer sweep that replaced this one keeps its place.
        if (ReferenceEquals(Reflow.Sweeping, this)) Reflow.Sweeping = null;

        // Widened by PaneOver.Room on each side, so controls settling just past the left or right
        // window edge still count as seen and get moved.
        var screen = new Rect(top.Bounds.Size).Inflate(new Thickness(PaneOver.Room, 0));
        Find(_page, top, screen);
        // Step(0) puts every mover straight back at its old place before the next frame draws, so
        // the first picture matches the last one.
        Step(0);
    }

    void Find(Visual visual, TopLevel top, Rect screen)
    {
        if (!_was.TryGetValue(visual, out var was)) return;

        var now = visual.Bounds;
        var rendering = visual.RenderTransform?.Value is { IsIdentity: false };

        // A matrix of its own that isn't the page's means this control carries its own
        // motion, so the sweep leaves it and everything inside it alone.
        if (rendering && !ReferenceEquals(visual, _page)) return;
        Vector away = was.Position - now.Position;
        // Half a pixel of tolerance keeps rounding differences from turning into motion.
        var wider = Math.Abs(was.Width - now.Width) > 0.5;

        if (visual is Control control && Stretched.TryGetValue(control, out _))
        {
            if (wider || away.Length > 0.5)
            {
                _stretched.Add((control, was.Width, now.Width, control.HorizontalAlignment));
                // With Left alignment the explicit Width drives the panel, letting the width
                // animate from where it started.
                control.HorizontalAlignment = HorizontalAlignment.Left;
                Move(visual, away, 1);
            }
            return;
        }

        // A leaf only 1 to 2 pixels tall whose width changed, such as a rule line, is scaled
        // horizontally instead of being left to jump in width.
        var clipsAHairInAWidth = wider && now.Height is > 0 and <= 2 && now.Width > 0
            && !visual.GetVisualChildren().GetEnumerator().MoveNext();

        if ((away.Length > 0.5 || clipsAHairInAWidth) && !ReferenceEquals(visual, _page) && Seen(visual, top, screen))
            Move(visual, away, clipsAHairInAWidth ? was.Width / now.Width : 1);

        // A clipping container that narrowed would cut off what is still sliding in, so its
        // clip widens with the motion instead and is put back at the end.
        if (visual.ClipToBounds && was.Width - now.Width > 0.5)
        {
            _clips.Add((visual, was.Width - now.Width, visual.ClipToBounds, visual.Clip));
            visual.ClipToBounds = false;
        }

        if (!Descends(visual)) return;

        foreach (var child in visual.GetVisualChildren())
            if (child.IsVisible) Find(child, top, screen);
    }

    /// <summary>Whether a control's final screen places it anywhere on the window at all.</summary>
    static bool Seen(Visual visual, TopLevel top, Rect screen)
    {
        if (visual.TransformToVisual(top) is not { } to) return false;

        var placed = new Rect(visual.Bounds.Size).TransformToAABB(to);
        return placed.Intersects(screen);
    }

    void Move(Visual visual, Vector from, double scale)
    {
        // Nothing to animate: the offset is at most half a pixel and the scale is effectively 1.
        if (from.Length <= 0.5 && Math.Abs(scale - 1) < 0.001) return;

        // A transition between two values of the very transform the move writes would keep
        // catching up between whatever it holds and each new offset, an animation's own
        // stepping sitting on top of this one's rather than this one's own gliding.
        var existing = visual?.Transitions;
        var dropped = existing is { Count: > 0 } ? existing : null;
        if (dropped is not null) visual!.Transitions = null;

        var move = new MatrixTransform();
        // The previous transform, origin and transitions are kept so End can hand them back.
        _movers.Add((visual!, from, scale, move, visual!.RenderTransform, visual.RenderTransformOrigin, dropped));
        // The top-left origin makes the scale and translation measure from the control's own
        // corner, matching how the offset was taken.
        visual.RenderTransformOrigin = RelativePoint.TopLeft;
        visual.RenderTransform = move;
    }

    /// <summary>
    /// Sets every control to how much of the way it has travelled `done` reads to: each one
    /// travels only as far as it had to, and a panel holds its width wherever the motion is.
    /// The motion follows the setting's ease, while Reflow is handed the progress unchanged.
    /// </summary>
    public void Step(double done)
    {
        if (_ended) return;

        // The ease shapes the motion, but Reflow receives the raw done value a few lines below.
        var e = Settings.Motion.Ease.Ease(Math.Clamp(done, 0, 1));
        var left = 1 - e;

        // Scale comes first, then translation, so the offset is never scaled; at left = 0 the
        // matrix is identity.
        foreach (var (_, from, scale, move, _, _, _) in _movers)
            move.Matrix = Matrix.CreateScale(1 + (scale - 1) * left, 1)
                        * Matrix.CreateTranslation(from.X * left, from.Y * left);

        foreach (var (control, from, to, _) in _stretched)
            control.Width = to + (from - to) * left;

        foreach (var (visual, away, _, _) in _clips)
            visual.Clip = new RectangleGeometry(new Rect(0, 0, visual.Bounds.Width + away * left, visual.Bounds.Height));

        foreach (var swept in _swept)
            swept.Step(left);

        Reflow.Step(this, done);
    }

    /// <summary>Clears a property the sweep put there, and sets it back only where clearing doesn't already give what it was.</summary>
    static void Restore<T>(AvaloniaObject on, AvaloniaProperty<T> property, T was)
    {
        on.ClearValue(property);
        if (!Equals(on.GetValue(property), was))
            on.SetValue(property, was);
    }

    public void End()
    {
        if (_ended) return;
        _ended = true;
        // Floored at zero so the shared count can never go negative.
        _running = Math.Max(0, _running - 1);

        if (ReferenceEquals(Reflow.Sweeping, this)) Reflow.Sweeping = null;

        // Reflow gets its final step even when no animation frame ever reached 1.
        Reflow.Step(this, 1);

        foreach (var (visual, _, _, move, then, origin, transitions) in _movers)
        {
            // Restored only while our transform is still in place; if something else replaced it
            // meanwhile, that newer value is left alone.
            if (ReferenceEquals(visual.RenderTransform, move))
            {
                Restore(visual, Visual.RenderTransformProperty, then);
                Restore(visual, Visual.RenderTransformOriginProperty, origin);
            }

            // The original transitions return only if nothing has set new ones since they were
            // taken away.
            if (transitions is not null && ((Animatable?)visual)?.Transitions is null)
                Restore(visual, Animatable.TransitionsProperty, transitions);
        }

        foreach (var (control, _, _, alignment) in _stretched)
        {
            control.ClearValue(Layoutable.WidthProperty);
            control.HorizontalAlignment = alignment;

            // A banner resolves its pixels on arrange, so each one inside is asked to
            // arrange again at the width the panel ends with.
            foreach (var banner in control.GetVisualDescendants().OfType<GameBanner>())
                banner.InvalidateArrange();
        }

        foreach (var (visual, _, clip, original) in _clips)
        {
            visual.Clip = original;
            visual.ClipToBounds = clip;
        }

        foreach (var swept in _swept)
            swept.End();
    }
}
