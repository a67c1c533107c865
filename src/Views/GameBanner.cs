using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

/// <summary>
/// A game's splash as its page's ground: a sharp cut of the art over softened copies of it,
/// washed with the page's hue.  A frosted layer takes the art over from the heading's line
/// down, and lifts the sharp cut with the heading while the page folds.
/// Keys marked as icons show a shrunken copy of the icon as a glow instead.
/// </summary>
internal sealed class GameBanner : Panel
{
    private readonly string _game;
    private readonly bool _light;
    private readonly string? _champion;
    private readonly bool _logo;
    private readonly string _key;
    private readonly double _skip;
    private readonly double _lighten;
    private readonly double _reach;
    private readonly bool _blurScrolls;
    private readonly double _runOn;
    private readonly bool _topFirst;
    private double _fadeOver;
    private double _told = 220;
    private double _place = 220;
    private double _cut = 220;
    private double _scrolled;
    private BannerGround? _ground;
    private BannerGround.Soft? _blur;
    private BannerGround.Soft? _foot;
    private BannerGround.Soft? _glow;
    private BannerArt? _sharp;
    private double _across = 0.5;
    private double _top = 0.5;
    private double _dim = 1;
    private BannerFrost? _frost;
    private double _frostLine;
    private double _reveal;
    private double _roomMost = double.PositiveInfinity;
    private readonly TranslateTransform _raised = new();
    private double _liftShare = 0.5;

    public GameBanner(string game, bool light, Bitmap? art, string? champion, Bitmap? glow,
            bool logo, string key, double across = 1, double skip = 0, double lighten = 0,
            double reach = 3, double fadeOver = 0, bool blurScrolls = false, double runOn = 0,
            bool topFirst = false)
    {
        _game = game;
        _light = light;
        _champion = champion;
        _logo = logo;
        _key = key;
        _skip = skip;
        _lighten = lighten;
        _reach = reach;
        _fadeOver = fadeOver;
        _blurScrolls = blurScrolls;
        _runOn = runOn;
        _topFirst = topFirst;
        IsHitTestVisible = false;
        VerticalAlignment = VerticalAlignment.Top;
        // The panel's own left inset passes through: the last verse's marks sit 20 from the
        // edge; the art must carry its right side past them, not stop short inside their bounds.
        Margin = new Thickness(-12, 0, 0, 0);
        if (art is not null)
            Show(art, across, waited: false);
        else if (champion is not null)
            Load(champion);
        else if (glow is not null)
            Glow(glow);
    }

    /// <summary>
    /// Hands the art into our own frosted layer from this line down — or, with none, hands it
    /// back to the sharp cut.
    /// </summary>
    public void FrostFrom(double? line, double whole = 0)
    {
        // Icon banners never frost, so they take the hand-back path.
        if (line is null || Glows)
        {
            // Handed back: the sharp cut owns every mark again.
            if (_frost is not null) _frost.IsVisible = false;
            if (_sharp is not null)
            {
                _sharp.Unmasked(false);
                _sharp.Clip = null;
                _sharp.RenderTransform = null;
            }
            if (_ground is not null) _ground.IsVisible = true;
            // The cut falls back to its rest height once unfrosted.
            SharpTall(Bounds.Width);
            return;
        }
        if (_frost is null)
        {
            _frost = new BannerFrost(() => _sharp?.Picture, _light)
                { VerticalAlignment = VerticalAlignment.Top };
            // The frost goes just beneath the sharp cut so the cut still paints over it; with no
            // cut yet it goes last.
            Children.Insert(
                _sharp is not null ? Children.IndexOf(_sharp) : Children.Count, _frost);
        }
        _frost.IsVisible = true;
        _frostLine = line.Value;
        SharpTall(Bounds.Width);
        Frosted();
    }

    /// <summary>The sharp cut's height: its rest room, or while frosted its art's whole foot.</summary>
    private void SharpTall(double wide)
    {
        if (_sharp is null || Glows) return;
        double rest = 12 + _place + 8;
        double tall = _frost is { IsVisible: true } && wide > 0
            ? Math.Max(rest, Math.Ceiling(_sharp.FootAt(wide, rest)))
            : rest;
        // Written as a negated compare so that an unset (NaN) height also counts as different and
        // gets set.
        if (!(Math.Abs(_sharp.Height - tall) <= 0.5)) _sharp.Height = tall;
    }

    /// <summary>
    /// The band's own copy of the frost, an earlier child — last through the hit testing, so
    /// the band is a sheet of its own under the one above it.
    /// </summary>
    internal Control Glass()
    {
        return new BannerFrost(() => _frost);
    }

    /// <summary>The partition's heading-work room for the sharp cut, ease-paced by the host.</summary>
    public void Reveal(double by, double roomMost)
    {
        // Changes under a hundredth of a pixel are ignored, so easing steps do not re-run the clip
        // work each frame.
        if (Math.Abs(by - _reveal) < 0.01 && Math.Abs(roomMost - _roomMost) < 0.01) return;
        _reveal = by;
        _roomMost = roomMost;
        Frosted();
    }

    /// <summary>The head's raise, and the rows lifted with it, landed at a rest pixel each.</summary>
    private double Room(double foot, double scale)
        => Math.Floor(Math.Min(Math.Max(0, Math.Floor(foot - _frostLine - 2)), _roomMost)
            * scale) / scale;

    private (double Lift, double Shift) Lift(double foot, double scale)
    {
        double room = Room(foot, scale);
        if (room <= 0) return (0, 0);
        // Lift follows the art's height under the line scaled by the share, but never passes the
        // room.
        double lift = Math.Clamp((foot - _frostLine) * _liftShare, 0, room);
        // What is still held up shrinks as the reveal grows toward the room; once the reveal
        // reaches the room, nothing stays lifted.
        double stay = lift * (1 - Math.Clamp(_reveal / room, 0, 1));
        return (lift, Math.Round(stay * scale) / scale);
    }

    /// <summary>Measures the sheet off the frozen art in our own render pass.</summary>
    private void Frosted()
    {
        var frost = _frost;
        if (frost is not { IsVisible: true }) return;
        double rest = _frostLine + _reveal;
        frost.Line = rest;
        // The band measures off the sharp cut's own art reaching its foot down, not off
        // the cut's rest room.
        double foot = _sharp is { Bounds.Height: > 0 } s ? s.ArtBottom : Height;
        // The sheet reaches well past the art's foot, at least twice its height or 1100 more, so a
        // folding page never uncovers its lower edge.
        frost.Height = Math.Max(Height, foot + Math.Max(foot * 2, 1100));
        // While frosted, the softened ground is hidden because the frost now covers that area.
        if (_ground is not null) _ground.IsVisible = false;
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        (double lift, double shift) = _sharp is null ? (0, 0) : Lift(foot, scale);
        frost.Lift = shift;
        frost.LiftMost = lift;
        if (_sharp is null) return;
        _sharp.Unmasked(true);
        // The head's raise, not the sweep's: the sharp cut's knockout must only catch up
        // what this layer lifts past.
        if (Math.Abs(_raised.Y + shift) > 0.001) _raised.Y = -shift;
        var rise = shift > 0 ? _raised : null;
        if (!ReferenceEquals(_sharp.RenderTransform, rise)) _sharp.RenderTransform = rise;
        // The existing clip is reused while its height and width still match, so an unchanged
        // frame does not build new geometry.
        var wanted = _sharp.Clip is RectangleGeometry r &&
            Math.Abs(r.Rect.Height - (Math.Max(0, Math.Round(rest * scale) / scale) + shift)) <= .001 &&
            Math.Abs(r.Rect.Width - _sharp.Bounds.Width) <= .5
                ? r
                : new RectangleGeometry(new Rect(0, 0, Math.Max(1, _sharp.Bounds.Width),
                    Math.Max(0, Math.Round(rest * scale) / scale) + shift));
        if (!ReferenceEquals(_sharp.Clip, wanted)) _sharp.Clip = wanted;
    }

    /// <summary>The room under the frost line down to the sharp art's foot, while frosted.</summary>
    public double RevealRoom => _sharp is not null && _frost is { IsVisible: true }
        ? Math.Max(0, Math.Floor(_sharp.ArtBottom - _frostLine - 2))
        : 0;

    public event Action? Roomed;

    protected override Size ArrangeOverride(Size finalSize)
    {
        SharpTall(finalSize.Width);
        var arranged = base.ArrangeOverride(finalSize);
        Frosted();
        var told = Roomed;
        // Listeners hear of a new layout only after the pass, at background priority, and not at
        // all while a fold sweep runs.
        if (told is not null && !FoldSweep.Running)
            Dispatcher.UIThread.Post(() => told(), DispatcherPriority.Background);
        return arranged;
    }

    public bool Shows(string game, bool light, string? champion, bool logo, string key)
        => game == _game && light == _light && champion == _champion && logo == _logo && key == _key;

    private void Glow(Bitmap icon)
    {
        var shrunk = GamesParts.Shrunk(icon, 6, 1);
        if (shrunk is null) return;
        _glow = new BannerGround.Soft(shrunk);
        Grounded();
        Height = 380;
        // Grounded has just set the ground, so it is non-null here.
        _ground!.Height = 380;
        Lay();
    }

    private bool Glows => _key == "icon";

    public void Scrolled(double share)
    {
        _scrolled = share;
        _ground?.Scrolled(share);
    }

    private void Grounded()
    {
        var page = (Palette.Page as ISolidColorBrush)?.Color ?? Color.FromRgb(15, 15, 15);
        _ground = new BannerGround(page) { VerticalAlignment = VerticalAlignment.Top };
        _ground.Scrolled(_scrolled);
        Children.Insert(0, _ground);
    }

    private void Lay()
    {
        if (_ground is null) return;
        double tall = 12 + _place;
        var layers = new List<BannerGround.Layer>();
        if (_glow is not null)
            layers.Add(new BannerGround.Layer(_glow, 0, 380, 0.5, 0.5, _light ? 1 : 0.4,
                WashStrength, 0, true, true, 0));
        if (_blur is not null)
            layers.Add(new BannerGround.Layer(_blur, 0, tall * 1.3, _across, _top, _dim,
                _light ? 1 - _lighten * 1.5 : 1, 0, false, _blurScrolls, _skip));
        if (_foot is not null)
        {
            // The colour foot starts where the sharp cut begins fading, but no lower than 0.6 of
            // the rest height, so the stripes slide under the fade.
            double from = Math.Min(tall * 0.6, SharpFades(tall + 8));
            layers.Add(new BannerGround.Layer(_foot, from, tall * _reach - from, 0.5, 0.5,
                _light ? 1 : 0.9, WashStrength, 0.15, true, true, _skip));
        }
        _ground.Lay(layers);
    }

    /// <summary>
    /// With a fade length set, the fade starts that far above the bottom; otherwise it starts at
    /// 70% of the height.
    /// </summary>
    private double SharpFades(double tall) => _fadeOver > 0 ? tall - _fadeOver : tall * 0.7;

    public void FadeOver(double over)
    {
        // Sub-half-pixel changes keep the current layers.
        if (Math.Abs(over - _fadeOver) < 0.5) return;
        _fadeOver = over;
        Lay();
        _sharp?.InvalidateArrange();
    }

    private double WashStrength => Glows ? (_light ? 0.5 : 1) : (_light ? 0.14 : 0.2);

    public void Place(double height, double? cut = null)
    {
        _told = height;
        _place = height + _runOn;
        _cut = cut ?? height;
        if (Glows) return;
        double tall = 12 + _place;
        SharpTall(Bounds.Width);
        // The banner is as tall as its deepest layer: the foot reaches `_reach` heights, the blur
        // 1.3 heights, and bare art stops at its rest height plus 8.
        Height = _foot is not null ? tall * _reach : _blur is not null ? tall * 1.3 : tall + 8;
        if (_ground is not null) _ground.Height = Height;
        Lay();
        Frosted();
    }

    private async void Load(string champion)
    {
        Bitmap? splash;
        try
        {
            splash = await LeaguePictures.LoadAsync(LeaguePictures.Art.Splash, champion);
        }
        catch (Exception)
        {
            // A failed load leaves the banner empty rather than throwing out of the async void.
            return;
        }
        if (splash is not null) Show(splash, 0.55, waited: true);
    }

    private void Show(Bitmap art, double across, bool waited)
    {
        // Wide art lifts with half the heading's rise and other art with 0.15; the same share also
        // sets the vertical anchor unless the top is pinned. For 2800×1000 art with no skip, 2800
        // ≥ 2800, so the share is 0.5.
        _liftShare = art.PixelSize.Width * (1 - _skip) >= art.PixelSize.Height * 2.8 ? 0.5 : 0.15;
        _across = across;
        _top = _topFirst ? 0 : _liftShare;
        _dim = _light ? 1 : _logo ? 0.85 : 0.8;
        var blur = Soft(art, 48);
        _blur = blur is not null ? new BannerGround.Soft(blur) : null;
        var small = Soft(art, 16);
        var foot = small is not null ? Foot(small) : null;
        _foot = foot is not null ? new BannerGround.Soft(foot) : null;
        if (_blur is not null || _foot is not null) Grounded();
        _sharp = new BannerArt(art)
        {
            VerticalAlignment = VerticalAlignment.Top,
            Across = _across,
            Top = _top,
            Dim = _dim,
            Lighten = _light ? _lighten : 0,
            Skip = _skip,
            FadeAt = SharpFades,
            CutFor = _ => 12 + _cut + 8,
        };
        Children.Add(_sharp);
        Place(_told, _cut);
        Dispatcher.UIThread.Post(Frost.Refresh);
        // The arrive motion plays only for art that came in after the page was already shown.
        if (waited) Settings.Motion.Arrive(this, 0);
    }

    /// <summary>A small, smoothly scaled copy of the art, <paramref name="across"/> pixels wide.</summary>
    private static Bitmap? Soft(Bitmap art, int across)
    {
        try
        {
            // Height keeps the art's aspect and is at least 1. For 1920×1080 at 48 across,
            // 48×1080/1920 = 27.
            int high = Math.Max(1,
                (int)Math.Round((double)(across * art.PixelSize.Height) / art.PixelSize.Width));
            return art.CreateScaledBitmap(new PixelSize(across, high),
                BitmapInterpolationMode.HighQuality);
        }
        catch (Exception)
        {
            // If scaling fails, the shared shrink helper is tried before giving up.
            return GamesParts.Shrunk(art, across, 0);
        }
    }

    /// <summary>
    /// A square of vertical stripes, each the saturated mean colour of its column's lower part —
    /// or none when the art's bottom is too grey or too close to a skin tone.
    /// </summary>
    private static Bitmap? Foot(Bitmap blur)
    {
        try
        {
            var size = blur.PixelSize;
            int stride = size.Width * 4;
            var pixels = new byte[stride * size.Height];
            // The buffer is pinned so its address stays fixed while the pixels are copied into it.
            var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                blur.CopyPixels(new PixelRect(size), pin.AddrOfPinnedObject(), pixels.Length, stride);
            }
            finally
            {
                pin.Free();
            }
            // A bitmap that reports no format is read as BGRA.
            bool bgra = blur.Format is not { } format || format == PixelFormat.Bgra8888;

            Color At(int x, int y)
            {
                int at = y * stride + x * 4;
                return bgra
                    ? Color.FromRgb(pixels[at + 2], pixels[at + 1], pixels[at])
                    : Color.FromRgb(pixels[at], pixels[at + 1], pixels[at + 2]);
            }

            double red = 0, green = 0, blue = 0, saturation = 0;
            int count = 0;
            // Greyness and hue are judged on the bottom fifth, at least one row.
            for (int y = size.Height - Math.Max(1, size.Height / 5); y < size.Height; y++)
            {
                for (int x = 0; x < size.Width; x++)
                {
                    var pixel = At(x, y);
                    red += pixel.R;
                    green += pixel.G;
                    blue += pixel.B;
                    saturation += pixel.ToHsl().S;
                    count++;
                }
            }
            // Soft gives at least 16 columns and one row, so the count is never zero here.
            saturation /= count;
            double hue = Color.FromRgb((byte)(red / count), (byte)(green / count),
                (byte)(blue / count)).ToHsl().H;
            // Bottoms that are grey (saturation under 0.12), or muted and in the 15–60° hue range,
            // give no foot.
            if (saturation < 0.12 || saturation < 0.25 && hue >= 15 && hue <= 60) return null;

            // Each stripe averages its column's lower two-fifths. For a height of 9, 9×2/5 = 3, so
            // rows 6 to 8 are used.
            int from = size.Height - Math.Max(1, size.Height * 2 / 5);
            var foot = new WriteableBitmap(new PixelSize(size.Width, size.Width), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (var fb = foot.Lock())
            {
                var row = new byte[stride];
                for (int x = 0; x < size.Width; x++)
                {
                    double r = 0, g = 0, b = 0;
                    for (int y = from; y < size.Height; y++)
                    {
                        var pixel = At(x, y);
                        r += pixel.R;
                        g += pixel.G;
                        b += pixel.B;
                    }
                    int rows = size.Height - from;
                    var hsl = Color.FromRgb((byte)(r / rows), (byte)(g / rows), (byte)(b / rows)).ToHsl();
                    // Saturation is doubled, capped at 1, so the stripes read as colour under the
                    // wash.
                    var vivid = new HslColor(1, hsl.H, Math.Min(1, hsl.S * 2), hsl.L).ToRgb();
                    row[x * 4] = vivid.B;
                    row[x * 4 + 1] = vivid.G;
                    row[x * 4 + 2] = vivid.R;
                    row[x * 4 + 3] = 255;
                }
                // The bitmap is square, width by width, and every row is the same stripe row; the
                // stride equals its row length.
                for (int y = 0; y < size.Width; y++)
                    Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, stride);
            }
            return foot;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>
/// The sharp art: the image and a dark border above it (opacity = 1 - <see cref="Dim"/>) in a
/// layer, with the fade mask drawn over the composite.
/// </summary>
internal sealed partial class BannerArt : Panel
{
    private readonly Image _image;
    private readonly Border _dark;
    private readonly Layer _layer;
    private readonly Avalonia.Media.Imaging.Bitmap _art;
    private (int Tall, double Top, double End, double Scale) _masked;
    private bool _unmasked;

    public BannerArt(Avalonia.Media.Imaging.Bitmap art)
    {
        _art = art;
        // The image is arranged at its cut, already the art's own shape, so it fills that rectangle.
        _image = new Image { Source = art, Stretch = Avalonia.Media.Stretch.Fill };
        _dark = new Border { Background = Brushes.Black, IsVisible = false };
        _layer = new Layer(this) { Children = { _image, _dark } };
        IsHitTestVisible = false;
        Children.Add(_layer);
    }
    public Image Picture => _image;
    public double Across { get; init; }
    public double Top { get; init; }
    public double Skip { get; init; }
    /// <summary>
    /// Dim shows the dark border at 1 − value and hides it at full brightness.
    /// </summary>
    public double Dim { init { _dark.Opacity = 1 - value; _dark.IsVisible = value < 1; } }
    public double Lighten
    {
        init
        {
            // Lighten turns the border white at its own opacity, replacing whatever Dim set when
            // given after it.
            if (value <= 0) return;
            _dark.Background = Brushes.White;
            _dark.Opacity = value;
            _dark.IsVisible = true;
        }
    }

    /// <summary>Where the fade begins, by the box's height.</summary>
    public Func<double, double> FadeAt { get; init; } = tall => tall * 0.5;

    /// <summary>Where the fade ends, by the box's height — held above the art's own bottom.</summary>
    public Func<double, double> FadeEnd { get; } = tall => tall;

    protected override Size MeasureOverride(Size availableSize)
    {
        _layer.Measure(availableSize);
        return new Size(
            double.IsFinite(availableSize.Width) ? availableSize.Width : 0,
            double.IsFinite(availableSize.Height) ? availableSize.Height : 0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _layer.Arrange(new Rect(finalSize));
        Mask(finalSize);
        return finalSize;
    }

    /// <summary>Where the art's own cut ends under the current box — the frosted
    /// layer's measure works off it, not the frame's fold ceiling.</summary>
    public double ArtBottom => Bounds.Height <= 0 ? 0 : Cut(Bounds.Size).Bottom;

    /// <summary>Where the cut would end under <paramref name="wide"/> × <paramref name="least"/> — a
    /// measure off the art's own shape, ahead of the pass that paints it.</summary>
    public double FootAt(double wide, double least) => Cut(new Size(wide, least)).Bottom;

    /// <summary>Unmasked hands the art to a layer overlapping its own bottom — a cut
    /// transparent there would only punch the band's ground through twice.</summary>
    public void Unmasked(bool on)
    {
        if (on == _unmasked) return;
        _unmasked = on;
        _masked = default; Mask(Bounds.Size);
    }

    /// <summary>The cut's height this frame asks, read at measure time ahead of its paint.</summary>
    public Func<double, double> CutFor { get; init; } = tall => tall;

    private Rect Cut(Size box)
    {
        // The cut height is kept between 1 and the box height.
        double tall = Math.Clamp(CutFor(box.Height), 1, box.Height);
        double artAcross = _art.PixelSize.Width * (1 - Skip)
            / Math.Max(1, _art.PixelSize.Height);
        // The art covers the box: it is widened to the full box width or to the cut height times
        // its aspect, whichever is larger. For a 1000×200 box and 2:1 art, max(1000, 400) = 1000,
        // and the height is 500.
        double wide = Math.Max(box.Width, tall * artAcross);
        double high = wide / artAcross;
        double artWide = wide / (1 - Skip);
        return new Rect(
            -(wide - box.Width) * Across - artWide * Skip,
            -(high - tall) * Top, artWide, high);
    }

    private static double Smooth(double t) => t <= 0 ? 0 : t >= 1 ? 1 : t * t * (3 - 2 * t);

    /// <summary>The art's fade band, in box fractions, clamped under the press's own foot.</summary>
    private (double Top, double End) Fades(Size box)
    {
        // The fade start is capped at 0.98 and its end kept at least 0.01 below, so the division
        // in the mask never hits zero.
        double top = Math.Clamp(FadeAt(box.Height) / box.Height, 0, 0.98);
        return (top, Math.Clamp(Math.Min(FadeEnd(box.Height), Cut(box).Bottom) / box.Height,
            top + 0.01, 1));
    }

    private void Mask(Size box)
    {
        // Unmasked, the art shows whole, since another layer covers its bottom.
        if (_unmasked)
        {
            _layer.OpacityMask = null;
            return;
        }
        // Boxes under 2 pixels keep their previous mask.
        if (box.Width < 2 || box.Height < 2) return;
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // The mask has one row per device pixel, so the fade is smooth at any scaling.
        int tall = Math.Max(1, (int)Math.Ceiling(box.Height * scale));
        var (top, end) = Fades(box);
        // The bitmap is rebuilt only when its rows, fade band or scaling change.
        if (_masked == (tall, top, end, scale)) return;
        _masked = (tall, top, end, scale);
        var band = new WriteableBitmap(new PixelSize(64, tall), new Vector(96 * scale, 96 * scale),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var fb = band.Lock())
        {
            // Dithered, so the eased fade shows no banding.
            var rng = new Random(506816 + tall);
            var row = new byte[256];
            for (int y = 0; y < tall; y++)
            {
                // Opacity eases from 1 at the fade's start to 0 at its end.
                double keep = 1 - Smooth((y / (double)tall - top) / (end - top));
                for (int x = 0; x < 64; x++)
                    row[x * 4 + 3] = (byte)(Math.Clamp(keep + (rng.NextDouble() - 0.5) / 255 * 2,
                        0, 1) * 255);
                System.Runtime.InteropServices.Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes,
                    row.Length);
            }
        }
        // A 64-pixel-wide strip is stretched across the layer; only alpha is set, since the mask
        // reads alpha alone.
        _layer.OpacityMask = new ImageBrush(band)
        {
            Stretch = Avalonia.Media.Stretch.Fill,
            TileMode = Avalonia.Media.TileMode.FlipY,
            AlignmentX = Avalonia.Media.AlignmentX.Left,
            AlignmentY = Avalonia.Media.AlignmentY.Top,
            DestinationRect = new RelativeRect(0, 0, 64 / scale, tall / scale,
                RelativeUnit.Absolute),
        };
    }

    /// <summary>The art's own extent, drawn at its cut — the band's panel only reveals it.</summary>
    private sealed class Layer : Panel
    {
        private readonly BannerArt _band;
        public Layer(BannerArt band) => _band = band;

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The image is laid out at its cut, which may reach past the box; the dark border
            // always fills the box exactly.
            _band._image.Arrange(_band.Cut(finalSize));
            _band._dark.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
