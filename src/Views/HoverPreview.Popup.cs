/*
 * Shows a clip's preview in one of two ways: laid over its row, or as a card on the window's
 * overlay layer. Inside stacks a picture, a load sign and a sound key on the row's layer and
 * starts a Clip. The Clip calls First on its first frame, and the returned Back removes every
 * piece again. Popup builds a Pop, keeps it in _up, loads the path and returns the Pop's Close.
 * Silent, Volume, Loudness, Sound and _insideKey are shared by every preview; the Pop wires its
 * timers and pointer handlers in its constructor and pins itself while the editor's menu is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// HoverPreview shows a clip's picture once the cursor has rested on its row or tile: inside
/// the row, or on a card above everything.
/// </summary>
public static partial class HoverPreview
{
    /// <summary>Silent is the switch that keeps a clip's sound muted.</summary>
    public static bool Silent { get; set; }

    /// <summary>
    /// Silent wins over every other setting: with Silent on the level is 0, otherwise it comes from
    /// Loud, so Volume 0.5 gives 0.5.
    /// </summary>
    private static double Level() => Silent ? 0 : Loud();

    /// <summary>
    /// A negative Volume counts as not set and falls through to Loudness. With the defaults of -1
    /// and () =&gt; 1 the level is 1.
    /// </summary>
    private static double Loud() => Volume >= 0 ? Volume : Loudness();

    /// <summary>Volume is the settings volume the sound key shows, 0 to 1, -1 for not set yet.</summary>
    public static double Volume { get; set; } = -1;

    /// <summary>Loudness is the level of the sound the player plays, 0 to 1.</summary>
    public static Func<double> Loudness { get; set; } = () => 1;

    /// <summary>
    /// Starts as Way.Popup and can only be changed from inside HoverPreview.
    /// </summary>
    public static Way Now { get; private set; } = Way.Popup;

    public static string Output { get; set; } = "";

    private static readonly TimeSpan InsideDwell = TimeSpan.FromMilliseconds(350);
    /// <summary>
    /// PopupPrepare is the first rest time a Pop counts, and it is taken off PopupLatest for the
    /// card's latest timer: 2000 - 250 leaves 1750 ms.
    /// </summary>
    private static readonly TimeSpan PopupPrepare = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan PopupSoonest = TimeSpan.FromMilliseconds(1000);
    /// <summary>
    /// OpenFade is the length of the card's opacity transition, so the card fades in over 200 ms
    /// rather than popping up.
    /// </summary>
    private static readonly TimeSpan OpenFade = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan PopupLatest = TimeSpan.FromMilliseconds(2000);
    private static readonly TimeSpan Between = TimeSpan.FromMilliseconds(180);
    /// <summary>
    /// Keys are held weakly, so an entry never keeps a MenuItem alive after its menu is gone.
    /// </summary>
    private static readonly ConditionalWeakTable<MenuItem, object> Keeps = new();
    private static readonly object Keep = new();
    private static readonly TimeSpan AfterWheel = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Each TopLevel gets one boxed Point that can be updated in place; the weak key lets a closed
    /// window be collected together with its entry.
    /// </summary>
    private static readonly ConditionalWeakTable<TopLevel, StrongBox<Point>> LastMoved = new();
    private static readonly ConditionalWeakTable<Control, Func<bool, string>> Watched = new();
    private static readonly TimeSpan UnshownFirst = TimeSpan.FromSeconds(1.3);
    private static readonly TimeSpan UnshownLast = TimeSpan.FromSeconds(3);
    /// <summary>
    /// DateTime.MinValue stands for "never", so any elapsed-time check against these fields comes
    /// out very large until they are first set.
    /// </summary>
    private static DateTime _activatedAt = DateTime.MinValue;
    private static DateTime _restoredAt = DateTime.MinValue;
    private static DateTime _heardMoveAt = DateTime.MinValue;
    private static readonly TimeSpan PutCheck = TimeSpan.FromSeconds(2);
    private static readonly List<(string, Task)> Closing = new();
    private static readonly object ClosingGate = new();
    private static readonly List<(string, LeftUp)> LeftUps = new();
    /// <summary>
    /// FadeAfter is the interval of each Pop's _fade timer, which runs Faded when it ticks.
    /// </summary>
    private static readonly TimeSpan FadeAfter = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Inside puts the picture over the row the cursor is resting on, with a sound key on it.
    /// The returned Action puts the row back.
    /// </summary>
    private static Action Inside(Control target, Panel layer, string path, Action<bool> onKey)
    {
        // The picture starts hidden and ignores hit tests, so pointer events still reach the row;
        // First makes it visible once a frame has arrived.
        var shown = new OverPicture
        {
            IsHitTestVisible = false,
            IsVisible = false,
            Children =
            {
                new Image { Stretch = Stretch.UniformToFill, IsHitTestVisible = false },
            },
        };
        // The Image is taken back out of Children[0] because the Clip draws into it directly.
        var image = (Image)shown.Children[0];
        PlayRows.RoundClip(shown, 4, true);
        // The index Math.Min(1, Count) is 1 when the layer already has children and 0 when it is
        // empty, so the insert stays in range either way.
        layer.Children.Insert(Math.Min(1, layer.Children.Count), shown);
        // Sibling controls with the "match" class are hidden while the picture shows. If the
        // parent is not a Panel, the list is empty and the loops in First and Back do nothing.
        var chips = target.Parent is Panel strip
            ? strip.Children.Where(one => one.Classes.Contains("match")).ToList()
            : [];
        var waiting = Waiting(28);
        PlayRows.RoundClip(waiting, 4, true);
        layer.Children.Insert(Math.Min(1, layer.Children.Count), waiting);
        // The key is sized to the row's height and appended after the other pieces, so it draws
        // above them.
        var key = SoundKey(target.Bounds.Height);
        key.Content = new TextBlock();
        layer.Children.Add(key);
        // Back clears _insideKey only while it still holds this key, so a later Inside's key is
        // left alone.
        _insideKey = key;
        // Bounds are in device-independent units; multiplying the width by RenderScaling asks the
        // Clip for device pixels, so a 300-wide row at 1.5 scale gives 450.
        var scale = TopLevel.GetTopLevel(target)?.RenderScaling ?? 1;
        Clip? clip = null;
        // gone turns First, Typed and a second Back into no-ops once the row has been restored.
        var gone = false;
        // The first frame takes the place of the load sign, and the match chips step aside.
        void First()
        {
            // A first frame can arrive after Back has run; without this guard it would show pieces
            // that were already removed and hide the chips again.
            if (gone) return;
            waiting.IsVisible = false;
            shown.IsVisible = true;
            key.IsVisible = true;
            foreach (var chip in chips) chip.IsVisible = false;
        }
        // The key says whether the clip is heard.
        void Said() => Icons.Dress((TextBlock)key.Content!, Sound ? "\uF109" : "\uF113", key.Width * 0.6);
        // Flips the shared Sound flag, notifies listeners, tells the running clip and redraws the
        // icon. Clicks and the M key both come through here.
        void Toggle()
        {
            Sound = !Sound;
            SoundChanged?.Invoke();
            clip?.Hear(Sound);
            Said();
        }
        void Typed(object? sender, KeyEventArgs e)
        {
            // Only a bare M counts, and only when no one has handled the key and focus is not in a
            // TextBox, so typing an M into a field never toggles the sound.
            if (gone || e.Handled || e.Key != Key.M || e.KeyModifiers != 0
                || TopLevel.GetTopLevel(target)?.FocusManager?.GetFocusedElement() is TextBox) return;
            // Marking the key handled stops it from reaching the focused control after this tunnel
            // handler.
            e.Handled = true;
            Toggle();
        }
        // The TopLevel is captured once, so Back removes Typed from the same window it was added
        // to even if the target is detached by then.
        var top = TopLevel.GetTopLevel(target);
        // The row is put back: the clip stops and every piece laid over it goes.
        void Back()
        {
            if (gone) return;
            // gone is set before Stop. The Clip is also handed Back, so any call back into it
            // during Stop returns at once.
            gone = true;
            clip?.Stop();
            layer.Children.Remove(shown);
            layer.Children.Remove(waiting);
            layer.Children.Remove(key);
            foreach (var chip in chips) chip.IsVisible = true;
            if (_insideKey == key) _insideKey = null;
            top?.RemoveHandler(InputElement.KeyDownEvent, Typed);
        }
        // The Clip gets First for its first frame and Back as its second callback.
        clip = new Clip(path, image, target.Bounds.Width * scale, First, Sound, 0, null, null, false, true, Back);
        // The icon is set before the key can become visible, so it already matches Sound when
        // First shows it.
        Said();
        key.Click += (_, _) => Toggle();
        key.PointerEntered += (_, _) => onKey(true);
        key.PointerExited += (_, _) => onKey(false);
        // Tunnel routing lets Typed see M before the focused element does.
        top?.AddHandler(InputElement.KeyDownEvent, Typed, RoutingStrategies.Tunnel);
        // The caller owns the returned Back and must call it to take the preview down; calling it
        // more than once is harmless.
        return Back;
    }

    /// <summary>SoundKey is the sound key, sized to the row it stands on.</summary>
    private static Button SoundKey(double tall)
    {
        // Rows under 80 get a 20 key, rows under 140 get 24, and taller rows get 28; a 100-high
        // row gets 24 with an 8 margin.
        var side = tall < 80 ? 20 : tall < 140 ? 24 : 28;
        // The key is not focusable, so clicking it leaves keyboard focus where it was; it stays
        // hidden until First runs.
        var key = new Button
        {
            Width = side,
            Height = side,
            Padding = new Thickness(0),
            Margin = new Thickness(tall < 80 ? 4 : 8),
            Focusable = false,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        key.Classes.Add("own-press");
        EditorView.Wash(key, true);
        // The accessible name comes from Language, so screen readers announce the key in the
        // user's language.
        AutomationProperties.SetName(key, Language.Of("Sound"));
        return key;
    }

    /// <summary>RoomOf is the room a card measures itself against, the overlay layer's size.</summary>
    public static Size RoomOf(OverlayLayer overlay)
    {
        // Before layout the overlay's bounds can be 0x0, so a size under 1 in either direction
        // falls back to the window's client size.
        var bounds = ((Visual)overlay).Bounds;
        if (bounds.Width >= 1 && bounds.Height >= 1) return bounds.Size;
        var top = TopLevel.GetTopLevel(overlay);
        // When neither the layer nor the window has a usable size, the small overlay bounds are
        // returned as they are.
        return top != null && top.ClientSize.Width >= 1 && top.ClientSize.Height >= 1
            ? top.ClientSize
            : ((Visual)overlay).Bounds.Size;
    }

    /// <summary>Popup puts the card on the overlay layer, above everything in the window.</summary>
    private static Action? Popup(Control target, string path, long version, bool play, CancellationToken cancel,
        Action<bool> onCard, Action<string> open, Func<IReadOnlyList<string>> order, Action close,
        Album? album = null, Action? dismiss = null, Hands? hands = null, bool soon = false)
    {
        // Without an overlay layer nothing is shown, and the caller gets null instead of a close
        // action.
        var overlay = OverlayLayer.GetOverlayLayer(target);
        if (overlay == null) return null;
        // Each call replaces _up with the new Pop before it starts loading.
        var pop = (HoverPreview._up = new Pop(overlay, target, cancel, onCard, open, order, close, album, dismiss, hands, soon));
        // The caller receives the Pop's Close, not the Pop, as the way to take the card down.
        pop.Load(path, version, play);
        return pop.Close;
    }

    /// <summary>Waiting puts the load sign over the still while its picture is taken.</summary>
    private static Panel Waiting(double side) => new()
    {
        IsHitTestVisible = false,
        Background = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)),
        Children = { new Loader(side) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
    };

    /// <summary>Show puts the thumbnail of the clip on the image and tells whether it was shown.</summary>
    private static async void Show(Image image, string path, long version, int size, CancellationToken cancel,
        Action<bool> done, Func<bool>? wanted = null)
    {
        // shown stays false unless a bitmap arrives, the token is not cancelled and wanted, which
        // defaults to true, still agrees.
        var shown = false;
        try
        {
            var bitmap = await Thumbnails.GetAsync(path, size, version, cancel);
            // wanted is checked after the await because the situation can change while the
            // thumbnail loads.
            if (bitmap != null && !cancel.IsCancellationRequested && (wanted?.Invoke() ?? true))
                shown = Thumbnails.Show(image, Thumbnails.Key(path, size, version), bitmap);
        }
        catch (Exception)
        {
        }
        // Every exception, cancellation included, is swallowed, so done runs exactly once with the
        // outcome; as an async void method, done is the only way its caller learns the result.
        done(shown);
    }

    public sealed class Album
    {
        public string? At { get; set; }
    }

    /// <summary>
    /// Take decides by path whether the menu may open for a clip; Menu and Keys are the editor's
    /// menu and key handler.
    /// </summary>
    public sealed record Hands(ContextMenu Menu, Func<string, bool> Take, Action<KeyEventArgs> Keys);

    private sealed partial class Pop
    {
        private readonly OverlayLayer _overlay;
        private readonly Control _target;
        private readonly CancellationToken _cancel;
        private readonly Action<bool> _onCard;
        private readonly Action<string> _open;
        private readonly Func<IReadOnlyList<string>> _order;
        private readonly Action _close;
        private readonly Album? _album;
        private readonly Action _dismiss;
        private readonly Hands? _hands;
        /// <summary>
        /// _menuUp stops MenuAsked from opening the menu a second time while it is already up.
        /// </summary>
        private bool _menuUp;
        private readonly bool _soon;
        private readonly Border _count;
        private readonly TextBlock _counted = Display.Face(new TextBlock
        {
            FontSize = 13, FontWeight = FontWeight.SemiBold, FontFeatures = HomePieces.Tabular, Foreground = Palette.White,
        }, Display.Kind.Figure);
        /// <summary>
        /// Paths are compared ignoring case, so two spellings of one path share a single entry.
        /// </summary>
        private readonly Dictionary<string, Task<Media.Player>> _ahead = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the fractional wheel delta carried between wheel events.
        /// </summary>
        private double _wheeled;
        private readonly Border _card;
        private readonly Panel _view;
        private readonly Panel _body;
        private Sheet? _sheet;
        private Sheet? _old;
        private int _stepTurn;
        private readonly Panel _waiting = HoverPreview.Waiting(44);
        private readonly Panel _lit = new() { IsHitTestVisible = false, ClipToBounds = true };
        private readonly Stopwatch _rested = Stopwatch.StartNew();
        private TimeSpan _restedBefore = PopupPrepare;
        private double _wide;
        /// <summary>
        /// The card starts at 16:9 until the clip's own shape is known; Opening derives the first
        /// width from it.
        /// </summary>
        private double _aspect = 16.0 / 9;
        private double? _shapeNext;
        private readonly double _scale;
        /// <summary>
        /// ClickedOnce runs when this 260 ms timer ticks.
        /// </summary>
        private readonly DispatcherTimer _single = new() { Interval = TimeSpan.FromMilliseconds(260) };
        private readonly DispatcherTimer _fade = new() { Interval = FadeAfter };
        private Band? _controls;
        private Clip? _clip;
        private string _path = "";
        private long _version;
        private bool _play;
        private bool _ready;
        private bool _put;
        private bool _gone;
        private bool _pinned;
        private bool _dragging;
        private bool _resting;
        private double _zoom = 1;
        private Point _pan;
        private Point? _panFrom;
        private double? _before;
        private DispatcherTimer? _soonest;
        private DispatcherTimer? _latest;
        private PointerPressedEventArgs? _eaten;
        private TopLevel? _keys;
        private bool _appeared;
        private int _underTurn;
        private Clip? _leaving;
        private int _leavingTurn;
        private bool _pinnedOnPicture;
        private Point? _quietAt;
        private string _stillSaid = "";
        private bool _said;
        private Point _anchor;
        private TopLevel? _top;
        private bool _told;

        public Pop(OverlayLayer overlay, Control target, CancellationToken cancel,
            Action<bool> onCard, Action<string> open, Func<IReadOnlyList<string>> order, Action close,
            Album? album = null, Action? dismiss = null, Hands? hands = null, bool soon = false)
        {
            _overlay = overlay; _target = target; _cancel = cancel; _onCard = onCard; _open = open;
            // _dismiss falls back to close, so it is never null when the menu closes after a
            // choice.
            _order = order; _close = close; _album = album; _dismiss = dismiss ?? close; _hands = hands;
            _soon = soon;
            _scale = TopLevel.GetTopLevel(target)?.RenderScaling ?? 1; _single.Tick += ClickedOnce;
            _fade.Tick += Faded;
            _view = new Panel { RenderTransformOrigin = RelativePoint.TopLeft };
            _count = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(185, 0, 0, 0)),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(0, 0, 12, 5), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false,
                IsVisible = false, Opacity = 0,
                Child = _counted,
            };
            // Children draw in order: the view at the bottom, then _lit, the load sign and the
            // counter on top.
            _body = new Panel { Children = { _view, _lit, _waiting, _count } };
            _wide = Opening(_aspect);
            const double Corner = 8;
            var edge = new Border { CornerRadius = new CornerRadius(Corner), BorderThickness = new Thickness(1), IsHitTestVisible = false };
            // A dynamic resource binding lets the edge brush follow theme changes without
            // rebuilding the card.
            edge[!Border.BorderBrushProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ModalEdgeBrush");
            // The card starts at opacity 0, and the transition below fades it in once the opacity
            // is raised.
            _card = new Border
            {
                Width = _wide, Height = Tall(_wide), CornerRadius = new CornerRadius(Corner), ClipToBounds = true,
                BoxShadow = BoxShadows.Parse("0 8 28 0 #66000000"), Opacity = 0, Focusable = true, Cursor = Hand,
                Child = new Panel { Children = { _body, edge } },
            };
            _card[!Border.BackgroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ModalBrush");
            PlayRows.RoundClip(_body, Corner, true);
            _card.Transitions = Motion.On(Visual.OpacityProperty, OpenFade);
            // A soon card waits PeekLatest; any other waits 1750 ms before PutNow runs. The timer
            // starts right away, from construction.
            _latest = new DispatcherTimer { Interval = soon ? PeekLatest : PopupLatest - PopupPrepare };
            _latest.Tick += PutNow;
            _latest.Start();
            _card.PointerEntered += Entered;
            _card.PointerExited += Exited;
            _card.PointerMoved += Moved;
            _card.PointerPressed += Pressed;
            _card.PointerReleased += Released;
            // Wheel deltas add up and each whole notch steps one clip; a positive delta steps back.
            // Touchpad fractions carry over, so 0.4 three times gives 1.2, one step and 0.2 kept.
            // With no steps, the wheel shuts an unpinned card and leaves the event unhandled.
            _card.PointerWheelChanged += Wheeled;
            _card.KeyDown += Keys;
            // The context menu is wired only when the editor supplies Hands, and MenuAsked tunnels
            // so it sees each request first.
            if (hands != null)
            {
                _card.ContextMenu = hands.Menu;
                _card.AddHandler(InputElement.ContextRequestedEvent, MenuAsked, RoutingStrategies.Tunnel);
            }
        }

        /// <summary>MenuAsked opens the editor's menu on this card, the popup pinned while it is up.</summary>
        private void MenuAsked(object? sender, ContextRequestedEventArgs e)
        {
            // With no Hands, or with the menu already up, the request is left unhandled and
            // nothing happens here.
            if (_hands is not { } hands || _menuUp) return;
            // A gone card, or a path that Take refuses, marks the request handled so no menu
            // opens.
            if (_gone || !hands.Take(_path)) { e.Handled = true; return; }
            // Pinning keeps the card up while the menu has the pointer.
            Pin();
            _menuUp = true;
            var menu = hands.Menu;
            var top = TopLevel.GetTopLevel(_overlay);
            var chosen = false;
            var done = false;
            // handledEventsToo records a choice even when the menu item handles its own click.
            menu.AddHandler(MenuItem.ClickEvent, (_, _) => chosen = true, RoutingStrategies.Bubble, handledEventsToo: true);
            // Every request adds a fresh Closed handler. Earlier handlers already have done set,
            // so only the newest one acts.
            menu.Closed += (_, _) =>
            {
                if (done) return;
                done = true;
                _menuUp = false;
                top?.RemoveHandler(InputElement.PointerPressedEvent, Elsewhere);
                if (!_gone)
                {
                    // After a menu choice the card is dismissed; if the menu closes with no
                    // choice, the card leaves and wakes again.
                    if (chosen) _dismiss();
                    else { Leave(); Rouse(); }
                }
            };
            // Elsewhere sees presses anywhere in the window while the menu is up and is removed
            // when the menu closes.
            top?.AddHandler(InputElement.PointerPressedEvent, Elsewhere, RoutingStrategies.Tunnel);
            // Opening is posted at Background priority, so it happens after the current event
            // finishes, and it checks again that the menu was not closed or the card gone in the
            // meantime.
            Dispatcher.UIThread.Post(() => { if (!done && !_gone) menu.Open(_card); }, DispatcherPriority.Background);
        }
    }
}
