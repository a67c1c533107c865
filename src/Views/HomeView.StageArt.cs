using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class HomeView : UserControl, IHeaderTools, IPaneRoom, IKeepsPlace
{
    // Where the pane's frost begins on the banner, and how much of the
    // banner the room above the sessions leaves uncovered.
    void StagePane()
    {
        if (!_stagePaned || _stagePlace is not { } place || _stageBanner is not { } banner
            || place.TranslatePoint(new Point(0, place.Edge), banner) is not { } at)
            return;
        var scrolled = _sessionScroll.Offset.Y;
        // The banner is part of the key, so a new banner is always frosted even at the same spot.
        // The positions are rounded to hundredths so sub-pixel jitter does not frost the banner
        // again.
        var pane = (banner, Math.Round(at.Y + scrolled - _homeRoom, 2), Math.Round(place.Bar + 16, 2));
        if (pane != _stagePaneAt)
        {
            _stagePaneAt = pane;
            banner.FrostFrom(pane.Item2, pane.Item3);
        }
        var tall = _sessionScroll.Bounds.Height;
        // The reveal is capped at 45% of the view's height. Before the view has a height, nothing
        // caps it.
        banner.Reveal(_homeRoom - scrolled, tall > 0 ? tall * 0.45 : double.PositiveInfinity);
    }

    double StageEdge(double width) => GamePage.PaneEdge(width, _sessionScroll.Bounds.Height) - 12;

    // The room the banner asks for above the sessions, held to under
    // half the view and to whole device pixels. A page at rest on the
    // room stays on it; a scrolled one keeps its place.
    void HomeRoom(double room)
    {
        var scale = LayoutHelper.GetLayoutScale(this);
        var tall = _sessionScroll.Bounds.Height;
        // This clamps the room to 45% of the view's height, then floors it to whole device pixels.
        // A view 800 tall caps the room at 360; 361.3 at scale 1.5 floors to 541 device pixels,
        // which is 360.67.
        room = Math.Floor(Math.Min(room, tall > 0 ? tall * 0.45 : room) * scale) / scale;
        // The rows are at least one view plus the room tall, so the page can always scroll the
        // room away even with few sessions. With no room the floor is dropped.
        _sessionRows.MinHeight = room > 0 ? tall + room : 0;
        // Changes under half a pixel are ignored, so rounding noise from the banner does not move
        // the page.
        if (Math.Abs(room - _homeRoom) < 0.5) return;
        var before = _homeRoom;
        var scrolled = _sessionScroll.Offset.Y;
        // The page counts as resting on the old room when it is within one pixel of it.
        var resting = Math.Abs(scrolled - before) < 1;
        _homeRoom = room;
        _hero.Margin = new Thickness(0, room, 0, 0);
        _back.Rest = room;
        // While the back control glides, the scroll position is left to it. Only the pane is
        // measured again once render has run.
        if (_back.Gliding)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _stagePaneAt = default;
                StagePane();
            }, DispatcherPriority.Render);
            return;
        }
        // The target keeps the content where it was. With the room at 200 moving to 300 and the
        // page scrolled to 500, the page goes to 600. A page resting on the old room lands on the
        // new room.
        var to = resting ? room : Math.Max(0, scrolled + room - before);
        Dispatcher.UIThread.Post(() =>
        {
            // The quiet move is skipped when the page is already within half a pixel of its
            // target.
            if (Math.Abs(_sessionScroll.Offset.Y - to) > 0.5)
                ScrollBars.MoveQuietly(_sessionScroll, to);
            _stagePaneAt = default;
            StagePane();
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// The restage is posted to the dispatcher rather than run inside the current call.
    /// </summary>
    void Restage() => Dispatcher.UIThread.Post(() => _restage?.Invoke());

    internal static bool LogoIsDark(string game)
    {
        // Only what is on disk: decoding serves the window on a first
        // visit, and a logo read after it went dark flipped the
        // masthead the moment it was known.
        var logo = GamePictures.StoreAsync(game, GamePictures.Kind.Logo);
        // Only a read that has already finished counts. This never waits, and a failed or pending
        // read gives false.
        return logo?.IsCompletedSuccessfully == true
            && logo.Result is { } said
            && DarkLogos.GetValue(said, Measure).Dark;
    }

    static bool LogoIsDark(Bitmap logo)
        => DarkLogos.GetValue(logo, Measure).Dark;

    // A wordmark that passes the masthead's surface draws the page,
    // and one that reads under the theme it serves goes. Only the
    // luminance of the alpha present counts, and an image whose
    // measure is not to be trusted is neither.
    static Tone Measure(Bitmap said)
    {
        if (said.Format is not { } format
            || format != PixelFormat.Bgra8888 && format != PixelFormat.Rgba8888)
            return new Tone(false);
        var size = said.PixelSize;
        // The stride assumes tightly packed rows of four bytes per pixel, which matches the only
        // two formats let through above.
        var stride = size.Width * 4;
        var pixels = new byte[stride * size.Height];
        // The array is pinned so the collector cannot move it while the native copy writes through
        // its address. The finally frees the handle even when the catch returns.
        var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            said.CopyPixels(new PixelRect(size), pinned.AddrOfPinnedObject(), pixels.Length, stride);
        }
        catch (Exception)
        {
            return new Tone(false);
        }
        finally
        {
            pinned.Free();
        }
        var premultiplied = said.AlphaFormat == AlphaFormat.Premul;
        // The sum is fractions, so its size cancels out of the mean.
        var floor = Math.Max(1, (int)Math.Sqrt(size.Width * size.Height / 20_000.0));
        const double cut = 0.4;
        var dark = 0.0;
        var read = 0.0;
        for (var y = 0; y < size.Height; y += floor)
        for (var x = 0; x < size.Width; x += floor)
        {
            int i = y * stride + x * 4;
            double alpha = pixels[i + 3] / 255.0;
            // Near-transparent pixels are skipped, so soft edges and padding do not weigh on the
            // mean.
            if (alpha < 0.1) continue;
            // The two orders the format can take: BGRA8888 puts blue
            // first, RGBA8888 red. Each carries eight bits, the format's
            // whole depth, so the normalization is 255 in both.
            byte red, gre, blu;
            if (format == PixelFormat.Bgra8888) { blu = pixels[i]; gre = pixels[i + 1]; red = pixels[i + 2]; }
            else { red = pixels[i]; gre = pixels[i + 1]; blu = pixels[i + 2]; }
            // These are the Rec. 709 luminance weights.
            var bright = (0.2126 * red + 0.7152 * gre + 0.0722 * blu) / 255.0;
            // Premultiplied colour carries its alpha in it; dividing it
            // back out gives the pixel's own luminance.
            bright /= premultiplied ? alpha : 1;
            // Min keeps rounding after the alpha division from pushing a pixel above full
            // brightness. Each pixel weighs by its alpha.
            dark += Math.Min(1, bright) * alpha;
            read += alpha;
        }
        // An image with no readable pixels is not dark. Otherwise the logo is dark when its
        // alpha-weighted mean luminance is below 0.4.
        return new Tone(read > 0 && dark / read < cut);
    }

    // The store's logo for this click-through, when it is on disk.
    Bitmap? KnownLogo(string game)
    {
        // Only one game's logo is held; asking for another game replaces it.
        if (_stageLogo is { } known && known.Item1 == game) return known.Item2;
        var pending = GamePictures.StoreAsync(game, GamePictures.Kind.Logo);
        if (pending is not { IsCompletedSuccessfully: true, Result: { } bitmap }) return null;
        _stageLogo = (game, bitmap);
        return bitmap;
    }

    Control? StageLogo(PlayEntry run)
    {
        if (KnownLogo(run.Game) is { } said)
            return GamePage.BannerLogo(said, GameArt.Plain(PlayRows.GameTitle(run.Game)));
        return null;
    }

    // The store's logo is not always in hand: it sits on the art
    // shelves first, and then it trails the banner by a network round
    // trip.
    bool LogoComing(string game)
    {
        // A game whose logo was already waited out is never reported as still coming.
        if (game == _logoWaitedOut) return false;
        var coming = GamePictures.StoreAsync(game, GamePictures.Kind.Logo);
        return coming is not null && !coming.IsCompleted;
    }

    async void LogoWhenKnown(PlayEntry run, CancellationToken cancel)
    {
        var coming = GamePictures.StoreAsync(run.Game, GamePictures.Kind.Logo);
        if (coming is null || coming.IsCompleted) return;
        // First wait for this game ever: when the store's logo beats
        // the card to the shelf the visitor sees it rather than the
        // hand-drawn face under it. A repeat visit to the game does
        // not wait at all.
        var waitedAlready = run.Game == _logoWaitedOut;
        // The wait is bounded by LogoPatience. On timeout the drawn face is swapped in, unless
        // this run was cancelled meanwhile.
        if (!waitedAlready && await Task.WhenAny(coming, Task.Delay(LogoPatience)) != coming)
        {
            if (cancel.IsCancellationRequested) return;
            SwapFace();
        }
        Bitmap? said;
        try { said = await coming; }
        catch (Exception) { said = null; }
        // Each await can outlive the click, so cancellation is checked after it before anything
        // touches the page.
        if (cancel.IsCancellationRequested) return;
        if (said is null)
        {
            if (run.Game != _logoWaitedOut) SwapFace();
            return;
        }
        _stageLogo = (run.Game, said);
        Dispatcher.UIThread.Post(() => LogoLanded(run));
    }

    async void Backdrop(
        PlayEntry run,
        (string Game, DateTime Start, bool Light, string? Champion) wanted,
        CancellationToken cancel)
    {
        bool light = wanted.Light;
        // The card is already showing this game's art: a second banner
        // over the same picture would fade under it and back. One
        // picture only.
        if (_stageBanner is { } shown && _stageFor == wanted)
        {
            // The shown banner is put back only when it has been detached, since a control can
            // have only one parent.
            if (!ReferenceEquals(_backdrop.Content, shown) && shown.Parent is null)
                _backdrop.Content = shown;
            shown.Place(_stageTall);
            _stagePaneAt = default;
            Dispatcher.UIThread.Post(StagePane);
            return;
        }
        var was = _backdrop.Content as Control;
        _stageBanner = null;
        _stageFor = default;
        var asked = DateTime.UtcNow;
        Bitmap? art = null, icon = null;
        // Each source keeps its own picture crop inside the band.
        (string Key, double Across, double Top) artwork = ("store", 1, 0);
        try
        {
            // A league run opens under its champion's portrait.
            if (wanted.Champion is { } pick)
            {
                var splash = await LeaguePictures.LoadAsync(LeaguePictures.Art.Splash, pick);
                artwork = ("champion", 0.55, 0);
                art = splash;
            }
            // Art is tried in order: champion splash, then store hero, then a picture from the
            // run's own files. Only when none is found does the icon stand in.
            if (art is null && await GamePictures.StoreAsync(run.Game, GamePictures.Kind.Hero) is { } hero)
            {
                artwork = ("store", 0.5, 0);
                art = hero;
            }
            if (art is null && run.Files.Count > 0 && await GamePage.OwnPictureAsync(run.Files) is { } own)
            {
                artwork = ("own", 0.5, 0);
                art = own;
            }
            if (art is not null)
            {
                if (await GamePictures.StoreAsync(run.Game, GamePictures.Kind.Logo) is { } logo)
                    _stageLogo = (run.Game, logo);
            }
            else icon = await GamePictures.IconAsync(run.Game);
        }
        catch (Exception) { }
        if (cancel.IsCancellationRequested) return;
        _artFound = (wanted, art is not null);
        var known = (art is not null, art is not null && KnownLogo(run.Game) is not null);
        // A change in whether art exists rebuilds the whole stage. A change only in whether the
        // logo is known redraws just the heading.
        if (_stageKnew.Item1 != known.Item1)
            _restage?.Invoke();
        else if (_stageKnew.Item2 != known.Item2)
            Rehead();
        if (art is null && icon is null)
        {
            _backdrop.Content = null;
            Reveal(fade: false);
            return;
        }
        var banner = art is not null
            ? new GameBanner(run.Game, light, art, null, null, false, artwork.Key, artwork.Across, artwork.Top, 0.35, 1.6, StageFadeOver(_stagePictures), false, 0, true)
            : new GameBanner(run.Game, light, null, null, icon, false, "icon", 1, 0, 0, 3, 0, false, 0, false);
        _stageBanner = banner;
        _stageFor = wanted;
        banner.Roomed += () =>
        {
            if (ReferenceEquals(banner, _stageBanner) && _stagePaned)
                HomeRoom(banner.RevealRoom);
        };
        banner.Place(_stageTall);
        // The scrolled fraction is clamped to 0 to 1. Max(1, …) keeps a zero stage height from
        // dividing by zero.
        banner.Scrolled(_stagePaned ? 0 : Math.Clamp(_sessionScroll.Offset.Y / Math.Max(1, _stageTall), 0, 1));
        _stagePaneAt = default;
        Dispatcher.UIThread.Post(StagePane);
        // An answer that comes within 150 ms of the ask appears at once without a fade, as if it
        // were there from the start.
        if (was is null && DateTime.UtcNow - asked < TimeSpan.FromMilliseconds(150))
        {
            _backdrop.Content = banner;
            Reveal(fade: false);
            return;
        }
        else if (was is null)
        {
            _backdrop.Content = banner;
            Reveal(fade: true);
            await Motion.Arrive(banner, 0);
        }
        else
        {
            // The old content is detached first so `was` can join the new panel without still
            // having a parent.
            _backdrop.Content = null;
            Panel both = new() { VerticalAlignment = VerticalAlignment.Top };
            both.Children.Add(was);
            both.Children.Add(banner);
            _backdrop.Content = both;
            Reveal(fade: true);
            await Motion.Arrive(banner, 0);
            // A fresh click may have replaced the backdrop meanwhile,
            // in which case this stale banner must not paint over it.
            if (ReferenceEquals(_backdrop.Content, both))
            {
                both.Children.Clear();
                _backdrop.Content = banner;
            }
        }
    }

    // The click's anticipation: the stage gets its shelf slice and
    // the masthead its wordmark before its own answer comes back.
    void Warm(PlayEntry run)
    {
        var session = SessionOf(run);
        // This skips warming for the session already warmed, or for a run that is featured.
        if (session == _warm?.Item1 || Featured(run)) return;
        // The reads are held, not discarded: the click they warmed
        // is very often the one that follows it.
        _warm = (session, ArtReads(run));
    }

    // The reads the page resolves at its own beginning, each of which
    // may answer offline or prompt for a network read of its own.
    public static Task ArtOf(PlayEntry run) => Task.WhenAll(ArtReads(run));

    // The league's champion art goes last and only when there is one
    // to read: its name is already in hand.
    static List<Task> ArtReads(PlayEntry run)
    {
        var reads = new List<Task>
        {
            GamePictures.StoreAsync(run.Game, GamePictures.Kind.Hero),
            GamePictures.StoreAsync(run.Game, GamePictures.Kind.Logo),
            // The game's first day, so the letterhead is not still
            // filling in when the page turns.
            GameShelf.StartOfAsync(run.Game),
        };
        var champion = Champion(run);
        if (champion is not null)
            reads.Add(LeaguePictures.LoadAsync(LeaguePictures.Art.Splash, champion));
        return reads;
    }

    // Offline only, same read the page makes at its beginning.
    static bool HasArt(PlayEntry run)
    {
        var league = Champion(run) is { } pick
            ? LeaguePictures.LoadAsync(LeaguePictures.Art.Splash, pick) : null;
        var hero = GamePictures.StoreAsync(run.Game, GamePictures.Kind.Hero);
        if (league?.IsCompletedSuccessfully == true && league.Result is not null
            || hero?.IsCompletedSuccessfully == true && hero.Result is not null)
            return true;
        // This returns false only when every read has finished without a picture and the run has
        // no files of its own. While any read is pending, art is assumed.
        if (hero.IsCompleted && league?.IsCompleted != false)
            return run.Files.Count > 0;
        return true;
    }

    // The stage's row: the page's own, with its masthead when its art
    // is at hand. Clicking it is the catalogue's open.
    Control StageRow(PlayEntry run, CancellationToken cancel)
    {
        _stageFollows = null;
        var title = GameArt.Plain(PlayRows.GameTitle(run.Game));
        var name = Display.Face(new CapsText
        {
            Text = title,
            FontSize = 30,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = -0.4,
            MaxWidth = 640,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }, Display.Kind.Title);
        PlayRows.TipWhenCut(name, title);
        var mark = PlayRows.GamePicture(run.Game, 36);
        mark.VerticalAlignment = VerticalAlignment.Center;
        DockPanel card = new()
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Control? chevron = null;
        if (run.Game.Length > 0)
        {
            chevron = Icons.Ink("\uE48E", 16);
            chevron.Opacity = 0.8;
            chevron.VerticalAlignment = VerticalAlignment.Center;
            chevron.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(chevron, Dock.Right);
            card.Children.Add(chevron);
            card.Cursor = new(StandardCursorType.Hand);
            PlayRows.Hovered(card, lit => chevron.Opacity = lit ? 1 : 0.8);
            Action open = () => GameRequested?.Invoke(run.Game);
            PlayRows.Clicked(card, open);
            PlayRows.Keyed(card, () => title, open,
                lit => chevron.Opacity = lit ? 1 : 0.8);
        }
        card.Children.Add(name);
        var time = StageBar(run, cancel) ?? new TextBlock
        {
            Text = PlayRows.Day(run.Start),
            FontSize = 14,
            Opacity = 0.92,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return new HeadRow(mark, card, new[] { time }, Array.Empty<Control>(), null);
    }

    // The heading the stage answers click-throughs with: the store
    // logo when it is at hand, the same framed title a page prints
    // otherwise. The anchor follows the pointer and opens its game.
    Control StageHead(PlayEntry run, Control? logo, bool unseen = false)
    {
        var title = GameArt.Plain(PlayRows.GameTitle(run.Game));
        var face = logo ?? new NameMark(run.Game, title);
        Border balance = new() { Background = Brushes.Transparent, Child = face };

        Control? grows = null;
        if (run.Game.Length > 0)
        {
            void turn(bool lit)
            {
                if (grows is not null)
                    grows.RenderTransform = TransformOperations.Parse(lit ? "scale(1.03)" : "scale(1)");
            }
            balance.Cursor = new(StandardCursorType.Hand);
            PlayRows.Hovered(balance, turn);
            Action open = () => GameRequested?.Invoke(run.Game);
            PlayRows.Clicked(balance, open);
            PlayRows.Keyed(balance, () => title, open, turn);
        }

        var shaded = _stageKnew.Item1;
        var known = logo is not null ? KnownLogo(run.Game) : null;
        // A known logo is judged by its own pixels. Without one, the drawn title counts as dark
        // under the light theme.
        var dark = known is not null
            ? LogoIsDark(known)
            : Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Light;

        StageHeadBox box = new(logo is null && shaded
            ? OnArt<Border>(balance) : balance, logo is not null, dark)
        {
            Shaded = shaded,
        };
        Control stage = shaded ? ArtWords.Outlined(box) : box;
        stage.HorizontalAlignment = HorizontalAlignment.Left;
        stage.VerticalAlignment = VerticalAlignment.Bottom;
        stage.RenderTransformOrigin = new RelativePoint(0.5, 1, RelativeUnit.Relative);
        stage.RenderTransform = TransformOperations.Parse("scale(1)");
        stage.Transitions = Motion.Grow();
        grows = stage;
        // An unseen head stays invisible and ignores the pointer until Reveal shows it.
        if (unseen) { box.Opacity = 0; box.IsHitTestVisible = false; }
        _stageHead = box;
        return stage;
    }

    void Reveal(bool fade)
    {
        var swap = _stageSwap;
        _stageSwap = null;
        // When a swap is pending, the head is shown without its own fade and the swap decides how
        // the change appears.
        RevealHead(fade && swap is null);
        swap?.Invoke(fade);
    }

    void RevealHead(bool fade)
    {
        // This acts only on a hidden head, and not while the heading still waits for its logo.
        if (_stageHead is not { } head || !(head.Opacity < 1) || _headWaitsForLogo) return;
        head.Opacity = 1;
        head.IsHitTestVisible = true;
        if (fade) _ = Motion.Arrive(head, 0);
    }

    // A link back: the store logo reads as the site's home link, so
    // the click-through's one is the same logo going back.
    Control LogoLink(Control logo, string game)
    {
        var chevron = Icons.Ink("\uE48E", 16);
        chevron.Opacity = 0.8;

        OnArt<TextBlock>(chevron);
        var box = new LogoBox(logo, chevron) { Background = Brushes.Transparent };
        box.Cursor = new(StandardCursorType.Hand);
        PlayRows.Hovered(box, lit => chevron.Opacity = lit ? 1 : 0.8);
        Action open = () => GameRequested?.Invoke(game);
        PlayRows.Clicked(box, open);
        PlayRows.Keyed(box, () => GameArt.Plain(PlayRows.GameTitle(game)), open, lit => chevron.Opacity = lit ? 1 : 0.8);
        return ArtWords.Outlined(box);
    }

    public void Following(string program)
    {
        // Repeating the program already followed does nothing, so followers are not invoked again.
        if (program == _capturing) return;
        _capturing = program;
        _stageFollows?.Invoke();
    }
}
