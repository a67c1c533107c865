/*
 * Lays out a name, an optional note and an optional mark, either side by side or with the note on
 * a second line. Each measure decides which layout applies and stores that choice. Arrange reads
 * the stored choice, so it relies on a measure having run first.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

/// <summary>
/// A row's name, an optional note and an optional mark on one line; where the
/// three are wider than the row, the note moves under the name and mark,
/// shifted left by its own left margin.
/// </summary>
public sealed class NameLine : Panel
{
    public bool Stepped { get; set; }

    readonly Control _name;
    readonly Control? _note;
    readonly Control? _mark;
    /// <summary>
    /// Set by every MeasureOverride and read by the next ArrangeOverride.
    /// </summary>
    bool _under;

    public NameLine(Control name, Control? note, Control? mark)
    {
        _name = name;
        _note = note;
        _mark = mark;
        foreach (var one in new Control?[] { name, note, mark }.OfType<Control>()) Children.Add(one);
    }

    static double Wide(Control? one) => one is null || !one.IsVisible ? 0 : one.DesiredSize.Width;
    static double Tall(Control? one) => one is null || !one.IsVisible ? 0 : one.DesiredSize.Height;

    protected override Size MeasureOverride(Size availableSize)
    {
        var across = availableSize.Width;
        // Measuring at infinite width first gives each part its natural single-line width to
        // compare against the row.
        _name.Measure(Size.Infinity);
        _note?.Measure(Size.Infinity);
        _mark?.Measure(Size.Infinity);
        // Example: across 200 with name 120, note 60 and mark 40 gives 220 > 200, so the note
        // stacks; an unbounded width never stacks.
        _under = _note is { IsVisible: true } && double.IsFinite(across)
            && Wide(_name) + Wide(_note) + Wide(_mark) > across;
        if (!_under)
        {
            // Reached only with the note absent or hidden, so the name is narrowed to the space
            // left over and the mark still fits.
            if (double.IsFinite(across) && Wide(_name) + Wide(_mark) > across)
                _name.Measure(new Size(Math.Max(0, across - Wide(_mark)), double.PositiveInfinity));
            return new Size(Wide(_name) + Wide(_note) + Wide(_mark), Math.Max(Tall(_name), Math.Max(Tall(_note), Tall(_mark))));
        }
        _name.Measure(new Size(Math.Max(0, across - Wide(_mark)), double.PositiveInfinity));
        var lead = _note!.Margin.Left;
        // The note is arranged starting at -lead, so it gets lead extra width and its content
        // still spans the full row.
        _note.Measure(new Size(across + lead, double.PositiveInfinity));
        var height = Math.Max(Tall(_name), Tall(_mark));
        // The second line sits 2 pixels below the taller of name and mark.
        return new Size(Math.Max(Wide(_name) + Wide(_mark), Wide(_note) - lead), height + 2 + Tall(_note));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var next = 0.0;
        if (!_under)
        {
            var each = finalSize.Height;
            foreach (var one in new Control?[] { _name, _note, _mark }.OfType<Control>().Where(each => each.IsVisible))
            {
                one.Arrange(new Rect(next, 0, one.DesiredSize.Width, each));
                next += one.DesiredSize.Width;
            }
            return finalSize;
        }
        var height = Math.Max(Tall(_name), Tall(_mark));
        _name.Arrange(new Rect(0, 0, _name.DesiredSize.Width, height));
        _mark?.Arrange(new Rect(_name.DesiredSize.Width, 0, Wide(_mark), height));
        var shoulder = _note!.Margin.Left;
        // Placing the note at -shoulder pulls its left margin outside the panel so its text lines
        // up with the name's left edge.
        _note.Arrange(new Rect(-shoulder, height + 2, Math.Max(_note.DesiredSize.Width, finalSize.Width + shoulder), _note.DesiredSize.Height));
        return finalSize;
    }
}
