/*
 * Keeps the captions row of the timeline: the typed lines given to SetCaptions, the spans of the
 * row that are left after splits and deletes, which of those spans or single lines is picked,
 * whether the row is shown on each frame side, and where it sits for each frame shape. Each line
 * is laid as a chip under every piece that passes the Pressing test, by turning its film times
 * into timeline positions through the piece's In and Speed. The chips are kept in _saidChips and
 * rebuilt while drawing only when a hash of their inputs changes. Press handling reads the same
 * list, so CaptionsUnder lays the chips again before it reads them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

// The timeline, under the preview.
public sealed partial class Timeline : Control
{
    // THE CAPTIONS ROW — the lines the chain typed, written under the
    // preview as a coloured row with real pieces: split, delete, hold
    // and move.
    private readonly Line _captionsLine = new();

    // THE LINES, what the chain typed. Null when there are none.
    private IReadOnlyList<SaidLine>? _saidLines;
    /// <summary>
    /// The spans the row still holds. Each is read against ContentEnd, and BringBackCaptions and
    /// ClearCaptions reset them.
    /// </summary>
    private readonly OverlayParts _captionsParts = new();
    // THE CAPTIONS ROW IS THE OPEN ONE. Kept on the row rather than
    // asked of it.
    private bool _captionsPicked;
    /// <summary>
    /// Index of the picked span. PickCaptions and RestoreCaptions clamp it to 0..Count-1, and it is
    /// 0 when there are no spans.
    /// </summary>
    private int _captionsPart;
    /// <summary>
    /// What the user chose for each frame side. CaptionsShownOn looks here before it looks at
    /// _captionsAtFirst.
    /// </summary>
    private ShownOn _captionsShownHere;
    private ShownOn _captionsAtFirst;

    // THE NAME WRITTEN ON THE ROW, when the user gave the row one.
    private string? _captionsOwn;

    // WHERE THE ROW SITS, per frame shape.
    private readonly Dictionary<double, SaidPlace> _captionsShaped = new();

    // Recomputed only when the row or the pieces move or the lines change.
    private List<SaidChip> _saidChips = new();
    /// <summary>
    /// The hash of the inputs _saidChips was laid for. Drawing ORs 1 into the hash, so a fresh
    /// value is never the initial 0 and the first draw always lays the chips.
    /// </summary>
    private int _saidChipsFor;

    // The formatted name of each chip, cleared when the ink changes.
    private readonly Dictionary<string, FormattedText> _saidNames = new();
    /// <summary>
    /// The ink the cached names were made with. The names carry an ink brush, so they go stale when
    /// the ink changes.
    /// </summary>
    private Color _saidNamesInk;

    // THE GEAR, kept for the click.
    private Rect? _captionsGear;

    private IReadOnlyList<(double From, double To)> _saidWaiting = [];
    private string? _saidWaitingWords;
    private bool _saidWaitingMoves;
    private DispatcherTimer? _saidWaitingBeat;
    private double _filmRow;
    private double _duration;
    private double _position;
    private double _hover;
    private double _hoverY;
    private Line? _hoverLine;
    private bool _headHover;
    private Head[]? _headsHover;
    private double _momentHoverAt;
    private bool _trimming;
    private readonly List<Lane> _lanes = new();
    private readonly List<double> _marks = new();
    private readonly List<GameEvent> _events = new();
    private IReadOnlyList<Moment>? _moments;
    private string? _momentsIn;
    private Dragging _dragging;
    private (Line?, int, int) _levelHover;
    private double _pressX;
    private double _pressAt;
    private double _pressSeek;
    private int _levelLane;
    private Line? _dragLine;
    private (int, int) _gripHover;
    private readonly List<Line> _lines = new();
    private Line? _working;
    private Line? _main;
    private int _deep;
    private readonly List<Action> _held = new();
    private bool _untidy;
    private Line? _pressedLine;
    private double _extent;
    private Piece? _picked;
    private bool _pendingFlag;
    private bool _unsnapped;
    private double _snappedTo;
    private bool _blade;
    private IReadOnlyList<ClipFilm> _clipFilms = [];
    private bool _positioning;
    private Piece? _gapPicked;
    private (List<Piece>, List<double>, List<double>)? _carryFrom;
    private (int, bool, double, double)? _heldDrop;
    private readonly HashSet<Piece> _alsoPieces = new();
    private bool _aloneOnLet;
    private int _pickOnLet;
    private FrameLook? _portraitLook;
    private double _croppedAspect;
    private int _layersHeld;
    private bool _layersMissed;
    private bool _pointerIn;
    private readonly Dictionary<(string, double), Rect> _tagBoxes = new();
    private Line? _tagHover;
    private double _headerWidth;
    private (HeadKey, Line?, int) _headKeyHover;
    private bool _addHover;
    private Line? _trackHeld;
    private double _trackPressY;
    private bool _trackMoved;
    private int _trackTo;
    private double _frameAspect;
    private bool _eyesOnPortrait;
    private bool _eyesOnBoth;
    private double _backdropBlur;
    private double _backdropDark;
    private Line? _madeByCarry;
    private bool _madeUnder;
    private bool _holdingFiles;
    private (double At, string Name, int[] Lanes, bool Sound)[]? _clips = [(0, "", null, false)];
    private double[]? _keyframes;
    private double _viewFrom;
    private double _viewSpan;
    private long _lookedAt;
    private double _heldSpan;
    private double _heldStep;
    private double _heldCap;
    private double _barHeld;
    private (double, double) _barEnds;
    private Dragging _barHover;
    private Point _heldAt;
    private DispatcherTimer? _edgeScroll;
    private Filmstrip _film;
    private string? _seenBy;
    private double _mostRows;
    private double _rowsScroll;
    private double _carryAt;
    private readonly Dictionary<string, FormattedText> _rulerTexts = new();
    private Color _rulerInk;
    private Piece? _holding;
    private double _grabbed;
    private double _pressIn;
    private double[]? _pressAts;
    private double[]? _pressLeads;
    private bool _pressJoined;
    private double _headAtPress;
    private bool _headInHeld;
    private bool _headInEdit;
    private bool _levelAll;
    private double _pressSpeed;
    private readonly Dictionary<Line, (List<Piece>, List<double>, List<double>)> _carriedFrom = new();
    private CutState _pressState;
    private IPointer? _pressPointer;
    private double _wholeFrom;
    private double _keptTo;
    private Dictionary<int, FilmPlace>? _filmWas;
    private int _firstWas;
    private int _borrowed;
    private double _filmShift;
    private int _trimmedHover;
    private RowStep _offered;
    private Head[]? _pressHeads;
    private ContextMenu? _momentMenu;
    private string? _pendingText;
    private IReadOnlyList<InputStretch>? _stretches;
    private InputStretch[][]? _rows;
    private readonly Line _inputsLine = new();
    private bool _inputsPicked;
    private readonly OverlayParts _inputsParts = new();
    private int _inputsPart;
    private int _inputsHeld;
    private ShownOn _shownHere;
    private ShownOn _inputsAtFirst;
    private string? _inputsOwn;
    private readonly Dictionary<double, PressesPlace> _inputsShaped = new();
    private List<Chip>? _chips;
    private int _chipsFor;
    private int _chipsLaid;
    private ChipTiles _tiles;
    private (PixelSize, Rect, Rect) _lastTileForTest;
    private (double From, double To)? _range;
    private Dragging _rangeHover;
    private Dragging _rangeTipped;
    private double _rangeAnchor;
    private double _rangeClickSeek;
    private double _rulerSeek;
    private DispatcherTimer? _rulerWait;
    private List<(long Id, SaidLine Line)>? _saidOwn;
    private readonly HashSet<long> _saidTaken = new();
    private long _saidNextId;
    private List<SaidShown>? _saidShown;
    /// <summary>
    /// Id of the single picked chip within the picked span. When it is null, the whole span is
    /// picked, and only then is the span outlined.
    /// </summary>
    private long? _saidPicked;
    private (long, SaidLine, double, double, double, double)? _saidHeld;
    private readonly HashSet<Line> _slimAtPress = new();
    private readonly Dictionary<double, Rect> _webcamShaped = new();
    private WebcamStyle _webcamOwn;
    private bool _webcamPicked;
    private int _webcamPart;
    private int _webcamHeld;
    private readonly OverlayParts _webcamParts = new();
    private readonly Line _webcamLine = new();
    private bool _hasWebcam;
    private ShownOn _webcamShownHere;
    private ShownOn _webcamAtFirst;
    private Rect? _inputsGear;
    private Rect? _webcamGear;
    private Line? _gearHover;

    // Replaces the lines, ordered by start; lines without length are dropped.
    public void SetCaptions(IReadOnlyList<SaidLine>? lines)
    {
        // Noted before the replacement, so the height changes only when the row appears or goes
        // away.
        var wasThereRow = _saidLines is not null;
        // Lines of zero or negative length are dropped, e.g. From 3 and To 3. Sorting by From puts
        // the chips in start order.
        _saidLines = lines is null ? null : lines.Where(line => line.To > line.From).OrderBy(line => line.From).ToArray();
        SaidChanged();
        // With no lines there is no row, so nothing on it can stay picked.
        if (lines is null)
        {
            _captionsPicked = false;
            _saidPicked = null;
        }
        else if (_saidPicked is { } picked && ShownSaid().All(sh => sh.Id != picked))
        {
            _saidPicked = null;
        }
        // The row adds or removes a band of rows, so the height is taken again from WantedHeight
        // and ScrollRows(0) is called.
        if (wasThereRow != (lines is not null))
        {
            Height = WantedHeight;
            ScrollRows(0);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// These two are exclusive. Both are false when there are no lines or trimming is off, and the
    /// second is true only once every part has been deleted.
    /// </summary>
    public bool HasCaptionsRow => _saidLines is not null && _trimming && !_captionsParts.Deleted;
    public bool CaptionsDeleted => _saidLines is not null && _trimming && _captionsParts.Deleted;

    // The row and no picker open on anything else.
    public bool CaptionsPicked => _captionsPicked && HasCaptionsRow;

    /// <summary>
    /// IndexAt returns a negative index when the playhead is on no part, so Max falls back to part
    /// 0.
    /// </summary>
    public void PickTheCaptions() => PickCaptions(Math.Max(_captionsParts.IndexAt(_position, ContentEnd), 0));

    private void PickCaptions(int part)
    {
        if (!HasCaptionsRow) return;
        // Every other pick is cleared, so only one layer is picked at a time.
        _picked = null;
        _gapPicked = null;
        ForgetTheOthers();
        _inputsPicked = false;
        _webcamPicked = false;
        _captionsPicked = true;
        _captionsPart = Math.Clamp(part, 0, Math.Max(_captionsParts.Count - 1, 0));
        // Picking the row picks the whole part. A caller that wants a line picked sets it again
        // afterwards, as SplitCaptions and PressCaptions do.
        _saidPicked = null;
        InvalidateVisual();
        Raise(() => LayerPicked?.Invoke());
    }

    // The spans the row still holds — what is left after a delete.
    public IReadOnlyList<(double From, double To)> CaptionsParts => _captionsParts.On(ContentEnd);
    public (double From, double To) CaptionsSpan => _captionsParts.Extent(ContentEnd);
    public bool CaptionsAt(double at) => _captionsParts.IndexAt(at, ContentEnd) >= 0;

    public bool SplitCaptions(double at)
    {
        // PickCaptions clears _saidPicked, so the picked line is saved both before and after
        // SplitSaid. The line picked after the split wins, and the one picked before is the
        // fallback.
        var keep = _saidPicked;
        if (!HasCaptionsRow || !SplitSaid(at)) return false;
        var kept = _saidPicked;
        PickCaptions(Math.Max(_captionsParts.IndexAt(at, ContentEnd), 0));
        _saidPicked = kept ?? keep;
        Raise(() => RangeChanged?.Invoke());
        return true;
    }

    public bool DeleteCaptionsPart()
    {
        if (!HasCaptionsRow || !DeleteSaid()) return false;
        Raise(() => RangeChanged?.Invoke());
        return true;
    }

    // Brings back a row whose parts were all deleted.
    public bool BringBackCaptions()
    {
        // Only a row with every part deleted can come back. Reset restores its parts, and
        // RowsChanged then updates the rows.
        if (!CaptionsDeleted) return false;
        _captionsParts.Reset();
        RowsChanged();
        return true;
    }

    // Sets the row's eye for the side shown now.
    public bool? CaptionsShownHere
    {
        // Changes only the entry for the side shown now and keeps the other side's entry.
        set => CaptionsShown = _captionsShownHere.With(IsPortrait, value);
    }

    // The row's eye over both sides.
    public ShownOn CaptionsShown
    {
        get => _captionsShownHere;
        set
        {
            // An unchanged value returns early and does not redraw.
            if (_captionsShownHere == value) return;
            _captionsShownHere = value;
            ShowTheCaptionsEye();
        }
    }

    // What the row shows where the user has not said otherwise.
    public ShownOn CaptionsShownAtFirst
    {
        get => _captionsAtFirst;
        // Unlike CaptionsShown, this always reapplies the eye, even when the value has not
        // changed.
        set { _captionsAtFirst = value; ShowTheCaptionsEye(); }
    }

    /// <summary>
    /// The user's choice comes first, then the default, then shown. For example, with no choice for
    /// portrait and a default that hides portrait, the row is hidden in portrait.
    /// </summary>
    public bool CaptionsShownOn(bool portrait) => _captionsShownHere.On(portrait) ?? _captionsAtFirst.On(portrait) ?? true;       // — shown

    public bool CaptionsShownNow => CaptionsShownOn(IsPortrait);
    private void ShowTheCaptionsEye()
    {
        // A hidden row is still drawn, at 0.4 opacity, and keeps its height.
        var hide = !EyeOpen(CaptionsShownOn);
        if (_captionsLine.Hidden == hide) return;
        _captionsLine.Hidden = hide;
        InvalidateVisual(); // the row keeps its space
    }

    public event Action? CaptionsEyePressed;
    public event Action? CaptionsSettingsPressed;

    public string? CaptionsOwn
    {
        get => _captionsOwn;
        set
        {
            if (_captionsOwn == value) return;
            _captionsOwn = value;
            InvalidateVisual();
        }
    }

    // Where the row sits for the frame shape shown now; null where it was not placed.
    public SaidPlace? CaptionsPlaceHere
    {
        // Keyed by PlaceKey of the current aspect. With no aspect known (0 or less), the getter
        // gives null and the setter does nothing.
        get => _frameAspect > 0 && _captionsShaped.TryGetValue(PlaceKey(_frameAspect), out var place) ? place : null;
        set
        {
            if (_frameAspect <= 0) return;
            // Null removes the entry, so that shape is left with no place.
            if (value is { } place) _captionsShaped[PlaceKey(_frameAspect)] = place;
            else _captionsShaped.Remove(PlaceKey(_frameAspect));
            InvalidateVisual();
        }
    }

    public bool HasCaptionsPlaces => _captionsShaped.Count > 0;

    public void ForgetCaptionsPlaces()
    {
        if (_captionsShaped.Count == 0) return;
        _captionsShaped.Clear();
        InvalidateVisual();
    }

    /// <summary>
    /// Returns a copy, so later edits do not reach the saved state. An empty map is saved as null.
    /// </summary>
    private IReadOnlyDictionary<double, SaidPlace>? CaptionsShapedState() =>
        _captionsShaped.Count != 0 ? new Dictionary<double, SaidPlace>(_captionsShaped) : null;

    private void RestoreCaptionsShaped(IReadOnlyDictionary<double, SaidPlace>? state)
    {
        _captionsShaped.Clear();
        // A null state restores to no places.
        foreach (var (aspect, place) in state ?? new Dictionary<double, SaidPlace>())
            _captionsShaped[aspect] = place;
    }

    private (double, double)[] CaptionsState() => _captionsParts.State();

    private void RestoreCaptions((double, double)[] state)
    {
        _captionsParts.Restore(state);
        // The restored parts may be fewer than before, so the index is clamped again. For example,
        // part 3 with two parts restored becomes part 1.
        _captionsPart = Math.Clamp(_captionsPart, 0, Math.Max(_captionsParts.Count - 1, 0));
    }

    private void ClearCaptions()
    {
        _captionsParts.Reset();
        _saidOwn = null;
        _saidTaken.Clear();
        _saidPicked = null;
        SaidChanged();
        // Goes through the setter, so the eye is updated. _captionsOwn below is set on the field
        // and does not redraw by itself.
        CaptionsShown = default;
        _captionsOwn = null;
        _captionsShaped.Clear();
        _captionsPicked = false;
    }

    private Rect CaptionsRect => RowRect(_captionsLine);

    /// <summary>
    /// 22 pixels when folded, 24 when open, and 0 when there is no row. CaptionsSpace adds a
    /// 2-pixel gap below.
    /// </summary>
    private double CaptionsHeight => HasCaptionsRow ? (_captionsLine.Folded ? 22 : 24) : 0;

    private double CaptionsSpace => HasCaptionsRow ? CaptionsHeight + 2 : 0;

    private bool OnCaptionsRow(double y) =>
        HasCaptionsRow && y >= Math.Max(CaptionsRect.Y, 22) && y < CaptionsRect.Bottom && y <= 22 + RowsShown;

    private static string CaptionsName => Language.Of("Captions");

    // What a press at the point takes: a chip's edge, the chip itself, or the row.
    private (Dragging, int)? CaptionsUnder(Point point)
    {
        // Under, with a 7-pixel reach, returns null when no part is near the point. The chips are
        // laid again first because _saidChips may be out of date since the last draw.
        if (!OnCaptionsRow(point.Y) || _captionsParts.Under(point.X, ContentEnd, X, 7) is null) return null;
        LaySaidChipsNow();
        // Scanned from last to first because later chips are drawn on top, so the top chip wins
        // where chips overlap.
        for (var i = _saidChips.Count - 1; i >= 0; i--)
        {
            var chip = _saidChips[i];
            double from = X(chip.From), to = X(chip.To);
            // Chips take presses up to 2 pixels beyond their ends.
            if (point.X < from - 2 || point.X > to + 2) continue;
            // The grip is a third of the chip width, at most 7 pixels. Chips narrower than 12
            // pixels can only be moved. For example, on a 30-pixel chip a press 5 pixels from the
            // left grabs the start, and a press 15 pixels in moves the chip.
            var grip = Math.Min(7, (to - from) / 3);
            var edge = to - from < 12 ? 0 : point.X - from <= grip ? -1 : to - point.X <= grip ? 1 : 0;
            return (edge < 0 ? Dragging.CaptionsStart : edge > 0 ? Dragging.CaptionsEnd : Dragging.CaptionsMove, i);
        }
        // On a part but on no chip: the press only picks the row, shown by chip index -1.
        return (Dragging.CaptionsPick, -1);
    }

    private void DragCaptions(double at)
    {
        DragSaid(at);
        Raise(() => RangeChanged?.Invoke());
    }

    private void PressCaptions(int chip, double pressAt)
    {
        // The part under the press is picked first. An index outside _saidChips, such as -1 from
        // CaptionsUnder, stops there with no line picked or held.
        PickCaptions(Math.Max(_captionsParts.IndexAt(pressAt, ContentEnd), 0));
        _saidHeld = null;
        if (chip < 0 || chip >= _saidChips.Count) return;
        _saidPicked = _saidChips[chip].Id;
        HoldSaid(_saidChips[chip], pressAt);
    }

    // The caption spans on the timeline: where each starts and ends, where
    // that is in the film, and at what speed it plays.
    public IReadOnlyList<(double, double, double, double)> CaptionsSpans() =>
        On<IReadOnlyList<(double, double, double, double)>>(Bottom, () =>
        {
            // No lines, or trimming off, gives no parts and so an empty result.
            IReadOnlyList<(double From, double To)> parts = _saidLines is null || !_trimming
                ? Array.Empty<(double, double)>()
                : _captionsParts.On(ContentEnd);
            // These spans use each piece's At and End, not its drawn position as LaySaidChips
            // does.
            var spans = _pieces.Select(piece => (piece.At, piece.End)).ToArray();
            var result = new List<(double, double, double, double)>();
            for (var i = 0; i < _pieces.Count; i++)
            {
                var piece = _pieces[i];
                if (!Pressing(piece)) continue;
                var (start, end) = PressesSpanOf(i, spans);
                foreach (var (partFrom, partTo) in parts)
                {
                    // Each part is intersected with the piece's span, and overlaps of 1e-6 or less
                    // are dropped. The film time is In + (from - At) * Speed, clamped to In..Out.
                    // For example, with At 10, In 4, Speed 2 and a part starting at 12, the film
                    // time is 8.
                    var from = Math.Max(start, partFrom);
                    var to = Math.Min(end, partTo);
                    if (to - from > 1e-6)
                        result.Add((from, to, Math.Clamp(piece.In + (from - piece.At) * piece.Speed, piece.In, piece.Out), piece.Speed));
                }
            }
            return result;
        });

    private void LaySaidChipsNow() => On(Bottom, () =>
    {
        LaySaidChips(Drawn());
        return true;
    });

    private void LaySaidChips((double From, double To)[] drawn)
    {
        var chips = new List<SaidChip>();
        var shown = ShownSaid();
        for (var i = 0; i < _pieces.Count; i++)
        {
            var piece = _pieces[i];
            if (!Pressing(piece)) continue;
            // Chips follow the drawn start of the piece, so they move with it during a drag.
            var at = drawn[i].From;
            var (start, end) = PressesSpanOf(i, drawn);
            if (end <= start) continue;
            foreach (var (id, line, _) in shown)
            {
                // Lines wholly outside the piece's film range In..Out get no chip under this
                // piece.
                if (line.To <= piece.In || line.From >= piece.Out) continue;
                // Film time is turned into timeline position as at + (film - In) / Speed and
                // clipped to the piece's span. For example, with at 10, In 4, Speed 2, a line from
                // 6 to 8 lands at 11 to 12. The chip keeps the film time of its clipped start.
                var from = Math.Max(at + (line.From - piece.In) / piece.Speed, start);
                var to = Math.Min(at + (line.To - piece.In) / piece.Speed, end);
                if (to > from)
                    chips.Add(new SaidChip(from, to, line.Text, id, piece.In + (from - at) * piece.Speed, piece.Speed));
            }
        }
        _saidChips = chips;
    }

    private void DrawCaptionsRow(DrawingContext context)
    {
        _captionsGear = null;
        if (!HasCaptionsRow) return;
        var row = CaptionsRect;
        if (row.Bottom < 22 || row.Y > 22 + RowsShown) return;
        var ink = Ink;
        var drawn = Drawn();

        // The hash covers the list of lines and, for each piece, its drawn ends, In, Speed and
        // whether it passes the Pressing test. A change in any of these lays the chips again.
        var hash = new HashCode();
        hash.Add(_saidLines);
        for (var i = 0; i < _pieces.Count; i++)
        {
            hash.Add(drawn[i].Item1);
            hash.Add(drawn[i].Item2);
            hash.Add(_pieces[i].In);
            hash.Add(_pieces[i].Speed);
            hash.Add(Pressing(_pieces[i]));
        }
        var chipsFor = hash.ToHashCode() | 1;
        if (chipsFor != _saidChipsFor)
        {
            LaySaidChips(drawn);
            _saidChipsFor = chipsFor;
        }
        if (_saidNamesInk != ink)
        {
            _saidNames.Clear();
            _saidNamesInk = ink;
        }

        // Everything is clipped to the row.
        using var clip = context.PushClip(row);
        using var fade = context.PushOpacity(_captionsLine.Hidden ? 0.4 : 1);
        var end = ContentEnd;
        var typeface = new Typeface(TextElement.GetFontFamily(this), FontStyle.Normal, FontWeight.Medium, FontStretch.Normal);
        var waiting = WaitingOnStrip(drawn);
        var waitingDrawn = false;
        // Each part is drawn on its own. Parts off screen, or narrower than half a pixel, are
        // skipped.
        for (var part = 0; part < _captionsParts.Count; part++)
        {
            var (from, to) = _captionsParts.Of(part, end);
            double left = X(from), right = X(to);
            if (right < row.X - 2 || left > row.Right + 2 || right - left < 0.5) continue;
            var picked = CaptionsPicked && part == _captionsPart;

            // A folded row shows only a coloured bar for each part, in the accent colour when
            // picked, with no chips or text.
            if (_captionsLine.Folded)
            {
                var folded = new Rect(left, row.Y, Math.Max(right - left, 1), row.Height).Deflate(new Thickness(0, 3));
                IBrush fill = picked ? Palette.Accent : new SolidColorBrush(CaptionsColour, 0.6);
                context.DrawRectangle(fill, null, new RoundedRect(folded, 3));
                continue;
            }

            var box = new Rect(left, row.Y + 1, Math.Max(right - left, 1), row.Height - 2);
            var rounded = new RoundedRect(box, Math.Min(2, box.Width / 2));
            context.DrawRectangle(new SolidColorBrush(ink, 0.03), new Pen(new SolidColorBrush(ink, 0.08)), rounded);

            // Chips are clipped to the part's box, so a chip running across a deleted gap shows
            // only inside the parts.
            using (context.PushClip(rounded))
            {
                foreach (var chip in _saidChips)
                {
                    var chipLeft = Math.Max(X(chip.From), box.X);
                    var chipRight = Math.Min(X(chip.To), box.Right);
                    // Slivers under 2 pixels are not drawn.
                    if (chipRight - chipLeft < 2 || chipRight < row.X || chipLeft > row.Right) continue;
                    var chipBox = new Rect(chipLeft, box.Y + 3, Math.Max(chipRight - chipLeft - 1, 2), box.Height - 6);
                    context.DrawRectangle(new SolidColorBrush(ink, 0.13), null, new RoundedRect(chipBox, Math.Min(2, chipBox.Width / 2)));
                    if (CaptionsPicked && _saidPicked == chip.Id)
                        context.DrawRectangle(null, new Pen(Palette.Accent, 2),
                            new RoundedRect(chipBox.Deflate(1), Math.Max(Math.Min(4, chipBox.Width / 2) - 1, 0)));
                    // Text is written only on chips at least 16 pixels wide.
                    if (chipBox.Width < 16) continue;
                    // Names are cached by text, so repeated lines share one FormattedText until
                    // the ink changes.
                    if (!_saidNames.TryGetValue(chip.Text, out var name))
                    {
                        name = new FormattedText(chip.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 9.5, new SolidColorBrush(ink, 0.92));
                        _saidNames[chip.Text] = name;
                    }
                    // Text is clipped to the chip with 4 pixels of padding on each side.
                    using (context.PushClip(chipBox.Deflate(new Thickness(4, 0))))
                        context.DrawText(name, new Point(chipBox.X + 4, chipBox.Y + (chipBox.Height - name.Height) / 2));
                }
            }

            // The waiting strip is drawn in two passes around the gear tag. The bool chooses the
            // pass, and waitingDrawn is shared between them by reference.
            using (context.PushClip(rounded))
                DrawCaptionsWaiting(context, box, row, waiting, false, ref waitingDrawn);

            // The gear is drawn only on the first visible part, since _captionsGear is set there.
            // It is not drawn while the header width is 0 and the pointer is over the control or a
            // drag is on. Its rect is kept for the click.
            if (!(_headerWidth <= 0 && (_pointerIn || _dragging != Dragging.None)) && _captionsGear is null)
                _captionsGear = DrawGearTag(context, box, row, CaptionsName, _gearHover == _captionsLine);

            using (context.PushClip(rounded))
                DrawCaptionsWaiting(context, box, row, waiting, true, ref waitingDrawn);

            // The whole part is outlined only when no single line in it is picked.
            if (picked && _saidPicked is null)
                context.DrawRectangle(null, new Pen(Palette.Accent, 1.5),
                    new RoundedRect(box.Deflate(1), Math.Max(Math.Min(2, box.Width / 2) - 1, 0)));
        }
    }
}
