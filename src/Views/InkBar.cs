/*
 * Builds the drawing toolbar for an InkLayer and keeps its keys in step with it. Each key only
 * raises an event; the bar never changes the pen itself. Lit, enabled and ring states come from
 * Follow, which reads the pen and runs at the end of the constructor and whenever it is called
 * again. The keys are built once in the constructor, which then hands them to Along for a row or
 * to Down for a column of pairs, depending on the edge chosen.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Linq;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The drawing toolbar: tool, colour and size keys with outline, undo, clear and done.
/// Along the left or right edge it lays its keys out in a column of pairs, along the top or
/// bottom edge in one row. Pointer presses and releases on the bar are marked handled, so they
/// never reach the drawing beneath it.</summary>
public sealed class InkBar : Border
{
    /// <summary>
    /// The pen Follow reads for tool, colour, size, outline and history. The colour chooser also
    /// starts from its colour each time it opens.
    /// </summary>
    readonly InkLayer _pen;
    readonly Button _hand, _arrow, _outline, _eraser, _undo, _clear, _side, _finish;
    readonly InkSizeSlider _slider;
    readonly Line _sampleEdge, _sampleInk;
    /// <summary>
    /// Each preset swatch's hex with its selection ring. Swatch fills this list, and Follow shows a
    /// ring only where its hex matches the pen colour, ignoring case.
    /// </summary>
    readonly List<(string hex, Ellipse ring)> _rings = [];
    readonly Button _customKey;
    readonly Ellipse _customDot, _customRing;
    readonly Button _anyKey;
    readonly ColorChooser _chooser = new();
    /// <summary>
    /// The colour the custom key applies. It starts from the constructor argument passed through
    /// ColorWord, or "#000000" when the argument is null or ColorWord gives null. It is replaced
    /// whenever the chooser reports a pick.
    /// </summary>
    string _custom;
    /// <summary>
    /// Each size key with its size, filled by SizeKey, so that Follow can light the key matching
    /// the pen size.
    /// </summary>
    readonly List<(double size, Button key)> _sizes = [];
    /// <summary>
    /// None of these events change the lit states by themselves; the keys update only when Follow
    /// runs again.
    /// </summary>
    public event Action<InkTool>? ToolPicked;
    public event Action<string>? ColorPicked;
    public event Action<string>? CustomPicked;
    public event Action? PopupClosed;
    public event Action<double>? SizePicked;
    public event Action? OutlineToggled;
    public event Action<InkSide>? SidePicked;
    public event Action? UndoRequested, ClearRequested, DoneRequested;
    public InkSide Side { get; }
    /// <summary>True when the bar stands along a left or right edge and lays its keys out in a column.</summary>
    public bool Upright => Side is InkSide.Left or InkSide.Right;

    /// <summary>
    /// The order matters: fields and keys are built first, then the layout is chosen from Side, and
    /// Follow runs last, once every list it reads has been filled.
    /// </summary>
    public InkBar(InkLayer pen, InkSide side, string done, string? custom = null)
    {
        _pen = pen;
        Side = side;
        _custom = (custom is null ? null : ColorChooser.ColorWord(custom)) ?? "#000000";
        Focusable = false;
        // The indexer with a binding and DynamicResourceExtension ties the brush to a resource
        // key, so it changes with the theme rather than being read once.
        this[!BackgroundProperty] = new DynamicResourceExtension("ModalBrush");
        this[!BorderBrushProperty] = new DynamicResourceExtension("ModalEdgeBrush");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        BoxShadow = BoxShadows.Parse("0 6 20 0 #66000000");
        Padding = new Thickness(5);
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetName(this, Language.Of("Drawing"));
        // The styles are added to the bar, so they reach every Button inside it, including the
        // size keys and the finish key.
        Lights(this);

        _hand = Key(Icons.Ink("\uED67", 18), Language.Of("Pen"), () => ToolPicked?.Invoke(InkTool.Pen));
        _arrow = Key(Icons.Ink("\uE1AD", 18), Language.Of("Arrow"), () => ToolPicked?.Invoke(InkTool.Arrow));
        _eraser = Key(Icons.Ink("\uE86D", 18), Language.Of("Eraser"), () => ToolPicked?.Invoke(InkTool.Eraser));
        _undo = Key(Icons.Ink("\uE0C7", 18), Language.Of(""), () => UndoRequested?.Invoke());
        _clear = Key(Icons.Ink("\uE2EA", 18), Language.Of("Clear (Del)"), () => ClearRequested?.Invoke());
        // The outline sample is drawn under the ink sample with a thicker stroke: (7.5 - 4) / 2 =
        // 1.75 points of edge show on each side of the ink line when outline is on.
        _sampleEdge = new Line { StartPoint = new Point(5, 15), EndPoint = new Point(15, 5),
            StrokeThickness = 7.5, StrokeLineCap = PenLineCap.Round };
        _sampleInk = new Line { StartPoint = new Point(5, 15), EndPoint = new Point(15, 5),
            StrokeThickness = 4, StrokeLineCap = PenLineCap.Round };
        // An 18-point grey chip sits at (1, 1) in the 20-point canvas, giving the sample lines a
        // fixed backdrop whatever the bar's theme.
        var chip = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
        };
        Avalonia.Controls.Canvas.SetLeft(chip, 1);
        Avalonia.Controls.Canvas.SetTop(chip, 1);
        var pair = new Avalonia.Controls.Canvas { Width = 20, Height = 20 };
        pair.Children.Add(chip);
        pair.Children.Add(_sampleEdge);
        pair.Children.Add(_sampleInk);
        _outline = Key(pair, Language.Of("Outline"), () => OutlineToggled?.Invoke());
        // The move key does nothing on click; its flyout opens the edge menu.
        _side = Key(SideMark(side, 16), Language.Of("Move the bar"), () => { });
        _side.Flyout = SideMenu();

        // The custom key stacks a 26-point ring over an 18-point dot. Clicking it raises
        // ColorPicked with the current _custom, read when clicked rather than when built.
        _customRing = new Ellipse { Width = 26, Height = 26, StrokeThickness = 2, IsVisible = false };
        _customRing.Bind(Shape.StrokeProperty, _customRing.GetResourceObservable("TextControlForeground"));
        _customDot = new Ellipse { Width = 18, Height = 18, Stroke = new SolidColorBrush(Color.FromArgb(0x33, 0xff, 0xff, 0xff)), StrokeThickness = 1 };
        _customKey = Key(new Panel { Children = { _customRing, _customDot } }, Language.Of("Custom"),
            () => ColorPicked?.Invoke(_custom));

        // The any-colour key has no click action of its own; its flyout opens the colour chooser.
        _anyKey = Key(new Ellipse
        {
            Width = 18, Height = 18, Fill = SettingsView.AnyColorWheel(),
            Stroke = new SolidColorBrush(Color.FromArgb(0x33, 0xff, 0xff, 0xff)), StrokeThickness = 1,
        }, Language.Of("Any color"), () => { });
        // A pick in the chooser becomes the new custom colour, but the custom dot's fill changes
        // only on the next Follow.
        _chooser.Picked += hex => { _custom = hex; CustomPicked?.Invoke(hex); };
        var flyout = new Flyout { Content = _chooser, Placement = Beside() };
        // The chooser is reset to the pen's current colour on every opening, not to the last
        // custom pick.
        flyout.Opening += (_, _) => _chooser.Show(_pen.Color);
        flyout.Closed += (_, _) => PopupClosed?.Invoke();
        _anyKey.Flyout = flyout;

        // ToList runs Swatch for every preset right away, so _rings is filled before Follow. The
        // order is presets, then the custom key, then the any-colour key.
        var colors = InkPen.Colors.Select(color => Swatch(color.Color, color.Name))
            .Append(_customKey).Append(_anyKey).ToList();
        // The slider spans 0.002 to 0.026. Follow sets its value to the pen size; Slid forwards
        // the user's choice as SizePicked.
        _slider = new InkSizeSlider { Width = 66, Height = 18, Minimum = 0.002, Maximum = 0.026 };
        ToolTip.SetTip(_slider, Language.Of("Size"));
        AutomationProperties.SetName(_slider, Language.Of("Size"));
        _slider.Slid += size => SizePicked?.Invoke(size);
        var sizes = new StackPanel { Orientation = Orientation.Horizontal };
        // AddRange enumerates the Select, so SizeKey fills _sizes here.
        sizes.Children.AddRange(InkPen.Sizes.Select(size => SizeKey(size.Size, size.Name)));
        var sizing = new StackPanel { Orientation = Orientation.Vertical, Width = 66, VerticalAlignment = VerticalAlignment.Center };
        sizing.Children.Add(sizes);
        sizing.Children.Add(_slider);

        // On an upright bar the done key is a 32-point icon key whose tooltip carries the text. In
        // a row it shows the text itself, at least 64 wide with 12 points of side padding.
        _finish = new Button
        {
            Classes = { "accent" }, Focusable = false, Height = 32, MinWidth = Upright ? 32 : 64,
            Padding = new Thickness(Upright ? 0 : 12, 0), HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = Upright ? Icons.Ink("\uE460", 16) : new TextBlock { Text = done, FontSize = 13 },
        };
        if (Upright) ToolTip.SetTip(_finish, done);
        AutomationProperties.SetName(_finish, done);
        _finish.Click += (_, _) => DoneRequested?.Invoke();

        Child = Upright ? Down(colors, sizing) : Along(colors, sizing);
        // Direct catches presses on the bar's own padding and rules, Bubble catches those rising
        // from its children. Marking them handled stops them going past the bar.
        AddHandler(InputElement.PointerPressedEvent, (_, e) => e.Handled = true, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(InputElement.PointerReleasedEvent, (_, e) => e.Handled = true, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Follow();
    }

    /// <summary>
    /// Lays out the groups in one row, with a vertical rule after each group except the last (clear
    /// and done).
    /// </summary>
    Control Along(IReadOnlyList<Control> colors, Control sizes)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        Keys([_hand, _arrow]);
        Keys(colors);
        Keys([sizes, _outline, _side]);
        Keys([_undo, _eraser]);
        Keys([_clear, _finish], line: false);
        return row;

        // Appends one group's keys to the row and, unless line is false, a rule after them.
        void Keys(IEnumerable<Control> keys, bool line = true)
        {
            foreach (var key in keys) row.Children.Add(key);
            if (line) row.Children.Add(Rule(false));
        }
    }

    /// <summary>The column layout: keys in centred pairs, the groups split by rules.</summary>
    Control Down(IReadOnlyList<Control> colors, Control sizes)
    {
        var column = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
        Pair(_hand, _arrow);
        column.Children.Add(Rule(true));
        // Takes the colours two at a time in list order. The loop stops once fewer than two
        // remain.
        for (var i = 0; i + 1 < colors.Count; i += 2) Pair(colors[i], colors[i + 1]);
        column.Children.Add(Rule(true));
        sizes.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(sizes);
        Pair(_outline, _side);
        column.Children.Add(Rule(true));
        Pair(_undo, _eraser);
        column.Children.Add(Rule(true));
        Pair(_clear, _finish);
        return column;

        // All calls here pass both keys; the optional right key lets a pair hold a single key.
        void Pair(Control left, Control? right = null)
        {
            var pair = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
            pair.Children.Add(left);
            if (right is not null) pair.Children.Add(right);
            column.Children.Add(pair);
        }
    }

    /// <summary>Brings the keys in line with the pen's tool, colour, size, outline and history.</summary>
    public void Follow()
    {
        Light(_hand, _pen.Tool == InkTool.Pen);
        Light(_arrow, _pen.Tool == InkTool.Arrow);
        Light(_eraser, _pen.Tool == InkTool.Eraser);
        // Lights at most the rings whose hex equals the pen colour; preset hexes and pen colour
        // may differ in letter case.
        foreach (var (hex, ring) in _rings) ring.IsVisible = string.Equals(hex, _pen.Color, StringComparison.OrdinalIgnoreCase);
        _customDot.Fill = new SolidColorBrush(Color.Parse(_custom));
        // The custom ring stays hidden when a preset ring already shows, so a custom colour equal
        // to a preset never lights two rings.
        _customRing.IsVisible = string.Equals(_custom, _pen.Color, StringComparison.OrdinalIgnoreCase)
            && !_rings.Any(one => one.ring.IsVisible);
        // Sizes are doubles, so a size key counts as matching within 1e-9 rather than by exact
        // equality.
        foreach (var (size, key) in _sizes) Light(key, Math.Abs(size - _pen.Size) < 1e-9);
        _slider.Value = _pen.Size;
        // If the pen colour does not parse, the sample lines are drawn in white.
        var swatch = Color.TryParse(_pen.Color, out var parsed) ? parsed : Colors.White;
        _sampleInk.Stroke = new SolidColorBrush(swatch);
        _sampleEdge.Stroke = InkPen.OutlineOf(swatch);
        _sampleEdge.IsVisible = _pen.Outline;
        Light(_outline, _pen.Outline);
        _undo.IsEnabled = _pen.CanUndo;
        // The eraser stays enabled while it is the current tool, even once no ink is left.
        _eraser.IsEnabled = _pen.HasInk || _pen.Tool == InkTool.Eraser;
        _clear.IsEnabled = _pen.HasInk;
    }

    /// <summary>Marks a key as lit or not.</summary>
    static void Light(Button key, bool lit)
    {
        if (lit) key.Classes.Add("lit"); else key.Classes.Remove("lit");
    }

    /// <summary>A square 32-point key that takes no focus, shows its tip and runs the action on click.</summary>
    static Button Key(Control face, string tip, Action press)
    {
        var key = new Button
        {
            Width = 32, Height = 32, Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, Content = face,
        };
        ToolTip.SetTip(key, tip);
        AutomationProperties.SetName(key, tip);
        key.Click += (_, _) => press();
        return key;
    }

    /// <summary>
    /// Builds one preset colour key: an 18-point dot with a 26-point ring around it, shown by
    /// Follow. It also records the pair in _rings.
    /// </summary>
    Button Swatch(string hex, string name)
    {
        var ring = new Ellipse { Width = 26, Height = 26, StrokeThickness = 2, IsVisible = false };
        ring.Bind(Shape.StrokeProperty, ring.GetResourceObservable("TextControlForeground"));
        var dot = new Ellipse { Width = 18, Height = 18, Fill = new SolidColorBrush(Color.Parse(hex)),
            Stroke = new SolidColorBrush(Color.FromArgb(0x33, 0xff, 0xff, 0xff)), StrokeThickness = 1 };
        var key = Key(new Panel { Children = { ring, dot } }, Language.Of(name), () => ColorPicked?.Invoke(hex));
        _rings.Add((hex, ring));
        return key;
    }

    /// <summary>
    /// Builds a small 22 by 14 key whose dot shows the size: 4 points below 0.006, 6 below 0.012, 9
    /// otherwise. For example, 0.008 gives a 6-point dot.
    /// </summary>
    Button SizeKey(double size, string name)
    {
        var dot = new Ellipse { Width = size < 0.006 ? 4 : size < 0.012 ? 6 : 9, Height = size < 0.006 ? 4 : size < 0.012 ? 6 : 9 };
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable("TextControlForeground"));
        var key = Key(dot, Language.Of(name), () => SizePicked?.Invoke(size));
        key.Width = 22;
        key.Height = 14;
        key.CornerRadius = new CornerRadius(3);
        _sizes.Add((size, key));
        return key;
    }

    /// <summary>The pickers open into the screen from the edge the bar holds.</summary>
    PlacementMode Beside() => Side switch
    {
        InkSide.Top => PlacementMode.BottomEdgeAlignedRight,
        InkSide.Bottom => PlacementMode.TopEdgeAlignedRight,
        InkSide.Left => PlacementMode.RightEdgeAlignedBottom,
        _ => PlacementMode.LeftEdgeAlignedBottom,
    };

    /// <summary>Creates a menu that moves the bar to one of the four edges.</summary>
    MenuFlyout SideMenu()
    {
        // Opens on the same side as the pickers and raises PopupClosed when it closes, like the
        // chooser flyout.
        var flyout = new MenuFlyout { Placement = Beside() };
        flyout.Closed += (_, _) => PopupClosed?.Invoke();
        foreach (var (edge, name) in new (InkSide, string)[] { (InkSide.Top, "Top"), (InkSide.Bottom, "Bottom"), (InkSide.Left, "Left"), (InkSide.Right, "Right") })
        {
            var item = new MenuItem
            {
                Header = Language.Of(name), Icon = edge == Side ? Icons.Ink("\uE460", 14) : null,
            };
            // Choosing the edge the bar already holds, the one marked with the icon, raises
            // nothing.
            item.Click += (_, _) => { if (edge != Side) SidePicked?.Invoke(edge); };
            flyout.Items.Add(item);
        }
        return flyout;
    }

    /// <summary>The move key's face: a rounded frame with a strip along the side the bar holds.</summary>
    public static Control SideMark(InkSide side, double size)
    {
        // A left or right bar gets a 3-point vertical strip hugging that side. A top or bottom bar
        // gets a 3-point horizontal strip, and the free direction stretches (NaN size).
        var vertical = side is InkSide.Left or InkSide.Right;
        var dot = new Border
        {
            Width = vertical ? 3 : double.NaN, Height = vertical ? double.NaN : 3, Margin = new Thickness(1.5), CornerRadius = new CornerRadius(1),
            HorizontalAlignment = side == InkSide.Left ? HorizontalAlignment.Left : side == InkSide.Right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
            VerticalAlignment = side == InkSide.Top ? VerticalAlignment.Top : side == InkSide.Bottom ? VerticalAlignment.Bottom : VerticalAlignment.Stretch,
        };
        dot[!Border.BackgroundProperty] = new DynamicResourceExtension("TextControlForeground");
        // The frame is size wide and size × 0.8 tall, rounded: 16 gives 12.8, shown as 13.
        var cartouche = new Border
        {
            Width = size, Height = Math.Round(size * 0.8), CornerRadius = new CornerRadius(2.5), BorderThickness = new Thickness(1.5),
        };
        cartouche[!Border.BorderBrushProperty] = new DynamicResourceExtension("TextControlForeground");
        cartouche.Child = dot;
        return cartouche;
    }

    /// <summary>
    /// An across rule is a 56 by 1 line between groups of a column. Otherwise it is a 1 by 20 line
    /// between groups of a row.
    /// </summary>
    static Control Rule(bool across) => new Border
    {
        Width = across ? 56 : 1, Height = across ? 1 : 20,
        Margin = across ? new Thickness(0, 2) : new Thickness(3, 0),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        [!Border.BackgroundProperty] = new DynamicResourceExtension("ModalEdgeBrush"),
    };

    /// <summary>Clears the background of every key but the accent one, paints lit keys with the
    /// accent pick brush, and keeps lit keys on the hover brush while pointed at or pressed.</summary>
    static void Lights(StyledElement bar)
    {
        // Keys other than the accent one draw no background of their own unless lit.
        bar.Styles.Add(new Style(x => x.OfType<Button>().Not(y => y.Class("accent")))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent) },
        });
        // This comes after the transparent style and also matches lit keys. Later styles in the
        // same collection take precedence, so the pick brush wins.
        bar.Styles.Add(new Style(x => x.OfType<Button>().Class("lit"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentPickBrush")) },
        });
        // For lit keys under the pointer or pressed, the hover brush is set on the template's
        // PART_ContentPresenter rather than on the key itself.
        foreach (var state in new[] { ":pointerover", ":pressed" })
            bar.Styles.Add(new Style(x => x.OfType<Button>().Class("lit").Class(state).Template()
                .OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AccentPickHoverBrush")) },
            });
    }
}
