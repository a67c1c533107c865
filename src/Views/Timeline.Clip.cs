/*
 * Holds the value types the timeline control works with: Clip for a clip to draw, ClipFilm pairing
 * a time span with a Filmstrip, DropTarget for where a drop lands, and LayerClip for a picture
 * laid over a track. Each positional parameter is re-declared as an explicit property that takes
 * the constructor value. Properties with init can be replaced in a with expression. Get-only ones
 * keep the value they were constructed with.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Garmeza.Gui;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// <summary>One clip to draw.</summary>
    public readonly record struct Clip(double In, double Out, double Speed = 1, PixelRect? Window = null, double Fade = 0, double At = 0, double[]? Levels = null, double FadeIn = 0, double FadeOut = 0, string? Picture = null, double Opacity = 1, Rect? Place = null, PixelRect[]? Hidden = null, bool Sound = false, bool Silent = false, int Lane = -1, int Id = 0, int Link = 0, int Turns = 0,
        (double At, Rect? Place)[]? Shaped = null,
        bool Backdrop = false, string? Words = null,
        (double At, bool On)[]? Backdrops = null,
        TextStyle? Text = null, InkDrawing? Ink = null)
    {
        /// <summary>
        /// In and Out bound the span of input used. Length divides that span by Speed, so In 2, Out
        /// 8 and Speed 2 give 3 seconds on the output. A Speed of zero makes the double division
        /// give infinity or NaN rather than throw.
        /// </summary>
        public double In { get; init; } = In;

        public double Out { get; init; } = Out;

        /// <summary>How many seconds the input covers in one second of output.</summary>
        public double Speed { get; } = Speed;

        public PixelRect? Window { get; init; } = Window;

        public double Fade { get; init; } = Fade;

        /// <summary>
        /// At, FadeOut, Silent, Id, Link, Turns and every later member are get-only, so a with
        /// expression cannot change them.
        /// </summary>
        public double At { get; } = At;

        public double[]? Levels { get; init; } = Levels;

        public double FadeIn { get; init; } = FadeIn;

        public double FadeOut { get; } = FadeOut;

        public string? Picture { get; init; } = Picture;

        public double Opacity { get; init; } = Opacity;

        public Rect? Place { get; init; } = Place;

        public PixelRect[]? Hidden { get; init; } = Hidden;

        public bool Sound { get; init; } = Sound;

        public bool Silent { get; } = Silent;

        public int Lane { get; init; } = Lane;

        public int Id { get; } = Id;

        public int Link { get; } = Link;

        public int Turns { get; } = Turns;

        public (double At, Rect? Place)[]? Shaped { get; } = Shaped;

        public bool Backdrop { get; } = Backdrop;

        public string? Words { get; } = Words;

        public (double At, bool On)[]? Backdrops { get; } = Backdrops;

        public TextStyle? Text { get; } = Text;

        public InkDrawing? Ink { get; } = Ink;

        /// <summary>
        /// Levels is indexed by lane. A null array or an out-of-range lane, negative included,
        /// falls back to 1. With Levels [0.5, 0.8], lane 1 gives 0.8 and lane 2 gives 1.
        /// </summary>
        public double LevelOf(int lane) =>
            Levels != null && lane >= 0 && lane < Levels.Length ? Levels[lane] : 1;

        /// <summary>How long the clip is on the output.</summary>
        public double Length => (Out - In) / Speed;
    }

    public sealed record ClipFilm(double From, double To, Filmstrip Film);

    /// <summary>
    /// All five members are get-only, so a with expression cannot change any of them.
    /// </summary>
    public readonly record struct DropTarget(int Track, bool Fresh, int Before, double At, bool Free)
    {
        public int Track { get; } = Track;

        public bool Fresh { get; } = Fresh;

        public int Before { get; } = Before;

        public double At { get; } = At;

        public bool Free { get; } = Free;
    }

    public readonly partial record struct LayerClip(int Track, double At, double Length, string Picture, double X = .25, double Y = .25, double Width = .5, double Height = .5, double Opacity = 1, double FadeIn = 0, double FadeOut = 0, double In = 0, double Speed = 1, double[]? Levels = null, PixelRect[]? Hidden = null, bool Sound = false, Rect? Part = null, int Turns = 0, Rect? Backdrop = null, string? Words = null,
        TextStyle? Text = null,
        InkDrawing? Ink = null)
    {
        /// <summary>
        /// By default the box spans .25 to .75 on both axes, half the width and height. Part,
        /// Turns, Backdrop, Words, Text and Ink are not re-declared, so they keep the record's
        /// generated properties.
        /// </summary>
        public int Track { get; } = Track;

        public double At { get; } = At;

        public double Length { get; } = Length;

        public string Picture { get; } = Picture;

        public double X { get; } = X;

        public double Y { get; } = Y;

        public double Width { get; } = Width;

        public double Height { get; } = Height;

        public double Opacity { get; } = Opacity;

        public double FadeIn { get; } = FadeIn;

        public double FadeOut { get; } = FadeOut;

        public double In { get; } = In;

        public double Speed { get; } = Speed;

        public double[]? Levels { get; } = Levels;

        public PixelRect[]? Hidden { get; } = Hidden;

        public bool Sound { get; } = Sound;
    }
}
