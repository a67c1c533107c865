/*
 * Sets the zoom step for session tiles and turns it into grid sizes: column count, tile width,
 * 16:9 height and pixel-snapped offsets. A static step indexes Leasts, and SessionsGrid, IconOnly,
 * FreshLeast and TileRead all derive from it. Zoom clamps a step change, and Rezoom re-measures
 * the day grids and stage, rebuilds tiles that need it and restores the scroll so an anchored tile
 * keeps its screen position. The same part builds a session's line with its game and history link,
 * and reacts to keys, resizing and detachment while the pane is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia;
using Garmeza.Gui.Settings;
using A = Avalonia.Animation.Animation;

namespace Garmeza.Gui.Views;

public sealed partial class HomeView : UserControl, IHeaderTools, IPaneRoom, IKeepsPlace
{
    /// <summary>
    /// Short labels for five dotted setting keys; lookups use ordinal, case-sensitive matching.
    /// </summary>
    static readonly Dictionary<string, string> ChipWords = new(StringComparer.Ordinal)
    {
        ["replay.duration_seconds"] = "Replay",
        ["service.save_seconds"] = "Clip",
        ["audio.enabled"] = "Audio",
        ["audio.microphone"] = "Microphone",
        ["webcam.enabled"] = "Webcam",
    };

    static readonly IReadOnlySet<string> Withheld = new HashSet<string>(StringComparer.Ordinal) { "hotkeys", "notifications" };

    static readonly IReadOnlySet<string> WithheldSections = new HashSet<string>(StringComparer.Ordinal) { "input_overlay" };

    static readonly IReadOnlyList<Offer> Pages = BuildPages();

    /// <summary>
    /// Every setting on every page, keyed by dotted key; ToDictionary throws on a repeated key, so
    /// a key may appear on only one page or the type fails to initialise.
    /// </summary>
    static readonly Dictionary<string, SettingDescriptor> Offered =
        Pages.SelectMany(page => page.Settings).ToDictionary(setting => setting.DottedKey, StringComparer.Ordinal);

    /// <summary>
    /// Maps the same keys to the page holding them, under the same one-key-one-page rule.
    /// </summary>
    static readonly Dictionary<string, Offer> PageOf =
        Pages.SelectMany(page => page.Settings.Select(setting => (setting.DottedKey, page)))
            .ToDictionary(pair => pair.Item1, pair => pair.Item2, StringComparer.Ordinal);

    /// <summary>
    /// These weak tables attach data to controls and bitmaps without keeping them alive; an entry
    /// goes away once its key is collected.
    /// </summary>
    static readonly ConditionalWeakTable<Control, TilePicture> TilePictures = new();
    static readonly ConditionalWeakTable<Control, Border> StageMarks = new();
    static readonly TimeSpan StageWait = TimeSpan.FromMilliseconds(300);
    static readonly ConditionalWeakTable<Bitmap, Tone> DarkLogos = new();
    static readonly TimeSpan LogoPatience = TimeSpan.FromSeconds(1.5);
    static readonly ConditionalWeakTable<Control, Func<double, double, double, double>> Resizes = new();
    static readonly ConditionalWeakTable<Control, CancellationTokenSource> MoreReads = new();

    /// <summary>
    /// Minimum tile width for each zoom step, smallest first; step 2 (340) is the reference width,
    /// so GridAt scales by a factor of 1 there.
    /// </summary>
    static readonly double[] Leasts = { 230, 280, 340, 440 };
    static int _zoom = 2;
    /// <summary>
    /// Indexed by the same step as Leasts.
    /// </summary>
    static readonly double[] FreshLeasts = { 96, 116, 136, 164 };

    Control SessionLine(PlayEntry run, string day)
    {
        Control toHistory;
        var picture = PlayRows.GamePicture(run.Game, 26);
        picture.VerticalAlignment = VerticalAlignment.Center;
        picture.Margin = new Thickness(0, 0, 8, 0);
        // A TextBlock child means the picture fell back to initials, so it is recoloured white on
        // a faint translucent backdrop.
        if (picture.Child is TextBlock initials)
        {
            initials.Foreground = Palette.White;
            picture.Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
        }
        var title = GameArt.Plain(PlayRows.GameTitle(run.Game));
        var name = Display.Face(new TextBlock
        {
            Text = title,
            FontSize = Display.On ? 15 : 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }, Display.Kind.Figure);
        PlayRows.TipWhenCut(name, title);
        // The title is hidden at steps 0 and 1, leaving only the picture.
        name.IsVisible = !IconOnly;
        var game = new DockPanel { Background = Brushes.Transparent };
        game.Children.Add(picture);
        game.Children.Add(name);
        DockPanel.SetDock(picture, Dock.Left);
        // An empty game key leaves the picture and name inert: no hand cursor, click or underline.
        if (run.Game.Length > 0)
        {
            game.Cursor = new Cursor(StandardCursorType.Hand);
            PlayRows.Clicked(game, () => GameRequested?.Invoke(run.Game));
            PlayRows.Hovered(game, lit => name.TextDecorations = lit ? TextDecorations.Underline : null);
        }

        var side = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(12, 0, 0, 0) };
        var brief = Brief(day);
        // When the brief for the day has no inlines, an icon with a tooltip stands in as the
        // history link.
        if (brief.Inlines is { Count: > 0 })
        {
            brief.FontSize = 15;
            brief.Foreground = Palette.White;
            brief.Opacity = 0.86;
            brief.VerticalAlignment = VerticalAlignment.Center;
            Display.Face(brief, Display.Kind.Figure);
            toHistory = brief;
        }
        else
        {
            var icon = Icons.Ink("\uE35E", 14, Palette.White);
            icon.Opacity = 0.86;
            toHistory = icon;
        }
        var history = new Border
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = toHistory,
            VerticalAlignment = VerticalAlignment.Center,
        };
        PlayRows.Clicked(history, () => HistoryRequested?.Invoke(run.Game, run.Start));
        // The reference comparison tells which branch above supplied the link.
        if (toHistory == brief)
            PlayRows.Hovered(history, lit => brief.TextDecorations = lit ? TextDecorations.Underline : null);
        else
        {
            ToolTip.SetTip(history, Language.Of("History"));
            PlayRows.Hovered(history, lit => toHistory.Opacity = lit ? 1 : 0.86);
        }
        side.Children.Add(history);
        DockPanel.SetDock(side, Dock.Right);

        // The side panel is added first and docked right, so the DockPanel reserves its width
        // before the game, as last child, fills what remains.
        var line = new DockPanel();
        line.Children.Add(side);
        line.Children.Add(game);
        return line;
    }

    /// <summary>The character played most often in the session's league matches, the latest
    /// played first among equals; one not yet in <paramref name="shown"/> wins, and the pick is
    /// added there.</summary>
    static string Champion(PlayEntry run, ICollection<string> shown = null)
    {
        var keys = run.Matches
            .Where(match => match.League && match.Me?.Key is { Length: > 0 })
            .GroupBy(match => match.Me.Key)
            .OrderByDescending(group => group.Count())
            .ThenByDescending(group => group.Max(match => match.StartedMs))
            .Select(group => group.Key)
            .ToList();
        // Example: keys [A, B] with A already in shown picks B and adds it; if every key is shown,
        // the most played (A) is returned again.
        var pick = keys.FirstOrDefault(key => shown is null || !shown.Contains(key)) ?? keys.FirstOrDefault();
        if (pick is not null && shown is not null)
            shown.Add(pick);
        return pick;
    }

    static Border Framed(Control picture, double radius)
    {
        // With no current application the comparison is still true, so the dark-theme hairline is
        // used.
        var dark = Application.Current?.ActualThemeVariant != ThemeVariant.Light;
        var frame = new Border { CornerRadius = new CornerRadius(radius), ClipToBounds = true, Background = Palette.Filled };
        var layers = new Panel();
        layers.Children.Add(picture);
        // The hairline sits over the picture and ignores hit tests, so clicks still reach the
        // picture.
        layers.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(dark ? Color.FromArgb(26, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0)),
            IsHitTestVisible = false,
        });
        frame.Child = layers;
        return frame;
    }

    void KeepBringingInSight()
    {
        // Queued on the UI thread rather than run inline, and only while _bringing is set.
        if (_bringing is not null)
            Dispatcher.UIThread.Post(KeepInSight);
    }

    void Redraw()
    {
        // Replays the arguments of the last Draw; does nothing before the first draw.
        if (_lastDrawn is { } drawn)
            Draw(drawn.Item1, drawn.Item2);
    }

    void OnEscapeKey(object sender, KeyEventArgs e)
    {
        // Only a bare, not yet handled Escape closes the pane, and only while it is open and not
        // already closing.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && !e.Handled && _paneOpen && !_paneClosing)
        {
            e.Handled = true;
            ClosePane();
        }
    }

    void OnDetached(object sender, VisualTreeAttachmentEventArgs e)
    {
        // Remembers the open row, its offset and the rest flag so the pane can be restored; a
        // closing or rowless pane clears what was kept.
        _kept = _paneOpen && !_paneClosing && _paneRow is { } row ? (row, _pane.Offset, _paneRestOpen) : null;
        if (_paneOpen)
            ShutQuietly();
    }

    void Resized(object sender, SizeChangedEventArgs e)
    {
        // Height-only changes and sub-0.01 width jitter are ignored, and so is any resize while
        // _stopPane is set.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.01 && _paneOpen && !_paneClosing && _stopPane is null)
        {
            Restand();
            Place(e.NewSize.Width);
        }
    }

    void RestandPane()
    {
        if (_paneOpen && !_paneClosing && _stopPane is null)
        {
            Restand();
            Place(_beside.Bounds.Width);
        }
    }

    void NoteKey(object sender, KeyEventArgs e)
    {
        _keyedAt = Environment.TickCount64;
    }

    void HoldViewport(object sender, RequestBringIntoViewEventArgs e)
    {
        // Bring-into-view requests are swallowed unless a key was pressed within the last 1000 ms,
        // so keyboard navigation still scrolls and other focus changes do not.
        if (Environment.TickCount64 - _keyedAt > 1000)
            e.Handled = true;
    }

    void OnHomeKey(object sender, KeyEventArgs e)
    {
        // Home only jumps to the top while _homeRoom is positive.
        if (e.Key == Key.Home && e.KeyModifiers == KeyModifiers.None && _homeRoom > 0)
        {
            e.Handled = true;
            _back.ToTop();
        }
    }

    /// <summary>
    /// Out-of-range values reset to step 2 rather than being clamped: 7 gives 2, and so does -1.
    /// </summary>
    public static int ZoomKept { get => _zoom; set => _zoom = value >= 0 && value < Leasts.Length ? value : 2; }

    static Columned GridAt(int step)
    {
        var least = Leasts[Math.Clamp(step, 0, Leasts.Length - 1)];
        var factor = least / 340;
        // Step 2 gives (340, 320, 390). Step 0 gives factor 230/340 ≈ 0.676, so (230, ≈216.5,
        // ≈263.8). Above step 2 the second value equals least: step 3 gives (440, 440, ≈504.7).
        return new(least, step <= 2 ? 320 * factor : least, least + 50 * factor);
    }

    static Columned SessionsGrid => GridAt(_zoom);


    /// <summary>Under this step each entry keeps only its picture.</summary>
    static bool IconOnly => _zoom < 2;

    /// <summary>
    /// Only step 3 (least 440) asks for the larger 960 read.
    /// </summary>
    static int TileRead(Columned grid) => grid.Least <= 340 ? 640 : 960;

    static (double Tall, double Wide, double Gap, int Count) Columns(double room, double scale, Columned grid)
    {
        var (count, wide, used) = Laid(room, scale, grid);
        // A single column has no gap to measure, so 12 is reported.
        var gapGiven = count > 1 ? (used - count * wide) / (count - 1) : 12;
        // The first value is the height at 16:9 of the width, rounded. For example, 320 gives 180.
        return (Math.Round(wide * 9 / 16), wide, gapGiven, count);
    }

    static (int Count, double Wide, double Used) Laid(double room, double scale, Columned grid)
    {
        // Snaps the room to whole device pixels: 999.9 at scale 1.25 becomes round(1249.875) /
        // 1.25 = 1000.
        var laid = Math.Round(room * scale) / scale;
        // The largest n with n·least + (n−1)·12 ≤ laid. For 1000 at step 2: floor(1012 / 352) = 2.
        var count = Math.Max(1, (int)Math.Floor((laid + 12) / (grid.Least + 12)));
        // Below three columns, the narrower width may raise the count to at most 3: floor(1012 /
        // 332) = 3, so 1000 lays out three 325-wide columns.
        if (count < 3) count = Math.Max(count, Math.Min(3, (int)Math.Floor((laid + 12) / (grid.Narrowest + 12))));
        var wide = Column(laid, count, 12, scale);
        // Tiles wider than the maximum keep only half the excess, and the used room shrinks to
        // match, so the row no longer fills the width.
        if (wide > grid.Most)
        {
            wide = Pixels((grid.Most + (wide - grid.Most) / 2) * scale) / scale;
            room = count * wide + (count - 1) * 12;
        }
        return (count, wide, room);
    }

    /// <summary>
    /// The 0.001 tolerance stops float error such as 324.9999 from flooring to 324.
    /// </summary>
    static double Pixels(double value) => Math.Floor(value + 0.001);

    static double Column(double room, int count, double gap, double scale) =>
        Pixels((room - gap * (count - 1)) * scale / count) / scale;

    static double ColumnAt(int column, int count, double wide, double room, double scale)
    {
        var pixel = Math.Round(wide * scale);
        // Pixels left after the rounded columns are spread over the gaps. Three 325 columns in
        // 1000 leave 25, so columns start at 0, 337 and 675, and the last ends flush at 1000.
        var leftover = count > 1 ? Math.Max(0, Math.Round(room * scale) - count * pixel) : 0;
        var gap = count > 1 ? Math.Floor(column * leftover / (count - 1) + 0.001) : column * Math.Round(12 * scale);
        return (column * pixel + gap) / scale;
    }

    /// <summary>
    /// Width of one of three sub-columns inside a tile, with two 12 gaps: a 325 tile gives
    /// floor(301 / 3) = 100.
    /// </summary>
    static double Third(double wide, double scale) => Pixels((wide - 24) * scale / 3) / scale;

    static double ThirdAt(int third, double wide, double narrow, double scale)
    {
        var pixel = Math.Round(wide * scale);
        var whole = Math.Round(narrow * scale);
        var rest = Math.Max(0, pixel - 3 * whole);
        // For that tile the 25 leftover pixels are shared by the two gaps, so the thirds start at
        // 0, 112 and 225.
        return (third * whole + Math.Floor(third * rest / 2 + 0.001)) / scale;
    }

    static double FreshLeast => FreshLeasts[Math.Clamp(_zoom, 0, FreshLeasts.Length - 1)];

    void WireZoom()
    {
        if (_zoomer is null)
        {
            // Created once. The zoomer is given 2 minus the step, so the default step reads as 0
            // and step 3 as −1.
            _zoomer = new CtrlZoom(this, Zoom, () => 2 - _zoom, null);
            _zoomer.PinchBegan += () => _picks?.UnpressTouch();
        }
    }

    bool OverStage()
    {
        // False without a stage holder, without a known pointer, or while the holder is hidden.
        if (_stageHolder is not { } holder || _zoomer?.Pointer is not { } point || !holder.IsEffectivelyVisible) return false;
        return this.TranslatePoint(point, holder) is { } local && new Rect(holder.Bounds.Size).Contains(local);
    }

    public void Zoom(int steps)
    {
        // Clamped at both ends: from step 3, Zoom(+1) changes nothing.
        var to = Math.Clamp(_zoom + steps, 0, Leasts.Length - 1);
        if (to != _zoom) Rezoom(to);
    }

    void Rezoom(int to)
    {
        // Old grid, icon mode and anchor are read before _zoom changes, because the anchor's
        // offset must come from the old layout.
        var old = SessionsGrid;
        var keepIcon = IconOnly;
        var held = ZoomAnchor();
        _zoom = to;
        var grid = SessionsGrid;
        if (_freshCovers is not null)
            _freshCovers.Least = FreshLeast;
        foreach (var panel in _dayGrids) panel.InvalidateMeasure();
        // Tiles are rebuilt only when the new step needs the 960 read or icon-only mode flips;
        // zooming down keeps the larger images already loaded.
        if (TileRead(grid) > TileRead(old) || IconOnly != keepIcon)
            foreach (var slot in _dayGrids.SelectMany(grid => grid.Children).OfType<TileSlot>())
                Unbuild(slot);
        if (_stageHolder is { } stage)
        {
            stage.InvalidateMeasure();
            foreach (var inside in stage.GetVisualDescendants().OfType<Layoutable>())
                inside.InvalidateMeasure();
        }
        // The flag is raised only for the synchronous layout pass and is cleared in finally even
        // if layout throws.
        _zoomStill = held is not null;
        try { _sessionScroll.UpdateLayout(); }
        finally { _zoomStill = false; }
        // The held tile then stays where it was on screen.
        if (held is { } kept && LaidAt(kept.Anchor) is { } after)
            _sessionScroll.Offset = new Vector(_sessionScroll.Offset.X, Math.Max(0, _sessionScroll.Offset.Y + after.Y - kept.Offset));
        RealizeDays();
        // The stage is rebuilt only when zooming in raises the shot size for the widest tile.
        if (grid.Least > old.Least && PlayRows.ShotSizeFor(grid.Most) > PlayRows.ShotSizeFor(old.Most))
            Restage();
    }

    /// <summary>Where a laid-out thing sits in the scroll, measured from its parent; one
    /// without a parent has no place.</summary>
    Point? LaidAt(Control item) =>
        item.GetVisualParent() is { } parent ? parent.TranslatePoint(item.Bounds.Position, _sessionScroll) : null;

    /// <summary>The tile to keep in place across the zoom — the one under the pointer (or the
    /// stage), else a held one — or nothing while the page is scrolled no further than its top.</summary>
    (Control Anchor, double Offset)? ZoomAnchor()
    {
        // A half-pixel tolerance counts the page as still at its top.
        if (_sessionScroll.Offset.Y <= _homeRoom + 0.5)
            return null;
        var slots = _dayGrids.SelectMany(grid => grid.Children).OfType<TileSlot>().ToList();
        Control chosen = null;
        if (_zoomer?.Pointer is { } point)
        {
            // Only slots with a hold can be picked under the pointer; the stage is the fallback
            // there, then any held slot.
            chosen = slots.FirstOrDefault(slot => slot.HasHold && this.TranslatePoint(point, slot) is { } local && new Rect(slot.Bounds.Size).Contains(local));
            if (chosen is null && OverStage()) chosen = _stageHolder;
        }
        chosen ??= slots.FirstOrDefault(slot => slot.HasHold);
        return chosen is not null && LaidAt(chosen) is { } laid ? (chosen, laid.Y) : null;
    }
}
