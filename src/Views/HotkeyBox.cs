using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

/// <summary>A box you click, then press the key you want it on.
/// It can be several presses, like AltGr then =.</summary>
public sealed partial class HotkeyBox : Button
{
    public static readonly TimeSpan CopiedFor = TimeSpan.FromMilliseconds(1200);

    // Combinations heard from other apps; touched on the UI thread only.
    private static readonly HashSet<string> Elsewhere = new(StringComparer.OrdinalIgnoreCase);

    private static readonly Thickness FieldPadding = new(4, 1);
    private static readonly Thickness CapPadding = new(4, 2);
    private static readonly IBrush Capturing = Palette.AccentWash;
    private static readonly IBrush CapturingEdge = Palette.Accent;
    private static readonly IBrush InvalidFill = Palette.RedWash;
    private static readonly Cursor Hand = new(StandardCursorType.Hand);

    private bool _capturing;
    private string _value = "";
    private bool _hover;
    private Control? _hint;
    private Button? _clear;        // the x in the box's corner; see ClearMark
    private StackPanel? _caps;
    private Func<string, Task<bool>>? _takes;
    private KeyModifiers _down, _together;
    private long _heldAt;
    private int _offers;

    /// <summary>Asked while capturing for a combination an input device reports.
    /// Leave this unset and nothing is asked.</summary>
    public Func<Task<string>>? PollDevices;

    /// <summary>A key, for a role the desktop takes off you: nothing typed to change,
    /// and down to copying the one command that puts it back.</summary>
    private bool _desktop;
    private string? _command;
    private bool _copied;
    private IDisposable? _uncopy;

    /// <summary>Asked while capturing for a key heard outside the app; a second line
    /// "own" marks a key the app pressed itself.</summary>
    public Func<Task<string>>? PollKeys;

    private DispatcherTimer? _poll;
    private bool _asking;
    private TopLevel? _listening;

    [global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    /// <summary>A box for one hotkey slot. A device's box names keys as typed, may keep the Shift
    /// off plain keys, or takes buttons (alone: without modifiers); explains and takes are asked
    /// about each offer before it is kept.</summary>
    public HotkeyBox(bool namesAsTyped = false, bool shiftKept = false, bool buttons = false, bool buttonsAlone = false,
        Func<string, string?>? explains = null, Func<string, Task<bool>>? takes = null)
    {
        NamesAsTyped = namesAsTyped;
        ShiftKept = shiftKept;
        Buttons = buttons;
        ButtonsAlone = buttonsAlone;
        Explains = explains;
        _takes = takes;
        Cursor = Hand;
        Click += OnPressed;
        LostFocus += OnFocusLost;
        PointerEntered += OnPointerIn;
        PointerExited += OnPointerOut;
        Render();
    }

    public bool IsCapturing => _capturing;
    /// <summary>Asked whether an offer may be taken. Unset, every offer goes through.</summary>
    public Func<string, Task<bool>>? Takes => _takes;
    /// <summary>Spell keys the way a device names them in its screen settings - ";" is
    /// "Semicolon", the digits are "Num 1" - for the boxes that answer for a device.</summary>

    public bool NamesAsTyped { get; }

    /// <summary>Leave the Shift+ off combinations of plain keys, when the device types
    /// what was pressed: the letter's own case says the Shift.</summary>
    public bool ShiftKept { get; }

    public bool Buttons { get; }

    public bool ButtonsAlone { get; }

    /// <summary>Buttons take no modifiers, and show without their "Pad " prefix.</summary>
    private bool ButtonsBare => Buttons || ButtonsAlone;

    /// <summary>Tracks which of the modifier keys are down right now.</summary>
    private void Hold(Key key, bool down)
    {
        var held = key switch
        {
            Key.LeftCtrl or Key.RightCtrl => KeyModifiers.Control,
            Key.LeftAlt or Key.RightAlt => KeyModifiers.Alt,
            Key.LeftShift or Key.RightShift => KeyModifiers.Shift,
            Key.LWin or Key.RWin => KeyModifiers.Meta,
            _ => KeyModifiers.None,
        };
        if (held == KeyModifiers.None) return;
        if (down)
        {
            // A modifier pressed after all were released starts a new chord. Modifiers pressed
            // while others are still held add to it.
            if (_down == KeyModifiers.None) _together = KeyModifiers.None;
            _down |= held;
            _together |= held;
        }
        else _down &= ~held;
        _heldAt = Environment.TickCount64;
    }

    /// <summary>Why an offer can't be taken, if it can't; asked before Takes.</summary>
    public Func<string, string?>? Explains { get; }

    /// <summary>Why the last offer was refused - shown until the key is something else
    /// or the box is cancelled.</summary>
    public string? Explanation { get; private set; }

    /// <summary>The last offer was refused - shown in red.</summary>
    public bool Invalid { get; private set; }

    /// <summary>What is said when an offer is refused without an explanation.</summary>
    public static string InvalidSay => Settings.Language.Of("This key can't be used as a hotkey. Try another one.");

    public event Action<bool>? CapturingChanged;
    public event Action<string>? Committed;

    /// <summary>Whether the role's key belongs to the desktop: it can't be changed here,
    /// and a click copies a command or runs Opens instead.</summary>
    public bool Desktop
    {
        get => _desktop;
        // The default cursor is used only where a click would do nothing: a desktop role with
        // neither a command nor Opens.
        set { _desktop = value; Cursor = value && Opens is null && _command is null ? Cursor.Default : Hand; Render(); }
    }

    /// <summary>What clicking a desktop role does when there is no command to copy.</summary>
    public Action? Opens { get; set; }
    public string? OpensTip { get; set; }

    /// <summary>The command that puts a desktop-run role back; clicking copies it.</summary>

    public string? CopiesCommand
    {
        set
        {
            _command = value;
            Cursor = value is not null || !_desktop || Opens is not null ? Hand : Cursor.Default;
            Render();
        }
    }

    private async void CopyCommand()
    {
        if (_command is not { } command || !await SettingsView.CopyAsync(this, command)) return;
        _copied = true;
        Render();
        // A second copy drops the pending revert, so "Copied" stays for the full CopiedFor after
        // the latest click.
        _uncopy?.Dispose();
        _uncopy = DispatcherTimer.RunOnce(() => { _copied = false; Render(); }, CopiedFor);
    }

    private static IBrush Filled => Palette.Button;
    private static IBrush Edge => Palette.ButtonEdge;

    /// <summary>The theme's hover brush, or the plain button brush.</summary>
    private static IBrush Hovered =>
        Application.Current is { } ap && ap.TryGetResource("ButtonHoverBrush", ap.ActualThemeVariant, out var v) && v is IBrush b
            ? b : Palette.Button;

    private static IBrush InvalidEdge => Palette.RedMark;
    private void Hover(bool over) { _hover = over; Paint(); }

    private void Paint()
    {
        Background = _capturing ? Invalid ? InvalidFill : Capturing
            : _hover ? Hovered : Brushes.Transparent;
        // While not capturing, an empty box gets no edge (its dashes draw one), unless the role
        // belongs to the desktop.
        BorderBrush = _capturing ? Invalid ? InvalidEdge : CapturingEdge
            : _value.Length > 0 || _desktop ? Edge : Brushes.Transparent;
        Opacity = 1;
        if (_hint is not null) _hint.Opacity = _hover ? 1 : 0.7;
        if (_clear is not null) _clear.Opacity = _hover ? 1 : 0;
    }

    /// <summary>
    /// Unlike Commit, setting Value raises no Committed.
    /// </summary>
    public string Value { get => _value; set { _value = value; Render(); } }

    private void BeginCapture()
    {
        if (_capturing) return;
        _capturing = true;
        _down = _together = KeyModifiers.None;
        CapturingChanged?.Invoke(true);
        ListenForDevices(true);
        ListenForMouse(true);
        Render();
    }

    private void EndCapture()
    {
        if (!_capturing) return;
        _capturing = false;
        ListenForDevices(false);
        ListenForMouse(false);
        Explain(null);
        CapturingChanged?.Invoke(false);
        Render();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Ending the capture here stops the poll timer and takes the pointer handler off the top
        // level.
        EndCapture();
        base.OnDetachedFromVisualTree(e);
    }

    private void Explain(string? why, bool invalid = false)
    {
        Explanation = why;
        // Giving a reason always marks the offer as refused.
        Invalid = invalid || why is not null;
        Render();
    }

    private void ListenForMouse(bool listening)
    {
        // The old handler is always removed first, so calling this again never adds a second one.
        _listening?.RemoveHandler(PointerPressedEvent, OnAnyPress);
        _listening = null;
        if (!listening) return;
        // Tunnel, so a click is read before it's anywhere else.
        if (TopLevel.GetTopLevel(this) is { } top)
        {
            _listening = top;
            top.AddHandler(PointerPressedEvent, OnAnyPress, RoutingStrategies.Tunnel);
        }
    }

    private void OnAnyPress(object? sender, PointerPressedEventArgs e)
    {
        if (!_capturing) return;
        var extra = e.GetCurrentPoint(null).Properties.PointerUpdateKind switch
        {
            PointerUpdateKind.MiddleButtonPressed => "Mouse3",
            PointerUpdateKind.XButton1Pressed => "Mouse4",
            PointerUpdateKind.XButton2Pressed => "Mouse5",
            _ => null,
        };
        // Left and right clicks are left alone. A click elsewhere goes on as usual, and losing
        // focus ends the capture.
        if (extra is null) return;
        e.Handled = true;
        Offer((ButtonsBare ? "" : Modifiers(e.KeyModifiers)) + extra);
    }

    /// <summary>
    /// The lookup ignores case, but the modifiers must come in the order Modifiers writes them.
    /// </summary>
    private static readonly Dictionary<string, string> Taken = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Alt+F10"] = "NVIDIA App", ["Alt+Shift+F10"] = "NVIDIA App", ["Alt+F9"] = "NVIDIA App", ["Alt+F1"] = "NVIDIA App",
        ["Alt+Z"] = "NVIDIA App", ["Alt+R"] = "NVIDIA App",
        ["Win+G"] = "Xbox Game Bar", ["Alt+Win+G"] = "Xbox Game Bar", ["Alt+Win+R"] = "Xbox Game Bar", ["Alt+Win+PrintScreen"] = "Xbox Game Bar",
        ["Ctrl+Shift+S"] = "AMD Software", ["Ctrl+Shift+E"] = "AMD Software", ["Ctrl+Shift+I"] = "AMD Software",
        ["F12"] = "Steam", ["Shift+Tab"] = "Steam",
        ["Shift+Oem3"] = "Discord",
    };

    /// <summary>Which known app already uses this combination, if any.</summary>
    public static string? AlsoUsedBy(string combination) =>
        Taken.TryGetValue(combination ?? "", out var who) ? who : null;

    /// <summary>Whether another app on this PC was heard on this combination.</summary>
    public static bool HeldElsewhere(string combination) => Elsewhere.Contains(combination ?? "");

    /// <summary>How tall the clash mark is: as tall as a key cap.</summary>
    public static double ClashTall => CapHeight;

    private static double _capHeight;

    /// <summary>The height the keyboard's caps draw at, measured once and cached.</summary>
    public static double CapHeight
    {
        get
        {
            // Measured on first read and kept for every box. A result of zero or less is measured
            // again on the next read.
            if (_capHeight <= 0)
            {
                var cap = Cap("Ctrl");
                cap.Measure(Size.Infinity);
                _capHeight = cap.DesiredSize.Height;
            }
            return _capHeight;
        }
    }

    /// <summary>How wide the clash mark is beside caps of the given height.</summary>
    public static double ClashWidth(double tall) => Math.Ceiling(ClashInk(tall).Width);

    /// <summary>The mark as it would be drawn when the caps beside it are <paramref name="tall"/>
    /// - the artwork's ink at whatever size fits.</summary>
    private static Size ClashInk(double tall)
    {
        var whole = Icons.InkSize("\uF561", 12);
        // Scaled so the ink's height matches tall. For example, ink 10 high at size 12 with tall
        // 20 gives twice the width. With no ink to measure, the mark is a square.
        return whole.Height <= 0 ? new Size(tall, tall) : whole * (tall / whole.Height);
    }

    /// <summary>A clash mark sized to the caps, fitted again once it is in a tree.</summary>
    public static Border ClashMark()
    {
        var mark = ClashMark(ClashTall);
        mark.AttachedToVisualTree += (_, _) => Fit(mark, CapHeightAt(mark));
        return mark;
    }

    /// <summary>The height caps draw at in the font where the control stands.</summary>
    private static double CapHeightAt(Control at)
    {
        var cap = Cap("Ctrl");
        TextElement.SetFontFamily(cap, TextElement.GetFontFamily(at));
        cap.Measure(Size.Infinity);
        return cap.DesiredSize.Height > 0 ? cap.DesiredSize.Height : CapHeight;
    }

    /// <summary>Sizes the mark's artwork to caps of the given height.</summary>
    private static void Fit(Border mark, double tall)
    {
        if (mark.Child is not TextBlock keys || tall <= 0) return;
        var whole = Icons.InkSize("\uF561", 12);
        var size = whole.Height <= 0 ? 12 : 12 * tall / whole.Height;
        keys.FontSize = Icons.Size("\uF561", size);
        var by = Icons.Room("\uF561", size);
        // Negative margins take away the room the font leaves around the glyph, so the ink meets
        // the mark's edges.
        keys.Margin = new Thickness(-by.Left, -by.Top, -by.Right, -by.Bottom);
        var slack = mark.Width - Icons.InkSize("\uF561", size).Width;
        // Whatever width the mark has beyond the ink is split evenly, centring the artwork. A
        // negative slack is not shifted.
        keys.RenderTransform = new TranslateTransform(Math.Max(0, slack) / 2, 0);
    }

    public static Border ClashMark(double tall)
    {
        var size = Icons.InkSize("\uF561", 12);
        var k = size.Height <= 0 ? 12 : 12 * tall / size.Height;
        var keys = Icons.Ink("\uF561", k, Palette.Accent);
        var by = Icons.Room("\uF561", k);
        keys.Margin = new Thickness(-by.Left, -by.Top, -by.Right, -by.Bottom);
        keys.ClipToBounds = false;
        // Hidden until ShowClash is given a note.
        var mark = new Border
        {
            Width = ClashWidth(tall),
            Height = tall,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Child = keys,
            ClipToBounds = false,
            IsVisible = false,
        };
        mark.Classes.Add("clash");
        return mark;
    }

    /// <summary>The distinct, non-empty notes for a row, one per line, or null.</summary>
    public static string? RowNote(params string?[] notes)
    {
        // Null and empty notes are dropped, and repeats are compared exactly. For example, ("a",
        // null, "a", "b") gives "a\nb".
        var unique = notes.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.Ordinal).ToArray();
        return unique.Length > 0 ? string.Join("\n", unique) : null;
    }

    public static void ShowClash(Border mark, string? note)
    {
        mark.IsVisible = note is not null;
        ToolTip.SetTip(mark, note);
        Avalonia.Automation.AutomationProperties.SetName(mark, note ?? "");
    }

    /// <summary>What to say about these combinations, if anything else holds one: the
    /// known app that uses it, else another app heard on this PC.</summary>
    public static string? ClashNote(params string[] combinations)
    {
        string Keys(string combination) => string.Join("+", combination.Split('+').Select(CapSaid));
        // The first combination with any clash decides the note. A known app is named ahead of one
        // only heard on this PC.
        foreach (var combination in combinations)
        {
            if (AlsoUsedBy(combination) is { } owner)
                return string.Format(System.Globalization.CultureInfo.CurrentCulture, Settings.Language.Of("{1} uses {0} too, so it may be triggered by both apps."), Keys(combination), owner);
            if (HeldElsewhere(combination))
                return string.Format(System.Globalization.CultureInfo.CurrentCulture, Settings.Language.Of("Another app on this PC uses {0} too, so it may be triggered by both apps."), Keys(combination));
        }
        return null;
    }

    private static string Modifiers(KeyModifiers held)
    {
        // The order Ctrl, Alt, Shift, Win has to match how the combinations in Taken are spelled,
        // such as "Alt+Shift+F10" and "Alt+Win+G". Otherwise the lookup misses.
        var s = "";
        if (held.HasFlag(KeyModifiers.Control)) s += "Ctrl+";
        if (held.HasFlag(KeyModifiers.Alt)) s += "Alt+";
        if (held.HasFlag(KeyModifiers.Shift)) s += "Shift+";
        if (held.HasFlag(KeyModifiers.Meta)) s += "Win+";
        return s;
    }

    private void Refuse()
    {
        // A refusal that arrives after the capture has ended doesn't mark the box red.
        if (!_capturing) return;
        Explain(null, true);
    }
    /// <summary>Every interval looked at, to tell a separate device apart from the keyboard
    /// echoing our own hotkey back.</summary>
    private int _polls;

    /// <summary>A key heard at <see cref="_polls"/>, held until it stops changing.</summary>
    private string? _heard;
    private bool _heardOwn;

    /// <summary>The poll at which the held key was heard.</summary>
    private int _heardOn;

    /// <summary>The poll at which a key of this combination was last held down ourselves;
    /// that one is not another app's.</summary>
    private int _ownKeyOn;
    private void ListenForDevices(bool listening)
    {
        // Reset both on start and stop, so nothing heard during one capture carries into the next.
        _polls = 0;
        _heard = null;
        // int.MinValue keeps the "one of ours" test in TakeHeard false until a key is pressed in
        // the box.
        _ownKeyOn = int.MinValue;
        if (!listening || (PollDevices is null && PollKeys is null))
        {
            _poll?.Stop();
            _poll = null;
            return;
        }

        _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        _poll.Tick += async (_, _) => await PollOnceAsync();
        _poll.Start();
    }

    /// <summary>One look at the input devices, and what they say.</summary>
    public async Task PollOnceAsync()
    {
        // One call at a time: a call can outlast the interval.
        if (_asking || !_capturing) return;
        // Set before the first await, so a tick that lands while a call is still pending returns
        // at the guard above.
        _asking = true;
        try
        {
            _polls++;
            var devices = PollDevices is null ? "" : await PollDevices();
            // Capture may have ended during the await, so _capturing is checked again. A device's
            // answer wins, and when there is one the heard key is neither taken nor asked for on
            // this tick.
            if (_capturing && devices.Length > 0) { Offer(devices); return; }
            TakeHeard();
            var keys = PollKeys is null || !_capturing ? "" : await PollKeys();
            if (_capturing && keys.Trim().Length > 0)
            {
                var lines = keys.Split('\n');
                _heard = lines[0].Trim();
                // The first line is the key. Only an exact second line "own" marks it as pressed
                // by the app.
                _heardOwn = lines.Length > 1 && lines[1].Trim() == "own";
                _heardOn = _polls;
            }
        }
        finally { _asking = false; }
    }

    /// <summary>A key is only believed once it has stayed put two intervals running, and
    /// not when it was one of our own presses read back.</summary>
    private void TakeHeard()
    {
        var heard = _heard;
        // Each poll that hears a key stamps _heardOn afresh, so a key is taken only after a whole
        // poll has gone by without a new one. For example, heard on polls 4 and 5 and nothing on
        // 6, it is taken on poll 7.
        if (heard is null || !_capturing || _polls - _heardOn < 2) return;
        _heard = null;
        // A non-modifier key pressed in the box on the poll the key was heard, or the poll before,
        // makes it our own press read back. With heard on 7, a key down on poll 6 or later drops
        // it. _ownKeyOn starts at int.MinValue, so this never holds before a key is pressed.
        if (_ownKeyOn >= _heardOn - 1) return;   // one of ours, read back
        // A key reported with "own" is still offered, but it is not remembered as another app's.
        if (!_heardOwn) Elsewhere.Add(heard);
        Offer(heard);
    }

    /// <summary>Builds what the box shows for its state, and its tip.</summary>
    private void Render()
    {
        // Content is rebuilt from scratch. The old references are dropped so that Paint, Crowd and
        // ArrangeOverride only touch controls now shown.
        _hint = null;
        _clear = null;
        _caps = null;
        _crowded = false;
        if (_capturing)
        {
            Padding = FieldPadding;
            Content = Invalid
                ? Words(Settings.Language.Of("Invalid key"), Palette.Red)
                : Words(Buttons ? Settings.Language.Of("Press a button") : Settings.Language.Of("Press keys"));
        }
        else if (_desktop && _command is not null)
        {
            Padding = FieldPadding;
            Content = new Grid { Children = { CopyWords("\uE5D7", Settings.Language.Of("Copy command"), !_copied), CopyWords("\uE460", Settings.Language.Of("Copied"), _copied) } };
        }
        else if (_desktop && _value.Length == 0)
        {
            Padding = FieldPadding;
            Content = Words(Settings.Language.Of("Not set"));
        }
        else if (_value.Length == 0)
        {
            Padding = new Thickness(0);
            var hint = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            hint.Children.Add(Icons.Ink("\uE00D", 11));
            hint.Children.Add(new TextBlock { Text = Buttons ? Settings.Language.Of("Set a button") : Settings.Language.Of("Set a key"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            _hint = hint;
            Content = new Grid { Children = { Dashes(), hint } };
        }
        else
        {
            Padding = FieldPadding;
            var caps = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            foreach (var part in _value.Split('+', StringSplitOptions.RemoveEmptyEntries))
                // A pad button shows without its "Pad " prefix.
                caps.Children.Add(Cap(ButtonsBare && part.StartsWith("Pad ", StringComparison.Ordinal)
                    ? part[4..] : NamesAsTyped ? AsTheDesktopSays(part) : part));
            _caps = caps;
            _clear = _desktop ? null : ClearMark();
            // The clear mark sits over the caps, at the box's right edge.
            Content = _clear is null ? new Grid { Children = { caps } } : new Grid { Children = { caps, _clear } };
        }
        ToolTip.SetTip(this, _capturing ? Invalid ? Explanation ?? InvalidSay : Settings.Language.Of("Esc cancels, Backspace clears")
            : _desktop ? Opens is not null && _command is null ? OpensTip ?? Settings.Language.Of("Change in system settings") : null
            : _value.Length > 0 ? Spoken(NamesAsTyped ? AsTheDesktopSays(_value) : _value) : null);
        Paint();
    }
    /// <summary>The words a device's settings use for a combination: the logo key is
    /// named the way the desktop names it.</summary>
    public static string AsTheDesktopSays(string combination) =>
        string.Join("+", combination.Split('+').Select(part => part == "Win" ? WinKeySaid : part));

    /// <summary>What the desktop calls the logo key: GNOME says Super, others Meta.</summary>
    public static string WinKeySaid =>
        Settings.HardwareLimits.LinuxDesktop.Split(':').Any(one => one.Trim().Equals("GNOME", StringComparison.OrdinalIgnoreCase))
            ? "Super" : "Meta";

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = base.ArrangeOverride(finalSize);
        if (_caps is not null)
        {
            // The caps draw at their desired size; anything wider is clipped at the pill.
            // Overflow shows by sliding the row to its end.
            var inner = size.Width - Padding.Left - Padding.Right - BorderThickness.Left - BorderThickness.Right;
            // For example, a box 120 wide with 4 padding and a 1 border each side leaves 110
            // inside. Caps 40, 50 and 30 wide plus two gaps of 3 want 126. The row slides left by
            // 16, so its last cap shows.
            var want = _caps.Spacing * Math.Max(0, _caps.Children.Count - 1);
            foreach (Control cap in _caps.Children) want += cap.DesiredSize.Width;
            var over = want - inner;
            _caps.RenderTransform = over > 0 ? new TranslateTransform(-over, 0) : null;
            // Crowded once the caps leave less than the clear mark's 18 beside them.
            Crowd(want > inner - 18);
        }
        return size;
    }

    private static Control Cap(string part)
    {
        var pill = new Border
        {
            Background = Filled,
            BorderBrush = Edge,
            BorderThickness = new Thickness(1, 1, 1, 2),
            CornerRadius = new CornerRadius(5),
            Padding = CapPadding,
            VerticalAlignment = VerticalAlignment.Center,
            Child = CapLabel.Make(CapSaid(part), 11, FontWeight.Normal),
        };
        return pill;
    }

    public static readonly HashSet<string> KeyNames = new(StringComparer.Ordinal)
    {
        "Ctrl", "Shift", "Alt", "Del", "Ins", "Space", "Tab", "Home", "End", "Page Up", "Page Down", "Caps Lock",
    };

    private static readonly Dictionary<string, string> Short = new(StringComparer.Ordinal)
    {
        ["Page Up"] = "PgUp", ["Page Down"] = "PgDn",
    };

    /// <summary>What a key cap is called, shortened the way a keyboard is labelled - and
    /// translated, so a language keeps to its names here as well.</summary>

    public static string CapSaid(string part)
    {
        // Tried in this order: arrows, the names in KeyNames, the short cap names, then the spoken
        // name.
        var was = part switch { "Up" => "↑", "Down" => "↓", "Left" => "←", "Right" => "→", _ => KeyName(part) ?? CapNames.GetValueOrDefault(part) ?? SpokenKey(part) };
        if (!KeyNames.Contains(was)) return was;
        var said = Settings.Language.Of(was, "key");
        // The short form is used only when the language returns the name unchanged. For example,
        // an untranslated "Page Up" shows as "PgUp", while a translation is kept whole.
        return said == was && Short.TryGetValue(was, out var shorter) ? shorter : said;
    }
    /// <summary>
    /// Avalonia's spellings, such as "PageUp" and "Delete", are brought to the KeyNames forms
    /// before the lookup.
    /// </summary>
    private static string? KeyName(string part) => KeyNames.Contains(part = part == "PageUp" ? "Page Up" : part == "PageDown" ? "Page Down" : part == "Delete" ? "Del" : part == "Insert" ? "Ins" : part == "CapsLock" ? "Caps Lock" : part) ? part : null;

    /// <summary>The dashed outline of an empty box.</summary>
    private static Control Dashes() => new Rectangle { Stroke = Edge, StrokeThickness = 1, StrokeDashArray = new AvaloniaList<double> { 4.0, 3.0 }, RadiusX = 6, RadiusY = 6 };

    private Button ClearMark()
    {
        var b = new Button
        {
            Name = "Clear",
            Width = ClearSize, Height = ClearSize, Padding = new Thickness(0), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(4), Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Content = Icons.Ink("\uE6D3", 9)
        };
        ToolTip.SetTip(b, Settings.Language.Of("Clear"));
        Avalonia.Automation.AutomationProperties.SetName(b, Settings.Language.Of("Clear"));
        b.Click += (_, e) => { e.Handled = true; Offer(""); };
        return b;
    }

    /// <summary>The clear mark's size, and its size when the caps crowd it.</summary>
    private const double ClearSize = 18, ClearClose = 14;

    private bool _crowded;

    private void Crowd(bool crowded)
    {
        // Skipped when unchanged, so arranging again doesn't rebuild the mark's layout. Render
        // resets _crowded along with a new _clear.
        if (_clear is null || _crowded == crowded) return;
        _crowded = crowded;
        _clear.Width = _clear.Height = crowded ? ClearClose : ClearSize;
        _clear.VerticalAlignment = crowded ? VerticalAlignment.Top : VerticalAlignment.Center;
        _clear.Margin = crowded ? new Thickness(0, -1, -3, 0) : new Thickness(0);
    }

    private static Control CopyWords(string glyph, string text, bool shown) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Opacity = shown ? 1 : 0,
        Children = { Icons.Ink(glyph, 12), new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center } }
    };

    private static Control Words(string text, IBrush? tone = null)
    {
        var words = new TextBlock
        {
            Text = text, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center,
        };
        if (tone is not null) words.Foreground = tone;
        return words;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!_capturing) { base.OnKeyDown(e); return; }
        // Handled, and base is skipped, so no key pressed while capturing also works the button.
        e.Handled = true;
        Hold(e.Key, true);
        // Recorded so that when the poller hears this same press, TakeHeard knows it as ours.
        if (!IsModifier(e.Key)) _ownKeyOn = _polls;

        if (e.Key == Key.Escape) { EndCapture(); return; }
        if (e.Key == Key.Back || e.Key == Key.Delete) { Offer(""); return; }

        var key = KeyName(e.Key);
        var still = e.KeyModifiers;
        // For example, Shift+1 on a layout that types '!' becomes "!" alone, because the character
        // already carries the Shift. Shift+A stays "Shift+A".
        if (NamesAsTyped && !IsModifier(e.Key))
        {
            // What the active layout puts on the key itself - ';', not the name Avalonia gives
            // the key - so what's shown matches what a device settings screen lists.
            var typed = TypedName(e.Key, ShiftKept ? UnshiftedSymbolOf(e) : SymbolOf(e));
            if (typed is not null)
            {
                key = typed;
                // Where a name stands for a character, the character already says whether
                // Shift was part of it; a letter keeps its Shift.
                if (!ShiftKept && !IsLetter(typed)) still &= ~KeyModifiers.Shift;
            }
        }
        // A lone modifier offers nothing and waits for the main key. A key with no name is
        // refused.
        if (key is null) { if (!IsModifier(e.Key)) Refuse(); return; }
        // Pressing a combination here clears any earlier "heard elsewhere" mark for it, so it
        // isn't flagged against itself.
        Elsewhere.Remove(Modifiers(still) + key);
        Offer(Modifiers(still) + key);
    }

    /// <summary>The name for the printable character on an ordinary key, or null for the
    /// number pad and for what isn't a single printable character.</summary>
    public static string? TypedName(Key key, string? symbol)
    {
        // Null for the number-pad key range, for anything other than one character, and for
        // control characters, space, the characters from DEL through no-break space, and anything
        // past Latin-1.
        var named = (int)key is >= 74 and <= 89 || symbol is not { Length: 1 } || symbol[0] is <= ' ' or >= '\x7f' and < '\xa1' or > '\xff';
        if (named) return null;
        var one = symbol[0];
        // Letters are named in upper case unless the upper case falls outside Latin-1. For
        // example, 'ÿ' uppercases to U+0178, so 'ÿ' is kept as it is.
        if (char.IsLetter(one)) return ((char)(char.ToUpperInvariant(one) > 255 ? one : char.ToUpperInvariant(one))).ToString();
        return one switch
        {
            ';' => "Oem1",
            '=' => "OemPlus",
            ',' => "OemComma",
            '-' => "OemMinus",
            '.' => "OemPeriod",
            '/' => "Oem2",
            '`' => "Oem3",
            '[' => "Oem4",
            '\\' => "Oem5",
            ']' => "Oem6",
            '\'' => "Oem7",
            '<' => "Oem102",
            '+' => "Plus",
            _ => one.ToString(),
        };
    }

    /// <summary>What the pressed key prints, asked of the keyboard layout where the event
    /// carries no symbol.</summary>
    private static string? SymbolOf(KeyEventArgs e)
    {
        var typed = e.KeySymbol;
        return typed is { Length: > 0 } ? typed : Linux.XKeySymbols.Typed(e.PhysicalKey, (e.KeyModifiers & KeyModifiers.Shift) != 0);
    }

    /// <summary>What the key prints on its own, with Shift left out. Where the layout can't
    /// say, the event's symbol - under Shift only when it is a letter.</summary>
    private static string? UnshiftedSymbolOf(KeyEventArgs e)
    {
        var heard = Linux.XKeySymbols.Typed(e.PhysicalKey, false);
        // When the layout can't say and Shift is held, the event's symbol is already shifted, so
        // it is only trusted if it is a letter. Null here makes TypedName give up, and the
        // Avalonia key name is used instead.
        if (heard is null && (e.KeyModifiers & KeyModifiers.Shift) != 0
            && (e.KeySymbol is not { Length: 1 } letter || !char.IsLetter(letter[0])))
            return null;
        return heard ?? e.KeySymbol;
    }

    private static bool IsLetter(string name) => name.Length == 1 && char.IsLetter(name[0]);

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (_capturing) Hold(e.Key, false);
        // Print Screen is taken on its release.
        if (_capturing && e.Key == Key.Snapshot)
        {
            e.Handled = true;
            // Marked as our own press, so the poller's echo of it isn't counted as another app's.
            _ownKeyOn = _polls;
            Elsewhere.Remove(Modifiers(e.KeyModifiers) + "PrintScreen");
            Offer(Modifiers(e.KeyModifiers) + "PrintScreen");
            return;
        }
        base.OnKeyUp(e);
    }

    private static bool IsModifier(Key key) =>
        key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin;

    /// <summary>
    /// async void: the answer from Takes arrives later, on the UI thread, after the caller has
    /// returned.
    /// </summary>
    private async void Offer(string value)
    {
        // Said first, where there is a reason, so the offer never goes further.
        if (value.Length > 0 && Explains?.Invoke(value) is { } why) { _offers++; Explain(why); return; }
        Explain(null);

        // The commit waits for the answer; a later offer makes this one stale.
        var takes = Takes;
        if (takes is null) { Commit(value); return; }
        // Every new offer, including one refused by Explains, bumps _offers. An answer that comes
        // back after a newer offer is then dropped instead of overwriting it.
        var offer = ++_offers;
        bool allowed;
        // A Takes that throws counts as a refusal.
        try { allowed = await takes(value); }
        catch (Exception) { allowed = false; }
        if (offer != _offers) return;
        if (allowed) Commit(value); else Refuse();
    }

    /// <summary>Takes a value without the box having been clicked through - a hotkey moving
    /// into a hole another role freed - and shows it the same way.</summary>
    public void Commit(string value)
    {
        _value = value;
        // Committed is raised while the box is still capturing. CapturingChanged(false) follows
        // from EndCapture.
        Committed?.Invoke(_value);
        if (_capturing) EndCapture(); else Render();
    }

    private void OnPressed(object? sender, RoutedEventArgs e)
    {
        if (_desktop)
        {
            if (_command is not null) { CopyCommand(); return; }
            Opens?.Invoke();
            return;
        }
        BeginCapture();
    }

    private void OnFocusLost(object? sender, FocusChangedEventArgs e) => EndCapture();

    private void OnPointerIn(object? sender, PointerEventArgs e) => Hover(true);

    private void OnPointerOut(object? sender, PointerEventArgs e) => Hover(false);


    /// <summary>The short names caps use for some keys.</summary>
    private static readonly Dictionary<string, string> CapNames = BuildCapNames();

    /// <summary>The short names caps use for some keys, the number pad's among them.</summary>
    private static Dictionary<string, string> BuildCapNames()
    {
        var to = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["PageUp"] = "PgUp", ["PageDown"] = "PgDn", ["Insert"] = "Ins", ["Delete"] = "Del",
            ["NumAdd"] = "Num +", ["NumSubtract"] = "Num -", ["NumMultiply"] = "Num *", ["NumDivide"] = "Num /", ["NumDecimal"] = "Num .",
        };
        // Num0 to Num9 become "Num 0" to "Num 9".
        for (var digit = 0; digit <= 9; digit++) to["Num" + digit] = "Num " + digit;
        return to;
    }
    /// <summary>A combination in the words a user says, not in the ones a settings file
    /// keeps - which write "Oem1" for the semicolon key.</summary>
    public static string Spoken(string combination) =>
        string.Join(",", combination.Split(',').Select(seq => string.Join("+", seq.Split('+', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Select(part => KeyName(part) is { } key && Settings.Language.Of(key, "key") is { } said && said != key ? said : SpokenKey(part)))));

    /// <summary>What the keyboard itself calls a key: mouse buttons in words, punctuation
    /// as the character the layout prints, and a few short names.</summary>
    public static string SpokenKey(string part)
    {
        // Only Mouse3 to Mouse5 match. part[5] is the digit.
        if (part is ['M', 'o', 'u', 's', 'e', >= '3' and <= '5'])
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Settings.Language.Of("Mouse {0}"), part[5]);
        // Avalonia's punctuation keys are spelled with their printed mark.
        if (Punctuation.TryGetValue(part, out var printed))
        {
            // Where the layout prints nothing on the key, or can't be asked, the fixed mark from
            // the table is used.
            var mark = Printed(printed.Vk);
            return mark is null ? printed.Printed : mark;
        }
        return part switch
        {
            "CapsLock" => "Caps Lock",
            "PrintScreen" => "PrtSc", "ScrollLock" => "ScrLk",
            "Plus" => "+",
            _ => part,
        };
    }
    /// <summary>The virtual key and the fallback mark for each punctuation key name.</summary>
    private static readonly Dictionary<string, (uint Vk, string Printed)> Punctuation = new(StringComparer.Ordinal)
    {
        ["Oem1"] = (186, ";"), ["OemPlus"] = (187, "="), ["OemComma"] = (188, ","), ["OemMinus"] = (189, "-"),
        ["OemPeriod"] = (190, "."), ["Oem2"] = (191, "/"), ["Oem3"] = (192, "`"), ["Oem4"] = (219, "["),
        ["Oem5"] = (220, "\\"), ["Oem6"] = (221, "]"), ["Oem7"] = (222, "'"), ["Oem8"] = (223, "Oem8"),
        ["Oem102"] = (226, "\\"),
    };

    /// <summary>The character the current keyboard layout prints on a virtual key, upper
    /// case, or null where there is none or it can't be asked.</summary>
    private static string? Printed(uint vk)
    {
        // Where user32 can't be loaded, the call throws, and null sends the caller to its
        // fallback.
        try
        {
            // Map type 2 asks for the character a virtual key produces. The low word holds the
            // character.
            var c = MapVirtualKey(vk, 2) & 0xFFFF;
            return c == 0 ? null : char.ToUpper((char)c, System.Globalization.CultureInfo.CurrentCulture).ToString();
        }
        catch (Exception) { return null; }
    }

#pragma warning disable CA1416 // supported
    /// <summary>The name a key joins a combination under. Null where it has none these
    /// settings can keep.</summary>

    public static string? KeyName(Key key) => key switch
    {
        >= Key.F1 and <= Key.F24 => "F" + (key - Key.F1 + 1),
        >= Key.A and <= Key.Z => key.ToString(),
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => "Num" + (char)('0' + (key - Key.NumPad0)),
        Key.Add => "NumAdd", Key.Subtract => "NumSubtract", Key.Multiply => "NumMultiply", Key.Divide => "NumDivide", Key.Decimal => "NumDecimal", Key.Up => "Up", Key.Down => "Down", Key.Left => "Left", Key.Right => "Right",
        Key.Insert => "Insert", Key.Home => "Home", Key.End => "End", Key.PageUp => "PageUp", Key.PageDown => "PageDown", Key.Space => "Space",
        Key.Tab => "Tab", Key.Oem1 => "Oem1", Key.OemPlus => "OemPlus", Key.OemComma => "OemComma", Key.OemMinus => "OemMinus", Key.OemPeriod => "OemPeriod", Key.OemQuestion => "Oem2", Key.OemTilde => "Oem3",
        Key.OemOpenBrackets => "Oem4", Key.OemPipe => "Oem5", Key.OemCloseBrackets => "Oem6", Key.OemQuotes => "Oem7", Key.Oem8 => "Oem8", Key.OemBackslash => "Oem102",
        Key.CapsLock => "CapsLock", Key.Snapshot => "PrintScreen", Key.Pause => "Pause", Key.Scroll => "ScrollLock",
        _ => null,
    };
#pragma warning restore CA1416
}
