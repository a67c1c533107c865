/*
 * Draws the webcam row and the gear tags on row blocks, finds which gear lies under a point, and
 * handles a press on a gear. It also holds the colour and step constants and the Piece and Line
 * models. DrawWebcamRow clears _webcamGear on each pass and stores the tag rectangle that
 * DrawGearTag returns. GearAt tests the point against that rectangle, and PressGear then picks the
 * matching row and raises its settings event. Piece and Line each take their Id from their own
 * static counter, which Past can move forward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    void DrawWebcamRow(DrawingContext context)
    {
        // Cleared first so that GearAt finds no webcam gear when the row is absent, scrolled away,
        // or has no block wide enough for a tag.
        _webcamGear = null;
        if (!HasWebcamRow) return;
        Rect row = WebcamRect;
        // Nothing is drawn when the row ends above y = 22 or starts below 22 + RowsShown.
        if (row.Bottom < 22 || row.Y > 22 + RowsShown) return;
        Color ink = Ink;
        using (context.PushClip(row))
        using (context.PushOpacity(_webcamLine.Hidden ? 0.4 : 1))
        {
            double end = ContentEnd;
            // Each part's span comes from _webcamParts.Of, bounded by ContentEnd, and X turns it
            // into pixels.
            for (int part = 0; part < _webcamParts.Count; part++)
            {
                (double from, double to) = _webcamParts.Of(part, end);
                double left = X(from);
                double right = X(to);
                // Parts lying wholly outside the row, allowing 2 px of slack, are skipped. So are
                // slivers under half a pixel: left 100.2 and right 100.5 give a width of 0.3,
                // which is skipped.
                if (right < row.X - 2 || left > row.Right + 2 || right - left < 0.5) continue;
                bool picked = WebcamPicked && part == _webcamPart;
                if (_webcamLine.Folded)
                {
                    // A folded row shows a thin bar inset 3 px at the top and bottom and at least
                    // 1 px wide. It has no gear tag.
                    Rect bar = new Rect(left, row.Y, Math.Max(right - left, 1), row.Height).Deflate(new Thickness(0, 3));
                    context.DrawRectangle(picked ? Palette.Accent : new SolidColorBrush(WebcamColour, 0.6), null, new RoundedRect(bar, 3));
                }
                else
                {
                    Rect block = new(left, row.Y + 1, Math.Max(right - left, 1), row.Height - 2);
                    context.DrawRectangle(new SolidColorBrush(ink, 0.07), new Pen(new SolidColorBrush(ink, 0.1), 1), new RoundedRect(block, Math.Min(2, block.Width / 2)));
                    // Only the first visible block gets a tag, because _webcamGear is still null
                    // only until one is stored. The tag shows when there is a header column, or
                    // when the pointer is outside and nothing is being dragged.
                    if ((_headerWidth > 0 || !(_pointerIn || _dragging != Dragging.None)) && _webcamGear is null)
                        _webcamGear = DrawGearTag(context, block, row, WebcamName, _gearHover == _webcamLine);
                    // The accent outline sits 1 px inside the block, and its corner radius shrinks
                    // by 1, floored at 0, so it nests inside the block's own corners.
                    if (picked)
                        context.DrawRectangle(null, new Pen(Palette.Accent, 2), new RoundedRect(block.Deflate(1), Math.Max(Math.Min(2, block.Width / 2) - 1, 0)));
                }
            }
        }
    }

    public event Action? InputsSettingsPressed;

    public event Action? WebcamSettingsPressed;

    Line? GearAt(Point point)
    {
        // The rows are checked in the order webcam, inputs, captions, with 1 px of slack around
        // each tag. The y position must also fall on that row, and the first match wins.
        if (_webcamGear is Rect webcam && webcam.Inflate(1).Contains(point) && OnWebcamRow(point.Y)) return _webcamLine;
        if (_inputsGear is Rect inputs && inputs.Inflate(1).Contains(point) && OnInputsRow(point.Y)) return _inputsLine;
        if (_captionsGear is Rect captions && captions.Inflate(1).Contains(point) && OnCaptionsRow(point.Y)) return _captionsLine;
        return null;
    }

    void PressGear(Line line)
    {
        // The row is picked before its event is raised, and the inputs row picks lane 0.
        if (line == _webcamLine)
        {
            PickTheWebcam();
            Raise(() => WebcamSettingsPressed?.Invoke());
            return;
        }
        if (line == _inputsLine)
        {
            PickInputs(0);
            Raise(() => InputsSettingsPressed?.Invoke());
            return;
        }
        if (line == _captionsLine)
        {
            PickTheCaptions();
            Raise(() => CaptionsSettingsPressed?.Invoke());
        }
    }

    string GearTip(Line line)
    {
        // Any line other than the webcam or captions line, including the inputs line, falls back
        // to the overlay label.
        if (line == _webcamLine) return Settings.Language.Of("Webcam settings");
        if (line == _captionsLine) return Settings.Language.Of("Captions style");
        return Settings.Language.Of("Overlay style");
    }

    Rect? DrawGearTag(DrawingContext context, Rect block, Rect row, string text, bool lit)
    {
        // With a header column, nothing is drawn here. The gear is a fixed 16×16 square at x = 4,
        // centred on the row: a row 30 high puts it at row.Y + 7.
        if (_headerWidth > 0) return new Rect(4, row.Y + (row.Height - 16) / 2, 16, 16);
        Typeface face = new(TextElement.GetFontFamily(this));
        // The label's width leaves 30 px of the block for the icon and padding, and the label is
        // trimmed to one line with an ellipsis.
        FormattedText label = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 10, Brushes.White)
        {
            MaxTextWidth = Math.Max(block.Width - 30, 1),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        FormattedText icon = new("\uF00F", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(Icons.Font), 10, Brushes.White);
        // Blocks 40 px wide or narrower get no tag and return null, so GearAt finds nothing for
        // them.
        if (block.Width <= 40) return null;
        double height = Math.Ceiling(Math.Max(label.Height, icon.Height)) + 2;
        // X starts from the later of block.X and row.X, so the tag stays in view when the block
        // begins off the left edge. Width is icon + 4 gap + label + 8 padding: an icon of 9.3 and
        // a label of 40.2 round up to 10 + 4 + 41 + 8 = 63.
        Rect tag = new(
            Math.Round(Math.Max(block.X, row.X) + 5),
            Math.Round(block.Y + (block.Height - height) / 2),
            Math.Ceiling(icon.Width) + 4 + Math.Ceiling(label.Width) + 8,
            height);
        // Clipped to the block so a tag wider than a short block is cut off at the block's edge.
        using (context.PushClip(block))
        {
            // When lit, the tag is dark grey at 0.9 opacity with a faint white edge. Otherwise it
            // is black at 0.65 opacity with no edge.
            context.DrawRectangle(
                new SolidColorBrush(lit ? Color.FromRgb(70, 70, 70) : Colors.Black, lit ? 0.9 : 0.65),
                lit ? new Pen(new SolidColorBrush(Colors.White, 0.35), 1) : null,
                new RoundedRect(tag, 3));
            context.DrawText(icon, new Point(tag.X + 4, tag.Y + (height - icon.Height) / 2));
            context.DrawText(label, new Point(tag.X + 4 + Math.Ceiling(icon.Width) + 4, tag.Y + (height - label.Height) / 2));
        }
        return tag;
    }

    static readonly Color CaptionsColour = Color.FromRgb(232, 176, 58);

    public static FrameLook LookToStart { get; set; } = FrameLook.Fill;

    static readonly Color[] ClipColours =
    [
        Color.FromRgb(118, 160, 222),
        Color.FromRgb(204, 178, 126),
        Color.FromRgb(172, 152, 214),
        Color.FromRgb(108, 186, 180),
        Color.FromRgb(206, 142, 164),
        Color.FromRgb(150, 162, 178),
    ];

    static readonly Color SoundColour = Color.FromRgb(88, 190, 150);

    static readonly Color TextColour = Color.FromRgb(124, 92, 230);

    static readonly IBrush TagGround = new SolidColorBrush(Color.FromRgb(20, 20, 20), 0.92);

    static readonly IPen TagEdge = new Pen(new SolidColorBrush(Colors.White, 0.12), 1);

    static readonly (double, int)[] RoundSteps =
    [
        (0.5, 5), (1, 4), (2, 4), (5, 5), (10, 5), (15, 3), (30, 6),
        (60, 6), (120, 4), (300, 5), (600, 5), (900, 3), (1800, 6), (3600, 6),
    ];

    static readonly Color WebcamColour = Color.FromRgb(47, 184, 170);

    void NotifyRangeChanged() => RangeChanged?.Invoke();

    void NotifyCommitted() => Committed?.Invoke();

    /// <summary>
    /// The first value is scaled for a shape of 1 or more, otherwise the second, and the other
    /// value stays 1. A shape of 2 gives (2, 1), and a shape of 0.5 gives (1, 2).
    /// </summary>
    internal static (double, double) AspectScale(double shape) => shape >= 1 ? (shape, 1) : (1, 1 / shape);

    void NotifyTextOpened() => TextOpened?.Invoke();

    void NotifyInkOpened() => InkOpened?.Invoke();

    static bool HasNoSource(Piece piece) => piece.Picture is null && !piece.Sound;

    /// <summary>
    /// words is a format string whose {0} receives the seconds with one decimal, written with
    /// Settings.Language.Numbers, so 12.34 becomes "12.3".
    /// </summary>
    internal static string WithSeconds(string words, double seconds) =>
        string.Format(CultureInfo.CurrentCulture, words, seconds.ToString("0.0", Settings.Language.Numbers));

    /// <summary>
    /// Unlike Close, this also treats equal infinities as the same, because their difference is NaN
    /// and fails the tolerance test.
    /// </summary>
    internal static bool Same(double a, double b) => a == b || Math.Abs(a - b) < 0.0005;

    /// <summary>
    /// The midpoint must lie in the half-open range [from, to). A line from 1 to 3 has midpoint 2,
    /// so it counts for [2, 4) and not for [0, 2), and it belongs to only one of two ranges that
    /// touch.
    /// </summary>
    internal static bool CentredIn(SaidLine line, double from, double to) =>
        (line.From + line.To) / 2 >= from && (line.From + line.To) / 2 < to;

    internal static bool Close(double a, double b) => Math.Abs(a - b) < 0.0005;

    public readonly record struct SaidPlace(double Left, double Bottom, double? Scale)
    {
        public double Left { get; } = Left;
        public double Bottom { get; } = Bottom;
    }

    readonly record struct SaidChip(double From, double To, string Text, long Id, double Heard, double Speed)
    {
        public double From { get; } = From;
        public double To { get; } = To;
        public string Text { get; } = Text;
        public long Id { get; } = Id;
        public double Heard { get; } = Heard;
        public double Speed { get; } = Speed;
    }

    readonly record struct Hit(Dragging What, int Lane = -1, int Piece = -1, Line? On = null)
    {
        public Dragging What { get; } = What;
        public int Lane { get; } = Lane;
        public int Piece { get; } = Piece;
    }

    sealed class Piece
    {
        public double At;

        public double In;

        public double Out;

        public PixelRect? Window;

        public int Turns;

        public double[]? Levels;

        public double FadeIn;

        public double FadeOut;

        public string? Picture;

        public string? Words;

        public TextStyle? Text;

        public InkDrawing? Ink;

        public Rect? Place;

        public Dictionary<double, Rect?>? Shaped;

        public bool Backdrop;

        public Dictionary<double, bool>? Backdrops;

        public Rect? Arranged;

        public PixelRect[]? Hidden;

        public bool Sound;

        public bool Silent;

        public Piece? Link;

        public double LinkShift;

        public double LinkIn;

        public double LinkOut;

        public Line? Home;

        /// <summary>
        /// Shared by the Id initializer and Copy, each of which adds one before use.
        /// </summary>
        static int _made;

        /// <summary>Past every id laid out, so a piece put back from a saved file gets an id
        /// that says nothing about which one it once was.</summary>
        public static void Past(int id) => _made = Math.Max(_made, id);

        /// <summary>
        /// The source span is divided by Speed: In 2, Out 8 and Speed 2 give a Length of 3, so End
        /// is At + 3.
        /// </summary>
        public double Length => (Out - In) / Speed;

        public double End => At + Length;

        public double LevelOf(int lane)
        {
            // Lane -1 means the piece plays on every lane. A silent piece, or a lane other than
            // the piece's own, gives 0. Missing or out-of-range Levels give 1.
            if (!Silent && (Lane < 0 || lane == Lane))
            {
                double[]? levels = Levels;
                return levels is null || lane < 0 || lane >= levels.Length ? 1 : levels[lane];
            }
            return 0;
        }

        public double[]? HeardLevels(int lanes)
        {
            // An unbound piece that is not silent returns a copy of Levels, or null if there are
            // none. Otherwise the array covers the largest of lanes, Levels.Length and Lane + 1:
            // Lane 1 with 3 lanes and no Levels gives [0, 1, 0].
            if (!Silent && Lane < 0) return Levels?.ToArray();
            return Enumerable.Range(0, Math.Max(Math.Max(lanes, Levels?.Length ?? 0), Lane + 1)).Select(LevelOf).ToArray();
        }

        public void SetLevel(int lane, double level)
        {
            if (lane < 0) return;
            // Negative lanes are ignored. The array grows so that new lanes start at 1 and keep
            // the old values, and the stored level is clamped to the range 0 to 1.
            if (Levels is null || Levels.Length <= lane)
            {
                double[] grown = Enumerable.Repeat(1.0, lane + 1).ToArray();
                Levels?.CopyTo(grown, 0);
                Levels = grown;
            }
            Levels[lane] = Math.Clamp(level, 0, 1);
        }

        public Piece Copy()
        {
            // MemberwiseClone shares Link, Home, Text and Ink with the original. Levels, Hidden
            // and both dictionaries are copied so edits to the copy stay separate, and the copy
            // gets a fresh Id.
            Piece copy = (Piece)MemberwiseClone();
            copy.Id = ++_made;
            copy.Levels = Levels?.ToArray();
            copy.Hidden = Hidden?.ToArray();
            copy.Shaped = Shaped is null ? null : new Dictionary<double, Rect?>(Shaped);
            copy.Backdrops = Backdrops is null ? null : new Dictionary<double, bool>(Backdrops);
            return copy;
        }

        public double Speed = 1;

        /// <summary>How opaque one comes out, 0-1, over its whole length.</summary>
        public double Opacity = 1;

        public int Lane = -1;

        public double LinkSpeed = 1;

        public int Id = ++_made;
    }

    sealed class Line
    {
        public bool Folded;

        public bool Hidden;

        public bool Added;

        public bool Captions;

        static int _made;

        public static void Past(int id) => _made = Math.Max(_made, id);

        /// <summary>
        /// Lanes below zero or past the array read as unmuted. Mute ignores negative lanes and
        /// grows the array with false for new lanes.
        /// </summary>
        public bool IsMuted(int lane) => lane >= 0 && lane < Muted.Length && Muted[lane];

        public void Mute(int lane, bool muted)
        {
            if (lane < 0) return;
            if (Muted.Length <= lane)
            {
                bool[] grown = new bool[lane + 1];
                Muted.CopyTo(grown, 0);
                Muted = grown;
            }
            Muted[lane] = muted;
        }

        public readonly List<Piece> Pieces = [];

        public double Heard = double.NaN;

        public bool[] Muted = [];

        public int Id = ++_made;
    }
}
