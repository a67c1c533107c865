using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;
using Run = Avalonia.Controls.Documents.Run;

namespace Garmeza.Gui.Views;

/// <summary>
/// The card shown in place of an empty library, with the user's hotkeys. They are
/// shown instead of being described, because "use the hotkey" in someone's own
/// shortcuts is a sentence they can act on and "Ctrl+F10" in prose is not.
/// </summary>
public static class NothingCard
{
    /// <summary>The desktop keys last said.</summary>
    public static DesktopKeys? Desktop { get; private set; }

    public static void SayDesktopKeys(DesktopKeys keys)
    {
        // Raises nothing when the keys are the same as those last said, so listeners only hear of
        // a real change.
        if (DesktopKeys.Same(Desktop, keys))
            return;

        // Stored before the event fires, so a handler reading Desktop already sees the new keys.
        Desktop = keys;
        DesktopSaid?.Invoke();
    }

    /// <summary>Raised once per change.</summary>
    private static Action? DesktopSaid;

    /// <summary>
    /// A missing settings object or unset slot yields an empty string, which Add then treats as not
    /// bound.
    /// </summary>
    private static string KeyOf(SettingsModel? settings, string name)
        => settings?.Value("hotkeys." + name) ?? "";

    /// <summary>
    /// Builds the card; the optional button opens the page it names.
    /// </summary>
    public static Control Make(SettingsModel? settings, Action<string> open, (string, string)? also = null)
    {
        (string, Action)? then = null;
        // The named page is wrapped in a callback, so both overloads feed the same builder; no
        // note is passed from this path.
        if (also is (var way, var to))
            then = (way, () => open(to));
        return Make(settings, open, then, null);
    }

    public static Control Make(SettingsModel? settings, Action<string> open, (string, Action)? also, string? note, Control? live = null)
    {
        var card = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Palette.SurfaceEdge,
            Background = Palette.Filled,
            Padding = new Thickness(24, 20, 24, 22)
        };

        // Records which keys the current page was built for, so a later redraw can tell whether it
        // is stale.
        DesktopKeys? drawnFor = Desktop;

        void Render()
        {
            drawnFor = Desktop;
            // A control cannot have two parents, and the one holding the capture
            // may still have the one it was built around. Drawn twice at once, it
            // would appear to sit in two places.
            if (live?.Parent is Panel holder)
                holder.Children.Remove(live);
            card.Child = Page(settings, open, also, note, live);
        }

        Render();
        return card;
    }

    private static StackPanel Page(SettingsModel? settings, Action<string> open, (string, Action)? also, string? note, Control? live)
    {
        var keys = new List<(string, string, string)>();

        // Read from the same place the Hotkeys page writes them, so this cannot
        // drift from what the user set. A slot that is not set is left out.
        string TheyWill(string key)
            => settings?.Value(key) is { Length: > 0 } n ? string.Format(Language.Numbers, Language.Of("{0}s"), n) : "";

        void Add(string key, string what, string detail = "")
        {
            // Whitespace-only bindings count as unset after trimming and are left out of the list.
            var hotkey = KeyOf(settings, key).Trim();
            if (hotkey.Length > 0) keys.Add((HotkeyBox.Spoken(hotkey), Language.Of(what), detail));
        }

        Add("save_replay", "Save replay", TheyWill("replay.duration_seconds"));
        Add("save_clip", "Save clip", TheyWill("service.save_seconds"));
        Add("toggle_recording", "Start / stop recording");
        Add("screenshot", "Take a screenshot");

        // Code point for the heading's icon glyph, drawn 20 units high in the accent colour.
        var mark = Icons.Ink("\uEA2E", 20, Palette.Accent);
        mark.VerticalAlignment = VerticalAlignment.Center;

        // The way into the Hotkeys page sits beside the heading it is about.
        var change = new Button { Content = Language.Of("Hotkeys"), Classes = { "accent" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(32, 0, 0, 0) };
        change.Click += (_, _) => open("hotkeys");

        // Docking right with LastChildFill off keeps the buttons at the right edge while the
        // heading stays on the left instead of stretching.
        DockPanel.SetDock(change, Dock.Right);
        var top = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 4) };
        top.Children.Add(change);
        if (also is (var way, var to))
        {
            var read = new Button { Content = Language.Of(way), VerticalAlignment = VerticalAlignment.Center, Margin = change.Margin };
            read.Click += (_, _) => to();
            // With a second button present, the Hotkeys button takes a narrow gap and the extra
            // button inherits the wide 32-unit margin, so the pair sits together.
            change.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(read, Dock.Right);
            top.Children.Add(read);
        }
        // An icon beside the heading, so "Nothing saved yet" stands out
        // from the list the way a section should without adding a line.
        var words = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(mark);
        words.Children.Add(new TextBlock { Text = Language.Of("Nothing saved yet"), FontSize = 20, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(words);

        var column = new StackPanel { Spacing = 6 };
        column.Children.Add(top);
        // The caller's live control sits under the heading.
        if (live is not null)
            column.Children.Add(live);
        // With no bindings set at all, a plain line explaining how the library fills takes the
        // list's place.
        column.Children.Add(keys.Count > 0 ? Pairs(keys) : new TextBlock
        {
            Text = Language.Of("Save a replay in a game, and it shows up here."),
            FontSize = 13.5, Opacity = 0.75, TextWrapping = TextWrapping.Wrap
        });
        // An extra note from the caller, under the list.
        if (note is { Length: > 0 })
            column.Children.Add(new TextBlock
            {
                Text = note, FontSize = 13.5, Foreground = Palette.TextSecondary,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
            });
        return column;
    }

    /// <summary>
    /// Centres <paramref name="card"/> horizontally and, when
    /// <paramref name="view"/> is given, fills the rest of the viewer's
    /// viewport so the card sits in the middle of it vertically.
    /// </summary>
    /// <remarks>
    /// Horizontal is free: <see cref="HorizontalAlignment.Center"/> does it and
    /// this decorator adds nothing in that axis.
    ///
    /// Vertical is not: a <see cref="ScrollViewer"/> offers its content an
    /// infinite height, so the room left in the viewport never reaches here.
    /// The card's top edge is therefore measured once layout has put it
    /// somewhere: its position in the viewer, plus how far the viewer has been
    /// scrolled. Together with the content's height below the card, that gives
    /// the height the decorator claims. Remeasuring is bounded by acting only
    /// when either value changed by more than half a pixel.
    ///
    /// With no viewer, the card is simply centred in whatever height it is
    /// offered.
    /// </remarks>
    public static Control Middle(Control card, ScrollViewer? view = null)
    {
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        return new Centered(card, view);
    }

    /// <summary>The vertical-centring decorator described at <see cref="Middle"/>.</summary>
    private sealed class Centered : Decorator
    {
        private readonly ScrollViewer? _view;
        /// <summary>Space below the card's bottom edge in the position last arranged.</summary>
        private double _under;
        /// <summary>
        /// NaN means no position has been learned yet, which both the measure and the layout check
        /// treat as a special case.
        /// </summary>
        private double _over = double.NaN;

        public Centered(Control card, ScrollViewer? view)
        {
            Child = card;
            _view = view;
            if (view is null)
                return;
            // A change in the viewport's size changes the height to fill.
            view.PropertyChanged += (_, change) =>
            {
                // Only viewport changes matter; other property changes on the viewer are ignored
                // to avoid needless remeasuring.
                if (change.Property == ScrollViewer.ViewportProperty)
                    InvalidateMeasure();
            };
            LayoutUpdated += (_, _) =>
            {
                // Before the control is attached, or when the viewer's content is not a layout
                // element, no position can be worked out.
                if (VisualRoot is null || view.Content is not Layoutable { } content)
                    return;
                // Position relative to the viewer, plus its scroll offset, is
                // the position in the viewer's content.
                if (this.TranslatePoint(default, view) is not { } point)
                    return;
                var top = point.Y + view.Offset.Y;
                // Clamped at zero, so content shorter than the card's bottom edge never yields
                // negative space below.
                var under = Math.Max(0, content.DesiredSize.Height - top - DesiredSize.Height);
                // Act only when the position or the space below has moved
                // since the last acting, so a settled layout is left alone.
                if (double.IsNaN(_over) || Math.Abs(top - _over) > 0.5 || Math.Abs(under - _under) > 0.5)
                {
                    (_over, _under) = (top, under);
                    // Remeasure only after storing the new values, so the next layout pass
                    // compares against them and stops once it settles.
                    InvalidateMeasure();
                }
            };
        }

        protected override Size MeasureOverride(Size available)
        {
            var inner = base.MeasureOverride(available);
            double offer;
            if (double.IsInfinity(available.Height))
            {
                // Inside a viewer: the viewport less what sits above and below
                // the card, once a position has been learned; nothing before.
                offer = _view is { } view && !double.IsNaN(_over)
                    ? Math.Max(0, view.Viewport.Height - _over - _under)
                    : 0;
            }
            else
                offer = available.Height;
            // No less than what was offered: a child that declines a large
            // height should still claim it, so that this decorator is the one
            // deciding where the slot's remainder goes.
            return new Size(inner.Width, Math.Max(inner.Height, offer));
        }
    }

    /// <summary>The hotkeys laid out two to a row, each key beside its action.</summary>
    private static Control Pairs(List<(string Key, string What, string Detail)> keys)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,16,Auto,40,Auto,16,Auto"),
            Margin = new Thickness(0, 6, 0, 0)
        };

        for (var n = 0; n < keys.Count; n++)
        {
            // Two entries per row: even entries use columns 0 and 2, odd entries columns 4 and 6,
            // leaving 16 and 40 unit spacers between.
            var (row, col) = (n / 2, n % 2 * 4);
            // A row is added only for the first entry of each pair, so an odd count still gets its
            // last row.
            if (col == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            // The first row gets no top gap, so the list starts flush under the heading's spacing.
            var gap = row > 0 ? 10 : 0;

            var chips = ShortcutsCard.Caps(keys[n].Key);
            chips.Margin = new Thickness(0, gap, 0, 0);

            // The action and its effect read as one sentence, so the effect is
            // a second tone of the same text rather than a row of its own.
            var words = new TextBlock { FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, gap, 0, 0) };
            words.Inlines = [new Run(keys[n].What)];
            if (keys[n].Detail.Length > 0) words.Inlines.Add(new Run("   " + keys[n].Detail) { Foreground = Palette.TextSecondary });

            Grid.SetRow(chips, row); Grid.SetColumn(chips, col);
            Grid.SetRow(words, row); Grid.SetColumn(words, col + 2);

            grid.Children.Add(chips);
            grid.Children.Add(words);
        }
        return grid;
    }
}
