using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Threading;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline
{
    /// <summary>
    /// The shape of a picture by its path — positive when known, zero without it.
    /// </summary>
    public System.Func<string, double>? PictureShape { get; set; }

    /// <summary>The shape of the film at a source time: its filmstrip's aspect when known; where none is known, zero inside a clip's film and <see cref="ClipShape"/> elsewhere.</summary>
    private double ShapeAt(double source)
    {
        var index = FilmOf(source);
        var film = index >= 0 ? _clipFilms[index].Film : _film;
        if (film is null || !(film.Aspect > 0))
            return FilmOf(source) >= 0 ? 0 : ClipShape;
        return film.Aspect;
    }

    /// <summary>The shape used for the film where no filmstrip has reported one.</summary>
    public double ClipShape { get; set; }

    /// <summary>Where a piece is framed, by the shape it shows.</summary>
    private Rect FillPlace(Piece piece) => FillPlace(ShownShape(piece));

    /// <summary>The shape a piece shows — its picture's shape, else the film's at its start; zero where nothing is known. A crop window scales it by its own shape against the first recording's, and an odd number of quarter-turns flips it.</summary>
    private double ShownShape(Piece piece)
    {
        // The start is nudged by half a thousandth so a piece starting on a film boundary is read
        // from the film it opens into.
        var native = piece.Picture is not null ? PictureShape?.Invoke(piece.Picture) ?? 0 : ShapeAt(piece.In + 0.0005);
        if (native <= 0) return 0;
        if (piece.Window is { Width: > 0, Height: > 0 } window)
            native *= (double)window.Width / window.Height / FirstShape;
        // An odd number of quarter-turns swaps width and height, so 16/9 becomes 9/16.
        return piece.Turns % 2 == 1 ? 1 / native : native;
    }

    /// <summary>THE OUTPUT'S DECLARED SHAPE — zero while none is declared.
    /// <para>Changing it keeps each piece's place and backdrop for the shape it leaves, and gives back those kept for the new shape; a place never framed at the new shape is carried across.</para></summary>
    public double FrameAspect
    {
        get => _frameAspect;
        set
        {
            var aspect = Math.Max(0, value);
            // Aspects within 1e-9 count as unchanged, so nothing is moved or stored.
            if (Math.Abs(aspect - _frameAspect) < 1e-9) return;

            var from = _frameAspect;
            // FrameShape falls back to FirstShape while no aspect is declared, so the shape read
            // before and after the change may differ from the raw aspect values.
            var was = FrameShape; // The shape whose places are being let go, before the cut moves to the new one
            _frameAspect = aspect;
            var to = FrameShape;
            foreach (var piece in AllPieces)
            {
                // Kept for the shape being left, and given back the one it had at this shape if it was framed here
                // before — or carried across from where it is
                (piece.Shaped ??= new())[ShapeKey(from)] = piece.Place;
                // A place framed before at the new shape is taken out of the store, so the store
                // only ever holds shapes not currently in use.
                if (piece.Shaped.Remove(ShapeKey(aspect), out var kept)) piece.Place = kept;
                else if (piece.Place is { } place) piece.Place = Carried(place, was, to);

                // The backdrop choice is kept per shape the same way
                (piece.Backdrops ??= new())[ShapeKey(from)] = piece.Backdrop;
                // A backdrop with none kept for the new shape stays as it is; it is not carried
                // across.
                if (piece.Backdrops.Remove(ShapeKey(aspect), out var cut)) piece.Backdrop = cut;
            }

            // One rebuild covers every piece after all have been moved.
            LayersChanged();
        }
    }

    /// <summary>Whether the portrait eye is the one shown.</summary>
    public bool EyesOnPortrait
    {
        get => _eyesOnPortrait;
        set
        {
            if (_eyesOnPortrait == value) return;
            _eyesOnPortrait = value;
            ShowTheEyes();
        }
    }

    /// <summary>Whether both eyes are shown at once.</summary>
    public bool EyesOnBoth
    {
        get => _eyesOnBoth;
        set
        {
            if (_eyesOnBoth == value) return;
            _eyesOnBoth = value;
            ShowTheEyes();
        }
    }

    /// <summary>Whether an eye is open right now: the shown one, or — while both are on — the other one too.</summary>
    private bool EyeOpen(System.Func<bool, bool> shownOn) =>
        shownOn(EyesOnPortrait) || EyesOnBoth && shownOn(!EyesOnPortrait);

    private void ShowTheEyes()
    {
        // The main, webcam and captions rows each refresh their own eye
        ShowTheEye();
        // The webcam and captions rows refresh separately because each has its own eye.
        ShowTheWebcamEye();
        ShowTheCaptionsEye();
    }

    /// <summary>A shape's key for a per-shape crop — to the thousandth, so one frame's float rounding never checks in as another.</summary>
    private static double ShapeKey(double shape) => Math.Round(Math.Max(0, shape), 3);

    /// <summary>The crop's own key: at the portrait shape under a portrait look it is raised by a thousand, so those crops are kept apart from the others.</summary>
    private double PlaceKey(double shape) =>
        ShapeKey(shape) + (_portraitLook is { } look && look is >= FrameLook.Fill and <= FrameLook.FitOverBlur
            && Math.Abs(ShapeKey(shape) - ShapeKey(PortraitAspect)) < 1e-9 ? 1000 : 0);

    /// <summary>A place at a new frame shape — the same patch carried across around its centre, clamped back into the frame where it was inside it.</summary>
    private static Rect Carried(Rect place, double from, double to)
    {
        // The normalized size says nothing about the patch's real size on its own, so both sides are carried through
        // each shape's own extent, which refits over the new cut's without moving its centre
        var (fw, fh) = End(from > 0 ? from : 1);
        var (tw, th) = End(to > 0 ? to : 1);
        // A zero or missing shape is treated as 1 on either side, so the sizes are carried as if
        // square.
        var w = place.Width * fw / tw;
        var h = place.Height * fh / th;
        var x = place.Center.X - w / 2;
        var y = place.Center.Y - h / 2;
        // A patch that stays inside the frame is steered back in bounds; one already past an edge keeps its place,
        // relative to the frame
        if (place.X >= -0.0005 && place.Right <= 1.0005 && w <= 1) x = Math.Clamp(x, 0, 1 - w);
        if (place.Y >= -0.0005 && place.Bottom <= 1.0005 && h <= 1) y = Math.Clamp(y, 0, 1 - h);
        return new(x, y, w, h);
    }

    /// <summary>A frame shape's extent, at the one height every cut of the picture shares.</summary>
    private static (double Width, double Height) End(double shape) => (shape, 1);

    /// <summary>THE FRAME: what the track places things by and the film draws by — the declared output's own shape, else its first recording's.</summary>
    private double FrameShape => _frameAspect > 0 ? _frameAspect : FirstShape;

    /// <summary>The backdrop bar's blur strength, <c>0</c>…<c>1</c> — how soft the fill is.</summary>
    public double BackdropBlur
    {
        get => _backdropBlur;
        set
        {
            // The value is clamped to 0 to 1 before comparing, so an out-of-range set that clamps
            // to the current value changes nothing.
            var blur = Math.Clamp(value, 0, 1);
            if (Math.Abs(blur - _backdropBlur) < 1e-9) return;
            _backdropBlur = blur;
            LayersChanged();
        }
    }
}
