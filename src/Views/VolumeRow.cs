using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// A volume from 0 to 100 %: a slider and the percentage beside it. The row's total width is the
/// slider's width, 8 of spacing and 44 for the figure, which is what the settings column counts on.
/// </summary>
public sealed class VolumeRow : StackPanel
{
    public Slider Slider { get; }

    private readonly TextBlock _figure;

    /// <summary>The stored text: the slider's whole percentage.</summary>
    public string Value => ((int)Math.Round(Slider.Value)).ToString(CultureInfo.InvariantCulture);

    public VolumeRow(string value, Action<string> changed, double width)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        // Text that is not a whole number shows full volume, the original loudness.
        var start = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent) ? Math.Clamp(percent, 0, 100) : 100;
        Slider = new Slider { Minimum = 0, Maximum = 100, Value = start, Width = width, SmallChange = 1, LargeChange = 10,
            IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
        _figure = new TextBlock { Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var written = Value;
        _figure.Text = written + "%";
        Slider.ValueChanged += (_, _) =>
        {
            _figure.Text = Value + "%";
            // Only a change of the whole figure is written, so sliding within one step writes nothing.
            if (Value == written) return;
            written = Value;
            changed(written);
        };
        Children.Add(Slider);
        Children.Add(_figure);
    }
}
