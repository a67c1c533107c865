using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// <summary>Everything the cut is made of, to be put back by <see cref="Restore"/>: the bottom line's
    /// clips, the lines above and under it, the overlay rows and the frame.</summary>
    public CutState Snapshot()
    {
        var main = Bottom;
        // Lines before the main one go to Under, and the rest go to Lines. With [u0, main, a1,
        // a2], at is 1, Under is [u0] and Lines is [a1, a2].
        int at = _lines.IndexOf(main);
        // The dictionaries are copied, so later edits to the live maps leave this snapshot
        // unchanged.
        return new CutState(ClipsOf(main), FadeOut, MutesOf(main))
        {
            Lines = _lines.Skip(at + 1).Select(StateOf).ToArray(),
            Under = _lines.Take(at).Select(StateOf).ToArray(),
            MainId = main.Id,
            Inputs = Pairs(_inputsParts.State()),
            InputsOwn = _inputsOwn,
            InputsShown = _shownHere,
            InputsShaped = new Dictionary<double, PressesPlace>(_inputsShaped),
            WebcamShaped = new Dictionary<double, Rect>(_webcamShaped),
            Webcam = Pairs(_webcamParts.State()),
            WebcamShown = _webcamShownHere,
            WebcamOwn = _webcamOwn,
            Captions = Pairs(_captionsParts.State()),
            CaptionsOwn = _captionsOwn,
            CaptionsShown = _captionsShownHere,
            CaptionsShaped = new Dictionary<double, SaidPlace>(_captionsShaped),
            Said = SaidState(),
            Shape = _frameAspect,
            Cropped = _croppedAspect,
            BackdropBlur = _backdropBlur,
            BackdropDark = _backdropDark,
            // 0 is no portrait look; a look counts from 1.
            Portrait = _portraitLook is { } look ? (int)look + 1 : 0,
        };

        // Only the field names change here, and a null stays null.
        static (double At, double Out)[]? Pairs((double From, double To)[]? parts)
            => parts?.Select(part => (part.From, part.To)).ToArray();
    }

    /// <summary>Puts the cut back as <see cref="Snapshot"/> took it.</summary>
    public void Restore(CutState cut)
    {
        DropTheDrag();
        var made = new Dictionary<int, Piece>();
        // A link may name a piece on a later line, so links are only gathered here and resolved
        // after every line exists.
        var links = new List<(Piece, int)>();
        _lines.Clear();
        // Under, then main, then Lines puts main back at index Under.Length, as Snapshot split it.
        foreach (var state in cut.Under ?? []) _lines.Add(LineOf(state.Pieces, state.Muted, state.Id, state.Added, state.Captions));
        // The main line is never marked Added or Captions.
        var main = LineOf(cut.Pieces, cut.Muted, cut.MainId, false, false);
        _lines.Add(main);
        foreach (var state in cut.Lines ?? []) _lines.Add(LineOf(state.Pieces, state.Muted, state.Id, state.Added, state.Captions));
        // A sound clip is tied to its picture by the picture's id, once every piece is made.
        foreach (var (piece, link) in links) piece.Link = made.GetValueOrDefault(link);
        // The main line is also the one worked on after a restore.
        _main = main;
        _line = main;
        _inputsParts.Restore(Parts(cut.Inputs));
        _inputsOwn = cut.InputsOwn;
        _shownHere = cut.InputsShown;
        Refill(_inputsShaped, cut.InputsShaped);
        Refill(_webcamShaped, cut.WebcamShaped);
        _webcamParts.Restore(Parts(cut.Webcam));
        _webcamShownHere = cut.WebcamShown;
        _webcamOwn = cut.WebcamOwn;
        _captionsParts.Restore(Parts(cut.Captions));
        _captionsOwn = cut.CaptionsOwn;
        _captionsShownHere = cut.CaptionsShown;
        Refill(_captionsShaped, cut.CaptionsShaped);
        _frameAspect = cut.Shape;
        _croppedAspect = cut.Cropped;
        _backdropBlur = cut.BackdropBlur;
        _backdropDark = cut.BackdropDark;
        // This undoes Snapshot's count from 1. A Portrait of 0 gives no look, and 3 gives look 2.
        _portraitLook = cut.Portrait > 0 ? (FrameLook)(cut.Portrait - 1) : null;
        // The picks refer to pieces that are gone, so they are cleared.
        _alsoPieces.Clear();
        _picked = null;
        _gapPicked = null;
        RestoreSaid(cut.Said);
        Height = WantedHeight;
        ShowTheEyes();
        Changed();
        LayersChanged();

        Line LineOf(Clip[] clips, bool[] muted, int id, bool added, bool captions)
        {
            var line = new Line { Added = added, Captions = captions, Muted = muted?.ToArray() ?? [] };
            // An id of 0 or less is not kept, and the line keeps the id new Line gave it.
            if (id > 0)
            {
                line.Id = id;
                Line.Past(id);
            }
            foreach (var clip in clips ?? [])
            {
                var piece = PieceOf(clip);
                if (clip.Id > 0)
                {
                    piece.Id = clip.Id;
                    Piece.Past(clip.Id);
                    made[clip.Id] = piece;
                }
                // A Link of 0 means the clip has no link.
                if (clip.Link != 0) links.Add((piece, clip.Link));
                line.Pieces.Add(piece);
            }
            return line;
        }

        static (double From, double To)[]? Parts((double At, double Out)[]? pairs)
            => pairs?.Select(pair => (pair.At, pair.Out)).ToArray();

        static void Refill<T>(Dictionary<double, T> into, IReadOnlyDictionary<double, T>? from)
        {
            into.Clear();
            // A null source leaves the map empty.
            foreach (var (key, value) in from ?? new Dictionary<double, T>()) into[key] = value;
        }
    }

    /// <summary>A line's clips, read as if it were the line worked on.</summary>
    private Clip[] ClipsOf(Line line)
    {
        var was = _working;
        // ClipOf reads the line in _working, so it is swapped in. The finally puts the old line
        // and depth back even if ClipOf throws.
        _deep++;
        _working = line;
        try
        {
            return Enumerable.Range(0, line.Pieces.Count).Select(ClipOf).ToArray();
        }
        finally
        {
            _working = was;
            _deep--;
        }
    }

    private LineState StateOf(Line line)
        => new(ClipsOf(line), MutesOf(line), line.Added) { Id = line.Id, Captions = line.Captions };
}
