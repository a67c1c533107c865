using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>The little proof of what it would look like, shown in the rail once the switch
/// is on. Bound to the live source, so moving something behind the preview moves
/// the proof of it as well.</summary>
public sealed class CameraThumb : Control
{
    private readonly WebcamChoices _choices;
    private readonly WebcamSource _source;

    public CameraThumb(WebcamChoices choices, WebcamSource source)
    {
        _choices = choices;
        _source = source;
        AttachedToVisualTree += (_, _) =>
        {
            // Subscribed only while attached, so a thumbnail taken off the screen is not kept
            // alive by the source or redrawn for nothing.
            _source.Changed += InvalidateVisual;

            // Step the feed while this is on the screen, so the proof moves with
            // what recording would put there.
            _source.Join(this);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _source.Changed -= InvalidateVisual;
            _source.Leave(this);
        };
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // A zero-sized control would give a zero divisor in the fit below, so nothing is drawn
        // until it has room.
        if (bounds.Width < 1 || bounds.Height < 1)
        {
            return;
        }

        var source = _source.Size;

        // What ends up on the recording: the crop as a shape when that is what
        // was asked for, otherwise the same rectangle the preview uses.
        var crop = _choices.Shape == "circle"
            ? WebcamPlace.Square(_choices.Crop, source.Width, source.Height)
            : _choices.Crop;

        // What that works out to in pixels, so the thumbnail is the same shape
        // and keeps the proportions the crop was asked to have.
        var cropRatio = crop.Height > 0 && source.Height > 0 ? crop.Width * source.Width / (crop.Height * source.Height) : 16.0 / 9.0;

        // The shape it comes out as, fitted into the frame.
        var fit = cropRatio >= bounds.Width / bounds.Height
            ? (height: bounds.Width / cropRatio, width: bounds.Width)
            : (height: bounds.Height, width: bounds.Height * cropRatio);
        // The leftover space is split evenly, so the picture sits centred.
        var destination = new Rect((bounds.Width - fit.width) / 2, (bounds.Height - fit.height) / 2, fit.width, fit.height);

        WebcamDrawing.Draw(
            context,
            _source.Picture,
            destination,
            crop,
            _choices.FlipHorizontal,
            _choices.FlipVertical,
            _choices.Shape,
            _choices.BorderPercent / 100.0,
            _choices.BorderPaint,
            _choices.Radius,
            _source.Dark);
    }
}

/// <summary>One thing the rail needs the person to know, and what to do about it.</summary>
/// <param name="Key">Identifies it, so a new one is not stacked on top of one still waiting.</param>
/// <param name="About">What it is about, shown before the dialog so a sentence left
/// unread is not mistaken for last time's one still sitting there.</param>
public sealed record RailAlert(string Key, string About, string Title, string Detail, Func<Task> Act, string Picture = "");
