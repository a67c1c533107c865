using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using AvColor = Avalonia.Media.Color;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
  /// The cards' open-up and put-away
  static readonly TimeSpan DeckTurn = TimeSpan.FromMilliseconds(200);

  /// What happens at a clip's end, with each choice's icon glyph
  static readonly (string Value, string English, string Glyph)[] ClipEnds =
  [
    ("stop", "Stop", "\uE137"), ("loop", "Play it again", "\uE135"), ("next", "Play the next one", "\uE127")
  ];

  /// The held-delete lock
  static readonly object DeleteGate = new();

  /// The laid overlays' glide
  static readonly TimeSpan GlideFor = TimeSpan.FromMilliseconds(160);

  static readonly TimeSpan DefaultTick = TimeSpan.FromMilliseconds(12);

  static readonly Task<((double X, double Y, double W, double H) Place, WebcamLook Look)?> NoWebcam =
    Task.FromResult<((double X, double Y, double W, double H) Place, WebcamLook Look)?>(null);

  static readonly TimeSpan ClipHeldFor = TimeSpan.FromMilliseconds(800);

  static bool _firstHold = true;
  static bool _firstCancel = true;

  static readonly TimeSpan CancelAfter = TimeSpan.FromSeconds(1);

  static readonly double[] Speeds = [0.25, 0.5, 1, 1.5, 2, 3];

  static int _frameMs = 33;

  /// Crop shapes offered, as plain aspect ratios: 1:1 for square video, 4:5 for stories, other widths
  static readonly (string Label, double Ratio)[] CropShapes =
  [
    ("1:1", 1.0), ("4:5", 0.8), ("16:9", 16.0 / 9), ("4:3", 4.0 / 3), ("21:9", 21.0 / 9)
  ];

  static readonly (string Label, double Ratio)[] PortraitCropShapes =
  [
    ("9:16", 9.0 / 16), ("1:1", 1.0), ("4:5", 0.8), ("3:4", 0.75), ("4:3", 4.0 / 3)
  ];

  static readonly TimeSpan RestTick = TimeSpan.FromMilliseconds(250);

  static readonly Cursor Hidden = new(StandardCursorType.None);

  static readonly IBrush OnVideoFill = new SolidColorBrush(AvColor.FromArgb(235, 34, 34, 34), 1);
  static readonly IBrush OnVideoEdge = new SolidColorBrush(AvColor.FromArgb(90, 255, 255, 255), 1);

  /// Display shapes, with the value the encoder is handed: "original" keeps the clip's own shape
  /// (no resize), "free" crops to whatever aspect you drag
  static readonly (string Label, string Value, double Ratio)[] Shapes =
  [
    ("Original", "original", -1),
    ("Free", "free", 0),
    ("16:9", "16:9", 16.0 / 9),
    ("4:3", "4:3", 4.0 / 3),
    ("1:1", "1:1", 1),
    ("9:16", "9:16", 9.0 / 16)
  ];

  static readonly double[] PieceSpeeds = [0.25, 0.5, 1, 2, 3];

  public static InkSide InkBarSide { get; set; } = InkSide.Top;

  public static bool InkOutline { get; set; } = true;

  /// The camera line's hiding delay, so it stays while the pointer moves to it
  static readonly TimeSpan KeepAfter = TimeSpan.FromMilliseconds(300);

  static readonly (double, double)[] RailLevels =
  [
    (10, 4), (5, 4), (0, 4), (0, 2), (0, 0)
  ];


  public static WebcamPlaces WebcamGames { get; set; } = new WebcamPlaces();

  Timeline.WebcamStyle WebcamStyleNow()
  {
    // The style shown for this clip's webcam: its own, or the recorded look
    var own = _timeline.WebcamOwn;
    if (own != null)
      return own;
    var (clip, _) = WebcamBoxAt(_timeline.Position) ?? (0, default);
    var recorded = RecordedWebcamOf(clip);
    return recorded == null
      ? new Timeline.WebcamStyle("rectangle", 0, "#FFFFFF", false, false, 18, "none", 50)
      : StyleOf(recorded.Value.Look);
  }

  bool OpenWebcamStyle()
  {
    if (Reviewing || _recentSettings == null || !HasWebcam)
      return false;
    StillForCard();
    // With the webcam shown but not at the playhead, the playhead jumps to the webcam's span so
    // the card has a box to point at.
    if (WebcamBoxAt(_timeline.Position) == null && WebcamShown)
      Seek(_timeline.WebcamSpan.Item1);
    ShowLayerBox();
    // -3 is the key the webcam uses on the laid overlay; it is also used by FollowWebcamStyle and
    // TakeWebcam.
    if (!UpForCard(WebcamPiece))
      return false;
    // Any open style card is closed first, so only one is open at a time.
    CloseWebcamStyle();
    ClosePressesStyle();
    var popover = new WebcamStylePopover(WebcamStyleNow);
    var popup = new Popup
    {
      Child = popover,
      IsLightDismissEnabled = true,
      ShouldUseOverlayLayer = true
    };
    popover.Picked += look =>
    {
      // An undo step is only kept when the picked look differs from the current one.
      if (look != _timeline.WebcamOwn)
      {
        _timeline.WebcamOwn = look;
        RememberCut();
      }
      ShowTheWebcamAgain();
      popover.Follow();
    };
    popover.ForEveryClip += () =>
    {
      WebcamAsDefault(false);
      popover.Follow();
    };
    popover.CloseRequested += CloseWebcamStyle;
    popup.Closed += (_, _) =>
    {
      _stage.Children.Remove(popup);
      // This only clears the fields when they still refer to this popup, so a newer one that has
      // replaced it stays tracked.
      if (_webcamStyle == popup)
      {
        _webcamStyle = null;
        _webcamStylePopover = null;
      }
    };
    PlaceByThePointer(popup);
    _stage.Children.Add(popup);
    _webcamStyle = popup;
    _webcamStylePopover = popover;
    popup.Open();
    return true;
  }

  void OpenPressesStyleFromRow()
  {
    if (Reviewing) return;
    if (PressesBoxAt(_timeline.Position) == null)
      Seek(_timeline.InputsSpan.Item1);
    ShowLayerBox();
    CloseWebcamStyle();
    OpenPressesStyle();
  }

  void FollowWebcamStyle()
  {
    if (_webcamStyle == null || _webcamStylePopover == null) return;
    if (!_laidOverlay.IsVisible || _laidOverlay.PlaceOf(WebcamPiece) == null)
    {
      CloseWebcamStyle();
      return;
    }
    _webcamStylePopover.Follow();
  }

  void CloseWebcamStyle()
  {
    // The fields are cleared before Close, so the Closed handler finds them already reset.
    var open = _webcamStyle;
    if (open == null) return;
    _webcamStyle = null;
    _webcamStylePopover = null;
    open.Close();
  }

  void WebcamSettingsChanged()
  {
    // The cached games of the clips are dropped, so changed settings are read again when the
    // webcam is redrawn.
    _gamesOfClips.Clear();
    ShowTheWebcam(_timeline.Position);
  }

  /// The place to move a clip's camera in the edit: its game's own, or the place as given
  (double X, double Y, double W, double H) AtItsGamesPlace(int clip,
    (double X, double Y, double W, double H) place, double share = 1)
  {
    // Without a saved place for this clip's game, or without a known clip size, the place comes
    // back as given.
    if (WebcamGames.For(GameOfClip(clip)) is not { } at)
      return place;
    var info = _together is { Infos: { } infos } && clip >= 0 && clip < infos.Length
      ? infos[clip]
      : _info;
    return info is not { Width: > 0, Height: > 0 } rec
      ? place
      : WebcamPlace.AtSpot(at, place, rec.Width, rec.Height, share);
  }

  /// The edit frame's shape, for putting webcam placements back in the finished picture
  double FrameAspectHere => EditFrame is { Width: > 0, Height: > 0 } f ? (double)f.Width / f.Height : 0;

  /// The shape of a clip's own webcam picture (null without one)
  double? WebcamShapeOf(int clip, (double X, double Y, double W, double H) place)
  {
    var info = _together is { Infos: { } infos } && clip >= 0 && clip < infos.Length
      ? infos[clip]
      : _info;
    // Null without a known picture size or with an empty place, and the callers then fall back, so
    // nothing here divides by zero.
    if (info is not { Width: > 0, Height: > 0 } own || place.W <= 0 || place.H <= 0)
      return null;
    // The fractions are scaled by the clip's pixel size, so this is the shape in pixels: 0.5 ×
    // 1920 over 0.5 × 1080 gives about 1.78.
    return place.W * own.Width / (place.H * own.Height);
  }

  /// The webcam's own place back to the finished picture, or null where there is none
  Rect? OwnWebcamPlace(Rect? own, int clip, (double X, double Y, double W, double H) place,
    double frameAspect)
  {
    if (own is not { Width: > 0 } p || frameAspect <= 0 || WebcamShapeOf(clip, place) is not { } picture)
      return null;
    var width = p.Width;
    // The height follows from keeping the camera picture's own shape inside a frame of another
    // shape: a 0.25-wide box in a 16:9 frame over a 4:3 picture is 0.25 × 1.778 / 1.333 ≈ 0.33
    // high.
    var height = p.Width * frameAspect / picture;
    // A box taller than the frame is scaled down whole, so width and height shrink together and
    // the shape holds.
    if (height > 1)
    {
      width /= height;
      height = 1;
    }
    width = Math.Min(width, 1);
    // X and Y are clamped so the box stays inside 0..1; Math.Max keeps the upper bound from going
    // negative when the width is already 1.
    return new Rect(
      Math.Clamp(p.X, 0, Math.Max(0, 1 - width)),
      Math.Clamp(p.Y, 0, Math.Max(0, 1 - height)),
      width, height);
  }

  /// The finished picture's fractions, off the clip's own picture's: the box at the clip's place on the cut
  (double X, double Y, double W, double H) OffItsClipsPicture(int clip, Rect on)
  {
    var info = _together is { Infos: { } infos } && clip >= 0 && clip < infos.Length
      ? infos[clip]
      : _info;
    var frame = EditFrame;
    // Without sizes on either side the box is passed back unchanged.
    if (frame is not { Width: > 0, Height: > 0 } || info is not { Width: > 0, Height: > 0 } c)
      return (on.X, on.Y, on.Width, on.Height);
    // The clip is fitted whole into the edit frame. A 1280×720 clip in a 1080×1920 frame gets
    // shown = 0.84375, so scaleX = 1 and scaleY ≈ 0.316, leaving bands of about 0.342 above and
    // below.
    var shown = Math.Min((double)frame.Width / c.Width, (double)frame.Height / c.Height);
    var scaleX = c.Width * shown / frame.Width;
    var scaleY = c.Height * shown / frame.Height;
    var left = (1 - scaleX) / 2;
    var top = (1 - scaleY) / 2;
    // This undoes the fit, mapping finished-picture fractions back to fractions of the clip's own
    // picture. A box inside the bands lands outside 0..1.
    return ((on.X - left) / scaleX, (on.Y - top) / scaleY, on.Width / scaleX, on.Height / scaleY);
  }

  /// Where the webcam's box is at a time (null when none), as fractions of the finished picture
  (int Clip, Rect Box)? WebcamBoxAt(double at)
  {
    if (Reviewing || _still || !WebcamShown || !WebcamHereAt(at))
      return null;
    // A game's own webcam, which also any layer there plays instead: the layer's place,
    // whatever it is cut to be
    foreach (var shown in _timeline.LayersAt(at))
      if (shown is { Plays: true, Opacity: > 0 } && _timeline.OnMainTrack(shown.Key))
        if (ClipOfSource(shown.Source) is var clip && WebcamOfClip(clip) is { } game)
          return (clip, WebcamOver(new Rect(shown.X, shown.Y, shown.Width, shown.Height),
            clip, game.Box, _timeline.IsPortrait, true, EditWebcamPlace, FrameAspectHere));
    // A negative index means no video at this time, so there is no webcam box either.
    if (_timeline.VideoAt(at) < 0)
      return null;
    var pictured = ClipOfSource(_timeline.SourceAt(at));
    if (WebcamOfClip(pictured) is { } look)
    {
      // The range's own place back to the finished picture, or the clip's own tiling
      if (OwnWebcamPlace(EditWebcamPlace, pictured, look.Box, FrameAspectHere) is { } part)
        return (pictured, part);
      var (x, y, w, h) = OnItsClipsPicture(pictured, look.Box);
      return (pictured, new Rect(x, y, w, h));
    }
    return null;
  }

  /// The picture's webcam shows again on its own place, once settled
  void ShowTheWebcamAgain()
  {
    ShowTheWebcam(_timeline.Position);
    ShowTheLayers(_timeline.Position);
    _redraw = true;
    ShowLayerBox();
  }

  /// The picture's webcam place, if it shows one and it isn't moved already
  void TakeWebcam() { _webcamTaken = _laidOverlay.PlaceOf(WebcamPiece) ?? default; _webcamMoving = null; }

  /// A move of the webcam that doesn't need the file first, by the card or the clip's layer: its
  /// live place shows on the game as it moves, and on the cut when let go
  void PlaceWebcam(Rect place)
  {
    _webcamMoving = place;
    ShowTheWebcamAgain();
  }

  /// A move let go, where it changes anything
  void LetWebcam()
  {
    if (_webcamMoving is not { } moved) return;
    _webcamMoving = null;
    // A move within 1e-6 of where it was taken counts as none, so a plain click adds no undo step.
    if (Math.Abs(moved.X - _webcamTaken.X) > 1e-6 || Math.Abs(moved.Y - _webcamTaken.Y) > 1e-6
      || Math.Abs(moved.Width - _webcamTaken.Width) > 1e-6)
    {
      // Places are rounded to four decimals before they are kept on the cut.
      _timeline.WebcamPlaceHere = new Rect(Math.Round(moved.X, 4), Math.Round(moved.Y, 4),
        Math.Round(moved.Width, 4), Math.Round(moved.Height, 4));
      RememberCut();
    }
    ShowTheWebcamAgain();
  }

  /// Asks for the settings' overlays section, where the webcam and the key presses are set up for
  /// every clip; the title names what was asked for.
  void GoToOverlaysSection(string title) => PageRequested?.Invoke("overlays");

  /// The webcam's own footer button, also put on the card
  void WebcamMenu() => OpenOverlayMenu(WebcamMenuFor(false));

  ContextMenu WebcamMenuFor(bool onStrip, bool beside = false)
  {
    var settings = new MenuItem { Header = Language.Of("Webcam settings...") };
    settings.Click += (_, _) => GoToOverlaysSection(Language.Of("Webcam settings"));
    var backToSettings = new MenuItem
    {
      Header = Language.Of("Back to my Settings"),
      IsEnabled = _timeline.HasWebcamPlaces || _timeline.WebcamOwn != null
    };
    backToSettings.Click += (_, _) => WebcamBackToSettings();
    var asDefault = new MenuItem { Header = Language.Of("Save as default"), IsEnabled = WebcamDefaultHere };
    ToolTip.SetTip(asDefault, Language.Of(_timeline.IsPortrait
      ? "Puts your webcam here on every portrait you make, as the Overlays page's Portrait does"
      : "Puts your webcam here in the clips you record from now on, as the Overlays page does"));
    asDefault.Click += (_, _) => WebcamAsDefault(false);
    var rowList = new List<Control> { settings, new Separator(), backToSettings, asDefault };
    if (WebcamGameHere is { Length: > 0 } game)
    {
      var forGame = new MenuItem { Header = SaveForGameWords(game) };
      forGame.Click += (_, _) => WebcamAsDefault(true);
      rowList.Add(forGame);
    }
    // The reset row goes in third place, after the separator.
    if (!Reviewing)
      rowList.Insert(2, ResetRow(WebcamPiece, beside || (onStrip && MainIsPortrait)));
    if (!Reviewing)
    {
      rowList.Add(new Separator());
      rowList.AddRange(OverlayRows(true, onStrip));
    }
    return new ContextMenu { ItemsSource = rowList };
  }

  /// Drops the edit's own webcam places and style, back to the settings' ones
  void WebcamBackToSettings()
  {
    if (!_timeline.HasWebcamPlaces && _timeline.WebcamOwn == null) return;
    _timeline.ForgetWebcamPlaces();
    _timeline.WebcamOwn = null;
    RememberCut();
    ShowTheWebcamAgain();
  }

  /// Whether the shown webcam's place can be saved as a default here
  bool WebcamDefaultHere => _timeline.IsPortrait
    || _timeline.IsLandscape && !_timeline.LandscapeCropped;

  /// The game the shown webcam's clip is a run of, or blank to the default
  string WebcamGameHere =>
    !_timeline.IsPortrait && WebcamDefaultHere && WebcamBoxAt(_timeline.Position) is { } at
      ? GameForDefault(GameOfClip(at.Clip)) : "";

  /// The monitor is the desktop, every run's, and no game of its own
  static string GameForDefault(string game) => game == "Monitor" ? "" : game;

  /// The per-game menu row, naming the game as it is headed for library
  static string SaveForGameWords(string game) =>
    string.Format(CultureInfo.CurrentCulture, Language.Of("Save as default for {0}"), PlayRows.GameTitle(game));

  /// Where the shown webcam sits on the finished picture, as the page's place of that shape,
  /// optionally for the game's own place too; the edit's own style goes along
  void WebcamAsDefault(bool forGame)
  {
    // Nothing is saved without settings, a sized frame, a shown webcam box, and a shape that
    // allows a default.
    if (_recentSettings is not { } settings
      || EditFrame is not { Width: > 0, Height: > 0 } frame
      || WebcamBoxAt(_timeline.Position) is not { } at || !WebcamDefaultHere) return;
    var portrait = _timeline.IsPortrait;
    var share = WebcamOfClip(at.Clip) is { } clipWebcam ? clipWebcam.Look.Share : 1.0;
    // Portrait spots are made against 100 and landscape against 50, the same scales the settings
    // page uses.
    var spot = WebcamPlace.SpotOf(at.Box, frame.Width, frame.Height, portrait ? 100 : 50, share);
    var page = new WebcamChoices(settings);
    // Portrait defaults never go per game, and the desktop "Monitor" goes to the shared default.
    var game = portrait ? "" : GameForDefault(GameOfClip(at.Clip));
    var onClip = _together is { Infos: { } infos } && at.Clip >= 0 && at.Clip < infos.Length
      ? infos[at.Clip] : _info;
    // A per-game spot is measured against the clip's own picture, not the edit frame, so it fits
    // any frame the game is later edited into.
    if (forGame && game.Length > 0 && onClip is { Width: > 0, Height: > 0 } clipInfo)
    {
      var (cleft, ctop, cwidth, cheight) = OffItsClipsPicture(at.Clip, at.Box);
      WebcamGames.Remember(game, WebcamPlace.SpotOf(new Rect(cleft, ctop, cwidth, cheight),
        clipInfo.Width, clipInfo.Height, 50, share));
      PlacesChanged?.Invoke();
      ShowTheWebcamAgain();
    }
    else if (!forGame)
    {
      page.SetSpot(spot, portrait, portrait && PortraitWhole);
      // ...and the game's own place goes with it
      if (WebcamGames.Forget(game))
      {
        PlacesChanged?.Invoke();
        ShowTheWebcamAgain();
      }
    }
    else
      return;
    if (_timeline.WebcamOwn is { } own)
    {
      page.Set("shape", own.Shape);
      page.Set("radius_percent", own.RadiusPercent.ToString(CultureInfo.InvariantCulture));
      page.Set("border_percent", own.BorderPercent.ToString(CultureInfo.InvariantCulture));
      page.Set("border_color", own.BorderColor);
      page.Set("flip_horizontal", own.FlipHorizontal ? "true" : "false");
      page.Set("flip_vertical", own.FlipVertical ? "true" : "false");
      page.Set("key", own.Key);
      // The key strength is only written when a key is on.
      if (own.Key != "none")
        page.Set("key_strength", own.KeyStrength.ToString(CultureInfo.InvariantCulture));
    }
  }

  /// One appearance drawn over the camera's recorded look
  ((double X, double Y, double W, double H) Place, WebcamLook Look) Styled(int clip,
    (double X, double Y, double W, double H) place, WebcamLook look)
  {
    if (Reviewing || _timeline.WebcamOwn is not { } own) return (place, look);
    var styled = look with
    {
      Flips = (own.FlipHorizontal ? 1 : 0) | (own.FlipVertical ? 2 : 0),
      Shape = own.Shape switch { "rounded" => 1, "circle" => 2, _ => 0 },
      Radius = own.Shape == "rounded" ? Math.Clamp(own.RadiusPercent, 1, 50) / 100f : 0f,
      Border = Math.Clamp(own.BorderPercent, 0, 10) / 100f,
      BorderRgb = ColorChooser.ColorWord(own.BorderColor) is { } color
        ? uint.Parse(color.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
        : 0xFFFFFFu
    };
    styled = styled.Keyed(ChromaKey.Of(own.Key, own.KeyStrength));
    // A circle on a picture that isn't square keeps the picture's middle square, cropped and placed to match
    if (styled.Shape == 2 && look.Shape != 2
      && WebcamShapeOf(clip, place) is { } picture && Math.Abs(picture - 1) > 0.001)
    {
      if (picture > 1)
      {
        // For a wide picture the middle square is kept. At picture = 16/9 and crop width 1, keep =
        // 0.5625, the crop moves in by 0.21875 and the place narrows to match.
        var keep = look.CropWidth / (float)picture;
        styled.CropX = look.CropX + (look.CropWidth - keep) / 2;
        styled.CropWidth = keep;
        place.X += place.W * (1 - 1 / picture) / 2;
        place.W /= picture;
      }
      else
      {
        // For a tall picture the height is cut by the same rule, with picture below 1 as the
        // factor.
        var keep = look.CropHeight * (float)picture;
        styled.CropY = look.CropY + (look.CropHeight - keep) / 2;
        styled.CropHeight = keep;
        place.Y += place.H * (1 - picture) / 2;
        place.H *= picture;
      }
    }
    return (place, styled);
  }

  /// The webcam page's words for a style, for the style popover
  static Timeline.WebcamStyle StyleOf(WebcamLook look) => new(
    look.Shape == 1 ? "rounded" : look.Shape == 2 ? "circle" : "rectangle",
    (int)Math.Round(look.Border * 100f),
    "#" + (look.BorderRgb & 0xFFFFFFu).ToString("X6", CultureInfo.InvariantCulture),
    (look.Flips & 1) != 0,
    (look.Flips & 2) != 0,
    look.Shape == 1 && look.Radius > 0
      ? Math.Clamp((int)Math.Round(look.Radius * 100f), 1, 50) : 18,
    look.Screen?.Word ?? "none",
    look.Screen?.Strength ?? 50);

  /// On joining the window, the seek bar's clock room is found afresh
  void KeepClockOnAttached(object? sender, VisualTreeAttachmentEventArgs e)
  {
    // The cached clock width is reset, and it is measured again only when there is clip info to
    // measure against.
    _clockKeptFor = null;
    if (_info != null)
      KeepClockRoom();
  }
}
