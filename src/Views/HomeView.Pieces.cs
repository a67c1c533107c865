using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class HomeView
{
    /// <summary>The picture a run shows first, with the opacity to show it at. Any failure gives no picture.</summary>
    private static async Task<(Bitmap? art, double opacity)> ArtAsync(string? champion, CancellationToken c, object holder, int size, PlayEntry r)
    {
        try
        {
            var art = champion is null ? null : await LeaguePictures.FileAsync(LeaguePictures.Art.Splash, champion);
            if (art is not null && await HomePieces.PictureArt(art, c, holder, size) is { } pic) return (pic, 0.55);
            // Cancellation is checked after each awaited attempt, so a cancelled run stops before
            // the slower sources are tried.
            if (c.IsCancellationRequested) return (null, 0.5);
            // The hero the player picked most often in the run's matches.
            var dota = r.Matches.Where(match => match.Dota && match.Me?.Key is { Length: > 0 })
                .GroupBy(match => match.Me!.Key!).OrderByDescending(group => group.Count()).FirstOrDefault()?.Key;
            if (dota is not null && await DotaPictures.WideAsync(dota) is { } wide) return (wide, 0.5);
            if (await HomePieces.FileArt(r.Files, c, holder, size) is { } ours) return (ours, 0.5);
            if (c.IsCancellationRequested) return (null, 0.5);
            foreach (var m in r.Matches.Where(match => !match.League && !match.Rocket && match.Map.Length > 0))
                if (await CsArt.MapAsync(m.Map) is { } map) return (map, 0.5);
                else if (c.IsCancellationRequested) return (null, 0.5);
            // Store hero art is shown at full opacity. Every other picture is dimmed.
            if (await GamePictures.StoreAsync(r.Game, GamePictures.Kind.Hero) is { } drawn) return (drawn, 1.0);
            if (c.IsCancellationRequested) return (null, 0.5);
            // Last resort: the store's cover art for the game.
            return (await GamePictures.StoreAsync(r.Game, GamePictures.Kind.Cover), 0.5);
        }
        catch (System.Exception)
        {
            // Any failure, including a cancellation thrown from a call, means no picture.
            return (null, 0.5);
        }
    }
}
/// <summary>A row of controls laid out by what fits: every control is measured at its natural
/// width, the last one always shows, and the others show in order while they fit. Controls that
/// don't fit are moved out of sight and are no tab stops.</summary>
public sealed class FitRow : Panel
{
    public double Spacing { get; set; } = 6;
    /// <summary>Width the row keeps free for what's around it when it works out how much it has to share out.</summary>
    public double Reserve { get; set; }
    private bool[] _fits = [];
    private double _room = double.PositiveInfinity;
    public FitRow() => ClipToBounds = true;
    /// <summary>Whether this control currently shows (the last measure said so).</summary>
    public bool Shows(Avalonia.Controls.Control child)
    {
        var index = Children.IndexOf(child);
        // A control added since the last measure has no entry in _fits yet, so it counts as shown
        // until the next measure.
        return index >= 0 && (index >= _fits.Length || _fits[index]);
    }
    /// <summary>Raised after each arrange.</summary>
    public event System.Action? Arranged;
    /// <summary>How many of the other controls before the last would still fit, in order, if this one were shown beside the last. -1 when the row has fewer than two controls, the control isn't in the row or is the last, or it doesn't fit beside the last at all.</summary>
    public int LastPlaceInSight(Avalonia.Controls.Control child)
    {
        var n = Children.Count;
        if (n < 2 || !Children.Contains(child) || ReferenceEquals(child, Children[n - 1])) return -1;
        var shown = Children[n - 1];
        // One spacing for this control beside the last. A hidden last control takes no width. With
        // the last at 40, this one at 30 and spacing 6, need is 76.
        var need = (shown.IsVisible ? shown.DesiredSize.Width : 0) + child.DesiredSize.Width + Spacing;
        if (need > _room) return -1;
        var keep = Children.Take(n - 1).Where(other => !ReferenceEquals(other, child)).ToList();
        var i = 0;
        while (i < keep.Count && need + keep[i].DesiredSize.Width + Spacing <= _room)
        {
            need += keep[i].DesiredSize.Width + Spacing;
            i++;
        }
        return i;
    }
    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width gives infinite room, so every control fits. Reserve never drives the
        // room below zero.
        _room = double.IsFinite(available.Width) ? System.Math.Max(0, available.Width - Reserve) : double.PositiveInfinity;
        var n = Children.Count;
        _fits = new bool[n];
        // Every control is measured with unlimited width so its natural width is known; the row's
        // height is the tallest of them.
        var height = 0.0;
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, available.Height));
            height = System.Math.Max(height, child.DesiredSize.Height);
        }
        if (n == 0) return new Size();
        var shown = Children[n - 1];
        // A hidden last control still counts as fitting but takes no width.
        var width = shown.IsVisible ? shown.DesiredSize.Width : 0;
        _fits[n - 1] = true;
        for (var i = 0; i < n - 1; i++)
        {
            var gap = Children[i].DesiredSize.Width + Spacing;
            // Stops at the first control that doesn't fit, so a later, narrower one never jumps
            // ahead. Controls always show as an unbroken run in order.
            if (width + gap > _room) break;
            width += gap;
            _fits[i] = true;
        }
        // Each shown control before the last adds its spacing. With the last at 40, two others at
        // 30 and spacing 6, the width is 40 + 36 + 36 = 112.
        return new Size(width, height);
    }
    protected override Size ArrangeOverride(Size final)
    {
        var x = 0.0;
        for (var i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            var shows = i < _fits.Length && _fits[i];
            KeyboardNavigation.SetIsTabStop(child, shows);
            if (shows && child.IsVisible)
            {
                // Centres each control vertically in the row's height.
                var y = (final.Height - child.DesiredSize.Height) / 2;
                child.Arrange(new Rect(x, y, child.DesiredSize.Width, child.DesiredSize.Height));
                x += child.DesiredSize.Width + Spacing;
            }
            else child.Arrange(new Rect(final.Width + 10000, 0, 0, 0));
        }
        Arranged?.Invoke();
        return final;
    }
}
