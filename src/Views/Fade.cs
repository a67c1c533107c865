using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

/// An edge fade laid over a window: the tone at each edge, easing off inward.
/// It is baked into a bitmap that is kept per tone, shape and size, rather
/// than drawn again every frame.
public sealed class Fade : Control
{
    readonly Color _tone;
    readonly double _start, _middle;

    /// Where the tone begins at each edge, and, when `middle` is given, how
    /// far in from the edge it has fallen to half. Without it, that point is
    /// half of `start`.
    public Fade(Color tone, double start, double middle = -1)
    {
        _tone = tone;
        _start = start;
        // With no middle given, a start of 40 puts the half point 20 in from the edge.
        _middle = middle < 0 ? start / 2 : middle;
        // A pure overlay: clicks pass through to what lies beneath.
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    /// Bakings shared by every fade of the same tone, shape and size.
    static readonly Dictionary<(uint Length, double Wings, double Middle, int Width, int Height), WriteableBitmap> Baked = [];

    /// Rounds a channel value up or down at random, in proportion to its
    /// fraction, so that a gradient doesn't band.
    static byte Dither(double value, ref DitherState state) =>
        (byte)Math.Clamp(Math.Floor(value + state.random.NextDouble()), 0, 255);

    /// <summary>
    /// The field order is left to the runtime; the struct is never laid out for interop.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    struct DitherState
    {
        public Random random;
    }
}
