/*
 * Takes still images of the frame at the playhead, builds the empty start page and the file-name
 * line over the transport, and runs the ink overlay used to draw on the video. Drawing starts in
 * PickUpInk and ends in PutDownInk. In Edit mode, kept strokes then either rewrite the ink layer
 * that was opened (RestoreOpenedInk) or are rendered into a new timeline layer (LayInk). In review
 * mode, kept strokes stay only on the overlay. The shared state is _inkId (nonzero while an
 * existing layer is open), _inkAt (start time for new ink) and _inkShowed, and every change sets
 * _redraw and calls Wake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views
{
  public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
  {
    // <summary>Whether the window's notes are being drawn right now.  </summary>
    private bool Inking {
      get { return _ink.Drawing; }
    }

    // <summary>Whether anything is on the Edit page's ink layer right now, whether anyone is drawing on it or not.  </summary>
    private bool InkShown {
      get { return _ink.IsVisible; }
    }

    // <summary>A still of the frame at the playhead, cropped to the timeline's window there; <see langword="null" /> when there is no open video or the still fails.  </summary>
    private Task<Bitmap> StillOfTheFrame()
    {
      Player video = _player;
      if (video == null || !video.IsOpen || video.Width <= 0 || video.Height <= 0) return Task.FromResult<Bitmap>(null);
      int w, h;
      // With OwnShape the edit frame's size is the source size; otherwise the video's own pixel
      // size is used.
      if (OwnShape) { Avalonia.PixelSize shape = EditFrame; w = shape.Width; h = shape.Height; } else { w = video.Width; h = video.Height; }
      // A still has no timeline window; a null window means the whole frame is kept.
      PixelRect? window = _still ? null : _timeline.WindowAt(_timeline.Position);
      PixelRect crop = window ?? new PixelRect(0, 0, w, h);
      try
      {
        // The scale caps the crop's longer side at 640 pixels and never enlarges. For example, a
        // 960x540 window in a 1920x1080 frame gives a scale of 2/3, so the whole frame is drawn at
        // 1280x720 and the crop comes out at 640x360.
        double scale = Math.Min(1.0, 640.0 / Math.Max(crop.Width, crop.Height));
        // Each side is at least 16 pixels and is then rounded down to an even number, so 17
        // becomes 16 and 361 becomes 360.
        int pw = Math.Max(16, (int)Math.Round(w * scale));
        int ph = Math.Max(16, (int)Math.Round(h * scale));
        pw -= pw % 2;
        ph -= ph % 2;
        var whole = new WriteableBitmap(new PixelSize(pw, ph), new Avalonia.Vector(96, 96),
          PixelFormat.Bgra8888, AlphaFormat.Opaque);
        // When laid on black outside review, the fade is set to 1 for the capture and set back to
        // _dark afterwards, so the still is taken at fade 1 rather than the current level.
        bool laid = _laidOnBlack && !Reviewing;
        if (laid) _player.Fade(1);
        bool ok = video.Frame(whole, out _, true);
        if (laid) _player.Fade(_dark);
        // A failed frame is disposed here, and control falls through to the null result.
        if (!ok) whole.Dispose();
        else if (window == null) return Task.FromResult<Bitmap>(whole);
        else { using (whole) return Task.FromResult<Bitmap>(Cropped(whole, crop, (double)pw / w)); }
      }
      catch (Exception) { }
      return Task.FromResult<Bitmap>(null);
    }

    // <summary>The portrait scene at the playhead, composed in <paramref name="size" />; <see langword="null" /> when there is no video open or the still fails.  </summary>
    private Task<Bitmap> PortraitStill(PixelSize size)
    {
      if (_still || _player == null || !_player.IsOpen) return Task.FromResult<Bitmap>(null);
      ClipInfo? video = _info;
      // Sizes under 2 pixels and clips without positive dimensions give no still.
      if (video == null || video.Value.Width <= 0 || video.Value.Height <= 0 || size.Width < 2 || size.Height < 2) return Task.FromResult<Bitmap>(null);
      // The canvas comes from the clip info and the timeline's portrait aspect; a canvas with no
      // area gives no still.
      PixelSize full = CanvasOf(video, _timeline.PortraitAspect, 0);
      if (full.Width <= 0 || full.Height <= 0) return Task.FromResult<Bitmap>(null);
      WriteableBitmap whole = null;
      try
      {
        // Scene slot 3 is loaded with the portrait picks at the shown playhead time, and its
        // captions are shown before rendering.
        var (picks, time) = ListFor(_timeline.PortraitAspect, Shown(_timeline.Position), true);
        _player.SceneList(3, picks, time);
        ShowSceneCaptions(3, _timeline.PortraitAspect, true);
        whole = new WriteableBitmap(size, new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        // A result of exactly true counts as success. The bitmap is moved to made and whole is
        // nulled so the finally block does not dispose the returned still.
        if (_player.SceneStill(3, full, whole) == true) { WriteableBitmap made = whole; whole = null; return Task.FromResult<Bitmap>(made); }
      }
      catch (Exception) { }
      finally { whole?.Dispose(); }
      return Task.FromResult<Bitmap>(null);
    }

    // <summary>Copies <paramref name="part" />, given in source pixels, out of <paramref name="whole" /> drawn at <paramref name="scale" />.</summary>
    private static WriteableBitmap Cropped(WriteableBitmap whole, PixelRect part, double scale)
    {
      PixelSize size = whole.PixelSize;
      // Left and top are clamped inside the bitmap. Width and height are at least 1 and never run
      // past the right or bottom edge, so a rectangle that is off or oversized still yields a
      // valid crop.
      int left = Math.Clamp((int)Math.Round(part.X * scale), 0, size.Width - 1);
      int top = Math.Clamp((int)Math.Round(part.Y * scale), 0, size.Height - 1);
      int width = Math.Clamp((int)Math.Round(part.Width * scale), 1, size.Width - left);
      int height = Math.Clamp((int)Math.Round(part.Height * scale), 1, size.Height - top);
      var cropped = new WriteableBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96),
        PixelFormat.Bgra8888, AlphaFormat.Opaque);
      using (ILockedFramebuffer from = whole.Lock())
      using (ILockedFramebuffer to = cropped.Lock())
      {
        // Rows are copied one at a time through a managed buffer of 4 bytes per Bgra8888 pixel,
        // because each framebuffer's RowBytes stride can differ from the crop's width in bytes.
        byte[] row = new byte[width * 4];
        for (int y = 0; y < height; y++)
        {
          Marshal.Copy(from.Address + (top + y) * from.RowBytes + left * 4, row, 0, row.Length);
          Marshal.Copy(row, 0, to.Address + y * to.RowBytes, row.Length);
        }
      }
      return cropped;
    }

    // <summary>Switches between the empty page and the stage.</summary>
    private void ShowEmpty(bool shown)
    {
      _empty.IsVisible = shown;
      _screen.IsVisible = !shown;
      // Leaving the empty page clears any drop highlight left over from a drag.
      if (!shown) HoldingADrop(false);
      // HeaderTitleChanged is raised only when the empty state actually flips.
      if (_titledEmpty != shown)
      {
        _titledEmpty = shown;
        HeaderTitleChanged?.Invoke();
      }
    }

    public event Action HeaderTitleChanged;

    // <summary>Highlights the drop area's edge while something is dragged over it.</summary>
    private void HoldingADrop(bool held)
    {
      _dropEdge.Stroke = held ? Palette.Accent : Palette.SurfaceEdge;
      _dropEdge.StrokeThickness = held ? 2 : 1.5;
    }

    // <summary>Rebuilds the empty page; the shelf and the drop edge are taken out of their old parents first, because a control has one parent.</summary>
    private void BuildEmpty()
    {
      if (_recentBox?.Parent is Panel shelf) shelf.Children.Remove(_recentBox);
      else if (_recentBox?.Parent is Decorator holder) holder.Child = null;
      (_dropEdge.Parent as Panel)?.Children.Remove(_dropEdge);
      HoldingADrop(false);
      _empty.Child = StartCard();
      // The rebuilt shelf is refitted to the view's current width.
      if (_recentBox != null) FitRecent(Bounds.Width);
    }

    private Button LibraryKey()
    {
      var key = new Button { Content = Language.Of("Open from the Library") };
      key.Classes.Add("accent");
      // The library open is started without awaiting it.
      key.Click += (_, _) => { OpenFromLibraryAsync(); };
      return key;
    }

    private Button FileKey()
    {
      var key = new Button { Content = Language.Of("Open a file...") };
      key.Click += async (_, _) => { await PickFileAsync(); };
      return key;
    }

    private string DropWords {
      get { return Language.Of(Reviewing ? "Drop a clip or a screenshot here, or pick one." : "Drop a video here, or pick one."); }
    }

    private static TextBlock Secondary(string text, double size = 14)
    {
      return new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = Palette.TextSecondary };
    }

    private TextBlock PageMark()
    {
      string glyph = Reviewing ? "\uEE8D" : "\uE617";
      TextBlock mark = Icons.Ink(glyph, 30, Palette.Accent);
      // The review glyph is nudged right by a tenth of its width at size 30.
      if (Reviewing)
        mark.RenderTransform = new TranslateTransform(Math.Round(Icons.InkSize(glyph, 30).Width * 0.1), 0);
      return mark;
    }

    // <summary>The Edit start card, with the recent shelf below it when there is one.</summary>
    private Control StartCard()
    {
      var mark = new Border
      {
        Width = 72,
        Height = 72,
        CornerRadius = new CornerRadius(36),
        Background = Palette.AccentWash,
        HorizontalAlignment = HorizontalAlignment.Center,
        Child = PageMark(),
      };
      var title = new TextBlock
      {
        Text = Language.Of(Reviewing ? "Watch a clip" : "Edit a video"),
        FontSize = 24,
        FontWeight = FontWeight.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 18, 0, 0),
      };
      TextBlock words = Secondary(DropWords);
      words.TextAlignment = TextAlignment.Center;
      words.HorizontalAlignment = HorizontalAlignment.Center;
      words.Margin = new Thickness(0, 6, 0, 0);
      var keys = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 22, 0, 0),
      };
      keys.Children.Add(FileKey());
      keys.Children.Add(LibraryKey());
      var stack = new StackPanel
      {
        Margin = new Thickness(48, 40, 48, 40),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
      };
      stack.Children.Add(mark);
      stack.Children.Add(title);
      stack.Children.Add(words);
      stack.Children.Add(keys);
      // The card is centred when there is no shelf. With a shelf it is left-aligned with a 5-pixel
      // inset, matching the heading's left margin.
      var card = new Panel
      {
        Width = 640,
        HorizontalAlignment = _recentBox == null ? HorizontalAlignment.Center : HorizontalAlignment.Left,
        Margin = new Thickness(_recentBox == null ? 0 : 5, 0, 0, 0),
      };
      // The drop edge is added first, so it is drawn behind the card's content.
      card.Children.Add(_dropEdge);
      card.Children.Add(stack);
      _emptyCard = card;
      var column = new StackPanel
      {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
      };
      column.Children.Add(card);
      if (_recentBox != null)
      {
        CapsText heading = Display.Face(new CapsText
        {
          Text = Language.Of(Reviewing ? "Recent files" : "Recent videos"),
          FontSize = 16,
          FontWeight = FontWeight.SemiBold,
          Margin = new Thickness(5, 36, 0, 0),
          IsVisible = _recent?.ShowsNothingCard != true,
        }, Display.Kind.Heading);
        _recentHeading = heading;
        _recentBox.Margin = new Thickness(0, 12, 0, 0);
        column.Children.Add(heading);
        column.Children.Add(_recentBox);
      }
      // Horizontal scrolling is disabled, so the column is laid out to the viewport's width and
      // only scrolls vertically.
      return new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = column };
    }

    public event Action<string> PageRequested;

    // <summary>Puts the file's name and its facts into one line over the transport.</summary>
    private void MakeFullName()
    {
      var line = new StackPanel { Orientation = Orientation.Horizontal };
      line.Children.Add(_fullName);
      line.Children.Add(_fullFacts);
      _fullNameBox.Child = line;
      Grid.SetColumnSpan(_fullNameBox, 3);
      _transport.Children.Add(_fullNameBox);
      // Each time the summary speaks, the facts are updated and the transport is refitted. This
      // method adds _fullNameBox to the transport, so it belongs to a single build.
      _summary.Said += forms =>
      {
        _fullFacts.Say(forms);
        FitTransport();
      };
    }

    private void ShowFullName()
    {
      if (!Reviewing) return;
      _fullName.Text = HasFile ? Path.GetFileName(_path) : "";
      // The line is shown only in review mode, while Filling, and when there is a name to show.
      _fullNameBox.IsVisible = Filling && _fullName.Text.Length > 0;
      FitTransport();
    }

    // <summary>How wide the name is asking to be.  </summary>
    private double FullNameWanted()
    {
      if (!_fullNameBox.IsVisible) return 0;
      // The width cap is lifted before measuring, so the result is the name's natural width rather
      // than the last cap.
      _fullName.MaxWidth = double.PositiveInfinity;
      _fullName.Measure(Size.Infinity);
      return _fullName.DesiredSize.Width;
    }

    private void PlaceFullName(double room, double near, double far)
    {
      if (!_fullNameBox.IsVisible || room <= 0) return;
      double wanted = FullNameWanted();
      // Middle is the width left when the name is centred clear of the wider side; above is the
      // width between the near and far controls. With room 1000, near 200 and far 300, middle is
      // 376 and above is 476. A name of 200 plus facts of 150 fits the middle with no margin;
      // anything wider switches to 476 with margins of 212 and 312.
      double middle = room - 2 * (Math.Max(near, far) + 12);
      double above = Math.Max(0, room - near - far - 24);
      double fit = middle >= wanted + _fullFacts.WholeWidth() ? middle : above;
      _fullNameBox.Margin = fit == middle ? new Thickness() : new Thickness(near + 12, 0, far + 12, 0);
      _fullNameBox.MaxWidth = fit;
      _fullName.MaxWidth = fit;
      // The facts get whatever width the name leaves, and a fit under 64 hides the line through
      // opacity.
      _fullFacts.MaxWidth = Math.Max(0, fit - wanted);
      _fullNameBox.Opacity = fit < 64 ? 0 : 1;
    }

    public static string InkCustomColor { get; set; }

    private void BuildInk()
    {
      // The overlay asks InkFrame for the rectangle its strokes are mapped onto.
      _ink.FrameOn = InkFrame;
      _ink.Changed += () => _inkBar?.Follow();
      _ink.Started += () =>
      {
        // In Edit mode, the first stroke on a fresh drawing (no opened layer, no strokes) records
        // the playhead as the new ink's start.
        if (!Reviewing && _inkId == 0 && _ink.Strokes.Count == 0) _inkAt = _timeline.Position;
        _inkBar?.Follow();
      };
      // The host is given the floating bar's height, or 0 when not Filling or when the bar is
      // hidden.
      _inkHost = new InkHost(_ink, () => !Filling || !_floating.IsVisible ? 0 : _floating.Bounds.Height);
      _stage.Children.Add(_inkHost);
    }

    private Rect InkFrame()
    {
      if (Reviewing)
      {
        Rect painted = _zoomNow.Shown;
        // In review, the zoomed picture's shown rectangle is moved into the overlay's coordinates.
        // An empty rectangle results when nothing is painted or the translation fails.
        if (painted.Width <= 0 || _shownOn.TranslatePoint(new Point(), _ink) is not { } held) return new Rect();
        return painted.Translate(new Vector(held.X, held.Y));
      }
      PixelSize frame = EditFrame;
      Rect space = _ink.Bounds;
      if (frame.Width <= 0 || frame.Height <= 0 || space.Width < 1 || space.Height < 1)
        return new Rect();
      // The edit frame is fitted into the overlay and centred; this page is the frame used for new
      // ink.
      Size full = Compositing.Fit(new Size(frame.Width, frame.Height), space.Size);
      Rect page = new Rect((space.Width - full.Width) / 2, (space.Height - full.Height) / 2, full.Width, full.Height);
      (InkDrawing drawing, Rect place, double size)? shown = _inkId != 0 ? _timeline.PickedInk : null;
      if (shown == null) return page;
      Rect home = shown.Value.drawing.Home;
      Rect slice = shown.Value.place;
      if (home.Width <= 0 || home.Height <= 0) return page;
      // For an opened ink layer, the frame is scaled so the drawing's Home lands on the layer's
      // place. For example, a page 800 wide, a slice of X 0.5 and W 0.25, and a home of X 0.25 and
      // W 0.5 give a width of 400 and x = 400 - 100 = 300, so the home's left edge falls at page x
      // 400.
      double width = page.Width * slice.Width / home.Width, height = page.Height * slice.Height / home.Height;
      return new Rect(page.X + slice.X * page.Width - home.X * width,
        page.Y + slice.Y * page.Height - home.Y * height, width, height);
    }

    private void ToggleInk()
    {
      if (Inking)
      {
        PutDownInk(true);
        return;
      }
      PickUpInk(-1);
    }

    private bool PickUpInk(int layer, double? at = null)
    {
      // Drawing is refused while already inking, without a file or clip info, while editing, blank
      // or opening, and outside review also on a still or while the clip is hidden.
      if (Inking || !HasFile || _info == null || _editing || _blank || _pendingOpen != 0) return false;
      if (!Reviewing && (_still || HidingClip)) return false;
      _inkId = 0;
      _ink.Outline = InkOutline;
      if (!Reviewing)
      {
        // Edit mode starts from an empty overlay, drops framing and text editing, leaves the
        // closer look, and seeks first when a start time is given.
        _ink.Load(Array.Empty<InkStroke>());
        DropFraming();
        CloseText();
        if (_lookingCloser) LookBack();
        if (at != null && Math.Abs(at.Value - _timeline.Position) > 1e-6) Seek(at.Value);
        _inkAt = at ?? _timeline.Position;
        // Opening an existing ink layer loads its strokes and records its id and shown value. The
        // layer's own picture is hidden with ShowPickedInk(0) while editing; RestoreOpenedInk puts
        // _inkShowed back.
        if (layer >= 0 && _timeline.IsInkLayer(layer))
        {
          _timeline.PickLayer(layer);
          if (_timeline.PickedInk is { } shown)
          {
            _inkId = _timeline.PickedId;
            _inkShowed = shown.Item3;
            _ink.Load(shown.Item1.Strokes);
            _timeline.ShowPickedInk(0);
            _redraw = true;
            Seek(_timeline.Position);
          }
        }
        PutAwayLayerBox(false);
      }
      _ink.IsVisible = true;
      _ink.Drawing = true;
      // The timeline stays ScrubOnly until PutDownInk clears it.
      _timeline.ScrubOnly = true;
      ShowInkBar();
      LightPenKey();
      _redraw = true;
      Wake();
      return true;
    }

    private void PutDownInk(bool keep)
    {
      if (!Inking) return;
      // The strokes are copied before the overlay is cleared, so they survive for saving.
      InkStroke[] strokes = _ink.Strokes.ToArray();
      _ink.Drawing = false;
      _timeline.ScrubOnly = false;
      if (!Reviewing || !keep) _ink.Load(Array.Empty<InkStroke>());
      // The overlay stays visible only when ink remains, which happens in review when the strokes
      // are kept.
      _ink.IsVisible = _ink.HasInk;
      HideInkBar();
      LightPenKey();
      _redraw = true;
      Wake();
      if (!Reviewing)
      {
        int opened = _inkId;
        _inkId = 0;
        // An opened layer is restored and possibly rewritten, with null strokes meaning discard;
        // otherwise non-empty kept strokes become a new layer.
        if (opened != 0) RestoreOpenedInk(opened, keep ? strokes : null);
        else if (keep && strokes.Length != 0) LayInk(strokes);
        ShowLayerBox();
      }
      Focus();
    }

    private void ForgetInk()
    {
      PutDownInk(false);
      // Discarding also clears ink that review mode had kept on the overlay.
      if (_ink.IsVisible || _ink.HasInk)
      {
        _ink.Load(Array.Empty<InkStroke>());
        _ink.IsVisible = false;
        _redraw = true;
        Wake();
      }
    }

    private void LayInk(InkStroke[] strokes)
    {
      PixelSize frame = EditFrame;
      // Nothing is added when the strokes give no picture or the picture fails to render.
      if (InkPicture.Of(strokes, frame) is not { } drawing) return;
      if (InkPicture.Render(drawing) is not { } rendered) return;
      string path = rendered.Item1;
      // The total is at least one frame. If the playhead moved at least one frame past the start,
      // the layer runs to the playhead, for at least 1 second; otherwise it runs 5 seconds, capped
      // at the end. With a total of 60, a start of 10 and a position of 12.5, the length is 2.5;
      // with a start of 59.5 the length would be 0.5, so it becomes 5 starting at 55.
      double total = Math.Max(_timeline.StorylineEnd, _timeline.FrameSeconds);
      double at = Math.Clamp(_inkAt, 0, total);
      double toNow = _timeline.Position - at;
      double length = Math.Min(toNow >= _timeline.FrameSeconds ? Math.Max(toNow, 1) : 5, total - at);
      if (length < 1) { length = Math.Min(5, total); at = total - length; }
      Rect home = drawing.Home;
      int track = _timeline.LandingTrack(0, at, length);
      _timeline.AddLayer(new Timeline.LayerClip(track, at, length, path,
        home.X, home.Y, home.Width, home.Height, Ink: drawing));
      // The playhead is pulled inside the new clip, onto its last frame if it lay past the end.
      if (_timeline.Position < at) _timeline.Position = at;
      else if (_timeline.Position >= at + length) _timeline.Position = Math.Max(at, at + length - _timeline.FrameSeconds);
      _redraw = true;
      Seek(_timeline.Position);
      Summarise();
      RememberCut();
    }

    private void RestoreOpenedInk(int id, InkStroke[] strokes)
    {
      // Nothing is restored unless the same layer is still picked.
      if (_timeline.PickedId != id || _timeline.PickedInk is not { } shown) return;
      _timeline.ShowPickedInk(_inkShowed);
      bool painted = false;
      // Kept but empty strokes remove the layer. Strokes that differ in count or in any pair under
      // SameAs are re-rendered at the drawing's own pixel size and replace the layer's picture.
      // Unchanged or discarded strokes only restore the shown value.
      if (strokes != null && strokes.Length == 0 && _timeline.SelectedLayer is { } gone and >= 0)
        painted = _timeline.RemoveLayer(gone);
      else if (strokes != null && strokes.Length > 0
        && (strokes.Length != shown.Item1.Strokes.Count || !strokes.Zip(shown.Item1.Strokes).All(pair => pair.First.SameAs(pair.Second))))
        if (InkPicture.Of(strokes, new Avalonia.PixelSize(shown.Item1.Width, shown.Item1.Height)) is { } fresh)
          if (InkPicture.Render(fresh) is { } content) painted = _timeline.SetPickedInk(fresh, content.Item1);
      _redraw = true;
      Seek(_timeline.Position);
      Summarise();
      // The cut is remembered only when the layer was actually removed or repainted.
      if (painted) RememberCut();
    }
  }
}
