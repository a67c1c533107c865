/*
 * Holds a snapshot of an edited cut as an immutable record and decides whether two snapshots
 * differ in anything an export would show. SameAs chains every field check with &&, so it stops at
 * the first difference. Clip arrays and extra tracks go through SamePieces pair by pair. The keyed
 * maps go through the Same* helpers, which treat a missing map as empty. Clip times and fades
 * match within 0.0005, places within 0.001 and caption offsets within 0.0001, while enums, flags
 * and most strings must be equal.
 */
namespace Garmeza.Gui.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

//Everything an export of the cut depends on: the clips with their cuts,
//fades and turns, whether any of them are muted, and what the webcam
//picture-in-picture, the captions and the input overlays look like across
//those clips. SameAs compares two of them field by field, with small
//tolerances, so the editor can tell that a change of one field is not a
//change of all of them.
public sealed record CutState(
    Timeline.Clip[] Pieces,
    double FadeOut,
    bool[] Muted)
{
    /// <summary>
    /// Declaring FadeOut again replaces the property the positional parameter would get with a
    /// get-only one, so a with expression cannot set it and the value comes only from the
    /// constructor.
    /// </summary>
    public double FadeOut { get; } = FadeOut;
    /// <summary>
    /// Lines and Under each hold more tracks of clips. SameLines compares them by their Added flag,
    /// mute flags and clips, and counts a missing array as empty.
    /// </summary>
    public Timeline.LineState[] Lines { get; init; }
    public Timeline.LineState[] Under { get; init; }
    public int MainId { get; init; }                             //the video recorded at the start
    public (double At, double Out)[] Inputs { get; init; }                                      //the stretches the editor grouped the recorded input events into
    public string InputsOwn { get; init; }
    public Timeline.ShownOn InputsShown { get; init; }
    public IReadOnlyDictionary<double, Timeline.PressesPlace> InputsShaped { get; init; }   //where each stretch's caption ended up after you moved it
    public IReadOnlyDictionary<double, Rect> WebcamShaped { get; init; }    //the picture-in-picture's place as the editor drew it
    public (double At, double Out)[] Webcam { get; init; }                                      //the stretches the picture-in-picture shows as (start, stop) pairs
    public Timeline.ShownOn WebcamShown { get; init; }
    public Timeline.WebcamStyle WebcamOwn { get; init; }
    public (double At, double Out)[] Captions { get; init; }                                   //the stretches the editor cut the recorded words into
    public string CaptionsOwn { get; init; }
    public Timeline.ShownOn CaptionsShown { get; init; }
    public IReadOnlyDictionary<double, Timeline.SaidPlace> CaptionsShaped { get; init; }     //where each stretch's caption ended up after you moved it
    public ((long At, Timeline.SaidLine Words)[], long[])? Said { get; init; }
    public double Shape { get; init; }
    public double Cropped { get; init; }
    public double BackdropBlur { get; init; } = 0.5;            //how strongly the media behind the window is blurred
    public double BackdropDark { get; init; } = 0.25;           //and how deep the darkening over that blur goes
    public int Portrait { get; init; }

    /// <summary>
    /// Muted is compared before Pieces, so by the time SamePieces runs both states have the same
    /// number of mute flags, and Muted.Length gives the lane count for both. Pieces must be
    /// non-null on both sides, since SamePieces reads its Length.
    /// </summary>
    public bool SameAs(CutState other) =>
        Timeline.SameParts(Inputs, other.Inputs)
        && string.Equals(InputsOwn, other.InputsOwn, StringComparison.Ordinal)
        && InputsShown == other.InputsShown
        && SameShaped(InputsShaped, other.InputsShaped)
        && SameWebcam(WebcamShaped, other.WebcamShaped)
        && Timeline.SameParts(Webcam, other.Webcam)
        && WebcamShown == other.WebcamShown
        && WebcamOwn == other.WebcamOwn
        && Timeline.SameParts(Captions, other.Captions)
        && string.Equals(CaptionsOwn, other.CaptionsOwn, StringComparison.Ordinal)
        && CaptionsShown == other.CaptionsShown
        && SameSaid(CaptionsShaped, other.CaptionsShaped)
        && Timeline.SameSaid(Said, other.Said)
        && SameLines(Lines, other.Lines)
        && SameLines(Under, other.Under)
        && Math.Abs(Shape - other.Shape) < 1e-9
        && Math.Abs(Cropped - other.Cropped) < 1e-9
        && Math.Abs(BackdropBlur - other.BackdropBlur) < 1e-6
        && Math.Abs(BackdropDark - other.BackdropDark) < 1e-6
        && Portrait == other.Portrait
        && Math.Abs(FadeOut - other.FadeOut) < 0.0005
        && Muted.AsSpan().SequenceEqual(other.Muted)
        && SamePieces(Pieces, other.Pieces, Muted.Length);

    /// <summary>
    /// Lengths are checked first because Zip stops at the shorter array, and extra clips would
    /// otherwise go unseen. For example, an In of 1.0000 and one of 1.0004 count as the same, but
    /// 1.0006 does not.
    /// </summary>
    private static bool SamePieces(Timeline.Clip[] one, Timeline.Clip[] two, int lanes) =>
        one.Length == two.Length && one.Zip(two).All(pair =>
        {
            var (a, b) = pair;
            // Link only counts as set or unset, so two clips linked under different nonzero ids
            // still match. Picture ignores letter case but Words does not, and a null Hidden
            // matches an empty one. A level is checked for each lane below lanes, so with three
            // mute flags LevelOf is read for lanes 0, 1 and 2.
            return Math.Abs(a.In - b.In) < 0.0005
                && Math.Abs(a.Out - b.Out) < 0.0005
                && Math.Abs(a.At - b.At) < 0.0005
                && Math.Abs(a.Speed - b.Speed) < 1e-9
                && Math.Abs(a.Fade - b.Fade) < 0.0005
                && Math.Abs(a.FadeIn - b.FadeIn) < 0.0005
                && Math.Abs(a.FadeOut - b.FadeOut) < 0.0005
                && Math.Abs(a.Opacity - b.Opacity) < 0.001
                && SamePlace(a.Place, b.Place)
                && a.Window == b.Window
                && (a.Hidden ?? Array.Empty<PixelRect>()).AsSpan().SequenceEqual(b.Hidden ?? Array.Empty<PixelRect>())
                && a.Sound == b.Sound
                && a.Silent == b.Silent
                && a.Lane == b.Lane
                && (a.Link != 0) == (b.Link != 0)
                && a.Turns == b.Turns
                && a.Backdrop == b.Backdrop
                && SameBackdrops(a.Backdrops, b.Backdrops)
                && string.Equals(a.Picture, b.Picture, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Words, b.Words, StringComparison.Ordinal)
                && Nullable.Equals(a.Text, b.Text)
                && (a.Ink is null ? b.Ink is null : a.Ink.SameAs(b.Ink))
                && SameShapedPlaces(a.Shaped, b.Shaped)
                && Enumerable.Range(0, lanes).All(lane => Math.Abs(a.LevelOf(lane) - b.LevelOf(lane)) < 0.0005);
        });

    /// <summary>
    /// A null place only matches null, and two places match when each of X, Y, Width and Height is
    /// within 0.001.
    /// </summary>
    private static bool SamePlace(Rect? one, Rect? two)
    {
        if (one is not Rect a)
            return two is null;
        return two is Rect b
            && Math.Abs(a.X - b.X) < 0.001
            && Math.Abs(a.Y - b.Y) < 0.001
            && Math.Abs(a.Width - b.Width) < 0.001
            && Math.Abs(a.Height - b.Height) < 0.001;
    }

    /// <summary>
    /// Compares the per-time place lists as maps. Two lists that are null or empty match at once.
    /// Otherwise each list is reduced to its last place for each time, and the two maps must hold
    /// exactly the same times with matching places. For example, [(2, A), (2, B)] and [(2, B)]
    /// match, because the first becomes {2: B}.
    /// </summary>
    private static bool SameShapedPlaces((double, Rect?)[] one, (double, Rect?)[] two)
    {
        if ((one == null || one.Length == 0) && (two == null || two.Length == 0))
            return true;
        var a = LastAt(one);
        var b = LastAt(two);
        return a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out var place) && SamePlace(pair.Value, place));

        // GroupBy keeps each group's entries in array order, so Last gives the latest entry for
        // that time.
        static Dictionary<double, Rect?> LastAt((double, Rect?)[] pairs) =>
            (pairs ?? Array.Empty<(double, Rect?)>())
                .GroupBy(pair => pair.Item1)
                .ToDictionary(group => group.Key, group => group.Last().Item2);
    }

    /// <summary>
    /// Works like SameShapedPlaces, except that each time maps to an on/off flag that must be
    /// equal.
    /// </summary>
    private static bool SameBackdrops((double, bool)[] one, (double, bool)[] two)
    {
        if ((one == null || one.Length == 0) && (two == null || two.Length == 0))
            return true;
        var a = LastAt(one);
        var b = LastAt(two);
        return a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out var on) && pair.Value == on);

        static Dictionary<double, bool> LastAt((double, bool)[] pairs) =>
            (pairs ?? Array.Empty<(double, bool)>())
                .GroupBy(pair => pair.Item1)
                .ToDictionary(group => group.Key, group => group.Last().Item2);
    }

    /// <summary>
    /// The lane count is the larger of the two mute arrays. The mute arrays are already equal by
    /// then, so both give the same count.
    /// </summary>
    private static bool SameLines(Timeline.LineState[] one, Timeline.LineState[] two)
    {
        var a = one ?? Array.Empty<Timeline.LineState>();
        var b = two ?? Array.Empty<Timeline.LineState>();
        return a.Length == b.Length && a.Zip(b).All(pair =>
            pair.First.Added == pair.Second.Added
            && pair.First.Muted.AsSpan().SequenceEqual(pair.Second.Muted)
            && SamePieces(pair.First.Pieces, pair.Second.Pieces, Math.Max(pair.First.Muted.Length, pair.Second.Muted.Length)));
    }

    /// <summary>
    /// Equal counts, together with every key of a being found in b, mean both maps hold the same
    /// times, matched exactly. Left and Bottom must be within 0.0001, and Pitch must be absent on
    /// both sides or within 0.0001 on both.
    /// </summary>
    private static bool SameShaped(IReadOnlyDictionary<double, Timeline.PressesPlace> one, IReadOnlyDictionary<double, Timeline.PressesPlace> two)
    {
        var a = one ?? new Dictionary<double, Timeline.PressesPlace>();
        var b = two ?? new Dictionary<double, Timeline.PressesPlace>();
        return a.Count == b.Count && a.All(pair =>
            b.TryGetValue(pair.Key, out var place)
            && Near(pair.Value.Left, place.Left)
            && Near(pair.Value.Bottom, place.Bottom)
            && (pair.Value.Pitch is double mine ? place.Pitch is double theirs && Near(mine, theirs) : place.Pitch is null));

        static bool Near(double a, double b) => Math.Abs(a - b) < 0.0001;
    }

    /// <summary>
    /// Follows SameShaped, with Scale in place of Pitch.
    /// </summary>
    private static bool SameSaid(IReadOnlyDictionary<double, Timeline.SaidPlace> one, IReadOnlyDictionary<double, Timeline.SaidPlace> two)
    {
        var a = one ?? new Dictionary<double, Timeline.SaidPlace>();
        var b = two ?? new Dictionary<double, Timeline.SaidPlace>();
        return a.Count == b.Count && a.All(pair =>
            b.TryGetValue(pair.Key, out var place)
            && Near(pair.Value.Left, place.Left)
            && Near(pair.Value.Bottom, place.Bottom)
            && (pair.Value.Scale is double mine ? place.Scale is double theirs && Near(mine, theirs) : place.Scale is null));

        static bool Near(double a, double b) => Math.Abs(a - b) < 0.0001;
    }

    /// <summary>
    /// Each time must map to places that SamePlace accepts.
    /// </summary>
    private static bool SameWebcam(IReadOnlyDictionary<double, Rect> one, IReadOnlyDictionary<double, Rect> two)
    {
        var a = one ?? new Dictionary<double, Rect>();
        var b = two ?? new Dictionary<double, Rect>();
        return a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out var place) && SamePlace(pair.Value, place));
    }
}
