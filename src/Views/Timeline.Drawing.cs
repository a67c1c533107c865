/*
 * Paints the editor timeline's visuals into an Avalonia DrawingContext. These are the label strip
 * on each piece, frame strips for film, still and lettering pieces, filled waveforms with level
 * lines for sound, fade ramps with their corner grips, moment ticks and heads, the playhead, and
 * the zoom bar. Every method works from geometry worked out elsewhere: the Track rect, piece bands
 * and shapes, and the X/BarX mappings of time over the ViewFrom..ViewTo range. The methods share
 * the piece and lane lists and the current line. Hover and drag fields (_hover, _gripHover,
 * _dragging, _barHover and others) only change opacity, stroke width and grip size; they never
 * change what gets drawn where.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The editor timeline — playhead, lanes, words, moments.</summary>
public sealed partial class Timeline : Control
{
    private void DrawLabel(DrawingContext context, int index, (double In, double Out) at, bool lifted)
    {
        // A folded line shows no labels at all.
        if (_line.Folded) return;
        var track = Track;
        var piece = _pieces[index];
        // The label falls back in order: the piece's words, the localized "Drawing" for ink
        // pieces, the picture's file name, then the clip name. The clip is looked up a hair past
        // the piece start, and only when there is more than one clip. Otherwise the label is
        // empty.
        var text = piece.Words ?? (piece.Ink != null ? Language.Of("Drawing")
                  : piece.Picture != null ? Path.GetFileNameWithoutExtension(piece.Picture)
                                          : _clips.Length > 1 ? _clips[ClipOf(piece.In + 0.0005)].Name : "");
        var block = BlockOf(at);
        bool slim = Slim(_line);
        // Left edge is the largest of the block start, the piece start, and the track start, plus
        // 5px padding. Unless the piece is lifted, the piece start is pushed right by its overlap
        // with the previous piece. Slim word pieces get 16px more.
        double left = Math.Max(Math.Max(block.X, X(at.In + (lifted ? 0 : Overlap(index)))), track.X) + 5 + (slim && piece.Words != null ? 16 : 0);
        // Right edge is the smallest of the block end, the track end, and the point where the next
        // piece's overlap begins (when positive and not lifted), less 5px padding.
        double right = Math.Min(Math.Min(block.Right, track.Right),
                                (lifted ? 0 : Overlap(index + 1)) is > 0 and var over ? X(at.Out - over) : double.MaxValue) - 5;

        // Sound pieces use the theme ink at 85%. Other pieces use white, which sits on the dark
        // gradient drawn below.
        var ink = piece.Sound ? (IBrush)new SolidColorBrush(Ink, 0.85) : Brushes.White;
        var font = TextElement.GetFontFamily(this);
        FormattedText Text(string text, FontWeight weight) => new(
            text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(font, weight: weight), 10, ink);
        // Extras are drawn after the main text: the lane name (only when there are several lanes),
        // the speed when it differs from 1, and an icon glyph for pieces with a Window.
        var extras = new List<FormattedText>();
        if (piece.Lane is var lane && lane >= 0 && lane < _lanes.Count && _lanes.Count > 1
            && _lanes[lane].Name is { Length: > 0 } name)
            extras.Add(Text(name, FontWeight.Medium));
        if (Math.Abs(piece.Speed - 1) > 1e-9)
            extras.Add(Text(SpeedText(piece.Speed), FontWeight.SemiBold));
        if (piece.Window is {})
            extras.Add(new FormattedText("\uE5E9", CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface(Icons.Font), 11, ink));
        if (text.Length == 0 && extras.Count == 0) return;

        // Each extra reserves its width plus the same 7px gap that Put advances by. If they don't
        // all fit, they are dropped together rather than one by one.
        double extrasWidth = extras.Sum(part => part.Width) + 7 * extras.Count, width = right - left;
        if (extrasWidth > width) { extras.Clear(); extrasWidth = 0; }
        FormattedText? shown = null;
        // The main text gets whatever is left, and only if that is at least 24px. It is trimmed to
        // one line with an ellipsis. For example, width 100 with one 40px extra leaves 100 - 47 =
        // 53px for the text.
        if (text.Length > 0 && width - extrasWidth >= 24)
        {
            shown = Text(text, FontWeight.Medium);
            shown.MaxTextWidth = width - extrasWidth;
            shown.MaxLineCount = 1;
            shown.Trimming = TextTrimming.CharacterEllipsis;
        }
        if (shown == null && extras.Count == 0) return;

        // The gradient covers the 28px above face, and the non-slim text row runs from face-18 to
        // face-2.
        double face = track.Y + BodyHigh(piece);
        // Clipping to the piece's shape keeps the label and gradient inside the piece's outline.
        using (context.PushClip(ShapeOf(index, block, lifted)))
        {
            // The darkening gradient is for non-sound pieces only, and is skipped for slim word
            // pieces, whose text sits near the top instead.
            if (!piece.Sound && (!slim || piece.Words == null))
                context.DrawRectangle(new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Color.FromArgb(0, 0, 0, 0), 0),
                                      new GradientStop(Color.FromArgb(185, 0, 0, 0), 1) },
                }, null, new Rect(block.X, face - 16 - 12, block.Width, 28));
            double x = Math.Round(left);
            // Slim lines put the row 6px below the track top. Others put it 18px above face.
            double top = Math.Round(slim ? track.Y + 6 : face - 16 - 2);
            void Put(FormattedText text)
            {
                context.DrawText(text, new Point(x, top + (16 - text.Height) / 2));
                x += Math.Ceiling(text.Width) + 7;
            }
            if (shown != null) Put(shown);
            foreach (var part in extras) Put(part);
        }
    }

    private void DrawPictures(DrawingContext context, Piece piece, (double In, double Out) at, Rect band)
    {
        // Pieces with Text get the lettering tile. Pieces with a Picture get the repeated still.
        // Everything else gets film frames.
        if (piece.Text != null) { DrawLettering(context, band); return; }
        if (piece.Picture is { } path) DrawStill(context, path, band);
        else DrawFilm(context, piece.In, piece.Out, piece.Speed, band);
    }

    private void DrawLettering(DrawingContext context, Rect band)
    {
        context.DrawRectangle(new SolidColorBrush(TextColour, 0.55), null, band);
        var track = Track;
        // Despite its name, right holds the glyph's left x: the visible band start plus 5px.
        double right = Math.Max(band.X, track.X) + 5;
        // The glyph is skipped when less than 14px of band remains to its right.
        if (band.Right - right < 14) return;
        bool slim = Slim(_line);
        var lettering = new FormattedText("\uF42F", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(Icons.Font), Icons.Size(slim ? 12 : 14), Brushes.White);
        // Slim lines centre the glyph vertically. Others pin it 4px below the band top.
        context.DrawText(lettering, new Point(Math.Round(right), Math.Round(slim ? band.Y + (band.Height - lettering.Height) / 2 : band.Y + 4)));
    }

    private void DrawFilm(DrawingContext context, double inAt, double outAt, double speed, Rect band)
    {
        // A negative FilmOf result falls back to the line's own _film with no offset. Otherwise
        // clipIn shifts source times into that clip's film.
        int clip = FilmOf(inAt + 0.0005);
        double clipIn = clip >= 0 ? _clipFilms[clip].From : 0;
        var film = clip >= 0 ? _clipFilms[clip].Film : _film;
        // Frames are drawn only for a film with a positive aspect. The dimming overlay at the end
        // is drawn either way.
        if (film is { Aspect: > 0 })
        {
            // Cells are band height times aspect, at least 8px wide. A 36px band at 16:9 gives
            // 64px cells.
            double cell = Math.Max(band.Height * film.Aspect, 8);
            var track = Track;
            // Cells entirely left of the track are skipped. For example, band.X -200, track.X 0
            // and 64px cells give from = 3, whose cell starts at -8.
            int from = Math.Max(0, (int)Math.Floor((track.X - band.X) / cell));
            // toOut is timeline units per pixel across the current view.
            double toOut = (ViewTo - ViewFrom) / Math.Max(track.Width, 1);
            // The loop ends at the band's right edge or one cell past the track's right, whichever
            // comes first.
            for (int i = from; band.X + i * cell < Math.Min(band.Right, track.Right + cell); i++)
            {
                double left = band.X + i * cell;
                double lineX = left + cell / 2;
                // Each cell samples the source at its centre, scaled by speed. It is clamped into
                // the piece's in..out range before clipIn is removed. A 64px cell at 0.01 units/px
                // and speed 2 samples inAt + 0.64.
                double sourceAt = inAt + (lineX - band.X) * toOut * speed;
                var frame = film.At(Math.Clamp(sourceAt, inAt, outAt) - clipIn);
                // At may return null for a frame that isn't available. That cell is left showing
                // what lies beneath.
                if (frame is not null)
                    context.DrawImage(frame, new Rect(frame.Size), new Rect(left, band.Y, cell, band.Height));
            }
        }
        context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.2), null, band);
    }

    /// <summary>One picture, repeated across the row at its own width.</summary>
    private void DrawStill(DrawingContext context, string path, Rect band)
    {
        // Cell width follows the main film's aspect when known, else 16:9, so stills line up with
        // film strips.
        double aspect = _film is { Aspect: > 0 } film ? film.Aspect : 16.0 / 9;
        double cell = Math.Max(band.Height * aspect, 8);
        var track = Track;
        // The black base shows through as letterbox bars around the fitted image.
        context.DrawRectangle(Brushes.Black, null, band);
        // When PictureThumb is unset or yields a zero-sized image, only the black band and overlay
        // are drawn.
        if (PictureThumb?.Invoke(path) is { Size.Width: > 0, Size.Height: > 0 } image)
        {
            // The image is scaled to fit the cell, keeping its own proportions. A 400×300 image in
            // a 64×36 cell gets fit 0.12: 48×36, centred with 8px each side.
            double fit = Math.Min(cell / image.Size.Width, band.Height / image.Size.Height);
            double drawWidth = image.Size.Width * fit, drawHeight = image.Size.Height * fit;
            int from = Math.Max(0, (int)Math.Floor((track.X - band.X) / cell));
            for (int i = from; band.X + i * cell < Math.Min(band.Right, track.Right + cell); i++)
                context.DrawImage(image, new Rect(image.Size),
                    new Rect(band.X + i * cell + (cell - drawWidth) / 2,
                             band.Y + (band.Height - drawHeight) / 2, drawWidth, drawHeight));
        }
        context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.2), null, band);
    }

    /// <summary>
    /// index is a lane, p a piece. Drawing is limited to the overlap of fromX..toX with the piece's
    /// band.
    /// </summary>
    private void DrawSound(DrawingContext context, int index, int p, double fromX, double toX)
    {
        var lane = _lanes[index];
        var piece = _pieces[p];
        if (BandOf(index, p) is not { } rect) return;
        double left = Math.Max(fromX, rect.X), right = Math.Min(toX, rect.Right);
        if (right <= left) return;
        // A 1px dark separator tops the band, except for sound pieces whose band starts at the
        // track top.
        if (!piece.Sound || rect.Y > Track.Y + 0.5)
            context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.5), null,
                new Rect(left, rect.Y, right - left, 1));

        // filled is the level as a fraction of band height. face is the y where that fraction
        // sits; fractions up to 0.0005 count as flat.
        double filled = Filled(index, p);
        bool flat = filled <= 0.0005;
        double face = rect.Bottom - (rect.Height - 1) * filled;
        // Muted lanes draw the wave at full level 1, not at the piece's level.
        double level = _line.IsMuted(index) ? 1 : LevelOf(p, index);
        // Sound pieces fill at 0.45 (0.16 flat) and other pieces at 0.34 (0.12 flat).
        var fill = new SolidColorBrush(Ink, piece.Sound ? flat ? 0.16 : 0.45 : flat ? 0.12 : 0.34);
        DrawFilledWave(context, lane, piece, new Rect(rect.X, rect.Y + 3, rect.Width, Math.Max(rect.Height - 3, 1)),
                       left, right, fromX, level, fill, 1.5);
        // The level line is highlighted while the pointer is over it, or while this lane's level
        // is being dragged for this piece.
        bool hovered = _levelHover == (_line, index, p) || _dragging == Dragging.Level && _levelLane == index && _holding == piece;
        if (!flat)
        {
            context.DrawRectangle(new SolidColorBrush(Ink, 0.05), null, new Rect(left, face, right - left, rect.Bottom - face));
            double lineY = LevelLineY(rect, filled);
            context.DrawLine(new Pen(new SolidColorBrush(Ink, hovered ? 1 : 0.75), hovered ? 2 : 1), new Point(left, lineY), new Point(right, lineY));
        }
        else if (!_line.IsMuted(index))
        {
            // Flat, unmuted pieces still show a faint line at zero so the level can be found and
            // grabbed.
            double zero = LevelLineY(rect, 0);
            context.DrawLine(new Pen(new SolidColorBrush(Ink, hovered ? 1 : 0.4), hovered ? 2 : 1), new Point(left, zero), new Point(right, zero));
        }
    }

    private void DrawFilledWave(
        DrawingContext context, Lane lane, Piece piece, Rect rect, double left, double right, double fromX, double level, IBrush fill, double inset = 2)
    {
        // A lane with no spans has no peaks, so nothing is drawn.
        if (lane.Spans.Count == 0) return;
        double floor = rect.Bottom - inset, ceiling = rect.Y + inset;
        double rise = Math.Max(floor - ceiling, 1);
        double middle = (ceiling + floor) / 2;
        // Source units per pixel: the view range over the rect width, multiplied by the piece's
        // speed.
        double unitsPerPixel = (ViewTo - ViewFrom) / Math.Max(rect.Width, 1) * piece.Speed;
        var points = new List<(double X, double Height)>();
        // Samples are taken every 2px. Times with no span underneath add a zero-height point.
        for (double x = left; x <= right; x += 2)
        {
            double time = piece.In + (x - fromX) * unitsPerPixel;
            if (lane.SpanAt(time) is not var (spanStart, spanLength, peaks)) { points.Add((x, 0)); continue; }
            // rate is peaks per unit. Each sample takes the maximum over a window of two pixels'
            // worth, always at least one peak. With 1000 peaks over 10 units (rate 100), at = 2.5
            // and 0.01 units/px, that window is peaks 250..251.
            double rate = peaks.Length / Math.Max(spanLength, 1e-9), at = time - spanStart;
            int start = Math.Clamp((int)Math.Floor(at * rate), 0, peaks.Length - 1),
                end = Math.Clamp(Math.Max((int)Math.Ceiling((at + unitsPerPixel * 2) * rate), start + 1), start + 1, peaks.Length);
            float amplitude = 0;
            for (int i = start; i < end; i++) amplitude = Math.Max(amplitude, peaks[i]);
            // Height is normalised to the lane's loudest peak and scaled by rise and level. The
            // 0.75 floor keeps silence visible as a hairline.
            points.Add((x, Math.Max(amplitude / lane.Loudest * rise * level, 0.75)));
        }
        if (points.Count < 2) return;
        var shape = new StreamGeometry();
        using (var path = shape.Open())
        {
            // The outline runs along the upper edge left to right, then back along the lower edge,
            // mirroring around middle.
            path.BeginFigure(new Point(points[0].X, middle - points[0].Height / 2), true);
            foreach (var (px, size) in points.Skip(1))
                path.LineTo(new Point(Math.Min(px, right), middle - size / 2), true);
            for (int i = points.Count - 1; i >= 0; i--)
                path.LineTo(new Point(Math.Min(points[i].X, right), middle + points[i].Height / 2), true);
            path.EndFigure(true);
        }
        context.DrawGeometry(fill, null, shape);
    }

    /// <summary>
    /// Maps a fill fraction to a y snapped to the pixel centre, clamped between band.Y+2 and
    /// band.Bottom-1. Band Y 100, height 41, fraction 0.5 gives 120.5.
    /// </summary>
    private static double LevelLineY(Rect band, double filled)
        => Math.Clamp(Math.Round(band.Bottom - (band.Height - 1) * filled) + 0.5, band.Y + 2, band.Bottom - 1);

    private void DrawFades(DrawingContext context, (double Start, double End)[] drawn, Rect track, int carried)
    {
        // Fades are shown only while trimming on an unfolded line.
        if (drawn.Length == 0 || !_trimming || _line.Folded) return;
        double foot = track.Y + PictureBand;
        // Ramp draws a dark triangle over the faded part, with a white diagonal from foot to top.
        // It reads foot at call time, so the per-piece assignment below takes effect.
        void Ramp(double fromX, double toX, double top, bool rising)
        {
            // Ramps under half a pixel wide are skipped.
            if (Math.Abs(toX - fromX) < 0.5) return;
            var shape = new StreamGeometry();
            using (var path = shape.Open())
            {
                path.BeginFigure(new Point(fromX, top), true);
                path.LineTo(new Point(toX, top), true);
                path.LineTo(rising ? new Point(fromX, foot) : new Point(toX, foot), true);
                path.EndFigure(true);
            }
            context.DrawGeometry(new SolidColorBrush(Colors.Black, 0.45), null, shape);
            context.DrawLine(new Pen(new SolidColorBrush(Colors.White, 0.8), 1),
                new Point(fromX, rising ? foot : top), new Point(toX, rising ? top : foot));
        }

        bool inspector = _hoverLine == _line;
        // lifted is the piece under the pointer, but only when the pointer is on this line.
        int lifted = _hover >= 0 && inspector ? PieceAt(_hover) : -1;
        using (context.PushClip(new RoundedRect(track, 2)))
            for (int i = 0; i < _pieces.Count && i < drawn.Length; i++)
            {
                // The piece being carried is drawn at _carryAt with its own length, not at its
                // laid-out span.
                var (begin, stop) = i != carried || double.IsNaN(_carryAt)
                    ? drawn[i]
                    : (_carryAt, _carryAt + _pieces[i].Length);
                double top = OpacityY(_pieces[i]);
                foot = track.Y + BodyHigh(_pieces[i]);
                Ramp(X(begin), X(begin + FadeInOf(i)), top, true);
                Ramp(X(stop - FadeOutOf(i)), X(stop), top, false);
                bool grabbed = _dragging == Dragging.Opacity && HeldIndex == i || inspector && _gripHover == (i, 4);
                // Sound pieces keep their ramps but get no opacity line.
                if (_pieces[i].Sound) continue;
                // The opacity line shows when opacity is below 1, when it is being grabbed, or
                // when its piece is hovered while nothing is dragged.
                if (_pieces[i].Opacity < 0.9995 || grabbed || i == lifted && _dragging == Dragging.None)
                {
                    double line = Math.Round(top) + 0.5;
                    context.DrawLine(new Pen(new SolidColorBrush(Colors.White, grabbed ? 1 : 0.85), grabbed ? 2 : 1.5), new Point(X(begin + FadeInOf(i)), line), new Point(X(stop - FadeOutOf(i)), line));
                }
            }
        // Corners last, above any overlapping picture's ramp: the grip has to stay grabbable.
        for (int i = 0; i < _pieces.Count && i < drawn.Length; i++)
        {
            // The carried piece gets no corner grips.
            if (i == carried) continue;
            for (int head = 0; head < 2; head++)
            {
                // head 0 is the fade-in grip (grip id 2) and head 1 the fade-out grip (id 3).
                if (!HasFadeHandle(i, head != 0)) continue;
                bool held = inspector && _gripHover == (i, head != 0 ? 3 : 2) || _dragging == (head != 0 ? Dragging.FadeOut : Dragging.FadeIn) && HeldIndex == i;
                bool set = (head != 0 ? FadeOutOf(i) : FadeInOf(i)) > 0 || i == lifted && _gripHover != (i, head);
                if (!held && !set) continue;
                var at = FadeHandle(i, head != 0, drawn);
                // Held grips grow from 7px to 9px.
                double size = held ? 9 : 7.0;
                context.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Colors.Black, 0.6)),
                    new Rect(at.X - size / 2, at.Y - size / 2, size, size));
            }
        }
    }

    private void DrawTicks(DrawingContext context, Rect bar, double at, double inAt, double outAt, double speed)
    {
        using var _ = context.PushClip(bar);
        foreach (var item in Moments)
            if (item.At >= inAt - 0.0005 && item.At <= outAt + 0.0005)
            {
                // A moment's source time is mapped onto the timeline through the piece's speed.
                // With at 10, inAt 4, a moment at 6 and speed 2, it lands at X(11).
                double tickX = Math.Round(X(at + (item.At - inAt) / speed));
                context.DrawRectangle(item.Colour, null,
                    new Rect(tickX - 1, bar.Y + 2, 3, bar.Height - 4));
            }
    }

    private void DrawMoments(DrawingContext context, Rect track)
    {
        if (_line.Folded) return;
        var font = TextElement.GetFontFamily(this);
        foreach (var group in HeadGroups())
        {
            // Heads in a group share the first head's x, and the group's size is passed along with
            // the representative moment.
            double centre = group[0].X;
            var shown = Shown(group).Moment;
            double top = track.Y + 2 + 20;
            MomentHead.Draw(context, centre, top, 0, shown.Colour, shown.Mark, shown.Count, font,
                            false, 20, -4, 2, group.Length);
        }
    }


    private void DrawPlayhead(DrawingContext context)
    {
        // The +0.5 centres the 1.5px stroke on a pixel column.
        double x = Math.Round(X(_position)) + 0.5;
        // The playhead is white in any non-light theme, and the ink colour otherwise.
        var ink = ActualThemeVariant != ThemeVariant.Light ? Brushes.White : (IBrush)new SolidColorBrush(Ink, 1);
        context.DrawLine(new Pen(ink, 1.5), new Point(x, 17), new Point(x, 22 + RowsShown));
        // The head widens by 1px each side while scrubbing or hovered.
        bool lifted = _dragging == Dragging.Scrub || _headHover;
        double radius = lifted ? 6.5 : 5.5, r = 4.5;
        // The head has rounded top corners of radius 2 and straight sides down to r+8, and ends in
        // a point at r+13.
        var head = new StreamGeometry();
        using (var path = head.Open())
        {
            path.BeginFigure(new Point(x - radius, r + 2), true);
            path.ArcTo(new Point(x - radius + 2, r), new Size(2, 2), 0, false, SweepDirection.Clockwise);
            path.LineTo(new Point(x + radius - 2, r), true);
            path.ArcTo(new Point(x + radius, r + 2), new Size(2, 2), 0, false, SweepDirection.Clockwise);
            path.LineTo(new Point(x + radius, r + 8), true);
            path.LineTo(new Point(x, r + 13), true);
            path.LineTo(new Point(x - radius, r + 8), true);
            path.EndFigure(true);
        }
        context.DrawGeometry(ink, new Pen(new SolidColorBrush(Colors.Black, 0.35)), head);
    }

    /// <summary>Every visible head as a unit time, sorted by position; a marker comes first where heads coincide.</summary>
    private List<Head> HeadsPlaced()
    {
        var placed = new List<Head>();
        foreach (var moment in Moments)
            foreach (var (unit, showing) in ShowingsIn(moment.At))
                if (InView(unit)) placed.Add(new Head(X(unit), moment, showing, unit));
        // On equal x, comparing b's marker flag against a's puts markers first; other ties keep no
        // set order.
        placed.Sort((a, b) => a.X == b.X ? (b.Moment.Mark == MomentMark.Marker).CompareTo(a.Moment.Mark == MomentMark.Marker)
                                         : a.X.CompareTo(b.X));
        return placed;
    }

    private void DrawZoomBar(DrawingContext context)
    {
        // When the bar is hidden, nothing of it is drawn.
        if (!BarShown) return;
        var zoom = ZoomTrack;
        var ink = Ink;
        context.DrawRectangle(new SolidColorBrush(ink, 0.05), null, new RoundedRect(zoom, 2));
        using (context.PushClip(zoom))
            foreach (var item in Moments)
                foreach (var unit in ShowingsAll(item.At).Distinct())
                {
                    double x = Math.Round(BarX(unit));
                    context.DrawRectangle(item.Colour, null,
                        new Rect(x - 1, zoom.Y + 1, 2, zoom.Height - 2));
                }
        var thumb = Thumb;
        // Thumb and outline brighten while the pointer is over any part of the bar, or while the
        // view is being dragged or resized.
        bool reaching = _barHover != Dragging.None || _dragging is Dragging.ViewStart or Dragging.ViewEnd or Dragging.View;
        context.DrawRectangle(new SolidColorBrush(ink, reaching ? 0.12 : 0.07),
            new Pen(new SolidColorBrush(ink, reaching ? 0.7 : 0.42)), new RoundedRect(thumb.Deflate(0.5), 2));
        // The two handle lines sit 4px inside the thumb's edges and light up individually on hover
        // or drag.
        foreach (var handle in new (double X, Dragging Which)[] {
            (thumb.X + 4, Dragging.ViewStart), (thumb.Right - 4, Dragging.ViewEnd) })
        {
            bool lifted = _barHover == handle.Which || _dragging == handle.Which;
            double x = Math.Round(handle.X) + 0.5;
            context.DrawLine(new Pen(new SolidColorBrush(ink, lifted ? 0.95 : 0.5)),
                new Point(x, zoom.Y + 2), new Point(x, zoom.Bottom - 2));
        }
        // The bar's playhead mark reaches 1px past the bar at top and bottom.
        double playhead = Math.Round(BarX(_position)) + 0.5;
        context.DrawLine(new Pen(new SolidColorBrush(ink, 0.95)),
            new Point(playhead, zoom.Y - 1), new Point(playhead, zoom.Bottom + 1));
    }

    private static double HeadWide(Moment moment) => MomentHead.Width(moment.Count) * 20.0 / 20.0;
}
