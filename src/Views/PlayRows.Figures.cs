/*
 * Builds the controls and short stat lines for one match row: a champion or hero face with an
 * optional level badge, or a game picture when there is no face; League loadout and item grids;
 * team face rows; round strips; and per-game figure lines for League, Dota, Rocket and other
 * games. Faces and items hand their art to MatchChip.Fill with a ready lookup and an async loader.
 * Game pictures start as a letter tile, and Icon swaps in a bitmap later. Steam icon lookups are
 * cached in SteamIcons as tasks, so repeat requests for the same key reuse one task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static partial class PlayRows
{
    static Control Picture(MatchSummary match, double size, string? folder = null)
    {
        // A face is shown for League, or for Dota only when the player has a key. Every other case
        // falls through to the game picture. The face's corner radius is 10% of its size.
        if (match.Me is { } player && ((match.League) || (match.Dota && player.Key.Length > 0)))
        {
            var face = Face(player, size, size * 0.1, match.Dota);
            // A level of zero or below means no badge, so the bare face is returned without the
            // wrapping panel.
            if (player.Level <= 0)
                return face;
            var canvas = new Panel { Width = size, Height = size };
            canvas.Children.Add(face);
            // Badge metrics switch at a size of 60: below it the badge is 16 px with a 10.5 font,
            // otherwise 21 px with a 13 font. It ignores hit testing so pointer input reaches the
            // face under it.
            canvas.Children.Add(new Border
            {
                Background = Shade,
                MinWidth = size < 60 ? 16 : 21, Height = size < 60 ? 16 : 21,
                Padding = new Thickness(size < 60 ? 3 : 4, 0, size < 60 ? 3 : 4, 0),
                Margin = new Thickness(0, 0, size < 60 ? 2 : 3, size < 60 ? 2 : 3),
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Bottom,
                IsHitTestVisible = false, CornerRadius = new CornerRadius(3),
                Child = new TextBlock
                {
                    Text = player.Level.ToString(CultureInfo.CurrentCulture), FontSize = size < 60 ? 10.5 : 13,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Palette.White,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                }
            });
            return canvas;
        }
        // A non-empty folder overrides the name derived from the game.
        var name = folder is { Length: > 0 } ? folder : PlayHistory.GameName(match.Game);
        return GamePicture(name, size);
    }

    static Grid Loadout(MatchPlayer me, double size)
    {
        // A two-by-two grid of cells with an 8 px column gap and a 3 px row gap; size 20 gives
        // columns "20,8,20".
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"{size},8,{size}"),
            RowDefinitions = new RowDefinitions($"{size},3,{size}")
        };
        // Spells sit in square cups; runes (large) in round ones, a small inset shrinking the face.
        void Add(LeaguePictures.Art art, string name, int row, int column, bool large = false, double small = 0)
            => Emblem(grid, size, art, name, column, row, round: large, inset: small);
        // Each group is drawn only when it has data. Empty spell names and zero rune ids count as
        // absent.
        var spells = me.Spell1.Length > 0 || me.Spell2.Length > 0;
        var runes = me.Keystone > 0 || me.SecondaryTree > 0;
        if (spells)
        {
            Add(LeaguePictures.Art.Spell, me.Spell1, 0, 0);
            Add(LeaguePictures.Art.Spell, me.Spell2, 0, 2);
        }
        if (runes)
        {
            // Runes sit in the bottom row under the spells, or take the top row when there are no
            // spells.
            var row = spells ? 2 : 0;
            Add(LeaguePictures.Art.Rune, me.Keystone.ToString(CultureInfo.InvariantCulture), row, 0, large: true);
            // The secondary tree is drawn smaller, inset by 12% of the size, rounded; size 24
            // gives 2.88, which rounds to 3.
            Add(LeaguePictures.Art.Rune, me.SecondaryTree.ToString(CultureInfo.InvariantCulture), row, 2, large: true, small: Math.Round(size * 0.12));
        }
        return grid;
    }

    static string[] LeagueFigures(MatchSummary match, MatchPlayer me)
    {
        var top = new List<string>();
        var facts = new List<string>();
        var kda = Ratio(me);
        if (kda is not null)
            facts.Add(kda);
        // The kill participation denominator in Arena is the summed kills of players sharing my
        // positive subteam. Elsewhere it is my team's kills. An Arena player with subteam 0 gets a
        // sum of 0 and so no KP.
        var brigade = match.Arena
            ? match.Players.Where(one => one.Subteam > 0 && one.Subteam == me.Subteam).Sum(one => one.Kills)
            : match.Players.Where(one => one.Team == me.Team).Sum(one => one.Kills);
        // The guard avoids dividing by zero and skips ratios above 100%. For example, 5 kills and
        // 7 assists out of 30 team kills gives "40% KP".
        if (brigade > 0 && me.Kills + me.Assists <= brigade)
            facts.Add(string.Format(Language.Numbers, Language.Of("{0:0}% KP"), 100.0 * (me.Kills + me.Assists) / brigade));
        if (facts.Count > 0)
            top.Add(string.Join(" · ", facts));
        // Arena gets no CS line. Per-minute CS appears only when Length exceeds 60, with Length/60
        // used as minutes; 180 CS at a length of 1800 gives 30 minutes and "6.0/min".
        if (!match.Arena)
            top.Add(match.Length > 60
                ? string.Format(Language.Numbers, Language.Of("{0} CS ({1:0.0}/min)"), me.Cs, me.Cs / (match.Length / 60.0))
                : string.Format(Language.Numbers, Language.Of("{0} CS"), me.Cs));
        return top.ToArray();
    }

    static string[] DotaFigures(MatchSummary match, MatchPlayer me)
    {
        var lines = new List<string>();
        var facts = new List<string>();
        var kda = Ratio(me);
        if (kda is not null)
            facts.Add(kda);
        // match.Ours serves as the team kill total here, with the same zero and over-100% guards
        // as League.
        if (match.Ours > 0 && me.Kills + me.Assists <= match.Ours)
            facts.Add(string.Format(Language.Numbers, Language.Of("{0:0}% KP"), 100.0 * (me.Kills + me.Assists) / match.Ours));
        if (facts.Count > 0)
            lines.Add(string.Join(" · ", facts));
        var farm = string.Format(Language.Numbers, Language.Of("{0} last hits"), me.Cs);
        // A negative GPM is left out; zero is still shown.
        if (me.Gpm >= 0)
            farm += " · " + string.Format(Language.Numbers, Language.Of("{0} GPM"), me.Gpm);
        lines.Add(farm);
        return lines.ToArray();
    }

    static Border Face(MatchPlayer player, double size, double corner, bool hero = false)
    {
        // Until art arrives, the tile shows the first letter of the champion name, or nothing for
        // an empty name.
        var box = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(corner), ClipToBounds = true, Background = Blank,
            Child = new TextBlock { Text = player.Champion.Length > 0 ? player.Champion[..1] : "", FontSize = size * 0.4, FontWeight = Avalonia.Media.FontWeight.SemiBold,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center } };
        // Dota heroes use DotaPictures; everything else uses League champion art. Each passes an
        // immediate lookup plus a deferred loader.
        if (hero)
            MatchChip.Fill(box, DotaPictures.Ready(player.Key), () => DotaPictures.FaceAsync(player.Key), null);
        else
            MatchChip.Fill(box, LeaguePictures.Ready(LeaguePictures.Art.Champion, player.Key), () => LeaguePictures.LoadAsync(LeaguePictures.Art.Champion, player.Key), null);
        return box;
    }

    public static Border GamePicture(string game, double size)
    {
        // "Monitor" gets a fixed glyph at 55% of the size instead of any icon lookup.
        if (game == "Monitor")
        {
            var glyph = Icons.Ink("\uE685", Math.Round(size * 0.55));
            glyph.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center; glyph.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            glyph.Opacity = 0.8;
            return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size >= 40 ? 8 : 6), Background = Blank, Child = glyph };
        }
        var title = GameTitle(game);
        Border clip;
        // The tile's letter is the first character of GameTitle, upper-cased. Corners are 8 at a
        // size of 40 or more, otherwise 6.
        var box = clip = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size >= 40 ? 8 : 6), ClipToBounds = true, Background = Blank,
            Child = new TextBlock { Text = title.Length > 0 ? title[..1].ToUpperInvariant() : "", FontSize = size * 0.42, FontWeight = Avalonia.Media.FontWeight.SemiBold, Opacity = 0.75,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center } };
        // An empty game name keeps the letter tile. Otherwise Icon runs without being awaited and
        // fills the same border later.
        if (game.Length > 0)
            Icon(box, game);
        return clip;
    }

    /// <summary>
    /// Because this is async void, loader exceptions are caught and end the method quietly. The
    /// Steam lookup runs only when the library icon comes back null.
    /// </summary>
    static async void Icon(Border box, string game)
    {
        Bitmap? bitmap;
        try
        {
            bitmap = await LibraryView.GameIcon(game) ?? await SteamIcon(game);
        }
        catch (Exception) { return; }
        if (bitmap is null)
            return;
        var image = new Image { Source = bitmap, Stretch = Stretch.UniformToFill };
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        // The placeholder background is cleared and the letter is replaced, so only the bitmap
        // shows.
        box.Background = null;
        box.Child = image;
    }

    static Task<Bitmap?> SteamIcon(string game)
    {
        var title = GameTitle(game);
        // The catalog entry must have a positive Steam id and match either the raw game string or
        // its title, ignoring case. When nothing matches, the id is 0.
        var appid = GameEventCatalog.Games.FirstOrDefault(one =>
            one.SteamAppId > 0 && (one.Name.Equals(game, StringComparison.OrdinalIgnoreCase) || one.Name.Equals(title, StringComparison.OrdinalIgnoreCase)))?.SteamAppId ?? 0U;
        // The task itself is cached under (appid, title), so later calls reuse it. A failed load
        // stays cached as a null result.
        if (!SteamIcons.TryGetValue((appid, title), out var task))
            SteamIcons[(appid, title)] = task = Task.Run(() =>
            {
                try
                {
                    // With no catalog id, the installed-games lookup by title is tried. An id of 0
                    // means no art and a null result.
                    var id = appid > 0 ? appid : InstalledGames.SteamAppIdByName(title);
                    var art = id > 0 ? InstalledGames.SteamArt(id, null) : null;
                    return art is null ? null : new Bitmap(art);
                }
                catch (Exception) { return null; }
            });
        return task;
    }

    static string Where(MatchSummary match, bool map = true, bool mode = true)
    {
        // A non-empty League mode string takes priority over the generic map and mode text.
        if (match.League && MatchPanel.LeagueMode(match) is { Length: > 0 } leagueMode)
            return leagueMode;
        var text = MatchPanel.Where(match, map, mode);
        var cut = text.LastIndexOf(" · ", StringComparison.Ordinal);
        // For a match with a positive length, the last " · " segment is cut off, e.g. "A · B · C"
        // becomes "A · B". With no separator the result is empty. With zero length the text is
        // kept whole.
        return match.Length > 0 && cut >= 0 ? text[..cut] : (match.Length > 0 ? "" : text);
    }

    /// <summary>
    /// A player counts as idle when every tracked counter is zero or negative; Rocket checks its
    /// own five counters.
    /// </summary>
    static bool Idle(MatchSummary match, MatchPlayer me)
        => !match.Rocket
            ? me.Kills <= 0 && me.Deaths <= 0 && me.Assists <= 0 && me.Cs <= 0
            : me.Goals <= 0 && me.Assists <= 0 && me.Saves <= 0 && me.Shots <= 0 && me.Score <= 0;
    /// <summary>
    /// Returns null with no kills, assists or deaths. With deaths it returns (K+A)/D, e.g. 4/2/6
    /// gives "5.00 KDA". With zero deaths but some K+A it returns "Perfect KDA".
    /// </summary>
    static string? Ratio(MatchPlayer me) => me.Kills + me.Assists <= 0 && me.Deaths <= 0 ? null
        : me.Deaths > 0 ? string.Format(Language.Numbers, Language.Of("{0:0.00} KDA"), (double)Math.Max(0, me.Kills + me.Assists) / me.Deaths)
        : Language.Of("Perfect KDA");

    static TextBlock Kda(MatchSummary match, MatchPlayer me, bool thin)
    {
        // Negative values mean unknown and are shown as a dash.
        static string Said(int value) => value >= 0 ? value.ToString(CultureInfo.CurrentCulture) : "-";
        var line = new TextBlock { FontSize = thin ? 15 : 16, FontWeight = Avalonia.Media.FontWeight.SemiBold };
        // Rocket reuses the three slots for goals, assists and saves.
        var (first, defense, offense) = match.Rocket ? (me.Goals, me.Assists, me.Saves) : (me.Kills, me.Deaths, me.Assists);
        line.Inlines!.Add(new Run(Said(first) + " / "));
        var middle = new Run(Said(defense));
        // Only the non-Rocket middle number, deaths, is tinted.
        if (!match.Rocket)
            middle.Foreground = Palette.OnGround(Deaths);
        line.Inlines.Add(middle);
        line.Inlines.Add(new Run(" / " + Said(offense)));
        if (match.Pentas > 0)
            line.Inlines.Add(new Run("  " + MatchChip.Pentas(match.Pentas)) { FontSize = 12, Foreground = GameEventText.Five });
        Display.Face(line, Display.Kind.Figure);
        return line;
    }

    static string[] OtherFigures(MatchSummary match, MatchPlayer me)
    {
        var top = new List<string>();
        var bottom = new List<string>();
        if (match.Rocket)
        {
            // The scoring percentage needs at least one shot and at most as many goals as shots; 2
            // goals from 5 shots gives "40% scored".
            if (me.Shots > 0 && me.Goals >= 0)
            {
                top.Add(Counted(me.Shots, "1 shot", "{0} shots"));
                if (me.Goals <= me.Shots)
                    top.Add(string.Format(Language.Numbers, Language.Of("{0:0}% scored"), 100.0 * me.Goals / me.Shots));
            }
            if (me.Demos > 0)
                bottom.Add(Counted(me.Demos, "1 demo", "{0} demos"));
            if (me.Score > 0)
                bottom.Add(Counted(me.Score, "1 point", "{0} points"));
        }
        else
        {
            var kda = Ratio(me);
            if (kda is not null)
                top.Add(kda);
            // The headshot share divides by KillsSeen, and only when KillsSeen is at least Kills.
            if (me.KillsSeen > 0 && me.KillsSeen >= me.Kills && me.Headshots >= 0)
                top.Add(string.Format(Language.Numbers, Language.Of("{0:0}% HS"), 100.0 * me.Headshots / me.KillsSeen));
            if (me.Mvps > 0)
                bottom.Add(Counted(me.Mvps, "1 MVP", "{0} MVPs"));
        }
        // Empty lines are dropped, so zero, one or two lines come back.
        return new[] { string.Join(" · ", top), string.Join(" · ", bottom) }.Where(line => line.Length > 0).ToArray();
    }

    static Grid Items(MatchPlayer me, double size, bool trinket = true)
    {
        // Three item columns with 3 px gaps, then a 5 px gap and a trinket column of the given
        // size. The two rows are separated by a 3 px gap.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"Auto,{3},Auto,{3},Auto,{5},{size}"),
            RowDefinitions = new RowDefinitions($"Auto,{3},Auto")
        };
        var ids = Slots(me.Items);
        for (var i = 0; i < (trinket ? 7 : 6); i++)
        {
            var box = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(4), ClipToBounds = true, Background = Blank };
            // An id of 0 leaves the cell as an empty blank square.
            if (ids[i] > 0)
            {
                var id = ids[i].ToString(CultureInfo.InvariantCulture);
                MatchChip.Fill(box, LeaguePictures.Ready(LeaguePictures.Art.Item, id), () => LeaguePictures.LoadAsync(LeaguePictures.Art.Item, id), null);
            }
            // Bag slots map to columns 0, 2, 4 and rows 0, 2, skipping the gap tracks; i = 4 lands
            // at column 2, row 2. Slot 6, the trinket, spans both rows as a circle.
            if (i < 6)
            {
                Grid.SetColumn(box, i % 3 * 2);
                Grid.SetRow(box, i / 3 * 2);
            }
            else { Grid.SetColumn(box, 6); Grid.SetRowSpan(box, 3); box.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center; box.CornerRadius = new CornerRadius(size / 2); }
            grid.Children.Add(box);
        }
        return grid;
    }

    /// <summary>The seven loadout cells: six bag slots, then the trinket.</summary>
    public static int[] Slots(IReadOnlyList<int> items)
    {
        // Zero-filled, so unused cells stay 0 and render empty.
        var slots = new int[7];
        // Seven or more ids are taken positionally, and anything past the seventh is ignored.
        if (items.Count >= 7)
        {
            for (var slot = 0; slot < 7; slot++)
                slots[slot] = items[slot];
            return slots;
        }
        // Shorter lists are sorted: ids in Trinkets go to cell 6, with the last one winning, and
        // others fill bag cells in order, with any beyond six dropped. If 3340 is a trinket,
        // [1001, 3340, 3006] gives [1001, 3006, 0, 0, 0, 0, 3340].
        var bags = 0;
        foreach (var id in items)
            if (Trinkets.Contains(id))
                slots[6] = id;
            else if (bags < 6)
                slots[bags++] = id;
        return slots;
    }

    static StackPanel Teams(MatchSummary match, double size)
    {
        // Without a known player, "ORDER" is treated as our team. Our row comes first, then the
        // rest, five faces at most per row.
        var mine = match.Me?.Team ?? "ORDER";
        var panel = new StackPanel { Spacing = 3 };
        foreach (var ours in new[] { true, false })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            foreach (var player in match.Players.Where(player => (player.Team == mine) == ours).Take(5))
            {
                var face = Face(player, size, 3);
                // The player's own face stays fully opaque and gets a border; the others are
                // dimmed to 70%.
                face.Opacity = player.Me ? 1 : 0.7;
                if (player.Me)
                {
                    // Uses the theme's primary text brush when the resource resolves, otherwise
                    // white.
                    face.BorderBrush = Application.Current?.FindResource("TextFillColorPrimaryBrush") as IBrush ?? Palette.White;
                    face.BorderThickness = new Thickness(1.5);
                }
                row.Children.Add(face);
            }
            panel.Children.Add(row);
        }
        return panel;
    }

    static Control Rounds(MatchSummary match, double tall)
    {
        // A 6 px gap opens before every 12th round, or every 8th in "scrimcomp2v2". int.MaxValue
        // makes Rocket rounds never split, since i > 0 excludes the only multiple. With 12, the
        // gap falls before the 13th bar.
        var per = match.Rocket ? int.MaxValue : match.Mode == "scrimcomp2v2" ? 8 : 12;
        // A win or loss bar takes half of the height after a 3 px gap. Wins hang from the top and
        // losses from the bottom; any other value gives a 3 px centered tick.
        var each = (tall - 3) / 2;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Height = tall };
        for (var i = 0; i < match.Rounds.Count; i++)
        {
            var round = match.Rounds[i];
            var mine = round.Ours == 1;
            panel.Children.Add(new Border
            {
                Width = 7, Height = round.Ours is 0 or 1 ? each : 3, CornerRadius = new CornerRadius(2),
                VerticalAlignment = round.Ours is 0 or 1 ? (mine ? global::Avalonia.Layout.VerticalAlignment.Top : global::Avalonia.Layout.VerticalAlignment.Bottom) : global::Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(i > 0 && i % per == 0 ? 6 : 0, 0, 0, 0),
                Background = round.Ours switch { 1 => new SolidColorBrush(Win, 1), 0 => new SolidColorBrush(Loss, 0.85), _ => Blank }
            });
        }
        return panel;
    }

    static Control Partners(MatchSummary match, MatchPlayer me, double size)
    {
        // The width fits five faces with 2 px between them: 5 × size + 4 × 2.
        var panel = new StackPanel { Spacing = 3, Width = 5 * size + 8 };
        // Only a positive subteam shows partners, at most two, excluding the player.
        if (me.Subteam > 0)
            foreach (var player in match.Players.Where(player => player.Subteam == me.Subteam && !player.Me).Take(2))
            {
                var face = Face(player, size, 3);
                face.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                panel.Children.Add(face);
            }
        return panel;
    }

    /// <summary>
    /// In Arena, a known place of 3 or better counts as a win. Otherwise the result string decides,
    /// and anything but "win" or "loss" is even.
    /// </summary>
    static Color Outcome(MatchSummary match) => match.Arena && match.Place > 0
        ? match.Place <= 3 ? Win : Loss
        : match.Result switch { "win" => Win, "loss" => Loss, _ => Even };
}
