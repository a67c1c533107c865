using Avalonia.Controls;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The note that recording was switched off because no hardware encoder
/// was left to do it. Left unsaid, recording simply never starts and the user has
/// no idea why.
/// </summary>
public sealed class NoEncoderCard : ModalCard
{
    /// <summary>
    /// Fixed width keeps the wrapped prose lines at a readable length whatever the window size.
    /// </summary>
    public NoEncoderCard()
    {
        Width = 500;

        var column = new StackPanel();
        column.Children.Add(Prose(HardwareLimits.NoEncoder));
        // What still works, stated once, because "cannot record" tends to be
        // mistaken for the app having stopped.
        column.Children.Add(Prose(Language.Of("Screenshots, the Library, the player and the editor still work, and clips can still be exported as Lossless."), top: 8));
        // The way out: drivers are the usual culprit.
        column.Children.Add(Prose(Language.Of("If this computer has a graphics card, installing its latest driver usually brings recording back."), top: 8, dim: true));

        // Close is both the default and the cancel button, so Escape dismisses the card the same
        // way a click does.
        var close = Primary(Language.Of("Close"), accent: true);
        close.IsCancel = true;
        close.Click += (_, _) => Close();

        // The same button is passed as both the default and the cancel choice; there is no second
        // button, hence the null.
        Build(Language.Of("Can't record here"), column, close, null, close);
    }

    private static TextBlock Prose(string text, double top = 0, bool dim = false)
    {
        var view = new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 14, LineHeight = 22, Margin = new Avalonia.Thickness(0, top, 0, 0) };
        // The primary voice, except for a follow-on line worth saying but less
        // urgent: one step muter than the lines around it, so a second sentence
        // does not compete with the first for emphasis.
        return Palette.Prose(view, dim);
    }
}
