using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace Garmeza.Gui.Views;

/// <summary>
/// The edits applied to a picture: quarter turns, flips, crop and its aspect, tilt,
/// the retouched regions, exposure, and the colour look.
/// </summary>
public sealed record PictureEditState
{
    public PictureEditState(int Turns, bool Flip, bool FlipDown, PixelRect Crop, double Aspect, double Tilt,
        PixelRect[] Regions, double Exposure, PictureLook Look)
    {
        this.Turns = Turns;
        this.Flip = Flip;
        this.FlipDown = FlipDown;
        this.Crop = Crop;
        this.Aspect = Aspect;
        this.Tilt = Tilt;
        this.Regions = Regions;
        this.Exposure = Exposure;
        this.Look = Look;
    }

    public int Turns { get; }
    public bool Flip { get; }
    public bool FlipDown { get; }
    /// <summary>
    /// Only crop, aspect, regions and look can be replaced through a with-copy; the rest are set
    /// once by the constructor.
    /// </summary>
    public PixelRect Crop { get; init; }
    public double Aspect { get; init; }
    public double Tilt { get; }
    /// <summary>
    /// The record's generated equality compares this array by reference, which is why SameAs
    /// exists.
    /// </summary>
    public PixelRect[] Regions { get; init; }
    public double Exposure { get; }
    public PictureLook Look { get; init; }

    // compares the regions by content, which the record's own equality does not
    public bool SameAs(PictureEditState other) =>
        Turns == other.Turns && Flip == other.Flip && FlipDown == other.FlipDown
        && Crop == other.Crop && Aspect == other.Aspect && Tilt == other.Tilt
        && Exposure == other.Exposure
        && Regions.AsSpan().SequenceEqual(other.Regions)
        && Look.Same(other.Look);

    /// <summary>
    /// Each read builds a new state with no turns, no crop, no regions and an empty look.
    /// </summary>
    public static PictureEditState Blank =>
        new(0, false, false, default, 0, 0, Array.Empty<PixelRect>(), 0, new PictureLook());

    // true when the state leaves a picture of this size untouched
    public bool Nothing(PixelSize whole)
    {
        // Crop counts as untouched either when unset or when it covers the whole picture, e.g.
        // 0,0,1920,1080 for a 1920×1080 size.
        if (Turns == 0 && !Flip && !FlipDown && Tilt == 0 && Exposure == 0 && Regions.Length == 0 && Look.None)
            return Crop == default || Crop == new PixelRect(0, 0, whole.Width, whole.Height);
        return false;
    }
}

/// <summary>
/// A kept picture edit: the current state, its undo and redo history, and the original it applies to.
/// </summary>
public sealed record KeptPictureEdit
{
    public KeptPictureEdit(PictureEditState Now, IReadOnlyList<PictureEditState> Back,
        IReadOnlyList<PictureEditState> Forward, string Original)
    {
        this.Now = Now;
        this.Back = Back;
        this.Forward = Forward;
        this.Original = Original;
        // Both stamps start at the same moment; Then refreshes Saved, while Kept carries over
        // unchanged.
        Saved = DateTime.UtcNow;
        Kept = DateTime.UtcNow;
    }

    public PictureEditState Now { get; init; }
    /// <summary>
    /// Oldest step comes first. Then keeps the newest 64: with 64 steps held, the appended 65th
    /// makes Skip drop the first one.
    /// </summary>
    public IReadOnlyList<PictureEditState> Back { get; init; }
    public IReadOnlyList<PictureEditState> Forward { get; init; }
    public string Original { get; }
    public DateTime Saved { get; init; }
    public DateTime Kept { get; init; }

    // moves to a new state: the current one joins the undo history (at most 64 steps), redo is cleared
    public KeptPictureEdit Then(PictureEditState now) =>
        this with
        {
            Now = now,
            Back = Back.Append(Now).Skip(Math.Max(0, Back.Count + 1 - 64)).ToList(),
            Forward = Array.Empty<PictureEditState>(),
            Saved = DateTime.UtcNow,
        };
}
