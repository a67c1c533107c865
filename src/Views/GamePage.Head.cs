using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Media.Transformation;
using Garmeza.Gui.Settings;
namespace Garmeza.Gui.Views;

public sealed partial class GamePage : UserControl, IHeaderTools, IDrawnLater, IKeepsPlace, IPaneRoom
{
    private Control NothingFiltered()
    {
        Button clear = new Button { Content = Language.Of("Clear filters"), HorizontalAlignment = HorizontalAlignment.Center };
        clear.Click += (_, _) => ClearFilter();
        return new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 40, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = Language.Of("Nothing matches these filters"), FontSize = 15, Foreground = Palette.TextSecondary, HorizontalAlignment = HorizontalAlignment.Center },
                clear
            }
        };
    }

    /// <summary>Builds and fills the page. The pictures are not waited for: the panel
    /// goes up first, and it is filled again when they arrive.</summary>
    private Control Page(GameShelf shelf, PlayHands hands, CancellationToken cancel, Action<Control> ready = null)
    {
        // Their names are known, so the fetches start before the first paint.
        Task<Bitmap> hero = GamePictures.StoreAsync(shelf.Game, GamePictures.Kind.Hero);
        Task<Bitmap> logo = GamePictures.StoreAsync(shelf.Game, GamePictures.Kind.Logo);
        Task<Bitmap> splash = SplashAsync(shelf);
        Task<Bitmap> icon = IconInsteadAsync(shelf, hero);
        Task<(Bitmap, string)?> own = OwnArtAsync(shelf, hero);

        ContentControl holder = new ContentControl { ClipToBounds = false };

        // The store's hero when there is one, else the page's own picture and its key.
        (Bitmap, string) Picture() =>
            Done(hero) is { } stored ? (stored, null) : Done(own) is { } mine ? mine : (null, null);

        // All at hand: the page is built whole now.
        if (hero.IsCompleted && logo.IsCompleted && icon.IsCompleted && splash.IsCompleted && own.IsCompleted)
        {
            Control direct = PageOnceKnown(shelf, Picture().Item1, Done(hero) != null, Done(logo),
                Done(icon), splash, hands, cancel, Picture().Item2);
            ready?.Invoke(direct);
            return direct;
        }
        // This runs without being awaited and is the only place the held page gets filled.
        // Returning the holder at once lets the panel go up before the pictures arrive.
        async void PutArt()
        {
            try
            {
                // A failed fetch must not stop the page being filled. The wait is only for all
                // five tasks to settle, and each picture is then read through Done.
                await Task.WhenAll(hero, logo, icon, splash, own);
            }
            catch (Exception) { }
            // This checks both tokens. A page that was left, or is being replaced, must not put
            // its content into the holder or call ready afterwards.
            if (cancel.IsCancellationRequested || Game != shelf.Game)
                return;
            (Bitmap forHero, string forOwn) = Picture();

            Control made = PageOnceKnown(shelf, forHero, Done(hero) != null, Done(logo),
                Done(icon), splash, hands, cancel, forOwn);
            holder.Content = made;
            ready?.Invoke(made);
        }
        PutArt();
        return holder;
    }

    /// <summary>The page's own picture, off the game's files, when there is no store
    /// picture and no champion.</summary>
    private static async Task<(Bitmap, string)?> OwnArtAsync(GameShelf shelf, Task<Bitmap> hero)
    {
        // Awaiting the hero first means the game's files are only searched when the store has no
        // hero and no champion is named. If the hero task faults, the catch gives null here too.
        try
        {
            (Bitmap, string)? own = await hero == null && shelf.Champion == null
                ? await OwnPictureOfAsync(shelf.Files) : null;
            return own;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The page's own picture of a game, off its saved files.</summary>
    internal static async Task<Bitmap> OwnPictureAsync(IEnumerable<SavedFile> files) =>
        (await OwnPictureOfAsync(files))?.Bitmap;

    /// <summary>
    /// The page's own picture and its name for the cache, which tells one frame from
    /// the next. Screenshots before clips, newest first; a flat frame is passed over.
    /// </summary>
    internal static async Task<(Bitmap Bitmap, string Key)?> OwnPictureOfAsync(IEnumerable<SavedFile> files)
    {
        try
        {
            List<SavedFile> ordered = files.OrderByDescending(file => file.Written).ToList();
            // Newest first, at most four screenshots and then at most four other files. So no more
            // than eight frames are decoded per page.
            foreach (SavedFile file in ordered.Where(file => file.Kind == FileKind.Screenshot).Take(4)
                .Concat(ordered.Where(file => file.Kind != FileKind.Screenshot).Take(4)))
            {
                Bitmap bitmap = await CopyFullAsync(file);
                if (bitmap == null)
                    continue;
                if (!IsDark(bitmap))
                    return (bitmap, file.Path + "|" + file.Version.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // A flat frame is not handed on, so it is disposed here before the next file is
                // tried.
                bitmap.Dispose();
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>The champion's splash, when the shelf names a champion.</summary>
    private static Task<Bitmap> SplashAsync(GameShelf shelf) =>
        shelf.Champion is string champion ? LeaguePictures.LoadAsync(LeaguePictures.Art.Splash, champion) : Task.FromResult<Bitmap>(null);

    /// <summary>The program's icon, when there is no store picture.</summary>
    private static async Task<Bitmap> IconInsteadAsync(GameShelf shelf, Task<Bitmap> hero)
    {
        try
        {
            // The icon is fetched only when there is no store hero. A faulted hero gives null
            // rather than an icon.
            return await hero == null ? await GamePictures.IconAsync(shelf.Game) : null;
        }
        catch (Exception) { return null; }
    }

    private Control PageOnceKnown(GameShelf shelf, Bitmap hero, bool store, Bitmap logo, Bitmap icon,
        Task<Bitmap> splash, PlayHands hands, CancellationToken cancel, string own = null)
    {
        bool theme = Application.Current?.ActualThemeVariant == ThemeVariant.Light;
        string name = GameArt.Plain(PlayRows.GameTitle(shelf.Game));

        // No collection picture, but the champion is known: the app's own art stands.
        string champion = hero == null && (!splash.IsCompleted || Done(splash) != null) ? shelf.Champion : null;
        if (champion != null && !splash.IsCompleted)
            ShowSplash();

        // Picks up a champion's splash once the app has it.
        async void ShowSplash()
        {
            Bitmap picture = await splash;
            // The same checks run again inside the post. The pane may open, or the page be
            // cancelled, between the await and the UI thread running this.
            if (_paneOpen || picture == null || cancel.IsCancellationRequested)
                return;
            Dispatcher.UIThread.Post(() =>
            {
                if (_paneOpen || cancel.IsCancellationRequested || _banner == null)
                    return;
                bool light = Application.Current?.ActualThemeVariant == ThemeVariant.Light;
                // The champion is read again from the current list rather than from the shelf this
                // page was built from. If the game no longer has one, the banner is left alone.
                string known = _read.FirstOrDefault(one => one.Game == Game)?.Champion;
                if (known == null)
                    return;
                _banner = new GameBanner(Game, light, null, known, null, true, "champion");
                _backdrop.Content = _banner;
            }, DispatcherPriority.Background);
        }

        bool framed = hero != null || champion != null;
        bool art = framed && logo != null;

        StackPanel panel = new StackPanel();
        _crumbName.Text = name;
        // The crumb follows whether the scroll is already at or past the tabs, so a rebuilt page
        // keeps its header state.
        Crumb((_scroll.Offset.Y >= _tabsTop));

        if (framed || icon != null)
        {
            // The banner runs the full width of the page, behind everything.
            string artKey = hero != null ? store ? "store" : "own:" + own : champion != null ? "champion" : "icon";
            // When the current banner already shows this same art, the new own picture is not
            // passed on, so it is released here. Store pictures are never disposed at this point.
            if (_banner is { } b && b.Shows(shelf.Game, theme, champion, art, artKey) && !store && hero != null)
                hero.Dispose(); // it keeps its own copy
            GameBanner made = _banner;
            // The banner is rebuilt only when game, theme, champion, logo use or art key differ.
            // Otherwise the existing one is kept and only re-arranged while returning to rest.
            if (made == null || !made.Shows(shelf.Game, theme, champion, art, artKey))
            {
                _banner = made = new GameBanner(shelf.Game, theme, hero, champion, framed ? null : icon, art, artKey,
                    1, 0, 0, 1.6, 240, true, 220, true);
                // Once the banner knows its room, a framed page resizes its spacer and re-fixes
                // the stops if settling. An unframed page just resets the reveal to zero.
                made.Roomed += () =>
                {
                    if (_paned)
                    {
                        if (_revealSpacer != null)
                            _revealSpacer.Height = _revealRoom;
                        if (_toRest)
                            FixStops();
                    }
                    else
                        Revealed(0);
                };
            }
            else if (_toRest)
                made.InvalidateArrange();

            // With only an icon behind the page there is no framed art, so the banner is frosted.
            if (!framed)
                made.FrostFrom(0);
            _backdrop.Content = made;
        }
        else
            _backdrop.Content = null;

        // The spacer is laid only over framed art. It reserves the reveal room so the head sits at
        // the banner's foot; it is made first, as an unframed page's reveal is reset through it.
        _paned = framed;
        _revealSpacer = new Border { Height = _revealRoom };
        if (_paned)
            panel.Children.Add(_revealSpacer);
        else
            Revealed(0);

        // Dark ground and over-art are set before the head is built, because Faint and the
        // outlined words read them.
        _darkGround = framed && !Light;
        _overArt = framed;
        Control head = ArtWords.Outlined(Head(shelf, name, icon));
        // The place belongs to the panel built last. It is cleared so an unframed page holds no
        // stale reference.
        _bannerPlace = null;
        if (framed)
        {
            StackPanel foot = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            foot.Children.Add(head);
            foot.Children.Add(HeadRule());
            BannerPlace place = new BannerPlace(FixStops, () => _tabsTop)
            {
                Foot = foot,
                Logo = !art ? null : store ? BannerLogo(logo, name) : new PooledLogo(BannerLogo(logo, name), HomeView.LogoIsDark(shelf.Game)),
                LogoClear = 28,
                Footed = (mt, h) => { _tabsMargin = mt; _tabsTop = Revealed() - h / 2; }
            };
            _bannerPlace = place;
            if (place.Logo is Control shown)
                place.Children.Add(shown);
            place.Children.Add(foot);
            panel.Children.Add(place);
        }
        else
        {
            head.Margin = new Thickness(0, 16, 0, 0);
            panel.Children.Add(head);
            panel.Children.Add(HeadRule());
        }

        Tabs(shelf, hands, cancel, panel);
        return panel;
    }

    /// <summary>The head row: the game's mark, its name and the play bar.</summary>
    private Control Head(GameShelf shelf, string name, Bitmap icon)
    {
        CapsText title = Display.Face(new CapsText
        {
            Text = name,
            FontSize = 30,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = -0.4,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        }, Display.Kind.Title);
        PlayRows.TipWhenCut(title, name);
        Control mark;
        if (icon != null)
        {
            Image picture = new Image { Source = icon, Width = 36, Height = 36 };
            RenderOptions.SetBitmapInterpolationMode(picture, BitmapInterpolationMode.HighQuality);
            mark = picture;
        }
        else if (shelf.Game == "Monitor")
        {
            TextBlock glyph = Icons.Ink("\uE685", 30);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            mark = new Panel { Width = 36, Height = 36, Children = { glyph, new Border() } };
        }
        else
        {
            mark = PlayRows.GamePicture(shelf.Game, 36);
        }
        mark.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAccessibilityView(mark, AccessibilityView.Raw);

        (List<Control> handout, List<Control> buttons, List<Control> stays) = PlayBar(shelf);
        return new HeadRow(mark, title, handout, buttons, stays);
    }

    /// <summary>A faint rule under the head.</summary>
    private static Border HeadRule() => new Border
    {
        Height = 1,
        Opacity = 0.2,
        Background = Brushes.Gray,
        Margin = new Thickness(-12, 16, -12, 8),
        IsHitTestVisible = false
    };

    private static bool Light => Application.Current?.ActualThemeVariant == ThemeVariant.Light;

    /// <summary>The faint labels and words the page uses, brighter over the art: 0.66 beside it, 0.86 over it.</summary>
    private double Faint => _overArt ? 0.86 : 0.66;

    /// <summary>
    /// The head's play bar: the play button and the facts, the buttons on the right,
    /// and the facts that stay in the rest row.
    /// </summary>
    private (List<Control> Handout, List<Control> Buttons, List<Control> Stays) PlayBar(GameShelf shelf)
    {
        Button settings = BarButton("\uF00F", Language.Of("Settings"));
        // The settings button shows no tooltip.
        ToolTip.SetTip(settings, null);
        settings.Margin = new Thickness(settings.Margin.Left, 0, 0, 0);
        settings.Click += (_, _) => SettingsRequested?.Invoke(Game);

        List<Control> rebuilt = new List<Control>();
        List<Control> right = new List<Control>();
        // The facts that stay in the rest row.
        List<Control> stays = new List<Control>();

        Control play = PlayOrActive();
        if (play != null)
            rebuilt.Add(play);

        // Monitor's collection is not played, so it has no last played.
        if (Game != "Monitor" &&
            ((Active && play == null) || shelf.Days.Count > 0))
        {
            TextBlock said = Active && play == null
                ? new TextBlock { Text = Language.Of("Active"), Foreground = Palette.Green }
                : new TextBlock { Text = PlayRows.Day(shelf.Last, null, false, false) };
            Control lasts = Fact(Language.Of("Last played"), said);
            rebuilt.Add(lasts);
            stays.Add(lasts);
        }

        // Total storage: the sizes of all the game's files on disk.
        long onDisk = shelf.Days.Sum(day => day.Files.Sum(file => Math.Max(0L, file.Bytes)));
        Control Fact(string word, Control said)
        {
            if (said is TextBlock t)
            {
                t.FontSize = 14;
                t.FontWeight = FontWeight.SemiBold;
                t.FontFeatures = HomePieces.Tabular;
                t.Opacity = 0.92;
            }
            return new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = word, FontSize = 12, Opacity = Faint },
                    said
                }
            };
        }
        // With nothing on disk the fact is left out rather than showing zero.
        if (onDisk > 0)
            rebuilt.Add(Fact(Language.Of("On disk"), new TextBlock { Text = LibraryView.Size(onDisk) }));

        if (Session() is { } session) right.Add(session);
        if (EventsButton() is { } events) right.Add(events);
        right.Add(settings);
        return (rebuilt, right, stays);
    }

    /// <summary>One of the bar's bare icon buttons.</summary>
    private Button BarButton(string glyph, string name)
    {
        Button b = Chrome.IconButton(glyph, name, 16);
        b.Classes.Add("bare");
        // The hover tint is a translucent black on light themes and a translucent white on dark
        // ones.
        b.Resources["ButtonHoverBrush"] = new SolidColorBrush(Light
            ? Color.FromArgb(28, 0, 0, 0) : Color.FromArgb(38, 255, 255, 255));
        b.Width = 36;
        b.Height = 36;
        b.Padding = default;
        // The button overhangs its edge a little, so what sits in it lines up with the
        // content to its left rather than with the button's own margin.
        b.Margin = new Thickness(-10, 0, -10, 0);
        b.VerticalAlignment = VerticalAlignment.Center;
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        return b;
    }

    /// <summary>The game's play button, or its running mark while the game is on. Both
    /// are placed, the one not at hand invisible and out of reach, so the head keeps
    /// the one width for both.</summary>
    private Control PlayOrActive()
    {
        if (_launch == null)
            return null;
        // Game and launch are captured now. The callback may run after the page moves on to
        // another game.
        string game = Game;
        GameLaunch launch = _launch;
        Button play = GamesParts.Play(launch, handed =>
        {
            if (handed)
                _heldUntil[game] = DateTime.Now.AddSeconds(20);
        }, large: true, _heldUntil.GetValueOrDefault(game));
        Control running = GamesParts.Running(true);
        play.HorizontalAlignment = HorizontalAlignment.Stretch;
        play.HorizontalContentAlignment = HorizontalAlignment.Center;
        running.HorizontalAlignment = HorizontalAlignment.Stretch;

        void Unseen(Control control)
        {
            control.Opacity = 0;
            control.IsHitTestVisible = false;
            control.IsEnabled = false;
            control.Focusable = false;
            AutomationProperties.SetAccessibilityView(control, AccessibilityView.Raw);
        }
        // Only the control that fits the current state stays visible. The other is hidden from
        // input, focus and automation but keeps its width.
        Unseen(Active ? play : running);

        Panel stage = new Panel();
        stage.Children.Add(play);
        stage.Children.Add(running);
        return stage;
    }

    /// <summary>The game's readable events entry, and whether its events are set to read.</summary>
    private (ReadableGame Game, bool Read) Readable()
    {
        if (_settings == null || EventGame(Game, _program) is not { } found)
            return (null, false);
        return (found, GameEventCatalog.IsRead(_settings, found));
    }

    /// <summary>
    /// The button to the game's own events, when there are readable ones to show.
    /// </summary>
    private Control EventsButton()
    {
        (ReadableGame readable, bool read) = Readable();
        // Settings are captured so the click uses the same model the tooltip was worked out from.
        SettingsModel settings = _settings;
        if (readable == null || settings == null)
            return null;
        Button button = BarButton("\uE8C3", Language.Of("Game Events"));
        // When events are off, the tooltip says so. The button still opens the events view.
        if (!read)
            ToolTip.SetTip(button, string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Language.Of("Game Events are off for {0}."), readable.Name));
        button.Click += (_, _) => ShowEventsAsync(readable, settings);
        return button;
    }

    /// <summary>The game's record choice, with its label.</summary>
    private Control Session()
    {
        if (List == null || GameShelf.Gone(Game, List))
            return null;
        ComboBox menu = RecordChoice.Box(List, _settings, Game, _program, null,
            Limits?.Invoke()?.None == true);
        if (menu == null)
            return null;
        // One control height across the row, whatever the record choice is.
        menu.Height = 32;
        menu.MinHeight = 0;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = Language.Of("Record"), FontSize = 13, Opacity = Faint, VerticalAlignment = VerticalAlignment.Center },
                menu
            }
        };
    }

    /// <summary>Asks the window to grow by a width; gives back how much it grew.</summary>
    public Func<double, bool, Action, (double, double)> GrowWindow { get; set; }

    public Action PageBack { get; set; }

    /// <summary>The room the open pane takes beside the page.</summary>
    public double SideRoom => !_paneOpen || _paneClosing ? 0 : PaneOver.Room;

    /// <summary>Whether a pane was kept for this game.</summary>
    public bool PaneKept => _kept is { } kept && kept.Item1 == Game;

    /// <summary>Opens the kept pane again, at once or with its reveal.</summary>
    public void PaneBack(bool atOnce)
    {
        if (_kept is not { } kept)
            return;
        // The kept pane is cleared before the game is checked. A pane kept for another game is
        // dropped, not restored later.
        _kept = null;
        (string game, PlayEntry day, Vector at) = kept;
        if (game != Game)
            return;
        if (atOnce)
        {
            _paneOpen = true;
            _paneHost.IsVisible = true;
            Fill(day, at);
            // A floating pane never asks the window to grow. Grown room is remembered so it can be
            // given back.
            bool floats = PaneOver.Floats(this, PaneOver.Room);
            double grown = floats
                ? 0
                : (GrowWindow?.Invoke(PaneOver.Room, true, () => { }) ?? (0, 0)).Item1;
            _paneMade = grown;
            // Growth short of the pane's room by more than half a pixel counts as no room, and the
            // pane is then overlaid.
            _noRoom = floats || grown < PaneOver.Room - 0.5;
            Overlaid(_noRoom || PaneOver.Filled(this));
            Settle(true, true);
            return;
        }
        // Layout runs first so the reveal measures real sizes.
        UpdateLayout();
        Fill(day, null);
        Reveal();
        if (at != default)
        {
            // The pane is laid out before its offset is set, so the offset is not clamped against
            // an unmeasured extent.
            _pane.UpdateLayout();
            _pane.Offset = at;
        }
    }
}
