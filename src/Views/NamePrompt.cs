/*
 * Asks for one line of text and hands it back through Result. OK trims the text and ignores empty
 * input. Otherwise it stores the text in Result and closes the window. Cancel or closing the
 * window leaves Result null, so a caller can tell a cancel from an answer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>Asks for one line of text, such as an entry's name.</summary>
public sealed class NamePrompt : Window
{
    private readonly TextBox _box;

    /// <summary>
    /// Null unless OK was pressed with non-blank text.
    /// </summary>
    public string? Result { get; private set; }

    public NamePrompt(string title, string prompt, string initial)
    {
        Title = title;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        CanResize = false;

        _box = new TextBox { Text = initial, Watermark = "Name" };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        // IsCancel lets Escape trigger this button, and IsDefault on OK lets Enter trigger that
        // one.
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90 };
        cancel.Click += (_, _) => Close();
        ok.Click += (_, _) =>
        {
            // A null Text counts as empty. Whitespace-only input trims to empty, so OK does
            // nothing and the window stays open.
            var text = _box.Text?.Trim() ?? "";
            if (text.Length == 0)
            {
                return;
            }
            Result = text;
            Close();
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0),
            Children = { cancel, ok },
        };
        var layout = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Opacity = 0.75 },
                _box,
                buttons,
            },
        };
        Content = new Border { Padding = new Thickness(20), Child = layout };

        // Focus and selection wait until the window is opened and shown.
        Opened += (_, _) =>
        {
            _box.Focus();
            // Select the whole text, so typing replaces it in one go.
            _box.SelectAll();
        };
    }
}
