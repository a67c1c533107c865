/*
 * Builds the home view's Quick settings chips and the recent-games pages. ShowQuick draws chips
 * for the first twelve chosen settings. When neither the language nor those keys changed, it only
 * refreshes the existing editors. Every reorder or addition goes back through RequestSetting as
 * one comma-joined "window.quick_settings" value. Days lays the runs into a DayFlow of TileSlots.
 * RealizeDays builds the tiles near the scrolled view and lets go of far ones, and Build and
 * Unbuild start and stop each tile's picture reading through Read and Unread. Fresh builds the
 * page for games without a saved file: a stage for the latest one, then a grid of covers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The home view: Quick settings with the choice of what it shows, down to last sessions and a slim footer.</summary>
public sealed partial class HomeView : UserControl, IHeaderTools, IPaneRoom, IKeepsPlace
{
    /// <summary>
    /// Only the first twelve chosen settings get chips; the rest stay reachable through the add
    /// menu.
    /// </summary>
    private void ShowQuick()
    {
        var chosen = Chosen();
        var now = chosen.Take(12).ToList();
        // The key sequence is compared in order, so a reorder alone still counts as a change and
        // rebuilds the chips.
        if (_shownIn == Language.Current && now.Select(setting => setting.DottedKey).SequenceEqual(_shownKeys!))
        {
            foreach (var setting in now) Follow(setting);
            ShowChips(chosen, now, false);
            return;
        }
        _shownKeys = now.Select(setting => setting.DottedKey).ToList();
        _shownIn = Language.Current;
        // The editor map is emptied before the chips are rebuilt, so Follow cannot reach editors
        // from the previous layout.
        _editors.Clear();
        ShowChips(chosen, now, true);
    }

    /// <summary>
    /// Pushes the stored value into an already built editor; a key with no editor in the map is
    /// skipped.
    /// </summary>
    private void Follow(SettingDescriptor setting)
    {
        if (!_editors.TryGetValue(setting.DottedKey, out var editor)) return;
        // While this flag is set, the spinner's ValueChanged handler in Number sends nothing, so a
        // value pushed in here is not reported back as a user edit; the finally block clears it
        // even if an assignment throws.
        _following = true;
        try
        {
            var value = Value(setting.DottedKey);
            if (editor is NumericUpDown spinner)
            {
                // The ceiling is the smaller of the setting's own Maximum and the number stored
                // under MaximumFrom: with Maximum 100 and that setting at 60, the spinner stops at
                // 60; an unparsable value leaves the current maximum alone.
                if (setting.MaximumFrom.Length > 0
                    && int.TryParse(Value(setting.MaximumFrom), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fitted))
                    spinner.Maximum = Math.Min(setting.Maximum, fitted);
                // A no-limit value shows as an empty spinner; any other unparsable value leaves
                // the spinner's value untouched.
                if (SettingRow.NoLimit(setting, value))
                    spinner.Value = null;
                else if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    spinner.Value = number;
            }
            // Enablement is worked out again on every follow, from the hardware reason and the
            // gate together.
            editor.IsEnabled = Usable(setting);
        }
        finally { _following = false; }
    }

    /// <summary>
    /// The whole ordered list is sent as a single setting, so every reorder, addition or move
    /// replaces the stored list at once.
    /// </summary>
    private void Choose(IEnumerable<SettingDescriptor> settings) =>
        RequestSetting?.Invoke("window.quick_settings",
            string.Join(",", settings.Select(setting => setting.DottedKey)), false);

    /// <summary>
    /// The indices count over the full chosen list, not just the twelve shown. For example,
    /// [A,B,C,D] with from 0 and to 2 becomes [B,C,A,D]; equal or out-of-range indices send
    /// nothing.
    /// </summary>
    public void Rearrange(int from, int to)
    {
        var chosen = Chosen().ToList();
        if (from == to || from < 0 || from >= chosen.Count || to < 0 || to >= chosen.Count) return;
        var moved = chosen[from];
        chosen.RemoveAt(from);
        chosen.Insert(to, moved);
        Choose(chosen);
    }

    /// <summary>The slot a dragged chip lands in: the one whose centre lies nearest to where the
    /// chip's own centre was moved, its own slot where none is nearer.</summary>
    public static int DropIndex(IReadOnlyList<Rect> slots, int from, double dx, double dy)
    {
        if (from < 0 || from >= slots.Count) return from;
        var x = slots[from].Center.X + dx;
        var y = slots[from].Center.Y + dy;
        var best = from;
        // Starting from the chip's own slot and accepting only a strictly smaller distance means a
        // tie never moves the chip. With centres at x 0, 100 and 200, dragging slot 0 by dx 140
        // gives distances 19600, 1600 and 3600, so the chip lands in slot 1.
        var nearest = Reach(slots[from], x, y);
        for (var index = 0; index < slots.Count; index++)
        {
            var reach = Reach(slots[index], x, y);
            if (reach < nearest)
            {
                nearest = reach;
                best = index;
            }
        }
        return best;
    }

    /// <summary>
    /// Squared distance is enough because the result is only compared, never shown.
    /// </summary>
    private static double Reach(Rect slot, double x, double y) =>
        (slot.Center.X - x) * (slot.Center.X - x) + (slot.Center.Y - y) * (slot.Center.Y - y);

    private static void Offset(Control chip, double x, double y) => chip.RenderTransform = Motion.Shift(x, y);

    /// <summary>
    /// With eased set, later RenderTransform changes made by Offset animate; with null they take
    /// effect at once.
    /// </summary>
    private static void Glide(Control chip, bool eased) =>
        chip.Transitions = eased ? Motion.On(Visual.RenderTransformProperty) : null;

    /// <summary>
    /// Chosen settings whose keys carry no chip in the row come first, then one submenu per page of
    /// all settings.
    /// </summary>
    private List<Control> AddMenu(IReadOnlyList<SettingDescriptor> chosen)
    {
        var here = _chipRow.Children.OfType<Button>().Where(chip => chip.Tag is string)
            .Select(chip => (string)chip.Tag!).ToHashSet(StringComparer.Ordinal);
        var items = new List<Control>();
        foreach (var hidden in chosen.Where(setting => !here.Contains(setting.DottedKey)))
        {
            var item = new MenuItem { Header = Told(hidden) };
            // Choosing a hidden setting moves it into the last of the twelve shown slots, so it
            // becomes the last chip.
            item.Click += (_, _) =>
            {
                var rest = chosen.Where(setting => setting.DottedKey != hidden.DottedKey).ToList();
                // With twelve or more other settings the hidden one goes to index 11, the last
                // shown slot. With fifteen chosen, for example, the fourteen others put it at
                // index 11; with fewer, it goes to the end.
                rest.Insert(Math.Min(11, rest.Count), hidden);
                Choose(rest);
            };
            items.Add(item);
        }
        // The separator appears only when there were hidden settings above it.
        if (items.Count > 0) items.Add(new Separator());
        var start = items.Count;
        var heading = "";
        foreach (var page in Pages)
        {
            // A separator goes between consecutive pages only where their Group differs; the first
            // page never gets one.
            if (items.Count > start && page.Group != heading) items.Add(new Separator());
            heading = page.Group;
            var offered = new List<Control>();
            foreach (var setting in page.Settings)
            {
                // Settings already chosen stay listed but cannot be picked, so the same key is
                // never added twice; one with no chip is offered at the top instead.
                var item = new MenuItem { Header = Told(setting), IsEnabled = chosen.All(one => one.DottedKey != setting.DottedKey) };
                // A new setting is appended at the end, so with twelve already shown it gets no
                // chip and appears among the hidden items.
                item.Click += (_, _) => Choose([.. chosen, setting]);
                offered.Add(item);
            }
            items.Add(new MenuItem { Header = page.Name, ItemsSource = offered });
        }
        return items;
    }

    private Control Number(SettingDescriptor setting)
    {
        var value = Value(setting.DottedKey);
        // An unparsable stored value starts the spinner at the setting's minimum.
        var saved = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number : setting.Minimum;
        var ceiling = (decimal)setting.Maximum;
        if (setting.MaximumFrom.Length > 0
            && int.TryParse(Value(setting.MaximumFrom), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fitted))
            ceiling = Math.Min(setting.Maximum, fitted);
        // The maximum is held at least at the minimum, and the step is held at least at 1. With
        // minimum 10 and a fitted ceiling of 5, the range becomes 10 to 10.
        var spinner = SettingRow.Spinner(setting.Minimum, Math.Max(ceiling, setting.Minimum),
            Math.Max(1, setting.Step), saved, setting.Unit, 150);
        spinner.Width = double.NaN;
        spinner.HorizontalAlignment = HorizontalAlignment.Stretch;
        spinner.HorizontalContentAlignment = HorizontalAlignment.Left;
        Chrome.IgnoreWheel(spinner);
        // The no-limit case is applied after construction, clearing the starting value that
        // Spinner was given.
        if (SettingRow.NoLimit(setting, Value(setting.DottedKey))) spinner.Value = null;
        spinner.ValueChanged += (_, _) =>
        {
            // A cleared spinner sends nothing, and the decimal is cast to int, dropping any
            // fraction.
            if (!_following && spinner.Value is { } typed)
                RequestSetting?.Invoke(setting.DottedKey, ((int)typed).ToString(CultureInfo.InvariantCulture), true);
        };
        return spinner;
    }

    /// <summary>
    /// Reads as empty text while no settings object is present.
    /// </summary>
    private string Value(string key) => _settings?.Value(key) ?? "";

    /// <summary>
    /// Returns a reason text when hardware limits forbid the setting, and null when there is none
    /// or no settings are loaded yet.
    /// </summary>
    private string? Why(SettingDescriptor setting) => _settings is null
        ? null : HardwareLimits.Unavailable(setting, _settings, _tenBitCodecs, _hdrAvailable, _noEncoder);

    private void TipWhy(Control chip, SettingDescriptor setting) => ToolTip.SetTip(chip, Why(setting));

    /// <summary>
    /// A setting is usable only when there is no hardware reason and its gate allows it against the
    /// current values.
    /// </summary>
    private bool Usable(SettingDescriptor setting) => Why(setting) is null && SettingGate.Allows(setting, Value);

    /// <summary>The recent games as a grid of tiles under their group headings.</summary>
    private Control Days(IReadOnlyList<PlayEntry> runs, PlayHands? hands, CancellationToken cancel)
    {
        // Dated puts every run into the single group 0.
        var (groups, dated) = Dated(runs);
        _dayHands = hands;
        _dayCancel = cancel;
        // Resetting the flag makes the first tile measured on this page learn the words' height
        // again.
        _tileWordsLearned = false;
        // The tiles the page stood when it was put aside keep the size they stood at, so the arriving
        // page can draw them in place.
        var earlier = new Dictionary<(string Game, DateTime Start), (double Wide, double Tall)>();
        // The sizes must be gathered before the old grids are cleared, since they come from those
        // grids' slots.
        foreach (var one in _dayGrids.SelectMany(columns => columns.Children).OfType<TileSlot>()
                     .Where(one => one.LastTall > 0))
            earlier[(one.Run.Game, one.Run.Start)] = (one.LastWide, one.LastTall);
        _dayGrids.Clear();
        var panel = new StackPanel();
        var taken = new List<string>();
        var slots = new List<(TileSlot Slot, int Group)>();
        foreach (var (run, date) in dated)
        {
            // The list handed to Champion is trimmed from its oldest end to four entries after
            // each run.
            var champion = Champion(run, taken);
            while (taken.Count > 4) taken.RemoveAt(0);
            // The words' height is handed over as a function, so a slot made now sees the figure
            // RealizeDays learns later.
            var slot = new TileSlot(run, champion, groups[date].Caption(run.Start), () => _tileWords);
            if (earlier.TryGetValue((run.Game, run.Start), out var last))
            {
                slot.LastWide = last.Wide;
                slot.LastTall = last.Tall;
            }
            slots.Add((slot, date));
        }
        // Without runs, no DayFlow is made and the panel stays empty.
        if (slots.Count > 0)
        {
            var flow = new DayFlow(slots, (group, again) => GroupName(groups[group].Heading, again));
            panel.Children.Add(flow);
            _dayGrids.Add(flow);
        }
        return panel;
    }

    /// <summary>A group's heading in the grid.</summary>
    private static Control GroupName(string heading, bool again)
    {
        // The Again tag lets DayFlow tell a repeated heading from a group's first one.
        var name = new CapsText
        {
            Text = heading,
            FontSize = 17, FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Left,
            Focusable = false,
            Tag = again ? DayFlow.Again : null,
        };
        return Display.Face(name, Display.Kind.Heading);
    }

    /// <summary>The groups' headings and captions, and which group each game belongs to, in order.</summary>
    private static (List<(string Heading, Func<DateTime, string> Caption)> Groups, List<(PlayEntry Run, int Group)> Dated) Dated(
        IReadOnlyList<PlayEntry> runs)
    {
        // A single group is defined, headed "Previously played", whose caption formats each run's
        // start day.
        var groups = new List<(string Heading, Func<DateTime, string> Caption)>
        {
            (Language.Of("Previously played"), day => PlayRows.Day(day, null)),
        };
        return (groups, runs.Select(run => (run, 0)).ToList());
    }

    /// <summary>Builds the tiles near the visible part of the present grid and lets go of those far from it,
    /// whenever the grid is measured into place.</summary>
    private void RealizeDays()
    {
        if (_dayGrids.Count == 0 || _dayCancel.IsCancellationRequested || _dayHands is not { } hands) return;
        var top = _sessionScroll.Offset.Y;
        // A zero height means the scroller has not been laid out yet, so nothing is built or
        // released.
        var height = _sessionScroll.Viewport.Height; // before the viewport warms, these are still zero
        if (height <= 0) return;
        foreach (var grid in _dayGrids)
        {
            var placed = grid.TranslatePoint(default, _sessionRows);
            if (placed is not { } position || grid.Bounds.Height <= 0) continue;
            var gridTop = position.Y;
            var gridBottom = position.Y + grid.Bounds.Height;
            // Tiles are built within half a viewport above and one and a half below the scroll
            // top, and are released only beyond one and a half above or two and a half below.
            // Tiles in between keep their state. With top 1000 and height 800, building covers 600
            // to 2200, and release starts below -200 or above 3000.
            var standing = gridBottom > top - height * .5 && gridTop < top + height * 1.5;
            var away = gridBottom < top - height * 1.5 || gridTop > top + height * 2.5;
            foreach (var one in grid.Children.OfType<TileSlot>())
            {
                if (one.Child is { } built && built.Bounds.Height > 0)
                {
                    one.LastWide = built.Bounds.Width;
                    one.LastTall = built.Bounds.Height;
                    // The first time a built tile is measured, learn what its words cost beyond the
                    // 16:9 picture, and re-measure the tiles not yet built where that figure changed.
                    if (!_tileWordsLearned)
                    {
                        _tileWordsLearned = true;
                        // The words' height is the tile height minus its rounded 16:9 picture. A
                        // 320-wide, 240-tall tile gives 240 - 180 = 60.
                        var converged = built.Bounds.Height - Math.Round(built.Bounds.Width * 9.0 / 16.0);
                        // A difference of half a pixel or less is ignored, so the unbuilt slots
                        // are not re-measured for it.
                        if (Math.Abs(converged - _tileWords) > .5)
                        {
                            _tileWords = converged;
                            foreach (var drawn in _dayGrids.SelectMany(columns => columns.Children).OfType<TileSlot>()
                                         .Where(one => one.Child is null))
                                drawn.InvalidateMeasure();
                        }
                    }
                }
                var slotTop = position.Y + one.Bounds.Y;
                var slotBottom = slotTop + one.Bounds.Height;
                // When the whole grid is far away, every slot is released; building needs both the
                // grid and the slot inside the near band.
                if (away || slotBottom < top - height * 1.5 || slotTop > top + height * 2.5)
                    Unbuild(one);
                else if (standing && slotBottom > top - height * .5 && slotTop < top + height * 1.5)
                    Build(one, hands);
            }
        }
    }

    private void Build(TileSlot slot, PlayHands hands)
    {
        // The tile is created only once per slot, while the picture is asked for on every pass;
        // Read returns at once when the picture is already near.
        if (slot.Child is null)
        {
            slot.Child = Arriving(SessionTile(slot.Run, slot.Champion, slot.Day, hands, _dayCancel),
                [SessionKey(slot.Run)]);
            MarkFeatured(slot);
        }
        if (TilePictures.TryGetValue(slot.Child, out var picture)) Read(picture);
    }

    /// <summary>Shows each present slot's stage mark only while its run is the featured one.</summary>
    private void MarkFeatured()
    {
        foreach (var slot in _dayGrids.SelectMany(grid => grid.Children).OfType<TileSlot>()) MarkFeatured(slot);
    }

    private void MarkFeatured(TileSlot slot)
    {
        // Only built tiles that registered a stage mark are touched.
        if (slot.Child is { } child && StageMarks.TryGetValue(child, out var stage))
            stage.IsVisible = Featured(slot.Run);
    }

    private static void Unbuild(TileSlot slot)
    {
        if (slot.Child is not { } built) return;
        // The picture reading is stopped before the tile is detached and its thumbnail is let go.
        if (TilePictures.TryGetValue(built, out var picture)) Unread(picture);
        slot.Child = null;
        Thumbnails.LetGo(built);
    }

    private async void Read(TilePicture picture)
    {
        // Near marks a reading as started or done, so repeated Build calls do not read twice.
        if (picture.Near) return;
        picture.Near = true;
        // Linked to the grid's own cancellation, so a grid put aside stops the reading too.
        var reading = CancellationTokenSource.CreateLinkedTokenSource(_dayCancel);
        picture.Reading = reading;
        (Bitmap? frame, double Focus) picked;
        try { picked = await picture.Read(reading.Token); }
        catch (Exception) { picked = (null, .5); }
        // The result is dropped when the reading was cancelled, or when a later Unread or Read has
        // replaced this reading.
        if (reading.IsCancellationRequested || picture.Reading != reading) return;
        picture.Reading = null;
        reading.Dispose();
        if (picked.frame is not null)
        {
            picture.Crop.Focus = picked.Focus;
            picture.Crop.Source = picked.frame;
        }
        else picture.Bare();
    }

    /// <summary>Puts a far picture aside, cancelling a reading still under way.</summary>
    private static void Unread(TilePicture picture)
    {
        // Only pictures marked near have anything to put aside.
        if (!picture.Near) return;
        picture.Near = false;
        picture.Reading?.Cancel();
        picture.Reading?.Dispose();
        picture.Reading = null;
        picture.Crop.Source = null;
        Thumbnails.Release(picture.Crop);
    }

    /// <summary>The most recently played game of no saved file, to stand on the stage; null where none was played.</summary>
    private static PlayEntry? FreshRun(IReadOnlyList<GameShelf> unsaved)
    {
        // Shelves whose played time is still DateTime.MinValue count as never played and cannot
        // become the stage.
        var shelf = unsaved.Where(shelf => shelf.StorePlayed > DateTime.MinValue)
            .MaxBy(shelf => shelf.StorePlayed);
        return shelf is null ? null
            : new PlayEntry { Game = shelf.Game, Start = shelf.StorePlayed, End = shelf.StorePlayed };
    }

    private Control Fresh(IReadOnlyList<GameShelf> unsaved, CancellationToken cancel)
    {
        var page = new StackPanel();
        var run = FreshRun(unsaved);
        Border stage;
        if (run is not null)
        {
            stage = new Border { Child = FreshStage(run, cancel) };
            _stageHolder = stage;
            // The restage action rebuilds the same run in place with again set, and does nothing
            // once the page's token is cancelled.
            _restage = () => { if (!cancel.IsCancellationRequested) stage.Child = FreshStage(run, cancel, again: true); };
            page.Children.Add(stage);
        }
        else
        {
            _stageHolder = null; // the nothing card holds no image to try again
            page.Children.Add(Nothing());
        }
        page.Children.Add(Display.Face(new CapsText
            { Text = Language.Of("Games"), FontSize = 17, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 14, 0, 8) },
            Display.Kind.Heading));
        var covers = new GamesParts.Columns { Least = FreshLeast, Gap = 14, RowGap = 14 };
        _freshCovers = covers;
        // Covers run from the most recently played game down, with ties ordered by plain title,
        // ignoring case.
        foreach (var shelf in unsaved
                     .OrderByDescending(shelf => shelf.StorePlayed)
                     .ThenBy(shelf => GameArt.Plain(PlayRows.GameTitle(shelf.Game)), StringComparer.CurrentCultureIgnoreCase))
            covers.Children.Add(FreshCover(shelf, cancel));
        page.Children.Add(covers);
        return page;
    }

    /// <summary>The stage for a run: its art and logo where there are any, the nothing card behind them.</summary>
    private Control FreshStage(PlayEntry run, CancellationToken cancel, bool again = false)
    {
        // The theme is part of the key.
        var key = (run.Game, run.Start, Application.Current?.ActualThemeVariant == ThemeVariant.Light, (string?)null);
        // A cached art answer is reused only when game, start and theme all match the key;
        // otherwise HasArt is asked.
        var art = _artFound is { } found && found.Item1 == key ? found.Item2 : HasArt(run);
        var tray = art ? StageLogo(run) : null;
        _stageKnew = (art, tray is not null);
        if (art && tray is null) LogoWhenKnown(run, cancel); // nothing found yet - the logo may come later
        var row = StageRow(run, cancel);
        // The logo is wrapped in a link only when the run names a game.
        var titled = tray is { } sheet && run.Game.Length > 0 ? LogoLink(sheet, run.Game) : tray;
        var placed = new StagePlace(Nothing(), row, art, titled,
            tall =>
            {
                _stageTall = tall;
                _stageBanner?.Place(tall);
            })
            { Background = Brushes.Transparent };
        Paned(placed, art);
        if (!again) Backdrop(run, key, cancel); // a redrawn stage does not ask again
        return placed;
    }
}
