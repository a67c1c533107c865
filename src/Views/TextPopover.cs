using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;
using System;
using System.Collections.Generic;

namespace Garmeza.Gui.Views;

// The strip in the overlay editor for putting words into the recording. It holds one line of
// up to 200 characters, a choice of three looks, a row of colour swatches, and a close button.
//
// Every control starts from the current setting. A change a control makes by itself while it
// is following the setting is not handed back out.
public sealed class TextPopover : Border
{
    /// <summary>
    /// Read each time a control follows or changes the setting, so a change always starts from the
    /// latest words and look, never from a copy taken at construction.
    /// </summary>
    private readonly Func<(string Words, TextStyle Look)> _now;
    private readonly TextBox _box;
    private readonly List<Action> _follow = [];
    /// <summary>
    /// True only inside Follow. The TextChanged handler and Apply check it to tell a user's change
    /// from one made by following.
    /// </summary>
    private bool _following;

    // Changes to the words and to the look are handed back through these two events, and the
    // owner turns them into saved state. The words travel separately from the look.
    public event Action<string>? WordsChanged;
    public event Action<TextStyle>? StyleChanged;
    public event Action? CloseRequested;

    public TextPopover(Func<(string Words, TextStyle Look)> now)
    {
        _now = now;
        Width = 470;
        Background = Palette.Modal;
        BorderBrush = Palette.ModalEdge;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        BoxShadow = BoxShadows.Parse("0 10 30 0 #8C000000");

        // Gives the popover a name that screen readers can announce.
        AutomationProperties.SetName(this, Language.Of("Text"));
        SettingsView.OverlayDress(this);

        // The box takes its starting words straight from now(). Follow at the end of the
        // constructor sets the other controls.
        _box = new TextBox
        {
            Text = now().Words,
            AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = 200,
            Watermark = Language.Of("Type your text")
        };

        // This is the name a screen reader announces for the field.
        AutomationProperties.SetName(_box, Language.Of("Text"));

        // Following the setting writes into the box, and that also fires TextChanged. Only a
        // change the user made is sent back out.
        _box.TextChanged += (_, _) =>
        {
            if (!_following)
                WordsChanged?.Invoke(_box.Text ?? "");
        };

        // Return and Escape both close the strip. The handler listens in the tunnel phase so
        // that it sees the key before the box does.
        _box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Only a bare Return or Escape closes. With any modifier held the key passes on to the
            // box.
            if ((e.Key == Key.Return || e.Key == Key.Escape)
                && e.KeyModifiers == KeyModifiers.None)
            {
                // Marked handled so that the box does not act on the key as well.
                e.Handled = true;
                CloseRequested?.Invoke();
            }
        }, RoutingStrategies.Tunnel);

        var fields = new StackPanel { Spacing = 10, Margin = new Thickness(16, 14, 16, 14) };
        fields.Children.Add(new TextBlock { Text = Language.Of("Text"), FontSize = 14, FontWeight = FontWeight.SemiBold });
        fields.Children.Add(_box);

        var rows = new StackPanel();

        // Each control registers a follower in _follow. Its write goes through Apply, which
        // stays quiet while Follow is running.
        Row("Look", SettingsView.OverlaySegments(
            [("outline", "Outline"), ("box", "Box"), ("title", "Title")],
            () => _now().Look.KnownLook,
            look => { var style = _now().Look; style.Look = look; Apply(style); }, _follow), rows);
        var swatches = SettingsView.OverlaySwatches(
            () => _now().Look.Color.ToUpperInvariant(),
            hex => { var look = _now().Look; look.Color = hex.ToUpperInvariant(); Apply(look); }, _follow);
        swatches.Margin = new Thickness(-6, 0, 0, 0);
        Row("Text color", swatches, rows);

        var close = new Button
        {
            Content = new TextBlock { Text = Language.Of("Close"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
            Classes = { "accent" },
            HorizontalAlignment = HorizontalAlignment.Right
        };
        AutomationProperties.SetName(close, Language.Of("Close"));
        close.Click += (_, _) => CloseRequested?.Invoke();
        var footer = new Border
        {
            Background = Palette.ModalFooter,
            CornerRadius = new CornerRadius(0, 0, 8, 8),
            BorderBrush = Palette.ModalEdge,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 10, 12, 10),
            Child = close
        };

        // Fields and footer are docked first, and the rows are added last so that they fill the
        // space left between them.
        var body = new DockPanel();
        DockPanel.SetDock(fields, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(fields);
        body.Children.Add(footer);
        body.Children.Add(rows);
        Child = body;

        // Pointer presses and releases stop here, so clicking the popover does nothing to the
        // surface behind it.
        AddHandler(InputElement.PointerPressedEvent, (_, e) => e.Handled = true, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(InputElement.PointerReleasedEvent, (_, e) => e.Handled = true, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Runs after every control has registered its follower, so each one starts from the
        // current setting.
        Follow();
    }

    public TextBox Box => _box;

    // Updates every control to match the current setting, without any of them sending the
    // change back out.
    public void Follow()
    {
        _following = true;
        // The finally clears the flag even if a follower throws, so later user changes are not
        // silently swallowed.
        try
        {
            foreach (var follow in _follow)
                follow();
        }
        finally
        {
            _following = false;
        }
    }

    private static void Row(string name, Control control, StackPanel rows)
    {
        var label = new TextBlock
        {
            Text = Language.Of(name),
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The label and the control sit side by side in the same row layout as the overlay style
        // popover.
        var line = new OverlayStylePopover.RowLine { Children = { label, control } };
        rows.Children.Add(new Border
        {
            MinHeight = 44,
            BorderBrush = Palette.ModalEdge,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 7, 16, 7),
            Child = line
        });
    }

    // Hands a change out, except while Follow is running.
    private void Apply(TextStyle style)
    {
        if (!_following)
            StyleChanged?.Invoke(style);
    }
}
