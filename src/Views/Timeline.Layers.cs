using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// <summary>The row a track number names: the special numbers pick the
    /// inputs, webcam, captions or bottom row, any other counts upward from
    /// the row just above the bottom one; null when there is no such row.</summary>
    private Line OverLine(int track)
    {
        if (track == -2147483647)
            return HasInputs ? _inputsLine : null;
        if (track == -2147483646)
            return HasWebcamRow ? _webcamLine : null;
        if (track == -2147483645)
            return HasCaptionsRow ? _captionsLine : null;
        if (track == int.MinValue)
            return Bottom;
        // The sum is done in long so a track near int.MaxValue cannot overflow into a
        // valid-looking row. For example, BaseIndex 2 and track 5 give list index 8; a negative
        // result or one past the list gives null.
        long index = BaseIndex + 1 + (long)track;
        return index >= 0 && index < _lines.Count ? _lines[(int)index] : null;
    }

    /// <summary>Folds or unfolds a row. The inputs, webcam and captions rows
    /// never fold; a change re-lays the control out.</summary>
    private void FoldLine(Line line, bool folded)
    {
        // The fixed rows are forced open whatever is asked, so a request to fold them still
        // reaches the check below as "unfolded".
        if (line == _inputsLine || line == _webcamLine || line == _captionsLine)
            folded = false;
        // Nothing changes, so the relayout, scroll and redraw are skipped.
        if (line.Folded == folded)
            return;
        line.Folded = folded;
        Height = WantedHeight;
        ScrollRows(0);
        InvalidateVisual();
    }

    /// <summary>Adds a layer clip on the first clear layer row at or above
    /// the track asked for, picks it and returns its index. The layer's
    /// site and size are given as fractions of the frame.</summary>
    public int AddLayer(LayerClip clip)
    {
        // A piece is never shorter than one frame, so a zero or negative length still gives a
        // piece that can be seen and hit.
        double length = Math.Max(clip.Length, FrameSeconds);
        // A speed of zero or less is taken as 1, so later divisions by Speed never divide by zero
        // or flip the direction.
        double speed = clip.Speed > 0 ? clip.Speed : 1;
        // Sound is kept only without a picture, and words and ink only with one. Text needs both a
        // picture and words. For a sound, Out covers length times speed of source: In 10, length
        // 4, speed 2 gives Out 18.
        var piece = new Piece
        {
            At = Math.Max(0, clip.At),
            Picture = clip.Picture,
            Speed = speed,
            Levels = clip.Levels?.ToArray(),
            Place = new Rect(clip.X, clip.Y, clip.Width, clip.Height),
            Opacity = Math.Clamp(clip.Opacity, 0, 1),
            FadeIn = Math.Max(0, clip.FadeIn),
            FadeOut = Math.Max(0, clip.FadeOut),
            Sound = clip.Sound && clip.Picture == null,
            Words = clip.Picture == null ? null : clip.Words,
            Text = clip.Picture != null && clip.Words != null ? clip.Text : null,
            Ink = clip.Picture == null ? null : clip.Ink,
            In = clip.Picture != null ? 3600 : clip.In,
            Out = clip.Picture != null ? 3600 + length : clip.In + length * speed,
        };
        // Rows are added on top when the clear one lies past the last row.
        int track = BaseIndex + 1 + LandingTrack(clip.Track, piece.At, length);
        // When the clear track lies past the top, enough rows are added. Each copies the bottom
        // row's mute state so it starts out matching.
        while (_lines.Count <= track)
            _lines.Add(new Line { Muted = Bottom.Muted.ToArray() });
        On(_lines[track], () =>
        {
            _pieces.Add(piece);
            Hold();
        });
        Pick(piece);
        Height = WantedHeight;
        LayersChanged();
        // The index is read after the layout change, so it reflects the piece's final order among
        // the layers.
        return IndexOf(piece);
    }

    /// <summary>The words the picked piece carries, if any.</summary>
    public string? PickedWords => _picked?.Words;

    public bool SetPickedWords(string words, string picture, int pixelWidth, int pixelHeight, PixelSize frame)
    {
        return _picked is { } piece && SetWords(piece, words, picture, pixelWidth, pixelHeight, frame);
    }

    /// <summary>A place grown by the two factors about its own centre.</summary>
    private static Rect ScaledPlace(Rect place, double across, double high)
    {
        double width = place.Width * across, height = place.Height * high;
        return new Rect(place.Center.X - width / 2, place.Center.Y - height / 2, width, height);
    }

    /// <summary>Gives a captions piece new words and picture, scaling its
    /// place by how the drawn size compares to the place it had.</summary>
    private bool SetWords(Piece piece, string words, string picture,
        int pixelWidth, int pixelHeight, PixelSize frame)
    {
        // Only captions pieces take words. Sizes that are not positive leave the piece untouched
        // and return false.
        if (piece.Words == null || pixelWidth <= 0 || pixelHeight <= 0 || frame.Width <= 0)
            return false;
        // This is the share of the frame the new picture spans over the share the old place
        // spanned. For example, 960 of 1920 pixels is 0.5; with an old place width of 0.25, across
        // is 2.
        double across = (piece.Place is { } place0 && place0.Width > 0)
            ? pixelWidth / (double)frame.Width / place0.Width : 1;
        double high = (piece.Place is { } place1 && place1.Height > 0)
            ? pixelHeight / (double)frame.Height / place1.Height : 1;
        piece.Words = words;
        piece.Picture = picture;
        if (piece.Place is Rect place)
            piece.Place = ScaledPlace(place, across, high);
        // The keys are copied first because entries are written inside the loop.
        if (piece.Shaped is { } shaped)
            foreach (double width in shaped.Keys.ToList())
                if (shaped[width] is { } one)
                    shaped[width] = ScaledPlace(one, across, high);
        // Clearing Arranged makes the piece be laid out again with its new words.
        piece.Arranged = null;
        // The rows are listed first, since Changed runs for each row that holds the piece.
        foreach (var line in _lines.Where(one => one.Pieces.Contains(piece)).ToList())
            On(line, Changed);
        return true;
    }

    /// <summary>The id of the piece being edited, or 0.</summary>
    public int PickedId => _trimming && _picked is { } piece ? piece.Id : 0;

    /// <summary>The words, style and picture of the picked captions while
    /// they are being edited; null otherwise.</summary>
    public (string Words, TextStyle Style, string Picture)? PickedText
    {
        get
        {
            if (_trimming && _picked is { Text: { } style, Words: { } words, Picture: { } pic })
                return (words, style, pic);
            return null;
        }
    }

    /// <summary>Gives the picked captions new words, style and picture, and
    /// scales their place about its middle by the given share on each axis.
    /// False while no captions are being edited or an input is empty or not
    /// positive.</summary>
    public bool SetPickedText(
        string words, TextStyle style, string picture, double across, double high)
    {
        Rect Resized(Rect place)
        {
            // The place is scaled about its centre. For example, width 0.2 with across 1.5 becomes
            // 0.3, and the centre stays where it was.
            double wide = place.Width * across, tall = place.Height * high;
            return new Rect(place.Center.X - wide / 2, place.Center.Y - tall / 2, wide, tall);
        }

        // A non-null Text is what marks the picked piece as captions.
        if (!_trimming || _picked is not { Text: not null } caption ||
            words.Length == 0 || picture.Length == 0 || across <= 0 || high <= 0)
            return false;
        caption.Words = words;
        caption.Text = style;
        caption.Picture = picture;
        if (caption.Place is { } place)
            caption.Place = Resized(place);
        if (caption.Shaped is { } shaped)
            foreach (double width in shaped.Keys.ToList())
                if (shaped[width] is { } one)
                    shaped[width] = Resized(one);
        caption.Arranged = null;
        LayersChanged();
        return true;
    }

    public event Action? TextOpened;

    public bool IsTextLayer(int index) =>
        LaidAt(index) is var laid && laid is not null && laid.Value.Item2.Text != null;

    public bool IsInkLayer(int index) =>
        LaidAt(index) is var laid && laid is not null && laid.Value.Item2.Ink != null;

    /// <summary>The picked piece's drawing, its place and opacity while an
    /// ink piece is being edited; null otherwise.</summary>
    public (InkDrawing Drawing, Rect Place, double Opacity)? PickedInk
    {
        get
        {
            if (_trimming && _picked is { Ink: { } ink } piece)
                return (ink, PlaceOf(piece), piece.Opacity);
            return null;
        }
    }

    /// <summary>Stands the drawing in for the piece's own and gives it the
    /// picture showing it, moving its place from the old drawing's home to
    /// the new one's.</summary>
    public bool SetPickedInk(InkDrawing drawing, string picture)
    {
        if (!_trimming || _picked is not { Ink: { } ink } piece || picture.Length == 0)
            return false;
        // This must run before Ink is swapped, because it moves the place from the old drawing's
        // home to the new one's.
        piece.Place = InkDrawing.Retarget(PlaceOf(piece), ink.Home, drawing.Home);
        if (piece.Shaped is { } shaped)
            foreach (double width in shaped.Keys.ToList())
                if (shaped[width] is { } one)
                    shaped[width] = InkDrawing.Retarget(one, ink.Home, drawing.Home);
        piece.Ink = drawing;
        piece.Picture = picture;
        piece.Arranged = null;
        LayersChanged();
        return true;
    }

    /// <summary>Sets the opacity of the picked drawing. False while no ink
    /// piece is being edited.</summary>
    public bool ShowPickedInk(double opacity)
    {
        if (!_trimming || _picked is not { Ink: not null } piece)
            return false;
        piece.Opacity = Math.Clamp(opacity, 0, 1);
        LayersChanged();
        return true;
    }

    public event Action? InkOpened;

    /// <summary>When set, hits on clip bodies (moving, slipping, blading,
    /// opacity) are ignored so a press only scrubs; handles, the view, the
    /// head and the row buttons still work.</summary>
    public bool ScrubOnly { get; set; }
    /// <summary>
    /// Only the kinds listed below survive ScrubOnly. Any other hit becomes a hit on nothing.
    /// </summary>
    private Hit AsScrub(Hit hit)
    {
        bool scrub = ScrubOnly;
        if (scrub)
            switch (hit.What)
            {
                case Dragging.View:
                case Dragging.ViewStart:
                case Dragging.ViewEnd:
                case Dragging.TrimStart:
                case Dragging.TrimEnd:
                case Dragging.FadeIn:
                case Dragging.FadeOut:
                case Dragging.StretchStart:
                case Dragging.StretchEnd:
                case Dragging.Fold:
                case Dragging.Head:
                case Dragging.AddTrack:
                    scrub = false;
                    break;
            }
        if (scrub)
            return new Hit(Dragging.None, -1, -1, null);
        return hit;
    }

    /// <summary>Whether a press at the point would scrub: not on a gear of
    /// the piece being edited, nor on a handle, the head or the add-track
    /// button.</summary>
    public bool ScrubsAt(Point point, KeyModifiers keys)
    {
        // While a piece is being edited, a press on one of its gears never scrubs.
        bool scrub = !_trimming || GearAt(point) == null;
        if (scrub)
            switch (Hitting(point, keys).What)
            {
                case Dragging.TrimStart:
                case Dragging.TrimEnd:
                case Dragging.FadeIn:
                case Dragging.FadeOut:
                case Dragging.StretchStart:
                case Dragging.StretchEnd:
                case Dragging.Head:
                case Dragging.AddTrack:
                    scrub = false;
                    break;
            }

        return scrub;
    }

    /// <summary>The first layer track, from the one asked for upwards, that
    /// is clear from <paramref name="at"/> for <paramref name="length"/>
    /// seconds; one past the top row when none is.</summary>
    public int LandingTrack(int track, double at, double length)
    {
        // Negative tracks are treated as the first layer track.
        track = Math.Max(0, track);
        // The loop stops at the first clear row. When none is clear, track ends one past the top
        // row. For example, with BaseIndex 2 and 5 rows, tracks 0 and 1 are tried and 2 is
        // returned, so the caller adds a row.
        for (int index = BaseIndex; index + 1 + track < _lines.Count; track++)
        {
            Line line = _lines[index + 1 + track];
            if (On(line, () => Clear(at, length, null)))
                break;
        }

        return track;
    }

    /// <summary>The sound row nearest the bottom row that is clear from
    /// <paramref name="at"/> for <paramref name="length"/> seconds, or -1.</summary>
    private int SoundLanding(double at, double length)
    {
        // Sound rows lie below BaseIndex. They are searched from the one nearest the bottom row
        // down to index 0.
        for (int index = BaseIndex - 1; index >= 0; index--)
            if (On(_lines[index], () => Clear(at, length, null)))
                return index;

        return -1;
    }

    /// <summary>Places dragged sounds end to end on the first clear sound
    /// row, or below all rows when none has room.</summary>
    public void PlaceSound(double at, IReadOnlyList<Clip> adding)
    {
        if (adding.Count == 0)
            return;
        // The room needed is the total length, since the sounds go end to end. When no row has
        // room, -1 sends them below all rows.
        int pictureRow = SoundLanding(Math.Max(0, at), adding.Sum(clip => clip.Length));
        PlacePieces(at, adding, Math.Max(pictureRow, 0), fresh: pictureRow < 0);
    }

    /// <summary>Whether a sound is linked to a picked clip.</summary>
    private bool Follows(Piece piece) => piece.Link is { } picture && IsPicked(picture);

    /// <summary>Where a sound starts to stay in step with its clip, going by
    /// their source times and the clip's speed.</summary>
    private static double InStep(Piece sound, Piece clip) =>
        clip.At + (sound.In - clip.In) / clip.Speed;

    /// <summary>Records where a linked sound stands against its clip now:
    /// its offset, and the clip's edges and speed.</summary>
    private static void Retake(Piece sound)
    {
        if (sound.Link is not { } clip)
            return;
        // LinkShift is how far the sound sits from being in step. For example, a clip at 5 with In
        // 10 and speed 2, and a sound with In 14, gives an in-step start of 7; a sound at 8 has
        // shift 1.
        sound.LinkShift = sound.At - InStep(sound, clip);
        (sound.LinkIn, sound.LinkOut, sound.LinkSpeed) = (clip.In, clip.Out, clip.Speed);
    }

    /// <summary>Links a sound to a clip, with the row it is on as its home.</summary>
    private void Tie(Piece sound, Piece clip)
    {
        sound.Link = clip;
        sound.Home = LineOf(sound);
        Retake(sound);
    }

    /// <summary>Keeps each linked sound with its clip: edges and speed still
    /// matching the clip's last ones follow it, the offset is kept, and the
    /// sound is put back on its home row, the row it was on, or the nearest
    /// row with room, a new one when none has.</summary>
    private void FollowTheClips()
    {
        // Holding the pieces in a set makes each check for a linked clip a quick lookup.
        HashSet<Piece> present = new(AllPieces);
        List<(Piece One, Line Line, bool Moved)> changed = [];
        foreach (Line line in _lines)
        foreach (Piece sound in line.Pieces)
        {
            // A sound seen on an earlier row is not handled twice.
            if (sound.Link is not { } clip ||
                changed.Any(one => one.One == sound))
                continue;
            if (!present.Contains(clip))
            {
                // The clip is gone, so the link and the home row are dropped and the sound stays
                // where it is.
                sound.Link = null;
                sound.Home = null;
                continue;
            }

            // A sound moved without its clip keeps the new position: its offset and home are taken
            // afresh instead of pulling it back.
            if (IsPicked(sound) && !IsPicked(clip))
            {
                Retake(sound);
                sound.Home = line;
                continue;
            }

            var before = (sound.At, sound.In, sound.Out, sound.Speed);
            // An edge that matched the clip's last edge follows the clip; one the user moved apart
            // keeps its own value.
            if (Math.Abs(sound.In - sound.LinkIn) < 0.0005)
                sound.In = clip.In;
            if (Math.Abs(sound.Out - sound.LinkOut) < 0.0005)
                sound.Out = clip.Out;
            if (Math.Abs(sound.Speed - sound.LinkSpeed) < 1e-9)
                sound.Speed = clip.Speed;
            // When following would leave under one frame of source, the sound's old edges are
            // restored.
            if (sound.Out - sound.In < FrameSeconds * sound.Speed)
                (sound.In, sound.Out) = (before.In, before.Out);
            (sound.LinkIn, sound.LinkOut, sound.LinkSpeed) = (clip.In, clip.Out, clip.Speed);
            sound.At = Math.Max(0, InStep(sound, clip) + sound.LinkShift);
            // Fades are clamped again because the length may have changed.
            sound.FadeIn = Math.Clamp(sound.FadeIn, 0, sound.Length / 2);
            sound.FadeOut = Math.Clamp(sound.FadeOut, 0, sound.Length / 2);
            bool moved = Math.Abs(sound.At - before.At) > 1e-9 ||
                Math.Abs(sound.In - before.In) > 1e-9 ||
                Math.Abs(sound.Out - before.Out) > 1e-9 ||
                Math.Abs(sound.Speed - before.Speed) > 1e-12;
            changed.Add((sound, line, moved));
        }
        if (changed.Count == 0)
            return;
        // Every changed sound is lifted out before any is put back, so they do not block each
        // other's room.
        HashSet<Piece> lifted = changed.Select(one => one.One).ToHashSet();
        foreach (Line line in _lines)
            line.Pieces.RemoveAll(lifted.Contains);
        bool splits = false;
        // Sounds on their home row go first, then unmoved ones before moved ones, then by start.
        // Sounds already in place thus keep their room first.
        foreach (var one in changed
            .OrderBy(one => one.One.Home == one.Line ? 0 : 1)
            .ThenBy(one => one.Moved ? 1 : 0)
            .ThenBy(one => one.One.At))
        {
            Piece sound = one.One;
            // Whether the row has room for the sound where it stands, and the slot that keeps the
            // row ordered by start.
            bool Take(Line line, out int slot)
            {
                slot = line.Pieces.Count(other => other.At < sound.At);
                return line.Pieces.All(other => other.End <= sound.At + 0.0005 || other.At >= sound.End - 0.0005);
            }
            Line missed = sound.Home;
            Line target = missed != null && _lines.Contains(missed) ? missed : one.Line;
            sound.Home = target;
            int slot = 0;
            Line where = Take(target, out slot) ? target
                : _lines.Contains(one.Line) && Take(one.Line, out slot) ? one.Line
                : null;
            if (where == null)
            {
                // Neither row has room: look further from the bottom row,
                // and open a new row at that end when none has.
                int missedAt = _lines.IndexOf(target);
                // The search goes away from the bottom row: upward for rows above it, downward for
                // sound rows.
                int step = missedAt > BaseIndex ? 1 : -1;
                int index = missedAt + step;
                while (index >= 0 && index < _lines.Count && where == null)
                {
                    if (Take(_lines[index], out slot))
                        where = _lines[index];
                    index += step;
                }

                if (where == null)
                {
                    where = new Line { Muted = target.Muted.ToArray() };
                    // Inserting at 0 shifts every row index, and a new row changes the height,
                    // which is set below.
                    _lines.Insert(step > 0 ? _lines.Count : 0, where);
                    slot = 0;
                    splits = true;
                }
            }

            where.Pieces.Insert(slot, sound);
        }
        if (splits)
            Height = WantedHeight;
        // Empty rows that were not added on purpose are marked for tidying later.
        if (_lines.Any(line => line.Pieces.Count == 0 && !line.Added))
            _untidy = true;
    }

    /// <summary>Removes the sounds linked to clips that are gone, and drops
    /// them from the pick.</summary>
    private void TakeOutTheirSound(ICollection<Piece> gone)
    {
        if (gone.Count == 0)
            return;
        foreach (Line line in _lines)
            line.Pieces.RemoveAll(piece => piece.Link is { } link && gone.Contains(link));
        if (_picked is { Link: { } pair } && gone.Contains(pair))
            Pick(null);
        _alsoPieces.RemoveWhere(piece => piece.Link is { } link && gone.Contains(link));
    }

    /// <summary>Divides the sounds linked to a clip that was split at the
    /// given source time: a sound wholly after it follows the new half, one
    /// wholly before stays, and one across it is split in two.</summary>
    private void SplitTheirSound(Piece clip, Piece after, double source)
    {
        foreach (Line line in _lines)
            for (int index = 0; index < line.Pieces.Count; index++)
                if (line.Pieces[index].Link == clip)
                {
                    Piece piece = line.Pieces[index];
                    // A frame of source, scaled by speed, is allowed as slack either side, so a
                    // sound touching the cut is not split into a sliver.
                    if (piece.In >= source - FrameSeconds * piece.Speed)
                    {
                        piece.Link = after;
                        Retake(piece);
                    }
                    else if (piece.Out <= source + FrameSeconds * piece.Speed)
                    {
                        Retake(piece);
                    }
                    else
                    {
                        Piece half = piece.Copy();
                        half.In = source;
                        // The half starts later by the source skipped over the speed. For example,
                        // In 4, cut at 10 and speed 2 puts the half 3 seconds after the sound's
                        // start.
                        half.At = piece.At + (source - piece.In) / piece.Speed;
                        half.FadeIn = 0;
                        half.Link = after;
                        piece.Out = source;
                        piece.FadeOut = 0;
                        line.Pieces.Insert(index + 1, half);
                        Retake(piece);
                        Retake(half);
                        // The inserted half is skipped so it is not handled again.
                        index++;
                    }
                }
    }

    /// <summary>Removes the layer at the index; false when there is none.</summary>
    public bool RemoveLayer(int index)
    {
        if (LaidAt(index) is not { } laid)
            return false;
        var (line, piece) = laid;
        line.Pieces.Remove(piece);
        if (_picked == piece)
            Pick(null);
        _alsoPieces.Remove(piece);
        Tidy();
        Height = WantedHeight;
        LayersChanged();
        return true;
    }

    /// <summary>Sets a layer's site and size as fractions of the frame.
    /// False when there is no such layer or the size is not positive.</summary>
    public bool PlaceLayer(int index, double x, double y, double width, double height)
    {
        if (LaidAt(index) is not { } laid)
            return false;
        var piece = laid.Item2;
        // A size that is not positive is refused, and the layer keeps its old place.
        if (width <= 0 || height <= 0)
            return false;
        piece.Place = new Rect(x, y, width, height);
        LayersChanged();
        return true;
    }

    /// <summary>Sets a layer's opacity and fades, the fades held to half
    /// its length.</summary>
    public bool SetLayerLook(int index, double opacity, double fadeIn, double fadeOut)
    {
        if (LaidAt(index) is not { } laid)
            return false;
        var piece = laid.Item2;
        piece.Opacity = Math.Clamp(opacity, 0, 1);
        // Each fade is held to between zero and half the layer's length.
        piece.FadeIn = Math.Clamp(fadeIn, 0, piece.Length / 2);
        piece.FadeOut = Math.Clamp(fadeOut, 0, piece.Length / 2);
        LayersChanged();
        return true;
    }

    /// <summary>Sizes a piece's showing: to cover the frame, back to its
    /// own place, or to fit it. Sounds are left alone.</summary>
    private bool SizePiece(Piece piece, LayerSize size, Line line)
    {
        if (piece.Sound)
            return false;
        double shape = ShownShape(piece);
        double frame = FrameShape;
        piece.Place = size switch
        {
            LayerSize.Fill => CoverPlace(shape, frame),
            LayerSize.Reset => null,
            _ => FillPlace(shape),
        };
        LayersChanged();
        return true;
    }

    /// <summary>Sizes the picked piece and every other picked one.</summary>
    public bool SizePicked(LayerSize size)
    {
        bool done = false;
        foreach (var piece in (_picked == null ? Array.Empty<Piece>() : new[] { _picked })
            .Concat(PickedAll).Distinct().ToList())
        {
            var line = LineOf(piece);
            if (line != null)
                done |= SizePiece(piece, size, line);
        }

        return done;
    }

    /// <summary>A place for a showing of shape (width over height) to fill
    /// the frame, cropped to cover it rather than stretched.</summary>
    private static Rect CoverPlace(double shape, double frame)
    {
        if (shape <= 0 || frame <= 0)
            return new Rect(0, 0, 1, 1);
        // relative is the showing's shape over the frame's. For example, at 2 the place is twice
        // the frame wide at x -0.5, so both sides crop equally.
        double relative = shape / frame;
        return relative >= 1
            ? new Rect((1 - relative) / 2, 0, relative, 1)
            : new Rect(0, (1 - 1 / relative) / 2, 1, 1 / relative);
    }

    /// <summary>The row and piece at a layer index, or null when there is
    /// none.</summary>
    private (Line Line, Piece Piece)? LaidAt(int index)
    {
        if (index < 0)
            return null;
        // The nullable cast makes FirstOrDefault give null, not a default pair, when the index is
        // past the end.
        return LaidPieces().Skip(index).Select(one => ((Line, Piece)?)one).FirstOrDefault();
    }

    private int IndexOf(Piece piece)
    {
        int index = 0;
        foreach (var one in LaidPieces())
        {
            if (one.Item2 == piece)
                return index;
            index++;
        }

        return -1;
    }

    /// <summary>The index of the row a piece is on, -1 when it is on none.</summary>
    private int TrackOf(Piece piece) =>
        _lines.FindIndex(line => line.Pieces.Contains(piece));

    /// <summary>The index of the picked piece while one is being edited,
    /// or -1.</summary>
    public int SelectedLayer =>
        _picked is { } piece && _trimming ? IndexOf(piece) : -1;

    /// <summary>Where in its source the clip being edited starts; NaN when
    /// nothing is being edited or it is a picture.</summary>
    public double PickedSource =>
        _picked is { Picture: null } piece && _trimming ? piece.In
        : double.NaN;
}
