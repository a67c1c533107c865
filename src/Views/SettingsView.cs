using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    /// <summary>Puts the open page together, if there is one. A page that draws itself is drawn by
    /// its own control.</summary>
    private void Draw()
    {
        if (_category is null) return;
        // Typing is cleared first, then refilled from the folder boxes that are still on screen,
        // before those boxes are thrown away.
        _typing.Clear();

        // Keeps what was typed into each folder box on this page before the rows are rebuilt.
        foreach (var (kind, _, _, field) in _folders)
            if (_category.Settings.Any(setting => setting.DottedKey == "storage." + FileKinds.Prefix(kind) + "_directory"))
                if (field() is { } found) _typing[kind] = found;

        Rows.Children.Clear();
        _restore = null;
        NamePage();
        Unpin();
        _allNotifications = null;
        _allSound = null;
        _notificationRows.Clear();
        _spinners.Clear();
        _toggles.Clear();
        _rows.Clear();
        _lines.Clear();
        _volumes.Clear();
        _devicePickers.Clear();
        _details.Clear();
        _binNotes.Clear();
        _ownRules.Clear();
        // Each held number is dropped before the map is cleared, so none outlives the rows it
        // belonged to.
        foreach (var number in _heldNumbers.Values) number.Drop();
        _heldNumbers.Clear();
        _folders.Clear();
        _updateFrequency = null;
        _updateStatus = null;
        AnimateDots(false);

        // Overlays are drawn by a control of their own; the note says when a setting there
        // needs a hardware encoder this system lacks.
        if (_category.DrawsItself && _category.Id == "overlays")
        {
            // Overlays return before the general note is worked out, so their note is set here
            // instead.
            _pageNote = _noEncoder && _category.Settings.Any(HardwareLimits.NeedsEncoder)
                ? HardwareLimits.NoEncoder : null;
            DrawOverlays();
            return;
        }

        // The capture page has no rows drawn here.
        if (_category.Id == "capture") return;

        if (_category.DrawsItself)
        {
            // A missing encoder comes first; otherwise say when the events port is taken.
            _pageNote = _noEncoder ? HardwareLimits.NoEncoder
                : EventsPortTaken != 0
                    ? string.Format(CultureInfo.CurrentCulture,
                        Language.Of("Counter-Strike 2 and Dota 2 events can't be read: port {0} isn't available. GARMEZA tries again every minute."),
                        EventsPortTaken)
                    : null;

            // The master switch heads the first card; the list of games follows in a bare card.
            var games = new GameEventsList(_model, GameList, Language.Of("Games"));
            games.IsEnabled = !_noEncoder;
            games.Opacity = _noEncoder ? 0.45 : 1;
            // First throws when the overlays-free page has no "game_events.read_games" setting, so
            // any page drawn this way must carry that key.
            var reading = _category.Settings.First(setting => setting.DottedKey == "game_events.read_games");
            Rows.Children.Add(Assemble(_category.Name, true, null, [BuildRow(reading, games.Master)]));
            Rows.Children.Add(Assemble(_category.Name, false, null, [games], columns: null, bare: true));
            // Aligns the master switch with the per-game switches: once the list reports where its
            // switches sit, the master's right margin becomes that offset less 13 px, clamped at
            // 0; for example right = 40 gives a margin of 27.
            games.SwitchesPlaced += right => games.Master.Margin = new(0, 0, Math.Max(0, right - 12 - 1), 0);
            games.Master.IsEnabled = !_noEncoder;
            return;
        }

        // Settings drawn inline inside another row get no row of their own; the rest are shown
        // as this system has them.
        var drawnInline = _category.Settings.Select(setting => setting.InlineKey).Where(key => key.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

        // While searching, the rows are gathered beyond this page's own list.
        var shown = Searching(_category) ? WithoutLeagueAlone(_category, WithTheScreensPage(_category)) : _category.Settings;
        // Rows are filtered after the inline keys are gathered from this page only, so while
        // searching an inline key from another page still gets a row here.
        var rows = AsThisSystemHasThem(shown.Where(setting => !drawnInline.Contains(setting.DottedKey))).ToList();

        // The page notes when a setting here needs an encoder this system lacks.
        _pageNote = _noEncoder && rows.Any(HardwareLimits.NeedsEncoder) ? HardwareLimits.NoEncoder : null;

        // One bordered card per (Heading, Page) run.
        _licensePanel = null;
        // A page with no rows, reachable while searching, shows one first card naming the filter
        // that matched nothing.
        if (rows.Count == 0)
        {
            Rows.Children.Add(Card(_category.Name, true,
                new TextBlock { Text = string.Format(CultureInfo.CurrentCulture, Language.Of("Nothing matches \"{0}\"."), _category.Filter), Opacity = 0.65, FontSize = 12, Margin = new(0, 8, 0, 4) }));
            return;
        }

        var bar = RestorePageRow(_category);
        var at = 0;
        while (at < rows.Count)
        {
            var heading = rows[at].Heading;
            var page = rows[at].Page;
            var body = new List<Control>();
            var pairs = new List<Grid>();
            // The run is every consecutive row sharing this heading and page; the inner loop below
            // walks the same rows, so at ends up past the run.
            var run = rows.Skip(at).TakeWhile(setting => setting.Heading == heading && setting.Page == page).ToList();

            // A caption above each column of a card of toggles.
            Grid? captions = null;
            if (run.Any(setting => setting.Kind == SettingKind.Notification))
            {
                captions = new Grid { ColumnDefinitions = new("*,62,62"), Margin = new(0, 0, 0, 4) };
                captions.Children.Add(ColumnCaption("Enabled", 1));
                captions.Children.Add(ColumnCaption("Sound", 2));
            }
            // Toggles for where a thing shows, each above its own column.
            else if (run.Any(setting => setting.Kind == SettingKind.ShownIn))
            {
                captions = new Grid { ColumnDefinitions = new("*,62,62"), Margin = new(0, 0, 0, 4) };
                captions.Children.Add(ColumnCaption("Sidebar", 1));
                captions.Children.Add(ColumnCaption("Tray", 2));
            }

            while (at < rows.Count && rows[at].Heading == heading && rows[at].Page == page)
            {
                var setting = rows[at];
                // A divider between the rows of a card, once a row with columns stands above it.
                if (pairs.Count > 0)
                {
                    var line = Separator();
                    body.Add(line);
                    // Keyed by the row below the line, so hiding that row can hide its divider
                    // too; a later row with the same key replaces the entry.
                    _lines[setting.DottedKey] = line;
                }
                var made = BuildRow(setting);
                body.Add(made);
                if (made is Grid pair) pairs.Add(pair);
                at++;
            }
            // Runs after the whole run is built, so every grid in the card is sized together.
            SizeFields(run, pairs);
            var about = page.Length > 0 ? SettingCatalog.Said(page) : "";
            var afterText = heading.Length > 0 ? Language.Of(heading) : "";
            // The card name joins the page's description and the heading with " · "; with neither,
            // it falls back to the page's own name.
            var name = about.Length == 0 ? (afterText.Length > 0 ? afterText : _category.Name)
                : afterText.Length == 0 ? about : about + " · " + afterText;
            // Only the first card added heads the page, which calls ExplainPage and sets the
            // column margins.
            var first = Rows.Children.Count == 0;

            // While searching, clicking a card's name opens the page its settings live on and
            // reveals the first of them.
            Action? opens = null;
            if (Searching(_category) && SettingCatalog.PageIdOf(page) is { Length: > 0 } target)
            {
                var row = run[0].DottedKey;
                opens = () => { _reveal = row; PageRequested?.Invoke(target); };
            }

            // A lone action row found while searching, and not first, is shown as a compact
            // heading card with the control beside its name.
            if (!first && run.Count == 1 && run[0].Kind == SettingKind.Actions && body.Count == 1 && Searching(_category))
                Rows.Children.Add(OneRowCard(name, body[0], opens));
            else
            {
                // The restore bar joins the first card headed "Other" that has no page; bar is
                // then nulled so it is placed at most once.
                if (bar is not null && heading == "Other" && page.Length == 0)
                {
                    body.Add(Separator());
                    body.Add(bar);
                    bar = null;
                }
                Rows.Children.Add(Assemble(name, first, null, [.. body], captions, opens));
            }
        }

        _updatePanel = null;
        _updateCard = null;
        _changelogPanel = null;
        _actionPending = false;
        // The update and changelog cards are only built on the page titled "Updates". The update
        // card starts hidden and FillUpdatePanel decides whether to show it.
        if (_category.Title == "Updates")
        {
            _updatePanel = new StackPanel();
            _updateCard = Card(Language.Of("Update available"), false, Aired(_updatePanel));
            _updateCard.IsVisible = false;
            Rows.Children.Add(_updateCard);

            _changelogPanel = new StackPanel();
            Rows.Children.Add(Card(Language.Of("Changelog"), false, Aired(_changelogPanel)));
            FillUpdatePanel();
        }
        else
        {
            FillUpdateStatus();
        }

        // With no card that could hold the restore bar, it still gets a card named "Other" of its
        // own at the end.
        if (bar is not null) Rows.Children.Add(Assemble(Language.Of("Other"), false, null, [bar]));
        // The cascades run after every row exists, since they read and change the enabled state of
        // rows built above.
        ApplyNotificationCascade();
        ApplyEnabledBy();
        ApplyUpdateCascade();
        ApplyCeilings();
        RefreshDetails();
        RefreshBinNotes();
    }

    /// <summary>Width a first card's head keeps at its right edge - past a rounded window corner,
    /// or 12 px.</summary>
    private static double Reserve => Frame.CornerWidth > 0 ? Frame.CornerWidth + 8 : 12;

    /// <summary>A page's card, named after its run.</summary>
    private Border Card(string name, bool first, params Control[] body)
        => Assemble(name, first, null, body);

    /// <summary>Clears the page's head.</summary>
    private void NamePage()
    {
        PageHead.Children.Clear();
        PageHead.Margin = default;
        HeadLine.IsVisible = false;
        _firstNamed = false;
        FitColumn();
    }

    private void HeadShown()
    {
        HeadLine.IsVisible = true;
        PageHead.Margin = new(0, 0, 0, 10);
        FitColumn();
    }

    /// <summary>Sets the column's and the rows' top margins from what heads the page.</summary>
    private void FitColumn()
    {
        var flush = !Pinned.IsVisible && !HeadLine.IsVisible && Frame.Chrome == TopEdge.Title;
        // Pinned content wins: joining or sitting beside it removes the top margin. A flush top
        // under the window title pulls the column up 12 px.
        var above = _joinsPinned || _besidePinned ? 0 : Pinned.IsVisible ? 8 : flush ? -12 : 0;
        // The gap before the rows grows to 20 px only when the top is flush and the first card's
        // name is hidden.
        var gap = _joinsPinned ? 0 : !flush ? 8 : _firstNamed ? 8 : 20;
        // Margins are only reassigned when they change by more than 0.01, which avoids a layout
        // pass each time this runs.
        if (Math.Abs(Column.Margin.Top - above) > 0.01) Column.Margin = new(Column.Margin.Left, above, Column.Margin.Right, Column.Margin.Bottom);
        if (Math.Abs(Rows.Margin.Top - gap) > 0.01) Rows.Margin = new(Rows.Margin.Left, gap, Rows.Margin.Right, Rows.Margin.Bottom);
    }

    /// <summary>Heads the page with what it does, then its note, then the desktop hotkeys'
    /// explanation.</summary>
    private void ExplainPage()
    {
        if (_category is { Explains.Length: > 0 } about && !about.DrawsItself)
        {
            HeadShown();
            // Wrapping inside the column's width, so the wording is whole whatever the window's width.
            PageHead.Children.Add(new TextBlock { Text = about.Explains, FontSize = 12, Opacity = 0.65, TextWrapping = TextWrapping.Wrap, Margin = new(1, 0, 0, 0) });
        }
        if (_pageNote is { } note)
        {
            HeadShown();
            // The page's note, in the warning colour.
            PageHead.Children.Add(new TextBlock { Text = note, FontSize = 12, Foreground = Palette.WarningText, TextWrapping = TextWrapping.Wrap, Margin = new(1, PageHead.Children.Count > 0 ? 4 : 0, 0, 0) });
        }
        ExplainDesktopHotkeys();
    }

    /// <summary>Makes a card's heading a bare button that opens the page its settings live on.</summary>
    private static Button HeadingLink(TextBlock label, Action opens)
    {
        // The label's outer margin moves onto the button so the heading keeps its place; the
        // bottom loses 1 px to make up for the button's padding.
        var inset = label.Margin;
        label.Margin = default;
        var link = new Button { Name = "HeadingLink", Classes = { "bare" }, Content = label,
            Padding = new(3, 1, 4, 1), MinHeight = 0, MinWidth = 0, CornerRadius = new(3),
            Cursor = new(StandardCursorType.Hand), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = label.VerticalAlignment, Margin = new(0, inset.Top, inset.Right, Math.Max(0, inset.Bottom - 1)) };
        link.Click += (_, _) => opens();
        return link;
    }

    /// <summary>A card that is only its heading, with one control beside it.</summary>
    private Border OneRowCard(string name, Control beside, Action? opens = null)
        => Assemble(name, false, beside, [], null, opens);

    private Border Assemble(string name, bool first, Control? beside, Control[] body, Grid? columns = null, Action? opens = null, bool bare = false)
    {
        if (first) ExplainPage();
        var alone = beside is not null && body.Length == 0;
        // The name is hidden when it only repeats the page's own name, unless there is a control
        // beside it.
        var shown = alone || beside is not null || !string.Equals(name, _category?.Name, StringComparison.Ordinal);
        // Recorded so FitColumn knows whether the first card shows its name.
        if (first) { _firstNamed = shown && !alone; FitColumn(); }
        // The third column keeps the first card's controls clear of a rounded window corner; other
        // cards keep 12 px.
        var head = new Grid { Height = alone ? 36 : shown ? 32 : 0, ColumnDefinitions =
        [
            new(GridLength.Star),
            new(GridLength.Auto),
            new(new GridLength(first ? Reserve : 12)),
        ] };
        // A card's name is 13 px grey above its rows; a heading alone is larger and centred.
        var title = new TextBlock { Text = name };
        if (alone) { title.FontSize = 14; title.VerticalAlignment = VerticalAlignment.Center; title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.Margin = new(12, 0, 0, 0); }
        else { title.IsVisible = shown; title.FontSize = 13; title.FontWeight = FontWeight.SemiBold; title.Foreground = Palette.TextSecondary;
            title.VerticalAlignment = VerticalAlignment.Bottom; title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.Margin = new(1, 0, 0, 8); }
        head.Children.Add(opens is null ? title : HeadingLink(title, opens));
        if (beside is not null)
        {
            beside.Margin = new(0, 0, 0, alone ? 0 : 6);
            // Centred beside a heading alone, otherwise level with the name's baseline.
            beside.VerticalAlignment = alone ? VerticalAlignment.Center : VerticalAlignment.Bottom;
            // On the heading's own row.
            Grid.SetColumn(beside, 1);
            head.Children.Add(beside);
        }

        // A heading alone is a bordered card of its own.
        if (alone)
            return new Border { Margin = new(0, 8, 0, 0), CornerRadius = new(3), Background = Palette.Surface, BorderBrush = Palette.SurfaceEdge,
                BorderThickness = new(1), Padding = new(0, 6, 0, 6), Child = new Grid
            {
                RowDefinitions = new("Auto"), Children = { head },
            } };

        // A bare card sets its rows flush, with no side padding, border or background.
        var rows = new StackPanel { Name = "CardRows", Margin = bare ? default : new(12, 0, 12, 0) };
        // With a name shown, the captions ride in the heading's row; otherwise they lead the rows.
        if (columns is not null && shown) { columns.Margin = new(12, 0, 12, 8); columns.VerticalAlignment = VerticalAlignment.Bottom; Grid.SetColumnSpan(columns, 3);
            head.Children.Add(columns); }
        else if (columns is not null) rows.Children.Add(columns);
        foreach (var setting in body) rows.Children.Add(setting);
        var space = new Border { Name = "Face", CornerRadius = new(3), Background = bare ? null : Palette.Surface,
            BorderBrush = bare ? null : Palette.SurfaceEdge, BorderThickness = new(bare ? 0 : 1), Padding = new(0, 4, 0, 4), Child = rows };
        Grid.SetRow(space, 1);

        return new Border
        {
            // 8 px of gap before every card but the first.
            Margin = new(0, first ? 0 : 8, 0, 0),
            Child = new Grid
            {
                RowDefinitions = new("Auto,Auto"),
                Children = { head, space },
            },
        };
    }

    /// <summary>A thin grey rule between a card's rows.</summary>
    private static Border Separator()
        => new() { Height = 1, Opacity = 0.12, Background = Brushes.Gray, Margin = new(0, 4, 0, 4) };

    /// <summary>A preset's name in this system's language; any other word stays as it is.</summary>
    private static string PresetWord(string word) => word switch
    {
        "Speed" => Language.Of("Speed"), "Balanced" => Language.Of("Balanced"),
        "Quality" => Language.Of("Quality"), "High quality" => Language.Of("High quality"),
        "fastest" => Language.Of("fastest"),
        "default" => Language.Of("default"), "slowest" => Language.Of("slowest"),
        _ => word,
    };
}
