using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// The overlay picks the options editor makes. It reads and writes the
/// settings, so the pick is itself a setting and survives closing the editor.
/// `input_overlay.*` holds the shared values; a game's own placement is kept
/// apart and lifted above them.
public sealed class OverlayChoices(SettingsModel model) {
    private readonly IReadOnlyDictionary<string, string>? _own;

    public OverlayChoices(SettingsModel model, IReadOnlyDictionary<string, string>? own) : this(model) {
        _own = own;
    }

    /// Each pick as `key=spelled word;...`, so a profile names the looks it wants
    /// and not the numbers behind them. `keys` narrows it to a table's own few.
    public string Words(IReadOnlyList<string>? keys = null) =>
        string.Join(";", (keys ?? EditKeys).Select(key => $"{key}={Spelled(key)}"));

    private string Spelled(string key) => key switch {
        "look" => Look,
        "color" => Color,
        "background" => Background.ToString(CultureInfo.InvariantCulture),
        "keyboard" => Keyboard,
        "key_shape" => KeyShape,
        "mouse" => Mouse,
        "controller" => Controller,
        "size" => Size,
        "pitch" => Pitch is { } pitch ? Math.Round(pitch, 4).ToString("0.####", CultureInfo.InvariantCulture) : "0",
        "left" => Math.Round(Left, 3).ToString("0.###", CultureInfo.InvariantCulture),
        "bottom" => Math.Round(Bottom, 3).ToString("0.###", CultureInfo.InvariantCulture),
        _ => Value(key)
    };

    /// A profile's pick: one `key=spelled word` per overlay key it names, the
    /// rest left as they are. A pair is cut at its first equals, so an "=" in
    /// its value survives.
    public static Dictionary<string, string> ParseWords(string words) {
        var picked = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in (words ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            var cut = part.IndexOf('=');
            // A part must hold a non-empty key before its first equals sign and name one of
            // EditKeys; anything else is dropped quietly.
            if (cut > 0 && Array.IndexOf(EditKeys, part[..cut]) >= 0) picked[part[..cut]] = part[(cut + 1)..];
        }
        return picked;
    }

    private void Raise() => Changed?.Invoke();

    private string Value(string key) {
        // Order of precedence: the caller's own table, then the open game's placement, then the
        // shared input_overlay value.
        var value = _own is not null && _own.TryGetValue(key, out var ownValue)
            ? ownValue
            : GamesOwn(key) ?? model.Value("input_overlay." + key);
        return value.Trim();
    }

    /// The game whose placement the editor moves, so a game keeps a placement other
    /// games never see. Null addresses the shared overlay.
    public string? Game { set { if (_game != value) { _game = value; Raise(); } } }

    /// The game is already set, and the placement moved with it: only the preview
    /// restates.
    public void FollowPlaces() => Raise();

    /// <summary>
    /// Only placement keys come from a game's own place; an unset pitch reads back as "0", which
    /// Pitch treats as none.
    /// </summary>
    private string? GamesOwn(string key) => key is "left" or "bottom" or "pitch"
        && _game is { } game && EditorView.Places.For(game) is { } place
            ? key switch {
                "left" => place.Left.ToString(CultureInfo.InvariantCulture),
                "bottom" => place.Bottom.ToString(CultureInfo.InvariantCulture),
                _ => (place.Pitch ?? 0).ToString(CultureInfo.InvariantCulture)
            }
            : null;

    private string Word(string key, string fallback, params string[] known) {
        var word = Value(key).ToLowerInvariant();
        // Any word outside the known list, including an empty one, falls back, so a hand-edited
        // setting cannot produce a look the overlay lacks.
        return Array.IndexOf(known, word) < 0 ? fallback : word;
    }

    public bool Enabled => Value("enabled").Equals("true", StringComparison.OrdinalIgnoreCase);
    public string Look => Word("look", "ember", "ember", "outline", "held");
    public string Color => ColorChooser.ColorWord(Value("color")) ?? "#FF6000";
    /// <summary>
    /// Only whole numbers from 0 to 100 count; anything else, such as 150 or text, gives 64.
    /// </summary>
    public int Background => int.TryParse(Value("background"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v is >= 0 and <= 100 ? v : 64;
    public string Size => Word("size", "large", "small", "medium", "large");

    public string Keyboard => Word("keyboard", "wasd", "wasd", "wasd_numbers", "60", "tkl", "full");
    public string KeyShape => Word("key_shape", "auto", "auto", "ansi", "iso");
    /// Which mouse joins the board: none, compact, or full.
    public string Mouse => Word("mouse", "full", "none", "compact", "full");
    public string Controller => Word("controller", "auto", "auto", "xbox", "playstation");

    /// Width and gap as a share of the screen's width, so the size holds across
    /// resolutions and shapes. `left` runs from the screen's left edge, `bottom`
    /// from its bottom edge; `pitch` is the key gap.
    public double Left => Fraction("left", 0.01125);
    public double Bottom => Fraction("bottom", 0.02);
    /// No pitch set: null, so the size's own pitch applies.
    public double? Pitch => double.TryParse(Value("pitch"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 && value <= 1
        ? Math.Clamp(value, 0.005, 0.25) : null;

    private double Fraction(string key, double fallback) =>
        double.TryParse(Value(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value is >= 0 and <= 1
            ? value : fallback;

    /// How much larger the pad's pitch is in a portrait than on the screen.
    public static double PortraitGrowth => 2;
    /// The settings prefix for the portrait's placement, or for its blurred frame.
    public static string PortraitWords(bool blur) => blur ? "portrait_blur_" : "portrait_";
    /// The portrait's own held placement, or none while it is centered.
    public double? PortraitLeftOn(bool blur) => double.TryParse(Value(PortraitWords(blur) + "left"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value is >= 0 and <= 1 ? value : null;
    public double PortraitBottomOn(bool blur) => Fraction(PortraitWords(blur) + "bottom", 0.035);
    /// The portrait's own held pitch, or none.
    public double? PortraitPitchOn(bool blur) => double.TryParse(Value(PortraitWords(blur) + "pitch"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 && value <= 1
        ? Math.Clamp(value, 0.005, 0.25) : null;

    /// A portrait's overlay inside the frame: the pitch grows from the screen's,
    /// kept narrow enough to fit, and the pad centers unless a left is held.
    public (double Left, double Bottom, double Pitch) PortraitPlace(OverlayLook look, double left, double? pitch, double aspect = 0.5625, bool blur = false) {
        var extent = InputOverlay.Extent(look).Width;
        var screen = pitch ?? InputOverlay.Pitch(look, SizeIndex);
        var held = PortraitPitchOn(blur);
        // Without a held pitch the gap doubles the screen's but stays under 0.9 of the frame: with
        // an extent of 20, at most 0.045.
        var gap = held ?? (extent > 0
            ? Math.Min(screen * PortraitGrowth, 0.9 / extent)
            : screen * PortraitGrowth);
        gap = Math.Clamp(gap, 0.005, 0.25);
        var width = extent * gap;
        // The pad centers by default: a width of 0.6 gives left 0.2, and a held left is kept so
        // the pad never passes the right edge.
        return (Math.Clamp(PortraitLeftOn(blur) ?? (1 - width) / 2, 0, Math.Max(0, 1 - width)),
            PortraitBottomOn(blur),
            gap);
    }

    /// Back to the default placement: the portrait's, the open game's own, or
    /// the shared one.
    public void Unmove(bool portrait, bool blur) {
        if (portrait) {
            var words = "input_overlay." + PortraitWords(blur);
            // "auto" is not a number, so PortraitLeftOn reads it as none and the pad centers
            // again.
            model.Set(words + "left", "auto");
            model.Set(words + "bottom", 0.035.ToString(CultureInfo.InvariantCulture));
            model.Set(words + "pitch", "0");
            return;
        }
        // A game's own placement is forgotten, so it falls back to the shared one.
        if (_game is { } game) {
            // Only when the game actually had its own placement is the change announced.
            if (EditorView.Places.Forget(game)) {
                EditorView.SayPlacesChanged();
                Raise();
            }
            return;
        }
        // These match the fallbacks of Left and Bottom, and a pitch of "0" reads as unset.
        model.Set("input_overlay.left", 0.01125.ToString(CultureInfo.InvariantCulture));
        model.Set("input_overlay.bottom", 0.02.ToString(CultureInfo.InvariantCulture));
        model.Set("input_overlay.pitch", "0");
    }

    /// Whether the keyboard here is ISO; `auto` follows this.
    public bool Iso { get; } = InputOverlay.Iso();
    public bool IsoDrawn => KeyShape == "iso" || (KeyShape == "auto" && Iso);
    public bool ShowingPad { get; private set; }

    /// Whether the key shape matters right now: only the ember and outline looks
    /// with a wide board draw the keys it changes.
    public bool ShapeMatters => Look != "held"
        && (Keyboard is "60" or "tkl" or "full");

    public void Set(string key, string value) {
        // A game's move goes to its own placement, not the shared settings.
        if (_game is { } game && key is "left" or "bottom" or "pitch") {
            // Starts from the current effective placement, so moving one axis keeps the other two
            // as they stand now.
            var place = new OverlayPlaces.Place(Left, Bottom, Pitch);
            place = key switch {
                "left" => place with { Left = NumberTest(value) ?? place.Left },
                "bottom" => place with { Bottom = NumberTest(value) ?? place.Bottom },
                _ => place with { Pitch = NumberTest(value) is { } number && number > 0 ? number : null }
            };
            EditorView.Places.Remember(game, place);
            EditorView.SayPlacesChanged();
            Raise();
            return;
        }
        model.Set("input_overlay." + key, value);
    }

    /// Which face the preview draws: the board, or the controller.
    public void Show(bool pad) {
        if (ShowingPad == pad) return;
        ShowingPad = pad;
        Changed?.Invoke();
    }

    public void Pick(string key, string value) {
        // Picking a board or mouse switches the preview to the keyboard; a named controller
        // switches it to the pad, while "auto" leaves it.
        if (key is "keyboard" or "mouse") Show(false);
        else if (key == "controller" && value != "auto") Show(true);
        if (key == "size") {
            // A preset is the size now, so its pitch must not shadow it: one rule
            // for the pick wherever it is made, a profile's and the picker's alike.
            // A game's own pitch goes the same way wherever it sits.
            if (_game is { } game && EditorView.Places.For(game) is { Pitch: not null } own) {
                EditorView.Places.Remember(game, own with { Pitch = null });
                EditorView.SayPlacesChanged();
            }
            // Cleared before Set so that the size pick lands after every pitch that could shadow
            // it.
            model.Set("input_overlay.pitch", "0");
            // Both held portrait frames follow, so neither keeps an old size.
            model.Set("input_overlay.portrait_pitch", "0");
            model.Set("input_overlay.portrait_blur_pitch", "0");
        }
        Set(key, value);
    }

    /// The look these picks spell, each of the named ones overridable by the caller.
    public OverlayLook LookOf(string? look = null, bool? pad = null, string? keyboard = null, string? mouse = null) => new() {
        Look = (look ?? Look) switch { "outline" => 1, "held" => 2, _ => 0 },
        Color = ColorValue,
        Background = Background / 100f,
        Board = BoardOf(keyboard ?? Keyboard),
        Iso = IsoDrawn ? 1 : 0,
        Mouse = (mouse ?? Mouse) switch { "compact" => 1, "none" => 2, _ => 0 },
        Device = (pad ?? ShowingPad) ? Controller == "playstation" ? 2 : 1 : 0
    };

    /// The look's board number for a keyboard word.
    public static int BoardOf(string keyboard) => keyboard switch {
        "wasd_numbers" => 1,
        "60" => 2,
        "tkl" => 3,
        "full" => 4,
        _ => 0
    };

    public int SizeIndex => Size switch {
        "small" => 0,
        "large" => 2,
        _ => 1
    };

    /// What the player draws with.
    public OverlaySettings Settings() {
        var look = LookOf(pad: false);
        // This passes whether the shape is automatic, not whether ISO is drawn; the look built
        // above already carries IsoDrawn.
        var iso = KeyShape == "auto";
        var device = Controller switch { "xbox" => 1, "playstation" => 2, _ => 0 };
        return new OverlaySettings(look, iso, device, SizeIndex, Left, Bottom, Pitch);
    }

    /// What a clip is exported with: its game's placement where one was set, so
    /// the preview agrees with the finished file. Shared otherwise.
    public OverlaySettings SettingsFor(string clip, OverlayPlaces places) {
        var shared = Settings();
        if (places.For(GameOf(clip)) is not { } own) return shared;
        // A game's own left and bottom always replace the shared ones; its pitch only where it has
        // one.
        return shared with { Left = own.Left, Bottom = own.Bottom, Pitch = own.Pitch ?? shared.Pitch };
    }

    /// The game a clip belongs to, named as the overlay sees it.
    public string GameOf(string clip) => OverlayPlaces.GameOf(clip,
        new[] { FileKind.Replay, FileKind.Recording }.Select(kind => FileKinds.FolderFor(model, kind)));

    /// The color as a number, from its `#RRGGBB` text.
    public uint ColorValue => uint.Parse(Color.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// What the editor picks between, so a profile can store exactly these and
    /// nothing else of the overlay's settings.
    public static readonly string[] EditKeys = ["look", "color", "background", "keyboard", "key_shape", "mouse", "controller", "size", "pitch", "left", "bottom"];
    /// The subset a control menu spells: everything the editor picks but the
    /// placement, which a control has no business moving.
    public static readonly string[] LookKeys = ["look", "color", "background", "keyboard", "key_shape", "mouse", "controller"];

    /// A typed number, or none where it is not a finite one.
    internal static double? NumberTest(string word) =>
        double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : null;

    public event Action? Changed;

    private string? _game;
}
