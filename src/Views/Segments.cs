using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// A row of keys in one frame, one of them lit (<see cref="On"/>). A key carries a glyph, words, or
/// both, and may be refused with a reason. With <see cref="Flips"/> the row is one key that shows
/// the choice it flips to.
/// </summary>
public sealed class Segments : Border
{
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal };
    private readonly List<(string? glyph, Func<string> words, Func<string>? refusal, Button key)> _keys = new();
    private int _on = -1;
    // The lit key's background binding, let go when the key goes out, else it lights again when the row is taken up again.
    private readonly Dictionary<Button, IDisposable> _lit = new();

    /// <summary>Raised with the index of the key pressed; the owner sets <see cref="On"/> when it takes it.</summary>
    public event Action<int>? Picked;

    /// <summary>Two choices drawn as one key showing the other one's face.</summary>
    public bool Flips { get; set; }

    public Segments()
    {
        Bind(BackgroundProperty, this.GetResourceObservable("ButtonBrush"));
        Bind(BorderBrushProperty, this.GetResourceObservable("ButtonEdgeBrush"));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(3);
        ClipToBounds = true;
        Child = _row;
    }

    /// <summary>The lit key's index, -1 for none.</summary>
    public int On
    {
        get => _on;
        set
        {
            _on = value;
            Light();
        }
    }

    /// <summary>Adds a key; <paramref name="refusal"/>, when given, keeps it off and says why on hover.</summary>
    public void Add(string? glyph, Func<string> words, Func<string>? refusal = null)
    {
        var index = _keys.Count;
        var key = new Button
        {
            Classes = { "bare" },
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(12, 5),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        key.Click += (_, _) =>
        {
            // A flipping key picks the choice it shows, which is the other one.
            var picked = Flips && _keys.Count == 2 ? 1 - Math.Max(_on, 0) : index;
            Picked?.Invoke(picked);
        };
        _keys.Add((glyph, words, refusal, key));
        Lay();
    }

    /// <summary>Reads every key's words again, after a change of language.</summary>
    public void Say()
    {
        for (var i = 0; i < _keys.Count; i++) Face(i);
    }

    /// <summary>Puts the focus on one key.</summary>
    public void FocusChoice(int index)
    {
        if (Flips && _keys.Count > 0) _keys[0].key.Focus();
        else if (index >= 0 && index < _keys.Count) _keys[index].key.Focus();
    }

    private void Lay()
    {
        _row.Children.Clear();
        for (var i = 0; i < _keys.Count; i++)
        {
            Face(i);
            // A flipping row shows only the key it flips to.
            if (Flips) continue;
            if (i > 0)
            {
                var line = new Border { Width = 1 };
                line.Bind(BackgroundProperty, line.GetResourceObservable("ButtonEdgeBrush"));
                _row.Children.Add(line);
            }
            _row.Children.Add(_keys[i].key);
        }
        if (Flips) Light();
    }

    private void Face(int i)
    {
        var (glyph, words, refusal, key) = _keys[i];
        var said = words();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (glyph != null) row.Children.Add(Icons.Ink(glyph, 14));
        if (said.Length > 0 && !(glyph != null && Flips))
            row.Children.Add(new TextBlock { Text = said, VerticalAlignment = VerticalAlignment.Center });
        key.Content = row;
        AutomationProperties.SetName(key, said);
        var why = refusal?.Invoke();
        key.IsEnabled = why == null;
        ToolTip.SetTip(key, why ?? (glyph != null && Flips ? said : null));
    }

    private void Light()
    {
        if (Flips)
        {
            _row.Children.Clear();
            if (_keys.Count == 0) return;
            // The face shown is the choice a press turns to.
            var shows = _keys.Count == 2 ? 1 - Math.Max(_on, 0) : Math.Max(_on, 0);
            _row.Children.Add(_keys[Math.Min(shows, _keys.Count - 1)].key);
            return;
        }
        for (var i = 0; i < _keys.Count; i++)
        {
            var key = _keys[i].key;
            key.Classes.Set("lit", i == _on);
            if (_lit.Remove(key, out var was)) was.Dispose();
            if (i == _on) _lit[key] = key.Bind(BackgroundProperty, key.GetResourceObservable("ButtonHoverBrush"));
            else key.ClearValue(BackgroundProperty);
            key.FontWeight = i == _on ? FontWeight.SemiBold : FontWeight.Normal;
        }
    }
}
