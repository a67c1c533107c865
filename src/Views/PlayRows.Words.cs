using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>A play's banner: the faces of the games in it, how long they lasted, the day and the clock, and
/// how many plays it is — the standing across the top of each time of day.</summary>
public static partial class PlayRows
{
    static Border Mark(MatchSummary match, double size, string folder = null)
    {
        Color shade = Outcome(match);
        var player = match.Me;
        if (player is not null && (match.League || match.Dota && player.Key.Length > 0))
        {
            var stats = Face(player, size, 4, match.Dota);
            stats.BorderBrush = new SolidColorBrush(shade);
            stats.BorderThickness = new Thickness(0, 0, 0, 3);
            return stats;
        }
        if (match.League)
        {
            var portraits = PlayRows.GamePicture(folder ?? PlayHistory.GameName(match.Game), size);
            portraits.CornerRadius = new CornerRadius(4);
            if (match.Players.Count == 0)
            {
                portraits.BorderBrush = new SolidColorBrush(shade);
                portraits.BorderThickness = new Thickness(0, 0, 0, 3);
            }
            return portraits;
        }
        // a game with no stats service has its mark, at the size of the portrait it stands in for
        var boxImage = PlayRows.GamePicture(folder ?? PlayHistory.GameName(match.Game), size);
        boxImage.CornerRadius = new CornerRadius(4);
        if (match.Result.Length > 0)
        {
            boxImage.BorderBrush = new SolidColorBrush(shade);
            boxImage.BorderThickness = new Thickness(0, 0, 0, 3);
        }
        return boxImage;
    }

    static readonly Color Win = Color.FromRgb(64, 190, 96), Loss = Color.FromRgb(225, 60, 60);
    static readonly Color Run = Color.FromRgb(150, 150, 155);

    /// <summary>Whether a list holds any figures behind a play — the choice between the faces it shows and
    /// the stripe a recording goes by.</summary>
    public static bool HasFaces(IReadOnlyList<MatchSummary> matches)
        => matches.Any(match => match.League || match.Result.Length > 0);

    /// <summary>The record these rows make up — who won the most of them.</summary>
    internal static Color Record(IReadOnlyList<MatchSummary> matches)
    {
        int won = matches.Count(match => PlayRows.Outcome(match) == Win);
        int lost = matches.Count(match => PlayRows.Outcome(match) == Loss);
        return won > lost ? Win : lost > won ? Loss : Run;
    }

    static readonly Color Even = Color.FromRgb(150, 150, 155);
    static readonly IBrush Shade = new SolidColorBrush(Color.FromArgb(185, 0, 0, 0));
    static readonly IBrush Deaths = new SolidColorBrush(Color.FromRgb(240, 122, 114));

    static readonly HashSet<Border> Lit = new();
    static bool _firstPass = true;
    static readonly IBrush RaisedOver = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
    static readonly IBrush RaisedOverEdge = new SolidColorBrush(Color.FromArgb(72, 255, 255, 255));
    static readonly IBrush RaisedOverLight = new SolidColorBrush(Color.FromArgb(22, 0, 0, 0));
    static readonly IBrush RaisedOverLightEdge = new SolidColorBrush(Color.FromArgb(56, 0, 0, 0));
    static readonly ConditionalWeakTable<Control, Action> Unread = new();

    /// <summary>What a game is called — a folder's named on the computer, never the odd code Windows has
    /// for it.</summary>
    public static string GameTitle(string game)
    {
        if (game.Length == 0)
        {
            return Language.Of("Other files");
        }
        if (game == "Monitor")
        {
            return Language.Of("Display");
        }
        return Names.TryGetValue(game, out var name) ? name : game;
    }

    // Names already looked up — a game that answers nothing gets asked again only once the installed
    // games have changed.
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, int> Unnamed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Asks each game of these, those not yet named, what they're called — whether any name
    /// changed comes back.</summary>
    public static async Task<bool> LearnNames(IEnumerable<string> games)
    {
        bool changed = false;
        int stores = InstalledGames.Changes;
        foreach (var game in games.Where(game => game.Length > 0 && game != "Monitor"
                                                 && !Names.ContainsKey(game)
                                                 && (!Unnamed.TryGetValue(game, out int stored) || stored != stores))
                                  .Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            string title;
            try
            {
                title = (await LibraryView.GameOf(game))?.Item2 ?? "";
            }
            catch (Exception)
            {
                title = "";
            }
            if (title.Trim().Length == 0)
            {
                // the store offers no names at all — asking again would only answer the same, so the count
                // moving on from this is what gets another try
                Unnamed[game] = stores;
                continue;
            }
            Names[game] = title.Trim();
            changed |= Names[game] != game;
        }
        return changed;
    }

    /// <summary>What a play was — the matches it holds, beside the files they kept.</summary>
    public static string What(PlayEntry row, bool counting = true)
    {
        var matches = row.AllMatches.ToList();
        if (matches.Count > 0 && counting)
        {
            var parts = new List<string> { Counted(matches.Count, "1 match", "{0} matches") };
            var won = matches.Count(match => match.Result == "win");
            if (matches.Any(match => match.Result.Length > 0))
            {
                parts.Add(Counted(won, "1 won", "{0} won"));
            }
            if (row.Files.Count > 0)
            {
                parts.Add(Counted(row.Files.Count, "1 file", "{0} files"));
            }
            return string.Join(", ", parts);
        }
        return Kinds(row.Files);
    }

    /// <summary>What one file is, as a key names it: its sort and its clock, with its day when asked.</summary>
    public static string What(SavedFile file, bool dated)
        => Language.Of(Noun(file.Kind)) + " " + (dated ? Day(file.Written) + " " : "") + Clock(file.Written);

    /// <summary>What these files are, counted by sort — a play's, or one match's.</summary>
    public static string Kinds(IEnumerable<SavedFile> files)
    {
        var parts = new List<string>();
        var all = files.ToList();
        foreach (var kind in FileKinds.All)
        {
            int count = all.Count(file => file.Kind == kind);
            if (count == 0)
            {
                continue;
            }
            parts.Add(kind switch
            {
                FileKind.Recording => Counted(count, "1 recording", "{0} recordings"),
                FileKind.Screenshot => Counted(count, "1 screenshot", "{0} screenshots"),
                _ => Counted(count, "1 replay", "{0} replays"),
            });
        }
        return string.Join(", ", parts);
    }

    /// <summary>A count the language marks down its own way — the signs between.</summary>
    public static string Counted(long count, string one, string many)
        => string.Format(CultureInfo.CurrentCulture, Language.Count(count, one, many), count);

    /// <summary>One file's name for its sort — what an opening of it is called after.</summary>
    public static string Noun(FileKind kind)
        => kind switch
        {
            FileKind.Recording => "Recording",
            FileKind.Screenshot => "Screenshot",
            _ => "Replay",
        };

    /// <summary>A clock — when a play started.</summary>
    public static string Clock(DateTime when) => when.ToString("HH:mm", Language.Formatting);

    /// <summary>What a play's opening line reads — the game, what was played, the game's own label on it,
    /// and the clock.</summary>
    public static string Spoken(PlayEntry row)
    {
        var match = row.Match;
        if (match is null)
        {
            return What(row);
        }
        var parts = new List<string>();
        var verdict = MatchChip.Ended(match).Item1;
        parts.Add(verdict is { Length: > 0 } ? verdict : Language.Of("Match"));
        if (match.Me is { } player)
        {
            if ((match.League || match.Heroes) && player.Champion.Length > 0)
            {
                parts.Add(player.Champion);
            }
            parts.Add(MatchChip.Figures(match, player));
        }
        string mode = MatchPanel.LeagueMode(match) ?? (match.Deadlock ? MatchPanel.CardMode(match, false)
                      : match.Map.Length > 0 ? match.Rocket ? MatchChip.ArenaName(match.Map)
                                                            : MatchChip.MapName(match.Map) : null);
        if (mode is { Length: > 0 })
        {
            parts.Add(mode);
        }
        parts.Add(Clock(When(row)));
        return string.Join(", ", parts);
    }

    /// <summary>When a play is held — the match it is, so a game that went till midnight counts to the day
    /// it started rather than the day it happened to be going when it was swept up.</summary>
    public static DateTime When(PlayEntry row)
    {
        var match = row.Match;
        return match is null || match.StartedMs == 0 && match.SeenMs == 0
            ? row.Start
            : PlayHistory.Local(match.StartedMs != 0 ? match.StartedMs : match.SeenMs);
    }

    /// <summary>What a day is called — Today, Yesterday, the name of it for the week just gone, or the date
    /// for anything older; a turn of the year that isn't the one going puts that year on the end.</summary>
    public static string Day(DateTime when, DateTime? now = null, bool dateOnly = false, bool shortMonth = false)
    {
        var today = (now ?? DateTime.Now).Date;
        var day = when.Date;
        // the rows without the minute on them read the month in the shortest form it has
        if (shortMonth)
        {
            return Language.Day(day, day.Year != today.Year);
        }
        if (day == today)
        {
            return Language.Of("Today");
        }
        if (day == today.AddDays(-1))
        {
            return Language.Of("Yesterday");
        }
        if (day > today.AddDays(-7) && day < today)
        {
            return Weekday(day);
        }
        return Language.DateLine(day, !dateOnly, day.Year != today.Year);
    }

    /// <summary>A day's name with its first letter upper-cased, in the display language's own "dddd".</summary>
    public static string Weekday(DateTime day)
    {
        var culture = Language.Formatting;
        string name = day.ToString("dddd", culture);
        return name.Length > 0 ? culture.TextInfo.ToUpper(name[0]) + name[1..] : name;
    }

    /// <summary>A line of text whose neighbours on the row stay on one line of it.</summary>
    static TextBlock Words(string text, double size, FontWeight weight, IBrush brush = null, Display.Kind? kind = null)
    {
        var line = kind is { } letters && Display.Capitals(letters)
            ? new CapsText()
            : new TextBlock();
        line.Text = text;
        line.FontSize = size;
        line.FontWeight = weight;
        line.TextTrimming = TextTrimming.CharacterEllipsis;
        if (kind is { } face)
        {
            Display.Face(line, face);
        }
        if (brush is not null)
        {
            line.Foreground = brush;
        }
        return line;
    }

    /// <summary>A line of muted text the way the list's own are.</summary>
    public static TextBlock Small(string text)
        => new()
        {
            Text = text,
            FontSize = 12,
            Opacity = .62,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

    /// <summary>Lines stacked in a column of a fixed width.</summary>
    static StackPanel Column(double width, params Control[] lines)
    {
        var column = new StackPanel
        {
            Width = width,
            Spacing = 1
        };
        foreach (var line in lines)
        {
            column.Children.Add(line);
        }
        return column;
    }

    /// <summary>A copy of a screenshot softened at its edges — the backdrop a vertical one's given the
    /// width of, the shot cut to that width lying across it unharmed at the middle. A bitmap's already
    /// decoded to where it's shown, so this is a matter of blurring what's there: the frame doesn't
    /// waver while the blur's being drawn, where blurring the decoding from disk would.</summary>
    public static Bitmap Blurred(Bitmap picture, double across, double tall)
    {
        const double inThumb = 160;
        // the band kept in proportion, so a square one's a square, whatever shape it started from
        int band = (int)Math.Max(8, Math.Round(inThumb * tall / across));
        // how soft, in proportion to what is across it
        double radius = Math.Clamp(Math.Round(40 * inThumb / across), 3, 16);
        var wash = new Border
        {
            Width = inThumb,
            Height = band,
            ClipToBounds = true,
            Child = new Image
            {
                Source = picture,
                Stretch = Stretch.UniformToFill,
                Margin = new Thickness(-radius * 2),
                Effect = new BlurEffect { Radius = radius }
            }
        };
        wash.Measure(new Size(inThumb, band));
        wash.Arrange(new Rect(0, 0, inThumb, band));
        var washed = new RenderTargetBitmap(new PixelSize((int)inThumb, band));
        washed.Render(wash);
        return washed;
    }

    /// <summary>Shows a line's whole text as its tip whenever the line is cut short.</summary>
    public static void TipWhenCut(TextBlock block, string text)
        => block.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty)
            {
                ToolTip.SetTip(block, block.TextLayout.TextLines.Any(line => line.HasCollapsed) ? text : null);
            }
        };

    /// <summary>Every midnight there is — one watcher, looking every thirty seconds, steps the library over
    /// to the day it turned to, so a list that is left open all night moves on from TODAY.</summary>
    static event Action DayTurned;
    static DateTime _today = DateTime.Today;

    public static void EveryMidnight(Action act)
    {
        DayTurned += act;
        if (_dayWatch is not null)
        {
            return;
        }
        _dayWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _dayWatch.Tick += (_, _) =>
        {
            var today = DateTime.Today;
            if (today == _today)
            {
                return;
            }
            _today = today;
            DayTurned?.Invoke();
        };
        _dayWatch.Start();
    }

    /// <summary>The glint of a hover over a control — white's too sharp on a light theme.</summary>
    static readonly IBrush Glint = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255));
    static readonly IBrush GlintLight = new SolidColorBrush(Color.FromArgb(14, 0, 0, 0));

    public static IBrush GlintOn(Control control)
        => control.ActualThemeVariant == ThemeVariant.Light ? GlintLight : Glint;

    /// <summary>Clips a control to rounded corners as its size changes — only the top ones when the
    /// bottom is left out — for a face or a screenshot that would come up past the corners of its box.</summary>
    public static void RoundClip(Control layer, double radius, bool bottom = true)
        => layer.SizeChanged += (_, size) =>
            layer.Clip = new RectangleGeometry(new Rect(0, 0, size.NewSize.Width,
                size.NewSize.Height + (bottom ? 0 : radius)), radius, radius);

    /// <summary>The file a play opens — the recording of it, where there is one, else the first file.</summary>
    static SavedFile Opens(IReadOnlyList<SavedFile> files)
        => files.FirstOrDefault(file => file.Kind == FileKind.Recording) ?? files.FirstOrDefault();

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, RowMark> OpenMarks = new();

    /// <summary>Looks up each match's files among these plays — none for a match that has no files.</summary>
    public static Func<MatchSummary, IReadOnlyList<SavedFile>> FilesOf(IEnumerable<PlayEntry> inside)
    {
        var all = new Dictionary<MatchSummary, IReadOnlyList<SavedFile>>(ReferenceEqualityComparer.Instance);
        foreach (var entry in inside)
        {
            var match = entry.Match;
            if (match is not null && entry.Files.Count > 0)
            {
                all[match] = entry.Files;
            }
        }
        return match => all.TryGetValue(match, out var found) ? found : [];
    }

    /// <summary>A play's strip of match faces, newest first, each opening the files behind its match.</summary>
    public static Control Faces(IReadOnlyList<MatchSummary> matches, Func<MatchSummary, IReadOnlyList<SavedFile>> files,
        PlayHands hands, double size, Action more, string game = null)
    {
        var line = new Strip
        {
            ShotWidth = size, ShotHeight = size, Total = matches.Count, FromLeft = true,
            Height = size, VerticalAlignment = VerticalAlignment.Center
        };
        foreach (var match in matches.OrderByDescending(match => match.StartedMs))
        {
            var box = Playing(Mark(match, size, game), files(match), hands);
            box.Width = line.ShotWidth;
            line.Children.Add(box);
        }
        if (more is not null)
        {
            line.MorePressed += more;
        }
        return line;
    }

    /// <summary>A face over a match's files — framed at a hover, opening the file on a press or a key.</summary>
    static Control Playing(Border mark, IReadOnlyList<SavedFile> files, PlayHands hands)
    {
        var file = Opens(files);
        if (file is null)
        {
            return mark;
        }
        var frame = new Border
        {
            CornerRadius = mark.CornerRadius,
            BorderThickness = new Thickness(1.5),
            BorderBrush = Palette.Accent,
            IsVisible = false,
            IsHitTestVisible = false
        };
        var box = new Panel
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Children = { mark, frame }
        };
        box.PointerEntered += (_, _) =>
        {
            if (hands.Open == null)
            {
                frame.IsVisible = true;
            }
        };
        box.PointerExited += (_, _) => frame.IsVisible = false;
        box.PointerPressed += (_, e) =>
        {
            hands.Play(file, files);
            e.Handled = true;
        };
        KeyboardNavigation.SetIsTabStop(box, hands.Open == null);
        Keyed(box, () => What(file, false), () => hands.Play(file, files), on => frame.IsVisible = on);
        return box;
    }

    /// <summary>The face counting the plays left over — the next one's picture dimmed beneath the count,
    /// or the count alone where there is no next one.</summary>
    static Control RestFace(SavedFile next, string said, double size, CancellationToken cancel)
    {
        var count = new OutlinedText
        {
            Text = said,
            FontSize = size,
            FontWeight = FontWeight.SemiBold,
            Kind = Display.Kind.Figure,
            Foreground = Palette.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (next is null)
        {
            return count;
        }
        var picture = new Image
        {
            Stretch = Stretch.UniformToFill,
            IsHitTestVisible = false
        };
        RenderOptions.SetBitmapInterpolationMode(picture, BitmapInterpolationMode.HighQuality);
        Load(picture, next, cancel, 208);
        var dim = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
            IsHitTestVisible = false
        };
        return new Panel
        {
            Children = { picture, dim, count }
        };
    }

    static readonly HashSet<int> Trinkets = [3340, 3363, 3364, 3330, 2052];

    static readonly Dictionary<(uint App, string Character), Task<Bitmap>> SteamIcons = new();
}
