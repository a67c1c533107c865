using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace Garmeza.Gui.Views;

/// <summary>Every font garmeza draws with, bundled rather than left to the machine.</summary>
public static class Weights
{
    /// <summary>Registers Inter, the interface face, and the display face.</summary>
    public static AppBuilder WithOwnInter(this AppBuilder builder)
    {
        // Set before the fonts are configured; the builder only records them, and they load when
        // the app starts.
        Display.On = true;

        // The icons are registered too.
        return builder.WithOwnIcons()
            .ConfigureFonts(fonts => fonts.AddFontCollection(
                new EmbeddedFontCollection(new Uri("fonts:Inter"), new Uri("avares://GARMEZA GUI/Assets/Fonts"))))
            .ConfigureFonts(fonts => fonts.AddFontCollection(
                new EmbeddedFontCollection(new Uri("fonts:Display"), new Uri("avares://GARMEZA GUI/Assets/Display"))))
            .With(new FontManagerOptions
            {
                DefaultFamilyName = "fonts:Inter#Inter Variable",
            });
    }

    /// <summary>Registers the icon font.</summary>
    public static AppBuilder WithOwnIcons(this AppBuilder builder) => builder.ConfigureFonts(fonts =>
        fonts.AddFontCollection(
            new EmbeddedFontCollection(new Uri("fonts:Fluent"), new Uri("avares://GARMEZA GUI/Assets/Icons"))));
}
