/*
 * Builds the overlay layers for an export and then turns them, along with pieces and options, into
 * a newline-separated key=value request. Webcams, Overlays and Said each walk the clips by index.
 * Each adds one ExportLayer for every clip that has a webcam placement, an input-overlay placement
 * or non-empty captions. GameSpots supplies the per-clip spots that Webcams can use. Head sorts
 * the layers into stacking order before writing anything, because every layer_* line refers to a
 * layer by its position in that sorted list. All numbers are written in invariant culture, and all
 * times are written as whole nanoseconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static class ExportRequest
{
    /// <summary>
    /// Layers cover 0 to seconds, and Source is the clip's index in clips, even when earlier clips
    /// were skipped.
    /// </summary>
    public static List<ExportLayer> Webcams(
        IReadOnlyList<string> clips,
        double seconds,
        bool shown,
        IReadOnlyList<WebcamSpot?>? spots = null,
        IReadOnlyList<(int Width, int Height)>? sizes = null,
        Func<string, ((double X, double Y, double Width, double Height) Box, WebcamLook Look)?>? read = null)
    {
        // Callers may pass their own reader; otherwise the player's webcam place and look for the
        // clip file is used.
        read ??= Player.WebcamPlaceAndLook;
        var layers = new List<ExportLayer>();
        // Putting shown in the loop condition means no layer is built when it is false.
        for (int source = 0; shown && source < clips.Count; source++)
        {
            // A null result means the clip has no webcam to place, so it gets no layer.
            if (read(clips[source]) is not var (place, look))
                continue;
            // The spot is used only when both lists reach this index and the spot is non-null.
            // AtSpot then recomputes the box from that clip's pixel size and the look's Share.
            // Otherwise the read placement stays.
            if (spots is not null && source < spots.Count && spots[source] is { } spot
                && sizes is not null && source < sizes.Count)
                place = WebcamPlace.AtSpot(spot, place, sizes[source].Width, sizes[source].Height, look.Share);
            // Start is NaN here, so Head writes no start or speed. Look is passed as null, so Head
            // writes no layer_look line; the look read above only feeds the Share used by AtSpot.
            layers.Add(new ExportLayer(
                source,
                0,
                seconds,
                place.X,
                place.Y,
                place.Width,
                place.Height,
                1,
                0,
                0,
                double.NaN,
                1,
                null,
                null,
                null,
                0,
                null,
                1,
                0,
                Webcam: true,
                false,
                null));
        }

        return layers;
    }

    /// <summary>
    /// Looks up the replay and recording folders from settings, finds each clip's game through
    /// OverlayPlaces.GameOf, and maps it to a spot. The result lines up index by index with clips,
    /// which is the shape Webcams expects for spots.
    /// </summary>
    public static IReadOnlyList<WebcamSpot?> GameSpots(SettingsModel model, IReadOnlyList<string> clips)
    {
        var roots = new[] { FileKind.Replay, FileKind.Recording }.Select(kind => FileKinds.FolderFor(model, kind)).ToList();
        return clips.Select(clip => EditorView.WebcamGames.For(OverlayPlaces.GameOf(clip, roots))).ToList();
    }

    /// <summary>
    /// The loop stops at the shorter of clips and shown. It yields nothing when shown is null or
    /// the range is empty or reversed (to &lt;= from).
    /// </summary>
    public static List<ExportLayer> Overlays(
        IReadOnlyList<string> clips,
        double from,
        double to,
        IReadOnlyList<OverlaySettings>? shown,
        Func<int, ClipPresses?>? held = null)
    {
        var layers = new List<ExportLayer>();
        for (int source = 0; shown is not null && to > from && source < clips.Count && source < shown.Count; source++)
        {
            // held can hand over presses that are already open. Only when it returns null is the
            // clip's file opened here, and only that self-opened object is disposed below, so the
            // caller's objects stay open.
            var given = held?.Invoke(source);
            var open = given is null ? ClipPresses.Open(clips[source], out _) : null;
            try
            {
                var place = (given ?? open)?.PlaceOf(shown[source]);
                // A missing press set or missing place skips the clip; the finally block still
                // disposes anything opened.
                if (place is not var (left, top, width, height))
                    continue;
                // The final true marks this as an input layer; Head writes it with the "i" prefix.
                layers.Add(new ExportLayer(
                    source,
                    from,
                    to,
                    left,
                    top,
                    width,
                    height,
                    1,
                    0,
                    0,
                    double.NaN,
                    1,
                    null,
                    null,
                    null,
                    0,
                    null,
                    1,
                    0,
                    false,
                    true));
            }
            finally
            {
                // Disposes only what this method opened; given is left to its owner.
                open?.Dispose();
            }
        }

        return layers;
    }

    /// <summary>
    /// place holds left and bottom as fractions of the frame. A null place or an empty range gives
    /// no layers.
    /// </summary>
    public static List<ExportLayer> Said(
        IReadOnlyList<string> clips,
        double from,
        double to,
        (double Left, double Bottom)? place,
        Func<string, string?>? captionsFile = null)
    {
        var layers = new List<ExportLayer>();
        for (int source = 0; place is { } where && to > from && source < clips.Count; source++)
        {
            // The caption file comes from the override if one is given, otherwise from the latest
            // stored captions for the clip.
            string? file = (captionsFile ?? CaptionsStore.Latest)(clips[source]);
            // Clips with no file, an unreadable file or zero caption lines get no caption layer.
            if (file is null || CaptionsFile.Read(file) is not { Lines: { Count: > 0 } })
                continue;
            layers.Add(SaidLayer(source, from, to, where.Left, where.Bottom));
        }

        return layers;
    }

    /// <summary>
    /// The box is 0.25 of the frame high and WidthAt(left) wide, centred on left, and its bottom
    /// edge sits bottom above the frame's foot. For example, left 0.5, bottom 0.1 and width w give
    /// X = 0.5 - w/2 and Y = 1 - 0.1 - 0.25 = 0.65. start keeps its NaN default unless the caller
    /// supplies a start and speed.
    /// </summary>
    public static ExportLayer SaidLayer(
        int source,
        double from,
        double to,
        double left,
        double bottom,
        double start = double.NaN,
        double speed = 1) =>
        new(
            source,
            from,
            to,
            left - CaptionsChoices.WidthAt(left) / 2.0,
            1.0 - bottom - 0.25,
            CaptionsChoices.WidthAt(left),
            0.25,
            1,
            0,
            0,
            start,
            speed,
            null,
            null,
            null,
            0,
            null,
            1,
            0,
            Webcam: false,
            Inputs: false,
            Look: null,
            Captions: true);

    /// <summary>
    /// Out-of-range indexes are dropped, and repeated indexes are read once. Each file's
    /// comma-separated ids are split and joined by Matches.Joined. A null from idsOf becomes "",
    /// which splits into one empty entry.
    /// </summary>
    public static string MatchesOf(IReadOnlyList<string> files, IEnumerable<int> sources, Func<string, string?> idsOf) =>
        Matches.Joined(sources
            .Where(source => source >= 0 && source < files.Count)
            .Distinct()
            .SelectMany(source => (idsOf(files[source]) ?? "").Split(',')));

    public static string Head(
        string path,
        long startNs,
        long endNs,
        string? match,
        IReadOnlyList<int>? audio = null,
        IReadOnlyList<(int Track, double Gain)>? gains = null,
        IReadOnlyList<ExportPiece>? pieces = null,
        IReadOnlyList<string>? also = null,
        IReadOnlyList<PixelRect>? hidden = null,
        double fadeOut = 0,
        IReadOnlyList<ExportLayer>? layers = null,
        bool dark = false,
        PixelSize? canvas = null,
        string? inputsLook = null,
        bool webcamOnTop = false,
        IReadOnlyList<string>? order = null,
        string? captionsLook = null,
        Func<string, string?>? captionsFile = null,
        Func<string, string?>? carriedCaptions = null,
        bool noWebcam = false)
    {
        // The default order depends on the flag, but the next line recomputes the flag from order,
        // so an explicit order wins over webcamOnTop.
        order ??= webcamOnTop
            ? new[] { "captions", "webcam", "input_overlay" }
            : new[] { "captions", "input_overlay", "webcam" };
        webcamOnTop = OverlayOrder.WebcamOnTop(order);
        // The sort key is the height in order for caption and input layers, and for webcam layers
        // only when the webcam is on top. Every other layer gets -1 and sorts first. OrderBy is
        // stable, so equal keys keep their given order. From here on, every layer index refers to
        // this sorted list.
        if (layers is { Count: > 0 })
            layers = layers
                .OrderBy(layer => layer.Captions
                    ? OverlayOrder.Height(order, "captions")
                    : layer.Inputs
                        ? OverlayOrder.Height(order, "input_overlay")
                        : layer.Webcam && webcamOnTop
                            ? OverlayOrder.Height(order, "webcam")
                            : -1)
                .ToList();
        // Writes a float with up to six decimals and no trailing zeros, e.g. 0.5f gives "0.5".
        static string Share(float value) => value.ToString("0.######", CultureInfo.InvariantCulture);
        var output = new StringBuilder();
        output.Append("path=").Append(path)
            .Append("\nstart_ns=").Append(startNs.ToString(CultureInfo.InvariantCulture))
            .Append("\nend_ns=").Append(endNs.ToString(CultureInfo.InvariantCulture));
        // The also files follow path; the files list built further down numbers path as 0 and
        // these from 1, and layer sources index into that list.
        foreach (string extra in also ?? Array.Empty<string>())
            output.Append("\nalso=").Append(extra);
        // The gain is written whenever it is not 1, and also whenever a look follows, so the look
        // always lands in the fifth field. A piece from 0 to 5 seconds with gain 1 and no look
        // gives "piece=0:0:5000000000".
        foreach (var (source, from, to, audioGain, look, _, _, _, _, _, _) in pieces ?? Array.Empty<ExportPiece>())
        {
            output.Append("\npiece=").Append(source.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append(Nanoseconds(from))
                .Append(':').Append(Nanoseconds(to));
            if (Math.Abs(audioGain - 1) > 1e-9 || look is not null)
                output.Append(':').Append(audioGain.ToString("0.####", CultureInfo.InvariantCulture));
            if (look is not null)
                output.Append(':').Append(Numbers(look.Value));
        }

        // A second pass writes the per-piece extras keyed by the piece's position in pieces; zero
        // or negative fades and gaps are left out.
        for (int index = 0; pieces is not null && index < pieces.Count; index++)
        {
            if (pieces[index].Fade > 0)
                output.Append("\nfade=").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(Nanoseconds(pieces[index].Fade));
            if (pieces[index].FadeIn > 0)
                output.Append("\nfrom_black=").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(Nanoseconds(pieces[index].FadeIn));
            if (pieces[index].FadeOut > 0)
                output.Append("\nto_black=").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(Nanoseconds(pieces[index].FadeOut));
            if (pieces[index].Gap > 0)
                output.Append("\ngap=").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(Nanoseconds(pieces[index].Gap));
            foreach (var (level, volume) in pieces[index].Levels ?? Array.Empty<(int, double)>())
                output.Append("\nlevel=").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(level.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(volume.ToString("0.###", CultureInfo.InvariantCulture));
            foreach (var part in pieces[index].Hidden ?? Array.Empty<PixelRect>())
                output.Append("\npiece_hide=").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(Numbers(part));
        }

        // A clip-wide fade out, separate from the per-piece to_black lines.
        if (fadeOut > 0)
            output.Append("\nfade_out=").Append(Nanoseconds(fadeOut));
        foreach (var part in hidden ?? Array.Empty<PixelRect>())
            output.Append("\nhide=").Append(Numbers(part));
        for (int index = 0; layers is not null && index < layers.Count; index++)
        {
            var layer = layers[index];
            // The prefix is w, i or c by layer kind, checked in that order; a layer of none of
            // these kinds gets no prefix.
            output.Append("\nlayer=").Append(layer.Webcam ? "w" : layer.Inputs ? "i" : layer.Captions ? "c" : "")
                .Append(layer.Source.ToString(CultureInfo.InvariantCulture)).Append(':')
                .Append(Nanoseconds(layer.From)).Append(':').Append(Nanoseconds(layer.To)).Append(':')
                .Append(string.Join(",", new[] { layer.X, layer.Y, layer.Width, layer.Height }.Select(value => value.ToString("0.######", CultureInfo.InvariantCulture)))).Append(':')
                .Append(Math.Clamp(layer.Opacity, 0, 1).ToString("0.####", CultureInfo.InvariantCulture)).Append(':')
                .Append(Nanoseconds(layer.FadeIn)).Append(':').Append(Nanoseconds(layer.FadeOut));
            // Start and speed are appended only when Start is a number; a negative start is
            // written as 0. Level lines for the layer follow only in that case.
            if (!double.IsNaN(layer.Start))
            {
                output.Append(':').Append(Nanoseconds(Math.Max(0, layer.Start)))
                    .Append(':').Append(layer.Speed.ToString("0.####", CultureInfo.InvariantCulture));
                foreach (var (level, volume) in layer.Levels ?? Array.Empty<(int, double)>())
                    output.Append("\nlayer_level=").Append(index.ToString(CultureInfo.InvariantCulture))
                        .Append(':').Append(level.ToString(CultureInfo.InvariantCulture))
                        .Append(':').Append(volume.ToString("0.###", CultureInfo.InvariantCulture));
            }
            // The border colour is masked to 24 bits and written as six hex digits, e.g.
            // 0xFF00FF00 gives "00FF00".
            if (layer.Webcam && layer.Look is { } state)
                output.Append("\nlayer_look=").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(state.Flips.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Share(state.CropX)).Append(',').Append(Share(state.CropY)).Append(',')
                    .Append(Share(state.CropWidth)).Append(',').Append(Share(state.CropHeight)).Append(',')
                    .Append(state.Shape.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Share(state.Radius)).Append(',').Append(Share(state.Border)).Append(',')
                    .Append((state.BorderRgb & 0xffffff).ToString("X6", CultureInfo.InvariantCulture));
            // This extends the layer_look line just written, because it needs the same
            // webcam-and-look condition plus a non-zero Key.
            if (layer.Webcam && layer.Look is { Key: not 0 } key)
                output.Append(',').Append((key.KeyRgb & 0xffffff).ToString("X6", CultureInfo.InvariantCulture))
                    .Append(',').Append(Share(Math.Clamp(key.KeySimilarity, 0, 1)));
            foreach (var part in layer.Hidden ?? Array.Empty<Avalonia.Rect>())
                output.Append("\nlayer_hide=").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(string.Join(",", new[] { part.X, part.Y, part.Width, part.Height }.Select(value => value.ToString("0.######", CultureInfo.InvariantCulture))));
            // Normalises quarter turns to 0 to 3, including negative values: -1 gives ((-1 % 4) +
            // 4) % 4 = 3.
            int turns = ((layer.Turns % 4) + 4) % 4;
            if (layer.Part is { Width: > 0, Height: > 0 } || turns != 0)
            {
                // When only a turn is set, the whole frame 0,0,1,1 is written as the part.
                var part = layer.Part is { Width: > 0, Height: > 0 } picked ? picked : new Avalonia.Rect(0, 0, 1, 1);
                output.Append("\nlayer_part=").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(string.Join(",", new[] { part.X, part.Y, part.Width, part.Height }.Select(value => value.ToString("0.######", CultureInfo.InvariantCulture))))
                    .Append(':').Append(turns.ToString(CultureInfo.InvariantCulture));
            }
            if (layer.Backdrop is { Width: > 0, Height: > 0 } frame)
            {
                output.Append("\nlayer_backdrop=").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(string.Join(",", new[] { frame.X, frame.Y, frame.Width, frame.Height }.Select(value => value.ToString("0.######", CultureInfo.InvariantCulture))));
                // Blur and darkness are written together, and only when they differ from the
                // neutral 1 and 0.
                if (Math.Abs(layer.BackdropBlur - 1) > 1e-6 || layer.BackdropDark > 1e-6)
                    output.Append(':').Append(layer.BackdropBlur.ToString("0.####", CultureInfo.InvariantCulture))
                        .Append(':').Append(layer.BackdropDark.ToString("0.####", CultureInfo.InvariantCulture));
            }
        }

        // The inputs and captions looks are written only when at least one layer of that kind
        // exists.
        if (inputsLook is { Length: > 0 } && layers?.Any(layer => layer.Inputs) == true)
            output.Append("\ninputs_look=").Append(inputsLook);
        if (captionsLook is { Length: > 0 } && layers?.Any(layer => layer.Captions) == true)
            output.Append("\ncaptions_look=").Append(captionsLook);
        var files = new[] { path }.Concat(also ?? Array.Empty<string>()).ToList();
        // Each captioned source gets its own caption file, written once and only if that file
        // exists on disk.
        var carried = (layers ?? Array.Empty<ExportLayer>()).Where(layer => layer.Captions)
            .Select(layer => layer.Source).Distinct().ToList();
        foreach (int source in carried)
            if (source >= 0 && source < files.Count && (captionsFile ?? CaptionsStore.Latest)(files[source]) is { } own && File.Exists(own))
                output.Append("\ncaptions_file=").Append(source.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(own);
        // Carried captions are added for the remaining files, skipping sources already covered
        // above.
        for (int source = 0; carriedCaptions is not null && source < files.Count; source++)
            if (!carried.Contains(source) && carriedCaptions(files[source]) is { } other && File.Exists(other))
                output.Append("\ncaptions_file=").Append(source.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(other);
        if (dark)
            output.Append("\ndark=1");
        // webcam_on_top and captions_over_webcam are written only when webcam layers are present,
        // and the latter only when caption layers are too.
        if (webcamOnTop && layers?.Any(layer => layer.Webcam) == true) output.Append("\nwebcam_on_top=1");
        if (noWebcam) output.Append("\nwebcam=0");
        if (webcamOnTop && OverlayOrder.CaptionsUnderWebcam(order)
            && layers?.Any(layer => layer.Webcam) == true
            && layers?.Any(layer => layer.Captions) == true)
            output.Append("\ncaptions_over_webcam=0");
        // A canvas with a zero or negative side is left out.
        if (canvas is { Width: > 0, Height: > 0 } size)
            output.Append("\ncanvas=").Append(size.Width.ToString(CultureInfo.InvariantCulture))
                .Append('x').Append(size.Height.ToString(CultureInfo.InvariantCulture));
        // A null list writes no audio line; an empty list writes "-".
        if (audio is not null)
            output.Append("\naudio=").Append(audio.Count == 0 ? "-"
                : string.Join(",", audio.Select(track => track.ToString(CultureInfo.InvariantCulture))));
        if (gains is { Count: > 0 })
            output.Append("\ngain=").Append(string.Join(",", gains.Select(gain => gain.Track.ToString(CultureInfo.InvariantCulture) + ":" + gain.Gain.ToString("0.###", CultureInfo.InvariantCulture))));
        // The match line is always written, falling back to "none".
        output.Append("\nmatch=").Append(match ?? "none");
        // Any hide=, piece_hide= or layer_hide= line contains "hide=", so any of them adds the
        // mosaic style.
        if (output.ToString().Contains("hide=", StringComparison.Ordinal))
            output.Append("\nhide_look=mosaic");
        return output.ToString();
    }

    /// <summary>
    /// Writes the rectangle as X,Y,Width,Height in invariant culture.
    /// </summary>
    private static string Numbers(PixelRect part) =>
        string.Join(",", new[] { part.X, part.Y, part.Width, part.Height }.Select(value => value.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Rounds seconds to whole nanoseconds, e.g. 1.5 gives 1500000000.
    /// </summary>
    private static string Nanoseconds(double seconds) => ((long)Math.Round(seconds * 1_000_000_000)).ToString(CultureInfo.InvariantCulture);
}
