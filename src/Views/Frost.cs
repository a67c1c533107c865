using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garmeza.Gui.Views;
using static Garmeza.Gui.Views.HomePieces;

namespace Garmeza.Gui.Views;

/// <summary>A control that borrows another visual's picture: the source image of the picture, already blurred and
/// drawn scaled and cropped exactly as the picture draws it, so the blur is that image, blurred.</summary>
public sealed class Frost: Control
{
    /// <summary>Every frosted surface in the window. A refresh goes to all of them. A blurred look is too expensive
    /// to compute on every draw, so each image's blur is computed once and cached against that image.</summary>
    private static readonly ConditionalWeakTable<Frost, object> Shown = [];
    /// <summary>
    /// Keyed weakly by the image, so a blur lives only as long as its source bitmap.
    /// </summary>
    private static readonly ConditionalWeakTable<Bitmap, Bitmap> Blurs = [];

    private static Action? Pictured;

    public static IBrush Veil => new SolidColorBrush(Color.FromArgb(120, 0, 0, 0));
    public static IBrush Rim => new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));

    /// <summary>The picture, from the page that has it, and the objects whose changes mean the picture changed.</summary>
    public Frost(Func<Visual> picture, params AvaloniaObject[] watched)
    {
        _picture = picture; _watched = watched;
        // The glass never takes input, so clicks reach whatever is under it.
        IsHitTestVisible = false;
        ClipToBounds = true;
        AttachedToVisualTree += (_, _) =>
        {
            foreach (var thing in watched) thing.PropertyChanged += Changed;
            // The value is unused; the table serves as a weak set of live surfaces.
            Shown.AddOrUpdate(this, this);
            InvalidateVisual();
        };
        // Unhooking here keeps the watched objects from holding a detached surface alive through
        // their event handlers.
        DetachedFromVisualTree += (_, _) => { foreach (var thing in watched) thing.PropertyChanged -= Changed; Shown.Remove(this); Watch(null); };
    }

    /// <summary>Whatever the window is now: everything asks again.</summary>
    public static void Refresh()
    {
        foreach (var (frost, _) in Shown) frost.InvalidateVisual();
        Pictured?.Invoke();
    }
    private readonly Func<Visual> _picture;
    private readonly AvaloniaObject[] _watched;
    private Bitmap? _source, _blurred;
    private Visual? _seen;

    /// <summary>Keeps the visual it's watching down to the one currently shown, so the blur follows the picture
    /// in use rather than the one it was first asked about.</summary>
    private void Watch(Visual? picture)
    {
        if (ReferenceEquals(picture, _seen)) return;
        if (_seen is not null) _seen.PropertyChanged -= Changed;
        _seen = picture;
        if (picture is not null) picture.PropertyChanged += Changed;
    }

    /// <summary>The built-in case: the <see cref="Crop"/> is both the picture and the thing watched.</summary>
    public Frost(Crop art) : this(() => art, art) { }
    private void Changed(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // A new image, or a new child in a decorator: not its own size, so a resize doesn't ask for a new blur.
        if (e.Property == Crop.SourceProperty || e.Property == Avalonia.Controls.Image.SourceProperty || e.Property == Decorator.ChildProperty) InvalidateVisual();
    }

    /// <summary>Blurs a picture's image once, caching it against the image, then shows the blur if that image is
    /// still the one shown.</summary>
    private void Blur(Bitmap source)
    {
        // The picture may have moved on to another image before this ran; a stale blur is neither
        // computed nor shown.
        if (!ReferenceEquals(source, Current())) return;
        if (!Blurs.TryGetValue(source, out var blurred))
            try { blurred = PlayRows.Blurred(source, source.Size.Width, source.Size.Height); Blurs.AddOrUpdate(source, blurred); } catch (Exception) { return; }
        (_source, _blurred) = (source, blurred);
        InvalidateVisual();
    }
    private Bitmap? Current() => _picture() switch { Crop crop => crop.Source, Avalonia.Controls.Image { Source: Bitmap bitmap } => bitmap, _ => null };

    /// <summary>Draws the cached blur of the picture's image where, and just as, the picture draws it.</summary>
    public override void Render(DrawingContext context)
    {
        // The picture is asked for on every draw, and the watched visual follows whatever it
        // returns now.
        var picture = _picture(); Watch(picture);
        var source = Current();
        if (picture is null || source is null || Bounds.Width < 1) return;
        if (!ReferenceEquals(source, _source))
        {
            if (Blurs.TryGetValue(source, out var blurred)) (_source, _blurred) = (source, blurred);
            else { Dispatcher.UIThread.Post(() => Blur(source)); return; }
        }
        var blur = _blurred;
        if (blur is null || picture.Bounds.Width < 1 || picture.Bounds.Height < 1 ||
            picture.TransformToVisual(this) is not { } transform) return;
        var (fromSource, toPicture) = Drawn(picture, source.Size);
        // The blur may be a different size from its image; this ratio moves the source rectangle
        // into the blur's pixels.
        var scale = blur.Size.Width / source.Size.Width;
        var pieces = new Avalonia.Rect(fromSource.X * scale, fromSource.Y * scale, fromSource.Width * scale, fromSource.Height * scale);
        // The blur is drawn in the picture's coordinates, so it lines up with the picture wherever
        // this control sits.
        using var _ = context.PushTransform(transform);
        context.DrawImage(blur, pieces, toPicture);
    }

    /// <summary>Where the picture draws each part of its own image, in that image's pixels and in its own space: a
    /// <see cref="Crop"/> covers and cuts at its focus point, an Image by its own stretch and direction, so the blur
    /// is the exact image the picture shows.</summary>
    private static (Avalonia.Rect fromSource, Avalonia.Rect toPicture) Drawn(Visual picture, Size size)
    {
        var box = picture.Bounds.Size;
        if (picture is Crop crop)
        {
            // Cover scaling: the larger of the two box/image ratios makes the image fill the box,
            // and a zoom below 1 is treated as 1. A 400x200 box over an 800x800 image gives factor
            // max(0.5, 0.25) = 0.5, so a 800x400 slice is cut.
            var factor = Math.Max(box.Width / size.Width, box.Height / size.Height) * Math.Max(1, crop.Zoom);
            var width = box.Width / factor;
            var height = box.Height / factor;
            // Focus and Top pick where the slice sits in the leftover image, clamped to 0..1: with
            // 400 spare pixels of height and Top 0.5, the slice starts at y = 200.
            return (new Avalonia.Rect((size.Width - width) * Math.Clamp(crop.Focus, 0, 1), (size.Height - height) * Math.Clamp(crop.Top, 0, 1), width, height),
                    new Avalonia.Rect(box));
        }
        var image = (Avalonia.Controls.Image)picture;
        var scale = image.Stretch.CalculateScaling(box, size, image.StretchDirection);
        var fromBox = new Avalonia.Rect(box);
        // The drawn image is centred in the box and cut to it, so under UniformToFill only the
        // visible middle part remains.
        var toPicture = fromBox.CenterRect(new Avalonia.Rect(size * scale)).Intersect(fromBox);
        // Dividing the visible size by the scale maps it back to image pixels, taken from the
        // image's centre to match the centred drawing.
        return (new Avalonia.Rect(size).CenterRect(new Avalonia.Rect(toPicture.Size / scale)),
                toPicture);
    }

    /// <summary>A band along a page's lower edge in frosted glass: the words inside it, the <paramref name="padding"/>
    /// around them, a hairline along the band's top edge; the glass fills the strip and clips to it.</summary>
    public static Control Band(Control words, Frost frost, Avalonia.Thickness padding)
    {
        var strip = new Panel { VerticalAlignment = VerticalAlignment.Bottom };
        strip.Children.Add(frost);
        strip.Children.Add(new Border { Background = Veil,
            BorderBrush = Rim, BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Padding = padding, Child = words });
        return strip;
    }
}
