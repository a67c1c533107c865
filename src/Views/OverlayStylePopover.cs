using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The "Overlay on this edit" popover: the overlay's settings, one row each, with Close
/// and Save as default below them. <see cref="Follow"/> re-reads every picker from the current
/// choices.</summary>
public sealed class OverlayStylePopover : Border
{
    /// <summary>A setting was picked: its key and its value.</summary>
    public event Action<string, string>? Picked;

    /// <summary>Save as default was pressed.</summary>
    public event Action? ForEveryClip;

    /// <summary>Close was pressed.</summary>
    public event Action? CloseRequested;

    /// <summary>The tooltip on <c>Save as default</c>.</summary>
    public static string SaveAsDefaultTip =>
        Language.Of("Your Settings take this look and place, so the Player and edits without their own use them.");

    private readonly Func<OverlayChoices> _choices;
    private readonly List<Action> _follow = new();
    private bool _following;

    public OverlayStylePopover(Func<OverlayChoices> choices, Func<bool>? pad = null)
    {
        _choices = choices;

        Width = 372;
        Background = Palette.Modal;
        BorderBrush = Palette.ModalEdge;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        BoxShadow = BoxShadows.Parse("0 10 30 0 #8C000000");
        AutomationProperties.SetName(this, Language.Of("Overlay on this edit"));
        SettingsView.OverlayDress(this);

        // Tells of a pick, but not while Follow is putting the pickers back.
        Action<string, string> show = (key, value) =>
        {
            // Without this guard every picker Follow puts back would be reported as a fresh pick
            // and echo the current choice back out.
            if (!_following) Picked?.Invoke(key, value);
        };

        var heading = new StackPanel { Spacing = 2, Margin = new Thickness(16, 14, 16, 10) };
        heading.Children.Add(new TextBlock
        {
            Text = Language.Of("Overlay on this edit"), FontSize = 14, FontWeight = FontWeight.SemiBold,
        });
        heading.Children.Add(new TextBlock
        {
            Text = Language.Of("Changes show on the frame as you make them."),
            FontSize = 11.5, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap,
        });
        rows = new StackPanel();

        Row("Look", SettingsView.OverlaySegments(
            new[] { ("ember", "Ember"), ("outline", "Outline"), ("held", "Held keys") },
            () => _choices().Look, v => show("look", v), _follow));
        var colors = SettingsView.OverlaySwatches(() => _choices().Color, hex => show("color", hex), _follow);
        colors.Margin = new Thickness(-6, 0, 0, 0);   // the swatch's own margin is what reads as a gap
        Row("Color", colors);
        background = SettingRow.Spinner(0, 100, 5, (decimal)_choices().Background, "%", 132);
        // The spinner rounds through int with the invariant culture, so 35.0 is sent as "35" in
        // every locale.
        background.ValueChanged += (_, _) => { if (!_following && background.Value is { } v) show("background", ((int)v).ToString(System.Globalization.CultureInfo.InvariantCulture)); };
        // The spinner is turned off while the look is outline and back on for any other look.
        _follow.Add(() => { background.Value = (decimal)_choices().Background; background.IsEnabled = _choices().Look != "outline"; });
        Row("Background", background);
        Row("Size", SettingsView.OverlaySegments(
            new[] { ("small", "Small"), ("medium", "Medium"), ("large", "Large") },
            () => _choices().Pitch is null ? _choices().Size : "", v => show("size", v), _follow));
        boards = new[] { ("wasd", "WASD"), ("wasd_numbers", "WASD and 1 to 5"), ("60", "60%"), ("tkl", "Tenkeyless"), ("full", "Full size") };
        keyboard = new ComboBox { Width = 180, ItemsSource = boards.Select(board => Language.Of(board.Item2)).ToList() };
        keyboard.SelectionChanged += (_, _) =>
        {
            if (keyboard.SelectedIndex >= 0 && keyboard.SelectedIndex < boards.Length)
                show("keyboard", boards[keyboard.SelectedIndex].Item1);
        };
        // An unknown keyboard value gives index -1, which clears the selection; the
        // SelectionChanged guard then sends nothing.
        _follow.Add(() => keyboard.SelectedIndex = Array.FindIndex(boards, board => board.Item1 == _choices().Keyboard));
        AutomationProperties.SetName(keyboard, Language.Of("Keyboard"));
        // The keyboard, key shape and mouse rows show only when pad is absent or says false; the
        // controller row shows only when pad is absent or says true.
        Row("Keyboard", keyboard, () => pad?.Invoke() != true);
        Row("Key shape", SettingsView.OverlaySegments(
            new[] { ("auto", "Automatic"), ("ansi", "ANSI"), ("iso", "ISO") },
            () => _choices().KeyShape, v => show("key_shape", v), _follow),
            () => pad?.Invoke() != true && _choices().ShapeMatters);
        Row("Mouse", SettingsView.OverlaySegments(
            new[] { ("full", "Full"), ("compact", "Compact"), ("none", "None") },
            () => _choices().Mouse, v => show("mouse", v), _follow), () => pad?.Invoke() != true);
        Row("Controller", SettingsView.OverlaySegments(
            new[] { ("auto", "Automatic"), ("xbox", "Xbox"), ("playstation", "PlayStation") },
            () => _choices().Controller, v => show("controller", v), _follow), () => pad?.Invoke() ?? true);

        // A footer button, its words wrapping and centred.
        static Button Words(string words)
        {
            var button = new Button { Content = new TextBlock { Text = words, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center } };
            AutomationProperties.SetName(button, words);
            return button;
        }

        var close = Words(Language.Of("Close"));
        close.IsCancel = true;
        close.Click += (_, _) => CloseRequested?.Invoke();
        var save = Words(Language.Of("Save as default"));
        ToolTip.SetTip(save, SaveAsDefaultTip);
        save.Click += (_, _) => ForEveryClip?.Invoke();
        // Leave must be one of the children added below, or the footer lays it out twice, once as
        // an action.
        var footer = new Foot { Leave = close };
        footer.Children.Add(close);
        footer.Children.Add(save);
        var foot = new Border
        {
            Background = Palette.ModalFooter, CornerRadius = new CornerRadius(0, 0, 8, 8),
            BorderBrush = Palette.ModalEdge, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(12, 10, 12, 10),
            Child = footer,
        };

        // The heading docks at the top and the footer at the bottom; the rows fill what is left.
        var layout = new DockPanel();
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        layout.Children.Add(heading);
        layout.Children.Add(foot);
        layout.Children.Add(rows);
        Child = layout;
        // Follow runs once here so the pickers and row visibility start from the current choices.
        Follow();

        // Presses and releases over the popover stop here, so they do not reach what lies under it.
        void Keep(object? _, PointerEventArgs e) => e.Handled = true;
        // Direct as well as Bubble catches presses aimed at the popover itself, not only those
        // rising from its children.
        AddHandler(PointerPressedEvent, Keep, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(PointerReleasedEvent, Keep, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>The rows, one setting each.</summary>
    private readonly StackPanel rows;

    /// <summary>The background's spinner, disabled for the outline look, which is not filled in.</summary>
    private readonly NumericUpDown background;

    /// <summary>The keyboards in the order they are offered: the value saved and the words shown.
    /// One list for both, so the selected index finds the value.</summary>
    private readonly (string Value, string Words)[] boards;
    private readonly ComboBox keyboard;

    /// <summary>The overlay changed some other way: put every picker back to what the choices
    /// say.</summary>
    public void Follow()
    {
        // The flag is cleared in finally, so an update that throws does not leave every later pick
        // silenced.
        _following = true;
        try { foreach (var update in _follow) update(); }
        finally { _following = false; }
    }

    /// <summary>One setting and what it is called, the two ends of the row.</summary>
    private void Row(string name, Control control, Func<bool>? shows = null)
    {
        var label = new TextBlock { Text = Language.Of(name), FontSize = 13, FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center };
        var line = new Border
        {
            BorderBrush = Palette.ModalEdge, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 7, 16, 7), MinHeight = 44,
            Child = new RowLine { Children = { label, control } },
        };
        // Rows with no shows rule stay visible always; the rest are re-checked on each Follow.
        if (shows is not null) _follow.Add(() => line.IsVisible = shows());
        rows.Children.Add(line);
    }

    /// <summary>One row's line, the name and the picker side by side while there is room, the
    /// picker under the name when there is not. The name is centred against the picker's middle
    /// when they sit side by side and sits at the top when they stack.</summary>
    internal sealed class RowLine : Panel
    {
        private bool _stacked;

        protected override Size MeasureOverride(Size availableSize)
        {
            // Only a name-and-picker pair gets this layout; any other child count falls back to
            // the plain Panel.
            if (Children.Count != 2) return base.MeasureOverride(availableSize);
            var label = Children[0];
            var control = Children[1];
            label.Measure(Size.Infinity);
            control.Measure(Size.Infinity);
            var available = availableSize.Width;
            var across = label.DesiredSize.Width + 12 + control.DesiredSize.Width;
            // 12 is the gap between name and picker; a 60-wide name and a 200-wide picker need 272
            // across.
            _stacked = across > available;
            if (!_stacked) return new Size(Math.Min(across, available), Math.Max(label.DesiredSize.Height, control.DesiredSize.Height));
            // Stacked, the picker is measured again against the real width so it can wrap or
            // shrink under the name.
            control.Measure(new Size(available, double.PositiveInfinity));
            return new Size(Math.Min(available, Math.Max(label.DesiredSize.Width, control.DesiredSize.Width)),
                            label.DesiredSize.Height + 6 + control.DesiredSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Children.Count != 2) return base.ArrangeOverride(finalSize);
            var label = Children[0];
            var control = Children[1];
            if (_stacked)
            {
                label.Arrange(new Rect(0, 0, label.DesiredSize.Width, label.DesiredSize.Height));
                control.Arrange(new Rect(0, label.DesiredSize.Height + 6, Math.Min(control.DesiredSize.Width, finalSize.Width), control.DesiredSize.Height));
                return finalSize;
            }
            // The row's full height is halved below, so both children share one middle line.
            var centre = finalSize.Height;
            label.Arrange(new Rect(0, (centre - label.DesiredSize.Height) / 2, label.DesiredSize.Width, label.DesiredSize.Height));
            // The picker hugs the right edge whatever width the row is given.
            control.Arrange(new Rect(finalSize.Width - control.DesiredSize.Width, (centre - control.DesiredSize.Height) / 2, control.DesiredSize.Width, control.DesiredSize.Height));
            return finalSize;
        }
    }

    /// <summary>The footer: <see cref="Leave"/> at the left and the other buttons at the right on
    /// one line; when they do not fit, the others wrap onto lines of their own and
    /// <see cref="Leave"/> goes under them.</summary>
    internal sealed class Foot : Panel
    {
        private readonly List<List<Control>> _lines = new();
        private bool _under;
        public Control? Leave { get; init; }

        private static double Across(IReadOnlyList<Control> line) =>
            line.Sum(button => button.DesiredSize.Width) + 8 * Math.Max(0, line.Count - 1);
        private static double Tall(IReadOnlyList<Control> line) =>
            line.Count == 0 ? 0 : line.Max(button => button.DesiredSize.Height);

        protected override Size MeasureOverride(Size availableSize)
        {
            var width = availableSize.Width;
            foreach (var child in Children)
            {
                child.Measure(Size.Infinity);
                // A child wider than the footer is measured again at the footer's width, so
                // wrapping button words take more lines.
                if (child.DesiredSize.Width > width) child.Measure(new Size(width, double.PositiveInfinity));
            }

            var actions = Children.Where(child => child != Leave && child.IsVisible).ToList();
            var leave = Leave?.IsVisible == true ? Leave.DesiredSize : new Size();

            _lines.Clear();
            // 24 separates Leave from the actions; 8 separates actions. With no actions, one line
            // always suffices.
            if (actions.Count == 0 || leave.Width + 24 + Across(actions) <= width)
            {
                _under = false;
                _lines.Add(actions);
                return new Size(Math.Min(leave.Width + (actions.Count > 0 ? 24 + Across(actions) : 0), width),
                                Math.Max(leave.Height, Tall(actions)));
            }

            _under = true;
            var line = new List<Control>();
            foreach (var button in actions)
            {
                // A line's first button is always kept, even when it alone is wider than the
                // footer.
                if (line.Count > 0 && Across(line) + 8 + button.DesiredSize.Width > width)
                {
                    _lines.Add(line);
                    line = new List<Control>();
                }
                line.Add(button);
            }
            _lines.Add(line);
            return new Size(Math.Min(Math.Max(leave.Width, _lines.Max(Across)), width),
                            _lines.Sum(Tall) + 8 * _lines.Count + leave.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var top = 0.0;
            foreach (var line in _lines)
            {
                // On one line every button is centred over the full height; stacked, over its own
                // line's tallest button.
                var tall = _under ? Tall(line) : finalSize.Height;
                // Lines are right-aligned: x starts where the line's width ends at the right edge.
                var x = finalSize.Width - Across(line);
                foreach (var button in line)
                {
                    Arrange(button, x, top, tall);
                    x += button.DesiredSize.Width + 8;
                }
                top += _under ? tall + 8 : 0;
            }

            // Leave goes under the last action line when wrapped, and at the left of the single
            // line otherwise.
            if (Leave is { IsVisible: true } leave) Arrange(leave, 0, top, _under ? leave.DesiredSize.Height : finalSize.Height);
            return finalSize;
        }

        /// <summary>
        /// The button keeps its desired size and is centred vertically within the given height.
        /// </summary>
        internal static void Arrange(Control button, double x, double top, double tall) =>
            button.Arrange(new Rect(x, top + (tall - button.DesiredSize.Height) / 2, button.DesiredSize.Width, button.DesiredSize.Height));
    }
}
