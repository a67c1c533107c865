using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The home page's state: the quick settings strip, the list of recent play with its stage and
/// day tiles, and the side pane (the same pane and menu fields the game page keeps).</summary>
public sealed partial class HomeView
{
    // ── the list ───────────────────────────────────────────────────────────
    private readonly ScrollViewer _sessionScroll = new() { Classes = { "rows", "foot" }, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
    private readonly StackPanel _sessionRows = new();
    /// <summary>The stage and the days, or the covers of games never saved.</summary>
    private readonly ContentControl _hero = new();
    /// <summary>The card shown when there is nothing to list.</summary>
    private readonly ContentControl _empty = new();
    /// <summary>The banner behind the list.</summary>
    private readonly ContentControl _backdrop = new();
    private Decorator _behind = new();
    private Border _sessionCard;
    private BackToTop _back;
    private readonly LibraryView _menus = new() { IsVisible = false };
    private FilePicks? _picks;
    private FileActions? _actions;
    private SettingsModel? _settings;
    private CancellationTokenSource _reading = new();
    private CancellationTokenSource _shown = new();
    private string _drawn = "";
    private (List<PlaySession> Apart, List<PlaySession> Together)? _lastDrawn;
    private IReadOnlyList<PlaySession>? _sessions;
    private List<GameShelf> _unsaved = [];
    private bool _driveMissing;
    private DateTime _readAt;
    private HashSet<string>? _keysWere;
    private HashSet<string>? _keysNew;
    private EngineStats? _stats;
    private HomeStatus? _live;
    private readonly Dictionary<string, HoverPreview.Album> _albums = new(StringComparer.Ordinal);
    private Action<double>? _scrolled;
    private double _homeRoom;
    private bool _viewKept;
    private long _keyedAt;
    private HashSet<string>? _pageMatches;
    private string _capturing = "";
    private readonly Dictionary<string, DateTime> _playHeld = new(StringComparer.Ordinal);

    // ── the pane ───────────────────────────────────────────────────────────
    private readonly MatchPane _pane = new();
    private readonly Border _paneHost = new();
    private Border _paneFrame = new();
    private Control _main = new Panel();
    private Grid _beside = new();
    private FilePicks _panePicks;
    private readonly OpenMarks _openMarks = new();
    private bool _paneOpen, _paneClosing, _paneOver, _noRoom, _paneRestOpen;
    private string? _paneKey;
    private PlayEntry? _paneRow;
    private CancellationTokenSource _paneShown = new();
    private Action? _stopPane;
    private double _paneMade, _shutMade;
    private double _openWidth = double.PositiveInfinity;
    private (PlayEntry Row, Vector Offset, bool RestOpen)? _kept;

    // ── the quick settings strip ───────────────────────────────────────────
    private readonly FitRow _chipRow = new() { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
    private Button? _carried, _pressed;
    private int _carriedFrom = -1, _carriedTo = -1;
    private Rect[] _slots = [];
    private Point _pressedAt;
    private string? _bringing;
    private List<string> _shownKeys = [];
    private string? _shownIn;
    private readonly Dictionary<string, Control> _editors = new(StringComparer.Ordinal);
    private bool _following;
    private IReadOnlyCollection<string> _codecs = [];
    private IReadOnlyCollection<string> _tenBitCodecs = [];
    private bool _hdrAvailable, _noEncoder;

    // ── the stage and the day tiles ────────────────────────────────────────
    private GameBanner? _stageBanner;
    private StagePlace? _stagePlace;
    private PlayEntry? _staged;
    private (bool has, bool logo) _stageKnew;
    private (string Game, Bitmap Logo)? _stageLogo;
    private (string Game, DateTime Start, bool Light, string? Champion) _stageFor;
    private (GameBanner? Banner, double Line, double Whole) _stagePaneAt;
    private bool _stagePaned;
    private double _stageTall;
    private double _stagePictures = 180;
    private Border? _stageHolder;
    private Control? _stageHead;
    private Action<bool>? _stageSwap;
    private Action? _stageFollows;
    private Action? _restage;
    private Action<PlayEntry>? _feature;
    private (string Session, DateTime Start, string Newest)? _featured;
    private ((string Game, DateTime Start, bool Light, string? Champion) Wanted, bool Found)? _artFound;
    private (string Session, List<Task> Reads)? _warm;
    private bool _headWaitsForLogo;
    private string? _logoWaitedOut;
    private (Task<(string? Launcher, GameLaunch? Start)> Task, CancellationToken Cancel)? _startAwaited;
    private (string session, double column) _sideAt;
    private readonly List<DayFlow> _dayGrids = [];
    private CancellationToken _dayCancel;
    private PlayHands? _dayHands;
    private double _tileWords = 48;
    private bool _tileWordsLearned;
    private GamesParts.Columns? _freshCovers;
    private CtrlZoom? _zoomer;
    /// <summary>Set for the one layout pass of a zoom, so the tiles land at once rather than glide.</summary>
    private static bool _zoomStill;

    // ── members the page's pieces call ─────────────────────────────────────

    /// <summary>The quick settings strip, which the window's header carries while Home shows.</summary>
    public Control? HeaderTools => _chipRow;

    /// <summary>Whether a pane was kept when the page was left.</summary>
    public bool PaneKept => _kept is not null;

    /// <summary>
    /// The page and the side pane side by side: the page in the grid's first column, the pane in its
    /// second, or over the page (<see cref="Overlaid"/>). Escape shuts the pane; leaving the page keeps
    /// it for <see cref="PaneBack"/>.
    /// </summary>
    private Control Beside(Control session)
    {
        _main = session;
        _main.Margin = MainMargin(0);
        _panePicks = new FilePicks(_pane.Scroller, _pane.Banded(), _menus, _pane);
        _pane.Flush = true;
        _paneFrame = new Border { Child = _pane, Margin = new Thickness(0, 0, 0, 8), BorderBrush = Palette.SurfaceEdge };
        _paneHost.Child = _paneFrame;
        _paneHost.IsVisible = false;
        _beside = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        _beside.Children.Add(session);
        Grid.SetColumn(_paneHost, 1);
        _beside.Children.Add(_paneHost);
        AddHandler(KeyDownEvent, OnEscapeKey, RoutingStrategies.Bubble);
        DetachedFromVisualTree += OnDetached;
        SizeChanged += Resized;
        return _beside;
    }

    /// <summary>The strip's own wiring: the add chip at its end, dragging chips to reorder them, and a
    /// newly brought chip kept in sight.</summary>
    private void WireChips()
    {
        _chipRow.Children.Add(ChipAdd());
        _chipRow.AddHandler(PointerMovedEvent, ChipMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        _chipRow.AddHandler(PointerReleasedEvent, ChipReleased, RoutingStrategies.Tunnel);
        _chipRow.AddHandler(PointerCaptureLostEvent, (_, _) => CancelCarry(), RoutingStrategies.Bubble);
        _chipRow.Arranged += KeepBringingInSight;
    }

    /// <summary>The chips of the strip, in their order, without the add chip.</summary>
    private List<Button> Carried() => _chipRow.Children.OfType<Button>().Where(chip => chip.Tag is string).ToList();

    /// <summary>
    /// Puts the pinned settings on the strip: one chip each, named and showing its value, before the
    /// add chip. Rebuilt, every chip is made anew; otherwise each chip only says its value again.
    /// </summary>
    private void ShowChips(IReadOnlyList<SettingDescriptor> chosen, IReadOnlyList<SettingDescriptor> now, bool rebuild)
    {
        if (!rebuild)
        {
            foreach (var chip in Carried())
                if (now.FirstOrDefault(setting => setting.DottedKey == (string)chip.Tag!) is { } setting)
                    Say(chip, setting, now);
            return;
        }
        CancelCarry();
        foreach (var chip in Carried()) _chipRow.Children.Remove(chip);
        var at = 0;
        foreach (var setting in now)
            _chipRow.Children.Insert(at++, Chip(setting, now));
    }

    /// <summary>One chip: a switch flips on a click, a choice or a number opens its menu.</summary>
    private Button Chip(SettingDescriptor setting, IReadOnlyList<SettingDescriptor> now)
    {
        var name = new TextBlock { FontSize = 12, Opacity = 0.72, VerticalAlignment = VerticalAlignment.Center };
        var value = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        var chip = new Button
        {
            Tag = setting.DottedKey,
            Height = 28,
            MinHeight = 0,
            Padding = new Thickness(10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { name, value } },
        };
        Say(chip, setting, now);
        chip.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed) return;
            _pressed = chip;
            _pressedAt = e.GetPosition(_chipRow);
        }, RoutingStrategies.Tunnel);
        var menu = new ContextMenu { PlacementTarget = chip };
        chip.ContextMenu = menu;
        chip.Click += (_, _) =>
        {
            if (setting.Kind == SettingKind.Boolean)
            {
                RequestSetting?.Invoke(setting.DottedKey, Value(setting.DottedKey) == "true" ? "false" : "true", true);
                return;
            }
            Fill(menu, setting);
            menu.Open(chip);
        };
        chip.ContextRequested += (_, _) => Fill(menu, setting);
        return chip;
    }

    /// <summary>What a chip says: its name, its value, why it cannot be changed now, and whether it can.</summary>
    private void Say(Button chip, SettingDescriptor setting, IReadOnlyList<SettingDescriptor> now)
    {
        if (chip.Content is not StackPanel { Children: [TextBlock name, TextBlock value] }) return;
        name.Text = ChipName(setting, now);
        value.Text = ChipValue(setting);
        AutomationProperties.SetName(chip, name.Text + ", " + value.Text);
        TipWhy(chip, setting);
        chip.Opacity = Usable(setting) ? 1 : 0.5;
    }

    /// <summary>A chip's menu: its caption, its choices with the one set ticked (or its number), and unpin.</summary>
    private void Fill(ContextMenu menu, SettingDescriptor setting)
    {
        menu.Items.Clear();
        menu.Items.Add(MenuTitle(setting));
        var usable = Usable(setting);
        if (setting.Kind == SettingKind.Choice && setting.Choices is { } choices)
        {
            var shown = SettingRow.ChoiceShown(choices, setting.DottedKey, Value(setting.DottedKey), setting.Fallback);
            for (var at = 0; at < choices.Count; at++)
            {
                var choice = choices[at];
                var row = MenuRows.Row(choice.Name, false);
                MenuRows.Mark(row, at == shown);
                row.IsEnabled = usable;
                row.Click += (_, _) => RequestSetting?.Invoke(setting.DottedKey, choice.Value, true);
                menu.Items.Add(row);
            }
        }
        else if (setting.Kind == SettingKind.Integer)
        {
            var editor = Number(setting);
            editor.IsEnabled = usable;
            _editors[setting.DottedKey] = editor;
            menu.Items.Add(new MenuItem { Header = editor, StaysOpenOnClick = true });
        }
        menu.Items.Add(new Separator());
        var unpin = new MenuItem { Header = Language.Of("Unpin") };
        unpin.Click += (_, _) => Choose(Chosen().Where(one => one.DottedKey != setting.DottedKey));
        menu.Items.Add(unpin);
    }

    /// <summary>What the add chip offers: the pinned settings with no room on the strip, then every page's settings.</summary>
    private List<Control> ChooseAdditions(IReadOnlyList<SettingDescriptor> room) => AddMenu(room);

    /// <summary>Puts the offers into the add chip's menu; a right-click also offers to unpin what is pinned.</summary>
    private void Append(ContextMenu menu, List<Control> additions, bool unpin, IReadOnlyList<SettingDescriptor> room)
    {
        if (unpin && room.Count > 0)
        {
            var pinned = room.Select(setting =>
            {
                var item = new MenuItem { Header = Told(setting) };
                item.Click += (_, _) => Choose(room.Where(one => one.DottedKey != setting.DottedKey));
                return item;
            }).ToList();
            menu.Items.Add(new MenuItem { Header = Language.Of("Unpin"), ItemsSource = pinned });
            if (additions.Count > 0) menu.Items.Add(new Separator());
        }
        foreach (var item in additions) menu.Items.Add(item);
    }

    /// <summary>The waiting card, while the first reading is under way.</summary>
    private void ShowWaiting()
    {
        if (_empty.Content is null) _empty.Content = new Loader { Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 80, 0, 0) };
        _empty.IsVisible = true;
    }

    /// <summary>The favourites changed elsewhere: the marks follow once the pointer is not on the page.</summary>
    private void StarsChanged() => Dispatcher.UIThread.Post(() =>
    {
        if (IsPointerOver) return;
        _drawn = "";
        Redraw();
    });

    /// <summary>A star was toggled: an open pane that lists that file shows it again.</summary>
    private void StarsFavored(IReadOnlyList<string> starred, IReadOnlyList<string> unstarred) => Dispatcher.UIThread.Post(() =>
    {
        if (_paneOpen && !_paneClosing && _paneRow is { } row && row.Files.Any(file => starred.Contains(file.Path, StringComparer.OrdinalIgnoreCase)))
            Fill(row, _pane.Offset);
    });

    /// <summary>The store's logo never came in time: the drawn face stands, and this game's logo is not waited for again.</summary>
    private void SwapFace() => Dispatcher.UIThread.Post(() =>
    {
        if (_staged is { } run) _logoWaitedOut = run.Game;
        _headWaitsForLogo = false;
        RevealHead(true);
    });

    /// <summary>The store's logo came in: the staged run's head is drawn again with it.</summary>
    private void LogoLanded(PlayEntry run)
    {
        if (_staged is not { } staged || SessionOf(staged) != SessionOf(run)) return;
        Rehead();
        if (_stageBanner is not null) RevealHead(true);
    }

    /// <summary>The cards' height in the stage row, which the banner's fade follows.</summary>
    private void StageCardsTall(double tall) => _stagePictures = tall;

    /// <summary>The control as is, faded in once on screen when what it stands for is new since the last reading.</summary>
    private T Arriving<T>(T control, params string[] keys) where T : Control
    {
        if (_keysNew is not { } fresh || !keys.Any(fresh.Contains)) return control;
        void Attached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            control.AttachedToVisualTree -= Attached;
            fresh.ExceptWith(keys);
            _ = Motion.Arrive(control, 0, default, Arrivals.Fade);
        }
        control.AttachedToVisualTree += Attached;
        return control;
    }
}
