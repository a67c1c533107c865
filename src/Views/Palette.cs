using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Garmeza.Gui.Views;

/// <summary>
/// The window's colours. The theme brushes are the keys App builds into its dark and light
/// dictionaries (<see cref="Build"/> is where App gets them), read back for the theme in use; the
/// fixed ones (accent, reds, greens) are the same in both themes.
/// </summary>
public static class Palette
{
    // Dark and light values of every key App puts in its theme dictionaries; a key missing from
    // the light table keeps its Fluent value in light mode, as App's key lists say.
    private static readonly Dictionary<string, uint> Dark = new()
    {
        ["RailBrush"] = 0xFF161616, ["PageBrush"] = 0xFF0F0F0F, ["LineBrush"] = 0xFF2A2A2A,
        ["SurfaceBrush"] = 0xFF1A1A1A, ["SurfaceEdgeBrush"] = 0xFF2E2E2E,
        ["RaisedBrush"] = 0xFF222222, ["RaisedEdgeBrush"] = 0xFF333333,
        ["RaisedHoverBrush"] = 0xFF2B2B2B, ["RaisedHoverEdgeBrush"] = 0xFF424242, ["PictureEdgeBrush"] = 0x1FFFFFFF,
        ["ButtonBrush"] = 0xFF262626, ["ButtonEdgeBrush"] = 0xFF383838,
        ["ButtonHoverBrush"] = 0xFF313131, ["ButtonHoverEdgeBrush"] = 0xFF474747,
        ["ModalBrush"] = 0xFF1C1C1C, ["ModalFooterBrush"] = 0xFF161616, ["ModalEdgeBrush"] = 0xFF363636, ["BackdropBrush"] = 0x99000000,
        ["LinkBrush"] = 0xFFFF8A3D, ["LinkHoverBrush"] = 0xFFFFA766, ["WarningTextBrush"] = 0xFFFFB347, ["BannerGroundBrush"] = 0xFF141414,
        ["FlyoutPresenterBackground"] = 0xFF1C1C1C, ["FlyoutBorderThemeBrush"] = 0xFF363636,
        ["MenuFlyoutPresenterBackground"] = 0xFF1C1C1C, ["MenuFlyoutPresenterBorderBrush"] = 0xFF363636,
        ["MenuFlyoutItemBackgroundPointerOver"] = 0xFF313131, ["MenuFlyoutItemBackgroundPressed"] = 0xFF383838,
        ["ComboBoxDropDownBackground"] = 0xFF1C1C1C, ["ComboBoxDropDownBorderBrush"] = 0xFF363636,
        ["ComboBoxItemBackgroundPointerOver"] = 0xFF313131, ["ComboBoxItemBackgroundPressed"] = 0xFF383838,
        ["ComboBoxBackground"] = 0xFF262626, ["ComboBoxBackgroundPointerOver"] = 0xFF313131, ["ComboBoxBackgroundPressed"] = 0xFF313131,
        ["ComboBoxBorderBrush"] = 0xFF383838, ["ComboBoxBorderBrushPointerOver"] = 0xFF474747, ["ComboBoxBorderBrushPressed"] = 0xFF474747,
        ["ComboBoxBackgroundUnfocused"] = 0xFF262626, ["ComboBoxBackgroundBorderBrushFocused"] = 0xFF474747,
        ["AutoCompleteBoxSuggestionsListBackground"] = 0xFF1C1C1C, ["AutoCompleteBoxSuggestionsListBorderBrush"] = 0xFF363636,
        ["ToolTipBackground"] = 0xFF202020, ["ToolTipBorderBrush"] = 0xFF363636,
        ["TextControlBorderBrush"] = 0xFF383838, ["TextControlBorderBrushPointerOver"] = 0xFF474747,
        ["ToggleSwitchStrokeOff"] = 0xFF8A8A8A, ["ToggleSwitchStrokeOffPointerOver"] = 0xFFA3A3A3,
        ["ToggleSwitchKnobFillOn"] = 0xFFFFFFFF, ["ToggleSwitchKnobFillOnPointerOver"] = 0xFFFFFFFF,
        ["ToggleSwitchKnobFillOnPressed"] = 0xFFE6E6E6, ["ToggleSwitchKnobFillOnDisabled"] = 0xFFA3A3A3,
        ["CheckBoxCheckBackgroundStrokeUnchecked"] = 0xFF8A8A8A, ["CheckBoxCheckBackgroundStrokeUncheckedPointerOver"] = 0xFFA3A3A3,
        ["TextSecondaryBrush"] = 0xFFA6A6A6, ["TextTertiaryBrush"] = 0xFF767676,
        ["TextControlPlaceholderForeground"] = 0xFF767676, ["TextControlPlaceholderForegroundPointerOver"] = 0xFF808080,
        ["TextControlPlaceholderForegroundFocused"] = 0xFF767676,
        ["QuietMarkBrush"] = 0xFF5C5C5C, ["TabHoverLineBrush"] = 0xFF4D4D4D, ["MeterTrackBrush"] = 0xFF2E2E2E, ["FaultTextBrush"] = 0xFFFF6B6B,
        ["TextFillColorPrimaryBrush"] = 0xFFF2F2F2, ["TextControlForeground"] = 0xFFF2F2F2, ["ButtonForeground"] = 0xFFF2F2F2,
        ["ComboBoxForeground"] = 0xFFF2F2F2, ["ToggleSwitchContentForeground"] = 0xFFF2F2F2,
        ["CheckBoxForegroundUnchecked"] = 0xFFF2F2F2, ["CheckBoxForegroundChecked"] = 0xFFF2F2F2, ["RadioButtonForeground"] = 0xFFF2F2F2,
        ["ScrollBarThumbFill"] = 0xFF4D4D4D, ["ScrollBarThumbFillPointerOver"] = 0xFF666666, ["ScrollBarThumbFillPressed"] = 0xFF7A7A7A,
    };

    private static readonly Dictionary<string, uint> Light = new()
    {
        ["RailBrush"] = 0xFFF3F3F3, ["LineBrush"] = 0xFFE0E0E0,
        ["TextSecondaryBrush"] = 0xFF5C5C5C, ["TextTertiaryBrush"] = 0xFF8A8A8A,
        ["TextControlPlaceholderForeground"] = 0xFF8A8A8A, ["TextControlPlaceholderForegroundPointerOver"] = 0xFF7A7A7A,
        ["TextControlPlaceholderForegroundFocused"] = 0xFF8A8A8A,
        ["QuietMarkBrush"] = 0xFFB3B3B3, ["TabHoverLineBrush"] = 0xFFC8C8C8, ["MeterTrackBrush"] = 0xFFE2E2E2, ["FaultTextBrush"] = 0xFFC42B1C,
        ["ToggleSwitchKnobFillOn"] = 0xFFFFFFFF, ["ToggleSwitchKnobFillOnPointerOver"] = 0xFFFFFFFF,
        ["ToggleSwitchKnobFillOnPressed"] = 0xFFF2F2F2, ["ToggleSwitchKnobFillOnDisabled"] = 0xFFE0E0E0,
        ["SurfaceBrush"] = 0xFFF6F6F6, ["SurfaceEdgeBrush"] = 0xFFE1E1E1,
        ["RaisedBrush"] = 0xFFF0F0F0, ["RaisedEdgeBrush"] = 0xFFDCDCDC,
        ["RaisedHoverBrush"] = 0xFFE8E8E8, ["RaisedHoverEdgeBrush"] = 0xFFCCCCCC, ["PictureEdgeBrush"] = 0x1F000000,
        ["PageBrush"] = 0xFFFCFCFC,
        ["ButtonBrush"] = 0xFFFFFFFF, ["ButtonEdgeBrush"] = 0xFFD6D6D6, ["ButtonHoverBrush"] = 0xFFF2F2F2, ["ButtonHoverEdgeBrush"] = 0xFFC4C4C4,
        ["ModalBrush"] = 0xFFFFFFFF, ["ModalFooterBrush"] = 0xFFF5F5F5, ["ModalEdgeBrush"] = 0xFFD9D9D9, ["BackdropBrush"] = 0x66000000,
        ["LinkBrush"] = 0xFFD24E00, ["LinkHoverBrush"] = 0xFFA83E00, ["WarningTextBrush"] = 0xFFA15C00, ["BannerGroundBrush"] = 0xFFEFEFEF,
        ["FlyoutPresenterBackground"] = 0xFFFFFFFF, ["FlyoutBorderThemeBrush"] = 0xFFD9D9D9,
        ["MenuFlyoutPresenterBackground"] = 0xFFFFFFFF, ["MenuFlyoutPresenterBorderBrush"] = 0xFFD9D9D9,
        ["MenuFlyoutItemBackgroundPointerOver"] = 0xFFF2F2F2, ["MenuFlyoutItemBackgroundPressed"] = 0xFFE8E8E8,
        ["ComboBoxDropDownBackground"] = 0xFFFFFFFF, ["ComboBoxDropDownBorderBrush"] = 0xFFD9D9D9,
        ["ComboBoxItemBackgroundPointerOver"] = 0xFFF2F2F2, ["ComboBoxItemBackgroundPressed"] = 0xFFE8E8E8,
        ["ComboBoxBackground"] = 0xFFFFFFFF, ["ComboBoxBackgroundPointerOver"] = 0xFFF2F2F2, ["ComboBoxBackgroundPressed"] = 0xFFF2F2F2,
        ["ComboBoxBorderBrush"] = 0xFFD6D6D6, ["ComboBoxBorderBrushPointerOver"] = 0xFFC4C4C4, ["ComboBoxBorderBrushPressed"] = 0xFFC4C4C4,
        ["ComboBoxBackgroundUnfocused"] = 0xFFFFFFFF, ["ComboBoxBackgroundBorderBrushFocused"] = 0xFFC4C4C4,
        ["AutoCompleteBoxSuggestionsListBackground"] = 0xFFFFFFFF, ["AutoCompleteBoxSuggestionsListBorderBrush"] = 0xFFD9D9D9,
        ["ToolTipBackground"] = 0xFFFFFFFF, ["ToolTipBorderBrush"] = 0xFFD9D9D9,
        ["TextFillColorPrimaryBrush"] = 0xFF1A1A1A,
        ["ScrollBarThumbFill"] = 0xFFB3B3B3, ["ScrollBarThumbFillPointerOver"] = 0xFF999999, ["ScrollBarThumbFillPressed"] = 0xFF808080,
    };

    // Built once with ThemeVariant.Default: the same in both themes.
    private static readonly Dictionary<string, uint> Shared = new()
    {
        ["AccentPickBrush"] = 0x40FF6000, ["AccentPickHoverBrush"] = 0x59FF7624, ["AccentBandBrush"] = 0x33FF6000,
        ["AccentButtonForeground"] = 0xFFFFFFFF, ["AccentButtonForegroundPointerOver"] = 0xFFFFFFFF, ["AccentButtonForegroundPressed"] = 0xE6FFFFFF,
        ["SliderThumbBackground"] = 0xFFFFFFFF, ["SliderThumbBackgroundPointerOver"] = 0xFFFFFFFF,
        ["SliderThumbBackgroundPressed"] = 0xFFE6E6E6, ["SliderThumbBackgroundDisabled"] = 0xFFA3A3A3, ["SliderThumbRim"] = 0x33000000,
        ["ScrollBarTrackFill"] = 0x00000000, ["ScrollBarTrackFillPointerOver"] = 0x00000000,
        ["ScrollBarBackground"] = 0x00000000, ["ScrollBarBackgroundPointerOver"] = 0x00000000,
    };

    /// <summary>The brush of one key for one variant: what App's deferred resources hold.</summary>
    public static IBrush? Build(ThemeVariant variant, string key)
    {
        if (variant == ThemeVariant.Light && Light.TryGetValue(key, out var light)) return new ImmutableSolidColorBrush(light);
        if (variant == ThemeVariant.Dark && Dark.TryGetValue(key, out var dark)) return new ImmutableSolidColorBrush(dark);
        return Shared.TryGetValue(key, out var shared) || Dark.TryGetValue(key, out shared)
            ? new ImmutableSolidColorBrush(shared)
            : null;
    }

    private static bool IsLight => Application.Current?.ActualThemeVariant == ThemeVariant.Light;

    /// <summary>The key as the application resolves it for the theme in use.</summary>
    private static IBrush Theme(string key)
    {
        if (Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var found) && found is IBrush brush)
            return brush;
        return Build(IsLight ? ThemeVariant.Light : ThemeVariant.Dark, key) ?? Brushes.Transparent;
    }

    // Theme brushes
    public static IBrush Rail => Theme("RailBrush");
    public static IBrush Page => Theme("PageBrush");
    public static IBrush Line => Theme("LineBrush");
    public static IBrush Surface => Theme("SurfaceBrush");
    public static IBrush SurfaceEdge => Theme("SurfaceEdgeBrush");
    public static IBrush Filled => Theme("RaisedBrush");
    public static IBrush Edge => Theme("RaisedEdgeBrush");
    public static IBrush Hover => Theme("RaisedHoverBrush");
    public static IBrush Button => Theme("ButtonBrush");
    public static IBrush ButtonEdge => Theme("ButtonEdgeBrush");
    public static IBrush ButtonHover => Theme("ButtonHoverBrush");
    public static IBrush Modal => Theme("ModalBrush");
    public static IBrush ModalFooter => Theme("ModalFooterBrush");
    public static IBrush ModalEdge => Theme("ModalEdgeBrush");
    public static IBrush WarningText => Theme("WarningTextBrush");
    public static IBrush BannerGround => Theme("BannerGroundBrush");
    public static IBrush TextSecondary => Theme("TextSecondaryBrush");
    public static IBrush TextTertiary => Theme("TextTertiaryBrush");
    public static IBrush QuietMark => Theme("QuietMarkBrush");
    public static IBrush MeterTrack => Theme("MeterTrackBrush");
    public static IBrush InputField => Theme("TextControlBackground");

    // Fixed colours
    public static IBrush Accent { get; } = new ImmutableSolidColorBrush(0xFFFF6000);
    public static IBrush AccentWash { get; } = new ImmutableSolidColorBrush(0x33FF6000);
    public static IBrush Red { get; } = new ImmutableSolidColorBrush(0xFFFF4D4F);
    /// <summary>The red of a problem's edge and marks: a step deeper than the red of words.</summary>
    public static IBrush RedMark { get; } = new ImmutableSolidColorBrush(0xFFE5484D);
    public static IBrush RedWash { get; } = new ImmutableSolidColorBrush(0x33E5484D);
    public static IBrush Green { get; } = new ImmutableSolidColorBrush(0xFF3FB950);
    public static IBrush White { get; } = new ImmutableSolidColorBrush(0xFFFFFFFF);
    public static IBrush Grey { get; } = new ImmutableSolidColorBrush(0xFF8A8A8A);
    /// <summary>The colour of the user's own markers on the timeline.</summary>
    public static IBrush Mark { get; } = new ImmutableSolidColorBrush(0xFFFFC83D);
    /// <summary>Text on the dark panels drawn over the picture, whatever the theme.</summary>
    public static IBrush PanelText { get; } = new ImmutableSolidColorBrush(0xE6FFFFFF);

    /// <summary>
    /// A colour as it reads on the page: unchanged in dark, and in light a pale colour is taken
    /// darker, since it would be lost on a white ground.
    /// </summary>
    public static IBrush OnGround(IBrush colour)
    {
        if (!IsLight || colour is not ISolidColorBrush { Color: var c }) return colour;
        var luminance = (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255;
        if (luminance < 0.5) return colour;
        // Mixed with black until it stands at about the same weight as the secondary text.
        var keep = 0.45 / luminance;
        return new ImmutableSolidColorBrush(Color.FromArgb(c.A, (byte)(c.R * keep), (byte)(c.G * keep), (byte)(c.B * keep)));
    }

    /// <summary>A paragraph in the primary voice, or one step muter when dim.</summary>
    public static TextBlock Prose(TextBlock block, bool dim)
    {
        if (dim) block.Foreground = TextSecondary;
        else block.ClearValue(TextBlock.ForegroundProperty);
        return block;
    }

    /// <summary>A state word in its colour, as the colour reads on the page.</summary>
    public static void Word(TextBlock block, string word, IBrush colour)
    {
        block.Text = word;
        block.Foreground = OnGround(colour);
    }

    /// <summary>
    /// The GARMEZA wordmark for a theme: the name in the display face, light on dark and dark on
    /// light. Null when no face can draw it.
    /// </summary>
    public static IImage? Wordmark(ThemeVariant variant)
    {
        var face = new Typeface(new FontFamily("fonts:Display#Archivo Expanded, fonts:Inter#Inter Variable"), FontStyle.Normal, FontWeight.Bold);
        if (!FontManager.Current.TryGetGlyphTypeface(face, out _)) return null;
        var text = new FormattedText("GARMEZA", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, 26, null);
        var shape = text.BuildGeometry(new Point(0, 0));
        if (shape is null) return null;
        var ink = variant == ThemeVariant.Light ? new ImmutableSolidColorBrush(0xFF1A1A1A) : new ImmutableSolidColorBrush(0xFFF2F2F2);
        return new DrawingImage(new GeometryDrawing { Geometry = shape, Brush = ink });
    }

    /// <summary>Runs <paramref name="redraw"/> whenever the control's theme changes.</summary>
    public static void OnThemeChanged(Control control, Action redraw)
        => control.ActualThemeVariantChanged += (_, _) => redraw();
}
