using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using System.Globalization;

namespace Garmeza.Gui.Views;

/// The Captions tab's choices over Settings. One door, so the tab, Settings and
/// the look commands all read and write the same words and agree.
public sealed class CaptionsChoices(SettingsModel model, IReadOnlyDictionary<string, string>? own = null)
{
    // A tab's own words, where given, are read before what is saved.
    private readonly SettingsModel _model = model;
    private readonly IReadOnlyDictionary<string, string>? _own = own;

    /// <summary>
    /// A key found in the tab's own words wins even when its value is empty; only keys it lacks
    /// fall to the saved "captions." value.
    /// </summary>
    private string Value(string key) => _own?.TryGetValue(key, out var value) == true ? value : _model.Value("captions." + key);

    /// The keys this tab edits, and those of them that make up the look.
    public static readonly string[] EditKeys =
        ["look", "font", "size", "scale", "color", "highlight", "words", "left", "bottom", "from", "language", "english"];
    public static readonly string[] LookKeys =
        ["look", "font", "size", "scale", "color", "highlight", "words"];

    /// One key's value as it is shown and asked, where the real part behind a
    /// name is a choice of its own rather than a word kept here.
    public string Get(string key) => key switch
    {
        "look" => Look,
        "font" => Font,
        "size" => Size,
        "scale" => Scale.ToString("0.####", CultureInfo.InvariantCulture),
        "color" => Color,
        "highlight" => Highlight,
        "words" => Words,
        "left" => Left.ToString("0.###", CultureInfo.InvariantCulture),
        "bottom" => Bottom.ToString("0.###", CultureInfo.InvariantCulture),
        _ => Value(key),
    };

    /// The given keys, or every edited one, as key=value pairs joined by ';'.
    public string OwnWords(IEnumerable<string>? keys = null) =>
        string.Join(";", (keys ?? EditKeys).Select(key => key + "=" + Get(key)));

    public static Dictionary<string, string> ParseWords(string? words)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Pairs are split on ';' with entries trimmed and empty ones dropped, so "a=1;;b=2;" gives
        // two pairs.
        foreach (var one in (words ?? "").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var at = one.IndexOf('=');
            // A pair needs a non-empty key before its first '='; "=x" and "x" are skipped, and a
            // later duplicate key replaces an earlier one.
            if (at > 0)
            {
                map[one[..at].Trim()] = one[(at + 1)..].Trim();
            }
        }
        return map;
    }

    public void Set(string key, string value) => _model.Set("captions." + key, value);

    public bool Enabled => Value("enabled").Equals("true", StringComparison.OrdinalIgnoreCase);

    public string Look => Or(Value("look"), "highlight");
    public string Font => Or(Value("font"), "auto");
    public string Size => Or(Value("size"), "medium");
    /// <summary>
    /// Zero is the fallback, and zero means no exact scale, so LookNow keeps the named size.
    /// </summary>
    public double Scale => Number("scale", 0);
    public string Words => Or(Value("words"), "auto");
    public string Color => Hex(Value("color"), "#FFFFFF");
    public string Highlight => Hex(Value("highlight"), "#FF6000");
    public string From => Or(Value("from"), "voice");
    public string Language => Or(Value("language"), "auto");
    /// <summary>
    /// A missing or non-numeric value gives 0.5, and a value outside 0..1 is pulled to the nearest
    /// edge.
    /// </summary>
    public double Left => Math.Clamp(Number("left", 0.5), 0, 1);
    public double Bottom => Math.Clamp(Number("bottom", 0.07), 0, 1);
    /// Where the strip stands in a portrait picture until it is moved.
    public static (double X, double Y) PortraitStart => (0.5, 0.36);

    /// Where the strip stands in a portrait picture: the saved shares, or the
    /// start where none is valid.
    public (double X, double Y) PortraitOn(bool blur)
    {
        // The portrait keys carry the prefix OverlayChoices gives for the blur or plain portrait,
        // so each keeps its own place.
        var x = PortraitShare(OverlayChoices.PortraitWords(blur) + "left");
        var y = PortraitShare(OverlayChoices.PortraitWords(blur) + "bottom");
        // Each share falls back to the portrait start on its own, so a saved x with an "auto" y
        // gives (x, 0.36).
        return (x ?? PortraitStart.X, y ?? PortraitStart.Y);
    }

    /// <summary>
    /// Portrait keys go back to "auto", which fails to parse and so gives the portrait start; the
    /// landscape keys go back to the literal defaults that Left and Bottom fall back to.
    /// </summary>
    public void Unmove(bool portrait, bool blur)
    {
        var place = portrait ? OverlayChoices.PortraitWords(blur) : "";
        Set(place + "left", portrait ? "auto" : "0.5");
        Set(place + "bottom", portrait ? "auto" : "0.07");
    }

    /// <summary>
    /// Only a finite number within 0..1 counts; anything else, "auto" included, is null so the
    /// caller uses the start.
    /// </summary>
    private double? PortraitShare(string key) =>
        double.TryParse(Value(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && x >= 0 && x <= 1
            ? x : null;

    /// Where the strip stands: the saved left and bottom, or the portrait's own
    /// place when the strip shows in one.
    public (double X, double Y) PlaceOn(bool portrait, bool blur) =>
        portrait ? PortraitOn(blur) : (Left, Bottom);

    /// How wide the strip is, as a share of the picture, given where its middle
    /// stands across it.
    public static double WidthAt(double left) => Math.Clamp(2 * Math.Min(left, 1 - left), 0.2, 0.9);

    /// The chosen codes that are offered, or, where none is chosen, the user's
    /// own languages that are.
    public IReadOnlyList<string> Languages
    {
        get
        {
            // Codes that are not offered are dropped and repeats are removed, so "fr, xx, fr"
            // gives ["fr"].
            var asked = Language == "auto"
                ? Array.Empty<string>()
                : Language.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Where(code => Offered.Any(one => one.Code == code)).Distinct().ToArray();
            // Where no chosen code survives, the user's own languages are used, which always holds
            // at least "en".
            return asked.Length == 0 ? WindowsLanguages.Value : asked;
        }
    }

    /// The word the process takes: the codes joined by commas.
    public string LanguagesWord => string.Join(",", Languages);

    /// The codes with one tick flipped, kept in the offered order; it never takes
    /// the last one away, since a choice asks for at least one.
    public static string Ticked(IReadOnlyList<string> languages, string code, bool on)
    {
        var kept = languages.ToList();
        // Removal is refused at one code, so the last tick cannot be cleared.
        if (on && !kept.Contains(code)) kept.Add(code);
        else if (!on && kept.Count > 1) kept.Remove(code);
        // Rebuilt in Offered order rather than click order, so ticking "fr" then "en" gives
        // "en,fr"; codes not offered drop out.
        return string.Join(",", Offered.Select(one => one.Code).Where(kept.Contains));
    }

    /// Sets one key; picking a size drops any exact scale so the size takes effect.
    public void Pick(string key, string value)
    {
        // The scale is cleared first, since any positive scale overrides the named size in
        // LookNow.
        if (key == "size") Set("scale", "0");
        Set(key, value);
    }

    public bool English => Value("english").Equals("true", StringComparison.OrdinalIgnoreCase);

    /// The whole look as the job reads it: the same mapping the chooser and the
    /// command line use, so what is picked here is what is burned.
    public CaptionsLook LookNow()
    {
        // The words map to the numbers the drawing takes, and any unknown word maps to 0; auto for
        // font and words, highlight for look.
        var look = new CaptionsLook
        {
            Look = Look switch { "bar" => 1, "big" => 2, "plain" => 3, _ => 0 },
            Font = Font switch { "inter" => 1, "segoe" => 2, "arial" => 3, "impact" => 4, _ => 0 },
            Words = Words switch { "few" => 1, "some" => 2, "line" => 3, _ => 0 },
            // "0" leaves the size to the choice, else a positive fraction of the
            // picture's height sets it outright.
            Size = (float)(Scale > 0 ? Scale : Size switch { "small" => 0.045, "large" => 0.07, _ => 0.055 }),
            Color = Rgb(Color, 0xFFFFFF),
            Highlight = Rgb(Highlight, 0xFF6000),
        };
        return look;
    }

    /// <summary>
    /// A non-finite parse such as "NaN" or "Infinity" gets the fallback too, so it never reaches
    /// the clamps.
    /// </summary>
    private double Number(string key, double fallback) =>
        double.TryParse(Value(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.IsFinite(x)
            ? x : fallback;

    /// <summary>
    /// Values are lowercased, so "Bar" and "bar" pick the same look.
    /// </summary>
    private static string Or(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToLowerInvariant();

    /// The color as #RRGGBB in upper case, or the fallback where it is not one.
    private static string Hex(string? value, string fallback)
    {
        // A missing key must come back from the model as a string; a null here would throw before
        // the fallback.
        var hex = value.Trim();
        // Only '#' plus six hex digits pass, so "#FFF" or "FF6000" give the fallback.
        return hex.Length == 7 && hex[0] == '#' && uint.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            ? hex.ToUpperInvariant()
            : fallback;
    }

    /// The #RRGGBB color as a number, or the fallback where it is not one.
    private static uint Rgb(string hex, uint fallback) =>
        hex.Length == 7 && hex[0] == '#' && uint.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var color)
            ? color : fallback;

    /// The languages the chooser offers, with the two-letter code the job takes.
    public static IReadOnlyList<(string Code, string Name)> Offered { get; } =
    [
        ("en", "English"), ("es", "Spanish"), ("fr", "French"), ("de", "German"),
        ("it", "Italian"), ("pt", "Portuguese"), ("nl", "Dutch"), ("pl", "Polish"),
        ("tr", "Turkish"), ("ru", "Russian"), ("uk", "Ukrainian"), ("ar", "Arabic"),
        ("hi", "Hindi"), ("zh", "Chinese"), ("ja", "Japanese"), ("ko", "Korean"),
    ];

    /// The user's languages in Windows' own order, then the UI and current
    /// cultures, then English, kept to the offered codes; read once.
    private static readonly Lazy<IReadOnlyList<string>> WindowsLanguages = new(() =>
    {
        var found = new List<string>();
        void One(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return;
            // Only the part before the first '-' counts, so "pt-BR" and "pt-PT" both give "pt",
            // added once.
            var code = tag.Split('-')[0].Trim().ToLowerInvariant();
            if (Offered.Any(one => one.Code == code) && !found.Contains(code)) found.Add(code);
        }
        if (OperatingSystem.IsWindows())
        try
        {
            using var profile = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\International\User Profile");
            if (profile?.GetValue("Languages") is string[] list)
            {
                foreach (var tag in list) One(tag);
            }
        }
        catch (Exception)
        {
            // no registry (elsewhere, or a profile without it) falls to the cultures below
        }
        One(CultureInfo.CurrentUICulture.Name);
        One(CultureInfo.CurrentCulture.Name);
        // English is always added last, so the list is never empty.
        One("en");
        return found;
    });
}
