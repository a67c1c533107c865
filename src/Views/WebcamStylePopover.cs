using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The webcam's look on one edit: its shape, border, green screen and flips.</summary>
public sealed class WebcamStylePopover : Border
{
    /// <summary>
    /// Reads the clip's look afresh on every call, so each edit starts from the latest value rather
    /// than a copy kept here.
    /// </summary>
    readonly Func<Timeline.WebcamStyle> _now;
    /// <summary>
    /// Each entry pushes one part of the current look into its control; Follow runs them all, in
    /// the order they were added.
    /// </summary>
    readonly List<Action> _follow;
    /// <summary>
    /// True only while Follow runs, so controls set from the model do not report their own change
    /// back as an edit.
    /// </summary>
    bool _following;

    /// <summary>A change to the webcam's look.</summary>
    public event Action<Timeline.WebcamStyle> Picked;

    /// <summary>Save this look as the default for every clip.</summary>
    public event Action ForEveryClip;

    /// <summary>Close the box.</summary>
    public event Action CloseRequested;

    /// <summary>The footer's tip.</summary>
    public static string SaveAsDefaultTip => Language.Of(
        "Your Settings take this look and place, so the clips you record from now on use them.");

    /// <param name="now">The webcam's current look. Changes are handed to <see cref="Picked"/> rather than stored.</param>
    public WebcamStylePopover(Func<Timeline.WebcamStyle> now)
    {
        _follow = new List<Action>();
        _now = now;

        Width = 340;
        Background = Palette.Modal;
        BorderBrush = Palette.ModalEdge;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        BoxShadow = BoxShadows.Parse("0 10 30 0 #8C000000");

        AutomationProperties.SetName(this, Language.Of("Webcam on this edit"));
        SettingsView.WebcamDress(this);

        var title = new StackPanel { Spacing = 2, Margin = new Thickness(16, 14, 16, 10) };
        title.Children.Add(new TextBlock
        {
            Text = Language.Of("Webcam on this edit"),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
        });
        title.Children.Add(new TextBlock
        {
            Text = Language.Of("Changes show on the frame as you make them."),
            FontSize = 11.5,
            Foreground = Palette.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
        });

        var rows = new StackPanel();

        void Row(string name, Control control, bool under = false)
        {
            var label = new TextBlock
            {
                Text = Language.Of(name),
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                // Under its control a caption keeps the gap beneath it; beside one, the gap has to run across to where the control begins.
                Margin = under ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 12, 0),
            };

            Control body;
            if (under)
            {
                // A swatch row is as wide as the box, and a Grid's Auto column follows that width out; stacked, the control keeps its own.
                control.HorizontalAlignment = HorizontalAlignment.Left;
                body = new StackPanel { Children = { label, control } };
            }
            else
            {
                control.VerticalAlignment = VerticalAlignment.Center;
                control.HorizontalAlignment = HorizontalAlignment.Right;

                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                Grid.SetColumn(control, 1);
                grid.Children.Add(label);
                grid.Children.Add(control);
                body = grid;
            }

            rows.Children.Add(new Border
            {
                MinHeight = 44,
                BorderBrush = Palette.ModalEdge,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 7, 16, 9),
                Child = body,
            });
        }

        Row("Shape", SettingsView.WebcamShapes(
            () => _now().Shape,
            value => Change(look => look with { Shape = value }),
            _follow));

        // Range 1 to 50 in steps of 1; a value outside it never reaches Change.
        var radius = SettingRow.Spinner(1, 50, 1, _now().RadiusPercent, "%", width: 120);
        radius.ValueChanged += (_, _) =>
        {
            // A spinner emptied by the user has no value, and nothing is sent until it holds a
            // number again.
            if (radius.Value is decimal value)
            {
                // The spinner steps by whole numbers, so the cast drops nothing; 25.0 becomes 25.
                Change(look => look with { RadiusPercent = (int)value });
            }
        };
        _follow.Add(() => radius.Value = _now().RadiusPercent);
        // A shape turned away from has no corners to round, so its amount is kept but not offered.
        ToolTip.SetTip(radius, Language.Of("How round your webcam's corners are when its shape is Rounded, as a share of its shorter side."));
        Row("Corner radius", radius);
        // Row adds its Border last, so the index from the end is the row just built; reading it
        // later would hit a different row.
        var radiusRow = rows.Children[^1];
        // Any shape other than "rounded" hides the row, but the stored radius stays, so switching
        // back restores it.
        _follow.Add(() => radiusRow.IsVisible = _now().Shape == "rounded");

        // 0 is allowed here, unlike the radius, and means no border.
        var border = SettingRow.Spinner(0, 10, 1, _now().BorderPercent, "%", width: 120);
        border.ValueChanged += (_, _) =>
        {
            if (border.Value is decimal value)
            {
                Change(look => look with { BorderPercent = (int)value });
            }
        };
        _follow.Add(() => border.Value = _now().BorderPercent);
        ToolTip.SetTip(border, Language.Of("A border around your webcam, as a share of its shorter side. 0 is none."));
        Row("Border", border);

        var colors = SettingsView.WebcamBorderColors(
            () => _now().BorderColor,
            hex => Change(look => look with { BorderColor = hex }),
            _follow);
        // With no border the colour has nothing to paint, so the swatches are shown but disabled;
        // the chosen colour is kept.
        _follow.Add(() => colors.IsEnabled = _now().BorderPercent > 0);
        // The cells carry their own padding, so the panel's inset does not suit this row.
        colors.Margin = new Thickness(-6, 0, 0, 0);
        // Placed under its caption because the swatches need the full width of the box.
        Row("Border color", colors, under: true);

        var screens = SettingsView.WebcamScreens(
            () => _now().Key,
            value => Change(look => look with { Key = value }),
            _follow);
        AutomationProperties.SetName(screens, Language.Of("Green screen"));
        Row("Green screen", screens);

        // Steps of 5 across 1 to 100; typed values in between are still accepted as they come.
        var strength = SettingRow.Spinner(1, 100, 5, _now().KeyStrength, "%", width: 120);
        strength.ValueChanged += (_, _) =>
        {
            if (strength.Value is decimal value)
            {
                Change(look => look with { KeyStrength = (int)value });
            }
        };
        _follow.Add(() => strength.Value = _now().KeyStrength);
        AutomationProperties.SetName(strength, Language.Of("Strength"));
        Row("Strength", strength);
        // Taken straight after its Row call, for the same reason as the radius row.
        var strengthRow = rows.Children[^1];
        // Strength only matters while some key is on, so the row hides when the key is "none".
        _follow.Add(() => strengthRow.IsVisible = _now().Key != "none");

        Row("Flip", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                Flip("\uE8D9", Language.Of("Flip horizontally"),
                    look => look.FlipHorizontal, (look, on) => look with { FlipHorizontal = on }),
                Flip("\uE8DB", Language.Of("Flip vertically"),
                    look => look.FlipVertical, (look, on) => look with { FlipVertical = on }),
            },
        });

        // Close keeps its place on the left; the default is set apart on the right.
        var close = new Button { Content = Language.Of("Close"), IsCancel = true };
        AutomationProperties.SetName(close, Language.Of("Close"));
        close.Click += (_, _) => CloseRequested?.Invoke();

        var every = new Button
        {
            Content = new TextBlock
            {
                Text = Language.Of("Save as default"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
            },
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(24, 0, 0, 0),
        };
        AutomationProperties.SetName(every, Language.Of("Save as default"));
        ToolTip.SetTip(every, SaveAsDefaultTip);
        every.Click += (_, _) => ForEveryClip?.Invoke();

        // The last child fills, so the default button takes what Close leaves and then aligns
        // right inside that space.
        var footer = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(close, Dock.Left);
        footer.Children.Add(close);
        footer.Children.Add(every);

        var bar = new Border
        {
            Background = Palette.ModalFooter,
            CornerRadius = new CornerRadius(0, 0, 8, 8),
            BorderBrush = Palette.ModalEdge,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 10, 12, 10),
            Child = footer,
        };

        // Top and bottom are docked first so the rows, added last, fill the space between them.
        var shell = new DockPanel();
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        shell.Children.Add(title);
        shell.Children.Add(bar);
        shell.Children.Add(rows);

        Child = shell;

        // A press inside is marked handled, so it does not reach the light dismiss behind the box.
        AddHandler(PointerPressedEvent, (_, e) => e.Handled = true, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // A release inside is marked handled the same way.
        AddHandler(PointerReleasedEvent, (_, e) => e.Handled = true, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Runs once the controls exist, so each one shows the current look before the box opens;
        // _following keeps this from sending edits.
        Follow();
    }

    /// <summary>Rereads the webcam's look. The editor calls this when the clip's own look changes.</summary>
    public void Follow()
    {
        // Set before the loop and cleared in finally, so a throwing action cannot leave every
        // later edit silenced.
        _following = true;
        try
        {
            foreach (var action in _follow)
            {
                action();
            }
        }
        finally
        {
            _following = false;
        }
    }

    /// <summary>Hands the caller the edited look, unless this follows the model. A rebuild from the model produces a different value and would call straight back.</summary>
    void Change(Func<Timeline.WebcamStyle, Timeline.WebcamStyle> change)
    {
        // Setting a control from the model raises its change event; without this check each Follow
        // would hand Picked a look it had just read.
        if (!_following)
        {
            // The change is applied to the look as it stands now, so edits to other fields made
            // meanwhile are kept.
            Picked?.Invoke(change(_now()));
        }
    }

    string Shape() => _now().Shape;

    void PickShape(string value) => Change(look => look with { Shape = value });

    string BorderHex() => _now().BorderColor;

    void PickBorderColor(string hex) => Change(look => look with { BorderColor = hex });

    string Key() => _now().Key;

    void WithJustKeying(string value) => Change(look => look with { Key = value });

    /// <summary>A flip toggle.</summary>
    ToggleButton Flip(string glyph, string name, Func<Timeline.WebcamStyle, bool> current, Func<Timeline.WebcamStyle, bool, Timeline.WebcamStyle> set)
    {
        var button = new ToggleButton
        {
            Content = Icons.Ink(glyph, 16, null),
            Width = 36,
            Height = 32,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, name);
        AutomationProperties.SetName(button, name);
        // Fires both for clicks and for changes made by Follow; Change tells the two apart.
        button.IsCheckedChanged += (_, _) =>
            Change(look => set(look, button.IsChecked == true));
        // Registered here so the toggle follows the model like the other controls once Follow
        // runs.
        _follow.Add(() => button.IsChecked = current(_now()));

        return button;
    }
}
