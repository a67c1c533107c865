using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    public event Action? LayerPicked;
    // The track under a point; -1 where there is none.
    public int TrackAt(Point point)
    {
        Line? line = LineAtY(point.Y);
        // Gives -1 when there is no line under the point.
        return line == null ? -1 : _lines.IndexOf(line);
    }

    // Drops every chosen thing but the first.
    private void ForgetTheOthers() => _alsoPieces.Clear();
    // Whether a thing counts as chosen — the first chosen or one of the
    // others — while trimming.
    private bool IsPicked(Piece piece) =>
        _trimming && (piece == _picked || _alsoPieces.Contains(piece));
    // The look a portrait stage takes, if any.
    public FrameLook? PortraitLook => _portraitLook;
    /// <summary>
    /// 0.5625 is 9:16. The 0.01 allowance absorbs rounding in stored shapes.
    /// </summary>
    public bool IsPortrait => Math.Abs(FrameShape - 0.5625) < 0.01;
    public bool IsLandscape => Math.Abs(FrameShape - LandscapeShape) < 0.01;
    // The landscape shape this edit reads by: a cut one, or else the
    // recording's own when it is wide, or 16:9.
    private double LandscapeShape => _croppedAspect > 0 ? _croppedAspect : FirstShape >= 1 ? FirstShape : 1.7777777777777777;
    public bool LandscapeCropped => _croppedAspect > 0;
    // The menu's number for a shape — 0 where it is the recording's own.
    private double AspectFor(double shape) =>
        Math.Abs(shape - FirstShape) < 0.01 ? 0 : shape;
    public double PortraitAspect => AspectFor(0.5625);
    public double LandscapeAspect => AspectFor(LandscapeShape);
    public void ShowShape(double aspect)
    {
        FrameAspect = aspect;
        // Stations are walked over a copy of the list, since a change handler may alter it.
        foreach (Line line in _lines.ToList())
            On(line, Changed);
    }
    public void SetPortraitLook(FrameLook look)
    {
        ToPortrait();
        // The same look chosen again re-places nothing; it only refreshes the stations.
        if (_portraitLook != look)
        {
            _portraitLook = look;
            Line main = Bottom;
            // The main station's pieces are always put again; an overlay only
            // while it still sits where the last look put it.
            Arrange(look, piece => !main.Pieces.Contains(piece)
                ? piece.Arranged is { } part && piece.Place is { } now
                    && SamePlace(now, part)
                : true);
        }
        foreach (Line line in _lines.ToList())
            On(line, Changed);
    }

    public double ShownSourceAt(double at)
    {
        // Stations are searched from the top down, stopping above the base station; the first
        // visible, playing, non-sound piece wins.
        for (int b = _lines.Count - 1; b > BaseIndex; b--)
        {
            if (!_lines[b].Hidden)
            {
                foreach (Piece piece in _lines[b].Pieces)
                {
                    if (Plays(piece) && !piece.Sound &&
                        at >= piece.At - 0.0005 && at < piece.End - 0.0005)
                    {
                        // The source time is clamped to the piece's own in and out points, so a
                        // speed or rounding overshoot stays inside it.
                        return Math.Clamp(
                            piece.In + (at - piece.At) * piece.Speed,
                            piece.In, piece.Out);
                    }
                }
            }
        }
        // Gives NaN when no ground recording plays at that moment.
        return On(Bottom, () => VideoAt(at) >= 0 ? SourceAt(at) : double.NaN);
    }
    // Whether the layer at that index is the ground layer.
    public bool IsGroundLayer(int index)
    {
        (Line line, _) = LaidAt(index) ?? (null!, null!);
        return ReferenceEquals(line, Bottom);
    }
    // Whether a piece belongs to the ground station.
    public bool OnMainTrack(object? key) =>
        key is Piece piece && Bottom.Pieces.Contains(piece);
    // Chooses one layer the way the stack's ordering says: 0 is the top.
    public void PickLayer(int index)
    {
        if (LaidAt(index) is (_, Piece piece))
        {
            Pick(piece);
        }
        else if (SelectedLayer >= 0)
        {
            Pick(null);
        }
    }
    // Chooses the layer at that index as the stack reads on that shape; where
    // nothing lies there, the choice is cleared.
    public void PickLayerOn(double aspect, int index)
    {
        Piece? piece = OnShape(aspect, () =>
            LaidAt(index) is (_, Piece one) ? one : null);
        if (piece != null) Pick(piece);
        else if (SelectedLayer >= 0) Pick(null);
    }
    // The layer index the chosen thing has for the preview on that shape.
    public int SelectedLayerOn(double aspect)
    {
        // Nothing counts as chosen outside trimming.
        if (_picked is not { } shown || !_trimming)
        {
            return -1;
        }
        return OnShape(aspect, () => IndexOf(shown));
    }
    // Every chosen thing, in stack order.
    private IReadOnlyList<Piece> PickedAll =>
        AllPieces.Where(IsPicked).ToList();
    // The indexes of the chosen pieces on the current station.
    public IReadOnlyList<int> SelectedPieces => _pieces
        .Select((piece, i) => (piece, i)).Where(one => IsPicked(one.piece))
        .Select(one => one.i).ToList();
    public IReadOnlyList<int> SelectedLayers => LaidPieces()
        .Select((one, i) => (one.Item2, i)).Where(one => IsPicked(one.Item1))
        .Select(one => one.i).ToList();
    // How many things are chosen; none outside trimming.
    public int PickedCount => _trimming ? AllPieces.Count(IsPicked) : 0;
    // Chooses everything, the ground's first piece shown in full.
    public void PickAll()
    {
        if (!_trimming)
        {
            return;
        }
        _gapPicked = null;
        _inputsPicked = false;
        _webcamPicked = false;
        _captionsPicked = false;
        // An existing first choice is kept. Otherwise the ground's first piece is used, or any
        // piece when the ground is empty.
        _picked ??= Bottom.Pieces.FirstOrDefault() ?? AllPieces.FirstOrDefault();
        _alsoPieces.UnionWith(AllPieces);
        // The first chosen piece is never also held among the others.
        if (_picked is { } one) _alsoPieces.Remove(one);
        InvalidateVisual();
        Raise(() => LayerPicked?.Invoke());
    }
    public void PickNone() => Pick(null);
    // A click toggles one thing's choice; taking out the first makes the
    // next chosen one first.
    private void TogglePiece(Piece piece)
    {
        _gapPicked = null;
        _inputsPicked = false;
        _webcamPicked = false;
        _captionsPicked = false;
        if (!IsPicked(piece))
        {
            if (_picked != null)
            {
                _alsoPieces.Add(_picked);
            }
            _picked = piece;
        }
        else if (_picked == piece)
        {
            // Taking out the first choice promotes the next chosen piece in stack order, or leaves
            // none.
            _picked = AllPieces.FirstOrDefault(other => _alsoPieces.Contains(other));
            if (_picked != null)
            {
                _alsoPieces.Remove(_picked);
            }
        }
        else
        {
            _alsoPieces.Remove(piece);
        }
        InvalidateVisual();
        Raise(() => LayerPicked?.Invoke());
    }
    // From the first chosen cell to this one: every cell between them in
    // time, on every station between, is chosen, and this one is shown in
    // full.
    private void PickRunTo(Piece piece)
    {
        // When the first choice is on no station, the run starts and ends at the clicked piece.
        Piece anchor = _picked is { } on && TrackOf(on) >= 0 ? on : piece;
        int first = Math.Min(TrackOf(anchor), TrackOf(piece));
        int last = Math.Max(TrackOf(anchor), TrackOf(piece));
        // The run goes by start times only, each end widened by 0.0005 s.
        double from = Math.Min(anchor.At, piece.At);
        double to = Math.Max(anchor.At, piece.At);
        for (int t = Math.Max(first, 0); t <= last && t < _lines.Count; t++)
        {
            // This spans every station between the two, including pieces neither end touched.
            _alsoPieces.UnionWith(_lines[t].Pieces.Where(
                other => other.At >= from - 0.0005 && other.At <= to + 0.0005));
        }
        if (_picked != null)
        {
            _alsoPieces.Add(_picked);
        }
        _picked = piece;
        _alsoPieces.Remove(piece);
        _gapPicked = null;
        _inputsPicked = false;
        _webcamPicked = false;
        _captionsPicked = false;
        InvalidateVisual();
        Raise(() => LayerPicked?.Invoke());
    }
    // Takes every chosen cell out of its station; the ground station keeps
    // at least one cell (it is the frame), and unless space is to be left,
    // what follows closes up. Returns false when there was nothing to take
    // out.
    public bool TakeOutPicked(bool leaveSpace)
    {
        if (!_trimming)
        {
            return false;
        }
        // Whatever needs nothing beside itself is the thing to take out; what
        // follows another piece goes along with its owner.
        var picked = PickedAll.Where(piece => !Follows(piece)).ToList();
        bool gone = false;
        // The pieces taken out, so their sound goes with them.
        var taken = new HashSet<Piece>();
        foreach (Line line in _lines.ToList())
        {
            // An earlier station's removal can drop a later station from the list, so stale
            // entries in the snapshot are skipped.
            if (!_lines.Contains(line)) continue;
            On(line, () =>
            {
                // Walking backwards keeps the indices not yet visited valid while pieces are
                // removed.
                for (int i = _pieces.Count - 1; i >= 0; i--)
                {
                    // The ground's last piece is never taken, because the frame needs one.
                    if (picked.Contains(_pieces[i]) && !IsTheLast(_pieces[i]))
                    {
                        taken.Add(_pieces[i]);
                        // Leaving space, or removing a piece that is not magnetic, takes the piece
                        // out alone. Otherwise the pieces after it close up.
                        if (leaveSpace || !Magnetic(_pieces[i]))
                        {
                            TakeOut(i);
                        }
                        else
                        {
                            // The leads are read before the removal so they can be put back onto
                            // the shifted pieces afterwards.
                            var relay = Leads().ToList();
                            TakeOutJoined(relay, i);
                            Relay(relay);
                        }
                        gone = true;
                    }
                }
                // Sound that belongs to any piece taken so far goes too, even sound on another
                // station.
                TakeOutTheirSound(taken);
                if (gone)
                {
                    Hold();
                }
            });
        }
        // The choice is cleared because its pieces may no longer exist.
        Pick(null);
        Tidy();
        Height = WantedHeight;
        if (gone)
        {
            Changed();
        }
        return gone;
    }
    // Makes a chosen piece the first of the choice, the one shown in full.
    private void FirstOf(Piece piece)
    {
        if (_picked == piece)
        {
            return;
        }
        if (_picked != null)
        {
            _alsoPieces.Add(_picked);
        }
        _alsoPieces.Remove(piece);
        _picked = piece;
        Raise(() => LayerPicked?.Invoke());
    }

    // Picks a station's whole contents — a click on its bar, shift (cmd on a
    // Mac) adding to what is already there.
    private void PickLine(Line line, bool adding)
    {
        if (!_trimming)
        {
            return;
        }
        _pressedLine = line;
        if (!adding)
        {
            Pick(null);
        }
        // An empty station clears the choice, unless adding, and picks nothing.
        if (line.Pieces.Count == 0)
        {
            return;
        }
        _gapPicked = null;
        _inputsPicked = false;
        _webcamPicked = false;
        _captionsPicked = false;
        if (_picked != null)
        {
            _alsoPieces.Add(_picked);
        }
        _picked = line.Pieces[0];
        _alsoPieces.UnionWith(line.Pieces);
        _alsoPieces.Remove(_picked);
        InvalidateVisual();
        Raise(() => LayerPicked?.Invoke());
    }
    // What the ground station shows at a moment on its own: the piece that
    // plays there, and the plain pictures shown at that time.
    public IReadOnlyList<LaidShown> PlainAt(double at)
    {
        var shown = new List<LaidShown>();
        if (!Bottom.Hidden) On(Bottom, () =>
        {
            int ground = VideoAt(at);
            var pics = PicturesAt(at);
            for (int i = 0; i < _pieces.Count; i++)
            {
                Piece piece = _pieces[i];
                double part;
                // The playing ground piece always draws fully; other plain pictures take the share
                // the picture list gives for that moment.
                if (i == ground)
                {
                    part = 1;
                }
                else if (piece.Picture is not { } path || !Plain(piece) ||
                    at < piece.At - 0.0005 || at > piece.End + 0.0005 ||
                    !pics.Any(one => one.Path == path))
                {
                    continue;
                }
                else
                {
                    part = pics.First(one => one.Path == path).Opacity;
                }
                Rect place = PlaceOf(piece);
                shown.Add(new LaidShown(piece, piece.Picture, part, place.X,
                    place.Y, place.Width, place.Height,
                    piece.Picture == null
                        ? Math.Clamp(piece.In + (at - piece.At) * piece.Speed,
                            piece.In, piece.Out)
                        : double.NaN, piece.Speed, 0, null, piece.Hidden,
                    SharesOf(piece.Window), piece.Turns,
                    BackdropOf(piece)));
            }
        });
        return shown;
    }

    // The key of the ground piece that plays at that moment — null where
    // none does.
    public object? DeckKeyAt(double at)
    {
        return On(Bottom, () =>
        {
            int ground = VideoAt(at);
            // The piece itself is the key, so it stays valid across edits.
            return ground < 0 ? null : (object?)_pieces[ground];
        });
    }

    // One ground piece on its own at a moment, drawn whole; null when the
    // index is out of range or the ground is hidden.
    public LaidShown? PlainPiece(int index, double at)
    {
        // A hidden ground gives null rather than an undrawn piece.
        if (index < 0 || index >= _pieces.Count || Bottom.Hidden)
        {
            return null;
        }
        Piece piece = _pieces[index];
        Rect place = PlaceOf(piece);
        return new LaidShown(piece, piece.Picture, 1, place.X, place.Y,
            place.Width, place.Height,
            piece.Picture == null
                ? Math.Clamp(piece.In + (at - piece.At) * piece.Speed,
                    piece.In, piece.Out)
                : double.NaN, piece.Speed, 0, null, piece.Hidden,
            SharesOf(piece.Window), piece.Turns, BackdropOf(piece));
    }
    // Everything the stack draws at that moment, back station first; a
    // hidden station's stills take no part and its recordings draw with no
    // opacity.
    public IReadOnlyList<LaidShown> LayersAt(double at) =>
        LayersAt(at, unfadedFirst: false);

    // The same, optionally drawing the ground's picture unfaded; its sound
    // still fades.
    public IReadOnlyList<LaidShown> LayersAt(double at, bool unfadedFirst)
    {
        var shown = new List<LaidShown>();
        foreach (Line line in _lines.ToList())
        {
            On(line, () =>
            {
                for (int i = 0; i < _pieces.Count; i++)
                {
                    Piece piece = _pieces[i];
                    // Plain ground pictures are left out here and reported by PlainAt. A hidden
                    // station still keeps its recordings so their sound plays.
                    if (at < piece.At - 0.0005 || at >= piece.End - 0.0005 ||
                        (ReferenceEquals(line, Bottom) && Plain(piece)) ||
                        (line.Hidden && !Plays(piece)))
                    {
                        continue;
                    }
                    double part = 1;
                    double audible = 1;
                    double arrive = FadeInOf(i);
                    if (arrive > 0.0005 && at - piece.At < arrive)
                    {
                        part *= Math.Max(0, at - piece.At) / arrive;
                    }
                    double leave = FadeOutOf(i);
                    if (leave > 0.0005 && piece.End - at < leave)
                    {
                        part *= Math.Max(0, piece.End - at) / leave;
                    }
                    // Loudness is taken before the ground is unfaded, so its sound keeps fading
                    // even when its picture does not.
                    audible = part;
                    if (unfadedFirst && ReferenceEquals(line, Bottom))
                    {
                        part = 1; // one ground beneath, whatever it fades
                    }
                    // An overlap with the previous piece ramps both picture and sound in from 0.
                    double enter = Overlap(i);
                    if (enter > 0.0005 && at - piece.At < enter)
                    {
                        double w = Math.Max(0, at - piece.At) / enter;
                        part *= w;
                        audible *= w;
                    }
                    double exit = Overlap(i + 1);
                    // Past the next piece's start, only the sound ramps out across the overlap;
                    // the picture stays until the piece ends.
                    if (exit > 0.0005 && at > _pieces[i + 1].At)
                    {
                        audible *= 1 - Math.Min(at - _pieces[i + 1].At,
                            exit) / exit;
                    }
                    // A hidden station or a sound draws nothing, though a
                    // recording still plays for its sound.
                    double opacity = line.Hidden || piece.Sound
                        ? 0 : piece.Opacity * part;
                    Rect place = PlaceOf(piece);
                    var frame = SharesOf(piece.Window);
                    if (Plays(piece))
                    {
                        double span = Math.Clamp(
                            piece.In + (at - piece.At) * piece.Speed,
                            piece.In, piece.Out);
                        shown.Add(new LaidShown(piece, null, opacity, place.X,
                            place.Y, place.Width, place.Height, span,
                            piece.Speed, audible, HeardLevels(line, piece),
                            piece.Hidden, frame, piece.Turns,
                            BackdropOf(piece)));
                    }
                    else if (opacity > 0)
                    {
                        shown.Add(new LaidShown(piece, piece.Picture, opacity,
                            place.X, place.Y, place.Width, place.Height,
                            double.NaN, 1, 0, null, piece.Hidden, frame,
                            piece.Turns, BackdropOf(piece)));
                    }
                }
            });
        }
        return shown;
    }

    // A hidden mask's rectangles; empty when the thing draws as usual.
    public IReadOnlyList<PixelRect> HiddenOf(int track, int index) =>
        PieceOn(track, index)?.Hidden ?? Array.Empty<PixelRect>();

    private Piece? PieceOn(int track, int index) =>
        track >= 0 && track < _lines.Count &&
        index >= 0 && index < _lines[track].Pieces.Count
            ? _lines[track].Pieces[index]
            : null;
    // Where a piece is right now — its station and its place on it.
    private (int track, int index)? SpotOf(Piece piece)
    {
        Line? line = LineOf(piece);
        return line == null
            ? null
            : (_lines.IndexOf(line), line.Pieces.IndexOf(piece));
    }
    public bool SetHidden(int track, int index, IReadOnlyList<PixelRect> parts)
    {
        Piece? piece = PieceOn(track, index);
        if (piece == null)
        {
            return false;
        }
        // Empty rectangles are dropped and at most 64 are kept.
        PixelRect[] next = parts.Where(part => part.Width > 0 && part.Height > 0)
            .Take(64).ToArray();
        // Returns false, and skips the redraw, when the mask is unchanged.
        if ((piece.Hidden ?? Array.Empty<PixelRect>())
            .SequenceEqual(next))
        {
            return false;
        }
        // An empty mask is stored as null, which means the piece draws as usual.
        piece.Hidden = next.Length == 0 ? null : next;
        InvalidateVisual();
        return true;
    }
    // Every piece's hidden rectangles, moved as the frame they are kept in changes shape or size.
    public void MoveHidden(Func<PixelRect, PixelRect> moved)
    {
        foreach (Piece piece in AllPieces.Where(piece => piece.Hidden != null))
            piece.Hidden = piece.Hidden!.Select(moved).ToArray();
    }
    // Where a piece sits within the frame, 0 to 1 — the spot it fills.
    public Rect PlaceOfPiece(int track, int index) =>
        PieceOn(track, index) is { } piece ? PlaceOf(piece) : new Rect(0, 0, 1, 1);
    // When a piece plays — its own stretch, wherever it belongs.
    public (double start, double end)? SpanOfPiece(int track, int index) =>
        PieceOn(track, index) is { } piece ? (piece.At, piece.End) : null;
    // And which part of the recording it shows; null for the whole frame.
    public PixelRect? WindowOf(int track, int index) =>
        PieceOn(track, index)?.Window;
    // How far a piece's picture is turned, in quarter turns.
    public int TurnsOf(int track, int index) =>
        PieceOn(track, index)?.Turns ?? 0;
    // A piece's key — the piece itself, a handle that stays valid however
    // the stack changes.
    public object? PieceKey(int track, int index) => PieceOn(track, index);
    // Where a key's piece sits in the stack right now.
    public (int track, int index)? SpotOfKey(object key) =>
        key is Piece piece ? SpotOf(piece) : null;
    // Which part of the thing's recording shows — null for the whole
    // picture — and where it sits in the frame.
    public bool CropPiece(int track, int index, PixelRect? window, Rect place)
    {
        // Sound pieces and places with no area are refused.
        if (!_trimming || PieceOn(track, index) is not { } piece || piece.Sound ||
            place.Width <= 0 || place.Height <= 0)
        {
            return false;
        }
        // A window with no area means the whole picture.
        piece.Window = window is { Width: > 0, Height: > 0 } frame
            ? frame : null;
        piece.Place = place;
        On(_lines[track], Changed);
        return true;
    }
    // A clockwise turn, in quarters, for what is chosen — or for the cell
    // under a right click when nothing is; odd quarters swap a placed
    // piece's width and height around its centre. False when nothing turns.
    public bool TurnPicked(int quarters, (int Track, int Index)? spot = null)
    {
        // Brings any count into 0..3, so -1 becomes 3 (one quarter counter-clockwise) and 4 or -4
        // becomes 0, which turns nothing.
        int step = ((quarters % 4) + 4) % 4;
        if (!_trimming || step == 0)
        {
            return false;
        }
        var turning = PickedAll.Where(piece => !piece.Sound).ToList();
        // The cell read beneath a right click — only when nothing is
        // chosen, so a selection turns instead.
        if (turning.Count == 0 && spot is { } under &&
            PieceOn(under.Track, under.Index) is { Sound: false } one)
        {
            turning.Add(one);
        }
        if (turning.Count == 0)
        {
            return false;
        }
        double shape = FrameShape;
        foreach (Piece piece in turning)
        {
            piece.Turns = (piece.Turns + step) % 4;
            if (step % 2 == 1 && piece.Place is { } at)
            {
                // Place is held in frame fractions, so a quarter turn must rescale by the frame's
                // shape to keep the picture's pixel proportions. For example, a 0.5 by 0.5 place
                // on a 16:9 frame becomes about 0.281 wide by 0.889 tall, still around the same
                // centre.
                double fitted = at.Height / shape;
                double across = at.Width * shape;
                piece.Place = new Rect(
                    at.Center.X - fitted / 2, at.Center.Y - across / 2,
                    fitted, across);
            }
        }
        foreach (Line line in _lines.Where(l => l.Pieces.Any(turning.Contains)).ToList())
        {
            On(line, Changed);
        }
        return true;
    }
    // What shows behind a shrunk piece with its backdrop on; null when it
    // has none or fills the frame.
    private Rect? BackdropOf(Piece piece) =>
        !piece.Backdrop || piece.Sound
            || Covers(PlaceOf(piece))
            ? null : CoverPlace(ShownShape(piece), FrameShape);
    // Whether a place fills the whole frame.
    private static bool Covers(Rect place) =>
        place.X <= 0.0005 && place.Y <= 0.0005 &&
        place.Right >= 0.9995 && place.Bottom >= 0.9995;
    // Whether a piece has its backdrop on.
    public bool BackdropOn(int track, int index) =>
        PieceOn(track, index)?.Backdrop ?? false;
    // Whether the piece at that index on the current station has its
    // backdrop on.
    public bool IsBackdropped(int index) =>
        index >= 0 && index < _pieces.Count && _pieces[index].Backdrop;
    // Turns the chosen things' backdrop on or off in one stroke.
    public bool SetBackdrop(bool on, (int Track, int Index)? spot = null)
    {
        if (!_trimming)
        {
            return false;
        }
        // The chosen things, or the cell under a right click when nothing is.
        var toggling = PickedAll.Where(r => !r.Sound).ToList();
        // A right click only counts when nothing is chosen, so a selection always wins.
        if (toggling.Count == 0 && spot is { } under &&
            PieceOn(under.Track, under.Index) is { Sound: false } pointed)
        {
            toggling.Add(pointed);
        }
        bool toggled = false;
        // Only pieces not already in the wanted state change, so the return value says whether
        // anything did.
        foreach (Piece piece in toggling.Where(
            r => r.Backdrop != on))
        {
            piece.Backdrop = on;
            toggled = true;
        }
        if (toggled)
        {
            LayersChanged();
        }
        return toggled;
    }
    // Puts the main station's pieces and the overlays above it where the
    // look wants them; which says what may be moved.
    private void Arrange(FrameLook look, Func<Piece, bool> which)
    {
        double shape = FrameShape;
        Line main = Bottom;
        foreach (Piece piece in main.Pieces.Where(
            piece => !piece.Sound && which(piece)))
        {
            // Fill covers the frame; the other looks fit the picture (the blurred one over its backdrop).
            piece.Place = look == FrameLook.Fill ? CoverPlace(
                ShownShape(piece), shape) : null;
            piece.Backdrop = look == FrameLook.FitOverBlur;
        }
        Rect band = look == FrameLook.FitOverBlur
            ? new Rect(0, 0, 1, 1) : FillPlace(FirstShape);
        foreach (Piece piece in _lines
            .Where(line => _lines.IndexOf(line) > _lines.IndexOf(main))
            .SelectMany(line => line.Pieces))
        {
            if (piece.Sound || piece.Place is not { } place || !which(piece))
            {
                continue;
            }
            double shapeW = place.Width, shapeH = place.Height;
            if (look == FrameLook.FitOverBlur)
            {
                // The overlay shrinks until it is at most 0.9 wide and 0.4 tall, and it never
                // grows. For example, 1.2 by 0.3 scales by 0.75 to 0.9 by 0.225.
                double fitted = Math.Min(1, Math.Min(0.9 / shapeW, 0.4 / shapeH));
                shapeW *= fitted;
                shapeH *= fitted;
                // The overlay is centred across the frame, and its top is clamped so it stays
                // inside the frame vertically; an overlay taller than the frame is pinned to the
                // top.
                piece.Place = new Rect(
                    0.5 - shapeW / 2,
                    Math.Clamp(place.Center.Y - shapeH / 2, 0,
                        Math.Max(0, 1 - shapeH)),
                    shapeW, shapeH);
            }
            else
            {
                // Above the middle the overlay goes into the strip over the main picture's band,
                // otherwise into the strip below it.
                Rect slot = place.Center.Y < 0.5
                    ? new Rect(0, 0, 1, band.Y)
                    : new Rect(0, band.Bottom, 1,
                        1 - band.Bottom);
                // A strip under 0.02 tall is treated as no room at all, so the overlay is not
                // squeezed to nothing.
                if (slot.Height < 0.02)
                {
                    // The tall cut left no room to stack into — centred at
                    // its own height instead.
                    piece.Place = new Rect(0.5 - shapeW / 2, place.Y,
                        shapeW, shapeH);
                }
                else
                {
                    // As with the blur look, the overlay only shrinks to fit its strip and never
                    // grows.
                    double scale = Math.Min(1, Math.Min(slot.Width / shapeW,
                        slot.Height / shapeH));
                    shapeW *= scale;
                    shapeH *= scale;
                    piece.Place = new Rect(
                        0.5 - shapeW / 2,
                        slot.Center.Y - shapeH / 2,
                        shapeW, shapeH);
                }
            }
            // The place this look gave is recorded, so a later look moves the overlay only if it
            // still sits here and has not been moved by hand.
            piece.Arranged = piece.Place;
        }
    }
}
