using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The look panel beside a screenshot being edited: a slider for each kind of colour work with a key
/// that takes it back to nothing, black and white, and Auto. It says what is moved; the editor keeps
/// the look and shows it back with <see cref="Show"/>.
/// </summary>
public sealed class LookControls : StackPanel
{
    readonly Dictionary<LookKind, (Slider Slider, TextBlock Said, Button Back)> _rows = [];
    readonly CheckBox _mono;
    bool _showing;

    /// <summary>The key that puts the picture right, lit while the look is the one it made.</summary>
    public Button AutoKey { get; }

    public LookControls(Action<LookKind, double> moved, Action<LookKind> nought, Action<bool> mono, Action auto)
    {
        Spacing = 6;
        Margin = new Thickness(12, 8);
        AutoKey = new Button { Content = Language.Of("Auto"), HorizontalAlignment = HorizontalAlignment.Left };
        AutoKey.Click += (_, _) => auto();
        Children.Add(AutoKey);
        foreach (var kind in PictureLook.Kinds)
        {
            var name = Language.Of(kind.ToString());
            var slider = new Slider { Minimum = -100, Maximum = 100, Width = 150, SmallChange = 1, LargeChange = 10 };
            AutomationProperties.SetName(slider, name);
            var said = new TextBlock { Width = 34, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
            var back = BackKey(_ => { }, () => nought(kind));
            ToolTip.SetTip(back, Language.Of("Reset"));
            slider.ValueChanged += (_, e) =>
            {
                if (_showing) return;
                moved(kind, Math.Round(e.NewValue));
            };
            _rows[kind] = (slider, said, back);
            Children.Add(new TextBlock { Text = name, FontSize = 12, Opacity = 0.8 });
            Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { slider, said, back } });
        }
        _mono = new CheckBox { Content = Language.Of("Black and white") };
        _mono.IsCheckedChanged += (_, _) =>
        {
            if (!_showing) mono(_mono.IsChecked == true);
        };
        Children.Add(_mono);
    }

    /// <summary>Sets every control to a look without saying anything was moved.</summary>
    public void Show(PictureLook look)
    {
        _showing = true;
        try
        {
            foreach (var (kind, row) in _rows)
            {
                row.Slider.Value = look[kind];
                Say(row.Said, look[kind].ToString("+0;-0;0", System.Globalization.CultureInfo.CurrentCulture), look[kind] == 0);
                ShowBack(row.Back, look[kind] != 0);
            }
            _mono.IsChecked = look.Mono;
        }
        finally
        {
            _showing = false;
        }
    }

    /// <summary>Writes a value's words, dimmed while it is at nothing.</summary>
    public static void Say(TextBlock said, string text, bool nothing)
    {
        said.Text = text;
        said.Opacity = nothing ? 0.5 : 1;
    }

    /// <summary>Shows a reset key only while there is something to take back; it keeps its room either way.</summary>
    public static void ShowBack(Button back, bool shown)
    {
        back.Opacity = shown ? 1 : 0;
        back.IsHitTestVisible = shown;
    }

    /// <summary>A small key that takes a value back to where it started.</summary>
    public static Button BackKey(Action<Button> dressed, Action back)
    {
        var key = new Button
        {
            Content = new TextBlock { Text = "\u21BA", FontSize = 13 },
            Padding = new Thickness(4, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        key.Click += (_, _) => back();
        dressed(key);
        return key;
    }

    /// <summary>Lights a key, or puts it out.</summary>
    public static void SetLit(Button key, bool lit) => key.Classes.Set("accent", lit);
}
