using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Carries a panel's children from where they stood to where an arrange puts them, rather than
/// letting them jump: on its own glide, or in step with the page's <see cref="FoldSweep"/> when the
/// arrange happens while one is laying the page out (the sweep leaves such a panel to it).
/// </summary>
public sealed class Reflow
{
    /// <summary>The panels that place their children through a Reflow.</summary>
    private static readonly ConditionalWeakTable<Visual, Reflow> Placers = new();

    /// <summary>Moves waiting on a sweep's steps, by sweep.</summary>
    private static readonly List<(object Sweep, TranslateTransform Move, Vector From)> Swept = new();

    /// <summary>Test only: every child lands at once.</summary>
    public static bool OffForTest { get; set; }

    /// <summary>The <see cref="FoldSweep"/> laying a page out right now, if any.</summary>
    internal static object? Sweeping { get; set; }

    /// <summary>Whether the system lets windows animate.</summary>
    public static bool WindowsAnimates() => Motion.WindowsAnimates();

    /// <summary>Whether the visual places its own children through a Reflow.</summary>
    public static bool Places(Visual visual) => Placers.TryGetValue(visual, out _);

    private readonly Panel _owner;
    // Where each child (or each numbered slot) was last put.
    private readonly Dictionary<object, Rect> _at = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<object> _placed = new(ReferenceEqualityComparer.Instance);
    private bool _still;
    private object? _sweep;

    public Reflow(Panel owner)
    {
        _owner = owner;
        Placers.AddOrUpdate(owner, this);
    }

    /// <summary>Starts an arrange; with <paramref name="still"/> every child lands where it is put.</summary>
    public void Begin(Size final, bool still = false)
    {
        _still = still || OffForTest || !Motion.Enabled;
        _sweep = Sweeping;
        _placed.Clear();
    }

    /// <summary>
    /// Arranges one child at <paramref name="rect"/> and carries it there from where it stood.
    /// <paramref name="order"/>, when given, names the slot, so a child built anew for the same
    /// slot starts from where the old one stood.
    /// </summary>
    public void Place(Control child, Rect rect, int? order = null)
    {
        child.Arrange(rect);
        object key = order is { } slot ? slot : child;
        _placed.Add(key);
        var had = _at.TryGetValue(key, out var was);
        _at[key] = rect;
        if (!had || _still) return;

        // A child still gliding starts from where it shows now, not from where it was put.
        var move = child.RenderTransform as TranslateTransform;
        Vector from = was.Position - rect.Position + (move is null ? default : new Vector(move.X, move.Y));
        if (from.Length <= 0.5) return;
        // A transform of someone else's is left alone: that control carries its own motion.
        if (child.RenderTransform is { } other && move is null) return;

        if (move is null)
        {
            move = new TranslateTransform();
            child.RenderTransform = move;
        }
        if (_sweep is { } sweep)
        {
            move.Transitions = null;
            move.X = from.X;
            move.Y = from.Y;
            Swept.Add((sweep, move, from));
            return;
        }

        move.Transitions = null;
        move.X = from.X;
        move.Y = from.Y;
        move.Transitions = new Transitions
        {
            new DoubleTransition { Property = TranslateTransform.XProperty, Duration = Motion.Normal, Easing = Motion.Ease },
            new DoubleTransition { Property = TranslateTransform.YProperty, Duration = Motion.Normal, Easing = Motion.Ease },
        };
        // Set after this frame has drawn it where it stood, so the transitions have a start.
        Dispatcher.UIThread.Post(() => { move.X = 0; move.Y = 0; }, DispatcherPriority.Render);
    }

    /// <summary>Ends the arrange: children and slots not placed this time are forgotten.</summary>
    public void End()
    {
        if (_placed.Count == _at.Count) return;
        var gone = new List<object>();
        foreach (var key in _at.Keys)
            if (!_placed.Contains(key)) gone.Add(key);
        foreach (var key in gone) _at.Remove(key);
    }

    /// <summary>Moves every child waiting on <paramref name="sweep"/> to how far it has come; at 1 they rest.</summary>
    internal static void Step(object sweep, double done)
    {
        var left = 1 - Motion.Ease.Ease(Math.Clamp(done, 0, 1));
        for (var i = Swept.Count - 1; i >= 0; i--)
        {
            var (of, move, from) = Swept[i];
            if (!ReferenceEquals(of, sweep)) continue;
            move.X = from.X * left;
            move.Y = from.Y * left;
            if (done >= 1) Swept.RemoveAt(i);
        }
    }

    /// <summary>
    /// After <paramref name="pane"/> moved to another slot of <paramref name="page"/>, shows it where
    /// it stood (<paramref name="held"/>, in the page's terms) and glides it to its new place; the
    /// hosts it passes over stop clipping it on the way.
    /// </summary>
    public static void Restood(Visual page, Control pane, Point? held, params Control[] hosts)
    {
        if (held is not { } was || OffForTest || !Motion.Enabled) return;
        (page as Layoutable)?.UpdateLayout();
        if (pane.TranslatePoint(new Point(), page) is not { } now) return;
        Vector from = was - now;
        if (from.Length <= 0.5 || pane.RenderTransform is { } other && other is not TranslateTransform) return;

        var move = pane.RenderTransform as TranslateTransform ?? new TranslateTransform();
        move.Transitions = null;
        move.X = from.X;
        move.Y = from.Y;
        pane.RenderTransform = move;
        var clipped = new List<Control>();
        foreach (var host in hosts)
        {
            if (!host.ClipToBounds) continue;
            host.ClipToBounds = false;
            clipped.Add(host);
        }
        move.Transitions = new Transitions
        {
            new DoubleTransition { Property = TranslateTransform.XProperty, Duration = Motion.Normal, Easing = Motion.Ease },
            new DoubleTransition { Property = TranslateTransform.YProperty, Duration = Motion.Normal, Easing = Motion.Ease },
        };
        Dispatcher.UIThread.Post(() => { move.X = 0; move.Y = 0; }, DispatcherPriority.Render);
        DispatcherTimer.RunOnce(() =>
        {
            foreach (var host in clipped) host.ClipToBounds = true;
        }, Motion.Normal + TimeSpan.FromMilliseconds(20));
    }
}
