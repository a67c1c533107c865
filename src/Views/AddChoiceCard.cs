/*
 * Shows a modal card with two or three import choices, each a large button, and records which one
 * was clicked before closing. Clicking "From the Library" sets Library to true, "From this PC"
 * sets it to false, and the optional third button sets Reset instead. The reset button appears
 * only when reset text is given. A caller reads the properties once the card has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed class AddChoiceCard : ModalCard
{
    /// <summary>null, never chosen; otherwise <c>true</c> from the GARMEZA Library, <c>false</c> from a
    /// file the player picks themselves.</summary>
    public bool? Library { get; private set; }

    /// <summary>Whether the reset choice was taken.</summary>
    public bool Reset { get; private set; }

    public AddChoiceCard(string? title = null, string? reset = null)
    {
        // The extra 220 width makes room for the third column that the reset choice adds.
        Width = reset is null ? 560 : 780;

        var library = Way("\uE90B", Language.Of("From the Library"), Language.Of("Your replays, recordings and screenshots, and the folders added to the Library."));
        library.Click += (_, _) => { Library = true; Close(); };

        var pick = Way("\uE9EF", Language.Of("From this PC"), Language.Of("Any video or picture, through Windows' file browser."));
        pick.Click += (_, _) => { Library = false; Close(); };
        Grid.SetColumn(pick, 1);

        // The column count tracks the buttons: two without reset, three with it. The library
        // button stays in column 0 by default.
        var ways = new Grid { ColumnDefinitions = new(reset is null ? "*,*" : "*,*,*"), ColumnSpacing = 12 };
        ways.Children.Add(library);
        ways.Children.Add(pick);

        if (reset is not null)
        {
            // The caller's reset text becomes this button's description line.
            var start = Way("\uE13F", Language.Of("Reset"), reset);
            start.Click += (_, _) => { Reset = true; Close(); };
            Grid.SetColumn(start, 2);
            ways.Children.Add(start);
        }

        var cancel = Quiet(Language.Of("Cancel"), true);
        // Cancel sets neither property, so Library stays null and Reset stays false, which tells
        // the caller nothing was chosen.
        cancel.Click += (_, _) => Cancel();

        Build(title ?? Language.Of("Import files to the edit"), ways, library, null, cancel);
    }

    /// <summary>
    /// Stretches the button to fill its grid cell so all choices match in size, with the content
    /// anchored to the top.
    /// </summary>
    private static Button Way(string icon, string title, string line) => new()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top,
        Padding = new Thickness(16, 18),
        Content = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Icons.Ink(icon, 28),
                new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center, Margin = new(0, 4, 0, 0) },
                new TextBlock { Text = line, FontSize = 12, Opacity = 0.7, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap }
            }
        }
    };
}
