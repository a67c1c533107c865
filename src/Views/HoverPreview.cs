/*
 * Gives picture and video tiles a hover preview. Attach wires pointer handlers on each tile:
 * resting arms a dwell timer, and when it runs out the preview opens as a popup card or in place,
 * depending on the chosen way. The preview closes once the pointer has been off both the tile and
 * the card for a short moment. Shared static state (the card, the current closer, the tile last
 * entered) lets a new preview first run the previous one's closer. A window-wide move watcher
 * restarts a timer; if the pointer rests and nothing shows, the tile's reporter or the card
 * explains why, in at most ten crash-report lines. LetGoOf closes previews and waits for anything
 * still holding the given files.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Hover a thumbnail and, after a pause that announces its intent, the clip grows beside it
/// and plays. Leaving shuts the player down and takes the surface away.
/// </summary>
public static partial class HoverPreview
{
    private static string? _trouble;
    private static bool _drawnOnLayer;
    private static object? _drawnBy;
    /// <summary>
    /// Set only for tests; when present, OnScreen returns a 1×1 rectangle at this point instead of
    /// measuring the visual.
    /// </summary>
    private static PixelPoint? _displayForTest;
    private static (Control, Point)? _pointer;
    /// <summary>
    /// The card's Tag holds the tile whose preview is on show; a tile's closer clears shared state
    /// only while the Tag is still that tile.
    /// </summary>
    private static Border? _card;
    /// <summary>
    /// While non-null, no preview opens, Unshown reports nothing and the space key does not peek.
    /// </summary>
    private static Pop? _held;
    private static (string Path, Clip Clip)? _showing;
    /// <summary>
    /// The file a preview was left on, its position in seconds and when; TakeAt hands it out once,
    /// within three seconds.
    /// </summary>
    private static (string What, double Secs, DateTime At)? _left;
    private static Action? _playing;
    private static Action<string>? _readyForTest;
    private static Action<string>? _startForTest;
    /// <summary>
    /// The tile the pointer last entered, with a callback that opens its preview without waiting;
    /// PeekKey uses it.
    /// </summary>
    private static (Control Target, Action Peek)? _under;
    private static DateTime _wheeledAt;
    private static bool _watching;
    private static DispatcherTimer? _unshown;
    /// <summary>
    /// True once the first rest check was told "later", so the second check asks with the long
    /// wait.
    /// </summary>
    private static bool _unshownLast;
    private static (TopLevel At, Point Pt)? _restingAt;
    private static bool _watchingRests;
    private static int _saidLines;
    private static (string, DateTime, string)? _dropped;
    private static string? _shut;
    /// <summary>
    /// Closer of the preview now open; comparing it with a tile's own closer tells whether that
    /// tile's preview is the current one.
    /// </summary>
    private static Action? _current;
    /// <summary>
    /// The popup now up; it is put back when its tile closes.
    /// </summary>
    private static Pop? _up;
    private static Button? _insideKey;
    private static bool _latched;

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool GetCursorPos(out ScreenPoint point);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern nint WindowFromPoint(ScreenPoint point);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern int GetClassNameW(nint window, System.Text.StringBuilder name, int most);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    /// <summary>
    /// Any word other than the three listed, null included, falls back to Popup.
    /// </summary>
    public static void Use(string word) => Now = word switch
    {
        "off" => Way.Off,
        "scrub" => Way.Scrub,
        "inside" => Way.Inside,
        _ => Way.Popup,
    };

    /// <summary>
    /// Where the card goes next to the tile: the first side where it fits whole, else the one
    /// that covers the tile least.
    /// </summary>
    public static Rect Beside(Size room, Rect tile, Size card)
    {
        var (w, h) = (card.Width, card.Height);
        // Candidates in order right, left, below, above, each 8 px from the tile and centred on it
        // along the other axis.
        var sides = new[]
        {
            new Point(tile.Right + 8, tile.Center.Y - h / 2),
            new Point(tile.Left - 8 - w, tile.Center.Y - h / 2),
            new Point(tile.Center.X - w / 2, tile.Bottom + 8),
            new Point(tile.Center.X - w / 2, tile.Top - 8 - h),
        };
        // Each candidate is clamped into the room with an 8 px margin before it is judged.
        var held = sides.Select(Held).ToArray();
        for (var i = 0; i < sides.Length; i++)
        {
            // A side fits only if clamping did not move it along its own axis (x for right and
            // left, y for below and above) and it sits inside the margins. Example: room 1000
            // wide, tile 800–950, card 300: right starts at 958, clamps to 692 and is rejected;
            // left starts at 492 and is returned.
            var moved = i < 2 ? Math.Abs(held[i].X - sides[i].X) : Math.Abs(held[i].Y - sides[i].Y);
            if (moved < 0.01 && held[i].X >= 8 && held[i].Right <= room.Width - 8 + 0.01
                && held[i].Y >= 8 && held[i].Bottom <= room.Height - 8 + 0.01)
                return held[i];
        }
        // No side fits, so pick the least tile area covered; areas within 0.5 of each other tie,
        // the smaller clamping shift wins, and an earlier side keeps any remaining tie.
        var best = 0;
        for (var i = 1; i < sides.Length; i++)
        {
            double covers = Covered(held[i]), least = Covered(held[best]);
            if (covers < least - 0.5 || Math.Abs(covers - least) <= 0.5 && Shift(i) < Shift(best) - 0.01)
                best = i;
        }
        return held[best];

        // When the card is wider or taller than the room less 16, the outer Max pins it at 8.
        Rect Held(Point at) => new(
            Math.Max(8, Math.Min(at.X, room.Width - 8 - w)),
            Math.Max(8, Math.Min(at.Y, room.Height - 8 - h)), w, h);

        double Covered(Rect r)
        {
            var over = r.Intersect(tile);
            return over.Width * over.Height;
        }

        // Total distance clamping moved candidate i from where it wanted to be.
        double Shift(int i) => Math.Abs(held[i].X - sides[i].X) + Math.Abs(held[i].Y - sides[i].Y);
    }

    public static bool Sound { get; set; }

    public static event Action? SoundChanged;

    public static string? Hovered { get; private set; }

    private static string? Trouble { set => _trouble = value; }

    public static int LayerFrames { get; private set; }

    public static PixelPoint? DisplayForTest => _displayForTest;

    /// <summary>
    /// Screen rectangle of an area of a visual, from its two corners.
    /// </summary>
    private static PixelRect OnScreen(Visual of, Rect area)
    {
        if (DisplayForTest is { } forced) return new PixelRect(forced, new PixelSize(1, 1));
        return new PixelRect(of.PointToScreen(area.TopLeft), of.PointToScreen(area.BottomRight));
    }

    /// <summary>
    /// One-shot: a matching path (case-insensitive) within three seconds of the leave returns its
    /// seconds and clears the record; anything else returns null.
    /// </summary>
    public static double? TakeAt(string path)
    {
        if (_left is { } left && string.Equals(left.What, path, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - left.At < TimeSpan.FromSeconds(3))
        {
            _left = null;
            return left.Secs;
        }
        return null;
    }

    public static Action<string>? ReadyForTest => _readyForTest;

    public static Action<string>? StartForTest => _startForTest;

    /// <summary>
    /// AddOrUpdate means registering a row again replaces its handler rather than adding a second.
    /// </summary>
    public static void KeepUp(params MenuItem[] rows)
    {
        foreach (var row in rows) Keeps.AddOrUpdate(row, Keep);
    }

    public static void Attach(
        Control target, Panel layer, string path, long version, CancellationToken cancel,
        Action<string>? open = null, Func<IReadOnlyList<string>>? order = null, Album? album = null,
        Hands? hands = null)
    {
        // Files that are neither video nor picture get no scrub and no handlers at all.
        bool video = FileKinds.IsVideo(path), still = FileKinds.IsPicture(path);
        if (!video && !still) return;

        HoverScrub.Attach(target, layer, path, version, cancel);

        target.PointerMoved += OnMoved;

        // Per-tile state shared by the closures below: stop is non-null only while this tile's
        // preview is open, between marks the latest leave, over and onCard track the pointer,
        // quiet lets a key peek open without the pointer, and came and ended hold report text.
        DispatcherTimer? dwell = null;
        State? between = null;
        Action? stop = null;
        var over = false;
        var onCard = false;
        var quiet = false;
        var came = "";
        var ended = "";
        var endedAt = DateTime.MinValue;
        Action? stopThis = null;
        // Closes this tile's preview. The shared state is reset, and the leftover report said,
        // only if the card still belongs to this tile, so a late call cannot close another tile's
        // card.
        stopThis = () =>
        {
            stop?.Invoke();
            dwell?.Stop();
            if (!ReferenceEquals(_card?.Tag, target)) return;
            Say($"{Named(path)}: {ended}" + (endedAt == DateTime.MinValue
                ? " — the player did not respond" : $" after {Ago(endedAt)}"));
            ended = "";
            endedAt = DateTime.MinValue;
            _playing = null;
            _showing = null;
            _card!.Tag = null;
            _up?.Put(back: true);
            _up = null;
            _current = null;
        };

        WatchRests();
        // The reporter Unshown calls when the pointer rests here with nothing shown. Text queued
        // in came wins and is used once; a pending ended note is checked later at background
        // priority and an empty string is returned now.
        Watched.AddOrUpdate(target, longWait =>
        {
            var to = came;
            came = "";
            var over = to.StartsWith("over ") ? to[5..] : "";
            var overNote = over == "" ? "" : $" ({over})";
            if (ended != "")
            {
                _ = Dispatcher.UIThread.InvokeAsync(
                    () =>
                    {
                        if (ended != "" && stop == null)
                        {
                            Say($"{Named(path)}: {ended}{overNote} — the new part's decider lost the hold");
                            ended = "";
                            endedAt = DateTime.MinValue;
                        }
                    },
                    DispatcherPriority.Background);
                return "";
            }
            // With no queued text, the popup's own trouble is asked, joined with what the window's
            // hit test finds under the pointer.
            if (to == "")
                return target.Now() is { } now && _up?.Trouble(longWait) is { } named
                    ? $"{named}; that window's hit test there: {PictureAt(TopLevel.GetTopLevel(target)!, now, out _)}"
                    : "the pointer keeper sent the behind window nothing to say with";
            return to;
        });

        Point? restFrom = null;
        // A move within 4 px of where the dwell was armed restarts a dwell that has stopped.
        target.PointerMoved += (_, _) =>
        {
            if (dwell is { IsEnabled: false } && target.Now() is { } now && Still(restFrom, now)) dwell.Start();
        };

        // Resting on the picture starts the dwell; once it runs out with the pointer still there,
        // the preview opens the way that is chosen. Inside needs a clip that can play.
        dwell = new DispatcherTimer();
        dwell.Tick += (_, _) => Open();
        // Opens the preview if nothing blocks it: already open, cancelled, held, way Off or Scrub,
        // Inside without a playable clip, or the pointer gone unless this is a quiet peek.
        void Open()
        {
            dwell.Stop();
            if (stop != null || cancel.IsCancellationRequested || _held != null || Now is Way.Off or Way.Scrub
                || Now == Way.Inside && !(video && Clips.Available) || !over && !quiet) return;
            // Another picture's preview goes first.
            if (_current != stopThis) _current?.Invoke();
            // Inside and Popup each return a closer, or null when nothing was shown. The popup's
            // card callback runs Leaving when the pointer goes off the card, just as leaving the
            // tile does.
            var close = Now == Way.Inside
                ? Inside(target, layer, path, on => onCard = on)
                : Popup(target, path, version, video && Clips.Available, cancel,
                    on =>
                    {
                        onCard = on;
                        if (!on) Leaving();
                    },
                    open ?? (_ => { }), order ?? (() => [path]), () => stopThis!(), album, null, hands, quiet);
            // A quiet peek opens once; the next open needs the pointer again.
            quiet = false;
            if (close == null) return;
            // stop clears itself before closing, so a call from within close does not run it
            // twice.
            stop = () =>
            {
                stop = null;
                close();
            };
            _current = stopThis;
        }
        // Records where the rest began, so later moves can be judged still, and picks the dwell
        // for the way in use.
        void Arm()
        {
            restFrom = target.Now();
            dwell.Interval = Now == Way.Inside ? InsideDwell : PopupPrepare;
            dwell.Start();
        }
        target.PointerEntered += (_, e) =>
        {
            // Content that scrolled under a resting pointer is not rested on.
            if (CameByPointer(target, e)) Arm();
            // Set on every enter, even one that did not arm, so the space key can still peek this
            // tile.
            _under = (target, () =>
            {
                quiet = true;
                Open();
            });
        };
        target.PointerExited += (_, _) =>
        {
            dwell.Stop();
            if (_under?.Target == target) _under = null;
            Leaving();
        };
        // The pointer left the picture or its card. It may be on its way from one to the other,
        // or to the sound key, so the preview goes only when it has got to neither in a moment.
        void Leaving()
        {
            // Each leave makes a new State; only the timer of the latest leave may close, and only
            // if the pointer is then on neither tile nor card.
            if (stop == null) return;
            var left = between = new State(DateTime.UtcNow);
            DispatcherTimer.RunOnce(() =>
            {
                if (ReferenceEquals(between, left) && !over && !onCard) stopThis!();
            }, Between);
        }

        // Tunnel with handledEventsToo, so wheel steps count even when a scroller marks them
        // handled.
        target.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => _wheeledAt = DateTime.UtcNow,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        target.PointerEntered += (_, _) => over = true;
        target.PointerExited += (_, _) =>
        {
            over = false;
            Say($"{Named(path)}: the pointer left the tile" + (((_card?.Tag) == null) ? "" : ", which was on show"));
        };

        // Any press on the tile, handled or not, closes its preview.
        target.AddHandler(InputElement.PointerPressedEvent, (_, _) => stop?.Invoke(),
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel,
            handledEventsToo: true);

        // Closing the grid's window while the pointer is still inside does not always
        // report an exit.
        target.DetachedFromVisualTree += (_, _) =>
        {
            (stop ?? stopThis)?.Invoke();
        };
    }

    /// <summary>
    /// False with no starting point; otherwise within 4 px on each axis.
    /// </summary>
    private static bool Still(Point? from, Point at) =>
        from is { } was && Math.Abs(at.X - was.X) <= 4 && Math.Abs(at.Y - was.Y) <= 4;

    private static bool Wheeled() => DateTime.UtcNow - _wheeledAt < AfterWheel;

    /// <summary>
    /// An enter counts as coming by pointer unless the wheel turned within AfterWheel or the
    /// pointer sits where the window last saw it move, which means the content scrolled under it.
    /// </summary>
    internal static bool CameByPointer(Control target, PointerEventArgs e) =>
        !Wheeled() && TopLevel.GetTopLevel(target) is { } top && !HeldStill(top, e.GetPosition(top));

    /// <summary>
    /// The class handler is added on first use; until the window has seen a move, no record exists
    /// and the pointer is not held still.
    /// </summary>
    private static bool HeldStill(TopLevel top, Point at)
    {
        if (!_watching)
        {
            _watching = true;
            InputElement.PointerMovedEvent.AddClassHandler<TopLevel>(
                (window, e) => LastMoved.GetOrCreateValue(window).Value = e.GetPosition(window),
                RoutingStrategies.Tunnel, handledEventsToo: true);
        }
        return LastMoved.TryGetValue(top, out var last)
            && Math.Abs(last.Value.X - at.X) < 0.5 && Math.Abs(last.Value.Y - at.Y) < 0.5;
    }

    /// <summary>
    /// Installs window-wide handlers once; they feed the rest timer and the times quoted in
    /// reports.
    /// </summary>
    private static void WatchRests()
    {
        if (_watchingRests) return;
        _watchingRests = true;
        InputElement.PointerMovedEvent.AddClassHandler<TopLevel>((w, e) =>
            {
                _heardMoveAt = DateTime.UtcNow;
                Moved(w, e.GetPosition(w));
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
        WindowBase.IsActiveProperty.Changed.AddClassHandler<Window>((_, c) =>
        {
            if (c.GetNewValue<bool>()) _activatedAt = DateTime.UtcNow;
        });
        Window.WindowStateProperty.Changed.AddClassHandler<Window>((_, c) =>
        {
            if (c.GetOldValue<WindowState>() == WindowState.Minimized) _restoredAt = DateTime.UtcNow;
        });
    }

    /// <summary>
    /// Jitter within 4 px in the same window keeps the rest; a real move restarts the first, short
    /// wait.
    /// </summary>
    private static void Moved(TopLevel top, Point at)
    {
        if (_restingAt is { } last && last.At == top && Still(last.Pt, at)) return;
        _restingAt = (top, at);
        if (_unshown == null)
        {
            _unshown = new DispatcherTimer();
            _unshown.Tick += (_, _) => Unshown();
        }
        _unshown.Stop();
        _unshown.Interval = UnshownFirst;
        _unshownLast = false;
        _unshown.Start();
    }

    private static string Ago(DateTime when) => when == DateTime.MinValue
        ? "before its first picture"
        : FormattableString.Invariant($"{(DateTime.UtcNow - when).TotalSeconds:0.0} s ago");

    /// <summary>
    /// Runs when the pointer has rested. It asks the card when the pointer is over it, else the
    /// tile under it, only in Popup way with nothing held and the window visible and not minimized.
    /// </summary>
    private static void Unshown()
    {
        _unshown?.Stop();
        var longWait = _unshownLast;
        if (_restingAt is not { } resting || Now != Way.Popup || _held != null) return;
        var (top, seen) = resting;
        if (!top.IsVisible || top is Window { WindowState: WindowState.Minimized }) return;
        // The cursor position from PlayRows is preferred when it has one; otherwise the last
        // position seen moving.
        var at = PlayRows.CursorIn(top) ?? seen;
        if (!new Rect(top.Bounds.Size).Contains(at)) return;
        string? said = null;
        string? named = null;
        if (_card is { IsVisible: true } card && top.TranslatePoint(at, card) is { } there
            && new Rect(card.Bounds.Size).Contains(there))
        {
            said = _up?.Trouble(longWait);
        }
        else if (PictureAt(top, at, out named) is { } found && Watched.TryGetValue(found, out var stopper))
        {
            said = stopper(longWait);
            if (said != null && said != "later" && named != null)
                said += $"; the window's hit test there: {named}";
        }
        // "later" asks for a second look; the timer is rearmed for the remainder, so the second
        // check falls UnshownLast after the rest began.
        if (said == "later")
        {
            _unshownLast = true;
            _unshown!.Interval = UnshownLast - UnshownFirst;
            _unshown.Start();
        }
        else if (said is not null) Say($"popup: {said}{WindowSaid(top)}");
    }

    private static string WindowSaid(TopLevel top)
    {
        // Process start time is local, so it is compared with local now.
        var running = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
        return FormattableString.Invariant($"; the window {(top is Window { IsActive: false } ? "behind another" : "in front")} (to the front {Ago(_activatedAt)}, back from the taskbar {Ago(_restoredAt)}, running {running:0} s, heard the pointer move {Ago(_heardMoveAt)}){Screen(top)}");
    }

    private static string Screen(TopLevel? top)
    {
        // Says nothing unless PlayRows has checked the cursor and GetCursorPos succeeds.
        if (!PlayRows.CursorChecked || !GetCursorPos(out var point)) return "";
        var ours = top?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        return $"; under the cursor {Described(WindowFromPoint(point), ours)}, in front {Described(GetForegroundWindow(), ours)}";
    }

    /// <summary>
    /// Names the top-level window that owns a handle: "nothing" for zero, "this window" for ours,
    /// else its class name (up to 64 characters) and the owning process's name.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string Described(IntPtr window, IntPtr ours)
    {
        if (window == 0) return "nothing";
        var top = GetAncestor(window, 2); // GA_ROOT
        if (top == 0) top = window;
        if (top == ours) return "this window";
        var buf = new System.Text.StringBuilder(64);
        GetClassNameW(top, buf, buf.Capacity);
        GetWindowThreadProcessId(top, out var id);
        string who;
        try
        {
            using var proc = Process.GetProcessById((int)id);
            who = id == Environment.ProcessId ? "GARMEZA's own" : proc.ProcessName;
        }
        catch (Exception) { who = "a program gone"; }
        return $"{buf} of {who}";
    }

    /// <summary>
    /// Walks up from the hit-test result to the first watched tile. Failing that, any visible
    /// watched tile in this window whose bounds hold the point, then the tile last entered. hit
    /// names up to four visuals from the walk, and is null when the walk found a tile.
    /// </summary>
    private static Control? PictureAt(TopLevel top, Point at, out string? hit)
    {
        var chain = new List<string>(4);
        var v = top.InputHitTest(at) as Visual;
        while (v != null)
        {
            if (v is Control cn && Watched.TryGetValue(cn, out _)) { hit = null; return cn; }
            if (chain.Count < 4)
                chain.Add(v is Control and { Name: { Length: > 0 } na } ? $"{v.GetType().Name} {na}" : v.GetType().Name);
            v = v.GetVisualParent();
        }
        hit = chain.Count > 0 ? string.Join(" < ", chain) : "nothing";
        foreach (var (h, _) in Watched)
            if (h.IsEffectivelyVisible && TopLevel.GetTopLevel(h) == top && top.TranslatePoint(at, h) is { } hp
                && new Rect(h.Bounds.Size).Contains(hp)) return h;
        return _under?.Target;
    }

    private static string Named(string path) => Path.GetFileName(path);

    /// <summary>
    /// Only while crash reports are collecting trouble, and at most ten lines per process run.
    /// </summary>
    private static void Say(string line)
    {
        if (CrashReports.Trouble == null || _saidLines >= 10) return;
        _saidLines++;
        CrashReports.Say(line, 900);
    }

    public static void PutAway() => _current?.Invoke();

    private static void Hush(Player player)
    {
        player.SetMuted(true);
        player.Pause();
    }

    /// <summary>
    /// Tracks a player still shutting down for a path; the entry removes itself by reference once
    /// the task ends, whatever its outcome.
    /// </summary>
    private static void Closes(string path, Task done)
    {
        lock (ClosingGate) Closing.Add((path, done));
        _ = done.ContinueWith(_ => { lock (ClosingGate) Closing.RemoveAll(one => ReferenceEquals(one.Item2, done)); }, TaskScheduler.Default);
    }

    /// <summary>
    /// Paths are compared by full path, ignoring case; ones that cannot be resolved are dropped.
    /// The open preview closes if it shows a given file, and held players let go. The task ends
    /// when every matching close and scrub release ends, or after three seconds.
    /// </summary>
    public static Task LetGoOf(IReadOnlyCollection<string> paths)
    {
        var them = paths.Select(Full).Where(one => one.Length > 0).ToList();
        if (them.Count == 0) return Task.CompletedTask;
        if (_current != null && (Hovered is { } @is && Mentions(@is)
            || (_up?.Opened.Any(Mentions) ?? false))) PutAway();
        foreach (var (_, held) in LeftUps.Where(one => Mentions(one.Item1)).ToList()) held.LetGo();
        List<Task> die;
        lock (ClosingGate) die = new(Closing.Where(one => Mentions(one.Item1)).Select(one => one.Item2));
        var hands = HoverScrub.LetGoOf(Mentions);
        if (hands is { IsCompleted: false }) die.Add(hands);
        if (die.Count > 0) return Task.WhenAny(Task.WhenAll(die), Task.Delay(TimeSpan.FromSeconds(3)));
        return Task.CompletedTask;

        bool Mentions(string one) => them.Contains(Full(one), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An unresolvable path becomes empty, which LetGoOf filters out.
    /// </summary>
    private static string Full(string path)
    {
        try { return Path.GetFullPath(path); }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Space with no modifiers opens the preview of the tile last entered at once. Tunnel routing
    /// sees the key before focused controls; text boxes keep it.
    /// </summary>
    public static void PeekKey(TopLevel window)
    {
        window.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Handled || e.Key != Key.Space || e.KeyModifiers != 0 || _held != null || _card != null || _under is not { } under
                || window.FocusManager?.GetFocusedElement() is TextBox) return;
            e.Handled = true;
            under.Peek();
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }
}
