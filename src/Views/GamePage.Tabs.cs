/*
 * Builds a game page's tab bar and the body under it. There is a matches tab when any match
 * exists, plus one tab per file kind, and the body shows the selected tab's cards or file tiles
 * grouped by day. Tabs keeps the selected tab and each tab's scroll place when it is rebuilt for
 * the same game. It falls back to the newest kind when the game changes or the selected tab
 * disappears. Stick runs after the bar's first layout and on every scroll, pinning the bar by
 * translating it down by the distance scrolled past its resting top. Card and FileTile register
 * resize actions so later width changes can recompute their heights.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Garmeza.Gui.Views
{
    public sealed partial class GamePage : UserControl, IHeaderTools, IDrawnLater, IKeepsPlace, IPaneRoom
    {
        private static readonly Dictionary<string, MatchFilter> Filters = new Dictionary<string, MatchFilter>(StringComparer.Ordinal);
        private static readonly TimeSpan SplashWait = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// Weak table, so an entry goes away with its control; each action takes a new width and a
        /// flag, and Card and FileTile register entries here.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, Action<double, bool>> Resizers = new ConditionalWeakTable<Control, Action<double, bool>>();

        /// <summary>
        /// Rebuilds the bar and body into page; a rebuild for the same game keeps the current tab
        /// when it still exists.
        /// </summary>
        private void Tabs(GameShelf shelf, PlayHands hands, CancellationToken cancel, StackPanel page)
        {
            var kinds = new List<(string Key, string Title, int Count)>();
            // The matches tab is added only when at least one match exists, and it is always the
            // first key.
            int matches = shelf.Matches.Count();
            if (matches > 0)
            {
                kinds.Add(("matches", "Matches", matches));
            }
            foreach ((FileKind kind, int count) in GamesParts.Kinds(shelf, _settings))
            {
                kinds.Add((FileKinds.Prefix(kind), FileKinds.TabTitle(_settings, kind), count));
            }
            // Both flags must be read before _tabs is cleared below; stuck means the old bar was
            // pinned because the view is scrolled past its top.
            bool again = _tabs != null && _tabGame == shelf.Game;
            bool stuck = again && _scroll.Offset.Y > _tabsTop;
            _tabs = null;
            _run = null;
            Refilters(shelf);
            // With no tabs, _tabs stays null, so Stick returns early and nothing is pinned.
            if (kinds.Count == 0)
            {
                ShowFilter();
                page.Children.Add(new ContentControl
                {
                    Margin = new Thickness(0, 12, 0, 0),
                    Content = NothingCard.Middle(EmptyCard(), _scroll),
                });
                return;
            }
            // Saved scroll places belong to one game, so they are dropped when the game changes.
            if (_tabGame != shelf.Game)
            {
                _tabPlaces.Clear();
            }
            // Same game, but the selected tab vanished: forget its place and pick a neighbour, or
            // the newest kind. If the bar was pinned, scroll back to the bar's top so the new
            // content starts right under it.
            if (again && kinds.All(one => one.Key != _tab))
            {
                _tabPlaces.Remove(_tab);
                _tab = Beside(_tab, kinds) ?? First();
                if (stuck)
                {
                    ScrollBars.MoveQuietly(_scroll, _tabsTop);
                }
            }
            else if (_tabGame != shelf.Game || kinds.All(one => one.Key != _tab))
            {
                _tab = First();
                _tabGame = shelf.Game;
            }
            _tabKeys = kinds.Select(one => one.Key).ToList();

            // The strip is pulled 14 left while its line is pushed 14 right, so the line stays
            // aligned with the page content.
            var strip = new TabStrip { Margin = new Thickness(-14, 0, 0, 0), LineMargin = new Thickness(14, 0, 0, 0) };
            if (_kindButtons is { } buttons)
            {
                buttons.Strip = strip;
                strip.Children.Add(buttons);
            }
            if (_paned)
            {
                ArtWords.Tabs(strip);
            }
            // Negative side margins with equal padding let the bar's background reach 12 past the
            // content on each side without moving the content.
            var bar = new Border
            {
                Margin = new Thickness(-12, 0, -12, 0),
                Padding = new Thickness(12, 6, 12, 0),
                ZIndex = 1,
                Child = ArtWords.Outlined(strip),
            };
            _tabsGlass = null;
            // With banner glass, the padding moves onto the inner strip so the glass fills the
            // whole bar behind it; the glass stays hidden until Stick pins the bar.
            if (_paned && _banner?.Glass() is { } glass)
            {
                Control inner = bar.Child;
                bar.Child = null;
                inner.Margin = bar.Padding;
                bar.Padding = default;
                glass.IsVisible = false;
                bar.Child = new Panel { Children = { glass, inner } };
                _tabsGlass = glass;
            }
            _tabs = bar;

            // On a rebuild the previous floor is reused at once, so the page does not shrink and
            // jump the scroll before Floor runs again.
            var body = new ContentControl
            {
                Margin = new Thickness(0, 16, 0, 0),
                ClipToBounds = false,
                MinHeight = again ? _tabsFloor : 0,
            };
            // Tracks the key this build is showing, so clicking the already shown tab does
            // nothing.
            string shown = null;
            _floorTabs = Floor;
            // Lets other code re-show the current tab, for example after a filter change, without
            // moving the scroll.
            _refilter = () => Show(_tab, false);
            var tabs = new Dictionary<string, ToggleButton>();

            // The count brush is the theme's primary text brush at 86% of its alpha times its
            // opacity: alpha 255 and opacity 1 give round(219.3) = 219.
            IBrush counts = Palette.TextSecondary;
            if (_paned && Application.Current is { } app
                && app.TryGetResource("TextFillColorPrimaryBrush", app.ActualThemeVariant, out object found)
                && found is ISolidColorBrush solid)
            {
                Color color = solid.Color;
                counts = new SolidColorBrush(Color.FromArgb((byte)Math.Round(color.A * solid.Opacity * 0.86), color.R, color.G, color.B), 1);
            }
            foreach ((string key, string title, int count) in kinds)
            {
                ToggleButton tab = strip.Add(Language.Of(title), () =>
                {
                    if (key == shown)
                    {
                        return;
                    }
                    // The outgoing tab's offset is saved before switching, so returning to that
                    // tab can restore it.
                    _tabPlaces[_tab] = _scroll.Offset.Y;
                    Show(key, true);
                });
                tab.Content = new TextBlock
                {
                    Inlines = new InlineCollection
                    {
                        new Run(Language.Of(title)),
                        new Run("  " + count.ToString(CultureInfo.CurrentCulture)) { Foreground = counts },
                    },
                };
                AutomationProperties.SetName(tab, Language.Of(title));
                tabs[key] = tab;
            }
            // The initial show does not land the scroll; only a user's tab click does.
            strip.Select(tabs[_tab]);
            Show(_tab, false);
            SayFilter();
            page.Children.Add(bar);
            page.Children.Add(body);

            // Bounds are only valid after layout, so the bar's resting top, the floor and the
            // first stick are taken once, on the first layout pass.
            bool placed = false;
            bar.LayoutUpdated += (_, _) =>
            {
                if (placed)
                {
                    return;
                }
                placed = true;
                _tabsTop = bar.Bounds.Top;
                Floor();
                Stick();
            };
            // Stick reads the current _tabs, so one scroll handler serves every rebuild and
            // handlers do not stack up.
            if (!_stickWired)
            {
                _stickWired = true;
                _scroll.ScrollChanged += (_, _) => Stick();
            }
            _drive = (say, count, owner) => hands.Picks?.Drive(say, count, owner);

            // Uses the newest kind when it has a tab, else the first tab, which is matches when
            // any match exists.
            string First()
            {
                string newest = NewestKind(shelf, _settings);
                return kinds.Any(one => one.Key == newest) ? newest : kinds[0].Key;
            }

            // The body is at least the viewport minus the bar, clamped at 0, so the bar can pin
            // even over short content: a viewport of 800 and a bar of 48 give 752.
            void Floor()
            {
                _tabsFloor = Math.Max(0, _scroll.Viewport.Height - bar.Bounds.Height);
                body.MinHeight = _tabsFloor;
            }

            // stuckNow is read before the content changes. On a click while pinned, the view lands
            // on the tab's saved place, raised to at least _tabsTop so the bar stays pinned, or on
            // _tabsTop when no place is saved.
            void Show(string key, bool land)
            {
                bool stuckNow = _scroll.Offset.Y > _tabsTop;
                _tab = key;
                shown = key;
                body.Content = KindDays(key, shelf, hands, cancel);
                if (land && stuckNow)
                {
                    LandOnTab(_tabPlaces.TryGetValue(key, out double place) ? Math.Max(place, _tabsTop) : _tabsTop);
                }
            }
        }

        /// <summary>
        /// Waits for the scroll viewer's next layout so the new content is measured, then moves
        /// once; the counter makes only the latest request move, and the handler detaches after one
        /// call.
        /// </summary>
        private void LandOnTab(double to)
        {
            int landing = ++_tabLanding;
            _scroll.LayoutUpdated += Land;

            void Land(object sender, EventArgs e)
            {
                _scroll.LayoutUpdated -= Land;
                if (landing == _tabLanding)
                {
                    ScrollBars.MoveQuietly(_scroll, to);
                }
            }
        }

        /// <summary>
        /// The banner gets the scroll fraction up to the bar's top, clamped to 0..1 and fixed at 0
        /// when paned; Max(1) avoids dividing by zero. With a top of 200 and an offset of 50, the
        /// fraction is 0.25.
        /// </summary>
        private void Stick()
        {
            Border tabs = _tabs;
            if (tabs == null)
            {
                return;
            }
            _banner?.Scrolled(_paned ? 0 : Math.Clamp(_scroll.Offset.Y / Math.Max(1, _tabsTop), 0, 1));
            double below = _scroll.Offset.Y - _tabsTop;
            Crumb(below >= 0);
            // While scrolled past the top, the bar is translated down by that distance so it stays
            // at the viewport's top, backed by glass or the page colour.
            if (below > 0)
            {
                tabs.RenderTransform = new TranslateTransform(0, below);
                if (_tabsGlass is { } glass)
                {
                    glass.IsVisible = true;
                    glass.InvalidateVisual();
                    return;
                }
                tabs.Background = Palette.Page;
                return;
            }
            // The reset only runs while a transform is set, so repeated scrolls above the top
            // change nothing.
            if (tabs.RenderTransform != null)
            {
                tabs.RenderTransform = null;
                tabs.Background = null;
                if (_tabsGlass is { } glass)
                {
                    glass.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Compares the first day's first file with its first match. With no day, no file, or the
        /// file belonging to any of that day's matches, the answer is matches. With only a file, it
        /// is that file's kind. Otherwise the file's kind wins only if the file was written
        /// strictly after the match's local time.
        /// </summary>
        private static string NewestKind(GameShelf shelf, SettingsModel settings)
        {
            PlayEntry day = shelf.Days.FirstOrDefault();
            if (day == null)
            {
                return "matches";
            }
            SavedFile file = day.Files.FirstOrDefault();
            MatchSummary match = day.Matches.FirstOrDefault();
            if (match == null || file == null)
            {
                if (match != null || file == null)
                {
                    return "matches";
                }
                return KindOf(file);
            }
            var files = PlayRows.FilesOf(PlayRows.Inside(day, shelf.Rows));
            if (day.Matches.Any(one => files(one).Any(own => string.Equals(own.Path, file.Path, StringComparison.OrdinalIgnoreCase))))
            {
                return "matches";
            }
            // The match time falls back from end, to last seen, to start, skipping values that are
            // zero or less.
            long at = match.EndedMs > 0 ? match.EndedMs : match.SeenMs > 0 ? match.SeenMs : match.StartedMs;
            if (!(file.Written > PlayHistory.Local(at)))
            {
                return "matches";
            }
            return KindOf(file);

            string KindOf(SavedFile one)
            {
                return FileKinds.Prefix(FileKinds.Of(settings, one));
            }
        }

        /// <summary>
        /// A key of matches gives the filtered matches of each day as cards. Any other key gives
        /// that kind's files as tiles, in the order of all the shelf's files of that kind. Days
        /// with no tiles are left out.
        /// </summary>
        private Control KindDays(string key, GameShelf shelf, PlayHands hands, CancellationToken cancel)
        {
            FileKind? only = key == "matches" ? null : FileKinds.Named(key);
            // Tall cards are checked over all the shelf's matches, not just the filtered ones;
            // when there are any, the run is not kept in _run.
            bool tallCards = only == null && shelf.Matches.Any(match => match.League || HomePieces.Tall(match));
            bool byDay = only == null;
            SettingsModel settings = _settings;
            List<SavedFile> every = only is FileKind kind
                ? shelf.Files.Where(file => FileKinds.Of(settings, file) == kind).ToList()
                : new List<SavedFile>();
            var days = new List<(PlayEntry, IReadOnlyList<(string, Func<double, CancellationToken, Control>)>)>();
            var inside = PlayRows.Insides(shelf.Rows);
            MatchFilter filter = Filter;
            var shownIds = new List<string>();
            var picked = new List<PickedMatch>();
            foreach (PlayEntry day in shelf.Days)
            {
                var tiles = new List<(string, Func<double, CancellationToken, Control>)>();
                if (only is FileKind wanted)
                {
                    // Maps each file path to the match row that owns it, so a tile can show its
                    // match; a later row wins for a repeated path.
                    var of = new Dictionary<string, PlayEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (PlayEntry row in inside(day).Where(row => row.Match != null))
                    {
                        foreach (SavedFile file in row.Files)
                        {
                            of[file.Path] = row;
                        }
                    }
                    tiles.AddRange(day.Files
                        .Where(file => FileKinds.Of(settings, file) == wanted)
                        .Select(file => ("file", Tile((width, stop) => FileTile(file, every, hands, width, stop, of.GetValueOrDefault(file.Path)?.Match)))));
                }
                else if (day.Matches.Any(match => filter.Lets(match, _kinds)))
                {
                    List<PlayEntry> rows = inside(day);
                    var filesOf = PlayRows.FilesOf(rows);
                    var maps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (MatchSummary match in day.Matches)
                    {
                        if (filter.Lets(match, _kinds))
                        {
                            shownIds.Add(match.Id);
                            IReadOnlyList<SavedFile> own = filesOf(match);
                            var inHistory = RowOf(match, day, rows, own);
                            picked.Add(new PickedMatch(match, own, () => OpenMatch(inHistory)));
                            // A card with no files of its own and no league flag is marked as a
                            // repeat when it is a rocket match, has an empty map, or its map
                            // already appeared earlier that day.
                            bool again = own.Count == 0 && !match.League && (match.Rocket || match.Map.Length == 0 || !maps.Add(match.Map));
                            string look = !HomePieces.Tall(match) ? "match" : "tall";
                            tiles.Add((look, (width, stop) => Card(match, day, rows, own, again, hands, stop, width)));
                        }
                    }
                }
                if (tiles.Count > 0)
                {
                    days.Add((day, tiles));
                }
            }
            // When picks exist, they are trimmed to the files this tab lists.
            if (_picks.Any)
            {
                IEnumerable<SavedFile> kept = only != null ? every : picked.SelectMany(match => match.Files);
                _picks.Keep(kept.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            _picks.Listed(picked, null);
            if (only == null)
            {
                _matchesShown = shownIds;
                // When the filter hides every match, the body shows the nothing-filtered view and
                // _run is cleared.
                if (days.Count == 0 && filter.Count > 0)
                {
                    _run = null;
                    return NothingFiltered();
                }
            }
            // Day headings are shown only on the matches tab.
            var run = new DayRun(days, byDay ? new Func<PlayEntry, bool, Control>(DayName) : null, !tallCards, cancel, only == null);
            _run = tallCards ? null : run;
            return run;
        }

        /// <summary>
        /// Headings for repeated days are not focusable, so keyboard focus skips them.
        /// </summary>
        private Control DayName(PlayEntry day, bool again)
        {
            Control name = DayHeading(day, true);
            name.Margin = default;
            if (name is TextBlock text)
            {
                text.TextTrimming = TextTrimming.CharacterEllipsis;
            }
            if (again)
            {
                name.Focusable = false;
            }
            return name;
        }

        private Control Card(MatchSummary match, PlayEntry day, IReadOnlyList<PlayEntry> rows, IReadOnlyList<SavedFile> own, bool again, PlayHands hands, CancellationToken cancel, double width = double.NaN)
        {
            bool tall = HomePieces.Tall(match);
            bool sizes = double.IsFinite(width);
            // With a finite width the height follows the width, 16:9 or the tall ratio: a width of
            // 308 gives 173 or 560. Without one, it is fixed at 126 or 212.
            double height = sizes ? HeightFor(width) : tall ? 212 : 126;
            var row = RowOf(match, day, rows, own);
            Func<double, double, double, double> resize = null;
            SavedFile clip = own.FirstOrDefault(file => FileKinds.IsVideo(file.Path));
            Action<Border, Panel> decorate = clip == null ? null : (frame, layers) => PlayRows.Preview(frame, layers, clip, hands, cancel);
            Action<Func<double, double, double, double>> taken = sizes ? found => resize = found : null;
            Control card = HomePieces.MatchCard(match, day.Game, height, () => OpenMatch(row), cancel, false, own.FirstOrDefault(), again, true, true, true, taken, 15, false, false, decorate, _openMarks.Mark(PlayRows.OpenKey(row)));
            if (resize != null)
            {
                Func<double, double, double, double> sized = resize;
                // The resize action captured through taken is applied once at the current size,
                // then registered for later widths.
                sized(height, width, width);
                Resizers.AddOrUpdate(card, (wide, rested) => sized(HeightFor(wide), wide, wide));
            }
            hands.Picks?.Card(card, own, match, () => OpenMatch(row), null);
            return card;

            double HeightFor(double wide)
            {
                return tall ? TallFor(wide) : Math.Round(wide * 9 / 16);
            }
        }

        /// <summary>
        /// Keeps a 308 by 560 ratio: a width of 154 gives 280.
        /// </summary>
        private static double TallFor(double width)
        {
            return Math.Round(width * 560 / 308);
        }

        /// <summary>
        /// Returns make unchanged.
        /// </summary>
        private static Func<double, CancellationToken, Control> Tile(Func<double, CancellationToken, Control> make)
        {
            return make;
        }

        /// <summary>
        /// Tiles are sized 16:9, so a width of 320 gives 180. The holder's negative right and
        /// bottom margins offset 14, and its registered resizer keeps the same ratio.
        /// </summary>
        private static Control FileTile(SavedFile file, IReadOnlyList<SavedFile> order, PlayHands hands, double width, CancellationToken cancel, MatchSummary of = null, Action opens = null, Border mark = null)
        {
            var holder = new Decorator { Margin = new Thickness(0, 0, -14, -14) };
            holder.Child = PlayRows.Tile(file, order, hands, width, Math.Round(width * 9 / 16), cancel, null, null, null, of, opens, resize =>
            {
                Resizers.AddOrUpdate(holder, (wide, rested) => resize(wide, Math.Round(wide * 9 / 16), rested));
            }, mark);
            return holder;
        }

        /// <summary>
        /// Only the first heading has no top gap, the others get 32; a click or a key on a heading
        /// opens that day through Fill.
        /// </summary>
        private Control DayHeading(PlayEntry day, bool first)
        {
            var caps = new CapsText
            {
                Text = PlayRows.Day(day.Start, null, false, false),
                FontSize = 17,
                FontWeight = FontWeight.SemiBold,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, first ? 0 : 32, 0, 8),
            };
            CapsText heading = Display.Face<CapsText>(caps, Display.Kind.Heading);
            PlayRows.Clicked(heading, Open);
            PlayRows.Keyed(heading, () => PlayRows.Day(day.Start, null, false, false), Open, null);
            return heading;

            void Open()
            {
                Fill(day, null);
            }
        }
    }
}
