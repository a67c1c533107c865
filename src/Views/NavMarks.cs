using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
namespace Garmeza.Gui.Views;

/// <summary>
/// Moves the navigation's selection mark from the row that was left to the row
/// that was picked, by easing the mark's margin back to its rest.
/// </summary>
public static partial class NavMarks
{
    // Each mark's travel in progress.
    static readonly ConditionalWeakTable<Border, Travel> Travels = [];

    sealed class Travel { public Thickness Rest; public int Ticket; public bool Going; }

    /// <summary>
    /// The row last unchecked and the row last checked in each list, with when,
    /// so that the two halves of one change, arriving within a quarter second of
    /// each other in either order, make one move.
    /// </summary>
    static readonly Dictionary<string, (WeakReference<RadioButton> Row, long When)>
        Left = new(StringComparer.Ordinal), Lit = new(StringComparer.Ordinal);

    /// <summary>The list a row belongs to: the nav list or the rail.</summary>
    static string List(RadioButton row) => row.Classes.Contains("navlist")
        ? "list" : "rail";

    /// <summary>The mark a row draws, by its name rather than by its kind.</summary>
    static Border? Mark(RadioButton row) => row.GetVisualDescendants().OfType<Border>().FirstOrDefault(one => one.Name == "Mark");

    /// <summary>
    /// Watches every radio button, once, through the framework's class handler,
    /// so that when the checked nav row changes within a list the mark moves
    /// from the row left to the row picked.
    /// </summary>
    public static void Everywhere()
    {
        if (_hooked) return;
        _hooked = true;
        RadioButton.IsCheckedProperty.Changed.AddClassHandler<RadioButton>((row, change) =>
        {
            // Only rows styled as nav rows move the mark.
            if (!row.Classes.Contains("nav")) return;
            var list = List(row);
            // A monotonic clock, so the quarter-second window is not disturbed by wall-clock
            // changes.
            var at = Environment.TickCount64;
            if (change.NewValue is bool on && on)
            {
                Lit[list] = (new(row), at);
                // The uncheck came first: a checked row pairs with a row left within 250 ms, and
                // the pending entry is spent so it cannot pair twice.
                if (Left.Remove(list, out var slipped) && at - slipped.When <= 250
                    && slipped.Row.TryGetTarget(out var left) && left != row) { Lit.Remove(list); Arrived(row, left); }
            }
            else if (change.OldValue is bool was && was)
            {
                Left[list] = (new(row), at);
                // The check came first: the pairing requires the claimed row to still be checked,
                // so a row since unchecked does not take the mark.
                if (Lit.TryGetValue(list, out var claimed) && at - claimed.When <= 250
                    && claimed.Row.TryGetTarget(out var over) && over != row && over.IsChecked == true)
                { Lit.Remove(list); Left.Remove(list); Arrived(over, row); }
            }
        });
    }

    /// <summary>
    /// Guards the class handler against being registered twice, which would run every move twice.
    /// </summary>
    static bool _hooked;

    /// <summary>Holds the mark still, for tests.</summary>
    public static bool StillForTest { get; }

    /// <summary>The progress of a move, given in place of the clock, for tests.</summary>
    public static Func<double>? ProgressForTest { get; }

    static void Arrived(RadioButton row, RadioButton from)
    {
        if (!Settings.Motion.Enabled || StillForTest) return;
        // Both rows must be shown and in the tree, or the offset between them means nothing.
        if (row.IsChecked != true || ReferenceEquals(from, row) || !row.IsAttachedToVisualTree()
            || row.IsEffectivelyVisible != true || !from.IsAttachedToVisualTree() || from.IsEffectivelyVisible != true
            || Mark(row) is not { } mark
            || from.TranslatePoint(default, row) is not { } at) return;
        // The offset of the row left, in the picked row's coordinates, is where the mark starts.
        Go(row, mark, at.Y);
    }

    /// <summary>
    /// Carries the picked row's mark from <paramref name="away"/> above its rest (below, when
    /// negative) down to its rest, frame by frame; a newer move of the same mark takes over.
    /// </summary>
    static void Go(RadioButton row, Border mark, double away)
    {
        var travel = Travels.GetValue(mark, _ => new Travel { Rest = mark.Margin });
        // The rest is read only while the mark stands still, never from a margin mid-travel.
        if (!travel.Going) travel.Rest = mark.Margin;
        var ticket = ++travel.Ticket;
        if (TopLevel.GetTopLevel(row) is not { } top)
        {
            travel.Going = false;
            mark.Margin = travel.Rest;
            return;
        }
        travel.Going = true;
        mark.Margin = At(travel.Rest, away, 0);
        TimeSpan? start = null;
        top.RequestAnimationFrame(Step);

        void Step(TimeSpan now)
        {
            if (ticket != travel.Ticket) return;
            start ??= now;
            var done = ProgressForTest?.Invoke()
                ?? Math.Min(1, (now - start.Value).TotalMilliseconds / Settings.Motion.Normal.TotalMilliseconds);
            mark.Margin = At(travel.Rest, away, done);
            if (done < 1) top.RequestAnimationFrame(Step);
            else travel.Going = false;
        }
    }

    /// <summary>
    /// The margin a mark has at a point of its travel: eased in and out from
    /// <paramref name="away"/> off its rest down to its rest.
    /// </summary>
    public static Thickness At(Thickness rest, double away, double done)
    {
        done = Math.Clamp(done, 0, 1);
        // Cubic ease in and out: at done 0.25 eased is 0.0625, at 0.5 it is 0.5, at 0.75 it is
        // 0.9375.
        var eased = done < 0.5 ? 4 * done * done * done : 1 - Math.Pow(2 - 2 * done, 3) / 2;
        var gone = away * (1 - eased);
        // Top and bottom shift in opposite directions so the mark moves without changing its size;
        // at done 1 the rest margin is returned.
        return new Thickness(rest.Left, rest.Top + gone, rest.Right, rest.Bottom - gone);
    }
}
