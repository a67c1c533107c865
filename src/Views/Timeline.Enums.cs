using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// <summary>
    /// Which step a layer row offers; None is the default value of the enum, so an unset field
    /// means no step.
    /// </summary>
    public enum RowStep { None, TrimStart, TrimEnd, Split, Delete }

    /// <summary>What to do with a layer's picture: just fit it to the shot,
    /// fill the shot and crop, or put its inset back.</summary>
    public enum LayerSize { Fit, Fill, Reset }

    /// <summary>How the picture in a frame sits on the shot: fill the frame and trim
    /// what hangs past it, just fit it, or fit it over the same picture blurred to
    /// fill the frame.</summary>
    public enum FrameLook { Fill, Fit, FitOverBlur }

    /// <summary>
    /// Which button in a layer's head a point lands on; None is the result when no button is hit.
    /// </summary>
    enum HeadKey { None, Fold, Hide, Mute, Solo, Gear }

    /// <summary>
    /// Which edge a snap is measured from when a clip is dragged.
    /// </summary>
    enum SnapFor { Start, End, Body, Stretch }

    /// <summary>
    /// The pointer drag in progress; None is the default, so a new control starts idle.
    /// </summary>
    enum Dragging
    {
        None,
        Scrub,
        Level,
        View,
        ViewStart,
        ViewEnd,
        Blade,
        TrimStart,
        TrimEnd,
        MaybeMove,
        Move,
        Slip,
        FadeIn,
        FadeOut,
        StretchStart,
        StretchEnd,
        Opacity,
        Fold,
        Head,
        AddTrack,
        Track,
        InputsStart,
        InputsEnd,
        InputsPick,
        WebcamStart,
        WebcamEnd,
        WebcamPick,
        CaptionsStart,
        CaptionsEnd,
        CaptionsPick,
        CaptionsMove,
        RangeStart,
        RangeEnd,
        RangeDraw,
        RulerWait,
    }
}
