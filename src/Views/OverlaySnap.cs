using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// Snapping for a dragged overlay box: its edges against the container, the middle, and
/// the other boxes.
/// </summary>
public static class OverlaySnap {
  public static bool On { get; set; } = true;

  public static readonly IBrush Guide = new SolidColorBrush(Color.FromArgb(176, 255, 96, 0));

  /// <summary>Whether the drag is free of snapping — holding Alt, the window apps' own modifier.</summary>
  public static bool Free(KeyModifiers keys) => !On || keys.HasFlag(KeyModifiers.Alt) || keys.HasFlag(KeyModifiers.Shift);

  /// <summary>The nearest line, or the value itself when none is within reach.</summary>
  public static double Snapped(double at, IEnumerable<double> targets) {
    var best = at;
    // Reach shrinks to each hit, so the nearest target wins; on an equal distance the later target
    // wins. With targets 100 and 105, a value of 103 snaps to 105.
    var reach = 7d;
    foreach (var target in targets) {
      var distance = Math.Abs(at - target);
      if (distance <= reach) {
        reach = distance;
        best = target;
      }
    }
    return best;
  }

  /// <summary>
  /// Where one edge should move to: the reachable lines for its span — the container's
  /// walls, its middle, each other box's edges and its matching spacing across — and
  /// whether it ended on the middle.
  /// </summary>
  public static (double Where, bool Middled) Edge(double at, double room, double margin, double length, IEnumerable<(double Start, double End)> others) {
    var walls = new double[] { 0, margin, room / 2, room - margin, room };
    var lines = new List<double>(walls);
    foreach (var (start, end) in others) {
      // start - length and end - length put this box's far edge on the other's edges, so the boxes
      // can line up end to start.
      foreach (var target in new[] { start, end, start - length, end - length }) {
        // Targets within 1 of a wall are skipped, so the wall or the middle takes them and the
        // middle flag stays true.
        if (target >= 0 && target <= room && !walls.Any(line => Math.Abs(line - target) < 1))
          lines.Add(target);
      }
    }
    var snapped = Snapped(at, lines);
    return (snapped, Math.Abs(snapped - room / 2) < 0.01);
  }

  /// <summary>The spans the others hold on each axis, read off their panels' live rects.</summary>
  public static ((double, double)[] Across, (double, double)[] Down) Sides(Visual carried, IEnumerable<(Visual Panel, Rect Bounds)> others) {
    var across = new List<(double, double)>();
    var down = new List<(double, double)>();
    foreach (var (panel, bounds) in others) {
      // Panels that share no visual tree with the carried box cannot be mapped, so they are
      // skipped.
      if (panel.TranslatePoint(bounds.TopLeft, carried) is not { } mapped)
        continue;
      across.Add((mapped.X, mapped.X + bounds.Width));
      down.Add((mapped.Y, mapped.Y + bounds.Height));
    }
    return (across.ToArray(), down.ToArray());
  }

  /// <summary>Draw a box's middle lines — where a centre snap shows it has landed — across its frame.</summary>
  public static void DrawMiddle(DrawingContext context, Rect frame, bool across, bool down) {
    if (across)
      context.FillRectangle(Guide, new Rect(frame.X + frame.Width / 2 - 0.5, frame.Y, 1, frame.Height));
    if (down)
      context.FillRectangle(Guide, new Rect(frame.X, frame.Y + frame.Height / 2 - 0.5, frame.Width, 1));
  }
}
