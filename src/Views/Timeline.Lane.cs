/*
 * Holds the value types that the timeline control uses to describe placed clips, shown pictures,
 * per-display visibility and line state, plus a private store of audio peak spans for each lane.
 * LayerClip and LaidShown both count an item as playing when it has no picture or path, and both
 * give a lane's level, falling back to 1. Lane keeps peak spans in a list: SpanAt looks up the
 * span for a source time, and Measure must be called again after Spans change so that Loudest
 * stays current.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    public readonly partial record struct LayerClip
    {
        /// <summary>
        /// The timeline time where the clip stops: At 2 plus Length 3 gives 5.
        /// </summary>
        public double End => At + Length;
        /// <summary>
        /// Plays is true exactly when Picture is null.
        /// </summary>
        public bool Plays => Picture == null;

        /// <summary>Last to stand in the moment, in source time.</summary>
        public double Out => In + Length * Speed;

        /// <summary>One lane's level, or 1 where the clip has none for it.</summary>
        public double LevelOf(int lane) => Levels is { } a && lane >= 0 && lane < a.Length ? a[lane] : 1;
    }

    public readonly record struct LaidShown(object Key, string Path, double Opacity, double X, double Y, double Width, double Height, double Source, double Speed, double Sound, double[] Levels, PixelRect[] Hidden = null, Rect? Part = null, int Turns = 0, Rect? Backdrop = null)
    {
        public object Key { get; } = Key;
        public string Path { get; } = Path;
        public double Opacity { get; } = Opacity;
        /// <summary>
        /// Only the position, size and Part have init setters, so a copy can be moved or cropped
        /// with a with-expression while the other values stay fixed.
        /// </summary>
        public double X { get; init; } = X;
        public double Y { get; init; } = Y;
        public double Width { get; init; } = Width;
        public double Height { get; init; } = Height;
        public double Source { get; } = Source;
        public double Speed { get; } = Speed;
        public double Sound { get; } = Sound;
        public double[] Levels { get; } = Levels;
        public PixelRect[] Hidden { get; } = Hidden;
        public Rect? Part { get; init; } = Part;
        public int Turns { get; } = Turns;
        public Rect? Backdrop { get; } = Backdrop;

        public bool Plays => Path == null;

        /// <summary>
        /// A missing Levels array or an out-of-range lane gives 1: with Levels {0.5}, lane 0 gives
        /// 0.5 and lane 3 gives 1.
        /// </summary>
        public double LevelOf(int lane) => Levels is { } a && lane >= 0 && lane < a.Length ? a[lane] : 1;
    }

    /// <summary>Which displays a shown item is on.</summary>
    public readonly record struct ShownOn(bool? Landscape, bool? Portrait)
    {
        public static ShownOn Everywhere => new(true, true);

        public bool? On(bool portrait) => portrait ? Portrait : Landscape;

        /// <summary>
        /// Returns a copy with only the chosen orientation's flag replaced.
        /// </summary>
        public ShownOn With(bool portrait, bool? shown) => portrait ? this with { Portrait = shown } : this with { Landscape = shown };
    }

    public sealed record LineState(Clip[] Pieces, bool[] Muted, bool Added = false)
    {
        public bool Added { get; } = Added;

        public int Id { get; init; }

        public bool Captions { get; init; }
    }

    private sealed class Lane
    {
        public string Said;

        public string Name = "";

        public readonly List<(double Start, double Length, float[] Peaks)> Spans = new();

        public float Loudest = 1f;

        public (double Start, double Length, float[] Peaks)? SpanAt(double source)
        {
            // Walks backwards, so the last span that starts at or before the time is the one
            // checked, and earlier spans are never consulted.
            for (int i = Spans.Count - 1; i >= 0; i--)
            {
                var span = Spans[i];
                if (source >= span.Start - 0.0005)
                {
                    // With Start 2 and Length 3, a time of 5.0004 still returns the span, but
                    // 5.001 gives null even if an earlier span covers it. A span with no peaks
                    // also gives null.
                    if (source > span.Start + span.Length + 0.0005 || span.Peaks.Length == 0)
                        return null;
                    return span;
                }
            }
            return null;
        }

        public void Measure()
        {
            // The 0.05 floor keeps Loudest at 0.05 or more when there are no spans or every peak
            // is quieter.
            float loudest = 0.05f;
            foreach (var span in Spans)
                foreach (float peak in span.Peaks)
                    loudest = Math.Max(loudest, peak);
            Loudest = loudest;
        }
    }

    private sealed partial record FilmPlace(double Origin, double In, double Out, double Speed, double Clip)
    {
        public double Origin { get; } = Origin;
        public double In { get; } = In;
        public double Out { get; } = Out;
        public double Speed { get; } = Speed;
        public double Clip { get; } = Clip;
    }
}
