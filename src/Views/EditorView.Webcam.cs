/*
 * Shows a clip's webcam box on the player, places it in exports, follows the current clip of a
 * join and routes added files into the edit. ShowTheWebcam works out the box for the clip decoding
 * now and for the clip directly after it. It sends each box to the player only when it differs
 * from the last one cached in the _webcam fields. Box placement goes through WebcamOver, which
 * tries the edit's own place, then a portrait spot, then a band under the piece, and finally the
 * box over the piece. When a join is open, _together supplies per-clip boxes, looks and infos;
 * otherwise the single file's _webcamPlace, _webcamLook and _info stand in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    public event Action<IReadOnlyList<string>>? EditTogetherRequested;

    /// <summary>
    /// Does nothing in review or for a still. In portrait the presses are arranged at once;
    /// otherwise the arranging is handed to OnShape and runs only if the inputs' place is already
    /// arranged. Then a pending framing gets its fourth item set, or, when none is pending, an
    /// existing _seen is retaken with CutNow.
    /// </summary>
    private void ArrangePressesAgain()
    {
        if (Reviewing || _still)
            return;
        if (_timeline.IsPortrait)
            ArrangePresses();
        else
            _timeline.OnShape(0.5625, () => { if (_timeline.InputsPlaceHere is { Arranged: true }) ArrangePresses(); return 0; });
        if (_framingFrom != null)
            _framingFrom = _framingFrom.Value with { Item4 = true };
        else if (_seen is not null)
            _seen = CutNow();
        ShowTheInputs(_timeline.Position);
        ShowLayerBox();
        _listsDue = true;
    }

    private void ShowTheWebcam(double at)
    {
        at = Shown(at);
        var player = _player;
        // A closed or missing player, or a still, gets no webcam update at all.
        if (player == null || !player.IsOpen || _still)
            return;
        var onTop = OverlayOrder.WebcamOnTop(_recentSettings);
        var words = OverlayOrder.Word(OrderNow ?? OverlayOrder.Default);
        // The stacking is sent again whenever the player, the on-top choice or the order word
        // differs from the last one told, so a newly opened player is always told once.
        if (!ReferenceEquals(_webcamOnTopTold.Item1, player) || _webcamOnTopTold.Item2 != onTop || _webcamOnTopTold.Item3 != words)
        {
            player.WebcamOnTop(onTop);
            player.OverlayOrder(OverlayOrder.Of(words));
            _webcamOnTopTold = (player, onTop, words);
            _redraw = true;
            _listsDue = true;
        }
        // The webcam shows only as far as the two laid-over pictures leave it visible. For
        // example, a picture at opacity 0.7 leaves a share of 0.3, and a share below 0.0005 counts
        // as hidden.
        var share = 1 - Math.Max(_picturesShown[0].Item2, _picturesShown[1].Item2);
        // The all-zero box is what the player receives when no webcam should show.
        var want = ((double X, double Y, double W, double H, double Share))default;
        var look = WebcamLook.AsItCame;
        var piece = DecodedPieceAt(at);
        var current = ClipOfSource(piece >= 0 ? _timeline.SourceOf(piece, at) : _timeline.SourceAt(at));
        if (WebcamShownAnywhere && share > 0.0005 && WebcamHereAt(at)
            && WebcamOfClip(current) is (var box, var own))
        {
            want = WebcamOnTheScreen(current, AtItsGamesPlace(current, box, own.Share), at);
            look = own;
        }
        // The player is called, and a redraw flagged, only when the box or the look changed.
        if (want != _webcamShown || !look.Equals(_webcamShownLook))
        {
            _webcamShown = want;
            _webcamShownLook = look;
            player.Webcam(want.X, want.Y, want.W, want.H, want.Share, look);
            _redraw = true;
        }
        // This is a second pass for the clip that directly follows the decoded piece; it stays all
        // zero when there is no such clip or it has no webcam.
        var incoming = (X: 0d, Y: 0d, W: 0d, H: 0d, Share: 0d);
        var nextLook = WebcamLook.AsItCame;
        if (WebcamShownAnywhere && share > 0.0005 && WebcamHereAt(at)
            && NextClipAfter(piece) is var next && next >= 0
            && WebcamOfClip(next) is (var nextBox, var nextLook2))
        {
            incoming = WebcamOnTheScreen(next, AtItsGamesPlace(next, nextBox, nextLook2.Share), at);
            nextLook = nextLook2;
        }
        if (incoming != _webcamNext || !nextLook.Equals(_webcamNextLook))
        {
            _webcamNext = incoming;
            _webcamNextLook = nextLook;
            player.WebcamIncoming(incoming.X, incoming.Y, incoming.W, incoming.H, incoming.Share, nextLook);
        }
    }

    /// <summary>Where a clip's webcam shows on the picture at a time — over the main piece playing there, as the
    /// edit places it — and how much of it shows past the pictures laid over.</summary>
    private (double X, double Y, double W, double H, double Share) WebcamOnTheScreen(int clip,
        (double X, double Y, double W, double H) place, double at)
    {
        // With no decoded piece, the whole frame (0, 0, 1, 1) stands in for the piece's place.
        int piece = DecodedPieceAt(at);
        var on = piece >= 0 ? _timeline.PlaceOfPiece(_timeline.MainTrack, piece) : new Rect(0, 0, 1, 1);
        var box = WebcamOver(on, clip, place, _timeline.IsPortrait, true, _timeline.WebcamPlaceHere, FrameAspectHere);
        return (box.X, box.Y, box.Width, box.Height, 1 - Math.Max(_picturesShown[0].Opacity, _picturesShown[1].Opacity));
    }

    /// <summary>
    /// The piece being played wins when outside review and it is a valid video index; otherwise the
    /// video at the time is used.
    /// </summary>
    private int DecodedPieceAt(double at) => !Reviewing && _playing >= 0 && _playing < _timeline.PieceCount && _timeline.IsVideo(_playing)
        ? _playing : _timeline.VideoAt(at);

    /// <summary>
    /// Returns -1 unless the next video is the very next piece and starts within half a frame of
    /// this one's end. With FrameSeconds 0.04, for example, a gap of up to 0.02 s still counts as
    /// adjoining. When it counts, the clip of its source at its own start is returned.
    /// </summary>
    private int NextClipAfter(int index)
    {
        var next = index < 0 ? -1 : _timeline.NextVideo(index);
        return next < 0 || next != index + 1 || _timeline.StartOf(next) > _timeline.EndOf(index) + _timeline.FrameSeconds / 2d
            ? -1 : ClipOfSource(_timeline.SourceOf(next, _timeline.StartOf(next)));
    }

    /// <summary>Whether what is open was recorded with a webcam: the file, or any clip of a join.</summary>
    private bool HasWebcam => _together?.Webcams is { } places ? places.Any(place => place is not null) : _webcamPlace is not null;

    /// <summary>
    /// A single file uses its one recorded box and look for any clip. In a join, each clip has its
    /// own box, and a clip past the end of the look list gets AsItCame. Both paths are passed
    /// through AtItsGamesPlace and Styled.
    /// </summary>
    private ((double X, double Y, double W, double H) Box, WebcamLook Look)? WebcamOfClip(int clip)
    {
        if (_together?.Webcams is not { } places)
            return _webcamPlace is { } whole ? Styled(clip, AtItsGamesPlace(clip, whole, _webcamLook.Share), _webcamLook) : null;
        if (clip < 0 || clip >= places.Count || places[clip] is not { } box)
            return null;
        var look = _together?.WebcamLooks is { } looks && clip < looks.Count ? looks[clip] : WebcamLook.AsItCame;
        return Styled(clip, AtItsGamesPlace(clip, box, look.Share), look);
    }

    /// <summary>
    /// Does the same lookup as WebcamOfClip but returns the recorded box and look untouched.
    /// </summary>
    private ((double X, double Y, double W, double H) Box, WebcamLook Look)? RecordedWebcamOf(int clip)
    {
        if (_together?.Webcams is not { } places)
            return _webcamPlace is { } whole ? (whole, _webcamLook) : null;
        return clip >= 0 && clip < places.Count && places[clip] is { } box
            ? (box, _together?.WebcamLooks is { } looks && clip < looks.Count ? looks[clip] : WebcamLook.AsItCame)
            : null;
    }

    /// <summary>
    /// Maps a place given in fractions of the clip's picture into fractions of the edit frame,
    /// where the picture is fitted and centred. For a 1080x1080 clip in a 1920x1080 frame, factor
    /// is 1, so pictureX is 0.5625 and left is 0.21875; X = 0.5 then maps to 0.5. Without positive
    /// sizes the place is returned as it is.
    /// </summary>
    private (double X, double Y, double W, double H) OnItsClipsPicture(
        int clip, (double X, double Y, double W, double H) place)
    {
        var clipInfo = _together is { Infos: { } all } && clip >= 0 && clip < all.Length ? all[clip] : _info;
        var canvasSize = EditFrame;
        if (canvasSize.Width <= 0 || canvasSize.Height <= 0 || clipInfo is not { Width: > 0, Height: > 0 } info)
            return place;
        var factor = Math.Min((double)canvasSize.Width / info.Width, (double)canvasSize.Height / info.Height);
        var pictureAtX = info.Width * factor / canvasSize.Width;
        var pictureAtY = info.Height * factor / canvasSize.Height;
        var pictureX = pictureAtX;
        var pictureY = pictureAtY;
        var left = (1 - pictureX) / 2;
        var top = (1 - pictureY) / 2;
        return (left + place.X * pictureX, top + place.Y * pictureY, place.W * pictureX, place.H * pictureY);
    }

    /// <summary>
    /// Outside review, the key either brings a deleted webcam back or flips the webcam piece's eye.
    /// In review it writes the opposite of WebcamShown into the setting and then refreshes the key
    /// and the webcam.
    /// </summary>
    private void ToggleWebcam()
    {
        if (_recentSettings is not { } settings || !HasWebcam)
            return;
        if (!Reviewing && _timeline.WebcamDeleted)
        {
            BringBack(true);
            return;
        }
        if (!Reviewing)
        {
            FlipEye(WebcamPiece);
            return;
        }
        var on = HasWebcam && (Reviewing ? WebcamShown : WebcamOnMain);
        settings.Set("window.show_webcam", on ? "false" : "true");
        ShowWebcamKey();
        ShowTheWebcamAgain();
    }

    private void ShowWebcamKey()
    {
        // The timeline is told there is a webcam only outside review.
        _timeline.HasWebcam = !Reviewing && HasWebcam;
        if (_webcamKey is null)
            return;
        var on = Reviewing ? WebcamShown : WebcamOnMain;
        if (_webcamKey.Content is TextBlock label)
        {
            label.Text = on ? "\uF519" : "\uF51F";
            Snug(label);
        }
        // The tip names the W key only in review.
        ToolTip.SetTip(_webcamKey, Reviewing ? Language.Of(on ? "Hide the webcam (W)" : "Show the webcam (W)") : Language.Of(on ? "Hide the webcam" : "Show the webcam"));
        FitTransport();
    }

    /// <summary>
    /// This is lazy and yields nothing unless the webcam is shown and encoding is possible. With a
    /// single file, only entries equal to the open path produce layers.
    /// </summary>
    private IEnumerable<ExportLayer> WebcamLayers(IReadOnlyList<string> clips, double ends)
    {
        if (!WebcamShown)
            yield break;
        if (!CanEncode)
            yield break;
        for (var clip = 0; clip < clips.Count; clip++)
        {
            if (_together is null && clips[clip] != _path)
                continue;
            if (WebcamOfClip(clip) is not (var box, var own))
                continue;
            var where = box;
            // The look is left null in review or when the timeline keeps no own webcam.
            var look = Reviewing || _timeline.WebcamOwn == null ? default(WebcamLook?) : own;
            // An own place is sized for the frame and then mapped back through OffItsClipsPicture.
            if (OwnWebcamPlace(_timeline.WebcamPlaceHere, clip, where, FrameAspectHere) is { } sized)
                where = OffItsClipsPicture(clip, sized);
            // Review exports over the whole length; otherwise each of the timeline's webcam parts
            // is cut at ends, and spans shorter than 0.0005 s are dropped.
            IReadOnlyList<(double, double)> spans = Reviewing ? [(0d, ends)] : _timeline.WebcamParts;
            foreach (var (from, until) in spans)
            {
                var started = from;
                var ended = Math.Min(until, ends);
                if (ended - started > 0.0005)
                    yield return new ExportLayer(clip, started, ended,
                        where.X, where.Y, where.W, where.H, Webcam: true, Look: look);
            }
        }
    }

    /// <summary>
    /// The own place and the portrait placements apply only to the main piece; anything else falls
    /// through to the box laid over the piece.
    /// </summary>
    private Rect WebcamOver(Rect piece, int clip, (double X, double Y, double W, double H) place, bool portrait, bool main,
        Rect? own = null, double frameAspect = 0)
    {
        if (main && OwnWebcamPlace(own, clip, place, frameAspect) is { } sized)
            return sized;
        return portrait && main && WebcamOnPortrait(clip, place) is { } under ? under
            : portrait && main && WebcamUnderPiece(piece, clip, place) is { } band ? band
            : WebcamOverPiece(piece, place);
    }

    /// <summary>
    /// Aspect is taken in pixels. A place of 0.25 by 0.25 on a 1920x1080 picture, for example,
    /// gives 1.78. It returns null when there is no band under the piece or the fitted box is
    /// empty.
    /// </summary>
    private Rect? WebcamUnderPiece(
        Rect piece, int clip, (double X, double Y, double W, double H) place)
    {
        if (PortraitBands.Under(piece) is not { } piecePlace
            || ClipPictureOf(clip) is not { Width: > 0, Height: > 0 } picture
            || place.W <= 0 || place.H <= 0)
            return null;
        var aspect = place.W * picture.Width / (place.H * picture.Height);
        var box = PortraitBands.Fit(piecePlace, aspect, 0.5625, 0.8);
        return box.Width > 0 && box.Height > 0 ? box : null;
    }

    /// <summary>The clip's own picture dimensions, the open clip's fallback for it.</summary>
    private ClipInfo? ClipPictureOf(int clip) => _together is { Infos: { } all } && clip >= 0 && clip < all.Length
        ? all[clip] : _info;

    /// <summary>
    /// This applies only when the settings place the portrait webcam on the current portrait whole.
    /// The box's share comes from the clip's look, or 1 when the clip has none.
    /// </summary>
    private Rect? WebcamOnPortrait(int clip,
        (double X, double Y, double W, double H) place)
    {
        if (_recentSettings is not { } settings || !new WebcamChoices(settings).PortraitPlacedOn(PortraitWhole))
            return null;
        if (ClipPictureOf(clip) is not { Width: > 0, Height: > 0 } picture || place.W <= 0 || place.H <= 0)
            return null;
        var aspect = place.W * picture.Width / (place.H * picture.Height);
        var box = WebcamPlace.Box(new WebcamChoices(settings).PortraitSpotOn(PortraitWhole), aspect, 0.5625, 1, 100,
            WebcamOfClip(clip) is { } own ? own.Look.Share : 1);
        return box.Width > 0 && box.Height > 0 ? box : null;
    }

    /// <summary>
    /// Scales the place into the piece, shrinking it evenly when either side exceeds the frame. For
    /// example, 1.5 by 0.9 times 1/1.5 becomes 1.0 by 0.6.
    /// </summary>
    public static Rect WebcamOverPiece(Rect piece, (double X, double Y, double W, double H) place)
    {
        var width = place.W * piece.Width;
        var height = place.H * piece.Height;
        if (width > 1 || height > 1)
        {
            var fit = 1 / Math.Max(width, height);
            width *= fit;
            height *= fit;
        }
        var left = piece.X + place.X * piece.Width;
        var top = piece.Y + place.Y * piece.Height;
        // A piece overflowing both left and right centres the webcam; one overflowing both top and
        // bottom keeps the box's top inside the frame.
        if (piece.X < -0.000001 && piece.Right > 1.000001)
            left = (1 - width) / 2;
        if (piece.Y < -0.000001 && piece.Bottom > 1.000001)
            top = Math.Clamp(top, 0, Math.Max(0, 1 - height));
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Picks the last clip whose start is at or before the source, with 0.0005 s of slack; negative
    /// starts are skipped. Anything other than the open join gives clip 0.
    /// </summary>
    private int ClipIndexAt(double source)
    {
        if (_together is not { } together || !IsTheJoin(_path))
            return 0;
        var clip = 0;
        for (var i = 0; i < together.Starts.Length; i++)
        {
            if (together.Starts[i] >= 0 && together.Starts[i] <= source + 0.0005)
                clip = i;
        }
        return clip;
    }

    /// <summary>
    /// Uses the picked source if there is one, otherwise the source shown at the playhead. The
    /// title and summary change only when the clip index changes and stays within the paths.
    /// </summary>
    private void FollowTheClip()
    {
        if (_together is not { Paths.Count: > 1 } || !IsTheJoin(_path))
            return;
        var at = _timeline.PickedSource;
        if (double.IsNaN(at))
            at = _timeline.ShownSourceAt(_timeline.Position);
        if (double.IsNaN(at))
            return;
        // This adds a further 0.0005 s on top of ClipIndexAt's own slack.
        var clip = ClipIndexAt(at + 0.0005);
        if (clip == _currentClip || clip >= _together.Paths.Count)
            return;
        _currentClip = clip;
        _title.Text = Path.GetFileName(_together.Paths[clip]);
        Summarise();
    }

    /// <summary>The shown clip's info: the open clip's own for a single file, the part's for a join.</summary>
    private ClipInfo? CurrentInfo => _together is { } together && IsTheJoin(_path)
        && _currentClip < together.Infos.Length ? together.Infos[_currentClip] : _info;

    /// <summary>
    /// True when the join's clips that are not sound-only, counting those without info, carry more
    /// than one distinct Hdr value.
    /// </summary>
    private bool MixedLight
    {
        get
        {
            if (_together is { Hdr.Length: > 1 } and var together
                && IsTheJoin(_path)
                && together.Infos is { } all)
                return together.Hdr.Where((_, i) => i >= all.Length || !all[i].Sound).Distinct().Count() > 1;
            return false;
        }
    }

    /// <summary>
    /// Lists the indices of the audio tracks that do not start muted.
    /// </summary>
    private static int[] PlayedTracks(ClipInfo info) => Enumerable.Range(0, info.AudioTracks)
        .Where(track => !info.StartsMuted(track)).ToArray();

    /// <summary>
    /// In a join, each lane maps through together.Tracks, and lanes past its end keep their own
    /// number. A single file maps lanes through TrackOfLane and marks tracks that start muted as
    /// -1.
    /// </summary>
    private int[] LaneTracks()
    {
        var lanes = _timeline.LaneCount;
        if (_together is { } together && IsTheJoin(_path))
            return Enumerable.Range(0, lanes).Select(lane => lane < together.Tracks.Length ? together.Tracks[lane] : lane).ToArray();
        var info = _info;
        return Enumerable.Range(0, lanes).Select(TrackOfLane)
            .Select(track => info is { } i && i.StartsMuted(track) ? -1 : track).ToArray();
    }

    private static string JoinFolder => Path.Combine(Path.GetTempPath(), "GARMEZA");

    public int ClipsBroughtForTest { get; private set; }

    public void AddClips(IReadOnlyList<string> paths) => AddClips(paths, -1);

    /// <summary>
    /// Review ignores added files. With nothing suitable open, the first video is opened and
    /// carries the rest along; without any video, the user is told to open a clip first.
    /// </summary>
    private void AddClips(IReadOnlyList<string> paths, int before, double at = double.NaN, int track = -1, bool fresh = false)
    {
        var clips = paths.Where(FileKinds.InEdit).ToList();
        if (clips.Count == 0 || Reviewing)
            return;
        var videos = clips.Where(FileKinds.IsVideo).ToList();
        if (_info == null || _still || _pendingOpen != 0 || !HasFile)
        {
            if (videos.Count == 0)
            {
                TellJoinProblemAsync(clips.Any(FileKinds.IsSound)
                    ? Language.Of("Sound goes into an edit of a clip, so open a clip first and add it to it.")
                    : Language.Of("Pictures go into an edit of a clip, so open a clip first and add them to it."), null, null, null, null);
                return;
            }
            // A copy is made so that only the first video is removed from what gets added later.
            var rest = clips.ToList();
            rest.Remove(videos[0]);
            OpenWith(videos[0], rest);
            return;
        }
        // Files that include no clip go in as pictures.
        if (!clips.Any(FileKinds.IsClip))
        {
            AddPictures(clips, before, at, track, fresh);
            return;
        }
        // Non-video clips with no target piece, time, track or fresh flag are laid over at the
        // playhead.
        if (videos.Count == 0 && before < 0 && double.IsNaN(at) && track < 0 && !fresh)
        {
            LayOver(clips, 0, _timeline.Position, null);
            return;
        }
        Bring(clips, before, at, null, track, fresh);
    }

    /// <summary>
    /// Runs the parked additions once their path is open, compared case-insensitively. The slot is
    /// cleared first so they are added only once.
    /// </summary>
    private void BringWaiting()
    {
        if (_afterOpen is not (var path, var clips) || !string.Equals(path, _path, StringComparison.OrdinalIgnoreCase))
            return;
        _afterOpen = null;
        AddClips(clips, -1);
    }

    public Func<string, ((double, double, double, double), WebcamLook)?> WebcamReadForTest { get; set; }
}
