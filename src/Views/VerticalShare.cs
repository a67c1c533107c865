using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Garmeza.Gui;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// The vertical Share variant's export plan: the piece at full size, as the layout's
/// own window crop when it has one. Otherwise the whole picture is letterboxed, with a
/// cover of it beneath under a blur. Then come the webcam, the presses and the said
/// line, each its own layer at a fraction of the frame.
public static class VerticalShare
{
    /// The layers in order: the picture, then the webcam, the presses and the said
    /// line where the layout and the choices call for them.
    public static IReadOnlyList<ExportLayer> Layers(
        VerticalLayout layout, double seconds, int width, int height,
        int tracks, ExportLayer? webcam, ExportLayer? presses, WebcamChoices webcamChoices, OverlayChoices pressesChoices,
        // How much of the portrait the webcam fills when it takes its own place.
        double webcamShare = 1,
        ExportLayer? said = null, CaptionsChoices saidChoices = null)
    {
        var plan = new List<ExportLayer>();
        // The frame's sizes are ints: guard, then divide as doubles.
        if (width <= 0 || height <= 0 || layout.Frame.Width <= 0 || layout.Frame.Height <= 0)
            return plan;
        // The source picture's width over height, set against the output's width over height on
        // the next line.
        double taken = (double)layout.Frame.Width / layout.Frame.Height;
        double target = (double)width / height;
        Rect? cover = null;
        Rect whole;
        // With a window crop, the whole picture is offset by the window's origin and scaled by its
        // size, so the window alone fills the frame.
        if (layout.Window is { Width: > 0, Height: > 0 } window)
            whole = new Rect(-window.X / (double)window.Width,
                -window.Y / (double)window.Height, (double)width / window.Width,
                (double)height / window.Height);
        else
        {
            // For a 9:16 output over a 16:9 picture, Whole(0.5625, 1.778) gives a rectangle at x
            // 0.342, 0.316 wide and full height.
            whole = Whole(target, taken);
            if (layout.Blur)
                cover = Covering(target, taken);
        }
        // The picture layer always comes first, so the webcam, presses and said line draw over it.
        plan.Add(new ExportLayer(0, 0, seconds, whole.X, whole.Y, whole.Width, whole.Height,
            1, 0, 0, 0, 1, Backdrop: cover));
        // Without a window crop the picture is letterboxed, and the placement choices read their
        // blur variant in that case.
        bool playing = layout.Window == null;
        Rect? webcamBox = null;
        if (layout.Webcam && webcam is { Width: > 0, Height: > 0 } picture)
        {
            var (left, top, chunkWidth, chunkHeight) = (picture.X, picture.Y, picture.Width, picture.Height);
            // The webcam's aspect in output pixels, because its box is given in frame shares of a
            // frame that is not square.
            double folded = picture.Width * width / (picture.Height * height);
            Rect? face = webcamChoices.PortraitPlacedOn(playing)
                ? WebcamPlace.Box(webcamChoices.PortraitSpotOn(playing), folded, taken, 1, 100, webcamShare)
                : layout.Window == null && PortraitBands.Of(target, taken) is (_, var picturePart)
                    ? PortraitBands.Fit(picturePart, folded, taken, 0.8)
                    : EditorView.WebcamOverPiece(whole, (left, top, chunkWidth, chunkHeight));
            // An empty or degenerate box adds no webcam layer, and the presses then see no webcam
            // to avoid.
            if (face is { Width: > 0, Height: > 0 } place)
            {
                // The webcam runs the whole length.
                webcamBox = place;
                plan.Add(new ExportLayer(0, 0, seconds, place.X, place.Y, place.Width, place.Height,
                    1, 0, 0, 0, 1));
            }
        }
        if (layout.Presses && presses is { Width: > 0, Height: > 0 } shots)
        {
            double aspect = shots.Width * width / (shots.Height * height);
            double tall = 1 / aspect;
            // The press strip's width as a frame share, never above 0.9.
            double edge = Math.Min(0.9, shots.Width * width * OverlayChoices.PortraitGrowth / height);
            double bottom = pressesChoices.PortraitBottomOn(playing);
            double placed = bottom / taken;
            double left = shots.X + shots.Width / 2 < 0.5 ? placed : 1 - placed - edge;
            // A webcam whose center sits in the lower half pushes the presses upward.
            bool upper = webcamBox is { } lower && lower.Center.Y > 0.5;
            double line = Garmeza.Gui.Media.InputOverlay.Extent(pressesChoices.LookOf()).Width;
            double drawn = pressesChoices.PortraitPitchOn(playing) is { } each
                ? line > 0 ? Math.Min(0.9, each * line) : edge : edge;
            double span;
            if (pressesChoices.PortraitLeftOn(playing) is { } at)
            {
                left = at;
                span = drawn;
            }
            else
            {
                (left, bottom, span) = PortraitBands.Presses(
                    (left, bottom, edge), 1, tall, taken,
                    layout.Window != null ? null : PortraitBands.Of(target, taken), upper);
            }
            // The height share that keeps the strip's aspect at this width.
            double growth = tall * span * taken;
            // Math.Max keeps the upper bound at or above zero, so a span over one still clamps
            // instead of throwing.
            left = Math.Clamp(left, 0, Math.Max(0, 1 - span));
            // The bottom is a distance up from the lower edge; the top is clamped so the strip
            // stays inside the frame.
            double top = Math.Clamp(1 - bottom - growth, 0, Math.Max(0, 1 - growth));
            plan.Add(new ExportLayer(0, 0, seconds, left, top, span, growth,
                1, 0, 0, double.NaN, 1, null, null, null, 0, null, 1, 0, false, true, null, false));
        }
        // The said line: the same words and times, placed where the captions'
        // portrait choices put it.
        if (said is { } saidLine && saidChoices is not null)
        {
            var (x, y) = saidChoices.PortraitOn(playing);
            plan.Add(ExportRequest.SaidLayer(saidLine.Source, saidLine.From, saidLine.To, x, y, double.NaN, 1));
        }
        return plan;
    }
    /// The whole picture letterboxed into the frame, its wider axis filled edge to
    /// edge, as a rectangle of the frame.
    public static Rect Whole(double picture, double frame) =>
        picture >= frame
            ? new Rect(0, (1 - frame / picture) / 2, 1, frame / picture)
            : new Rect((1 - picture / frame) / 2, 0, picture / frame, 1);

    /// The picture stretched to cover the frame: the part the blur runs under the
    /// letterboxed one.
    public static Rect Covering(double picture, double frame) =>
        picture >= frame
            ? new Rect((1 - picture / frame) / 2, 0, picture / frame, 1)
            : new Rect(0, (1 - frame / picture) / 2, 1, frame / picture);
}
