using System;
using System.Globalization;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// The webcam part's settings as the Editor reads them: toggles, size, corner, flips,
/// border, shape, key and crop, and the portrait placements.
public sealed partial class WebcamChoices
{
    private readonly SettingsModel _model;
    private string _game;

    public WebcamChoices(SettingsModel model) => _model = model;

    /// Follows the settings model's changes while on.
    public void Listen(bool on)
    {
        // Removing the handler before adding it means repeated Listen(true) calls never subscribe
        // twice.
        _model.Changed -= Raise;
        if (on)
            _model.Changed += Raise;
    }
    public event Action Changed;
    private void Raise() => Changed?.Invoke();

    private string Value(string key) => _model.Value("webcam." + key).Trim();

    /// A webcam setting written: while a game is set, its place words go to the
    /// game's own place; everything else goes to the settings file.
    public void Set(string key, string value)
    {
        var game = _game;
        // Only the four unprefixed place words go to the game; portrait-prefixed keys always reach
        // the settings file.
        if (game is not null && key is "corner" or "x" or "y" or "size_percent")
        {
            var spot = Spot;
            var placed = key switch
            {
                "corner" => spot with { Corner = value },
                "x" => spot with { X = Decimal(value) is { } x && x >= 0 ? Math.Min(x, 1) : null },
                "y" => spot with { Y = Decimal(value) is { } y && y >= 0 ? Math.Min(y, 1) : null },
                _ => spot with { SizePercent =
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int size)
                        ? Math.Clamp(size, 10, 50) : spot.SizePercent }
            };
            // The game's place is written and announced before Changed is raised, so listeners
            // read the new place.
            EditorView.WebcamGames.Remember(game, placed);
            EditorView.SayPlacesChanged();
            Raise();
            return;
        }
        _model.Set("webcam." + key, value);
    }

    /// The game whose own webcam place overrides the settings file's, or null for
    /// none; changing it raises Changed.
    public string Game
    {
        get => _game;
        set { if (_game != value) { _game = value; Raise(); } }
    }
    /// The shared places moved: raise for a re-fit.
    public void FollowPlaces() => Raise();

    /// The game's own place while a game is set.
    private WebcamSpot? GameSpot => _game is null
        ? null : EditorView.WebcamGames.For(_game);

    private bool On(string key)
    {
        string word = Value(key).ToLowerInvariant();
        return word is "true" or "yes" or "1" or "on";
    }

    private string Word(string key, string fallback, params string[] known)
    {
        string word = Value(key).ToLowerInvariant();
        return Array.IndexOf(known, word) >= 0 ? word : fallback;
    }

    /// An integer read as an optional sign and ASCII digits: no digits falls back,
    /// and anything past int.MaxValue, a negative included, reads as int.MaxValue.
    private int Whole(string key, int fallback)
    {
        string raw = Value(key);
        int at = 0;
        bool negative = false;
        // A leading sign is consumed only once, and only when it comes first.
        if (at < raw.Length && raw[at] is '+' or '-')
            negative = raw[at++] == '-';
        int digits = at;
        while (at < raw.Length && char.IsAsciiDigit(raw[at])) at++;
        if (at == digits || !uint.TryParse(
                raw.AsSpan(digits, at - digits), NumberStyles.None,
                CultureInfo.InvariantCulture, out uint magnitude))
            return fallback;
        // A negative wraps as two's complement: "-5" becomes 4294967291, over int.MaxValue, so it
        // reads as int.MaxValue.
        uint value = negative && magnitude != 0 ? uint.MaxValue - magnitude + 1 : magnitude;
        return value <= int.MaxValue ? (int)value : int.MaxValue;
    }

    public bool Enabled => On("enabled");
    public string Device => Value("device");

    /// The size percent: the game's place when it has one, else the settings
    /// file's, 10..50.
    public int SizePercent => GameSpot is { } set ? set.SizePercent : SettingsSpot.SizePercent;

    /// The corner: the game's place when it names one, else the settings file's,
    /// "bottom_right" when that is not one of the four corners.
    public string Corner => GameSpot?.Corner ?? SettingsSpot.Corner;

    /// The center X as a share of the frame; null leaves the corner to place it.
    public double? X => GameSpot is { } set ? set.X : SettingsSpot.X;

    /// The center Y as a share of the frame; null leaves the corner to place it.
    public double? Y => GameSpot is { } set ? set.Y : SettingsSpot.Y;

    /// <summary>
    /// Each part of the settings file's place falls back on its own when unreadable.
    /// </summary>
    private WebcamSpot SettingsSpot => new(
        Word("corner", "bottom_right",
            "bottom_right", "bottom_left", "top_right", "top_left"),
        Share("x"), Share("y"),
        Math.Clamp(Whole("size_percent", 25), 10, 50));
    public bool FlipHorizontal => On("flip_horizontal");
    public bool FlipVertical => On("flip_vertical");

    // Rectangle unless the setting names another known shape.
    public string Shape => Word("shape", "rectangle", "rectangle", "rounded", "circle");

    // The border as a share of the short side, up to 10; none by default.
    public int BorderPercent => Math.Min(Whole("border_percent", 0), 10);

    // The rounded corner's radius percent, 1..50.
    public int RadiusPercent => Math.Clamp(Whole("radius_percent", 18), 1, 50);

    /// The rounded shape's radius as a share of the side; zero for the other shapes.
    public double Radius => Shape == "rounded" ? RadiusPercent / 100.0 : 0.0;

    /// The border's color word, white when unset or unreadable.
    public string BorderColor => ColorChooser.ColorWord(Value("border_color")) ?? "#FFFFFF";

    /// The screen key: "none", "green" or "blue"; anything else reads as none.
    public string Key => Word("key", "none", "none", "green", "blue");

    /// How strongly the key counts, 1..100.
    public int KeyStrength => Math.Clamp(Whole("key_strength", 50), 1, 100);

    /// The chroma key the webcam is drawn with, or null when off.
    public Garmeza.Gui.Media.ChromaKey? Screen =>
        Garmeza.Gui.Media.ChromaKey.Of(Key, KeyStrength);

    /// The place as read: the game's when it has one, else the settings file's.
    public WebcamSpot Spot => new(Corner, X, Y, SizePercent);

    /// Whether the portrait, or its blur variant, has its own webcam size set.
    public bool PortraitOwnOn(bool blur) =>
        Whole(OverlayChoices.PortraitWords(blur) + "size_percent", 0) > 0;

    /// The portrait's default place.
    public static WebcamSpot PortraitStart =>
        new WebcamSpot("bottom_right", 0.5, null, 80);

    /// Whether the webcam takes a portrait place: always without blur, under blur
    /// only when the blur has its own.
    public bool PortraitPlacedOn(bool blur) => !blur || PortraitOwnOn(true);

    /// The portrait's own place when it has one, else the default.
    public WebcamSpot PortraitSpotOn(bool blur)
    {
        string prefix = OverlayChoices.PortraitWords(blur);
        // Size zero, which Unmove writes, means no portrait place of its own, so the default
        // applies.
        if (!PortraitOwnOn(blur))
            return PortraitStart;
        return new WebcamSpot(
            Word(prefix + "corner", "bottom_right",
                "bottom_right", "bottom_left", "top_right", "top_left"),
            Share(prefix + "x"), Share(prefix + "y"),
            Math.Clamp(Whole(prefix + "size_percent", 0), 10, 100));
    }

    /// Writes a place's four words, for the wide view or for a portrait one.
    public void SetSpot(WebcamSpot spot, bool portrait = false, bool blur = false)
    {
        string prefix = portrait ? OverlayChoices.PortraitWords(blur) : "";
        Set(prefix + "corner", spot.Corner);
        // An empty word clears the center, leaving the corner to place the webcam.
        Set(prefix + "x", spot.X is { } x ? DecimalWord(x) : "");
        Set(prefix + "y", spot.Y is { } y ? DecimalWord(y) : "");
        Set(prefix + "size_percent", spot.SizePercent.ToString(CultureInfo.InvariantCulture));
    }

    /// 'Reset to bottom right': the place goes back to the default corner.
    public void Unmove(bool portrait, bool blur)
    {
        if (portrait)
        {
            // The portrait's own place cleared: size zero leaves it to the default.
            string prefix = "webcam." + OverlayChoices.PortraitWords(blur);
            // These writes go straight to the model, so a game's place is untouched.
            _model.Set(prefix + "corner", "bottom_right");
            _model.Set(prefix + "x", "");
            _model.Set(prefix + "y", "");
            // Zero makes PortraitOwnOn false, so PortraitSpotOn falls back to PortraitStart.
            _model.Set(prefix + "size_percent", "0");
            return;
        }
        // A game's place is its own: forget it rather than write the settings file.
        if (_game is not null)
        {
            if (EditorView.WebcamGames.Forget(_game))
            {
                EditorView.SayPlacesChanged();
                Raise();
            }
            return;
        }
        // The size is kept; only the position goes back to the corner.
        _model.Set("webcam.corner", "bottom_right");
        _model.Set("webcam.x", "");
        _model.Set("webcam.y", "");
    }

    /// A source crop across 0-1. A value outside the grammar, which is four
    /// comma-separated values with origin plus size inside the frame and a size of
    /// about a fifth at least, reads as the whole frame.
    public Avalonia.Rect Crop
    {
        get
        {
            var parts = Value("crop").Split(',');
            var values = new double[4];
            if (parts.Length != 4)
                return new Avalonia.Rect(0, 0, 1, 1);
            for (int at = 0; at < 4; at++)
            {
                if (Decimal(parts[at]) is not { } word)
                    return new Avalonia.Rect(0, 0, 1, 1);
                values[at] = word;
            }
            // The 1e-4 slack covers DecimalWord's rounding to four places, so a stored crop of 0.2
            // or one ending at 1 still reads back.
            if (values[0] < 0 || values[1] < 0 || values[2] < 0.2 - 1e-4
                || values[3] < 0.2 - 1e-4 || values[0] + values[2] > 1.0001
                || values[1] + values[3] > 1.0001)
                return new Avalonia.Rect(0, 0, 1, 1);
            // The origin is pulled in so origin plus size never passes one once the slack is used.
            double width = Math.Min(values[2], 1), height = Math.Min(values[3], 1);
            return new Avalonia.Rect(
                Math.Min(values[0], 1 - width), Math.Min(values[1], 1 - height), width, height);
        }
    }

    /// A share across 0-1: a negative or unreadable value is null, and anything past
    /// one reads as one.
    private double? Share(string key) =>
        Decimal(Value(key)) is { } word && word >= 0 ? Math.Min(word, 1) : null;

    /// A plain decimal in the invariant culture: an optional leading '-', a decimal
    /// point and an exponent; anything else, or a value that is not finite, is null.
    private static double? Decimal(string text)
    {
        // A trim, then a check for a leading '+', which the number styles would otherwise allow.
        string trimmed = text.Trim();
        // A leading '+' does not read.
        return trimmed.Length > 0 && trimmed[0] != '+'
            && double.TryParse(trimmed,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out double value)
            && double.IsFinite(value) ? value : null;
    }

    /// A share as the settings file reads it back: four places at most, in the
    /// invariant culture.
    public static string DecimalWord(double value) =>
        Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);

    /// The source crop as the settings file stores it: origin and size in frame
    /// shares, comma joined.
    public static string CropWord(Avalonia.Rect crop) =>
        string.Join(",", DecimalWord(crop.X), DecimalWord(crop.Y), DecimalWord(crop.Width),
            DecimalWord(crop.Height));

    /// The border's color as an Avalonia color.
    public Avalonia.Media.Color BorderPaint => Avalonia.Media.Color.Parse(BorderColor);
}
