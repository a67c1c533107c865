using Avalonia;
using Garmeza.Gui.Media;
using System.Collections.Generic;

namespace Garmeza.Gui.Views;

/// <summary>
/// One clip the combined export draws from one source: a cut of it at a speed,
/// optionally zoomed to a window and faded back up to the screen.
/// </summary>
public readonly record struct ExportPiece(
    /// <summary>Which source this piece plays.</summary>
    int Source,
    /// <summary>Where the cut starts, in seconds.</summary>
    double Start,
    /// <summary>Where it ends, in seconds.</summary>
    double End,
    /// <summary>Playback speed; every second of it is <c>1 / speed</c> seconds of output.</summary>
    double Speed = 1,
    /// <summary>The frame area the piece zooms to in its middle; null plays the whole screen.</summary>
    PixelRect? Window = null,
    /// <summary>Seconds the zoom takes to arrive and to hand back; 0 is a hard cut.</summary>
    double Fade = 0,
    /// <summary>Webcam level timeline: <c>(timeSeconds, level)</c> pairs where level 0..100.</summary>
    IReadOnlyList<(int Time, double Level)>? Levels = null,
    /// <summary>Seconds of black before this piece plays.</summary>
    double Gap = 0,
    /// <summary>Seconds the screen grows back up from black at the start.</summary>
    double FadeIn = 0,
    /// <summary>Seconds the screen dissolves to black at the end.</summary>
    double FadeOut = 0,
    /// <summary>Frame areas painted black over the screen and the window.</summary>
    IReadOnlyList<PixelRect>? Hidden = null)
{
    /// <summary>Seconds the zoom takes to arrive and to hand back; 0 is a hard cut.</summary>
    public double Fade { get; init; } = Fade;

    /// <summary>Seconds of black before this piece plays.</summary>
    public double Gap { get; init; } = Gap;

    /// <summary>Seconds the screen grows back up from black at the start.</summary>
    public double FadeIn { get; init; } = FadeIn;

    /// <summary>Seconds the screen dissolves to black at the end.</summary>
    public double FadeOut { get; init; } = FadeOut;

    /// <summary>Frame areas painted black over the screen and the window.</summary>
    public IReadOnlyList<PixelRect>? Hidden { get; init; } = Hidden;
}

/// <summary>
/// One overlay laid over the screen in the combined export: a part of a source picture
/// placed at a spot on screen for a stretch of time.
/// </summary>
public readonly record struct ExportLayer(
    /// <summary>Which source this overlay plays.</summary>
    int Source,
    /// <summary>Where the overlay starts on screen, in seconds.</summary>
    double From,
    /// <summary>Where the overlay ends on screen.</summary>
    double To,
    /// <summary>Its left edge, in export pixels.</summary>
    double X,
    /// <summary>Its top edge.</summary>
    double Y,
    /// <summary>Its width on screen.</summary>
    double Width,
    /// <summary>Its height.</summary>
    double Height,
    /// <summary>How opaque it is; 0 draws nothing.</summary>
    double Opacity = 1,
    /// <summary>Seconds it takes to grow from nothing when it comes up.</summary>
    double FadeIn = 0,
    /// <summary>Seconds it takes to fade away when it goes.</summary>
    double FadeOut = 0,
    /// <summary>Where this overlay starts on the camera, in seconds, when that is not where
    /// the window starts on screen; NaN reads the camera from that same place.</summary>
    double Start = double.NaN,
    /// <summary>The camera plays <c>Speed</c> seconds of itself in every second of the export.</summary>
    double Speed = 1,
    /// <summary>Webcam level timeline: <c>(timeSeconds, level)</c> pairs where level 0..100,
    /// sampled in export time.</summary>
    IReadOnlyList<(int Time, double Level)>? Levels = null,
    /// <summary>Areas painted black over the picture.</summary>
    IReadOnlyList<Rect>? Hidden = null,
    /// <summary>The part of the camera picture the overlay shows, in its own pixels;
    /// null is the whole of it.</summary>
    Rect? Part = null,
    /// <summary>Quarter turns clockwise the picture is given before anything else.</summary>
    int Turns = 0,
    /// <summary>The area shown behind the overlay; null shows none.</summary>
    Rect? Backdrop = null,
    /// <summary>Radius of the blur laid over the backdrop, in export pixels.</summary>
    double BackdropBlur = 1,
    /// <summary>How much of the backdrop is darkened.</summary>
    double BackdropDark = 0,
    /// <summary>Whether the picture comes from the webcam.</summary>
    bool Webcam = false,
    bool Inputs = false,
    /// <summary>The look to keep at export, or null to leave the picture as it was shot.</summary>
    WebcamLook? Look = null,
    bool Captions = false);
