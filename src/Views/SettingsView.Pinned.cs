/*
 * Holds state the host pushes into the settings view and the layout code for a card pinned above
 * or beside the rows. The state covers desktop hotkeys, the tray, the screenshot cursor, Steam
 * game mode, notification cards, the shared screen and overlay view words. The Say methods store a
 * new value and redraw through Show(category, model) only when the page held in _category and
 * _model shows a row the value affects, so nothing redraws before a page is shown. Pin or
 * PinBeside rearranges the page grid around the Pinned host, and Unpin runs any _unpinned callback
 * and restores the single-column layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using global::Avalonia.Controls.ApplicationLifetimes;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Data;
using global::Avalonia.Platform.Storage;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;
using Avalonia.Styling;
using SettingCategory = Garmeza.Gui.Settings.SettingCategory;
using SettingDescriptor = Garmeza.Gui.Settings.SettingDescriptor;
using SettingKind = Garmeza.Gui.Settings.SettingKind;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    public event Action? ConfigureHotkeysRequested;

    public DesktopKeys? DesktopKeys { get; set; }
    /// <summary>
    /// Write-only: the delegate is kept in _setDesktopKey for other parts of the view to call.
    /// </summary>
    public Func<string, string?, Task<IReadOnlyList<string>>>? SetDesktopKey { set => _setDesktopKey = value; }
    public Func<IReadOnlyDictionary<string, string?>, Task<bool>>? SetDesktopKeys { set => _setDesktopKeys = value; }
    public event Action? AskHotkeysAgainRequested;

    string? DesktopHotkeyLine(SettingDescriptor setting) => null;

    /// <summary>
    /// Gives false when the control has no top level or clipboard, or when SetTextAsync throws; the
    /// exception is swallowed, so callers learn of failure only from the result.
    /// </summary>
    public static async Task<bool> CopyAsync(Control from, string text)
    {
        IClipboard? clipboard = TopLevel.GetTopLevel(from)?.Clipboard;
        if (clipboard == null)
        {
            return false;
        }
        try
        {
            await clipboard.SetTextAsync(text);
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// The template names the Meta key; when HotkeyBox.WinKeySaid gives another word, both the
    /// plain and accented spellings are replaced so translated templates follow the platform's key
    /// name too.
    /// </summary>
    public static string DesktopRuleSay
    {
        get
        {
            string template = Language.Of("Each hotkey needs Ctrl, Alt or Meta, or Shift with a key that types nothing, like F9.");
            string key = HotkeyBox.WinKeySaid;
            return key == "Meta" ? template : template.Replace("Méta", key).Replace("Meta", key);
        }
    }

    /// <summary>
    /// A null keys falls to the default arm with Sets and Configure both not true, giving the plain
    /// "change them in your system settings" line.
    /// </summary>
    public static string DesktopHotkeysSay(DesktopKeys keys) => keys?.Way switch
    {
        "waiting" => Language.Of("Waiting for your system to set up the hotkeys."),
        "refused" => Language.Of("Your system hasn't set up GARMEZA's hotkeys. Click a hotkey to ask again."),
        "none"    => Language.Of("Your system doesn't let apps set hotkeys, so add each one as a custom shortcut in your system's keyboard settings."),
        _         => keys?.Sets == true
            ? DesktopRuleSay
            : keys?.Configure == true
                ? Language.Of("Click a hotkey to change it in your system settings.")
                : Language.Of("Change them in your system settings."),
    };

    bool RestoreChangesNothing(SettingCategory category) => false;

    void ExplainDesktopHotkeys()
    {
        // Only a page of hotkeys, and only where the desktop holds them, says how they are set.
        if (DesktopKeys is not { } keys || _category is not { } category
            || !category.Settings.Any(setting => setting.Kind == SettingKind.Hotkey))
            return;
        // The margin gives the line a 4-pixel gap only when the head already holds something above
        // it.
        HeadShown();
        PageHead.Children.Add(new TextBlock { Text = DesktopHotkeysSay(keys), FontSize = 12, Opacity = 0.65, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(1, PageHead.Children.Count > 0 ? 4 : 0, 0, 0) });
    }

    public static bool? TrayShown { set => _trayShown = value; }

    /// <summary>
    /// Current shows a plain "Added" label in place of a button; Behind offers "Update" and any
    /// other state offers "Add". Both buttons raise ActionRequested with the setting key.
    /// </summary>
    Control DeckPluginRow(SettingDescriptor setting)
    {
        DeckPlugin deck = Deck;
        if (deck == DeckPlugin.Current)
        {
            TextBlock added = new()
            {
                Text = Language.Of("Added"),
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right,
                MinWidth = 96,
                Margin = new Thickness(0, 0, 2, 0),
            };
            // The automation name joins the row's name and the shown word, so a screen reader
            // hears which plugin is meant.
            AutomationProperties.SetName(added, setting.Name + ", " + added.Text);
            return added;
        }
        Button button = new()
        {
            Content = deck == DeckPlugin.Behind ? Language.Of("Update", "plugin") : Language.Of("Add"),
            MinWidth = 96,
            HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        AutomationProperties.SetName(button, setting.Name + ", " + (string?)button.Content);
        button.Click += (_, _) => ActionRequested?.Invoke(setting.Key);
        return button;
    }

    public static IReadOnlyList<ReadableGame> GamesHere => GameEventCatalog.Games;

    public static bool ScreenshotCursorOwn { get; set; }

    public void SayScreenshotCursor(string said)
    {
        // Only the exact word "own" counts; any other string, including an empty one, turns the
        // flag off.
        bool own = said == "own";
        if (own == ScreenshotCursorOwn) return;
        ScreenshotCursorOwn = own;
        if (_category is { } category && _model is { } model
            && category.Settings.Any(setting => setting.DottedKey == "screenshot.capture_cursor"))
        {
            Show(category, model);
        }
    }

    public static bool OwnCards { get; private set; }
    public static bool CardsOverGames { get; private set; }

    IReadOnlyList<DisplayInfo> PlacementDisplays => _displays;

    /// <summary>
    /// CardsOverGames can only be true while own is true. For example, own false with overGames
    /// true stores false. Gives false and skips the redraw when both flags already match.
    /// </summary>
    public bool SayOwnCards(bool own, bool overGames = false)
    {
        if (OwnCards == own && CardsOverGames == (overGames && own)) return false;
        OwnCards = own;
        CardsOverGames = overGames && own;
        // Display choices belong to the view's own cards, so turning them off drops the list.
        if (!own) _cardDisplays = [];
        DrawNotificationsAgain();
        return true;
    }
    /// <summary>
    /// Stores the list without redrawing; an equal sequence leaves the stored instance in place.
    /// </summary>
    public void SayCardDisplays(IReadOnlyList<DisplayInfo> displays)
    {
        if (_cardDisplays.SequenceEqual(displays)) return;
        _cardDisplays = displays;
    }
    void DrawNotificationsAgain()
    {
        if (_category is { } category && _model is { } model
            && category.Settings.Any(setting => setting.DottedKey == "notifications.style"))
        {
            Show(category, model);
        }
    }

    public static bool OneScreen => ScreenSource.Length > 0 && !DrawnAsOnWindows;

    /// <summary>
    /// Empty unless the source is "portal"; the monitor model is preferred over the screen name
    /// when both are known.
    /// </summary>
    public static string ScreenLabel => ScreenShared
        ? (ScreenModel.Length > 0 ? ScreenModel : ScreenName)
        : "";

    /// <summary>
    /// Falls back to the word "Display" when no label is known.
    /// </summary>
    public static DisplayInfo SharedScreen =>
        new(0u, 0u, 0u, true, ScreenLabel.Length > 0 ? ScreenLabel : Language.Of("Display"), false, "");

    public static bool ScreenTileHere => ScreenSource is "portal" or "none" && !DrawnAsOnWindows;

    public static bool ScreenShared => ScreenSource == "portal";

    public static string ScreenTileSays => ScreenShared
        ? (ScreenLabel.Length > 0 ? ScreenLabel : Language.Of("A screen is shared."))
        : Language.Of("No screen is shared.");

    /// <summary>
    /// Gives false when source, name and monitor all match. A redraw happens only while searching
    /// with a filter that names the screen, since only search results depend on it.
    /// </summary>
    public bool SayScreen(string source, string name, string monitor = "")
    {
        if (source == ScreenSource && name == ScreenName && monitor == ScreenModel) return false;
        ScreenSource = source;
        ScreenName = name;
        ScreenModel = monitor;
        if (_category is { } category && _model is { } model
            && Searching(category) && NamesTheScreen(category.Filter))
        {
            Show(category, model);
        }
        return true;
    }

    /// <summary>
    /// Case-insensitive containment of the filter in a word, so "scr" matches any screen word
    /// holding those letters; an empty filter never matches.
    /// </summary>
    static bool NamesTheScreen(string filter) =>
        filter.Length > 0 && ScreenWords.Any(word => word.Contains(filter, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds the capture page row to the front of search results when the screen tile is shown, the
    /// filter names the screen, and the results lack that page row already.
    /// </summary>
    static IEnumerable<SettingDescriptor> WithTheScreensPage(SettingCategory search)
    {
        SettingDescriptor? capturePage = SettingCatalog.PageRowOf("capture");
        if (ScreenTileHere && capturePage != null && NamesTheScreen(search.Filter)
            && !search.Settings.Any(setting => setting != null && setting.Kind == SettingKind.Page && setting.Key == "capture"))
        {
            return search.Settings.Prepend(capturePage);
        }
        return search.Settings;
    }

    static IEnumerable<SettingDescriptor> WithoutLeagueAlone(SettingCategory search, IEnumerable<SettingDescriptor> rows)
    {
        SettingCategory events = SettingCatalog.Categories.First(category => category.Title == "Game Events");
        return rows;
    }

    public static bool SteamGameMode { get; set; }

    static bool SteamScreenshotRowHere => SteamGameMode && !DrawnAsOnWindows;

    public void SaySteamGameMode(string said)
    {
        // Only "here" turns the mode on; any other word turns it off.
        bool here = said == "here";
        if (here == SteamGameMode) return;
        SteamGameMode = here;
        if (_category is { } category && _model is { } model
            && category.Settings.Any(setting => setting.DottedKey is "service.save_on_steam_screenshot" or "notifications.while_playing"))
        {
            Show(category, model);
        }
    }

    /// <summary>
    /// Views are stored as 0, 1 or 2. Setting trims and lowercases first, so " Portrait " gives 1,
    /// and any unknown word gives 2, read back as "both".
    /// </summary>
    public static string OverlaysViewWord
    {
        get => OverlaysView switch
        {
            0 => "landscape",
            1 => "portrait",
            _ => "both",
        };
        set => OverlaysView = value.Trim().ToLowerInvariant() switch
        {
            "landscape" => 0,
            "portrait" => 1,
            _ => 2,
        };
    }

    public static bool OverlaysPad { get; set; }

    public static string OverlaysLayoutWord => _overlaysLayoutWord;

    void Pin(Control card)
    {
        // The card sits above the rows, so the column gets an 8-pixel top margin that Unpin takes
        // back to 0.
        Pinned.Content = card;
        Pinned.IsVisible = true;
        Column.Margin = new Thickness(0, 8, -12, 8);
        FitColumn();
    }

    void Unpin()
    {
        // The callback is cleared before it runs, so an Unpin reached from inside it finds nothing
        // to run again.
        Action? unpinned = _unpinned;
        _unpinned = null;
        unpinned?.Invoke();
        _overlayDeck = null;
        _overlayMarker = null;
        _placesPicker = null;
        Pinned.Content = null;
        Pinned.IsVisible = false;
        _joinsPinned = false;
        // Undoes what PinBeside set: one column, Pinned back in row 1, auto widths (NaN), and the
        // page heading spanning a single column again.
        if (_besidePinned)
        {
            _besidePinned = false;
            Grid page = (Grid)Pinned.Parent!;
            if (_besideSpan is { } span)
            {
                page.Children.Remove(span);
                _besideSpan = null;
            }
            _besideCards = null;
            page.ColumnDefinitions = new ColumnDefinitions();
            Grid.SetColumnSpan(PageHead, 1);
            Grid.SetColumnSpan(HeadLine, 1);
            Grid.SetRow(Pinned, 1);
            Grid.SetColumn(Pinned, 0);
            Grid.SetColumn(Column, 0);
            Pinned.Width = double.NaN;
            Pinned.Margin = default;
            Column.Width = double.NaN;
            HeldTo(900);
        }
        Column.Margin = new Thickness(0, 0, -12, 8);
        FitColumn();
    }

    static TextBlock SectionName(string name) => new()
    {
        Text = name,
        FontSize = 13,
        FontWeight = FontWeight.SemiBold,
        Foreground = Palette.TextSecondary,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(1, 0, 0, 8),
    };

    /// <summary>
    /// "tabs" never goes beside. An unmeasured page goes beside only for "beside". Below 1040 wide
    /// it never does; "beside" goes beside from 1040, and any other word only from 1576, so a
    /// 1200-wide page stays tabbed unless "beside" is chosen.
    /// </summary>
    static bool Sideways(Size page)
    {
        if (OverlaysLayoutWord == "tabs") return false;
        if (page.Width <= 0 || page.Height <= 0) return OverlaysLayoutWord == "beside";
        if (page.Width < 1040) return false;
        if (OverlaysLayoutWord == "beside") return true;
        return page.Width >= 1576;
    }

    void PinBeside(Control left)
    {
        Grid page = (Grid)Pinned.Parent!;
        // The outer star columns center the pinned card (column 1) and the rows column (column 2)
        // as one block.
        page.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,*");
        FitBeside(Bounds.Width);
        Grid.SetColumnSpan(PageHead, 4);
        Grid.SetColumnSpan(HeadLine, 4);
        Grid.SetRow(Pinned, 2);
        Grid.SetColumn(Pinned, 1);
        Grid.SetColumn(Column, 2);
        Pinned.Content = left;
        Pinned.IsVisible = true;
        Pinned.MaxWidth = double.PositiveInfinity;
        Pinned.Margin = new Thickness(0, 0, 12, 8);
        // The non-hit-testable panel spans both middle columns in row 2, marking the area covered
        // by the pair without taking clicks.
        _besideSpan = new Panel { IsHitTestVisible = false };
        Grid.SetRow(_besideSpan, 2);
        Grid.SetColumn(_besideSpan, 1);
        Grid.SetColumnSpan(_besideSpan, 2);
        page.Children.Add(_besideSpan);
        // Rows are capped at 640; the 652-wide column leaves room for the -12 right margin.
        Rows.MaxWidth = 640;
        Column.Width = 652;
        Column.Margin = new Thickness(0, 0, -12, 8);
        _besidePinned = true;
        FitColumn();
    }

    /// <summary>
    /// Width is the page minus 676 (640 rows, 12 and 24 of spacing), clamped to 200..900, plus 12.
    /// A 1400 page gives 736, an 800 page gives 212, and an unmeasured page gives 912.
    /// </summary>
    void FitBeside(double page)
    {
        double widest = 900;
        double width = (page > 0 ? Math.Clamp(page - 640 - 12 - 24, 200, widest) : widest) + 12;
        // Assigning only on a real change avoids a fresh layout pass for an equal width.
        if (Math.Abs(Pinned.Width - width) > 0.01 || double.IsNaN(Pinned.Width))
        {
            Pinned.Width = width;
        }
    }

    /// <summary>
    /// Null unless pinned beside with cards set; then gives the cards and the rows as a pair.
    /// </summary>
    public (Control, Control)? Parted
    {
        get
        {
            if (_besidePinned && _besideCards is { } cards)
            {
                return (cards, Rows);
            }
            return null;
        }
    }

    void JoinPinned()
    {
        _joinsPinned = true;
        FitColumn();
    }

    /// <summary>
    /// Tabbed cards take at least 40% of the height or all but 720, within 180..560. A 1000 page
    /// gives 400; a 1500 page gives 780, capped to 560.
    /// </summary>
    static double TabbedTallest(double page) => Math.Clamp(Math.Max(page * 0.4, page - 720), 180, 560);

    /// <summary>
    /// Half the height, kept within 180..640.
    /// </summary>
    static double BesideTallest(double page) => Math.Clamp(page * 0.5, 180, 640);

    /// <summary>
    /// Moves the given pieces, or with rest everything from the first piece to the end, into a new
    /// panel. It drops separator lines (a childless Border 1 high) that the move leaves doubled or
    /// trailing. Pieces not found in rows are skipped.
    /// </summary>
    static StackPanel Taken(StackPanel rows, bool rest, params Control[] pieces)
    {
        static bool Line(Control one) => one is Border { Child: null, Height: 1 };

        StackPanel taken = new();
        List<Control> moving = rest
            ? rows.Children.Skip(rows.Children.IndexOf(pieces[0])).ToList()
            : pieces.ToList();
        foreach (Control piece in moving)
        {
            int at = rows.Children.IndexOf(piece);
            if (at < 0) continue;
            rows.Children.RemoveAt(at);
            taken.Children.Add(piece);
            // After removal, a line just before the gap goes when another line or the end now
            // follows. Taking B from [A, line, B, line, C] leaves [A, line, C].
            if (at > 0 && Line(rows.Children[at - 1])
                && (at == rows.Children.Count || Line(rows.Children[at])))
            {
                rows.Children.RemoveAt(at - 1);
            }
        }
        // Neither panel may start with a separator, so leading lines are trimmed from both.
        while (rows.Children.Count > 0 && Line(rows.Children[0]))
        {
            rows.Children.RemoveAt(0);
        }
        while (taken.Children.Count > 0 && Line(taken.Children[0]))
        {
            taken.Children.RemoveAt(0);
        }
        return taken;
    }

    /// <summary>
    /// Wraps content in the rounded, edged surface used for cards.
    /// </summary>
    static Border Surface(Control inside) => new()
    {
        CornerRadius = new CornerRadius(3),
        Background = Palette.Surface,
        BorderBrush = Palette.SurfaceEdge,
        BorderThickness = new Thickness(1),
        Child = inside,
    };
}
