using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Saving a clip as a file.
/// </summary>
public sealed partial class ExportCard : ModalCard
{
    internal static CheckBox Toggle(string name, bool on, Action<bool> changed)
    {
        var box = new CheckBox
        {
            Content = Language.Of(name),
            IsChecked = on,
        };
        // The box is read again inside the handler, so the callback gets the state after the
        // change; an unset box counts as off.
        box.IsCheckedChanged += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    private void SetWithWebcam(bool on) => _withWebcam = on;

    private void SetWithPresses(bool on) => _withPresses = on;

    private void NameChanged(object sender, TextChangedEventArgs e) => CheckName();

    /// <summary>Sends a notice about the export; one that cannot be sent is let go.</summary>
    private async Task Notify(string what)
    {
        // A failed notice must not stop or fail the export, so any exception from the send is
        // dropped here.
        try
        {
            await _source.Send("EXPORT_NOTICE", what);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// One place as offered for a save: what it is called, what is said for it,
    /// its icon and the limits it holds the file to.
    /// </summary>
    private sealed record Target(
        string Name,
        IReadOnlyList<string> Said,
        long Bytes,
        Control Icon,
        string? Ceiling = null,
        int MaxHeight = 0,
        int MaxFps = 0,
        int MaxSeconds = 0,
        PixelSize Frame = default,
        bool TooSmall = false,
        bool Original = false,
        Place? Tier = null,
        bool KeepsHdr = false,
        bool Aac = false);

    /// <summary>
    /// One place a clip can land, with the limits its host holds it to.
    /// </summary>
    /// <param name="Name">What the place is called.</param>
    /// <param name="Bytes">
    /// How small the file gets, or zero to keep what went in.
    /// </param>
    /// <param name="Mark">What stands for it on the dot itself.</param>
    /// <param name="Ceiling">The video codec the place accepts.</param>
    /// <param name="MaxHeight">The tallest the place accepts, or none to leave it as it comes.</param>
    /// <param name="MaxFps">The fastest it plays back, or none to leave it as it comes.</param>
    /// <param name="MaxSeconds">How long the place accepts, or none to leave the clip's length.</param>
    /// <param name="LowerHeightAfter">
    /// The length in seconds past which the place asks for a smaller picture. Zero
    /// where it never does.
    /// </param>
    /// <param name="LowerHeight">The height past that length.</param>
    /// <param name="MarkSize">How large the mark is drawn.</param>
    public sealed record Place(
        string Name,
        long Bytes,
        string Mark,
        double MarkSize,
        string Ceiling = "h264",
        int MaxHeight = 0,
        int MaxFps = 0,
        int MaxSeconds = 0,
        int LowerHeightAfter = 0,
        int LowerHeight = 0,
        PixelSize Frame = default,
        int MaxWidth = 0,
        string? Family = null,
        string? Tier = null,
        bool Original = false,
        bool KeepsHdr = false,
        bool Aac = false)
    {
        /// <summary>
        /// Whether this place sends a picture shaped to fit a particular frame
        /// rather than the clip's own shape.
        /// </summary>
        public bool Framed => Frame.Width > 0 && Frame.Height > 0;

        /// <summary>
        /// The limits the place holds a clip to, as short lines: portrait for a framed
        /// place, else its height and frame rate, else its size unless it keeps the original.
        /// </summary>
        public IReadOnlyList<string> Rules
        {
            get
            {
                // A framed place shows just the one portrait line, whatever height, rate or size
                // it also carries.
                if (Framed)
                {
                    return [Language.Of("Portrait")];
                }

                var rules = new List<string>();
                if (MaxHeight > 0)
                {
                    rules.Add(Tall(MaxHeight));
                }

                if (MaxFps > 0)
                {
                    rules.Add(Rate(MaxFps));
                }

                // The size is shown only when no height or rate line was added, and never for a
                // place that keeps the original, so the list is empty only for such a place with
                // no other limits.
                if (rules.Count == 0 && !Original)
                {
                    rules.Add(SizeOf(Bytes));
                }

                return rules;
            }
        }

        /// <summary>
        /// The height to save a clip of this length at: the full ceiling until
        /// LowerHeightAfter, then the lower one past it, and no taller than
        /// MaxWidth allows for a picture of the given shape.
        /// </summary>
        public int HeightFor(double seconds, int width = 0, int height = 0)
        {
            // Past LowerHeightAfter seconds the lower height applies; a zero LowerHeightAfter
            // keeps MaxHeight for any length, so a place with neither set gives zero, meaning no
            // height limit.
            int asked = LowerHeightAfter > 0 && seconds > LowerHeightAfter ? LowerHeight : MaxHeight;
            // The width cap only matters when a width over MaxWidth and a real height are given; a
            // zero width or height skips it and keeps the asked height.
            if (MaxWidth <= 0 || width <= MaxWidth || height <= 0)
            {
                return asked;
            }

            int cut = ExportCard.TallestFor(MaxWidth, width, height);
            // An asked height of zero means no ceiling, so the width-derived height stands alone;
            // otherwise the smaller of the two wins, so neither limit is broken.
            return asked <= 0 ? cut : Math.Min(asked, cut);
        }

        /// <summary>Whether the place sets no limit on height, width, frame rate or length.</summary>
        public bool Unrestricted => MaxHeight == 0 && MaxWidth == 0 && MaxFps == 0 && MaxSeconds == 0;
    }

    /// <summary>
    /// What a picked place means for the picture and the rates it is saved at.
    /// </summary>
    public readonly record struct Fit(int Width, int Height, int Fps, int VideoKbps, int AudioKbps);

    /// <summary>
    /// Where a portrait frame is aimed on the picture, set before the picture is taken.
    /// </summary>
    public sealed partial class Framing : Control
    {
        /// <summary>The picture the frame is aimed on.</summary>
        private Bitmap? _still;

        /// <summary>
        /// Whether the picture is shown whole or blurred out to fill the frame.
        /// </summary>
        private bool _whole;

        private bool _blurred;

        /// <summary>
        /// The size of the picture being framed.
        /// </summary>
        public PixelSize Source { get; init; }

        /// <summary>
        /// The size of the frame the picture is shaped to fit.
        /// </summary>
        public PixelSize Frame { get; init; }

        /// <summary>
        /// The picture the frame is aimed on.
        /// </summary>
        public Bitmap? Still { set { _still = value; InvalidateVisual(); } }

        /// <summary>
        /// Whether the picture is shown whole or blurred out to fill the frame.
        /// </summary>
        public bool Whole { get => _whole; set { _whole = value; InvalidateVisual(); } }

        /// <summary>
        /// Each of these setters redraws at once, so a change shows without any further call.
        /// </summary>
        public bool Blurred { set { _blurred = value; InvalidateVisual(); } }

        /// <summary>
        /// Clamped to 0 through 1 at init, so a value such as 1.5 is held as 1.
        /// </summary>
        public double Along { get => _focusX; init => _focusX = Math.Clamp(value, 0, 1); }

        public double Down { get => _focusY; init => _focusY = Math.Clamp(value, 0, 1); }

        /// <summary>
        /// Clamped at init to 1 through 4, so the picture is never shown smaller than its fitted
        /// size nor more than four times it.
        /// </summary>
        public double Zoom { get => _zoom; init => _zoom = Math.Clamp(value, 1, 4); }

        /// <summary>
        /// Raised when the user moves the aim of the frame.
        /// </summary>
        public event Action? Aimed;
    }
}
