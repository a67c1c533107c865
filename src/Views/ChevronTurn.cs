using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// One chevron's turning from one glyph to another: the arrow is squeezed flat about the
/// centre of its ink, swapped for the new glyph at the end, and drawn frame by frame on
/// the surface's animation clock with the motion layer's ease. With motion off the
/// arrow takes its end state at once.
/// </summary>
public static class ChevronTurn
{
    private static readonly ConditionalWeakTable<TextBlock, Action> Turning = new();
    // The transform a mark's caller put on it, kept while a turn drives the element's own,
    // and given back when the turn ends.
    private static readonly ConditionalWeakTable<TextBlock, Transform?> Resting = new();

    /// <summary>
    /// Where a turn stands at a dwell <paramref name="done"/>, 0..1: the motion layer's ease
    /// over it.
    /// </summary>
    public static double TurnOf(double done) => Motion.Ease.Ease(Math.Clamp(done, 0.0, 1.0));

    /// <summary>
    /// Draws one arrow of a turn from <paramref name="from"/> to <paramref name="to"/> at a
    /// dwell <paramref name="done"/>, 0..1. The new glyph is shown once the turn is complete.
    /// </summary>
    public static void Drive(TextBlock mark, string from, string to, double size, double done,
        bool over = false)
    {
        var turn = TurnOf(done);
        var shown = turn >= 1 ? to : from;
        if (mark.Text != shown)
            Icons.Dress(mark, shown, size);
        Set(mark, turn >= 1 ? 0 : turn, size, over);
    }

    /// <summary>
    /// One arrow's flip at <paramref name="way"/>, 0..1: at 0 or 1 the arrow is drawn as it is,
    /// in between it is squeezed about the centre of its ink.
    /// <paramref name="over"/>: across the ink's height rather than its width.
    /// The transform the caller put on the mark is kept, wrapped by the turn's own.
    /// </summary>
    public static void Set(TextBlock mark, double way, double size, bool over = false)
    {
        // A transform kept by an earlier turn takes priority, because while a turn is running the
        // mark's own transform is the turn's group. Only a TranslateTransform is carried over.
        Transform? carried = Resting.TryGetValue(mark, out var rested)
            ? rested
            : mark.RenderTransform as TranslateTransform;
        // At either end the turn draws no squeeze, so whatever the caller had on the mark goes
        // back on it.
        if (way <= 0 || way >= 1)
        {
            Resting.Remove(mark);
            mark.RenderTransform = carried;
            return;
        }
        if (carried != null) Resting.AddOrUpdate(mark, carried);
        // About the centre of the ink this size's arrow draws in.
        var room = Icons.Room(mark.Text ?? "", size);
        var pivot = new Point(
            room.Left + (mark.Bounds.Width - room.Left - room.Right) / 2,
            room.Top + (mark.Bounds.Height - room.Top - room.Bottom) / 2);
        var group = new TransformGroup();
        group.Children.Add(new TranslateTransform(-pivot.X, -pivot.Y));
        // The squeeze runs 1 at way 0, 0 at 0.5 and -1 at 1, which mirrors the arrow. At way 0.5
        // the 0 becomes 0.15, so the arrow is never flattened to nothing.
        var squeeze = 1 - 2 * way;
        if (Math.Abs(squeeze) < 0.15) squeeze = squeeze < 0 ? -0.15 : 0.15;
        group.Children.Add(over
            ? new ScaleTransform(1, squeeze)
            : new ScaleTransform(squeeze, 1));
        group.Children.Add(new TranslateTransform(pivot.X, pivot.Y));
        if (carried != null) group.Children.Add(carried);
        // The origin sits at absolute 0,0 because the group already moves the pivot to the origin
        // and back.
        mark.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
        mark.RenderTransform = group;
    }

    /// <summary>
    /// Points a mark at <paramref name="glyph"/>: at once, or by a turn driven frame by frame —
    /// its dwell taken from <paramref name="progress"/> when given, else counted over
    /// <paramref name="time"/> (the main window's fold time by default).
    /// </summary>
    public static void Point(TextBlock mark, string glyph, double size, bool animate,
        Func<double>? progress = null, bool over = false, TimeSpan? time = null)
    {
        // A point overtaken by the next while in flight lands first.
        if (Turning.TryGetValue(mark, out var landing))
            landing();
        // This check runs after any earlier turn has landed, so it compares against the glyph that
        // turn settled on.
        if (mark.Text == glyph) return;
        var top = TopLevel.GetTopLevel(mark);
        // No clock to count the dwell by — no surface, no laid-out mark, or motion off:
        // the end state, drawn flat.
        if (!animate || !Settings.Motion.Enabled || top == null || mark.Bounds.Width <= 0)
        {
            Icons.Dress(mark, glyph, size);
            Set(mark, 0, size, over);
            return;
        }
        var from = mark.Text ?? "";
        var span = (time ?? MainWindow.FoldTime).TotalMilliseconds;
        var finished = false;
        // Land can be reached from the last frame and from a later Point overtaking this one, and
        // the flag makes it act only once.
        void Land()
        {
            if (finished) return;
            finished = true;
            Turning.Remove(mark);
            Drive(mark, from, glyph, size, 1, over);
        }
        Turning.AddOrUpdate(mark, Land);
        TimeSpan? start = null;
        top.RequestAnimationFrame(tick);
        void tick(TimeSpan now)
        {
            if (finished) return;
            start ??= now;
            // A progress callback, when one is given, drives the dwell directly; otherwise, with a
            // span of 200 ms and 50 ms gone, the share is 0.25.
            var share = progress == null
                ? Math.Clamp((now - start.Value).TotalMilliseconds / span, 0.0, 1.0)
                : progress();
            // The check is on the eased value, so the turn ends when the ease reaches 1, which may
            // come before the share itself does.
            if (TurnOf(share) >= 1)
            {
                Land();
                return;
            }
            Drive(mark, from, glyph, size, share, over);
            top.RequestAnimationFrame(tick);
        }
    }
}
