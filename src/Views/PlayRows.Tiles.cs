/*
 * Builds the media tiles shown in shared rows, and provides pointer, keyboard and click helpers
 * that let controls act like buttons. Tile stacks a picture, a name and a facts line inside a
 * border. It layers an optional match chip, star and mark over the picture, and the facts line
 * fills in once an async probe of the file returns. Hover lighting goes through Raise, which
 * checks the real pointer position where it can. Lit borders are kept in a shared set that one
 * timer polls until the pointer has left them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Tiles in the rows the Home and detail screens share.</summary>
public static partial class PlayRows
{
    /// <summary>Builds the <paramref name="file"/> tile, <paramref name="width"/> by
    /// <paramref name="height"/>.</summary>
    internal static Control Tile(SavedFile file, IReadOnlyList<SavedFile> order,
        PlayHands hands, double width, double height, CancellationToken cancel,
        Matches? matches = null, ISet<string>? chipped = null,
        DateTime? under = null, MatchSummary? of = null,
        Action? opens = null, Action<Action<double, double, bool>>? resized = null,
        Border? mark = null)
    {
        // raised stays null until the border is built further down, so until then the picked
        // callback from Shot only records the state in pickedNow; that state is applied once the
        // border exists.
        Border? raised = null;
        var pickedNow = false;
        var shot = Shot(file, order, hands, width, height, cancel, false, false, out var frame, false,
            picked =>
            {
                pickedNow = picked;
                if (raised is null) return;
                raised.Classes.Set("picked", picked);
                Raise(raised, true);
            }, false, 0, 0, 0);
        var hdr = LibraryView.HdrTag(shot);
        var picture = new Grid
        {
            Width = width,
            Height = height,
            Children = { shot, hdr }
        };
        var summary = of ?? matches?.For(new FileInfo(file.Path));
        // chipped is shared across tiles: Add returns false for an id already shown, so only the
        // first tile for a match gets a chip; with no set, every tile with a summary gets one.
        if (summary is not null && (chipped?.Add(summary.Id) ?? true))
        {
            // The chip reaches the border through a lambda because the border does not exist yet
            // when the chip is built.
            var chip = MatchChip.Build(summary, () => raised!);
            if (chip is not null)
            {
                chip.Cursor = new Cursor(StandardCursorType.Hand);
                if (opens is not null) chip.Classes.Add("own-press");
                // The press is marked handled only when opens is given; without it, the press
                // passes on to whatever lies beneath.
                chip.PointerPressed += (_, e) =>
                {
                    if (opens is null) return;
                    e.Handled = true;
                    opens();
                };
                picture.Children.Add(chip);
            }
        }
        if (hands.Stars is { } stars)
            picture.Children.Add(Star(file.Path, stars, picture));
        // Siblings of the frame in its panel are moved into picture, so they sit over the picture
        // with the chip and star; ToList copies them first because the loop removes from that same
        // collection.
        if (frame.Parent is Panel at)
        {
            foreach (var kept in at.Children.Where(other => other != frame).ToList())
            {
                at.Children.Remove(kept);
                picture.Children.Add(kept);
            }
        }
        if (mark is not null) picture.Children.Add(mark);
        var named = Path.GetFileName(file.Path);
        // A stored name, clipped to file.Clip, replaces the file name as the title, and Title is
        // told whether its day differs from the heading's day; with no stored name, Middle
        // shortens the bare name to fit width at size 12.
        LibraryView.WrittenName? written = LibraryView.ReadName(hands.Names, named, file.Kind) is { } stored
            ? LibraryView.Clipped(stored, file.Clip)
            : null;
        var name = new TextBlock
        {
            Text = written is not null
                ? LibraryView.Title(written.Value, under?.Date != written.Value.When.Date)
                : LibraryView.Middle(Path.GetFileNameWithoutExtension(named),
                    FontFamily.Default, 12, width),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = width,
            Margin = new Thickness(0, 6, 0, 0),
            FontSize = 12
        };
        // The tooltip gives the full file name with extension, since the visible text may be a
        // stored title or a shortened name.
        ToolTip.SetTip(name, named);
        var facts = new TextBlock
        {
            Opacity = .66,
            FontSize = 11,
            MaxWidth = width,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Details receives whether no stored name was found, plus the heading date, and fills
        // facts later without blocking the build.
        Details(file, written is null, hdr, facts, cancel, under);
        var tile = new StackPanel
        {
            Width = width,
            Background = Brushes.Transparent,
            Children = { picture, name, facts }
        };
        raised = new Border
        {
            Padding = new Thickness(3),
            Margin = new Thickness(-4, -4, 10, 10),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            Child = tile
        };
        // The pointer handlers capture lifted, which is never reassigned, rather than the variable
        // raised.
        var lifted = raised;
        raised.PointerEntered += (_, _) => Raise(lifted, true);
        raised.PointerExited += (_, _) => Raise(lifted, false);
        var context = hands.Menu;
        // The context menu is attached only when both a menu and a Picking callback exist, because
        // the shared menu needs Picking to learn which file it acts on.
        if (context is not null && hands.Picking is { } picked)
        {
            tile.ContextMenu = context;
            // The tunnel phase runs before the menu opens, so the shared menu acts on this tile's
            // file when a menu item is chosen.
            tile.AddHandler(
                InputElement.ContextRequestedEvent,
                (_, _) => picked(file, order),
                RoutingStrategies.Tunnel,
                handledEventsToo: false);
        }
        hands.Picks?.Own(tile, file, order);
        hands.Picks?.Spread(shot, raised);
        // Applies any picked state that Shot reported before the border existed; Raise with false
        // then sets the idle or picked look.
        raised.Classes.Set("picked", pickedNow);
        Raise(raised, false);
        var read = BoxFor(width, height);

        // Resize is handed to the caller through resized so the picture can be resized later; only
        // the picture's size changes here, and the bool is ignored.
        void Resize(double w, double h, bool _)
        {
            picture.Width = w;
            picture.Height = h;
            read = BoxFor(w, h);
        }

        resized?.Invoke(Resize);
        return raised;
    }

    /// <summary>Whether the pointer position can be asked for.</summary>
    public static bool CursorChecked => OperatingSystem.IsWindows();

    /// <summary>Whether the pointer is over <paramref name="control"/>.</summary>
    public static bool UnderCursor(Control control) => Under(control);

    /// <summary>Where the pointer is inside <paramref name="top"/>, <c>null</c>
    /// when it cannot be asked.</summary>
    public static Point? CursorIn(TopLevel top)
    {
        // Returns null off Windows or when GetCursorPos fails; otherwise the pixel point is
        // converted into the top level's client space.
        if (!CursorChecked || !GetCursorPos(out var point)) return null;
        return top.PointToClient(new PixelPoint(point.X, point.Y));
    }

    /// <summary>Whether the pointer is over <paramref name="control"/> now, asked
    /// rather than remembered; true when it cannot be asked.</summary>
    private static bool Under(Control control)
    {
        // The point is taken into the top level, then into control's own space, and tested against
        // a rect at the origin with control's size. With no top level or no readable position it
        // answers true, so hover then ends only through PointerExited or the timer's detach check.
        if (CursorChecked
            && TopLevel.GetTopLevel(control) is { } top
            && GetCursorPos(out var point))
            return top.TranslatePoint(top.PointToClient(new PixelPoint(point.X, point.Y)), control) is { } there
                && new Rect(control.Bounds.Size).Contains(there);
        return true;
    }

    /// <summary>Reports through <paramref name="lit"/> while the pointer rests on
    /// <paramref name="target"/>, keeping it lit while its context menu is open.</summary>
    public static void Hovered(Control target, Action<bool> lit)
    {
        // menu records a context request since the last entry; an exit while it is set leaves
        // target lit, and the next entry clears it.
        var menu = false;
        target.PointerEntered += (_, _) =>
        {
            menu = false;
            lit(true);
        };
        target.PointerExited += (_, _) =>
        {
            if (!menu) lit(false);
        };
        // handledEventsToo is true, so the flag is set even when another handler already handled
        // the request.
        target.AddHandler(
            InputElement.ContextRequestedEvent,
            (_, _) => menu = true,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    /// <summary>Lights <paramref name="raised"/> while the pointer rests on it, or
    /// puts its idle look back.</summary>
    private static void Raise(Border raised, bool on)
    {
        // A request to light is dropped when the pointer is not really over the border.
        if (on && !Under(raised)) on = false;
        // A picked border always keeps an accent look: the hover brush when on, the plain pick
        // brush when off.
        if (raised.Classes.Contains("picked"))
        {
            raised.Background = Found(on ? "AccentPickHoverBrush" : "AccentPickBrush", raised);
            raised.BorderBrush = Palette.Accent;
        }
        if (!on)
        {
            Lit.Remove(raised);
            if (!raised.Classes.Contains("picked"))
            {
                raised.Background = Brushes.Transparent;
                raised.BorderBrush = Brushes.Transparent;
            }
            return;
        }
        // light is true under the dark theme, picking RaisedOver and RaisedOverEdge; otherwise the
        // Light brushes are used.
        var light = raised.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        if (!raised.Classes.Contains("picked"))
        {
            raised.Background = light ? RaisedOver : RaisedOverLight;
            raised.BorderBrush = light ? RaisedOverEdge : RaisedOverLightEdge;
        }
        // One shared timer, made on first use, polls every 150 ms and unlights any border that has
        // left the visual tree or lost the pointer, then stops once Lit is empty; Start runs on
        // each lighting so a stopped timer resumes.
        Lit.Add(raised);
        if (_litCheck is null)
        {
            _litCheck = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _litCheck.Tick += (_, _) =>
            {
                // ToList copies Lit because Raise removes from it during the loop.
                foreach (var tile in Lit.ToList())
                    if (TopLevel.GetTopLevel(tile) is null || !Under(tile)) Raise(tile, false);
                if (Lit.Count == 0) _litCheck.Stop();
            };
        }
        _litCheck.Start();
    }

    /// <summary>
    /// Looks up key for near's theme variant, falling back to Palette.AccentWash when the key is
    /// missing or is not a brush.
    /// </summary>
    private static IBrush Found(string key, Control near)
    {
        if (near.TryFindResource(key, near.ActualThemeVariant, out var found) && found is IBrush brush)
            return brush;
        return Palette.AccentWash;
    }

    /// <summary>Fills <paramref name="facts"/> once <paramref name="file"/> is probed,
    /// and shows the HDR badge when the probe reports HDR.</summary>
    private static async void Details(SavedFile file, bool dated, Border hdr, TextBlock facts,
        CancellationToken cancel, DateTime? under = null)
    {
        var info = new FileInfo(file.Path);
        // The day is left out under a heading of the same day.
        void Show(MediaDetails? read) => facts.Text = LibraryView.Facts(info, read, dated, under?.Date != info.LastWriteTime.Date);
        // Shows the facts at once without a probe, so the line is filled while probing; with under
        // null the day comparison is true.
        Show(null);

        MediaDetails? probe;
        // Any failure of the probe, cancellation included, leaves the first text and the badge as
        // they were.
        try { probe = await MediaInfo.GetAsync(file.Path, file.Version, cancel); }
        catch (Exception) { return; }
        // Checked again after the await, so a cancel that comes once the probe has finished still
        // leaves the text unchanged.
        if (cancel.IsCancellationRequested) return;

        Show(probe);
        // The badge shows only for a probe reporting Hdr true; a null probe hides it.
        hdr.IsVisible = probe is { Hdr: true };
    }

    /// <summary>The star on the picture's right edge.</summary>
    internal static Control Star(string path, Favorites stars, Control picture)
    {
        // Three glyphs of the same size are stacked: a translucent dark one behind, the star, and
        // a dark edge on top; only the star stays hit-testable, so it alone takes presses.
        var under = Icons.Ink("\uF15C", 14)!;
        under.Foreground = new SolidColorBrush(Color.FromArgb(0x73, 0, 0, 0));
        under.IsHitTestVisible = false;
        var star = Icons.Ink("\uF15D", 14)!;
        var edge = Icons.Ink("\uF15D", 14)!;
        edge.Foreground = new SolidColorBrush(Color.FromArgb(230, 0, 0, 0));
        edge.IsHitTestVisible = false;
        var box = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = LibraryView.StarMargin(14),
            Cursor = new Cursor(StandardCursorType.Hand),
            Children = { under, star, edge }
        };
        var over = false;
        // The star is fully shown while the pointer is over the picture or the path is in stars,
        // and has opacity 0 otherwise.
        void Visible() { box.Opacity = over || stars.Contains(path) ? 1 : 0; }
        picture.PointerEntered += (_, _) => { over = true; Visible(); };
        picture.PointerExited += (_, _) => { over = false; Visible(); };
        star.PointerPressed += (_, e) =>
        {
            // Visible runs right after Toggle so the new state shows at once; Handled keeps the
            // press from reaching the tile beneath.
            stars.Toggle(path);
            Visible();
            e.Handled = true;
        };
        Visible();
        return box;
    }

    /// <summary>Makes <paramref name="target"/> answer Return or Space, and tell
    /// them what it is called when they arrive.</summary>
    public static void Keyed(Control target, Func<string> name, Action press, Action<bool>? lit = null)
    {
        target.Focusable = true;
        // The name is read now and again on every focus, so assistive tools get the current name.
        AutomationProperties.SetName(target, name());
        AutomationProperties.SetControlTypeOverride(target, AutomationControlType.Button);
        AutomationProperties.SetIsControlElementOverride(target, true);
        // A highlight only when focus came by keyboard.
        var byKeys = false;
        target.GotFocus += (_, e) =>
        {
            // Focus events bubble up from children; only focus landing on target itself counts.
            if (e.Source != target) return;
            AutomationProperties.SetName(target, name());
            // Only Tab or arrow-key focus lights the target; focus by pointer leaves it unlit.
            if (e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
            {
                byKeys = true;
                lit?.Invoke(true);
            }
        };
        target.LostFocus += (_, e) =>
        {
            // Unlights only what keyboard focus lit.
            if (e.Source == target && byKeys)
            {
                byKeys = false;
                lit?.Invoke(false);
            }
        };
        target.KeyDown += (_, e) =>
        {
            // Enter or Space with no modifiers presses; with Shift or Ctrl held the key passes on.
            if (e.Key is Key.Enter or Key.Space && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                press();
            }
        };
    }

    /// <summary>Calls <paramref name="click"/> for a left press released over
    /// <paramref name="target"/> without dragging.</summary>
    public static void Clicked(Control target, Action click)
    {
        // from holds the start of an unhandled left press; any other press clears it.
        Point? from = null;
        target.PointerPressed += (_, e) =>
            from = e.GetCurrentPoint(target).Properties.IsLeftButtonPressed && !e.Handled
                ? e.GetPosition(target) : null;
        target.PointerReleased += (_, e) =>
        {
            if (from is not { } start
                || e.InitialPressMouseButton != MouseButton.Left
                || e.Handled)
                return;
            // Cleared so one press produces at most one click.
            from = null;
            var end = e.GetPosition(target);
            // Movement of 4 px or more on either axis counts as a drag: press at (10,10), release
            // at (13,12) clicks, while release at (14,10) does not.
            if (Math.Abs(end.X - start.X) >= 4 || Math.Abs(end.Y - start.Y) >= 4) return;
            // The release must land inside target, so pressing and then sliding off cancels the
            // click.
            if (!new Rect(target.Bounds.Size).Contains(end)) return;
            e.Handled = true;
            click();
        };
    }
}
