using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The readable games as a list of rows. Each row has a switch that enables the
/// game and a switch that records its matches, both in their own columns under
/// a header. A master switch turns reading game events off entirely.
/// </summary>
public sealed class GameEventsList : StackPanel
{
    readonly SettingsModel model;
    readonly GameListModel? list;
    readonly Column enabled;
    readonly Column matches;
    readonly List<GameRow> games = [];

    // The two switch columns, left to right.
    IReadOnlyList<Column> Columns => [enabled, matches];

    public GameEventsList(SettingsModel model, GameListModel? list = null, string heading = "")
    {
        this.model = model;
        this.list = list;
        Spacing = 6;
        Dress();

        var masterSetting = SettingCatalog.Categories.SelectMany(page => page.Settings).FirstOrDefault(row => row.DottedKey == "game_events.read_games");
        Master = new ToggleSwitch
        {
            IsChecked = GameEventCatalog.ReadsGames(model),
            OnContent = "",
            OffContent = ""
        };
        Master.MinWidth = 0;
        Master.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(Master, masterSetting?.Name ?? "Enable Game Events");
        AutomationProperties.SetHelpText(Master, masterSetting?.Explains ?? "");
        Master.IsCheckedChanged += (_, _) =>
        {
            // Stored as the strings "true" or "false", the same form On reads back
            // case-insensitively.
            model.Set("game_events.read_games", Master.IsChecked == true ? "true" : "false");
            Follow();
        };

        enabled = new Column
        {
            Words = Words(Language.Of("Enabled", "game"))
        };
        matches = new Column
        {
            Words = Words(Language.Of("Record matches"))
        };

        // With a heading, the header row is 32 tall in total: the panel's own spacing is taken off
        // its height and off the bottom margins so it is not added twice.
        if (heading.Length > 0)
        {
            Children.Add(new Panel
            {
                Height = 32 - Spacing,
                Children =
                {
                    new TextBlock
                    {
                        Text = heading,
                        FontSize = 13,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Palette.TextSecondary,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(1, 0, 0, 8 - Spacing)
                    },
                    enabled.Words,
                    matches.Words
                }
            });
        }
        else
        {
            Children.Add(new Panel
            {
                Children =
                {
                    enabled.Words,
                    matches.Words
                }
            });
        }

        // Each row registers its switches into the two columns as it is built, so the columns
        // follow the order of the games.
        foreach (var game in SettingsView.GamesHere)
        {
            Children.Add(Row(game));
        }

        Follow();

        // Header words sit on the bottom line beside a heading, or at the top just over the rows
        // when there is none.
        TextBlock Words(string text) => new()
        {
            Text = text,
            FontSize = 12,
            Foreground = Palette.TextSecondary,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = heading.Length > 0
                ? new Thickness(0, 0, 0, 8 - Spacing)
                : new Thickness(0, 0, 0, -2),
            VerticalAlignment = heading.Length > 0 ? VerticalAlignment.Bottom : VerticalAlignment.Top
        };
    }

    /// <summary>The switch that turns reading game events on or off.</summary>
    public ToggleSwitch Master { get; }

    /// <summary>
    /// How far the rows' switches sit from the right edge, once they have a
    /// place, so the view can reserve that gap before the list's scrollbar.
    /// </summary>
    public event Action<double>? SwitchesPlaced;

    /// <summary>
    /// What has last been placed, so the notice fires once a size rather than
    /// on every measure in between. -1 until the switches have a size at all.
    /// </summary>
    private double switchesFromRight = -1;

    public static string MatchesKey(ReadableGame game) =>
        "service.record_matches_" + game.Id;

    void Follow()
    {
        bool live = GameEventCatalog.ReadsGames(model);
        // With event reading off, headers and rows are dimmed and the rows disabled, but each
        // row's switches and count are still brought up to date.
        enabled.Words.Opacity = matches.Words.Opacity = live ? 1 : 0.45;
        foreach (var game in games)
        {
            game.Row.IsEnabled = live;
            game.Row.Opacity = live ? 1 : 0.45;
            Follow(game);
        }
    }

    /// <summary>Brings a row's switches and its count of marked events up to date.</summary>
    void Follow(GameRow each)
    {
        bool on = On(each.Game.EnabledKey);
        // Assigned only on a real change, so IsCheckedChanged does not fire, and the model is not
        // written, for a value it already holds.
        if (each.Enabled.IsChecked != on)
        {
            each.Enabled.IsChecked = on;
        }
        // Recording matches can only be switched while the game's events are read.
        each.Matches.IsEnabled = GameEventCatalog.IsRead(model, each.Game);
        each.Facts.Text = Facts(each.Game);
    }

    /// <summary>
    /// Any value other than "true", in any case, reads as off.
    /// </summary>
    bool On(string key) => model.Value(key).Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Measures the rows once more when fitting the switches moved a margin.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var measured = base.MeasureOverride(availableSize);
        // The first measure is what gives the switches a track size; Fit can only set margins
        // after it, so the rows are measured again only when a margin actually moved, and
        // otherwise the first result stands.
        return Fit() ? base.MeasureOverride(availableSize) : measured;
    }

    /// <summary>
    /// A switch is the same width in every row, so the columns come out the
    /// same size and line up, and a writing still wider than its own column is
    /// split either side so both lead to the same switch.
    /// </summary>
    /// <returns>
    /// Whether a margin moved, which is what says one more measure of the rows
    /// would now reach the right size.
    /// </returns>
    bool Fit()
    {
        bool changed = false;
        const double Lead = 12;
        double left = Lead;
        foreach (var column in Columns)
        {
            // Every switch in a column takes the same margin, so the first one stands for all of
            // them.
            var toggle = column.Switches.FirstOrDefault();
            var track = toggle is null ? null : TrackOf(toggle);
            if (track is null || track.DesiredSize.Width <= 0)
            {
                // No switch or no laid-out track yet, so nothing is fitted this pass; the next
                // measure, once the template has a size, tries again.
                return false;
            }

            column.Words.Measure(Size.Infinity);
            double width = track.DesiredSize.Width;
            // The part of the switch beyond its track, outside its margins, is counted as knob; it
            // reduces the right margin so the writing's overhang on that side is not counted
            // twice. Never negative.
            double knob = Math.Max(0, toggle!.DesiredSize.Width - toggle.Margin.Left - toggle.Margin.Right - width);
            // The column is as wide as the wider of the track and its header words, rounded up to
            // a whole pixel so every row gets the same margin.
            double over = Math.Ceiling(Math.Max(width, column.Words.DesiredSize.Width));
            // Half the overhang goes either side. For a track 40 wide under words 57 wide: over is
            // 57, half is Math.Round(8.5), which is 8 under banker's rounding.
            double half = Math.Round((over - width) / 2d);

            // The switch keeps its width; the writing over it does not, so it
            // is split until both edges sit where the switch's do.
            var margin = new Thickness(left + half, 0, Math.Max(0, half - knob), 0);
            // Only switches whose margin differs are touched and counted, so a second pass with
            // the same sizes reports no change and the measure does not repeat.
            column.Switches
                .Where(each => each.Margin != margin)
                .ToList()
                .ForEach(each =>
                {
                    each.Margin = margin;
                    changed = true;
                });

            // The first column starts 12 in from the name; each later one sits 20 from the column
            // before it.
            left = 20;
        }

        return changed;
    }

    /// <summary>The rectangle a switch draws its slide in, so its far edge is the switch's own.</summary>
    static Control? TrackOf(ToggleSwitch toggle) =>
        toggle.GetVisualDescendants().OfType<Control>().FirstOrDefault(part => part.Name == "OuterBorder");

    /// <summary>Where the switches ended up, for the notice and for the headers above them.</summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var result = base.ArrangeOverride(finalSize);
        var rightMost = Columns[^1].Switches.FirstOrDefault();
        if (rightMost is not null
            && rightMost.TranslatePoint(new Point(rightMost.Bounds.Width, 0), this) is { } far)
        {
            // Rounded to a tenth of a pixel so layout jitter below that does not fire the notice
            // again.
            var fromRight = Math.Round(result.Width - far.X, 1);
            // Fires only when the distance changes, and the first time, since the field starts at
            // -1.
            if (fromRight != switchesFromRight)
            {
                switchesFromRight = fromRight;
                SwitchesPlaced?.Invoke(fromRight);
            }
        }

        // Each header centred over its column's switch, kept within the list's width.
        foreach (var column in Columns)
        {
            var toggle = column.Switches.FirstOrDefault();
            var track = toggle is null ? null : TrackOf(toggle);
            if (track is null
                || track.TranslatePoint(new Point(track.Bounds.Width / 2, 0), this) is not { } middle)
            {
                // A column whose switch has no template yet keeps its header where the panel put
                // it.
                continue;
            }

            var words = column.Words;
            double width = words.DesiredSize.Width;
            // Centred on the track's middle, but clamped so the header never starts before zero or
            // runs past the right edge.
            double left = Math.Max(0, Math.Min(middle.X - width / 2, result.Width - width));
            // The header's margin is taken back off its current top so arranging it does not shift
            // it down by the margin again.
            words.Arrange(new Rect(left, words.Bounds.Y - words.Margin.Top, width, words.DesiredSize.Height));
        }

        return result;
    }

    sealed class Column
    {
        public required TextBlock Words { get; init; }

        public List<ToggleSwitch> Switches { get; } = [];
    }

    /// <summary>
    /// A game's row and the parts of it that change after it is built.
    /// </summary>
    sealed record GameRow(ReadableGame Game, Button Row, ToggleSwitch Enabled, ToggleSwitch Matches, TextBlock Facts);

    ToggleSwitch MatchSwitch(ReadableGame game)
    {
        var key = MatchesKey(game);
        var toggle = new ToggleSwitch
        {
            IsChecked = model.Value(key).Equals("true", StringComparison.OrdinalIgnoreCase),
            IsEnabled = GameEventCatalog.IsRead(model, game),
            OnContent = "",
            OffContent = ""
        };
        toggle.MinWidth = 0;
        toggle.VerticalAlignment = VerticalAlignment.Center;
        toggle.Margin = new Thickness(12, 0, 0, 0);
        toggle.Classes.Add("matches");
        ToolTip.SetTip(toggle, Language.Of("Records each match from its start to its end, so a match always has its video."));
        AutomationProperties.SetName(toggle, Language.Of("Record matches") + ", " + game.Name);
        toggle.IsCheckedChanged += (_, _) =>
        {
            model.Set(key, toggle.IsChecked == true ? "true" : "false");
            // Turning match recording on turns sessions off for this game, but only when the view
            // was given a game list.
            if (toggle.IsChecked == true && list is not null)
            {
                SessionSwitch.SessionsOff(list, game);
            }
        };

        // On the row, which opens the game. Swallowing the press keeps it from
        // following the click to the row too, so switching matches on never
        // pulls the game's card up with it.
        toggle.Click += (_, e) => e.Handled = true;
        matches.Switches.Add(toggle);
        return toggle;
    }

    ToggleSwitch EnabledSwitch(ReadableGame game)
    {
        // The game's own setting, so the switch reads in the setting's words.
        var setting = SettingCatalog.Categories.SelectMany(page => page.Settings).FirstOrDefault(row => row.DottedKey == game.EnabledKey);
        var toggle = new ToggleSwitch
        {
            IsChecked = On(game.EnabledKey),
            OnContent = "",
            OffContent = ""
        };

        toggle.MinWidth = 0;
        toggle.VerticalAlignment = VerticalAlignment.Center;
        toggle.Margin = new Thickness(12, 0, 0, 0);
        toggle.Classes.Add("gameon");
        AutomationProperties.SetName(toggle, setting?.Name ?? Language.Of("Enabled", "game") + ", " + game.Name);
        AutomationProperties.SetHelpText(toggle, setting?.Explains ?? "");
        toggle.IsCheckedChanged += (_, _) =>
        {
            bool turned = toggle.IsChecked == true;
            // The model is written only when the switch differs from it, so a switch set from the
            // model by Follow does not write the same value back.
            if (On(game.EnabledKey) != turned)
            {
                model.Set(game.EnabledKey, turned ? "true" : "false");
            }

            var row = games.FirstOrDefault(each => each.Game == game);
            if (row is not null)
            {
                Follow(row);
            }
        };

        // On the row, which opens the game: a switch that also opened the
        // game's card would not be one.
        toggle.Click += (_, e) => e.Handled = true;
        enabled.Switches.Add(toggle);
        return toggle;
    }

    /// <summary>
    /// An event has an action when its action setting is neither empty nor "none", in any case.
    /// </summary>
    bool Doing(string id)
    {
        var value = model.Value("game_event_actions." + id);
        return value.Length > 0 && !value.Equals("none", StringComparison.OrdinalIgnoreCase);
    }

    Control Row(ReadableGame game)
    {
        var icon = Icon(game);

        var category = new TextBlock
        {
            Text = game.Name,
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // How many of the game's events are marked, or that it is disabled.
        var kit = new TextBlock
        {
            Text = Facts(game),
            FontSize = 12,
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center
        };

        var name = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { category, kit }
        };

        // The mark that the row opens the game's card.
        var edit = Icons.Ink("\uE48E", 12);
        edit.Foreground = Palette.TextSecondary;
        edit.Margin = new Thickness(4, 0, 0, 0);

        Grid.SetColumn(name, 1);
        var grid = new Grid
        {
            // Icon, name, the two switches, the edit mark.
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            Children =
            {
                icon,
                name
            }
        };

        var enabledSwitch = EnabledSwitch(game);
        var matchesSwitch = MatchSwitch(game);
        Grid.SetColumn(enabledSwitch, 2);
        grid.Children.Add(enabledSwitch);
        Grid.SetColumn(matchesSwitch, 3);
        grid.Children.Add(matchesSwitch);
        Grid.SetColumn(edit, 4);
        grid.Children.Add(edit);

        var row = new Button { Classes = { "gamerow" }, Content = grid };
        AutomationProperties.SetName(row, game.Name);
        row.Click += async (_, _) =>
        {
            // In the modal layer over this view when there is one, otherwise
            // hosted over the window.
            if (ModalLayer.For(this) is { } layer)
            {
                await layer.ShowAsync(new GameEventsCard(game, model));
            }
            else
            {
                await ModalLayer.HostAsync(new GameEventsCard(game, model), TopLevel.GetTopLevel(this) as Window);
            }

            // The row is looked up again after the card closes, and its count and switches
            // refreshed, since the card may have changed the game's settings.
            var again = games.FirstOrDefault(each => each.Row == row);
            if (again is not null)
            {
                Follow(again);
            }
        };
        games.Add(new GameRow(game, row, enabledSwitch, matchesSwitch, kit));
        // Follows the row at once so it starts with the model's current state.
        Follow(games[^1]);
        return row;
    }

    /// <summary>
    /// The game's icon: a dimmed controller at once, replaced by the game's
    /// own icon when one can be found — the program's own, then the store's
    /// art — so a game without one keeps its controller.
    /// </summary>
    static Control Icon(ReadableGame game)
    {
        var box = new Panel
        {
            Width = 24,
            Height = 24,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        box.Children.Add(Chrome.Controller(16));
        ((Visual)box.Children[0]).Opacity = 0.7;
        // Not awaited: the controller shows straight away and the icon replaces it whenever
        // loading finishes.
        _ = Complete();
        return box;

        async Task Complete()
        {
            // The icon file is looked up off the UI thread; only Steam games with an app id and a
            // program, and Riot games, are searched.
            string? icon = await Task.Run(() => game.Store switch
            {
                "Steam" when game.SteamAppId > 0 && game.Program.Length > 0 =>
                    InstalledGames.SteamProgram(game.SteamAppId, game.Program),
                "Riot" => InstalledGames.RiotProgram(game.Name),
                _ => null
            });

            // The program's icon is tried first; failing that, Steam art for any game with a Steam
            // app id. A failure reading the art gives null, leaving the controller in place.
            var bitmap = (icon is null ? null : await AppIcons.LoadAsync(icon, 48))
                         ?? (game.SteamAppId > 0
                             ? await Task.Run(() =>
                             {
                                 try
                                 {
                                     var art = InstalledGames.SteamArt(game.SteamAppId);
                                     return art is null ? null : new Bitmap(art);
                                 }
                                 catch (System.Exception)
                                 {
                                     return null;
                                 }
                             })
                             : null);
            if (bitmap is null)
            {
                return;
            }

            // Reached only with a bitmap, so the controller is removed only when there is
            // something to replace it.
            box.Children.Clear();
            var image = new Image { Source = bitmap, Width = 24, Height = 24 };
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
            box.Children.Add(image);
        }
    }

    string Facts(ReadableGame game)
    {
        // A disabled game shows only "Disabled", with no counts.
        if (!On(game.EnabledKey))
        {
            return Language.Of("Disabled");
        }

        // An event counts as marked only when its setting reads "true", in any case; any other
        // value, empty included, counts as unmarked.
        int on = game.Events.Count(known => model.Value("game_events." + known.Id).Equals("true", StringComparison.OrdinalIgnoreCase));
        int doing = game.Events.Count(known => Doing(known.Id));
        string text = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} of {1} events marked"), on, game.Events.Count);
        if (doing > 0)
        {
            text += " · " + string.Format(CultureInfo.CurrentCulture, Language.Of("{0} with an action"), doing);
        }

        return text;
    }

    /// <summary>
    /// The rows' look: the stock button, its field the surface's color, its
    /// edge the page's, and a surface on hover and press.
    /// </summary>
    void Dress()
    {
        Styles.Add(new Style(x => Selectors.Class(Selectors.OfType<Button>(x), "gamerow"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Palette.Filled),
                new Setter(TemplatedControl.BorderBrushProperty, Palette.Edge),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 10, 14, 10)),
                // Full width, so the switches of every row line up at the
                // same right edge.
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(RenderTransformProperty, TransformOperations.Identity)
            }
        });

        foreach (var state in new[] { ":pointerover", ":pressed" })
        {
            // In the row's template, hover and press recolour the content presenter, keeping the
            // edge and the stock foreground.
            Styles.Add(new Style(x => Selectors.Name(Selectors.OfType<ContentPresenter>(Selectors.Template(Selectors.Class(Selectors.Class(Selectors.OfType<Button>(x), "gamerow"), state))), "PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Palette.Hover),
                    new Setter(ContentPresenter.BorderBrushProperty, Palette.Edge),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextControlForeground"))
                }
            });
            // The transform stays the identity on hover and press, so the row does not move under
            // the pointer.
            Styles.Add(new Style(x => Selectors.Class(Selectors.Class(Selectors.OfType<Button>(x), "gamerow"), state))
            {
                Setters =
                {
                    new Setter(RenderTransformProperty, TransformOperations.Identity)
                }
            });
        }
    }
}
