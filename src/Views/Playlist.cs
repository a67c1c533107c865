using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The player's side list of the files it steps through, the one open marked. A click opens a file; a
/// right click brings the library's own menu for it.
/// </summary>
public sealed class Playlist
{
    /// <summary>What the list may do: open a file, and the library's menus for one.</summary>
    public sealed record Hands(
        Action<string> Open,
        ContextMenu? Menu,
        Func<string, IReadOnlyList<string>, ContextMenu>? MenuOn,
        Func<SettingsModel?> Settings);

    readonly Hands _hands;
    readonly TextBlock _head = new() { FontSize = 14, FontWeight = FontWeight.SemiBold, Margin = new Thickness(12, 10, 12, 6) };
    readonly StackPanel _rows = new() { Spacing = 2, Margin = new Thickness(6, 0, 6, 8) };
    IReadOnlyList<string> _files = [];
    string _current = "";

    /// <summary>The list as it is put beside the picture.</summary>
    public Control View { get; }

    public Playlist(Hands hands)
    {
        _hands = hands;
        var panel = new DockPanel();
        DockPanel.SetDock(_head, Dock.Top);
        panel.Children.Add(_head);
        panel.Children.Add(new ScrollViewer { Content = _rows });
        View = new Border { Child = panel, MinWidth = 240 };
        Said();
    }

    /// <summary>Says its words again, in the language now chosen.</summary>
    public void Said() => _head.Text = Language.Of("Playlist");

    /// <summary>Lists the files, in their order, with the one open marked and brought into view.</summary>
    public void Show(IReadOnlyList<string> files, string current)
    {
        _files = files;
        _current = current;
        _rows.Children.Clear();
        foreach (var file in files)
        {
            bool open = string.Equals(file, current, StringComparison.OrdinalIgnoreCase);
            var row = new Button
            {
                Content = new TextBlock { Text = Path.GetFileNameWithoutExtension(file), TextTrimming = TextTrimming.CharacterEllipsis },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = open ? Palette.AccentWash : Brushes.Transparent,
                Tag = file,
            };
            ToolTip.SetTip(row, file);
            row.Click += (_, _) => { if (!string.Equals(file, _current, StringComparison.OrdinalIgnoreCase)) _hands.Open(file); };
            row.ContextRequested += (_, e) =>
            {
                if ((_hands.MenuOn?.Invoke(file, _files) ?? _hands.Menu) is not { } menu) return;
                menu.Open(row);
                e.Handled = true;
            };
            _rows.Children.Add(row);
            if (open) row.AttachedToVisualTree += (_, _) => row.BringIntoView();
        }
    }
}
