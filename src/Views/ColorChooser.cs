using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Globalization;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Any colour at all: a hue to slide along, how light it is, and the colour word itself to type.
/// A colour is said as its word, <c>#RRGGBB</c>.</summary>
public sealed class ColorChooser : Border
{
    readonly Slider _hue = new() { Minimum = 0, Maximum = 360, Width = 180 };
    readonly Slider _light = new() { Minimum = 0, Maximum = 1, Width = 180 };
    readonly TextBox _word = new() { Width = 96, MaxLength = 9 };
    readonly Rectangle _sample = new() { Width = 26, Height = 26, RadiusX = 13, RadiusY = 13 };
    bool _showing;

    /// <summary>A colour was chosen, as its word.</summary>
    public event Action<string>? Picked;

    public ColorChooser()
    {
        Padding = new Thickness(10);
        AutomationProperties.SetName(_hue, Language.Of("Hue"));
        AutomationProperties.SetName(_light, Language.Of("Lightness"));
        AutomationProperties.SetName(_word, Language.Of("Color"));
        _hue.ValueChanged += (_, _) => Slid();
        _light.ValueChanged += (_, _) => Slid();
        _word.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || ColorWord(_word.Text) is not { } word) return;
            Show(word);
            Picked?.Invoke(word);
            e.Handled = true;
        };
        Child = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                _hue, _light,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _sample, _word } },
            },
        };
    }

    /// <summary>Sets the chooser to a colour without saying it was picked.</summary>
    public void Show(string color)
    {
        if (!Color.TryParse(color, out var shown)) return;
        _showing = true;
        var hsl = shown.ToHsl();
        _hue.Value = hsl.H;
        _light.Value = hsl.L;
        _showing = false;
        _word.Text = ColorWord(color);
        _sample.Fill = new SolidColorBrush(shown);
    }

    void Slid()
    {
        if (_showing) return;
        var color = HslColor.ToRgb(_hue.Value, 1, _light.Value);
        var word = ColorWord(color.ToString())!;
        _word.Text = word;
        _sample.Fill = new SolidColorBrush(color);
        Picked?.Invoke(word);
    }

    /// <summary>A colour's word, <c>#RRGGBB</c>, from anything that names one (a word, a name, with or
    /// without its alpha); null when it names none.</summary>
    public static string? ColorWord(string? said)
        => Color.TryParse(said?.Trim() ?? "", out var color)
            ? string.Create(CultureInfo.InvariantCulture, $"#{color.R:X2}{color.G:X2}{color.B:X2}") : null;
}
