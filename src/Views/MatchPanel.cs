using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The body of a match card: each game's teams and players, and the timeline's legend.</summary>
public static partial class MatchPanel
{
    private static IBrush Lift => Palette.ButtonHover;

    // Blue for the player's side and red for the other.
    public static readonly IBrush AllyWash = new SolidColorBrush(Color.FromArgb(46, 70, 150, 245));
    public static readonly IBrush EnemyWash = new SolidColorBrush(Color.FromArgb(46, 230, 90, 90));
    private static readonly IBrush AllyRim = new SolidColorBrush(Color.FromArgb(150, 70, 150, 245));
    private static readonly IBrush EnemyRim = new SolidColorBrush(Color.FromArgb(150, 230, 90, 90));

    /// <summary>
    ///     Rocket League's teams are blue and orange rather than blue and red, so the orange
    ///     side gets a wash of its own.
    /// </summary>
    public static readonly IBrush OrangeWash = new SolidColorBrush(Color.FromArgb(46, 245, 140, 50));

    private static readonly IBrush OrangeRim = new SolidColorBrush(Color.FromArgb(150, 245, 140, 50));

    public static readonly Thickness Inside = new(12, 8, 12, 10);

    // Teams on an arena board are told apart by their place, not by a fill.
    private static IBrush TeamGround => Brushes.Transparent;

    private static IBrush TeamEdge => Palette.Edge;

    /// <summary>What a board is drawn for and what the reader can do on it.</summary>
    public sealed record Choices(
        string? SeenBy,
        bool CanChoose,
        Action<string?> SeeAs,
        bool Wide = false,
        bool Loadout = false,
        int Across = 2,
        SavedFile? Picture = null,
        CancellationToken Cancel = default,
        IReadOnlyList<double?>? RoundsAt = null,
        Action<double>? GoTo = null,
        bool Flush = false,
        Action<StackPanel, double>? Under = null)
    {
        /// <summary>Where the timeline goes for the round at <paramref name="index"/>, or null where it cannot go.</summary>
        public double? At(int index) =>
            GoTo is not null && RoundsAt is { } rounds && index < rounds.Count ? rounds[index] : null;
    }

    /// <summary>
    ///     A match's panel as the editor shows it beside the recording: its head, then its teams, rounds or
    ///     goals (each round a way to its place on the timeline), then whatever <see cref="Choices.Under"/> adds.
    ///     Flush, it is a column at the editor's side; otherwise a card.
    /// </summary>
    public static Border Build(MatchSummary match, Choices choices)
    {
        var rows = new StackPanel();
        Avalonia.Controls.Grid.SetIsSharedSizeScope(rows, true);
        double across = BoardWidth(choices);
        rows.Children.Add(PlayRows.MatchHead(match, choices.Picture, choices.Cancel, across));
        Teams(rows, match, choices);
        // Dota's heroes are on its sheet, which Teams leaves out.
        if (match.Dota && MatchSheet.Body(match, across) is { } sheet)
            rows.Children.Add(sheet);
        choices.Under?.Invoke(rows, across);
        return new Border
        {
            Padding = Inside,
            // Rows longer than the page scroll; the editor keeps where they were scrolled to.
            Child = new ScrollViewer { Content = rows },
            CornerRadius = new CornerRadius(choices.Flush ? 0 : 3),
            BorderThickness = choices.Flush ? new Thickness(1, 0, 0, 0) : new Thickness(1),
            BorderBrush = choices.Flush ? Palette.Line : Palette.SurfaceEdge,
            Background = choices.Flush ? Palette.Rail : Palette.Filled,
        };
    }

    /// <summary>A match's teams as a board of their own. <c>across</c> is how many arena cards share a row.</summary>
    public static Control Board(MatchSummary match, int across = 2)
    {
        var rows = new StackPanel();
        // A shared size scope, so the SharedSizeGroup columns of every player row under it line up
        // across both teams.
        Avalonia.Controls.Grid.SetIsSharedSizeScope(rows, true);
        Teams(rows, match, new Choices(null, false, _ => { }, Loadout: true, Across: across));

        // The board starts with the heading, not with whatever the card sets it apart by.
        if (rows.Children.Count > 0)
        {
            var first = rows.Children[0];
            first.Margin = new Thickness(first.Margin.Left, 0, first.Margin.Right, first.Margin.Bottom);
        }

        return rows;
    }

    /// <summary>
    ///     The two sides of a team game, the player first. Arena is sorted by placement,
    ///     which it carries instead of a team.
    /// </summary>
    private static void Teams(StackPanel rows, MatchSummary match, Choices choices)
    {
        // Arena with its pairs kept splits into team cards; without them it is one list.
        if (match.Arena && match.Players.Any(player => player.Subteam > 0))
        {
            Arena(rows, match, choices);
            return;
        }

        if (match.Arena)
        {
            ArenaUnsplit(rows, match, choices);
            return;
        }

        if (match.League)
        {
            League(rows, match, choices);
            return;
        }

        if (match.Rocket)
        {
            RocketLeague(rows, match, choices);
            return;
        }

        if (match.Deadlock)
        {
            // The Deadlock board may be null, and then this body stays empty.
            if (MatchSheet.DeadlockBoard(match) is { } loot)
            {
                loot.Margin = new Thickness(0, 12, 0, 0);
                rows.Children.Add(loot);
            }
            return;
        }

        // Dota adds nothing here.
        if (match.Dota)
            return;

        CounterStrike(rows, match, choices);
    }

    /// <summary>The mode a League card reports, and null when it cannot name one.</summary>
    public static string? LeagueMode(MatchSummary match) =>
        match.League ? QueueName(match) ?? ModeName(match) : null;

    /// <summary>The mode a card reports however the game names its own modes. Null keeps the card to what it records.</summary>
    public static string? CardMode(MatchSummary match, bool tall = false)
    {
        if (match.League)
            return tall ? LeagueModeOnCard(match) : LeagueMode(match);

        if (match.Rocket)
            return Playlist(match.Mode) is { Length: > 0 } playlist ? playlist : null;

        if (match.Deadlock)
            return DeadlockMode(match.Mode) is { Length: > 0 } mode ? mode : null;

        // Counter-Strike's mode names are given only for cs2; any other game reports no mode here.
        return match.Game == "cs2"
               && Mode(match.Mode) is { Length: > 0 } counter
            ? counter
            : null;
    }

    /// <summary>The Deadlock match type a card reports, or empty when it is not one it knows.</summary>
    internal static string DeadlockMode(string mode) =>
        mode switch
        {
            "unranked" => Language.Of("Standard Match"),
            "ranked" or "placement" => Language.Of("Ranked"),
            "street_brawl" => "Street Brawl",
            "hero_labs" => "Hero Labs",
            "custom" => Language.Of("Custom Match"),
            "bots" => Language.Of("Bot Match"),
            _ => "",
        };

    /// <summary>
    ///     The league card's mode line. Wide, the queue names it; on a board the player picks
    ///     out, the standard form is the one that fits next to five other lines.
    /// </summary>
    public static string? LeagueModeOnCard(MatchSummary match)
    {
        var named = LeagueMode(match);
        // A match with no known queue or mode has no mode line, even where a card form is known.
        if (named is null)
            return null;

        var queue = QueueName(match);

        // The queue's form is used when the queue has a name, and the mode's when only the mode
        // does.
        var form = queue is null
            ? match.Mode switch
            {
                "CLASSIC" => "Summoner's Rift",
                "PRACTICETOOL" => "Practice Tool",
                "ULTBOOK" => "Ultimate Spellbook",
                _ => null,
            }
            : match.Queue switch
            {
                420 => "Ranked Solo",
                440 => "Ranked Flex",
                830 or 840 or 850 or 870 or 880 or 890 => "Co-op vs. AI",
                1400 => "Ultimate Spellbook",
                0 => "Custom game",
                _ => null,
            };

        if (form is null)
            return named;

        // Other languages translate the form in the card's context; English takes the short
        // form from the table, and the full name where the table has none.
        return Language.Current != "en"
            ? Language.Of(form, "card")
            : CardForms.GetValueOrDefault(form, named);
    }

    private static readonly Dictionary<string, string> CardForms = new(StringComparer.Ordinal)
    {
        ["Ranked Solo"] = "Solo/Duo",
        ["Ranked Flex"] = "Flex",
        ["Co-op vs. AI"] = "Co-op",
        ["Ultimate Spellbook"] = "Spellbook",
        ["Custom game"] = "Custom",
        ["Summoner's Rift"] = "Summoner's Rift",
        ["Practice Tool"] = "Practice",
    };

    /// <summary>The game mode's own name, for a file whose queue names nothing.</summary>
    private static string? ModeName(MatchSummary match) => match.Mode switch
    {
        "CLASSIC" => Language.Of("Summoner's Rift"),
        "ARAM" => Language.Of("ARAM"),
        "KIWI" => Language.Of("ARAM: Mayhem"),
        "CHERRY" => Language.Of("Arena"),
        "URF" or "ARURF" => Language.Of("URF"),
        "NEXUSBLITZ" => Language.Of("Nexus Blitz"),
        "ONEFORALL" => Language.Of("One for All"),
        "ULTBOOK" => Language.Of("Ultimate Spellbook"),
        "STRAWBERRY" => Language.Of("Swarm"),
        "PRACTICETOOL" => Language.Of("Practice Tool"),
        "TUTORIAL" => Language.Of("Tutorial"),
        _ => null,
    };

    /// <summary>The queue's own name, and null where the file's mode says more than its queue does.</summary>
    private static string? QueueName(MatchSummary match) => match.Queue switch
    {
        420 => Language.Of("Ranked Solo"),
        440 => Language.Of("Ranked Flex"),
        400 => Language.Of("Draft Pick"),
        430 => Language.Of("Blind Pick"),
        480 => Language.Of("Swiftplay"),
        490 => Language.Of("Quickplay"),
        450 => Language.Of("ARAM"),
        2400 => Language.Of("ARAM: Mayhem"),
        700 => Language.Of("Clash"),
        720 => Language.Of("ARAM Clash"),
        830 or 840 or 850 or 870 or 880 or 890 => Language.Of("Co-op vs. AI"),
        900 => Language.Of("ARURF"),
        1900 => Language.Of("URF"),
        1020 => Language.Of("One for All"),
        1300 => Language.Of("Nexus Blitz"),
        1400 => Language.Of("Ultimate Spellbook"),
        1700 or 1710 => Language.Of("Arena"),
        1810 or 1820 or 1830 or 1840 => Language.Of("Swarm"),
        2300 => Language.Of("Brawl"),
        0 when match.Mode != "PRACTICETOOL" => Language.Of("Custom game"),
        _ => null,
    };

    /// <summary>Who and where and how long, as each game's card names them.</summary>
    internal static string Where(MatchSummary match, bool map = true, bool mode = true)
    {
        var parts = new List<string>();
        if (match.Heroes)
        {
            // The mode heads a Deadlock card, which has no map of its own to give it there.
            if (mode && match.Deadlock && DeadlockMode(match.Mode) is { Length: > 0 } deadlock)
                parts.Add(deadlock);

            // The figure a card's first line is for; it is whoever the telemetry had a name for.
            if (match.Me is { } me && me.Champion is { Length: > 0 })
                parts.Add(me.Champion);

            if (match.Length > 0)
                parts.Add(LibraryView.Clock(match.Length));
        }
        else if (match.League)
        {
            var shown = match.Map switch
            {
                "Map11" => Language.Of("Summoner's Rift"),
                "Map12" => Language.Of("Howling Abyss"),
                "Map21" => Language.Of("Nexus Blitz"),
                "Map30" => Language.Of("Rings of Wrath"),
                _ => "",
            };
            if (map && shown.Length > 0)
                parts.Add(shown);
            if (match.Length > 0)
                parts.Add(LibraryView.Clock(match.Length));
        }
        else if (match.Rocket)
        {
            if (mode && Playlist(match.Mode) is { Length: > 0 } playlist)
                parts.Add(playlist);
            if (map && match.Map.Length > 0)
                parts.Add(MatchChip.ArenaName(match.Map));
            if (match.Length > 0)
                parts.Add(LibraryView.Clock(match.Length));
        }
        else
        {
            if (mode && Mode(match.Mode) is { Length: > 0 } named)
                parts.Add(named);
            if (map && match.Map.Length > 0)
                parts.Add(MatchChip.MapName(match.Map));
            if (match.Length > 0)
                parts.Add(LibraryView.Clock(match.Length));
        }

        return string.Join(" · ", parts);
    }

    /// <summary>The queue a playlist code names, or empty where none is known.</summary>
    internal static string Playlist(string mode) => mode switch
    {
        "1" => Language.Of("Casual Duel"),
        "2" => Language.Of("Casual Doubles"),
        "3" => Language.Of("Casual Standard"),
        "4" => Language.Of("Casual Chaos"),
        "6" => Language.Of("Private match"),
        "10" => Language.Of("Ranked Duel"),
        "11" => Language.Of("Ranked Doubles"),
        "13" => Language.Of("Ranked Standard"),
        "27" => Language.Of("Hoops"),
        "28" => Language.Of("Rumble"),
        "29" => Language.Of("Dropshot"),
        "30" => Language.Of("Snow Day"),
        _ => "",
    };

    /// <summary>A mode as the game and its players name it, or empty for any other.</summary>
    internal static string Mode(string mode) => mode switch
    {
        "casual" => Language.Of("Casual"),
        "competitive" => Language.Of("Competitive"),
        "scrimcomp2v2" => Language.Of("Wingman"),
        "deathmatch" => Language.Of("Deathmatch"),
        "gungameprogressive" => Language.Of("Arms Race"),
        _ => "",
    };

    /// <summary>The League summoner's rift score: each team's players under its own heading.</summary>
    private static void League(StackPanel rows, MatchSummary match, Choices choices)
    {
        // The heading reads Your team where there is a local player; without one the
        // order side comes first.
        var mine = match.Me?.Team;
        // With no local player, ORDER goes first; with one, the player's own team does.
        var first = match.Players.Where(player => player.Team == (mine ?? "ORDER")).ToList();
        // Everyone not in the first team goes second, including any player whose team is neither
        // side.
        var second = match.Players.Where(player => !first.Contains(player)).ToList();

        // The figure the board is drawing, which is the player's own until the timeline has
        // been put through another player's eyes.
        var seen = choices.SeenBy ?? match.Me?.Champion;

        // Blue and red name the two hues; Order and Chaos look the same and mean nothing.
        rows.Children.Add(Team(
            Language.Of(mine is null ? "Blue team" : "Your team"), first, true, seen, choices, above: 12));
        rows.Children.Add(Team(
            Language.Of(mine is null ? "Red team" : "Enemy team"), second, false, seen, choices, above: 10));
    }

    /// <summary>Eight players across the width, one team's card each, and the chosen team's rows under them.</summary>
    private static void Arena(StackPanel rows, MatchSummary match, Choices choices)
    {
        // The first paired player who is lit, or null when the lit player is unpaired or nobody
        // is.
        var seen = match.Players.FirstOrDefault(player => player.Subteam > 0 && Lit(player, choices));

        // Teams by their finishing place, the unplaced last, and by their number among equals.
        var teams = match.Players.Where(player => player.Subteam > 0).GroupBy(player => player.Subteam)
            .Select(team => team.ToList())
            .OrderBy(team => team[0].Place > 0 ? team[0].Place : int.MaxValue)
            .ThenBy(team => team[0].Subteam)
            .ToList();

        // Three columns where the wide list is on, otherwise two.
        var grid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions(choices.Across >= 3 ? "*,8,*,8,*" : "*,8,*"),
            Margin = new Thickness(0, 12, 0, 0),
        };
        var cards = new List<(Border Card, List<MatchPlayer> Team, bool Ours)>();

        // The breakdown of the card the reader chose.
        var detail = new ContentControl { Margin = new Thickness(0, 12, 0, 0) };

        void Choose(List<MatchPlayer> chosen)
        {
            // Only the chosen card gets a rim, in its side's colour. The others go back to their
            // resting edge, none for ours and the team edge for the rest, the same as TeamCard
            // draws them.
            foreach (var (card, team, ours) in cards)
                card.BorderBrush = !ReferenceEquals(team, chosen)
                    ? ours ? Brushes.Transparent : TeamEdge
                    : ours ? AllyRim : EnemyRim;

            // The detail area shows a single team's rows at a time, and choosing again replaces
            // them.
            detail.Content = TeamRows(chosen, chosen.Any(player => player.Me), choices);
        }

        // The team of the player the board is drawn for; with nobody lit, none is.
        bool Chosen(List<MatchPlayer> team) => seen is not null && team.Contains(seen);

        for (var i = 0; i < teams.Count; i++)
        {
            // A new grid row opens every Across cards; the 8-high spacer row sits between card
            // rows, never above the first.
            if (i % choices.Across == 0)
            {
                // The breathing room between grid lines, so teams read as separate cards.
                if (i > 0)
                    grid.RowDefinitions.Add(new RowDefinition(new GridLength(8)));

                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            var team = teams[i];
            var ours = team.Any(player => player.Me);
            var card = TeamCard(team, ours, choices);

            // The card is a button that opens its team's rows below.
            card.Cursor = new Cursor(StandardCursorType.Hand);
            card.PointerPressed += (_, e) =>
            {
                // Only a left press chooses; other buttons fall through to whatever else is
                // listening.
                if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
                    return;

                e.Handled = true;
                Choose(team);
            };

            // Lit from the keyboard it takes the hover ground; unlit, its own comes back.
            var ground = card.Background;
            PlayRows.Keyed(card,
                () => TeamSpoken(team, ours),
                () => Choose(team),
                lit => card.Background = lit ? Lift : ground);

            cards.Add((card, team, ours));
            // The card goes in the last row added, which is the card row of its group of Across.
            Avalonia.Controls.Grid.SetRow(card, grid.RowDefinitions.Count - 1);
            // Card columns are 0, 2 and 4; the odd columns are the 8-wide gaps.
            Avalonia.Controls.Grid.SetColumn(card, i % choices.Across * 2);
            grid.Children.Add(card);
        }

        rows.Children.Add(grid);
        rows.Children.Add(detail);

        // Opened on the lit player's team, or failing that the first one at all.
        if ((teams.FirstOrDefault(Chosen) ?? teams.FirstOrDefault()) is { } first)
            Choose(first);
    }

    /// <summary>
    ///     Arena without its pairs: one list of every player under a single heading,
    ///     ordered by finishing place with the unplaced last.
    /// </summary>
    private static void ArenaUnsplit(StackPanel rows, MatchSummary match, Choices choices)
    {
        var players = match.Players
            .OrderBy(player => player.Place > 0 ? player.Place : int.MaxValue)
            .ToList();

        var board = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Spacing = 1 };
        board.Children.Add(Heading(Language.Of("Players"), "", Palette.Grey, Kda));
        foreach (var player in players)
        {
            board.Children.Add(Player(player, true, Lit(player, choices), choices, creeps: false));
        }

        rows.Children.Add(board);
    }

    /// <summary>A team's breakdown: its line, then its players. Chosen on an arena card.</summary>
    private static Control TeamRows(List<MatchPlayer> team, bool ours, Choices choices)
    {
        // A finishing position where the game keeps one, and only placements are ranked.
        var place = team[0].Place;
        var heading = place > 0 ? MatchChip.PlaceWord(place) : "";
        if (ours)
            heading = heading.Length > 0 ? heading + " · " + Language.Of("Your team") : Language.Of("Your team");

        var score =
            $"{team.Sum(player => player.Kills)}/{team.Sum(player => player.Deaths)}/{team.Sum(player => player.Assists)}";

        // A won place keeps the color its own card uses; a team with no place to name
        // keeps the ally tone it always had.
        var colour = MatchChip.Medal(place) ?? (ours ? GameEventText.Ally : Palette.Grey);

        var players = new StackPanel { Spacing = 1 };
        players.Children.Add(Heading(heading, score, colour, Kda));
        foreach (var player in team)
            players.Children.Add(Player(player, ours, Lit(player, choices), choices, creeps: false));

        return players;
    }

    /// <summary>A team card's spoken reading: placement, whose team, then its kills, deaths and assists.</summary>
    private static string TeamSpoken(List<MatchPlayer> team, bool ours)
    {
        var parts = new List<string>();
        if (team[0].Place > 0)
            parts.Add(MatchChip.PlaceWord(team[0].Place));
        if (ours)
            parts.Add(Language.Of("Your team"));
        parts.Add(
            $"{team.Sum(player => player.Kills)}/{team.Sum(player => player.Deaths)}/{team.Sum(player => player.Assists)}");

        return string.Join(", ", parts);
    }

    /// <summary>A champion's picture with the player's level in its corner.</summary>
    private static Grid Face(MatchPlayer player, double size)
    {
        var fill = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(5), ClipToBounds = true, Background = Palette.Button,
            // The champion's first letter, which is what the picture failing to load leaves.
            Child = new TextBlock
            {
                Text = player.Champion.Length > 0 ? player.Champion[..1] : "", FontSize = 13,
                FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        MatchChip.Fill(fill, LeaguePictures.Ready(LeaguePictures.Art.Champion, player.Key),
            () => LeaguePictures.LoadAsync(LeaguePictures.Art.Champion, player.Key));

        var level = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(215, 0, 0, 0)), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(2, 0), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = new TextBlock
            {
                Text = player.Level.ToString(CultureInfo.CurrentCulture), FontSize = 9.5, Foreground = Palette.White,
            },
        };
        ToolTip.SetTip(level, Language.Of("Level"));
        Beside(level);

        return new Grid { Width = size, Height = size, Children = { fill, level } };
    }

    /// <summary>A face in a rim that marks the lit player; where the card lets the reader choose, it is a button.</summary>
    private static Control Choosable(
        Control face,
        MatchPlayer player,
        bool lit,
        bool ours,
        Choices choices)
    {
        var holder = new Border
        {
            Padding = new Thickness(3), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2),
            BorderBrush = lit ? ours ? GameEventText.Ally : GameEventText.Ill : Brushes.Transparent,
            Background = lit ? ours ? AllyWash : EnemyWash : null,
            Child = face,
        };
        ToolTip.SetTip(holder, $"{player.Who} · {player.Kills}/{player.Deaths}/{player.Assists}");
        Beside(holder);

        // A player without a champion cannot be chosen, since the timeline has no figure to draw
        // for them.
        if (choices.CanChoose && player.Champion.Length > 0)
        {
            holder.Classes.Add("choosable");
            holder.Cursor = new Cursor(StandardCursorType.Hand);
            holder.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(holder).Properties.IsLeftButtonPressed)
                    return;
                e.Handled = true;
                choices.SeeAs(player.Me ? null : player.Who);
            };

            Keyed(holder, player, choices);
        }

        return holder;
    }

    /// <summary>A team on an arena board: its placement and kills, then each player's figure and KDA a column wide.</summary>
    private static Border TeamCard(List<MatchPlayer> team, bool ours, Choices choices)
    {
        // Placement wins the colour when there is a medal; otherwise the side colour stands.
        var colour = ours ? GameEventText.Ally : Palette.Grey;

        // The position first, in the colour its medal uses, so scanning down the
        // sheet finds the result before the scoreline.
        var place = team[0].Place;
        var header = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 0, 2, 4),
            Children =
            {
                Display.Face(
                    new CapsText
                    {
                        Text = place > 0 ? MatchChip.Ordinal(place) : "",
                        FontSize = 13,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = MatchChip.Medal(place) is { } medal
                            ? MatchChip.OnPage(medal)
                            : colour,
                    },
                    Display.Kind.Result),
            },
        };

        // The team's kills, deaths and assists added up.
        var kda = $"{team.Sum(player => player.Kills)}/{team.Sum(player => player.Deaths)}/{team.Sum(player => player.Assists)}";
        var score = Display.Face(
            new TextBlock { Text = kda, FontSize = 12, Foreground = colour, Opacity = 0.9 },
            Display.Kind.Figure);
        ToolTip.SetTip(score, Kda);
        Avalonia.Controls.Grid.SetColumn(score, 1);
        header.Children.Add(score);

        var faces = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
        };
        // At most three faces fit a card's three columns; a larger team's extras show only in its
        // rows below.
        for (var i = 0; i < team.Count && i < 3; i++)
        {
            var player = team[i];
            var lit = Lit(player, choices);
            var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 2 };
            column.Children.Add(Choosable(Face(player, 34), player, lit, ours, choices));
            column.Children.Add(new TextBlock
            {
                Text = $"{player.Kills}/{player.Deaths}/{player.Assists}", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = player.Me ? FontWeight.SemiBold : FontWeight.Normal,
                Opacity = player.Me ? 1 : 0.75,
            });
            Avalonia.Controls.Grid.SetColumn(column, i);
            faces.Children.Add(column);
        }

        return new Border
        {
            Padding = new Thickness(5), CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1),
            BorderBrush = ours ? Brushes.Transparent : TeamEdge,
            Background = ours ? AllyWash : TeamGround,
            Child = new StackPanel { Children = { header, faces } },
        };
    }

    /// <summary>Whether a player is the one the timeline on this board is drawn for.</summary>
    private static bool Lit(MatchPlayer player, Choices choices) =>
        choices.SeenBy is not null ? player.Who == choices.SeenBy : player.Me;

    /// <summary>A team's heading: its colour names the team, and its figure sits on the right.</summary>
    private static Avalonia.Controls.Grid Heading(string name, string score, IBrush colour, string tip)
    {
        var grid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(7, 0, 7, 3),
            Children = { Display.Face(new CapsText
            {
                Text = name, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = colour,
            }, Display.Kind.Heading) },
        };

        if (score.Length > 0)
        {
            // The figure on the right, its tip naming what it counts.
            var figure = Display.Face(new TextBlock
            {
                Text = score, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = colour,
            }, Display.Kind.Figure);
            ToolTip.SetTip(figure, tip);
            Avalonia.Controls.Grid.SetColumn(figure, 1);
            grid.Children.Add(figure);
        }

        return grid;
    }

    private static string Kda => $"{Language.Of("Kills")} / {Language.Of("Deaths")} / {Language.Of("Assists")}";

    private static Control Team(
        string name, IReadOnlyList<MatchPlayer> players, bool ally, string? seen, Choices choices, double above)
    {
        var colour = ally ? GameEventText.Ally : GameEventText.Ill;
        // An empty team shows no figure beside its heading.
        var kills = players.Count > 0 ? $"{players.Sum(player => player.Kills)}/{players.Sum(player => player.Deaths)}/{players.Sum(player => player.Assists)}" : "";
        var column = new StackPanel
        {
            Margin = new Thickness(0, above, 0, 0), Spacing = 1,
            Children = { Heading(name, kills, colour, Kda) },
        };

        foreach (var player in players)
            column.Children.Add(Player(player, ally, Lit(player, choices), choices));

        return column;
    }

    /// <summary>The Rocket League board: the goals strip, then both teams.</summary>
    private static void RocketLeague(StackPanel rows, MatchSummary match, Choices choices)
    {
        // The player's side comes first; without a local player, blue does.
        var mine = match.Me?.Team ?? "blue";
        // Any side but orange counts as blue, so its opponent is orange.
        var enemy = mine == "orange" ? "blue" : "orange";
        var first = match.Players.Where(player => player.Team == mine).ToList();
        // Players on neither named side land on the second team.
        var second = match.Players.Where(player => player.Team != mine).ToList();

        // The goals strip heads the board where the file kept its goals.
        if (Goals(match, choices) is { } strip)
            rows.Children.Add(strip);

        // Without a local player the sides are named by their colours.
        rows.Children.Add(RocketTeam(
            Language.Of(match.Me is null ? "Blue team" : "Your team"), first, mine, match.Ours, above: 12));
        rows.Children.Add(RocketTeam(
            Language.Of(match.Me is null ? "Orange team" : "Enemy team"), second, enemy, match.Theirs, above: 10));
    }

    /// <summary>Every goal in the match, marked as the player's own where he scored rather than by which side did.</summary>
    private static Control? Goals(MatchSummary match, Choices choices)
    {
        if (match.Rounds.Count == 0)
            return null;

        var me = match.Me?.Name ?? "";
        var strip = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 12, 6, 0), HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var round in match.Rounds)
        {
            // The player's own goals stand out; the rest take their side's colour.
            var mine = me.Length > 0 && round.How == me;
            var mark = new Avalonia.Controls.Shapes.Path
            {
                Data = StreamGeometry.Parse(EventIcons.Paths[MomentMark.Goal]), Fill = mine ? GameEventText.Well : round.Won == "orange" ? GameEventText.Orange : GameEventText.Ally,
                Width = 19, Height = 19, Stretch = Stretch.Uniform,
                Margin = new Thickness(2, 0, 2, 0),
            };
            // A scorer without a name is told by side: 1 is the player's team, any other value the
            // enemy's.
            var said = round.How.Length > 0 ? round.How : Language.Of(round.Ours == 1 ? "Your team" : "Enemy team");

            // Where the goal's moment is known, the mark is a button that moves the timeline there.
            if (choices.At(strip.Children.Count) is { } stopped)
            {
                // The border's padding and negative margin replace the mark's own spacing, keeping
                // the strip's pitch.
                mark.Margin = default;
                var sits = new Border
                {
                    Classes = { "goes" },
                    Width = 25, Height = 25, CornerRadius = new CornerRadius(12.5), Margin = new Thickness(-1, -3),
                    Child = mark,
                };
                Goes(sits, stopped, said, choices);
                strip.Children.Add(sits);
            }
            else
            {
                ToolTip.SetTip(mark, said);
                Beside(mark);
                strip.Children.Add(mark);
            }
        }

        return strip;
    }

    /// <summary>A mark that moves the timeline when clicked or pressed, with its tip and its spoken name.</summary>
    private static void Goes(Border mark, double at, string said, Choices choices)
    {
        mark.Cursor = new Cursor(StandardCursorType.Hand);
        mark.Focusable = true;
        ToolTip.SetTip(mark, said);
        Beside(mark);
        AutomationProperties.SetName(mark, said);

        mark.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(mark).Properties.IsLeftButtonPressed)
                return;
            e.Handled = true;
            choices.GoTo?.Invoke(at);
        };
        mark.KeyDown += (_, e) =>
        {
            if ((e.Key is Key.Enter or Key.Space) && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                choices.GoTo?.Invoke(at);
            }
        };
    }

    /// <summary>A team's colour: orange for the orange team, the ally blue for the other.</summary>
    private static IBrush RocketColour(string team) => team == "orange" ? GameEventText.Orange : GameEventText.Ally;

    private static string Gas =>
        $"{Language.Of("Goals")} / {Language.Of("Assists")} / {Language.Of("Saves")}";

    private static Control RocketTeam(
        string name, IReadOnlyList<MatchPlayer> players, string team, int goals, double above)
    {
        var colour = RocketColour(team);

        // A file without the team's goal count leaves the heading without a figure.
        var score = goals >= 0 ? goals.ToString(CultureInfo.CurrentCulture) : "";

        var column = new StackPanel
        {
            Margin = new Thickness(0, above, 0, 0), Spacing = 1,
            Children = { Heading(name, score, colour, Language.Of("Goals")) },
        };

        // Scored first, so the game's best players are where the eye starts.
        foreach (var player in players.OrderByDescending(player => player.Score))
            column.Children.Add(RocketPlayer(player, team));

        return column;
    }

    /// <summary>A Rocket League entry is one flat row: its name, goals, assists and saves, then points.</summary>
    private static Control RocketPlayer(MatchPlayer player, string team)
    {
        // The local player's name and figures are in the heavier weight.
        var nameWeight = player.Me ? FontWeight.SemiBold : FontWeight.Normal;
        var name = new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(3, 0, 6, 0),
            Children =
            {
                new TextBlock
                    { Text = player.Name, FontSize = 13.5, FontWeight = nameWeight, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
            },
        };

        // The match's most valuable player carries a mark beside the name.
        if (player.Mvps > 0)
        {
            var best = new Avalonia.Controls.Shapes.Path
            {
                Data = StreamGeometry.Parse(EventIcons.Paths[MomentMark.Mvp]), Fill = GameEventText.Five,
                Width = 12, Height = 12, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 1, 0, 0),
            };
            ToolTip.SetTip(best, Language.Of("Most valuable player"));
            Beside(best);
            name.Children.Add(best);
        }

        var gas = new TextBlock
        {
            Text = $"{Count(player.Goals)}/{Count(player.Assists)}/{Count(player.Saves)}", FontSize = 13.5,
            TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            FontWeight = nameWeight,
        };
        ToolTip.SetTip(gas, Gas);
        Beside(gas);
        Avalonia.Controls.Grid.SetColumn(gas, 1);

        var points = new TextBlock
        {
            Text = player.Score >= 0 ? player.Score.ToString(CultureInfo.CurrentCulture) : "",
            FontSize = 12.5,
            TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0), Opacity = 0.6,
        };
        ToolTip.SetTip(points, Language.Of("Points"));
        Beside(points);
        Avalonia.Controls.Grid.SetColumn(points, 2);

        var row = new Border
        {
            Classes = { "player" },
            Padding = new Thickness(5, 2, 6, 2), CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1),
            BorderBrush = player.Me ? team == "orange" ? OrangeRim : AllyRim : Brushes.Transparent,
            Background = player.Me ? team == "orange" ? OrangeWash : AllyWash : null,
            Child = new Avalonia.Controls.Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "gas" },
                    new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "points" },
                },
                Children = { name, gas, points }
            },
        };

        if (player.Me)
        {
            row.Classes.Add("me");
            // The local player's row is marked seen too, since no other player can be chosen on
            // this board.
            row.Classes.Add("seen");
        }

        // The row's tip holds the figures its columns leave out.
        var parts = new List<string>();
        // Negative counts were not recorded and stay out of the tip; a row with none of them gets
        // no tip.
        if (player.Shots >= 0)
            parts.Add(PlayRows.Counted(player.Shots, "1 shot", "{0} shots"));
        if (player.Demos >= 0)
            parts.Add(PlayRows.Counted(player.Demos, "1 demolition", "{0} demolitions"));
        if (player.Touches >= 0)
            parts.Add(PlayRows.Counted(player.Touches, "1 touch", "{0} touches"));
        if (parts.Count > 0)
        {
            ToolTip.SetTip(row, string.Join(" · ", parts));
            Beside(row);
        }

        return row;
    }

    /// <summary>A figure, or a dash where the file did not record it.</summary>
    private static string Count(int figure) =>
        figure < 0 ? "–" : figure.ToString(CultureInfo.CurrentCulture);

    /// <summary>A tip opens to the left of what it is on, a little apart from it.</summary>
    private static void Beside(Control control)
    {
        ToolTip.SetPlacement(control, PlacementMode.Left);
        ToolTip.SetHorizontalOffset(control, -8);
    }

    /// <summary>One player's row: picture, name, the three figures, items, and creep score.</summary>
    private static Control Player(
        MatchPlayer player, bool ally, bool seen, Choices choices, bool creeps = true)
    {
        // Where there is room, the spells and runes stand beside the picture.
        Control face = Face(player, 30);
        var item = choices.Wide ? 22.0 : 17.0;
        // Spells and runes show only on a wide or loadout board, and only where the player has a
        // spell or a keystone.
        if ((choices.Wide || choices.Loadout) && (player.Spell1.Length > 0 || player.Keystone > 0))
        {
            face = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 3,
                Children =
                {
                    face,
                    Pair(LeaguePictures.Art.Spell, player.Spell1, player.Spell2, false),
                    Pair(LeaguePictures.Art.Rune, player.Keystone.ToString(CultureInfo.InvariantCulture),
                        player.SecondaryTree.ToString(CultureInfo.InvariantCulture), true),
                },
            };
        }

        var nameWeight = player.Me ? FontWeight.SemiBold : FontWeight.Normal;
        var who = new TextBlock
        {
            Text = player.Who, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center,
            FontWeight = nameWeight,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(9, 0, 6, 0),
        };
        Avalonia.Controls.Grid.SetColumn(who, 1);

        var kda = new TextBlock
        {
            Text = $"{player.Kills}/{player.Deaths}/{player.Assists}", FontSize = 13.5, TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, FontWeight = nameWeight,
        };
        Avalonia.Controls.Grid.SetColumn(kda, 2);

        var items = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 2, Width = item * 7 + 12,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
        };
        foreach (var id in player.Items.Take(7))
        {
            var picture = new Border
            {
                Width = item, Height = item, CornerRadius = new CornerRadius(3), ClipToBounds = true,
                Background = Palette.Button,
            };
            // An empty slot (id 0 or below) keeps the bare square and loads no picture.
            if (id > 0)
            {
                var code = id.ToString(CultureInfo.InvariantCulture);
                MatchChip.Fill(picture, LeaguePictures.Ready(LeaguePictures.Art.Item, code),
                    () => LeaguePictures.LoadAsync(LeaguePictures.Art.Item, code));
            }

            items.Children.Add(picture);
        }
        Avalonia.Controls.Grid.SetColumn(items, 3);

        var cs = new TextBlock
        {
            // Arena rows leave the creep score out.
            Text = creeps ? string.Format(Language.Numbers, Language.Of("{0} CS"), player.Cs) : "", FontSize = 12.5,
            TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0), Opacity = 0.6,
        };
        Avalonia.Controls.Grid.SetColumn(cs, 4);

        var row = new Border
        {
            Classes = { "player" },
            Padding = new Thickness(5, 2, 6, 2), CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1),
            BorderBrush = seen ? ally ? AllyRim : EnemyRim : Brushes.Transparent,
            Child = new Avalonia.Controls.Grid
            {
                ColumnDefinitions =
                {
                    // Only the name column claims width and trims. Each other is Auto, and the
                    // figures share a group, so the columns line up from row to row.
                    new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "kda" }, new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "cs" },
                },
                Children = { face, who, kda, items, cs }
            },
        };

        if (player.Me)
            row.Classes.Add("me");

        if (seen)
        {
            // The player the timeline is drawn for takes the team's wash.
            row.Classes.Add("seen");
            row.Background = ally ? AllyWash : EnemyWash;
        }

        // A player with a champion is a button that redraws the timeline as them.
        if (choices.CanChoose && player.Champion.Length > 0)
        {
            row.Classes.Add("choosable");
            row.Cursor = new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(row, string.Format(CultureInfo.CurrentCulture, Language.Of("Show the timeline as {0}"), player.Who));
            Beside(row);
            row.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
                    return;
                e.Handled = true;
                // Choosing the local player hands back null, the default view, rather than their
                // name.
                choices.SeeAs(player.Me ? null : player.Who);
            };

            Keyed(row, player, choices);
        }

        return row;
    }

    /// <summary>Two artworks one above the other for a card with room to spare: the spells, or the rune tree's paths.</summary>
    private static StackPanel Pair(LeaguePictures.Art art, string top, string under, bool round)
    {
        var box = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (name, smaller) in new[] { (top, false), (under, true) })
        {
            var cell = new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(round ? 7 : 3), ClipToBounds = true,
                Background = round ? null : Palette.Button,
                Padding = new Thickness(round && smaller ? 2 : 0),
            };
            // "0" is an unset rune tree, and empty is an unset spell; both keep the bare cell.
            if (name.Length > 0 && name != "0")
                MatchChip.Fill(cell, LeaguePictures.Ready(art, name), () => LeaguePictures.LoadAsync(art, name));

            box.Children.Add(cell);
        }

        return box;
    }

    /// <summary>
    ///     A player is a button only on a card that lets the reader choose one: the timeline follows.
    ///     It takes focus, and Enter or Space chooses it.
    /// </summary>
    private static void Keyed(Border choosable, MatchPlayer player, Choices choices)
    {
        var name = string.Format(CultureInfo.CurrentCulture, Language.Of("Show the timeline as {0}"), player.Who);
        choosable.Focusable = true;
        AutomationProperties.SetName(choosable, name);

        choosable.KeyDown += (_, e) =>
        {
            // Enter or Space alone chooses; with a modifier the key passes on to other handlers.
            if ((e.Key is not (Key.Enter or Key.Space)) || e.KeyModifiers != KeyModifiers.None)
                return;

            e.Handled = true;

            // The index is taken before choosing, because choosing rebuilds the board and detaches
            // this control from its window.
            var top = TopLevel.GetTopLevel(choosable);

            // Every choosable control with this player's spoken name, in visual order; the same
            // player can show on more than one card, so the position among them is what carries
            // over.
            List<Border> Same() =>
                top?.GetVisualDescendants().OfType<Border>()
                    .Where(one => one.Focusable && one.Classes.Contains("choosable")
                                  && AutomationProperties.GetName(one) == name).ToList()
                ?? new List<Border>();

            var at = Same().IndexOf(choosable);

            choices.SeeAs(player.Me ? null : player.Who);

            // Choosing redraws the board and drops this card; focus goes to the card in the
            // same place on the new one.
            if (TopLevel.GetTopLevel(choosable) is null && at >= 0)
                Dispatcher.UIThread.Post(() =>
                {
                    var now = Same();
                    // The new board may hold fewer matches than the old one, so an index past its
                    // end focuses nothing.
                    if (at < now.Count)
                        now[at].Focus(NavigationMethod.Tab);
                }, Avalonia.Threading.DispatcherPriority.Loaded);
        };
    }

    /// <summary>The Counter-Strike sheet, its rounds made buttons where the timeline can go to them.</summary>
    private static void CounterStrike(
        StackPanel rows, MatchSummary match, Choices choices)
    {
        if (MatchSheet.Body(match, BoardWidth(choices),
                (at, cell, said) => RoundGoes(at, cell, said, choices)) is { } body)
        {
            rows.Children.Add(body);
        }
    }

    /// <summary>The sheet's width: a fixed one on a flush card, the heading's width otherwise.</summary>
    private static double BoardWidth(Choices choices) => choices.Flush ? 387 : HeadWidth;

    /// <summary>The heading's width: the pane's inside.</summary>
    private static double HeadWidth => MatchPane.Inside;

    /// <summary>A round's cell, made a button that moves the timeline to the round where its moment is known;
    ///     its rim lights on hover and on focus.</summary>
    private static void RoundGoes(int at, Border cell, string said, Choices choices)
    {
        // Rounds the timeline cannot go to stay plain cells.
        if (choices.At(at) is not { } stopped)
            return;

        cell.Classes.Add("goes");

        var rest = cell.BorderBrush;
        // A cell with content keeps its own rim colour as a fresh brush for hover and focus; a
        // bare cell, or one whose rim is not a solid colour, lights in the secondary text colour.
        var lit = cell.Child is not null && rest is ISolidColorBrush solid
            ? new SolidColorBrush(solid.Color)
            : Palette.TextSecondary;
        cell.PointerEntered += (_, _) => cell.BorderBrush = lit;
        cell.PointerExited += (_, _) => cell.BorderBrush = rest;
        cell.GotFocus += (_, _) => cell.BorderBrush = lit;
        cell.LostFocus += (_, _) => cell.BorderBrush = rest;

        Goes(cell, stopped, said, choices);
    }

    /// <summary>A timeline's legend, at most 400 wide, so its keys wrap into rows as it narrows.</summary>
    public static Control EventKeys(
        IReadOnlyList<GameEvent> kinds, IReadOnlySet<string> hidden, Action<string, bool> show, Action<bool> showAll)
    {
        var box = new Border { MaxWidth = 400 };
        box.Child = Toggles(kinds, hidden, show, showAll);
        return box;
    }

    /// <summary>The boxes a legend's width lets across, one where the first does not fit.</summary>
    public static int Holds(double room, double key) => key > 0 ? Math.Max(1, (int)((room + 0.5) / key)) : 1;

    /// <summary>The legend: every key in a cell the size of the widest one, the rows balanced and each centred,
    ///     rather than a <see cref="Avalonia.Controls.WrapPanel"/>'s full rows and short last one.</summary>
    private sealed class Legend : Panel
    {
        private int _aRow = 1;
        private double _wide;
        private double _high;

        protected override Size MeasureOverride(Size available)
        {
            _wide = 0;
            _high = 0;
            foreach (var one in Children)
            {
                // Keys are measured without a limit, so the widest key sets every cell and no key
                // is squeezed.
                one.Measure(Size.Infinity);
                _wide = Math.Max(_wide, one.DesiredSize.Width);
                _high = Math.Max(_high, one.DesiredSize.Height);
            }

            // With no keys, or none with a width, the panel takes no room, and Arrange keeps
            // whatever row length the last measure left.
            if (Children.Count == 0 || _wide <= 0)
                return default;

            // Unbounded width lays every key in one row; otherwise as many cells as fit. Example:
            // room 300, key 64 gives 4 across.
            var across = double.IsInfinity(available.Width) ? Children.Count : Holds(available.Width, _wide);
            // Rows needed, rounded up, then spread evenly: 10 keys at 4 across takes 3 rows, and
            // 10 over 3 rows puts 4 in a row, so the rows read 4, 4, 2 rather than a full run and
            // a stub.
            var down = (Children.Count + across - 1) / across;
            // The balanced row length that Arrange reads back; with 7 keys at 6 across there are 2
            // rows of 4 and 3, not 6 and 1.
            _aRow = (Children.Count + down - 1) / down;
            return new Size(_wide * _aRow, _high * down);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                // The band is the key's row; the last band may hold fewer keys, and it is centred
                // on its own count.
                int band = i / _aRow, bandMany = Math.Min(_aRow, Children.Count - band * _aRow);
                // Each band starts half its spare width in, so a short last row sits in the
                // middle. Example: width 300, 3 keys of 64 start at 54.
                double x = (finalSize.Width - bandMany * _wide) / 2 + i % _aRow * _wide;

                Children[i].Arrange(new Rect(x, band * _high, _wide, _high));
            }
            return finalSize;
        }
    }

    /// <summary>The legend's keys, then the All and None buttons under them.</summary>
    private static Control Toggles(
        IReadOnlyList<GameEvent> kinds, IReadOnlySet<string> hidden, Action<string, bool> show, Action<bool> showAll)
    {
        var bulk = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
            Children = { Wide(Language.Of("All"), () => showAll(true)), Wide(Language.Of("None"), () => showAll(false)) },
        };

        var legend = new Legend { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(-2) };

        foreach (var kind in kinds)
        {
            legend.Children.Add(LegendKey(kind, !hidden.Contains(kind.Id), show));
        }
        return new StackPanel { Children = { legend, bulk } };
    }

    /// <summary>A text button under the legend, as tall as the keys.</summary>
    private static Button Wide(string word, Action pressed)
    {
        var button = new Button
        {
            Content = word, MinWidth = 64, Height = 28, Padding = new Thickness(8, 0), HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => pressed();

        return button;
    }

    /// <summary>A key toggles its kind: shown at full strength, hidden faded, and its tip and name say which.</summary>
    private static Button LegendKey(GameEvent kind, bool shown, Action<string, bool> show)
    {
        var button = new Button
        {
            Classes = { "kind" }, Tag = kind.Id, Height = 28, HorizontalAlignment = HorizontalAlignment.Left,
            Padding = default, Margin = new Thickness(2), Content = new KindHead(kind), Opacity = shown ? 1 : 0.35,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        var said = GameEventText.Name(kind) + " · " + Language.Of(shown ? "Shown" : "Hidden");
        ToolTip.SetTip(button, said);
        AutomationProperties.SetName(button, said);
        // Clicking asks for the opposite of the state the key was drawn in; the legend is rebuilt
        // to show the change.
        button.Click += (_, _) => show(kind.Id, !shown);

        return button;
    }

    /// <summary>A legend key's face: its kind's mark in its kind's colour.</summary>
    private sealed class KindHead : Control
    {
        private readonly GameEvent _kind;

        public KindHead(GameEvent kind)
        {
            _kind = kind;
            Width = 28;
            Height = 24;
        }

        public override void Render(DrawingContext context)
        {
            MomentHead.Draw(
                context, Bounds.Width / 2, Bounds.Height / 2 + 10, 0, GameEventText.Colour(_kind),
                GameEventText.Mark(_kind), 0, FontFamily.Default, false, size: 20, point: 0, overlap: 2);
        }
    }
}
