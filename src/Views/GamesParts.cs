/*
 * Builds the controls that show one game: a cover that fills itself in once it first appears, a
 * Play button, a pill that replaces Play while the game runs, and layout panels for the shelf of
 * cards. The cover tries pictures in a fixed order and, when none fits, falls back to a plain tile
 * coloured by the hue that wins a vote over the icon's pixels. That tile may carry a blurred or
 * shrunken copy of a picture, re-faded to its size by Baked after each resize settles. Columns and
 * Aspect size the cards so that each edge lands on a whole device pixel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The pieces that give a game a face: its cover, with the icon or the game's initial as the
/// fallbacks, the Play button and the pill that stands in for it while that game is open.
/// </summary>
public static class GamesParts
{
    /// <summary>
    /// Returns at once with an empty bordered frame, and the pictures are fetched only when the
    /// frame is first attached to the visual tree. The token is checked after every await so that a
    /// cover which is no longer wanted stops changing its image.
    /// </summary>
    public static Border Cover(GameShelf shelf, double radius, CancellationToken cancel)
    {
        var image = new Image {
            Stretch = Stretch.UniformToFill,
        };
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        // Holds the fallback tile and stays hidden unless no picture can be shown on its own; it
        // sits under the image in the same panel.
        var plain = new Panel { IsVisible = false };
        var pictures = new Panel { Children = { plain, image } };
        // A missing application counts as dark, because only an explicit Light variant gives
        // false.
        var dark = Application.Current?.ActualThemeVariant != Avalonia.Styling.ThemeVariant.Light;

        var target = new Border {
            CornerRadius = new CornerRadius(radius),
            ClipToBounds = true,
            Background = Palette.Filled,
        };
        // Drawn above the pictures as a faint one-pixel edge, light on dark themes and dark on
        // light ones; it ignores hits so clicks reach the cover.
        var backing = new Border {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(dark ? Color.FromArgb(26, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0)),
            IsHitTestVisible = false,
        };
        target.Child = new Panel { Children = { pictures, backing } };

        // Reattaching the frame, such as when a list recycles or moves it, fires the handler
        // again; this flag keeps the lookup to a single run.
        var asked = false;
        target.AttachedToVisualTree += async (_, _) => {
            if (asked)
                return;
            asked = true;

            // A stored cover wins outright. Only when there is none are the champion art and the
            // icon looked up, in that order.
            var replacement = await GamePictures.StoreAsync(shelf.Game, GamePictures.Kind.Cover);
            if (cancel.IsCancellationRequested)
                return;
            if (replacement is not null) {
                image.Source = replacement;
                return;
            }

            var art = await GamePictures.ChampionCoverAsync(shelf);
            if (cancel.IsCancellationRequested)
                return;

            var icon = await GamePictures.IconAsync(shelf.Game);
            if (cancel.IsCancellationRequested)
                return;
            // With art but no icon, the art is shown as the cover. In every other case, including
            // when both are missing, the plain tile is built, and it may use the art as a blurred
            // backdrop.
            if (icon is null && art is not null) {
                image.Source = art;
                return;
            }

            Plain(plain, shelf.Game, icon, art, dark);
            plain.IsVisible = true;
        };
        return target;
    }

    /// <summary>A colour voted for by the icon.</summary>
    public static Color Tone(Bitmap icon, double lightness)
    {
        try {
            var size = icon.PixelSize;
            var stride = size.Width * 4;
            var pixels = new byte[stride * size.Height];
            // The buffer is pinned so its address stays fixed while CopyPixels writes into it
            // through a raw pointer. It is released in finally even when the copy throws.
            var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try {
                icon.CopyPixels(new PixelRect(size), pin.AddrOfPinnedObject(), pixels.Length, stride);
            } finally {
                pin.Free();
            }

            // A bitmap with no reported format is read as BGRA.
            return Tone(pixels, size.Width, icon.Format is null || icon.Format == PixelFormat.Bgra8888, lightness);
        } catch (Exception) {
            return Color.FromRgb(30, 30, 30);
        }
    }

    /// <summary>
    /// Picks a muted colour for the pixels and applies the caller's lightness. The pixels are four
    /// bytes each, with the height taken from the buffer length. Failures fall back to the same
    /// dark grey.
    /// </summary>
    public static Color Tone(byte[] pixels, int width, bool bgra, double lightness)
    {
        try {
            var stride = width * 4;
            var height = pixels.Length / stride;
            // Samples a grid rather than every pixel. At 256 pixels wide the step is 8, giving
            // about 32 by 32 samples. Images under 64 wide use every pixel.
            var step = Math.Max(1, (width / 32));
            var hues = new (double R, double G, double B, double Weight)[36];
            double grey = 0, gr = 0, gg = 0, gb = 0;
            for (var y = 0; y < height; y += step) {
                for (var x = 0; x < width; x += step) {
                    var at = y * stride + x * 4;
                    var alpha = pixels[at + 3] / 255.0;
                    // Pixels that are mostly transparent get no vote.
                    if (alpha < 0.5)
                        continue;
                    // Dividing by alpha undoes premultiplication, so a half-transparent pixel
                    // counts with its full colour. The result can exceed 255, which is why it is
                    // clamped later.
                    var first = pixels[at] / alpha;
                    var second = pixels[at + 1] / alpha;
                    var third = pixels[at + 2] / alpha;
                    var pixel = bgra ? (r: third, g: second, b: first) : (r: first, g: second, b: third);
                    var max = Math.Max(pixel.r, Math.Max(pixel.g, pixel.b));
                    var min = Math.Min(pixel.r, Math.Min(pixel.g, pixel.b));
                    // The weight is chroma times brightness on a 0 to 1 scale. Pure red (255, 0,
                    // 0) weighs 1, while (128, 128, 128) or any near-black pixel weighs about 0.
                    var weight = (max - min) / 255.0 * (max / 255.0);
                    // Pixels that are nearly colourless feed a separate plain average, one count
                    // per pixel, instead of voting for a hue.
                    if (weight < 0.08) {
                        grey += 1;
                        gr += pixel.r;
                        gg += pixel.g;
                        gb += pixel.b;
                        continue;
                    }

                    var one = Color.FromRgb((byte)Math.Clamp(pixel.r, 0, 255), (byte)Math.Clamp(pixel.g, 0, 255), (byte)Math.Clamp(pixel.b, 0, 255));
                    var degrees = one.ToHsl().H;
                    // Thirty-six bands of 10 degrees each. The modulo folds a hue of exactly 360
                    // back into band 0.
                    var band = (int)(degrees / 10) % 36;
                    var (hr, hg, hb, weights) = hues[band];
                    hues[band] = (hr + pixel.r * weight, hg + pixel.g * weight, hb + pixel.b * weight, weights + weight);
                }
            }

            (double R, double G, double B, double Weight) best = default;
            // Each band is scored together with its two neighbours, wrapping around at 0 and 350
            // degrees, so a hue that straddles a band edge is not split. The check on i == 0 seeds
            // the best score with band 0's window.
            for (var i = 0; i < 36; i++) {
                var before = hues[(i + 35) % 36];
                var now = hues[i];
                var after = hues[(i + 1) % 36];
                var joined = (R: before.R + now.R + after.R, G: before.G + now.G + after.G, B: before.B + now.B + after.B, Weight: before.Weight + now.Weight + after.Weight);
                if (i == 0 || joined.Weight > best.Weight) {
                    best = joined;
                }
            }
            // When even the strongest three-band window holds under 45% of all the coloured
            // weight, the colours are too spread for one to stand for the icon. The answer is then
            // a neutral grey at the requested lightness.
            if (best.Weight > 0 && best.Weight < hues.Sum(one => one.Weight) * 0.45) {
                return new HslColor(1, 0, 0, lightness).ToRgb();
            }
            // A winning hue is used only if its window weighs at least 0.5 and at least 5% of the
            // grey-pixel count. With 400 grey samples it must weigh 20, or the average of the grey
            // pixels is used instead.
            var (r, g, b, w) = best.Weight >= Math.Max(0.5, grey * 0.05) ? best : (gr, gg, gb, grey);
            // Reached when nothing voted at all, for example an image that is entirely
            // transparent.
            if (w <= 0) {
                return Color.FromRgb(30, 30, 30);
            }
            var averaged = new Color(255, (byte)Math.Clamp(r / w, 0, 255), (byte)Math.Clamp(g / w, 0, 255), (byte)Math.Clamp(b / w, 0, 255));
            var hsl = averaged.ToHsl();
            // Only the hue carries over. Saturation is capped at 0.4 so the tile stays muted, and
            // the lightness always comes from the caller.
            return new HslColor(1, hsl.H, Math.Min(hsl.S, 0.4), lightness).ToRgb();
        } catch (Exception) {
            return Color.FromRgb(30, 30, 30);
        }
    }

    /// <summary>
    /// Fills the hidden tile. An icon gives a toned background with an optional picture behind it,
    /// the game named "Monitor" gets a fixed glyph, and anything else shows the first letter of its
    /// title.
    /// </summary>
    static void Plain(Panel plain, string game, Bitmap? icon, Bitmap? behind, bool dark)
    {
        var tone = icon is not null && game != "Monitor";

        Control decoration;
        if (tone && icon is not null) {
            // Lightness 0.24 on dark themes and 0.88 on light ones keeps the tile behind the icon
            // quiet in either theme.
            plain.Background = new SolidColorBrush(Tone(icon, dark ? 0.24 : 0.88));
            // The art is preferred as a 120-pixel-wide blur. If there is no art, or the blur
            // fails, the icon shrunk to four pixels across is zoomed into a soft colour wash
            // instead.
            if (behind is not null && Softened(behind, 120, 4) is { } softer) {
                plain.Children.Add(new Baked(softer) { Dim = dark ? 0.55 : 0.8, Top = 0.25, Zoom = 1.15 });
            } else if (Shrunk(icon, 4) is { } palette) {
                plain.Children.Add(new Baked(palette) { Zoom = 2.4, Dim = dark ? 0.6 : 1 });
            }
            decoration = new Image {
                Source = icon,
                Width = Math.Round(78d),
                Height = Math.Round(78d),
            };
            RenderOptions.SetBitmapInterpolationMode(decoration, BitmapInterpolationMode.HighQuality);
        } else if (game == "Monitor") {
            plain.Background = Palette.Hover;
            decoration = Icons.Ink("\uE685", Math.Round(54d));
        } else {
            plain.Background = Palette.Filled;
            var name = PlayRows.GameTitle(game);
            // An empty title gives an empty text block rather than throwing on the slice.
            decoration = new TextBlock {
                Text = name.Length > 0 ? name[..1].ToUpperInvariant() : "",
                FontSize = Math.Round(37.5d),
                FontWeight = FontWeight.SemiBold,
                Opacity = 0.75,
            };
        }

        // Centred in a frame the size of a real cover, scaled to fit.
        decoration.HorizontalAlignment = HorizontalAlignment.Center;
        decoration.VerticalAlignment = VerticalAlignment.Center;
        // The 150 by 225 frame has the same 1.5 ratio as Aspect's default, so the decoration keeps
        // its place relative to the card at any size.
        plain.Children.Add(new Viewbox {
            Stretch = Stretch.Uniform,
            Child = new Panel {
                Width = 150,
                Height = 225,
                Children = { decoration, new Border() },
            },
        });
    }

    /// <summary>A blurred copy of the picture, the given width across.</summary>
    static Bitmap? Softened(Bitmap picture, int across, double radius)
    {
        try {
            // The height keeps the picture's proportions at the new width, but never falls below 8
            // pixels.
            var high = Math.Max(8, (int)Math.Round((double)across * picture.PixelSize.Height / picture.PixelSize.Width));
            // The image is drawn 2 × radius larger on every side and shifted up and left by the
            // same amount. The blur's faded rim then falls outside the clipped canvas. With a
            // width of 120 and a radius of 4, the image is 136 wide and starts at -8.
            var source = new Image {
                Source = picture,
                Stretch = Stretch.Fill,
                Width = across + radius * 4,
                Height = high + radius * 4,
                Effect = new BlurEffect { Radius = radius },
            };
            Canvas.SetLeft(source, -radius * 2);
            Canvas.SetTop(source, -radius * 2);
            RenderOptions.SetBitmapInterpolationMode(source, BitmapInterpolationMode.HighQuality);
            Layoutable host = new Canvas {
                Width = across,
                Height = high,
                ClipToBounds = true,
                Children = { source },
            };

            // The canvas is never put in a window, so it is measured and arranged by hand;
            // otherwise its children would have no bounds to render.
            host.Measure(new Size(across, high));
            host.Arrange(new Rect(0, 0, across, high));

            var target = new RenderTargetBitmap(new PixelSize(across, high));
            target.Render(host);
            return target;
        } catch (Exception) {
            // Null tells Plain to fall back to the shrunken icon.
            return null;
        }
    }

    /// <summary>Reduces a picture to a few pixels across by averaging the cells it covers.</summary>
    public static WriteableBitmap? Shrunk(Bitmap picture, int across, int rows = default)
    {
        try {
            var size = picture.PixelSize;
            var stride = size.Width * 4;
            var pixels = new byte[stride * size.Height];
            var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try {
                picture.CopyPixels(new PixelRect(size), pin.AddrOfPinnedObject(), pixels.Length, stride);
            } finally {
                pin.Free();
            }

            var bgra = picture.Format is null || picture.Format == PixelFormat.Bgra8888;
            var high = rows > 0 ? rows : Math.Max(1, (int)Math.Round((double)across * size.Height / size.Width));
            var target = new WriteableBitmap(new PixelSize(across, high), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using var cells = target.Lock();
            var row = new byte[across * 4];
            for (var y = 0; y < high; y++) {
                for (var x = 0; x < across; x++) {
                    double r = 0, g = 0, b = 0, alpha = 0;
                    var taken = 0;
                    // Cell edges use integer division. For a 64-wide source and 4 across, the
                    // columns are 0–15, 16–31, 32–47 and 48–63. A source narrower than the output
                    // leaves some cells empty.
                    for (var sy = y * size.Height / high; sy < (y + 1) * size.Height / high; sy++) {
                        for (var sx = x * size.Width / across; sx < (x + 1) * size.Width / across; sx++) {
                            var at = sy * stride + sx * 4;
                            r += pixels[at];
                            g += pixels[at + 1];
                            b += pixels[at + 2];
                            alpha += pixels[at + 3];
                            taken++;
                        }
                    }
                    // Empty cells would otherwise divide by zero. With this guard they come out as
                    // all zeros.
                    taken = Math.Max(1, taken);
                    // The output is always BGRA, so an RGBA source has its first and third
                    // channels swapped.
                    var (red, green, blue) = bgra ? (r, g, b) : (b, g, r);
                    row[x * 4] = (byte)(red / taken);
                    row[x * 4 + 1] = (byte)(green / taken);
                    row[x * 4 + 2] = (byte)(blue / taken);
                    row[x * 4 + 3] = (byte)(alpha / taken);
                }

                // Each row is copied at the locked buffer's own RowBytes offset, since its stride
                // need not equal across × 4.
                Marshal.Copy(row, 0, cells.Address + y * cells.RowBytes, row.Length);
            }
            return target;
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// The Play button. Held off while the game opens, so a second press cannot start it again
    /// while the first is still being worked out.
    /// </summary>
    public static Button Play(GameLaunch launch, Action<bool>? started = null, bool large = false, DateTime heldUntil = default)
    {
        var button = new Button {
            Classes = { "accent" },
            Height = large ? 36 : 32,
            MinHeight = 0,
            Padding = new Thickness(large ? 16 : 12, 0, large ? 18 : 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = {
                    Icons.Ink(Icons.Solid("\uEE8D"), large ? 13 : 12),
                    new TextBlock {
                        Text = Language.Of("Play", "game"),
                        FontSize = large ? 14 : 13,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        if (heldUntil > DateTime.Now)
            Hold(heldUntil - DateTime.Now);
        button.Click += (_, _) => {
            // Disabled before Start is called, so a double click cannot reach Start twice.
            Hold(TimeSpan.FromSeconds(20));

            var launched = launch.Start();
            // A failed start re-enables the button at once. The pending timer later sets it
            // enabled again, which changes nothing.
            if (!launched)
                button.IsEnabled = true;
            started?.Invoke(launched);
        };
        return button;

        // Off for the span, back early only when the start failed.
        void Hold(TimeSpan span)
        {
            button.IsEnabled = false;
            // Each hold schedules its own one-shot re-enable, and nothing cancels an earlier
            // timer.
            DispatcherTimer.RunOnce(() => button.IsEnabled = true, span);
        }
    }

    /// <summary>The pill that stands in for Play while that game is open, a dot and its name.</summary>
    public static Control Running(bool large = false)
    {
        // A fixed near-black ink, so the text stays readable on the green pill in either theme.
        var ink = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        var name = Language.Of("Playing", "game");

        var pill = new Border {
            Height = large ? 36 : 32,
            MinHeight = 0,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(large ? 16 : 12, 0, large ? 18 : 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Palette.Green,
            Child = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = {
                    new Ellipse { Width = large ? 9 : 8, Height = large ? 9 : 8, Fill = ink, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock {
                        Text = name,
                        FontSize = large ? 14 : 13,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = ink,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        // The pill is not a button, so its name is set explicitly for screen readers.
        AutomationProperties.SetName(pill, name);
        return pill;
    }

    public static Control Empty(SettingsModel settings, Action<string> open)
        => NothingCard.Make(settings, open);

    /// <summary>The file kinds this game could be found under, with how many of each it has.</summary>
    public static IEnumerable<(FileKind Tab, int Count)> Kinds(GameShelf shelf, SettingsModel settings)
    {
        IEnumerable<(FileKind Tab, int Count)> Counted()
        {
            foreach (var tab in FileKinds.All) {
                if (!FileKinds.HasTab(settings, tab))
                    continue;

                // A tab's count sums every file kind the settings map onto that tab, so several
                // kinds can share one tab.
                var count = FileKinds.All.Where(kind => FileKinds.TabOf(settings, kind) == tab).Sum(shelf.Count);
                yield return (tab, count);
            }
        }
        return Counted().Where(one => one.Count > 0);
    }

    /// <summary>What one record says happened to its player.</summary>
    public static string Went(MatchSummary match)
    {
        // Outside an arena, or with no place recorded, the record's own result string is returned
        // unchanged.
        if (!match.Arena || match.Place <= 0)
            return match.Result;
        // Arena places 1 to 3 count as a win and anything below as a loss.
        return match.Place > 3 ? "loss" : "win";
    }

    /// <summary>A picture faded and scaled once to the panel's own size, and again only after a
    /// resize has settled.</summary>
    sealed class Baked(Bitmap source) : Panel
    {
        readonly Image _image = new() { Source = source };
        PixelSize _baked;
        DispatcherTimer? _again;

        public double Dim { get; init; } = 1;
        public double Zoom { get; init; } = 2.4;
        public double Top { get; init; } = .5;

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // The guard keeps the image from being added twice when the panel is attached again.
            if (!Children.Contains(_image))
                Children.Add(_image);
            base.OnAttachedToVisualTree(e);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _image.Arrange(new Rect(finalSize));

            // Compares the target in device pixels, so a change of display scaling also triggers a
            // new bake.
            var wanted = Wanted(finalSize);
            if (wanted != _baked) {
                // The first bake happens immediately so the panel never shows the raw picture.
                // Later size changes restart a 120 ms timer, and the bake waits until arranging
                // has been quiet that long.
                if (_baked == default)
                    Bake(finalSize);
                else {
                    (_again ??= Later()).Stop();
                    _again.Start();
                }
            }

            return finalSize;
        }

        /// <summary>A resize rebuilds this, which wouldn't be cheap to keep doing in the middle of one.</summary>
        DispatcherTimer Later()
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            timer.Tick += (_, _) => {
                timer.Stop();
                // Uses the bounds at the moment the timer fires, not the size that started the
                // timer.
                Bake(Bounds.Size);
            };
            return timer;
        }

        PixelSize Wanted(Size size)
        {
            var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            // Rounded up, with a minimum of 1, so the baked bitmap is never smaller than the area
            // it covers.
            return new PixelSize(Math.Max(1, (int)Math.Ceiling(size.Width * scale)), Math.Max(1, (int)Math.Ceiling(size.Height * scale)));
        }

        void Bake(Size size)
        {
            var wanted = Wanted(size);
            // Panels under 2 units across are not baked. _baked is left unchanged, so the next
            // arrange tries again.
            if (size.Width < 2 || size.Height < 2)
                return;

            if (GameArt.Faded(source, wanted.Width, wanted.Height, -1, 0, 1, Dim, .5, Top, 0, false, Zoom) is { } shown) {
                // The recorded size changes only when the fade succeeds, so a failed bake is
                // retried on the next arrange.
                _baked = wanted;
                _image.Source = shown;
            }
        }
    }

    /// <summary>Lays its children out in as many columns as the width holds at Least each, at most
    /// Most, each column sharing what's left of the width. Changing Least remeasures.</summary>
    public sealed class Columns : Panel
    {
        readonly Reflow _reflow;
        double _least = 160;
        (double Width, int Count, double Card, double Apart) _laid;

        public double Gap { get; init; } = 16;
        public double RowGap { get; init; } = 20;
        public double Least
        {
            get => _least;
            set {
                _least = value;
                InvalidateMeasure();
            }
        }
        /// <summary>No more columns than this, however wide the shelf is.</summary>
        public int Most { get; }

        int Count
        {
            set => _count = value;
        }
        int _count = 1;

        public Columns()
        {
            _reflow = new Reflow(this);
        }

        (int Count, double Card, double Apart) Layout(double room)
        {
            // The count is the most cards of width Least that fit with their gaps, capped by Most
            // when Most is positive. For a room of 700 with gaps of 16 and a Least of 160: 716 /
            // 176 = 4.07, so 4 columns.
            var count = Math.Max(1, (int)Math.Floor((room + Gap) / (Least + Gap)));
            if (Most > 0)
                count = Math.Min(count, Most);
            // Rounded down to a whole device pixel, the gaps taking up what's left.
            var scale = LayoutHelper.GetLayoutScale(this);
            // In the same example at scale 1, the card is floor(652 / 4) = 163, which leaves (700
            // − 652) / 3 = 16 for each gap. At scale 1.25 the card is floor(203.75) / 1.25 =
            // 162.4, and each gap grows to 16.8.
            var card = Math.Floor((room - Gap * (count - 1)) / count * scale) / scale;
            return (count, card, count > 1 ? (room - count * card) / (count - 1) : 0);
        }

        protected override Size MeasureOverride(Size available)
        {
            // With unbounded width, the panel asks for exactly four columns of Least.
            var width = double.IsFinite(available.Width) ? available.Width : Least * 4 + Gap * 3;
            var laid = Layout(width);
            // Saved so that arranging at the same width can skip recomputing the layout.
            _laid = (width, laid.Count, laid.Card, laid.Apart);
            int count = Count = laid.Count;
            double card = laid.Card, apart = laid.Apart, y = 0, tallest = 0;

            for (var i = 0; i < Children.Count; i++) {
                Children[i].Measure(new Size(card, double.PositiveInfinity));
                tallest = Math.Max(tallest, Children[i].DesiredSize.Height);
                // A row closes at its last column or at the last child. Its height is its tallest
                // child, and RowGap is added only between rows.
                if (i % count == count - 1 || i == Children.Count - 1) {
                    y += tallest + (i == Children.Count - 1 ? 0 : RowGap);
                    tallest = 0;
                }
            }

            return new Size(width, y);
        }

        protected override Size ArrangeOverride(Size final)
        {
            // The measured layout is reused when the width hasn't changed.
            int count;
            double card, apart;
            // A width within one unit of the measured one reuses the stored layout. Any other
            // width is laid out afresh.
            if (Math.Abs(final.Width - _laid.Width) < 1d && _laid.Count > 0) {
                count = _laid.Count;
                card = _laid.Card;
                apart = _laid.Apart;
            } else {
                (count, card, apart) = Layout(final.Width);
            }

            var scale = LayoutHelper.GetLayoutScale(this);
            double y = 0, tallest = 0;
            // Every child is placed through _reflow, between Begin and End, rather than arranged
            // directly.
            _reflow.Begin(final);
            for (var i = 0; i < Children.Count; i++) {
                var column = i % count;
                if (column == 0 && i > 0) {
                    y += tallest + RowGap;
                    tallest = 0;
                }
                var child = Children[i];
                // Rounded to a device pixel like every edge the row draws.
                _reflow.Place(child, new Rect(Math.Round(column * (card + apart) * scale) / scale, y, card, child.DesiredSize.Height));
                tallest = Math.Max(tallest, child.DesiredSize.Height);
            }

            _reflow.End();
            return final;
        }
    }

    /// <summary>A box sized to the available width and Ratio times that in height, laying its one
    /// child into it.</summary>
    public sealed class Aspect : Decorator
    {
        public double Ratio { get; init; } = 1.5;

        protected override Size MeasureOverride(Size available)
        {
            // Without a finite width it falls back to 160, which at the default ratio gives a
            // height of 240.
            var width = double.IsFinite(available.Width) ? available.Width : 160;
            var size = new Size(width, Math.Round(width * Ratio));
            Child?.Measure(size);
            return size;
        }

        protected override Size ArrangeOverride(Size final)
        {
            Child?.Arrange(new Rect(final));
            return final;
        }
    }
}
