using System;
using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

/// <summary>The frame the overlays page's previews share: a picture of one shape, its layers laid over
/// one another across the whole of it, landscape at the picture's own shape or portrait at 9∶16.</summary>
public sealed class WebcamStage : Panel
{
    /// <summary>The frame's width over its height.</summary>
    public double Aspect { get; set; } = 16.0 / 9;

    /// <summary>The size the frame takes in the room given: the width decides the height, or the height
    /// the width where the width is unbounded.</summary>
    private Size Framed(Size room)
    {
        var aspect = Aspect > 0 ? Aspect : 16.0 / 9;
        if (double.IsFinite(room.Width))
        {
            var width = room.Width;
            var height = width / aspect;
            // A frame too tall for the room is held to its height.
            if (double.IsFinite(room.Height) && height > room.Height) (width, height) = (room.Height * aspect, room.Height);
            return new Size(width, height);
        }
        return double.IsFinite(room.Height) ? new Size(room.Height * aspect, room.Height) : new Size(640, 640 / aspect);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = Framed(availableSize);
        foreach (var child in Children) child.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Every layer covers the whole frame; each draws its own part of it.
        foreach (var child in Children) child.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
