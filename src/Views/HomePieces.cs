using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The pieces the Home page builds its match cards from.</summary>
public static class HomePieces
{
    public static readonly Thickness BandRoom = new(8, 5.5, 8, 5.5);
    public static readonly FontFeatureCollection Tabular = new() { FontFeature.Parse("tnum") };

    /// <summary>A match's files pictured by one frame: a screenshot's if there is one, else the first file's.</summary>
    public static async Task<Bitmap?> FileArt(IReadOnlyList<SavedFile> files, CancellationToken cancel,
        object? holder = null, int size = 640)
    {
        // A screenshot is preferred wherever it sits in the list; an empty list yields null
        // without a load.
        var first = files.FirstOrDefault(one => one.Kind == FileKind.Screenshot) ?? files.FirstOrDefault();
        return first is null ? null : await Held(first, size, holder, cancel);
    }

    /// <summary>A clip's frame, held against the Home's holder.</summary>
    static Task<Bitmap?> Held(SavedFile file, int size, object? holder, CancellationToken cancel) =>
        Held(file.Path, file.Version, size, holder, cancel);

    /// <summary>A saved picture's own frame, held against the Home's holder.</summary>
    public static Task<Bitmap?> PictureArt(string path, CancellationToken cancel, object? holder, int size = 640)
    {
        long version;
        // The version comes from the file on disk; a file that is gone or unreadable yields no art
        // rather than an error.
        try { version = Thumbnails.VersionOf(new FileInfo(path)); }
        catch (Exception) { return Task.FromResult<Bitmap?>(null); }
        return Held(path, version, size, holder, cancel);
    }

    /// <summary>
    /// One frame, held against <paramref name="holder"/> — which is the card's — so a card that goes stops
    /// it. Left out, a throwaway holder and a copy out stand in: the viewer's photograph must survive a
    /// rebuild, which is the whole of why this copies.
    /// </summary>
    static async Task<Bitmap?> Held(string path, long version, int size, object? holder, CancellationToken cancel)
    {
        // Without a holder of the card's, a fresh object holds the frame just long enough to copy
        // it, then lets it go.
        var keeper = holder ?? new object();
        // Two tries: a frame another holder drops between the fetch and the hold is refused, and
        // the second fetch loads it again; after both fail it gives null.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            Bitmap? shared;
            try { shared = await Thumbnails.GetAsync(path, size, version, cancel); }
            catch (Exception) { return null; }
            // A frame that lands after its card is cancelled is dropped, not held.
            if (shared is null || cancel.IsCancellationRequested) return null;
            if (!Thumbnails.Hold(keeper, Thumbnails.Key(path, size, version), shared)) continue;
            // A card's holder keeps the shared frame itself, so it is returned as it is and never
            // released here.
            if (holder is not null) return shared;
            try
            {
                // The copy owns its own pixels, so the viewer's picture lives on after the shared
                // frame is released and dropped.
                var held = new WriteableBitmap(shared.PixelSize, shared.Dpi, PixelFormat.Bgra8888, AlphaFormat.Premul);
                using (var into = held.Lock()) shared.CopyPixels(into);
                return held;
            }
            catch (Exception) { return null; }
            finally { Thumbnails.Release(keeper); }
        }
        return null;
    }

    /// <summary>
    /// A wide card's art: the clip's own frame, else the map's art, else the game's drawn backdrop (focused
    /// on its far side), else the game's cover.
    /// </summary>
    static async Task<(Bitmap? picture, double focus)> WideArt(MatchSummary match, string game, SavedFile? clip,
        double width, bool own, object holder, CancellationToken cancel)
    {
        var frame = await Frame(clip, width, holder, cancel);
        if (frame is not null) return (frame, 0.5);
        // A card showing only its own files never falls back to map or game art.
        if (own || cancel.IsCancellationRequested) return (null, 0.5);
        Bitmap? map = null;
        // League and Rocket matches never show map art; the map name is only tried when it is not
        // empty.
        if (!match.League && !match.Rocket && match.Map.Length > 0 && (map = await MapArt(match.Map)) is not null)
            return (map, 0.5);
        var drawn = await GameArt.LoadAsync(game, GameArt.Kind.Backdrop);
        // The backdrop is focused at 1, its far right edge; the cover is centred.
        return drawn is not null ? (drawn, 1) : (await GameArt.LoadAsync(game, GameArt.Kind.Cover), 0.5);
    }

    /// <summary>One frame off a clip, at the size the card calls for; null off a card with none.</summary>
    static async Task<Bitmap?> Frame(SavedFile? clip, double width, object holder, CancellationToken cancel) =>
        clip is null ? null : await Held(clip, PlayRows.ShotSizeFor(width), holder, cancel);

    /// <summary>
    /// Whether a match's card stands tall: a League or Dota hero whose portrait art can be had.
    /// </summary>
    public static bool Tall(MatchSummary match) => match.League
        ? LeaguePictures.Obtainable(LeaguePictures.Art.Loading, match.Me?.Key ?? "")
        : match.Dota && match.Me is { Key.Length: > 0 } me && DotaPictures.Obtainable(me.Key, true);

    /// <summary>
    /// A tall card takes the portrait's width; the others are sixteen by nine.
    /// </summary>
    public static double CardWidth(MatchSummary match, double height) =>
        Tall(match) ? TallWidth(height) : Math.Round(height * 16.0 / 9.0);

    /// <summary>How wide a tall card runs at a height.</summary>
    public static double TallWidth(double height) => Math.Round(height * 308 / 560.0);

    /// <summary>
    /// One match's card, shared by the page and the viewer's bench. With <paramref name="onPicture"/> the
    /// words sit on the picture; otherwise they stand under it.
    /// </summary>
    public static Control MatchCard(MatchSummary match, string game, double height, Action? press,
        CancellationToken cancel, bool when = false, SavedFile? clip = null, bool own = false, bool mode = false,
        bool grow = false, bool onPicture = false, Action<Func<double, double, double, double>>? resized = null,
        double words = 11, bool marks = true, bool stacked = false, Action<Border, Panel>? decorate = null,
        Border? mark = null)
    {
        var tall = Tall(match);
        var width = CardWidth(match, height);
        // Tall cards zoom 7% past the fit, so the portrait's rounding leaves no bare strip; all
        // crop from 35% down.
        var crop = new Crop { Width = width, Height = height, Top = 0.35,
            Zoom = tall ? 1.07 : 1 };
        // Clipped, so a champion's overhang cuts at the frame and a grown picture cuts at its own edge.
        var inside = new Panel { ClipToBounds = true, Children = { crop } };
        if (clip is not null && marks)
            PlayRows.Marks(inside, clip, height, cancel, onPicture && tall, onPicture ? words : 0);
        // A played card's words sit on the picture; the others' stand under it, on the page or off it.
        var picturePanel = onPicture ? new Panel { Children = { inside } } : null;
        var picture = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = picturePanel is null ? Palette.Filled : new SolidColorBrush(Color.FromArgb(185, 0, 0, 0)),
            Child = (Control?)picturePanel ?? inside,
        };
        decorate?.Invoke(picture, inside);

        // The image stays lazy: it is scrolled far past before it appears, and asking then is what made the
        // backlog.
        var asked = false;
        // Fires each time the card is shown again, so the flag and the loaded source keep a second
        // load from starting.
        picture.AttachedToVisualTree += async (_, _) =>
        {
            // Set before the first await, so a detach and reattach while loading cannot start a
            // second load.
            if (asked || crop.Source is not null) return;
            asked = true;
            // A card that may be resized asks for at least 300 wide, so it stays sharp as it grows.
            var best = resized is null ? width : Math.Max(width, 300);
            (Bitmap? picture, double focus) art;
            if (tall)
            {
                Bitmap? figure;
                // A tall card with no hero key falls back to the clip's frame, held against the
                // crop.
                if (match.Me is { Key.Length: > 0 } me)
                    figure = match.Dota ? await DotaPictures.TallAsync(me.Key)
                                        : await LeaguePictures.LoadAsync(LeaguePictures.Art.Loading, me.Key);
                else
                    figure = await Frame(clip, best, crop, cancel);
                art = (figure, 0.5);
            }
            else art = await WideArt(match, game, clip, best, own, crop, cancel);
            // Art that arrives after the card is cancelled is thrown away, so a card never changes
            // after it is gone.
            if (cancel.IsCancellationRequested) return;
            if (art.picture is not null) { crop.Focus = art.focus; crop.Source = art.picture; }
            else if (inside.Children.Count < 3)
            {
                // No art came: the game's own emblem, centred.
                var corner = PlayRows.GamePicture(game, Math.Min(48, Math.Round(height * 0.32)));
                corner.HorizontalAlignment = HorizontalAlignment.Center;
                corner.VerticalAlignment = VerticalAlignment.Center;
                corner.Opacity = 0.8;
                // Goes in just above the crop, under any marks and words added after it.
                inside.Children.Insert(1, corner);
            }
        };

        if (picturePanel is not null)
        {
            MatchWords.Place(picturePanel, match, words, mode, stacked, crop);
            if (mark is not null) picturePanel.Children.Add(mark);
            var played = new StackPanel { Width = width, Children = { picture } };
            Lift(played, picture, press, grow, () => Spoken(match));
            // The caller's resize gets a setter that takes the height with the wide and narrow
            // widths, and returns the width it used.
            resized?.Invoke((high, wide, narrow) =>
            {
                // A tall card takes the narrow width, the others the wide one; every layer moves
                // together so none clips the rest.
                var fit = tall ? narrow : wide;
                crop.Width = fit;
                crop.Height = high;
                picture.Width = fit;
                picture.Height = high;
                played.Width = fit;
                return fit;
            });
            return played;
        }

        var (ended, at) = MatchChip.Ended(match, true);
        // The result comes first; failing that, the arena or map name, never for League; else the
        // plain word.
        var headline = ended.Length > 0 ? ended : match.Map.Length > 0 && !match.League
            ? match.Rocket ? MatchChip.ArenaName(match.Map) : MatchChip.MapName(match.Map)
            : Language.Of("Match");
        var title = Display.Face(new CapsText { Text = headline, FontSize = 13,
            FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis }, Display.Kind.Result);
        // A result on the picture keeps its colour; under it, the colour is adjusted for the page.
        if (ended.Length > 0) title.Foreground = onPicture ? at : MatchChip.OnPage(at);
        var hero = match.Me;
        // Tall cards put no spaces round the figures' slashes, which keeps them short enough for
        // the narrow card.
        var figures = Display.Face(new TextBlock { Text = hero is null ? "" : MatchChip.Figures(match, hero, tall ? "/" : " / "),
            FontSize = 12, Opacity = 0.66, FontFeatures = Tabular }, Display.Kind.Figure);

        var caption = new StackPanel { Width = width, Spacing = 1,
            Children = { picture, new Border { Height = 7 }, title, figures } };
        if (mode)
        {
            var folded = MatchPanel.CardMode(match);
            if (folded is not null) caption.Children.Add(new TextBlock { Text = folded, FontSize = 12,
                Opacity = 0.66, TextTrimming = TextTrimming.CharacterEllipsis });
        }
        if (when) caption.Children.Add(new TextBlock
        {
            Text = PlayRows.Day(PlayHistory.Local(match.StartedMs)), FontSize = 12,
            Foreground = Palette.TextTertiary, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // Without words on the picture, the mark sits on the art panel.
        if (mark is not null) inside.Children.Add(mark);
        Lift(caption, picture, press, grow, () => Spoken(match));
        return caption;
    }

    /// <summary>
    /// The icon glyph for a file's kind: a film, a picture, or anything else.
    /// </summary>
    internal static string KindMark(FileKind kind) => kind switch
    {
        FileKind.Recording => "\uEF3D",
        FileKind.Screenshot => "\uE3C2",
        _ => "\uEA2E",
    };

    /// <summary>
    /// A match card, given a voice: ended, rank, loadout and mode.
    /// </summary>
    public static string Spoken(MatchSummary match)
    {
        var (word, _) = MatchChip.Ended(match, true);
        var parts = new List<string>();
        if (word.Length > 0) parts.Add(word);
        if (match.Me is { } me) parts.Add(MatchChip.Figures(match, me, "/"));
        // League gives its mode below as the place, so it is skipped here and never read twice.
        if (!match.League && MatchPanel.CardMode(match) is { } mode) parts.Add(mode);
        // Where it was played: League's mode, a hero game's champion, else the map or arena.
        var place = MatchPanel.LeagueMode(match)
            ?? (match.Heroes ? match.Me?.Champion
                : match.Map.Length > 0 ? match.Rocket ? MatchChip.ArenaName(match.Map) : MatchChip.MapName(match.Map)
                : null);
        if (place is { Length: > 0 }) parts.Add(place);
        // With nothing known, the card still reads as the plain word for a match.
        return parts.Count > 0 ? string.Join(", ", parts) : Language.Of("Match");
    }

    /// <summary>
    /// Makes a card pressable: a hand cursor, a hover that grows the picture or lights an accent edge, and
    /// click and key presses. Off while there is nothing to press.
    /// </summary>
    public static void Lift(Control card, Border picture, Action? press, bool grow = false,
        Func<string>? name = null)
    {
        if (press is null) return;
        card.Cursor = new Cursor(StandardCursorType.Hand);
        // A transparent background lets the whole panel take the pointer, gaps included, not only
        // its drawn children.
        if (card is Panel carded) carded.Background = Brushes.Transparent;
        if (grow)
        {
            // The scale starts at one, so the first hover grows it smoothly instead of jumping.
            picture.RenderTransform = TransformOperations.Parse("scale(1)");
            picture.Transitions = Motion.Grow();
            PlayRows.Hovered(card, lit => ScrollBars.Grow(picture, lit));
            PlayRows.Clicked(card, press);
            if (name is not null) PlayRows.Keyed(card, name, press, lit => ScrollBars.Grow(picture, lit));
            return;
        }
        // The edge does not catch the pointer, so hovering and clicking still reach the card under
        // it.
        var edge = new Border { CornerRadius = picture.CornerRadius, BorderThickness = new Thickness(2),
            BorderBrush = Palette.Accent, IsHitTestVisible = false, IsVisible = false };
        if (picture.Child is Panel band) band.Children.Add(edge);
        else
        {
            var was = picture.Child!;
            // The child is let go first; a control may belong to only one parent at a time.
            picture.Child = null;
            picture.Child = new Panel { Children = { was, edge } };
        }
        PlayRows.Hovered(card, lit => edge.IsVisible = lit);
        PlayRows.Clicked(card, press);
        if (name is not null) PlayRows.Keyed(card, name, press, lit => edge.IsVisible = lit);
    }

    /// <summary>The map's own art, or null where there is none.</summary>
    internal static async Task<Bitmap?> MapArt(string map)
    {
        try { return await CsArt.MapAsync(map); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// One picture drawn at whatever scale fills it. The art is never distorted: the part of it that does
    /// not fit is cut.
    /// </summary>
    public sealed class Crop : Control
    {
        public static readonly StyledProperty<Bitmap?> SourceProperty =
            AvaloniaProperty.Register<Crop, Bitmap?>(nameof(Source));

        static Crop()
        {
            AffectsRender<Crop>(SourceProperty);
        }

        public Crop()
        {
            RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
        }

        public Bitmap? Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        /// <summary>Where it is cropped across, 0 to 1 — the middle by default.</summary>
        public double Focus { get; set; } = 0.5;

        /// <summary>
        /// How far down the art is cropped from, 0 to 1.
        /// </summary>
        public double Top { get; set; } = 0.4;

        /// <summary>
        /// How far past the exact fit the art is drawn, ×1 and up — past it, so a half pixel of rounding
        /// cannot leave a strip of the card unpainted.
        /// </summary>
        public double Zoom { get; set; } = 1;

        public override void Render(DrawingContext context)
        {
            var bitmap = Source;
            if (bitmap is null || Bounds.Width < 1 || Bounds.Height < 1) return;
            var size = bitmap.Size;
            // The larger ratio fills both sides, so the art covers the card and its spare part is
            // cut: 1920×1080 into 396×720 gives 0.667.
            var fill = Math.Max(Bounds.Width / size.Width, Bounds.Height / size.Height) * Math.Max(1, Zoom);
            // The size of the rectangle of the art that fits, before it is clipped to one of its sides.
            var width = Bounds.Width / fill;
            var height = Bounds.Height / fill;
            // Never drag past the bottom edge.
            var bottom = size.Height - height;
            // Focus picks the cut across and Top the cut down, both held from 0 to 1, so the
            // rectangle stays inside the art.
            var visible = new Rect((size.Width - width) * Math.Clamp(Focus, 0, 1),
                bottom * Math.Clamp(Top, 0, 1), width, height);
            context.DrawImage(bitmap, visible, new Rect(Bounds.Size));
        }
    }
}
