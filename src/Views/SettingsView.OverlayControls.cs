using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The overlay controls the settings share with the editor's style popovers: segments with
/// their sliding underline, colour swatches, shape marks and the caption languages' picker.</summary>
public partial class SettingsView : UserControl
{
    /// <summary>The divider between two segments.</summary>
    static IBrush SegmentLine => Palette.ButtonEdge;

    /// <summary>A segment under the pointer or pressed.</summary>
    static IBrush SegmentHover => Palette.ButtonHover;

    /// <summary>A tile's edge under the pointer or pressed.</summary>
    static IBrush TileHover => Palette.TextTertiary;

    /// <summary>The accent ring around a picked tile, drawn outside its border.</summary>
    static BoxShadows PickedRing => new(new BoxShadow { Spread = 1, Color = Color.FromUInt32(0xFFFF6000) });

    /// <summary>The colours a webcam's border can take.</summary>
    static readonly IReadOnlyList<(string hex, string name)> BorderColors =
    [
        ("#FFFFFF", "White"), ("#000000", "Black"), ("#FF6000", "GARMEZA orange"),
        ("#E13C3C", "Red"), ("#FFC400", "Yellow"), ("#40BE60", "Green"), ("#2F80FF", "Blue"),
    ];

    /// <summary>Lets the editor's popovers wear the same segments, tiles and swatches.</summary>
    internal static void OverlayDress(StyledElement card) => Dress(card);

    /// <summary>A row of segments for an overlay choice; see <see cref="Segments(IReadOnlyList{ValueTuple{string, string}}, Func{string}, Action{string}, List{Action})"/>.</summary>
    internal static Control OverlaySegments(IReadOnlyList<(string value, string wording)> options,
        Func<string> current, Action<string> picked, List<Action> follow) => Segments(options, current, picked, follow);

    /// <summary>The overlay colours, and any other colour from the chooser.</summary>
    internal static Control OverlaySwatches(Func<string> current, Action<string> picked, List<Action> follow) =>
        Swatches(InkPen.Colors, current, picked, follow, true);

    /// <summary>Every hue around a circle, for the key that opens the colour chooser.</summary>
    internal static IBrush AnyColorWheel() => new ConicGradientBrush
    {
        GradientStops =
        {
            new GradientStop(Color.Parse("#FF0000"), 0), new GradientStop(Color.Parse("#FFFF00"), 1 / 6.0),
            new GradientStop(Color.Parse("#00FF00"), 2 / 6.0), new GradientStop(Color.Parse("#00FFFF"), 3 / 6.0),
            new GradientStop(Color.Parse("#0000FF"), 4 / 6.0), new GradientStop(Color.Parse("#FF00FF"), 5 / 6.0),
            new GradientStop(Color.Parse("#FF0000"), 1),
        },
    };

    /// <summary>A button showing a glyph, with its tip and its name for screen readers.</summary>
    static Button Marked(Button button, string glyph, string tip, string name)
    {
        var mark = Icons.Ink(glyph, 16, null);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        button.Content = mark;
        ToolTip.SetTip(button, tip);
        AutomationProperties.SetName(button, name);
        return button;
    }

    /// <summary>The outline of a webcam shape: corners of the given radius, or a circle for -1.</summary>
    static Control ShapeMark(int radius)
    {
        var shape = new Border
        {
            Width = radius < 0 ? 14 : 18,
            Height = 14,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(radius < 0 ? 7 : radius),
        };
        shape.Bind(Border.BorderBrushProperty, shape.GetResourceObservable("TextControlForeground"));
        return shape;
    }

    /// <summary>
    /// A row of segment buttons in one frame, with an accent line under the picked one. The line
    /// slides to a newly picked segment and is placed again whenever the row is laid out.
    /// </summary>
    static Control SegmentFrame(StackPanel row, List<(string value, Button button, Control pill)> buttons,
        Func<string> current, List<Action> follow)
    {
        var line = new Border
        {
            Height = 2,
            Background = Palette.Accent,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
            IsVisible = false,
        };
        (double at, double width)? placed = null;

        void run(bool animate)
        {
            var now = current();
            var at = buttons.FindIndex(one => one.value == now);
            if (at < 0)
            {
                line.IsVisible = false;
                placed = null;
                return;
            }
            var (_, button, pill) = buttons[at];
            // Before layout the button has no width and the line can't be placed yet; the row's
            // next layout tries again.
            if (button.Bounds.Width <= 0) return;
            if (pill.TranslatePoint(new Point(), row) is not { } where) return;
            var x = where.X;
            var width = pill.Bounds.Width;
            if (!animate && placed is { } had && Math.Abs(had.at - x) < 0.5 && Math.Abs(had.width - width) < 0.5) return;
            // The line slides only when it already stands somewhere; its first placing jumps.
            var slides = animate && placed is not null && line.IsVisible;
            line.Transitions = slides ? Motion.On(Layoutable.WidthProperty, Visual.RenderTransformProperty, Motion.Normal) : null;
            line.Width = width;
            line.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse(FormattableString.Invariant($"translateX({x:0.##}px)"));
            line.IsVisible = true;
            placed = (x, width);
        }

        void mark()
        {
            var now = current();
            foreach (var one in buttons)
                one.button.Classes.Set("picked", one.value == now);
            run(true);
        }

        row.LayoutUpdated += (_, _) => run(false);
        mark();
        follow.Add(mark);
        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
            MinHeight = 30,
            Child = new Panel { Children = { row, line } },
        };
        frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("ButtonBrush"));
        frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable("ButtonEdgeBrush"));
        return frame;
    }

    /// <summary>
    /// Round colour keys, the current one ringed. With <paramref name="any"/> a last key opens the
    /// colour chooser, and its ring stands for a colour none of the keys has.
    /// </summary>
    static Control Swatches(IReadOnlyList<(string hex, string name)> colors, Func<string> current, Action<string> picked,
        List<Action> follow, bool any)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        var rings = new List<(string? hex, Ellipse ring)>();

        Button key(Control dot, string name, string? hex)
        {
            var ring = new Ellipse { Width = 26, Height = 26, StrokeThickness = 2, IsVisible = false };
            ring.Bind(Shape.StrokeProperty, ring.GetResourceObservable("TextControlForeground"));
            rings.Add((hex, ring));
            var button = new Button { Classes = { "swatch" }, Width = 28, Height = 28, Content = new Panel { Children = { ring, dot } } };
            ToolTip.SetTip(button, Language.Of(name));
            AutomationProperties.SetName(button, Language.Of(name));
            row.Children.Add(button);
            return button;
        }

        Ellipse dot(IBrush fill) => new()
        {
            Width = 18, Height = 18, Fill = fill,
            Stroke = new SolidColorBrush(Color.FromArgb(0x33, 0xff, 0xff, 0xff)), StrokeThickness = 1,
        };

        foreach (var (hex, name) in colors)
        {
            var color = hex;
            key(dot(new ImmutableSolidColorBrush(Color.Parse(color))), name, color).Click += (_, _) => picked(color);
        }
        if (any)
        {
            var chooser = new ColorChooser();
            chooser.Picked += hex => picked(hex);
            var flyout = new Flyout { Content = chooser };
            flyout.Opening += (_, _) => chooser.Show(current());
            key(dot(AnyColorWheel()), "Any color", null).Flyout = flyout;
        }

        void mark()
        {
            var now = current();
            var known = colors.Any(color => string.Equals(color.hex, now, StringComparison.OrdinalIgnoreCase));
            // The ring with no colour marks a colour of the chooser's: shown only when no key has it.
            foreach (var (hex, ring) in rings)
                ring.IsVisible = hex is null ? !known : string.Equals(hex, now, StringComparison.OrdinalIgnoreCase);
        }

        mark();
        follow.Add(mark);
        return row;
    }

    /// <summary>
    /// The caption languages: ticks in a drop-down whose closed face sums up what is ticked. A tick
    /// hands <paramref name="picked"/> the whole list as it now stands.
    /// </summary>
    internal static Control LanguagePicker(Func<IReadOnlyList<string>> languages, Action<string> picked, List<Action> follow)
    {
        const double least = 150, most = 260;
        var items = new AvaloniaList<object> { "" };
        var box = new ComboBox { ItemsSource = items, MinWidth = least, HorizontalAlignment = HorizontalAlignment.Right };
        AutomationProperties.SetName(box, Language.Of("Languages"));
        var ticks = new List<CheckBox>();
        var showing = false;

        void show()
        {
            // Set while the ticks and the face are put right from code, so their handlers don't
            // take it for the user's doing.
            showing = true;
            var on = languages();
            foreach (var tick in ticks)
                tick.IsChecked = on.Contains((string)tick.Tag!);
            var names = CaptionsChoices.Offered.Where(one => on.Contains(one.Item1)).Select(one => Language.Of(one.Item2, "language")).ToList();

            string summary(int shown) => names.Count > shown
                ? string.Format(CultureInfo.CurrentCulture, Language.Of("{0} and {1} more"), string.Join(", ", names.Take(shown)), names.Count - shown)
                : string.Join(", ", names);

            // Up to three names in full; with more, two are named and the rest counted, and fewer
            // are named while the face would be wider than the box may grow.
            var text = summary(names.Count <= 3 ? 3 : 2);
            for (var shown = Math.Min(names.Count, 3) - 1; shown >= 1 && Chrome.WidthFor(new[] { text }, 0, double.MaxValue) > most; shown--)
                text = summary(shown);
            box.Width = Chrome.WidthFor(new[] { text }, least, most);
            // The closed face is the one item at index zero; replacing and choosing it shows the new sum.
            items[0] = text;
            box.SelectedIndex = 0;
            showing = false;
        }

        foreach (var (code, name) in CaptionsChoices.Offered)
        {
            var tick = new CheckBox { Content = Language.Of(name, "language"), Tag = code };
            tick.Click += (_, _) =>
            {
                if (showing) return;
                picked(CaptionsChoices.Ticked(languages(), code, tick.IsChecked == true));
                show();
            };
            ticks.Add(tick);
            items.Add(new ComboBoxItem { Content = tick });
        }
        // Picking a row keeps the summary as the closed face.
        box.SelectionChanged += (_, _) =>
        {
            if (!showing && box.SelectedIndex != 0) box.SelectedIndex = 0;
        };
        // Space on a row ticks it, and goes no further.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (box.IsDropDownOpen && e.Key == Key.Space && e.KeyModifiers == KeyModifiers.None
                && (e.Source as ComboBoxItem)?.Content is CheckBox tick)
            {
                e.Handled = true;
                tick.IsChecked = !tick.IsChecked.GetValueOrDefault();
                tick.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }, RoutingStrategies.Tunnel);
        show();
        follow.Add(show);
        return box;
    }
}
