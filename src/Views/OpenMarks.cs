using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

/// A clip's "open it" mark: a frame around the thumbnail, on in exactly one mode
/// at a time. Open watching means the player is on screen, so it stands for the
/// open card; marked clips are the multi-edit selection, which the player's
/// "All" button opens at once. A thumbnail may wear several marks (one per
/// screen holding its card), hence everything is keyed by path rather than held
/// as a list.
internal sealed class OpenMarks {
    /// <summary>
    /// Null until the first Open, so no clip counts as open and no mark shows for the open one.
    /// </summary>
    private string? _open;

    /// A mark for a fresh thumbnail. Borders are owned by one parent, so each
    /// holder gets its own; whether to show it is asked once it exists.
    public Border Mark(string key) {
        var mark = new Border {
            BorderBrush = Palette.Accent,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            IsHitTestVisible = false,
            IsVisible = Shown(key)
        };
        // Weakly keyed, so a thumbnail's border drops out once nothing else holds it; the table
        // never keeps a discarded mark alive.
        _marks.AddOrUpdate(mark, key);
        return mark;
    }

    public void Open(string key) {
        if (key == _open) return;
        _open = key;
        Show();
    }

    public void Picked(IReadOnlySet<string> keys, bool openStands) {
        // SetEquals compares contents, so a fresh set holding the same paths does not walk every
        // mark again.
        if (_picked.SetEquals(keys) && _openStands == openStands) return;
        _picked = keys;
        _openStands = openStands;
        Show();
    }

    /// <summary>
    /// Any selection wins outright: with one clip picked, the open card loses its mark even when
    /// openStands is true.
    /// </summary>
    public bool Shown(string key) => _picked.Count > 0 ? _picked.Contains(key) : _openStands && key == _open;

    private void Show() {
        foreach (var (border, key) in _marks) border.IsVisible = Shown(key);
    }

    private readonly ConditionalWeakTable<Border, string> _marks = new();
    // Start unpicked with open stands, so the first open is marked before any
    // selection is reported.
    private IReadOnlySet<string> _picked = new HashSet<string>();
    private bool _openStands = true;
}
