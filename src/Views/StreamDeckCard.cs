using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Garmeza.Gui.Settings;
using System;
using System.Globalization;

namespace Garmeza.Gui.Views;

/// <summary>One card about the Stream Deck: what the plugin does, asked once.</summary>
public sealed class StreamDeckCard : ModalCard
{
    /// <summary>True when the person chose to add the plugin.</summary>
    public bool Install { get; private set; }

    /// <param name="remind">Adds a line that says where the setting can be found later.</param>
    /// <param name="openDeck">True when OpenDeck is the app on this computer rather than the Stream Deck app.</param>
    /// <param name="fetch">The plugin's size while it waits to be fetched, so the card can say a one-time download is coming.</param>
    public StreamDeckCard(bool remind, bool? openDeck = null, long fetch = 0)
    {
        Width = 500;
        var add = Primary(Language.Of("Add to Stream Deck"), true);
        // Install is set before Close, so whoever reads it after the card closes sees the choice;
        // "Not now" leaves it false.
        add.Click += (_, _) => { Install = true; Close(); };
        var not = Quiet(Language.Of("Not now"), true);
        not.Click += (_, _) => Close();

        var body = new StackPanel();
        body.Children.Add(Mark());
        // Only an explicit true picks the OpenDeck text; null and false both fall to the Stream
        // Deck app text.
        if (openDeck == true)
        {
            body.Children.Add(Prose(Language.Of("OpenDeck is on this computer. GARMEZA comes with a plugin that lets you control it from your Stream Deck.")));
            // The size is rounded to the nearest whole MB and shown as at least 1, so 1,600,000
            // bytes reads "2 MB" and 200,000 bytes reads "1 MB".
            if (fetch > 0) body.Children.Add(Prose(string.Format(CultureInfo.CurrentCulture, Language.Of("Adding it takes a one-time {0} MB download."), Math.Max(1, (fetch + 500000) / 1000000)), dim: true, top: 10));
        }
        else
        {
            body.Children.Add(Prose(Language.Of("The Stream Deck app is on this computer. GARMEZA comes with a plugin that lets you control it from your Stream Deck.")));
            body.Children.Add(Prose(Language.Of("The Stream Deck app opens and asks before adding it."), dim: true, top: 10));
            body.Children.Add(Prose(Language.Of("While a clip is open in the editor, a Stream Deck showing GARMEZA keys shows the editor's keys. Turn this off in Settings, General, Stream Deck."), dim: true, top: 10));
        }
        // The reminder line comes last in either case.
        if (remind) body.Children.Add(Prose(Language.Of("Also under Settings, General, Stream Deck."), dim: true, top: 10));

        Build(Language.Of("Control GARMEZA from your Stream Deck"), body, add, not, add);
    }

    /// <summary>The Elgato mark, if the file can be read; a missing file costs nothing.</summary>
    private static Control Mark()
    {
        // The clip rounds the 64 by 64 image's corners with a radius of 14.
        var art = new Image { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Center, Clip = new RectangleGeometry(new Rect(0, 0, 64, 64), 14, 14), Margin = new Thickness(0, 0, 0, 16) };
        // Any failure to open or decode the asset hides the image, so the card still opens without
        // it.
        try { art.Source = new Bitmap(AssetLoader.Open(new Uri("avares://GARMEZA GUI/Assets/elgato.png"))); }
        catch (Exception) { art.IsVisible = false; }
        return art;
    }

    private static TextBlock Prose(string text, bool dim = false, double top = 0)
    {
        var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 14, LineHeight = 22, Margin = new Thickness(8, top, 8, 0) };
        return Palette.Prose(body, dim);
    }
}
