/*
 * Shows a modal card with a text box pre-filled with the initial name and guarded by
 * FileNameGuard. OK stores the trimmed text in Result and closes the card, but does nothing while
 * that text is blank. Cancel leaves Result null, since only the OK handler assigns it.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>Asks for a name on a modal card; a blank name is not accepted.</summary>
public sealed class NameCard : ModalCard
{
    readonly TextBox _box;

    public NameCard(string title, string prompt, string initial)
    {
        Width = 460;
        _box = new TextBox
        {
            Text = initial,
            PlaceholderText = Settings.Language.Of("Name"),
        };
        FileNameGuard.Attach(_box);
        // Selecting everything on focus lets the first keystroke replace the initial name
        // outright.
        _box.GotFocus += (_, _) => _box.SelectAll();

        var cancel = Quiet(Settings.Language.Of("Cancel"));
        cancel.Click += (_, _) => Cancel();
        var ok = Primary(Settings.Language.Of("OK"));
        ok.Click += (_, _) =>
        {
            // Whitespace-only input trims to empty and is refused the same as an empty box,
            // leaving the card open.
            var text = _box.Text?.Trim() ?? "";
            if (text.Length == 0) return;
            Result = text;
            Close();
        };

        var prompted = new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
        AutomationProperties.SetLabeledBy(_box, prompted);
        Build(title, new StackPanel { Spacing = 10, Children = { prompted, _box } }, _box, null, cancel, ok);
    }

    public string? Result { get; private set; }
}
