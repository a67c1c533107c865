/*
 * Builds the home view's session pieces: the stage bar with its play button and last-played label,
 * the row of match and file cards for a run, the "+N" overflow card and the tile for the sessions
 * grid. StageBar uses the game's start info if it is already known; if it is still pending,
 * RestageWhenKnown waits once per task and token and then calls Restage so the stage is built
 * again. Along adds up to twelve cards, first one per match and then files no match claimed, and
 * leaves the remainder to the Fit's More card. The card builders add resize callbacks to Resizes,
 * and SessionTile also stores its picture and accent border against the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class HomeView
{
    /// <summary>
    /// Returns null when nothing was added, which is the case for "Monitor": it gets neither a play
    /// button nor a label. The flip closure is stored in _stageFollows so it can be run again later
    /// against the current _capturing value.
    /// </summary>
    private Control StageBar(PlayEntry run, CancellationToken cancel)
    {
        var bar = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 24, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };

        // Only a task that completed successfully is read here. A faulted or cancelled one leaves
        // program and launch null and is not awaited, so no play button appears.
        var start = GameShelf.StartOfAsync(run.Game);
        string? program = null;
        GameLaunch? launch = null;
        if (start.IsCompletedSuccessfully)
        {
            (program, launch) = start.Result;
        }
        if (!start.IsCompleted)
        {
            // While the start info is pending the bar is drawn without a play button.
            // RestageWhenKnown rebuilds the stage once the info arrives.
            RestageWhenKnown(start, cancel);
        }

        var game = run.Game;
        // When play reports a hand-off, the game is held until twenty seconds from now. That time
        // is passed back in on later builds through _playHeld, so a rebuilt bar keeps the hold;
        // with no entry it gets default.
        var play = launch is not null && game != "Monitor"
            ? GamesParts.Play(launch, handed => { if (handed) _playHeld[game] = DateTime.Now.AddSeconds(20); }, true, _playHeld.TryGetValue(game, out var held) ? held : default)
            : null;
        Panel? gate = null;
        // The gate panel wraps the button so flip can dim it and block pointer input as a whole.
        if (play is not null) bar.Children.Add(gate = new Panel { Children = { play } });

        var day = PlayRows.Day(run.End, null, false, false);
        var moment = new TextBlock { Text = day };
        var steps = new List<Control> { };
        if (game != "Monitor")
        {
            // An empty game name reads "Last saved", and any other name reads "Last played". Both
            // are looked up through Language.Of.
            steps.Add(Labeled(Garmeza.Gui.Settings.Language.Of(game.Length is 0 ? "Last saved" : "Last played"), moment, false));
        }
        foreach (var step in steps)
        {
            bar.Children.Add(step);
        }

        if (bar.Children.Count is 0)
        {
            return null!;
        }

        void flip()
        {
            // The game counts as running while the recorder follows its program.
            var ga = program is not null && string.Equals(program, _capturing, StringComparison.OrdinalIgnoreCase);
            if (play is not null) play.IsEnabled = !ga;
            gate?.Opacity = ga ? 1 : .48;
            gate?.IsHitTestVisible = !ga;
        }
        flip();
        _stageFollows = flip;
        return bar;
    }

    private async void RestageWhenKnown(Task<(string? program, GameLaunch? launch)> start, CancellationToken cancel)
    {
        // If StageBar is rebuilt while the same task is still pending under the same token, the
        // second call returns here, so Restage runs once per task and token. A new task or token
        // replaces the tracked pair.
        if (_startAwaited is (var tracked, var token) && ReferenceEquals(tracked, start) && token == cancel) return;
        _startAwaited = (start, cancel);
        try
        {
            var (program, launch) = await start;
            // When both values are null there is nothing new to draw. A cancelled token also skips
            // the rebuild.
            if (program is null && launch is null || cancel.IsCancellationRequested) return;
        }
        catch (Exception)
        {
            // A failed lookup leaves the bar as drawn, without a play button.
            return;
        }
        Restage();
    }

    private static T OnArt<T>(T words) where T : Avalonia.Visual => ArtWords.Lift(words);

    /// <summary>
    /// Pairs each match of the run with its own files from the inside entries and an action that
    /// raises HistoryRequested for that match's row. ToList fixes the list when the method is
    /// called.
    /// </summary>
    private IReadOnlyList<PickedMatch> PickedOf(PlayEntry run, List<PlayEntry> inside)
    {
        var files = PlayRows.FilesOf(inside);
        return run.Matches.Select(match =>
        {
            var mine = files(match);
            var row = RowOf(match, run, inside, mine);
            return new PickedMatch(match, mine, () => HistoryRequested?.Invoke(row.Game, row.Start));
        }).ToList();
    }

    /// <summary>
    /// Returns an empty list until something has been drawn. Otherwise it searches the entries of
    /// every drawn session.
    /// </summary>
    private List<PlayEntry> InsideOf(PlayEntry run) =>
        _lastDrawn is (var sessions, _) ? PlayRows.Inside(run, sessions.SelectMany(session => session.Entries)) : [];

    private Fit Along(PlayEntry run, List<PlayEntry> inside, IReadOnlyList<PickedMatch> matches, PlayHands hands, CancellationToken cancel)
    {
        var along = new Fit { Sized = StageCardsTall };
        var pictures = _stagePictures;
        var files = PlayRows.FilesOf(inside);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var maps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var next = 0;
        var full = false;
        var widest = 60;
        foreach (var match in run.Matches)
        {
            var own = files(match);
            // Files are added to taken before Take is asked. This keeps files of matches past the
            // twelve-card limit out of the loose list as well.
            taken.UnionWith(own.Select(file => file.Path));
            // A fileless, non-league match is stale if it is a Rocket match, has no map, or
            // repeats a map seen earlier in this run. For example, with two fileless matches on
            // map X, the first is not stale and the second is. Matches with files never record
            // their map.
            var stale = own.Count == 0 && !match.League && (match.Rocket || match.Map.Length == 0 || !maps.Add(match.Map));
            if (!Take(HomePieces.Tall(match))) continue;

            Func<double, double, double, double>? resize = null;

            var poster = own.FirstOrDefault(file => Garmeza.Gui.Settings.FileKinds.IsVideo(file.Path));
            // A card with a clip previews it under the pointer, as the game page's cards do.
            Action<Border, Panel>? notes = poster is null ? null
                : (shell, canvas) => PlayRows.Preview(shell, canvas, poster, hands, cancel);

            var row = RowOf(match, run, inside, own);
            var card = HomePieces.MatchCard(match, run.Game, pictures, () => OpenPane(row), cancel, false, own.FirstOrDefault(),
                stale, true, true, true, given => resize = given, 15, false, false, notes,
                _openMarks.Mark(PlayRows.OpenKey(row)));
            // A resize callback exists only when MatchCard handed one over through the given
            // callback.
            if (resize is not null) Resizes.AddOrUpdate(card, resize);
            hands.Picks?.Card(card, own, match, () => HistoryRequested?.Invoke(row.Game, row.Start), null);
            along.Children.Add(Arriving(card, own.Select(FileKey).Append(MatchKey(match)).ToArray()));
        }
        hands.Picks?.Listed(matches, _pageMatches);

        // Loose files are those no match claimed, compared by path ignoring case, and they keep
        // the run's order.
        var loose = run.Files.Where(file => !taken.Contains(file.Path)).ToList();
        foreach (var file in loose)
        {
            // Once Take fails, every later call fails too, so the loop can stop.
            if (!Take(false)) break;

            along.Children.Add(Arriving(FileCard(file, loose, hands, pictures, cancel), FileKey(file)));
        }

        // Total counts every match and loose file, whether shown or not, while at most twelve
        // cards were added. For example, 10 matches and 5 loose files give a Total of 15 and 12
        // cards.
        along.Total = run.Matches.Count + loose.Count;
        // The "+N" card opens the session's history, where all of it is listed.
        along.More = (left, height) => MoreCard(left, height, () => HistoryRequested?.Invoke(run.Game, run.Start));
        // next also counts loose files. TallAt is therefore true only when every match got a card,
        // no loose file was added and the limit was not reached. For example, 3 matches with no
        // loose files give next 3, so true; 3 matches plus 2 loose files give next 5, so false.
        along.TallAt = _ => next == run.Matches.Count && !full;
        return along;

        bool Take(bool tall)
        {
            if (full) return false;
            // At most twelve cards stand in the row; the rest are counted on the "+N" card.
            if (next < 12)
            {
                // widest grows monotonically from its 60 floor as each next match is measured.
                if (next < run.Matches.Count)
                    widest = Math.Max(widest, (int)Math.Ceiling(HomePieces.CardWidth(run.Matches[next], pictures)));
                next++;
                return true;
            }
            // The thirteenth call sets full, and from then on every call is refused.
            full = true;
            return false;
        }
    }

    private static Control FileCard(SavedFile file, IReadOnlyList<SavedFile> order, PlayHands hands, double height, CancellationToken cancel)
    {
        // The width is 16:9 of the height, so a height of 135 gives 240.
        var width = Math.Round(height * 16 / 9);
        var shot = PlayRows.Shot(file, order, hands, width, height, cancel, false, false, false, 4, false, 640);
        var host = shot.Child as Panel;
        // The band is inserted only when the shot's child is a panel whose first child is a panel
        // starting with an Image. It goes at index 1, just after that cover, and uses the image
        // for its frosted background; any other shape gets no band.
        if (host is not null && host.Children is { Count: >= 1 } child && child[0] is Panel cover && cover.Children is { Count: >= 1 } one && one[0] is Image image)
            host.Children.Insert(1, FileBand(file, image, cancel));
        var picture = new Panel { Width = width, Height = height, Children = { shot } };
        if (hands.Stars is { } stars) picture.Children.Add(PlayRows.Star(file.Path, stars, picture));
        // Starting at scale(1) gives the Grow transitions a transform to animate from when
        // hovering enlarges the card.
        var grown = new Border { Child = picture, RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)"), Transitions = Motion.Grow() };
        var card = new Panel { Width = width, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Background = Avalonia.Media.Brushes.Transparent, Children = { grown } };
        PlayRows.Hovered(card, lit => ScrollBars.Grow(grown, lit));
        // The callback sets the picture, shot and card to the new size and reports the width back.
        Resizes.AddOrUpdate(card, (tall, wide, _) =>
        {
            picture.Width = wide;
            picture.Height = tall;
            shot.Width = wide;
            shot.Height = tall;
            card.Width = wide;
            return wide;
        });
        return card;
    }

    private static Control FileBand(SavedFile file, Image image, CancellationToken cancel)
    {
        var icon = Icons.Ink(HomePieces.KindMark(file.Kind), Math.Round(16d), Palette.White);
        icon.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        icon.Margin = new Avalonia.Thickness(0, 0, 4, 0);
        ToolTip.SetTip(icon, LibraryView.KindWord(file.Kind, file.Clip));
        // The hour is formatted as HH:mm under the app's language formatting.
        var hour = FigureText(file.Written.ToString("HH:mm", Garmeza.Gui.Settings.Language.Formatting), 1);
        hour.Foreground = Palette.White;
        var made = new TextBlock { FontSize = 15, Foreground = Palette.White, Opacity = .86, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(12, 0, 0, 0) };
        var row = new DockPanel { Children = { icon, hour, made } };
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(hour, Dock.Left);
        var facts = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, Margin = new Avalonia.Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(facts, Dock.Right);

        // The size shows at once; a clip's length follows once the file has been read.
        TextBlock Stat(string text)
        {
            var stat = FigureText(text);
            stat.Foreground = Palette.White;
            return stat;
        }
        // A byte count of zero or less shows no size.
        if (file.Bytes > 0) facts.Children.Add(Stat(LibraryView.Size(file.Bytes)));
        // Length runs without being awaited, so the band is returned first. It only handles video
        // files, swallows read errors, and adds nothing after cancellation or for a zero duration.
        async void Length()
        {
            if (!Garmeza.Gui.Settings.FileKinds.IsVideo(file.Path)) return;
            MediaDetails? read;
            try { read = await MediaInfo.GetAsync(file.Path, file.Version, cancel); }
            catch (Exception) { return; }
            if (cancel.IsCancellationRequested || read is not { Duration.TotalSeconds: > 0 } details) return;
            facts.Children.Add(Stat(LibraryView.Clock(details.Duration.TotalSeconds)));
        }
        Length();

        // facts is docked right and row, as the last child, fills the remaining width.
        var band = new DockPanel { MinHeight = 26, Children = { facts, row } };
        return Frost.Band(band, new Frost(() => image, image), HomePieces.BandRoom);
    }

    /// <summary>
    /// Builds a "+N" card with N formatted in the current culture. When peek is given, the still it
    /// returns fills the crop and the black dim layer is shown beneath the label.
    /// </summary>
    private static Control MoreCard(int left, double height, Action open, Func<object, Task<Avalonia.Media.Imaging.Bitmap?>>? peek = null)
    {
        var crop = new HomePieces.Crop { Top = .35 };
        var dim = new Border { Background = Avalonia.Media.Brushes.Black, Opacity = .55, IsVisible = false, IsHitTestVisible = false };
        var box = new Border { Height = height, CornerRadius = new Avalonia.CornerRadius(4), ClipToBounds = true, Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(185, 0, 0, 0)), Child = new Panel { Children = { crop, dim, Display.Face(new TextBlock { Text = "+" + left.ToString(System.Globalization.CultureInfo.CurrentCulture), FontSize = 17, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Palette.White, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, Display.Kind.Figure) } } };
        if (peek is not null)
        {
            var asked = false;
            // AttachedToVisualTree can fire on each reattach. The asked flag makes peek run only
            // on the first, even if that call returned nothing.
            box.AttachedToVisualTree += async (_, _) =>
            {
                if (asked) return;
                asked = true;
                if (await peek(crop) is { } still)
                {
                    crop.Source = still;
                    dim.IsVisible = true;
                }
            };
        }
        var card = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Children = { box } };
        HomePieces.Lift(card, box, open, true, () => "+" + left.ToString(System.Globalization.CultureInfo.CurrentCulture));
        // The box height follows the row. The callback reports 0 as its width.
        Resizes.AddOrUpdate(card, (tall, _, _) =>
        {
            box.Height = tall;
            return 0;
        });
        return card;
    }

    /// <summary>
    /// Builds a 16:9 tile for a run that opens the run's pane on click or key. When the run has
    /// files, hovering previews them through an album kept per run.
    /// </summary>
    private Control SessionTile(PlayEntry run, string? champion, string day, PlayHands hands, CancellationToken cancel)
    {
        var crop = new HomePieces.Crop();
        var layer = new Panel { Children = { crop } };
        var frame = Framed(layer, 4);
        var newest = run.Files.FirstOrDefault();
        if (newest is not null)
        {
            var key = PlayRows.OpenKey(run);
            // The album is cached by the run's open key, so a tile rebuilt for the same run reuses
            // it.
            if (!_albums.TryGetValue(key, out var album)) _albums[key] = album = new HoverPreview.Album();
            var paths = run.Files.Select(one => one.Path).ToList();
            // A hovered path is mapped back to its file in the run. If it is not found, the newest
            // file plays instead.
            HoverPreview.Attach(frame, layer, newest.Path, newest.Version, cancel,
                path => hands.Play(run.Files.FirstOrDefault(one => one.Path == path) ?? newest, run.Files), () => paths, album,
                PlayRows.HoverHands(hands, run.Files));
        }
        var picture = new TilePicture
        {
            // The run's picture (a screenshot's, else its first file's), held by the tile, centred.
            Read = async token => (await HomePieces.FileArt(run.Files, token, crop, TileRead(SessionsGrid)), .5),
            Crop = crop,
            Bare = () => Dispatcher.UIThread.Post(Restage)
        };
        var title = GameArt.Plain(PlayRows.GameTitle(run.Game));
        layer.Children.Add(Frost.Band(SessionLine(run, day), new Frost(crop), HomePieces.BandRoom));
        // The accent border starts hidden and is stored in StageMarks against the card.
        var mark = new Border { BorderBrush = Palette.Accent, BorderThickness = new Avalonia.Thickness(2), CornerRadius = new Avalonia.CornerRadius(4), IsHitTestVisible = false, IsVisible = false };
        layer.Children.Add(mark);

        HomePieces.Lift(frame, frame, () => OpenPane(run), true);
        PlayRows.Keyed(frame, () => title, () => OpenPane(run));

        var card = new StackPanel { Spacing = 6, Background = Avalonia.Media.Brushes.Transparent, Children = { new HomeAspect { Ratio = 9d / 16, Child = frame } } };
        // The picked matches are built through a callback, so InsideOf reads _lastDrawn when they
        // are asked for, not when the tile is built.
        hands.Picks?.Card(card, run.Files, null, null, () => PickedOf(run, InsideOf(run)));
        TilePictures.AddOrUpdate(card, picture);
        StageMarks.AddOrUpdate(card, mark);
        return card;
    }

    private static TextBlock Brief(string day)
    {
        var words = new TextBlock { Inlines = [], FontSize = 16, Opacity = .66, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        // An empty day leaves the text block with no inlines.
        if (day.Length > 0) words.Inlines.Add(new Avalonia.Controls.Documents.Run(day));
        return words;
    }
}
