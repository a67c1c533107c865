using Avalonia.Controls;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>A question with one confirming button and a way back; <see cref="Result"/> says which was taken.</summary>
public sealed class ConfirmCard : ModalCard
{
    /// <summary>True only when the confirming button was pressed.</summary>
    public bool Result { get; private set; }

    /// <param name="cancel">The way back's words; "Cancel" when null.</param>
    public ConfirmCard(string title, string message, string confirm, string? cancel = null)
    {
        Width = 460;
        var back = Quiet(cancel ?? Language.Of("Cancel"), true);
        back.Click += (_, _) => Cancel();
        var yes = Primary(confirm, true);
        yes.Click += (_, _) => { Result = true; Close(); };
        var body = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 22 };
        Build(title, body, yes, null, back, yes);
    }
}
