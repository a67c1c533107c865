/*
 * Builds the controls for play history rows: the expandable card for a play run, its clickable
 * head line with a thumbnail or player-face summary, and the detail pane shown for a single entry.
 * Cards build their bodies lazily; when a PlayHands.Open callback is set ("studio" mode), clicking
 * a head calls it instead of expanding inline. Heads in studio mode register with OpenMarks under
 * OpenKey, so MarkOpened and MarkPicked can restyle a row later. The pane's clip tiles are sized
 * twice: PaneContent stores a ClipFit rule, and FitClips refits it once the available height is
 * known. Inside and Insides find the entries that fall within a run.
 */
using System.Globalization;
using System.Threading;
using Avalonia;
using Avalonia.VisualTree;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static partial class PlayRows
{
    static DispatcherTimer? _litCheck;
    static DispatcherTimer? _dayWatch;

    /// <summary>
    /// Win32 GetCursorPos writes the pointer's screen position into the struct and returns false if
    /// it fails; the two int fields of CursorPoint are in the order the native POINT uses.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static extern bool GetCursorPos(out CursorPoint point);

    /// <summary>The pointer's place as user32 gives it, in screen pixels.</summary>
    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The sum of the four Columns widths plus 171 fixed pixels: the 14-pixel gaps, 16, the
    /// 89-pixel shot width the summary strips use, and 10. For example, columns of 100, 80, 40 and
    /// 200 give 591.
    /// </summary>
    public static double WideRow
    {
        get
        {
            var (day, hand, gap, rest) = Columns(true);
            return 14 + day + 14 + hand + 14 + gap + 14 + rest + 16 + 89 + 10;
        }
    }

    /// <summary>
    /// Entries with a match are keyed by match id; others by game plus start ticks, formatted
    /// invariantly so the key does not change with culture.
    /// </summary>
    public static string OpenKey(PlayEntry row) => row.Match is { } match ? match.Id : row.Game + "|" + row.Start.Ticks.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Layer under the grid whose background Openable's callback switches between the hover brush
    /// and transparent; it ignores hits so clicks reach the row.
    /// </summary>
    static Border OpenedLayer()
    {
        return new Border
        {
            Background = Brushes.Transparent,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Equals WideRow + 285: one 89-pixel shot slot is swapped for 356 plus 18.
    /// </summary>
    public static double RowsCap => WideRow - 89 + 356 + 18;

    /// <summary>
    /// Only studio heads get an end mark; it starts as the same glyph Openable shows for the closed
    /// state.
    /// </summary>
    static TextBlock? EndMark(bool studio)
    {
        if (!studio) return null;
        var mark = Icons.Ink("\uE48E", 12, null);
        mark.Foreground = Palette.QuietMark;
        mark.IsHitTestVisible = false;
        return mark;
    }

    static Panel EndSlot(TextBlock mark) => new() { Width = 24, Height = 24, Margin = new(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Children = { mark } };
    /// <summary>
    /// Studio mode means a row opens through hands.Open rather than expanding in place.
    /// </summary>
    static bool Studio(PlayHands hands) => hands.Open is not null;

    /// <summary>
    /// Tags the face with OpenKey(row) and registers two callbacks: one restyles the opened layer,
    /// and the other turns the chevron (if any) between two glyphs, animated when turn is true. A
    /// later registration for the same face replaces the earlier one.
    /// </summary>
    static void Openable(Control face, PlayEntry row, Border opened, TextBlock? chevron = null)
    {
        face.Tag = OpenKey(row);
        OpenMarks.AddOrUpdate(face, new RowMark(on => opened.Background = on ? Palette.ButtonHover : Brushes.Transparent,
            (on, turn) =>
            {
                if (chevron is not null)
                    ChevronTurn.Point(chevron, on ? "\uE48C" : "\uE48E", 12, turn, EditorView.SlideProgressForTest);
            }));
    }

    /// <summary>
    /// Faces that were never made Openable are silently ignored here and in MarkOpened.
    /// </summary>
    static void MarkPicked(Control face, bool? on)
    {
        if (OpenMarks.TryGetValue(face, out var mark)) mark.Pick(on);
    }

    public static void MarkOpened(Control face, bool on, bool turn = true)
    {
        if (OpenMarks.TryGetValue(face, out var mark)) mark.Open(on, turn);
    }

    /// <summary>
    /// Detail pane for one entry: a match head with a board or sheet when the entry has a match,
    /// otherwise a game banner, followed by clip tiles when there are files. The ClipFit rule
    /// starts with width -1 and is sized later by FitClips.
    /// </summary>
    public static Control PaneContent(PlayEntry row, PlayHands hands, CancellationToken cancel, Action close, bool restOpen = false, Action<bool>? restOpened = null, bool chips = false)
    {
        var holder = new StackPanel();
        var files = row.Files;
        // Prefers what Opens picks and falls back to the first file; stays null when there are no
        // files.
        var picture = files.Count == 0 ? null : Opens(files) ?? files[0];
        if (row.Match is { } match)
        {
            holder.Children.Add(MatchSheet.Head(match, picture, Picture(match, 72, row.Game), Shut(close), cancel, 0, false));
            if (match.League && match.Players.Count > 0)
            {
                // Uses a three-column board when the pane is at least 420 wide, otherwise two.
                var board = MatchPanel.Board(match, MatchPane.Inside >= 420 ? 3 : 2);
                board.Margin = default;
                holder.Children.Add(board);
            }
            else if (MatchSheet.Body(match) is { } sheet)
                holder.Children.Add(sheet);
        }
        else
            holder.Children.Add(MatchSheet.Banner(GamePicture(row.Game, 72), GameTitle(row.Game), null, Day(row.Start), null, null, picture, null, Shut(close), cancel, Kinds(files)));
        if (files.Count > 0)
        {
            var tiles = new WrapPanel();
            // Tiles are capped at 24 unless restOpen asks for every file; the rule's Count stays
            // at the capped number either way.
            var count = Math.Min(files.Count, 24);
            var all = restOpen;

            tiles.Tag = new ClipFit(count, -1, room => Fill(tiles, files, hands, cancel, all ? files.Count : count, restOpened, chips, tileWidth: room));
            // Adds a top gap only below a match board or sheet; the negative right and bottom
            // margins let the wrapped tiles run past the panel edge.
            tiles.Margin = new Thickness(0, row.Match == null ? 0 : 16, -10, -14);
            holder.Children.Add(tiles);
        }

        return holder;
    }

    public static Control MatchHead(MatchSummary match, SavedFile? picture, CancellationToken cancel, double across)
        => MatchSheet.Head(match, picture, Picture(match, 72), null, cancel, across, true);

    /// <summary>
    /// Finds the last WrapPanel carrying a ClipFit in a pane built by PaneContent; other content is
    /// left untouched.
    /// </summary>
    public static void FitClips(Control content, double room)
    {
        if (content is StackPanel holder
            && holder.Children.OfType<WrapPanel>().LastOrDefault() is { } tiles
            && tiles.Tag is ClipFit rule)
        {
            // Height used above the tiles: their offset inside the holder plus the content's
            // bottom margin, so room - bottom is what the tiles can fill.
            var bottom = (tiles.TranslatePoint(default, holder)?.Y ?? 0) + content.Margin.Bottom;
            var width = ClipWidth(rule.Count, room - bottom);
            // Refits only on a change of at least one pixel, so fractional shifts do not refill
            // the tiles.
            if (Math.Abs(width - rule.Width) >= 1) rule.Refit(width);
        }
    }

    /// <summary>
    /// Gives full pane width when every clip fits stacked at that width, otherwise about half. With
    /// Inside = 420: pane = 416, and a clip takes round(416*117/208) + 50 = 284. Three clips need
    /// 852, so a height of 852 or more gives 416 and less gives floor(215 - 14) = 201.
    /// </summary>
    public static double ClipWidth(int count, double height)
    {
        var pane = MatchPane.Inside - 4;
        var squeezed = Math.Floor((MatchPane.Inside + 10) / 2 - 14);
        if (count == 1) return pane;
        // 117/208 reduces to 9/16, so this is a 16:9 clip height at pane width plus 50 per clip.
        return count * (Math.Round(pane * 117 / 208) + 50) <= height ? pane : squeezed;
    }

    static Button Shut(Action close)
    {
        var shut = new Button
        {
            Width = 22,
            Height = 22,
            Padding = default,
            BorderThickness = default,
            CornerRadius = new(4),
            Background = Brushes.Transparent,
            Margin = new Thickness(8, 0, 0, 0),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Content = Icons.Ink("\uE6D3", 13),
        };
        // Tooltip and automation name use the same localized word; only the tooltip shows the Esc
        // hint.
        ToolTip.SetTip(shut, Language.Of("Close") + " (Esc)");
        AutomationProperties.SetName(shut, Language.Of("Close"));
        shut.Click += (_, _) => close();
        return shut;
    }

    public static Border ChampionFace(MatchPlayer player, double size, bool hero = false)
        => Face(player, size, 4, hero);

    /// <summary>
    /// Linear version: entries of the same game whose span lies within the run, with one second of
    /// slack on each side, newest first by When.
    /// </summary>
    public static List<PlayEntry> Inside(PlayEntry run, IEnumerable<PlayEntry> apart)
        => apart.Where(one => one.Game == run.Game
            && one.Start >= run.Start.AddSeconds(-1) && one.End <= run.End.AddSeconds(1))
            .OrderByDescending(When).ToList();

    /// <summary>
    /// Indexed version of Inside, built once for many runs. Per game, entries with End &gt;= Start
    /// are sorted by Start so a binary search can find the first candidate. Entries with End &lt;
    /// Start go into a separate list, because one can start after the window yet still end inside
    /// it, and the sorted scan stops at the window's end.
    /// </summary>
    public static Func<PlayEntry, List<PlayEntry>> Insides(IReadOnlyList<PlayEntry> apart)
    {
        var games = new Dictionary<string, (DateTime[] starts, int[] ends, List<int> open)>(StringComparer.Ordinal);
        foreach (var group in Enumerable.Range(0, apart.Count).GroupBy(i => apart[i].Game, StringComparer.Ordinal))
        {
            var ends = group.Where(i => apart[i].End >= apart[i].Start).OrderBy(i => apart[i].Start).ToArray();
            games[group.Key] = (ends.Select(i => apart[i].Start).ToArray(), ends,
                group.Where(i => apart[i].End < apart[i].Start).ToList());
        }
        return run =>
        {
            // Games absent from the list yield an empty result.
            if (!games.TryGetValue(run.Game, out var one)) return [];
            var from = run.Start.AddSeconds(-1);
            var to = run.End.AddSeconds(1);
            var at = 0;
            var high = one.starts.Length;
            // Lower bound: at ends as the first position whose start is not before from.
            while (at < high)
            {
                var middle = (at + high) / 2;
                if (one.starts[middle] < from) at = middle + 1;
                else high = middle;
            }
            var found = new List<int>();
            // Starts are sorted, so the scan stops once a start passes to; each candidate must
            // still end by to.
            for (var i = at; i < one.starts.Length && one.starts[i] <= to; i++)
                if (apart[one.ends[i]].End <= to) found.Add(one.ends[i]);
            found.AddRange(one.open.Where(i => apart[i].Start >= from && apart[i].End <= to));
            // Sorting indices restores input order before the stable OrderByDescending, so ties
            // come out in the same order Inside gives.
            found.Sort();
            return found.Select(i => apart[i]).OrderByDescending(When).ToList();
        };
    }

    /// <summary>
    /// Card for a run: a head line and a body built on first expansion. When lets is given, only
    /// allowed inside entries count as the card's matches, and each is expected to carry a match.
    /// </summary>
    public static Control Card(PlayEntry run, IReadOnlyList<PlayEntry> inside, PlayHands hands, bool open, CancellationToken cancel, Func<PlayEntry, bool>? lets = null, bool named = true, bool bare = false, Action<bool>? turned = null)
    {
        bool Allowed(PlayEntry one) => lets?.Invoke(one) ?? true;
        List<MatchSummary> matches = lets is null ? run.Matches : [.. inside.Where(Allowed).Select(one => one.Match!)];
        // Bare cards with matches skip the head and build the body at once.
        if (bare && run.Matches.Count > 0)
        {
            var stack = new StackPanel();
            Build(stack, run, inside, hands, cancel, lets, touching: true);
            if (Studio(hands)) return StudioFrame(stack);
            return new Border { CornerRadius = new(3), BorderThickness = new(1), BorderBrush = Palette.SurfaceEdge, ClipToBounds = true, Background = Palette.Filled, Child = stack };

        }

        var tone = matches.Count == 0 ? Run : Record(matches);
        var body = new StackPanel { IsVisible = false };
        // Build runs at most once per card; later toggles only flip visibility and report through
        // turned.
        var built = false;
        var opens = hands.Open;

        void Expand()
        {
            if (!built)
            {
                built = true;
                Build(body, run, inside, hands, cancel, lets, touching: true);
            }
            body.IsVisible = true;
            turned?.Invoke(true);
        }

        void Toggle()
        {
            if (!body.IsVisible)
            {
                Expand();
                return;
            }
            body.IsVisible = false;
            turned?.Invoke(false);
        }

        void Hand() => opens!(run);

        // With an Open callback the head hands the run outward and the inline body is never built
        // by clicking.
        Action toggle = opens is not null ? Hand : Toggle;
        var summary = Summary(run, matches, FilesOf(inside), hands, toggle, cancel);

        Control head = Head(run, tone, summary, toggle, named, Studio(hands));

        // Runs after head and summary exist, so a card created open builds its body and reports
        // turned(true) right away.
        if (open) Expand();

        var backdrop = new Panel { IsHitTestVisible = false };
        if (Studio(hands))
            return StudioFrame(new Behind { Children = { backdrop, new StackPanel { Children = { head, body } } } });

        return new Border
        {
            CornerRadius = new(3),
            BorderThickness = new(1),
            BorderBrush = Palette.SurfaceEdge,
            ClipToBounds = true,
            Background = Palette.Filled,
            Child = new Behind { Children = { backdrop, new StackPanel { Children = { head, body } } } },
        };
    }

    // Summary line: the match and its date.
    static Control Head(PlayEntry run, Color tone, Control summary, Action? toggle, bool named, bool markable = false)
    {
        // Named heads show the game title with a tip when cut off; unnamed ones show the start
        // time as a figure.
        var title = Words(named ? GameTitle(run.Game) : Clock(run.Start), 14.0, FontWeight.Normal, null, named ? Display.Kind.Heading : Display.Kind.Figure);
        if (named) TipWhenCut(title, GameTitle(run.Game));
        var at = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(named ? 12 : 0, 0, 8, 0),
            Children = { title },
        };

        if (markable && run.Files.Count > 0) // A human file name can outrun the column, so read it up whole.
        {
            var kinds = Small(Kinds(run.Files));
            TipWhenCut(kinds, kinds.Text ?? "");
            at.Children.Add(kinds);
        }
        var (day, hand, gap, _) = Columns(true);
        at.Margin = new Thickness(0, 0, 8, 0);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(named ? $"{day},14,{hand + 14 + gap},14,*,Auto" : "0,0,200,14,*,Auto"),
            Margin = new Thickness(14, 0, 10, 0),
        };
        Grid.SetColumn(at, 2);
        Grid.SetColumn(summary, 4);
        var chevron = EndMark(markable);
        if (chevron is not null)
        {
            var end = EndSlot(chevron);
            Grid.SetColumn(end, 5);
            grid.Children.Add(end);
        }
        if (named)
        {
            var art = GamePicture(run.Game, 50);
            art.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            art.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            grid.Children.Add(new Panel { Children = { art } });
        }
        grid.Children.Add(at);
        grid.Children.Add(summary);

        var hover = new Border { Background = Brushes.Transparent, IsHitTestVisible = false };
        var opened = OpenedLayer();
        // Layers stack hover, opened, then grid, so both highlights sit under the content.
        var line = new Border { Height = 62, Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Child = new Panel { Children = { hover, opened, grid } } };
        if (markable) Openable(line, run, opened, chevron);
        line.PointerEntered += (_, _) => hover.Background = GlintOn(line);
        line.PointerExited += (_, _) => hover.Background = Brushes.Transparent;
        // Keyboard focus uses the same hover highlight as the pointer, and activation runs the
        // same toggle as a click.
        Keyed(line, () => title.Text ?? "", toggle, on => hover.Background = on ? GlintOn(line) : Brushes.Transparent);
        Clicked(line, toggle);
        return line;
    }

    /// <summary>
    /// Without player faces, the summary shows up to ten 89×50 shots from the left. With faces, it
    /// shows them beside at most three shots. Total is always the full file count, and the strip's
    /// More press opens the whole run.
    /// </summary>
    static Control Summary(PlayEntry run, IReadOnlyList<MatchSummary> matches, Func<MatchSummary, IReadOnlyList<SavedFile>> files, PlayHands hands, Action? openAll, CancellationToken cancel)
    {
        if (!HasFaces(matches))
        {
            var strip = new Strip { ShotWidth = 89, ShotHeight = 50, Total = run.Files.Count, Cancel = cancel, Files = run.Files, FromLeft = true, Height = 50, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            foreach (var file in run.Files.Take(10))
                strip.Children.Add(Shot(file, run.Files, hands, 89, 50, cancel, false, true));
            strip.MorePressed += () => openAll?.Invoke();
            return strip;
        }

        var faces = Faces(matches, files, hands, 50, openAll, run.Game);
        var tiles = new Strip { ShotWidth = 89, ShotHeight = 50, Total = run.Files.Count, Cancel = cancel, Files = run.Files, Height = 50, VerticalAlignment = VerticalAlignment.Center };
        foreach (var file in run.Files.Take(3))
            tiles.Children.Add(Shot(file, run.Files, hands, 89, 50, cancel, false, true));
        tiles.MorePressed += () => openAll?.Invoke();
        return new Shared { Lead = Strip.Reach(10, 89, 50), Children = { faces, tiles } };
    }
}
