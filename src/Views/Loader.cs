using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System.Diagnostics;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

// The Garmeza mark as a loader: three rewinds feeding the play chevron.
public sealed class Loader : Control
{
    private static readonly Geometry[] Rewinds =
    [
        StreamGeometry.Parse("M75.85 2C75.85 1.29 75.48 0.63 74.86 0.27C74.25 -0.09 73.49 -0.09 72.87 0.26L43.99 16.67C43.36 17.02 42.98 17.69 42.98 18.41C42.98 19.13 43.36 19.79 43.99 20.15L72.87 36.56C73.49 36.91 74.25 36.9 74.86 36.55C75.48 36.19 75.85 35.53 75.85 34.82Z"),
        StreamGeometry.Parse("M75.85 52C75.85 51.29 75.48 50.63 74.86 50.27C74.25 49.91 73.49 49.91 72.87 50.26L43.99 66.67C43.36 67.02 42.98 67.69 42.98 68.41C42.98 69.13 43.36 69.79 43.99 70.15L72.87 86.56C73.49 86.91 74.25 86.9 74.86 86.55C75.48 86.19 75.85 85.53 75.85 84.82Z"),
        StreamGeometry.Parse("M31.85 27C31.85 26.29 31.48 25.63 30.86 25.27C30.25 24.91 29.49 24.91 28.87 25.26L1.52 40.8C0.58 41.33 0 42.33 0 43.41C0 44.49 0.58 45.48 1.52 46.02L28.87 61.56C29.49 61.91 30.25 61.9 30.86 61.55C31.48 61.19 31.85 60.53 31.85 59.82Z"),
    ];
    private static readonly Geometry Play = StreamGeometry.Parse("M40.84 25.26C40.22 24.91 39.46 24.91 38.85 25.27C38.23 25.63 37.85 26.29 37.85 27L37.85 59.82C37.85 60.53 38.23 61.19 38.85 61.55C39.46 61.9 40.22 61.91 40.84 61.56L68.19 46.02C69.13 45.48 69.71 44.49 69.71 43.41C69.71 42.33 69.13 41.33 68.19 40.8Z");
    private static readonly Point Pivot = new(49.5167, 43.408);
    private static readonly Color Ink = Color.FromRgb(9, 17, 22);

    private readonly Stopwatch _since = new();
    private int _run;
    private bool _drawing;
    private double? _at;
    // Animation position, exposed for tests.
    public double? AtForTest => _at;

    public Loader(double side = 52)
    {
        Width = side;
        Height = side;
        // Clicks pass through to whatever lies beneath the spinner.
        IsHitTestVisible = false;
        AttachedToVisualTree += (_, _) =>
        {
            // Each attach restarts the clock.
            _since.Restart();
            Motion.Changed += Follow;
            Follow();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            Motion.Changed -= Follow;
            // The flag is cleared directly because the stale frame returns without touching it.
            _drawing = false;
            // an armed frame sees the stale run and lets go
            _run++;
        };
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    // one chain of frames at a time, armed only while motion should run
    private void Follow()
    {
        // This redraws even when motion is off, so a settings change still repaints the still
        // mark.
        InvalidateVisual();
        // A second Motion.Changed while frames run would otherwise start a parallel chain and
        // double the redraw rate.
        if (!Motion.Enabled || _drawing) return;
        var top = TopLevel.GetTopLevel(this);
        // No chain starts here; only a later Motion.Changed or reattach tries again.
        if (top is null) return; // between windows
        _drawing = true;
        // Each chain carries its own run number, so a frame armed before a detach can tell it is
        // stale.
        var run = ++_run;
        top.RequestAnimationFrame(_ => Frame(run));
    }

    private void Frame(int run)
    {
        if (run != _run) return; // detached and reattached since
        if (!(Motion.Enabled && TopLevel.GetTopLevel(this) is { } top))
        {
            // Clearing the flag here lets the next Motion.Changed or attach start a fresh chain.
            _drawing = false;
            return;
        }
        InvalidateVisual();
        top.RequestAnimationFrame(_ => Frame(run));
    }

    /// <summary>Draws the mark fitted in the square: the rewinds light in turn, each feeding the play chevron, which
    /// beats about its pivot as one arrives; with motion off the whole mark stands still and lit.</summary>
    public override void Render(DrawingContext context)
    {
        _at = Motion.Enabled ? _since.Elapsed.TotalSeconds % 1.2 / 1.2 : null;
        var scale = Math.Min(Bounds.Width, Bounds.Height) / 88;
        using var fit = context.PushTransform(Matrix.CreateTranslation(-38, -44) * Matrix.CreateScale(scale, scale)
            * Matrix.CreateTranslation(Bounds.Width / 2, Bounds.Height / 2));
        for (var i = 0; i < Rewinds.Length; i++)
        {
            var lit = _at is { } at ? Math.Max(0.3, 1 - Math.Abs(at * Rewinds.Length - i - 0.5)) : 1;
            context.DrawGeometry(new SolidColorBrush(((ISolidColorBrush)Palette.Accent).Color, lit), null, Rewinds[i]);
        }
        var beat = 1 + 0.08 * Math.Sin((_at ?? 0) * Rewinds.Length * 2 * Math.PI);
        using var pulse = context.PushTransform(Matrix.CreateTranslation(-Pivot.X, -Pivot.Y) * Matrix.CreateScale(beat, beat)
            * Matrix.CreateTranslation(Pivot.X, Pivot.Y));
        context.DrawGeometry(new SolidColorBrush(ActualThemeVariant == Avalonia.Styling.ThemeVariant.Light ? Ink : Colors.White), null, Play);
    }
}
