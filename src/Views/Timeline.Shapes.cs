using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Garmeza.Gui.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// <summary>Run work with the layout in another film shape: every piece takes the place it
    /// had in that shape, or its present place carried over when it has never been laid there.
    /// Everything is put back afterwards.</summary>
    public T OnShape<T>(double aspect, Func<T> work)
    {
        aspect = Math.Max(0, aspect);
        var key = ShapeKey(aspect);
        if (key == ShapeKey(_frameAspect)) return work();

        // Snapshot every piece's layout state before anything is touched, so the finally block can
        // restore it exactly even if work throws.
        var held = AllPieces.Select(piece => (
            piece, piece.Place, piece.Shaped, piece.Backdrop, piece.Backdrops, piece.Arranged)).ToList();
        var was = _frameAspect;
        var look = _portraitLook;
        var line = _line;
        // _deep stays raised for the whole run and is lowered in finally, so a nested or throwing
        // call still leaves it balanced.
        _deep++;
        _line = line;
        try
        {
            var old = FrameShape;
            _frameAspect = aspect;
            var fit = FrameShape;
            var unplaced = new HashSet<Piece>();
            foreach (var piece in AllPieces)
            {
                var shaped = piece.Shaped == null ? new Dictionary<double, Rect?>()
                    : new Dictionary<double, Rect?>(piece.Shaped);
                // Record the present place under the shape being left, so a piece laid in that
                // shape keeps it while the other shape is visited.
                shaped[ShapeKey(was)] = piece.Place;
                // A place saved for the target shape is taken out of the map and made current;
                // Shaped only ever holds the shapes a piece is not in.
                if (shaped.Remove(key, out var placed)) piece.Place = placed;
                else
                {
                    unplaced.Add(piece);
                    // A piece never laid in this shape keeps its present place, carried from the
                    // old frame into the new one rather than left where it was.
                    if (piece.Place is { } place) piece.Place = Carried(place, old, fit);
                }
                piece.Shaped = shaped;

                var backdrops = piece.Backdrops == null ? new Dictionary<double, bool>()
                    : new Dictionary<double, bool>(piece.Backdrops);
                backdrops[ShapeKey(was)] = piece.Backdrop;
                if (backdrops.Remove(key, out var frame)) piece.Backdrop = frame;
                piece.Backdrops = backdrops;
            }

            if (key == ShapeKey(PortraitAspect))
            {
                // With no portrait look chosen yet, the starting look is used, and every piece is
                // arranged; otherwise only the pieces never placed in portrait are.
                _portraitLook = look ?? LookToStart;
                Arrange(_portraitLook.Value, piece => look == null || unplaced.Contains(piece));
            }
            return work();
        }
        finally
        {
            _deep--;
            _line = line;
            // The frame, look and row are restored before the pieces, so each piece is put back
            // into the frame it came from.
            _frameAspect = was;
            _portraitLook = look;
            foreach (var (piece, place, shaped, backdrop, backdrops, arranged) in held)
            {
                piece.Place = place;
                piece.Shaped = shaped;
                piece.Backdrop = backdrop;
                piece.Backdrops = backdrops;
                // Arranged is restored too, so arranging in the borrowed shape leaves no mark on
                // the real layout.
                piece.Arranged = arranged;
            }
        }
    }

    /// <summary>Run work with the frame set to another shape and put the frame back afterwards.
    /// Layer changes made in the meantime are reported once, at the end.</summary>
    public T KeepOnShape<T>(double aspect, Func<T> work)
    {
        aspect = Math.Max(0, aspect);
        if (ShapeKey(aspect) == ShapeKey(_frameAspect)) return work();
        var was = _frameAspect;
        // While _layersHeld is above zero, LayersChanged only notes that a change was missed; the
        // count lets calls nest.
        _layersHeld++;
        try
        {
            if (ShapeKey(aspect) == ShapeKey(PortraitAspect)) ToPortrait();
            else FrameAspect = aspect;
            return work();
        }
        finally
        {
            // Setting FrameAspect back runs through the property, unlike OnShape, so the pieces
            // stay as the borrowed shape left them.
            FrameAspect = was;
            // Only the outermost call reports, and only when something changed in between, so
            // nested calls give one report.
            if (--_layersHeld == 0 && _layersMissed)
            {
                _layersMissed = false;
                LayersChanged();
            }
        }
    }

    public void KeepOnShape(double aspect, Action work)
        => KeepOnShape(aspect, () =>
        {
            work();
            return true;
        });

    /// <summary>The whole frame a piece's place shares, from its windowed part.</summary>
    public Rect WholePlaceOf(int track, int index)
    {
        var piece = PieceOn(track, index);
        // A missing piece answers with the unit rectangle, the whole frame.
        return piece == null ? new Rect(0, 0, 1, 1) : Unwindowed(PlaceOf(piece), piece.Window, piece.Turns);
    }

    /// <summary>How many recording pixels the frame is tall, by the base row's sharpest clip.</summary>
    public double FramePixelsTall(int clipWidth, int clipHeight)
    {
        var tall = 0d;
        if (BaseIndex < 0 || BaseIndex >= _lines.Count) return tall;
        foreach (var piece in _lines[BaseIndex].Pieces)
        {
            if (piece.Sound || piece.Picture != null || !Plays(piece)) continue;
            var whole = Unwindowed(PlaceOf(piece), piece.Window, piece.Turns);
            if (whole.Height > 1e-6)
                tall = Math.Max(tall, (piece.Turns % 2 == 1 ? clipWidth : clipHeight) / whole.Height);
        }
        return tall;
    }

    /// <summary>The whole frame a piece's place shares, from its windowed part.</summary>
    private Rect Unwindowed(Rect place, PixelRect? window, int turns)
    {
        // Without a usable window the place already is the whole frame. Example: place width 0.4
        // showing a part 0.5 wide with x 0.25 gives whole width 0.8 starting 0.2 further left.
        if (PartShown(window, turns) is not { Width: > 0, Height: > 0 } part) return place;
        var width = place.Width / part.Width;
        var height = place.Height / part.Height;
        return new Rect(place.X - part.X * width, place.Y - part.Y * height, width, height);
    }

    /// <summary>The place a windowed piece takes inside the place of its whole frame.</summary>
    public Rect WindowedPlace(Rect whole, PixelRect? window, int turns)
    {
        // This is the inverse of Unwindowed: the shown part's fractions are mapped into the whole
        // frame's place.
        if (PartShown(window, turns) is not { } part) return whole;
        return new Rect(whole.X + part.X * whole.Width, whole.Y + part.Y * whole.Height,
            part.Width * whole.Width, part.Height * whole.Height);
    }

    /// <summary>Which part of the recording a clip's window shows, turned with the clip.</summary>
    private Rect? PartShown(PixelRect? window, int turns)
    {
        if (SharesOf(window) is not { } shares) return null;
        var (x, y, width, height) = (shares.X, shares.Y, shares.Width, shares.Height);
        // The window's fractions are turned a quarter at a time, so a window at the top left ends
        // up at the top right after one turn, with width and height swapped.
        return (turns % 4) switch
        {
            1 => new Rect(1 - (y + height), x, height, width),
            2 => new Rect(1 - (x + width), 1 - (y + height), width, height),
            3 => new Rect(y, 1 - (x + width), height, width),
            _ => new Rect(x, y, width, height)
        };
    }

    /// <summary>The window as fractions of the recording.</summary>
    private Rect? SharesOf(PixelRect? window)
        => window is { Width: > 0, Height: > 0 } w && FirstPixels is { Width: > 0, Height: > 0 } whole
            ? new Rect((double)w.X / whole.Width, (double)w.Y / whole.Height,
                (double)w.Width / whole.Width, (double)w.Height / whole.Height)
            : null;

    /// <summary>The recording's size in pixels, which the windows are measured against.</summary>
    public PixelSize FirstPixels { get; set; }

    /// <summary>Whether a piece is sound only.</summary>
    public bool IsSound(int index) => index >= 0 && index < _pieces.Count && _pieces[index].Sound;

    /// <summary>Whether a clip's sound can be set apart: a picture clip, while trimming, with
    /// some lane still heard.</summary>
    public bool CanDetachSound(int index)
        => _trimming && index >= 0 && index < _pieces.Count
        && _pieces[index] is { Picture: null, Sound: false }
        && LanesOf(index).Any(lane => LevelOf(index, lane) > 0.0005);

    /// <summary>Set a clip's sound apart: the clip goes silent, and a sound-only copy tied to it
    /// plays each of its lanes on a sound row.</summary>
    public bool DetachSound(int index)
    {
        if (!CanDetachSound(index)) return false;
        var line = _line;
        var video = _pieces[index];
        var sound = ClipOf(index) with { Sound = true, Fade = 0, Opacity = 1, Place = null, Window = null, Hidden = null };
        var lanes = LanesOf(index).ToList();
        // The heard levels are read before the clip is silenced; reading them afterwards would
        // give zeros.
        var heard = Enumerable.Range(0, _lanes.Count).Select(lane => HeardLevel(line, video, lane)).ToArray();
        // The silenced levels array keeps at least its old length, so lanes beyond the current
        // lane count are silenced too.
        video.Levels = Enumerable.Repeat(0d, Math.Max(_lanes.Count, video.Levels?.Length ?? 0)).ToArray();
        video.Silent = true;

        var detached = new List<Piece>();
        var at = line;
        foreach (var lane in lanes)
        {
            // Each copy plays only its own take, on its own lane.
            var levels = heard.Select((level, other) => other == lane ? level : 0).ToArray();
            var row = _lines.IndexOf(at);
            var under = row > 0 ? _lines[row - 1] : null;
            // The row under the current one is reused only when it holds nothing but sound and the
            // clip's span can be cleared on it; otherwise a new row is made.
            var take = under?.Pieces.All(other => other.Sound) == true
                && On(under, () => Clear(video.At, video.Length, null));
            PlacePieces(video.At, new[] { sound with { Levels = levels, Lane = lane } },
                take ? row - 1 : row, !take);
            // PlacePieces leaves the new copy in _picked; each copy is tied to the picture clip,
            // and the next lane goes relative to the row it landed on.
            if (_picked is { } copy)
            {
                Tie(copy, video);
                detached.Add(copy);
                at = LineOf(copy) ?? at;
            }
        }
        PickMade(detached);
        return true;
    }

    /// <summary>The spots of the picked clips, the one picked last first.</summary>
    public IReadOnlyList<(int Track, int Index)> PickedSpots
        => (_picked is { } picked && IsPicked(picked) ? new[] { picked } : Array.Empty<Piece>())
            .Concat(PickedAll.Where(piece => !ReferenceEquals(piece, _picked)))
            .Select(SpotOf)
            .OfType<(int, int)>().ToList();

    /// <summary>The clip the blur follows at a film moment: the picked picture clip while
    /// trimming, otherwise the base row's clip there, or its last one past the end.</summary>
    public (int Track, int Index)? BlurPieceAt(double at)
    {
        // While trimming, a picked picture clip wins over whatever is under the playhead.
        if (_trimming && _picked is { Sound: false } held && SpotOf(held) is { } spot) return spot;
        var main = BaseIndex;
        if (SpotAt(main, at) is { } onMain) return onMain;
        var end = Enumerable.Range(0, _lines.Count).SelectMany(track => Pieces(track)
            .Select((piece, index) => (track, index, piece)))
            .Where(one => !one.piece.Sound).Select(one => one.piece.End).DefaultIfEmpty(0).Max();
        // Past the end of the last picture clip the base row's clip just before the end is used,
        // so the blur holds on the final clip instead of vanishing.
        return end > 0.001 && at >= end - 0.0005 ? SpotAt(main, end - 0.001) : null;
    }

    /// <summary>The pieces on a row.</summary>
    private List<Piece> Pieces(int track) => _lines[track].Pieces;

    /// <summary>The spot of the picture clip on a row at a film moment, the one drawn on top.</summary>
    private (int Track, int Index)? SpotAt(int track, double at)
    {
        var pieces = Pieces(track);
        for (int index = pieces.Count - 1; index >= 0; index--)
            if (!pieces[index].Sound && at >= pieces[index].At - 0.0005 && at < pieces[index].End) return (track, index);
        return null;
    }

    /// <summary>The hidden regions of the base row's clip at a film moment, and its place.</summary>
    public (Avalonia.PixelRect[] Hidden, Rect Place)? DeckHiddenAt(double at)
        => On(Bottom, () => VideoAt(at) is var i && i >= 0
            ? (_pieces[i].Hidden ?? Array.Empty<Avalonia.PixelRect>(), PlaceOf(_pieces[i]))
            : (((Avalonia.PixelRect[] Hidden, Rect Place)?)null));

    /// <summary>Whether any clip has part of its frame hidden.</summary>
    public bool AnyHidden => AllPieces.Any(piece => piece.Hidden is { Length: > 0 });
    public bool AnyTurned => AllPieces.Any(piece => piece.Turns != 0);

    /// <summary>The laid pieces that play between two film moments, by start: each with the
    /// moment it starts at, the point of its source it starts from, and its speed.</summary>
    public IReadOnlyList<(object Piece, double From, double To, double Speed)>
        PiecesLaidBetween(double from, double to)
        => LaidPieces().Select(one => one.Piece)
            .Where(piece => Plays(piece) && piece.End - 0.0005 > from && piece.At < to)
            .OrderBy(piece => piece.At)
            .Select(piece => ((object)piece, Math.Max(piece.At, from),
                Math.Clamp(piece.In + (Math.Max(piece.At, from) - piece.At) * piece.Speed,
                    piece.In, piece.Out), piece.Speed)).ToList();

    /// <summary>The place of every laid picture showing at a film moment, with its order among
    /// all laid pieces.</summary>
    public IReadOnlyList<(int Order, double X, double Y, double W, double H)> LayerPlacesAt(double at)
    {
        var places = new List<(int, double, double, double, double)>();
        var order = 0;
        foreach (var (line, piece) in LaidPieces())
        {
            if (!line.Hidden && !piece.Sound && at >= piece.At - 0.0005 && at < piece.End - 0.0005)
            {
                var place = PlaceOf(piece);
                places.Add((order, place.X, place.Y, place.Width, place.Height));
            }
            // Order counts every laid piece, hidden rows and sound included, so it matches the
            // pieces' order among all laid pieces, not just the listed ones.
            order++;
        }
        return places;
    }

    public bool ShowPortraitPart(object key, PixelRect part, PixelSize clip)
    {
        // Parts or clips under 2 pixels on a side are refused, so the divisions below never use a
        // zero size.
        if (key is not Piece picked || part.Width is < 2 || part.Height is < 2 || clip.Width < 2 || clip.Height < 2) return false;
        // The look fills the frame; the picked clip, and every clip still covering the frame
        // as laid, is placed to show that part.
        SetPortraitLook(FrameLook.Fill);
        var keep = FrameShape;
        foreach (var piece in Bottom.Pieces.Where(piece => !piece.Sound && piece.Picture == null && piece.Turns == 0))
        {
            // A clip counts as covering only when unwindowed and placed exactly where the cover
            // place for the current frame would put it.
            var covering = piece.Place is { } place && piece.Window == null
                && SamePlace(place, CoverPlace(ShownShape(piece), keep));
            if (!ReferenceEquals(piece, picked) && !covering) continue;
            var show = piece.Window ?? new PixelRect(0, 0, clip.Width, clip.Height);
            // The place is the clip's shown area measured in units of the part, so the part fills
            // the frame. Example: part x 100, width 500, show at 0 with width 1000 gives x -0.2,
            // width 2.
            piece.Place = new Rect((double)(show.X - part.X) / part.Width, (double)(show.Y - part.Y) / part.Height,
                (double)show.Width / part.Width, (double)show.Height / part.Height);
        }

        // A copy of the row list is walked so Changed may alter the rows.
        foreach (var line in _lines.ToList()) On(line, Changed);
        return true;
    }

    // The part of the recording a clip shows in the portrait frame, in the recording's pixels;
    // none for a turned clip or under the blurred look.
    public PixelRect? PortraitPartOf(object key, PixelSize clip)
        => OnShape<PixelRect?>(PortraitAspect, () =>
        {
            if (key is not Piece { Place: { Width: > 0, Height: > 0 } whole, Turns: 0 } piece) return null;
            if (_portraitLook == FrameLook.FitOverBlur) return null;
            var show = piece.Window ?? new PixelRect(0, 0, clip.Width, clip.Height);
            // One whole place unit in recording pixels; rounded, this becomes the part's size.
            var scale = show.Width / whole.Width;
            var height = show.Height / whole.Height;
            var part = new PixelRect((int)Math.Round(show.X - whole.X * scale),
                (int)Math.Round(show.Y - whole.Y * height), (int)Math.Round(scale), (int)Math.Round(height));
            var visible = part.Intersect(new PixelRect(0, 0, clip.Width, clip.Height));
            // A part smaller than 2 pixels after clipping to the recording is reported as none,
            // matching what ShowPortraitPart accepts.
            return visible.Width >= 2 && visible.Height >= 2 ? visible : null;
        });

    // Switch the frame to the portrait shape, arranging with the portrait look every piece that
    // was never placed in it, or all of them when no look was chosen yet.
    private void ToPortrait()
    {
        var aspect = PortraitAspect;
        if (ShapeKey(aspect) == ShapeKey(_frameAspect))
        {
            // Already portrait: only a missing look is filled in, and nothing is rearranged.
            _portraitLook ??= LookToStart;
            return;
        }

        var look = _portraitLook;
        var fresh = look == null;
        // The unplaced set is taken before FrameAspect changes, since changing it moves saved
        // places out of Shaped.
        var unplaced = AllPieces.Where(piece => !(piece.Shaped?.ContainsKey(ShapeKey(aspect)) ?? false)).ToHashSet();
        _portraitLook ??= LookToStart;
        FrameAspect = aspect;
        Arrange(_portraitLook.Value, piece => fresh || unplaced.Contains(piece));
    }

    private void LayersChanged()
    {
        if (_layersHeld > 0)
        {
            _layersMissed = true;
            return;
        }
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    private static string NameOf(Line line, int track)
        => line.Captions ? Language.Of("Captions") : TrackName(track + 1);

    private static string TrackName(int number)
        => string.Format(CultureInfo.CurrentCulture, Language.Of("Track {0}", "video"), number);

    private Rect TagRect(Line line)
    {
        var row = RowRect(line);
        // A folded row's tag fits its row height less 2, up to 16; an open row's tag is 16 high
        // and sits near the top.
        var height = Math.Min(16, (line.Folded ? row.Height : 18) - 2);
        var top = line.Folded ? row.Y + (row.Height - height) / 2 : row.Y + 3;
        return new Rect(row.X + 3, top, 30, height);
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        _pointerIn = true;
        InvalidateVisual();
    }

    private void DrawTags(DrawingContext context)
    {
        if (_headerWidth > 0) return;
        // Tags are shown while the pointer is over the control or during a drag; folded rows
        // always show theirs so they can be unfolded.
        var shown = _pointerIn || _dragging != default;
        for (var track = 0; track < _lines.Count; track++)
        {
            var line = _lines[track];
            if (line.Folded || shown && (_lines.Count > 1 || HasInputs))
                DrawTag(context, TagRect(line), NameOf(line, track), line.Folded, ReferenceEquals(_tagHover, line));
        }
        if (HasInputs && (shown || _inputsLine.Folded))
            DrawTag(context, TagRect(_inputsLine), InputsName, _inputsLine.Folded, ReferenceEquals(_tagHover, _inputsLine));
        if (HasWebcamRow && (shown || _webcamLine.Folded))
            DrawTag(context, TagRect(_webcamLine), WebcamName, _webcamLine.Folded, ReferenceEquals(_tagHover, _webcamLine));
        if (HasCaptionsRow && (shown || _captionsLine.Folded))
            DrawTag(context, TagRect(_captionsLine), CaptionsName, _captionsLine.Folded, ReferenceEquals(_tagHover, _captionsLine));
    }

    private void DrawTag(DrawingContext context, Rect tag, string text, bool folded, bool lit)
    {
        var label = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this), FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
            9.5, Brushes.White);
        var width = Math.Ceiling(label.Width) + 17;
        var box = new Rect(tag.X, tag.Y, width, tag.Height);
        context.DrawRectangle(new SolidColorBrush(Color.FromRgb(24, 24, 24), lit ? 0.95 : 0.8),
            new Pen(new SolidColorBrush(Colors.White, lit ? 0.3 : 0.14), 1), new RoundedRect(box, 3));
        context.DrawText(label, new Point(box.X + 4, box.Y + (box.Height - label.Height) / 2));

        var x = box.Right - 7;
        var y = box.Y + box.Height / 2;
        var arrow = new StreamGeometry();
        using (var draw = arrow.Open())
        {
            if (folded)
            {
                draw.BeginFigure(new Point(x - 1.5, y - 3), false);
                draw.LineTo(new Point(x + 1.5, y));
                draw.LineTo(new Point(x - 1.5, y + 3));
            }
            else
            {
                draw.BeginFigure(new Point(x - 3, y - 1.5), false);
                draw.LineTo(new Point(x, y + 1.5));
                draw.LineTo(new Point(x + 3, y - 1.5));
            }
            draw.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(Brushes.White, 1.2, lineCap: PenLineCap.Round), arrow);
        // Each drawn box is kept by text and top, so clicks can be matched to the tag drawn there.
        _tagBoxes[(text, tag.Y)] = box;
    }
}
