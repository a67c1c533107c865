using System.Globalization;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Language = global::Garmeza.Gui.Settings.Language;

#pragma warning disable CA1715, CA1031
namespace Garmeza.Gui.Views;

/// <summary>The small glyph column at the left of a row; the view builds it from <see cref="Build"/>.</summary>
public static class MatchChip {
    private static readonly IBrush Ground = new SolidColorBrush(Color.FromRgb(16, 16, 16));
    private static readonly IBrush Blank = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));
    private static readonly IBrush Bright = Brushes.White;
    private static readonly IBrush Dim = new SolidColorBrush(Color.FromArgb(185, 255, 255, 255));
    private static readonly IBrush Gold = GameEventText.Five;
    private static readonly IBrush Silver = new SolidColorBrush(Color.FromRgb(200, 206, 214));
    private static readonly IBrush Bronze = new SolidColorBrush(Color.FromRgb(205, 134, 80));
    private static readonly IBrush SilverOnLight = new SolidColorBrush(Color.FromRgb(90, 93, 96));

    /// <param name="under">The page behind the frosted option; a glass strip passes its
    /// wallpaper space so a pick scrolled behind the rest frosts too. Without it the card is a
    /// plain tile.</param>
    public static Border? Build(global::Garmeza.Gui.Settings.MatchSummary match, Func<Visual?>? under = null, params AvaloniaObject[] watched) {
        global::Garmeza.Gui.Settings.MatchPlayer? me = match.Me;
        // A match with no entry for the player has no card at all; callers receive null.
        if (me is null) {
            return null;
        }

        Border picture = new() { Width = 44, Height = 44, CornerRadius = new CornerRadius(4), ClipToBounds = true,
            Background = Blank, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        bool champion = match.League && LeaguePictures.Obtainable(LeaguePictures.Art.Champion, me.Key);
        bool dota = match.Dota && me.Key.Length > 0 && DotaPictures.Obtainable(me.Key, tall: false);
        string hanzi = champion || (dota && me.Champion.Length > 0) ? me.Champion : global::Garmeza.Gui.Settings.PlayHistory.GameName(match.Game);
        // The placeholder is the first character of the champion or hero name, or of the game name
        // when there is no picture of the player's character.
        picture.Child = new TextBlock { Text = hanzi.Length > 0 ? hanzi[..1] : "", FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Bright,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (champion) {
            Fill(picture, LeaguePictures.Ready(LeaguePictures.Art.Champion, me.Key), () => LeaguePictures.LoadAsync(LeaguePictures.Art.Champion, me.Key));
        } else if (dota) {
            Fill(picture, DotaPictures.Ready(me.Key), () => DotaPictures.FaceAsync(me.Key));
        } else {
            // Nothing was stretched into this square and nothing is being fetched: the game's own
            // icon fills it the way a hero's face does, when its shortcut can be found at all.
            Fill(picture, null, () => GameIcon(match.Game), () => { picture.Background = null; picture.ClipToBounds = false; });
        }

        Column column = new() { Icon = picture };
        (string word, IBrush tone) = Ended(match);
        // The result word and the figures get no need number, so the column never drops them.
        Add(word, tone, 12, FontWeight.SemiBold);
        if (word.Length > 0) {
            // This class is how Resay finds the result line again; it is added only when the word
            // is not empty, because Add skips empty text.
            column.Children[^1].Classes.Add("ended");
        }
        if (!match.League) {
            Add(Place(match), Dim, 12, needed: 1);
        }
        if (match.Scored) {
            // The score is dropped before the CS line in League (need 1) and after the place in
            // the other games (need 2).
            Add($"{match.Ours}–{match.Theirs}", Dim, 12, needed: match.League ? 1 : 2);
        }
        string scoreboard = Figures(match, me);
        // A long scoreboard drops to size 10. For example "12/10/15" has eight characters and gets
        // the smaller size, while "3/4/5" stays at 12.
        Add(scoreboard, Bright, scoreboard.Length > 7 ? 10 : 12);
        if (match.League && !match.Arena) {
            Add(string.Format(Language.Numbers, Language.Of("{0} CS"), me.Cs), Dim, size: 12, needed: 2);
        }

        Border chip = new() {
            Classes = { "match" },
            Tag = match.Version,
            Background = Ground,
            BorderBrush = Edge(match),
            BorderThickness = new Thickness(0, 0, 2, 0),
            CornerRadius = new CornerRadius(4, 0, 0, 4),
            Padding = new Thickness(4, 3),
            Width = 58,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = column,
        };
        ToolTip.SetTip(chip, Said(match, me));
        if (under != null) {
            Frosted(chip, under, watched);
        }
        return chip;

        void Add(string text, IBrush colour, double size, FontWeight weight = FontWeight.Normal, int needed = int.MaxValue) {
            if (text.Length == 0) {
                return;
            }
            TextBlock block = Line(size);
            block.Text = text;
            block.Foreground = colour;
            block.FontWeight = weight;
            column.Add(block, needed);
        }
    }

    /// Clips the strip to its shape and sits a frosted copy of the page behind it.
    private static void Frosted(Border chip, Func<Visual?> picture, AvaloniaObject[] watched) {
        Control content = chip.Child!;
        chip.Child = null;
        // The glass has to fill the whole chip, so the padding moves from the chip onto the
        // content.
        content.Margin = chip.Padding;
        chip.Padding = default;
        Frost frost = new(picture!, watched);
        // The clip is 4 pixels wider than the frost, which pushes its right corners out of view.
        // Only the left corners are rounded, the same as the chip's CornerRadius(4, 0, 0, 4).
        frost.SizeChanged += (_, e) => frost.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width + 4, e.NewSize.Height), 4, 4);
        Border tint = new() { Background = Frost.Veil, CornerRadius = chip.CornerRadius, IsHitTestVisible = false };
        chip.Child = new Panel { Children = { frost, tint, content } };
        // What the page shows now is the glass, so the strip itself must not cover it back up.
        chip.Background = Brushes.Transparent;
    }

    /// Restates the card in the current language without rebuilding it, so the picture behind it does not disappear.
    public static void Resay(Border chip, global::Garmeza.Gui.Settings.MatchSummary match) {
        global::Garmeza.Gui.Settings.MatchPlayer? me = match.Me;
        if (me is null) {
            return;
        }
        // Only the result word carries the "ended" class and is restated here. The place, map and
        // figures keep the text they were built with.
        foreach (TextBlock block in chip.GetLogicalDescendants().OfType<TextBlock>().Where(block => block.Classes.Contains("ended"))) {
            block.Text = Ended(match).word;
        }
        ToolTip.SetTip(chip, Said(match, me));
    }

    /// Colours the edge of a card by how it ended - the win or loss tone, grey otherwise.
    public static IBrush Edge(global::Garmeza.Gui.Settings.MatchSummary match)
        => match.Result switch { "win" => GameEventText.Well, "loss" => GameEventText.Ill, _ => Palette.Grey };

    /// The "said" form of a card: every figure written out rather than drawn as glyphs.
    public static string Said(global::Garmeza.Gui.Settings.MatchSummary match, global::Garmeza.Gui.Settings.MatchPlayer me) {
        List<string> parts = [];
        (string word, _) = Ended(match);
        if (word.Length > 0) {
            parts.Add(word);
        }
        parts.Add(Place(match));
        // The name appears in the spoken form only for the games that have characters and when the
        // name is known.
        if ((match.League || match.Heroes) && me.Champion.Length > 0) {
            parts.Add(me.Champion);
        }
        parts.Add(Numbers(match, me));
        return string.Join(" · ", parts);
    }

    /// How the match ended, in words - Victory or Defeat for a game that has sides, the place it finished in for Arena - and the colour that calls it out.
    internal static (string word, IBrush tone) Ended(global::Garmeza.Gui.Settings.MatchSummary match, bool whole = false) {
        IBrush tone = match.Result switch { "win" => GameEventText.Well, "loss" => GameEventText.Ill, "draw" or "remake" => Palette.Grey, _ => Dim };
        // A first/second/third place gets a hue of its own - gold, silver, bronze - rather than
        // the win/loss green/red, which names a result rather than a standing; every place
        // beyond the third takes the loss colour.
        if (match.Arena && match.Place > 0) {
            // Arena places above 0 always get a medal brush: gold, silver and bronze for places 1
            // to 3, and the loss colour after that. The whole form reads "3rd place", the short
            // form "3rd".
            return (whole ? PlaceWord(match.Place) : Ordinal(match.Place), Medal(match.Place) ?? (match.Result.Length > 0 ? tone : Bright));
        }
        return match.Result switch {
            "win" => (Language.Of("Victory"), tone),
            "loss" => (Language.Of("Defeat"), tone),
            "draw" => (Language.Of("Draw"), tone),
            "remake" => (Language.Of("Remake"), tone),
            _ => ("", tone),
        };
    }

    /// Gives a figure drawn for the dark card the brush it should wear on the page: silver turns darker on a light theme
    /// and otherwise goes through the palette; every other brush keeps its own colour.
    internal static IBrush OnPage(IBrush tone) {
        // Silver is recognised by reference, so only the brush from Medal is recoloured; a brush
        // that merely looks alike is not.
        if (ReferenceEquals(tone, Silver) && Application.Current?.ActualThemeVariant == global::Avalonia.Styling.ThemeVariant.Light) {
            return SilverOnLight;
        }
        return ReferenceEquals(tone, Silver) ? Palette.OnGround(tone) : tone;
    }

    /// Whether a brush is the silver of a second place.
    internal static bool IsSilver(IBrush tone) => ReferenceEquals(tone, Silver);

    /// The brush a place's number is drawn in: gold, silver and bronze for the first three, the loss colour for any later place.
    internal static IBrush? Medal(int place) => place switch { 1 => Gold, 2 => Silver, 3 => Bronze, > 3 => GameEventText.Ill, _ => null };

    /// The game's own name for a place, written the way a screen would - "1st" rather than "1".
    internal static string Ordinal(int place) => place switch {
        1 => Language.Of("1st"),
        2 => Language.Of("2nd"),
        3 => Language.Of("3rd"),
        4 => Language.Of("4th"),
        5 => Language.Of("5th"),
        6 => Language.Of("6th"),
        7 => Language.Of("7th"),
        8 => Language.Of("8th"),
        _ => place.ToString(CultureInfo.CurrentCulture),
    };

    internal static string PlaceWord(int place) => place switch {
        1 => Language.Of("1st place"),
        2 => Language.Of("2nd place"),
        3 => Language.Of("3rd place"),
        4 => Language.Of("4th place"),
        5 => Language.Of("5th place"),
        6 => Language.Of("6th place"),
        7 => Language.Of("7th place"),
        8 => Language.Of("8th place"),
        _ => Ordinal(place),
    };

    /// Where the match was played, or for the timed ones how long it lasted rather than repeating "League".
    private static string Place(global::Garmeza.Gui.Settings.MatchSummary match)
        => match.League || match.Heroes ? global::Garmeza.Gui.Views.LibraryView.Clock(match.Length)
        : match.Rocket ? ArenaName(match.Map)
        : MapName(match.Map);

    /// The figures written out: the score where there is one, kills/deaths/assists or goals/assists/saves,
    /// and the CS or last-hit count for the games that keep one.
    private static string Numbers(global::Garmeza.Gui.Settings.MatchSummary match, global::Garmeza.Gui.Settings.MatchPlayer me) {
        List<string> parts = [];
        if (match.Scored) {
            parts.Add($"{match.Ours}–{match.Theirs}");
        }
        parts.Add(Figures(match, me));
        if (match.League && !match.Arena) {
            parts.Add(string.Format(Language.Numbers, Language.Of("{0} CS"), me.Cs));
        }
        else if (match.Heroes) {
            parts.Add(string.Format(Language.Numbers, Language.Of("{0} last hits"), me.Cs));
        }
        return string.Join(" · ", parts);
    }

    /// Kills/deaths/assists for a match that has kills or goals/assists/saves for one that has goals - rendered the same either way so the two games line up.
    internal static string Figures(global::Garmeza.Gui.Settings.MatchSummary match, global::Garmeza.Gui.Settings.MatchPlayer me, string slash = "/") {
        // A negative figure was never read, so it shows as a dash.
        static string Said(int value) => value < 0 ? "-" : value.ToString(CultureInfo.CurrentCulture);

        (int first, int second, int third) = match.Rocket
            ? (me.Goals, me.Assists, me.Saves)
            : (me.Kills, me.Deaths, me.Assists);
        return Said(first) + slash + Said(second) + slash + Said(third);
    }

    /// <summary>
    /// A single penta reads "Penta"; three read "Penta ×3".
    /// </summary>
    internal static string Pentas(int count) => count == 1 ? Language.Of("Penta") : Language.Of("Penta") + " ×" + count;

    /// de_dust2 becomes "Dust II"; every other CS:GO map is its own short name with the game's de_, cs_ or ar_ prefix taken off.
    public static string MapName(string map) {
        if (map.Equals("de_dust2", StringComparison.OrdinalIgnoreCase)) {
            return "Dust II";
        }
        int underscore = map.IndexOf('_');
        // Only the text up to the first underscore is removed as the prefix, and any later
        // underscores become spaces. For example "cs_office" reads "Office".
        string name = (underscore >= 0 ? map[(underscore + 1)..] : map).Replace('_', ' ');
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name);
    }

    /// Drops a trailing "_P", turns underscores into spaces and splits where a lower case letter meets an upper one -
    /// "ChampionsField_P" reads "Champions Field".
    public static string ArenaName(string arena) {
        // The "_P" suffix is matched without regard to case, so "_p" is dropped as well.
        string name = arena.EndsWith("_P", StringComparison.OrdinalIgnoreCase) ? arena[..^2] : arena;
        System.Text.StringBuilder spaced = new(name.Length + 8);
        for (int index = 0; index < name.Length; index++) {
            char letter = name[index];
            if (letter == '_') {
                spaced.Append(' ');
                continue;
            }
            // A space goes in only where a lower-case letter is followed by an upper-case one, so
            // a run of capitals stays together.
            if (index > 0 && char.IsUpper(letter) && char.IsLower(name[index - 1])) {
                spaced.Append(' ');
            }
            spaced.Append(letter);
        }
        // Every word then starts with a capital, also one that began in lower case.
        string[] words = spaced.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int index = 0; index < words.Length; index++) {
            if (char.IsLower(words[index][0])) {
                words[index] = char.ToUpperInvariant(words[index][0]) + words[index][1..];
            }
        }
        return string.Join(' ', words);
    }

    private static TextBlock Line(double size) => new() { FontSize = size, Foreground = Bright, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center };

    /// Puts a picture inside the box behind the hanzi. One that is already there is shown at once; one that has to be loaded leaves the hanzi until it arrives,
    /// and a load that fails or gives null leaves the hanzi for good.
    /// <param name="shown">Called once the picture is up, so a caller can take back what it drew behind the word.</param>
    internal static async void Fill(Border box, Bitmap? now, Func<Task<Bitmap?>> later, Action? shown = null) {
        Bitmap? bitmap = now;
        if (bitmap is null) {
            try {
                bitmap = await later();
            }
            catch (Exception) {
                return;
            }
        }
        if (bitmap is null) {
            return;
        }
        // The load finishes off the UI thread; the picture itself has to be built on it.
        if (Dispatcher.UIThread.CheckAccess()) {
            ShowPicture();
        }
        else {
            Dispatcher.UIThread.Post(ShowPicture);
        }

        void ShowPicture() {
            Image image = new() { Source = bitmap, Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
            box.Child = image;
            // Runs only after the image has replaced the letter, so a caller can drop the backdrop
            // it drew behind it.
            shown?.Invoke();
        }
    }

    /// The game's own icon for a library that names one, or null when it has none worth fetching.
    private static readonly Dictionary<string, Task<Bitmap?>> Icons = new(StringComparer.Ordinal);

    /// <summary>
    /// One task per game id, kept for the life of the process under the lock, so every card of a
    /// game shares a single lookup. An unknown game or one with no Steam id still gets a cached
    /// task whose result is null.
    /// </summary>
    private static Task<Bitmap?> GameIcon(string game) {
        lock (Icons) {
            if (Icons.TryGetValue(game, out Task<Bitmap?>? known)) {
                return known;
            }
            // The catalogue entry names the game's Steam id and program; Steam's install is
            // tried first, then Epic's.
            global::Garmeza.Gui.Settings.ReadableGame? entry = null;
            foreach (global::Garmeza.Gui.Settings.ReadableGame readable in global::Garmeza.Gui.Settings.GameEventCatalog.Games) {
                if (readable.Id == game) {
                    entry = readable;
                    break;
                }
            }
            // The search for the install and the icon load run on the thread pool, so the lock is
            // held only while the task is created.
            Task<Bitmap?> task = entry is null || entry.SteamAppId == 0 ? Task.FromResult<Bitmap?>(null) : Task.Run(async () => {
                string? program = global::Garmeza.Gui.Settings.InstalledGames.SteamProgram(entry.SteamAppId, entry.Program)
                    ?? global::Garmeza.Gui.Settings.InstalledGames.EpicProgram(entry.Program);
                // A program's icon that loads is kept for later; otherwise the one kept
                // before stands in.
                if (program is not null && await AppIcons.LoadAsync(program, 48) is Bitmap found) {
                    AppIcons.KeepFor("match:" + game, program, 48);
                    return found;
                }
                // Falls back to an icon kept from an earlier run when the program cannot be found
                // now or its icon does not load.
                return AppIcons.KeptFor("match:" + game, 48);
            });
            return Icons[game] = task;
        }
    }

    /// <summary>Stacks the picture over the lines and, when the row is too short, leaves out the lines
    /// that are needed least, lowest number first.</summary>
    public sealed class Column : Panel {
        private Control? _icon;
        private readonly Dictionary<Control, int> _needed = new();
        private readonly HashSet<Control> _out = new();

        public Column() {
            VerticalAlignment = VerticalAlignment.Center;
            ClipToBounds = true;
        }

        public Control? Icon {
            set {
                if (_icon != null) {
                    Children.Remove(_icon);
                }
                _icon = value;
                if (value != null) {
                    // The picture is always inserted at index 0, so it stays above the lines
                    // whichever is set first.
                    Children.Insert(0, value);
                }
            }
        }

        public void Add(Control line, int needed) {
            _needed[line] = needed;
            Children.Add(line);
        }

        private double Tall() {
            double icon = _icon?.DesiredSize.Height ?? 0;
            double lines = Children.Where(child => child != _icon && !_out.Contains(child)).Sum(child => child.DesiredSize.Height);
            // The 4 pixel gap below the picture counts only when a picture exists and at least one
            // line is still shown.
            return icon + (lines > 0 && _icon != null ? 4 : 0) + lines;
        }

        protected override Size MeasureOverride(Size availableSize) {
            double width = 0;
            foreach (Control child in Children) {
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                width = Math.Max(width, child.DesiredSize.Width);
            }
            _out.Clear();
            // Lines added without a need number (int.MaxValue) are never dropped. The rest are
            // dropped lowest number first, until the stack fits or nothing is left to drop. With
            // need 1 for the place and need 2 for the CS, the place goes first.
            foreach ((Control line, _) in _needed.Where(one => one.Value != int.MaxValue).OrderBy(one => one.Value)) {
                // The small tolerance keeps rounding in the measured heights from dropping a line
                // that fits.
                if (Tall() <= availableSize.Height + 0.01) {
                    break;
                }
                _out.Add(line);
            }
            return new Size(width, Tall());
        }

        protected override Size ArrangeOverride(Size finalSize) {
            double top = 0;
            bool afterIcon = false;
            foreach (Control child in Children) {
                double height = child.DesiredSize.Height;
                if (_out.Contains(child)) {
                    // A dropped line is still arranged, but far below the panel, and the panel
                    // clips to its bounds, so it is not seen. It keeps its place in Children, so
                    // it can come back on the next measure.
                    child.Arrange(new Rect(0, finalSize.Height + 1000, finalSize.Width, height));
                    continue;
                }
                if (afterIcon) {
                    top += 4;
                    afterIcon = false;
                }
                child.Arrange(new Rect(0, top, finalSize.Width, height));
                top += height;
                // The gap is added before the next child that is shown, so a dropped line never
                // leaves a gap of its own.
                afterIcon = child == _icon;
            }
            return finalSize;
        }
    }
}
