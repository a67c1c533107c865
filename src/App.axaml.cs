/*
 * Builds the application's whole look in code and opens the main window. It fills a resource
 * dictionary with dark and light theme dictionaries and with variant-independent values. The dark,
 * light, shared and control-type keys are registered as deferred entries whose values come from
 * BuildThemeResource only on first lookup. It then stacks the Fluent theme and a long list of
 * selector rules, built with the small Of/Rule/Set/Dynamic helpers, on top of it. Initialize runs
 * LoadTheme before OnFrameworkInitializationCompleted creates the window, so the window resolves
 * every key against the finished dictionaries.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Garmeza.Gui;

public partial class App : Application
{
    /// <summary>
    /// Keys whose values differ under the dark variant; each becomes a deferred entry of the dark
    /// theme dictionary, built by BuildThemeResource(ThemeVariant.Dark, key) the first time
    /// something looks it up. Keys listed here but not in the light list, such as the text, check
    /// box and radio foregrounds, are answered by this dictionary only while the dark variant is
    /// active.
    /// </summary>
    private static readonly string[] DarkResourceKeys =
    {
        "RailBrush", "PageBrush", "LineBrush", "SurfaceBrush", "SurfaceEdgeBrush",
        "RaisedBrush", "RaisedEdgeBrush", "RaisedHoverBrush", "RaisedHoverEdgeBrush", "PictureEdgeBrush",
        "ButtonBrush", "ButtonEdgeBrush", "ButtonHoverBrush", "ButtonHoverEdgeBrush",
        "ModalBrush", "ModalFooterBrush", "ModalEdgeBrush", "BackdropBrush",
        "LinkBrush", "LinkHoverBrush", "WarningTextBrush", "BannerGroundBrush",
        "FlyoutPresenterBackground", "FlyoutBorderThemeBrush",
        "MenuFlyoutPresenterBackground", "MenuFlyoutPresenterBorderBrush",
        "MenuFlyoutItemBackgroundPointerOver", "MenuFlyoutItemBackgroundPressed",
        "ComboBoxDropDownBackground", "ComboBoxDropDownBorderBrush",
        "ComboBoxItemBackgroundPointerOver", "ComboBoxItemBackgroundPressed",
        "ComboBoxBackground", "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed",
        "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver", "ComboBoxBorderBrushPressed",
        "ComboBoxBackgroundUnfocused", "ComboBoxBackgroundBorderBrushFocused",
        "AutoCompleteBoxSuggestionsListBackground", "AutoCompleteBoxSuggestionsListBorderBrush",
        "ToolTipBackground", "ToolTipBorderBrush",
        "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
        "ToggleSwitchStrokeOff", "ToggleSwitchStrokeOffPointerOver",
        "ToggleSwitchKnobFillOn", "ToggleSwitchKnobFillOnPointerOver",
        "ToggleSwitchKnobFillOnPressed", "ToggleSwitchKnobFillOnDisabled",
        "CheckBoxCheckBackgroundStrokeUnchecked", "CheckBoxCheckBackgroundStrokeUncheckedPointerOver",
        "TextSecondaryBrush", "TextTertiaryBrush",
        "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver",
        "TextControlPlaceholderForegroundFocused",
        "QuietMarkBrush", "TabHoverLineBrush", "MeterTrackBrush", "FaultTextBrush",
        "TextFillColorPrimaryBrush", "TextControlForeground", "ButtonForeground", "ComboBoxForeground",
        "ToggleSwitchContentForeground", "CheckBoxForegroundUnchecked", "CheckBoxForegroundChecked",
        "RadioButtonForeground",
        "ScrollBarThumbFill", "ScrollBarThumbFillPointerOver", "ScrollBarThumbFillPressed"
    };

    /// <summary>
    /// Keys overridden under the light variant, registered the same way with ThemeVariant.Light.
    /// The list is shorter than the dark one, so a key missing here is not answered by the light
    /// dictionary and lookups for it go on to other resource providers.
    /// </summary>
    private static readonly string[] LightResourceKeys =
    {
        "RailBrush", "LineBrush", "TextSecondaryBrush", "TextTertiaryBrush",
        "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver",
        "TextControlPlaceholderForegroundFocused",
        "QuietMarkBrush", "TabHoverLineBrush", "MeterTrackBrush", "FaultTextBrush",
        "ToggleSwitchKnobFillOn", "ToggleSwitchKnobFillOnPointerOver",
        "ToggleSwitchKnobFillOnPressed", "ToggleSwitchKnobFillOnDisabled",
        "SurfaceBrush", "SurfaceEdgeBrush",
        "RaisedBrush", "RaisedEdgeBrush", "RaisedHoverBrush", "RaisedHoverEdgeBrush", "PictureEdgeBrush",
        "PageBrush",
        "ButtonBrush", "ButtonEdgeBrush", "ButtonHoverBrush", "ButtonHoverEdgeBrush",
        "ModalBrush", "ModalFooterBrush", "ModalEdgeBrush", "BackdropBrush",
        "LinkBrush", "LinkHoverBrush", "WarningTextBrush", "BannerGroundBrush",
        "FlyoutPresenterBackground", "FlyoutBorderThemeBrush",
        "MenuFlyoutPresenterBackground", "MenuFlyoutPresenterBorderBrush",
        "MenuFlyoutItemBackgroundPointerOver", "MenuFlyoutItemBackgroundPressed",
        "ComboBoxDropDownBackground", "ComboBoxDropDownBorderBrush",
        "ComboBoxItemBackgroundPointerOver", "ComboBoxItemBackgroundPressed",
        "ComboBoxBackground", "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed",
        "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver", "ComboBoxBorderBrushPressed",
        "ComboBoxBackgroundUnfocused", "ComboBoxBackgroundBorderBrushFocused",
        "AutoCompleteBoxSuggestionsListBackground", "AutoCompleteBoxSuggestionsListBorderBrush",
        "ToolTipBackground", "ToolTipBorderBrush",
        "TextFillColorPrimaryBrush",
        "ScrollBarThumbFill", "ScrollBarThumbFillPointerOver", "ScrollBarThumbFillPressed"
    };

    /// <summary>
    /// Keys with one value for both variants; they go straight into the top-level dictionary with
    /// ThemeVariant.Default rather than into a theme dictionary, so switching variants leaves them
    /// unchanged.
    /// </summary>
    private static readonly string[] SharedResourceKeys =
    {
        "AccentPickBrush", "AccentPickHoverBrush", "AccentBandBrush",
        "AccentButtonForeground", "AccentButtonForegroundPointerOver", "AccentButtonForegroundPressed",
        "SliderThumbBackground", "SliderThumbBackgroundPointerOver",
        "SliderThumbBackgroundPressed", "SliderThumbBackgroundDisabled", "SliderThumbRim",
        "ScrollBarTrackFill", "ScrollBarTrackFillPointerOver",
        "ScrollBarBackground", "ScrollBarBackgroundPointerOver"
    };

    /// <summary>
    /// Control types whose deferred resources are keyed by the Type itself, which is the key
    /// Avalonia uses when it looks up a control's default theme.
    /// </summary>
    private static readonly Type[] ThemedControlTypes =
    {
        typeof(ToggleSwitch), typeof(ComboBox), typeof(ComboBoxItem)
    };

    /// <summary>
    /// Runs before OnFrameworkInitializationCompleted, so every resource and style exists before
    /// any window is built.
    /// </summary>
    public override void Initialize()
    {
        LoadTheme();
    }

    /// <summary>
    /// Called once the framework is ready; the window must be created here, after Initialize has
    /// loaded the theme.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window; under any other lifetime no window
        // is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new Views.MainWindow();
        }

        // The base call comes after MainWindow is assigned, so the lifetime has a window to show
        // when it proceeds.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Everything is added in one pass: theme dictionaries, shared resources, type-keyed resources,
    /// then styles. The styles come after FluentTheme, and Avalonia gives later styles precedence
    /// over earlier ones with the same priority. Moving a rule earlier can therefore let a theme or
    /// earlier rule override it.
    /// </summary>
    private void LoadTheme()
    {
        // Default follows the platform or parent theme, so the Dark or Light theme dictionary is
        // chosen at runtime rather than fixed here.
        RequestedThemeVariant = ThemeVariant.Default;

        var resources = new ResourceDictionary();

        var dark = new ResourceDictionary();
        ((IThemeVariantProvider)dark).Key = ThemeVariant.Dark;
        AddDeferredResources(dark, ThemeVariant.Dark, DarkResourceKeys);
        // Plain numbers are added directly, not deferred; links rest at 0.85 opacity in dark and
        // full opacity in light, and the link hover rule raises them to 1.
        dark.Add("LinkRestOpacity", 0.85);
        dark.Add("CaptionFadedOpacity", 0.5);
        resources.ThemeDictionaries.Add(ThemeVariant.Dark, dark);

        var light = new ResourceDictionary();
        ((IThemeVariantProvider)light).Key = ThemeVariant.Light;
        // Same pattern as the dark dictionary, over the light key list.
        AddDeferredResources(light, ThemeVariant.Light, LightResourceKeys);
        light.Add("LinkRestOpacity", 1d);
        light.Add("CaptionFadedOpacity", 0.66);
        resources.ThemeDictionaries.Add(ThemeVariant.Light, light);

        // The seven accent colors are one base shade with three lighter and three darker steps
        // under fixed keys. They are defined in the application's own resources, which are
        // searched before the theme's.
        resources.Add("SystemAccentColor", Color.FromUInt32(0xFFFF6000));
        resources.Add("SystemAccentColorLight1", Color.FromUInt32(0xFFFF7624));
        resources.Add("SystemAccentColorLight2", Color.FromUInt32(0xFFFF9555));
        resources.Add("SystemAccentColorLight3", Color.FromUInt32(0xFFFFB589));
        resources.Add("SystemAccentColorDark1", Color.FromUInt32(0xFFDF5400));
        resources.Add("SystemAccentColorDark2", Color.FromUInt32(0xFFB84500));
        resources.Add("SystemAccentColorDark3", Color.FromUInt32(0xFF8F3600));
        // Shared keys go on the top-level dictionary itself, so one deferred value serves both
        // variants.
        AddDeferredResources(resources, ThemeVariant.Default, SharedResourceKeys);
        resources.Add("TextControlPlaceholderOpacity", 1d);
        resources.Add("SliderPreContentMargin", new GridLength(16d, GridUnitType.Pixel));
        resources.Add("SliderPostContentMargin", new GridLength(17d, GridUnitType.Pixel));
        resources.Add("SliderTrackThemeHeight", 3d);
        resources.Add("SliderHorizontalThumbWidth", 11d);
        resources.Add("SliderHorizontalThumbHeight", 11d);
        // A radius of 5.5 is half the 11-wide, 11-high thumb set just above, so the thumb draws as
        // a circle; change both together.
        resources.Add("SliderThumbCornerRadius", new CornerRadius(5.5));
        resources.Add("ScrollBarSize", 8d);
        resources.Add("ScrollThumbWidth", 6d);
        resources.Add("OverlayCornerRadius", new CornerRadius(8d));
        resources.Add("ComboBoxDropdownBorderPadding", new Thickness(0d, 4d, 0d, 4d));
        resources.Add("ComboBoxDropdownContentMargin", new Thickness(0d));
        resources.Add("MenuFlyoutPresenterThemePadding", new Thickness(0d, 4d, 0d, 4d));
        // Track, knob and knob-on sizes are plain numbers; the knob grows from 10 to 12 when on
        // and stays inside the 18-high track.
        resources.Add("SwitchTrackWidth", 36d);
        resources.Add("SwitchTrackHeight", 18d);
        resources.Add("SwitchKnobSize", 10d);
        resources.Add("SwitchKnobSizeOn", 12d);
        // foreach gives each iteration a fresh controlType variable, so every deferred factory
        // captures its own type rather than the last one.
        foreach (var controlType in ThemedControlTypes)
        {
            resources.AddDeferred(controlType, _ => BuildThemeResource(ThemeVariant.Default, controlType));
        }

        // The dictionary is assigned only once it is complete, so nothing sees a half-filled
        // Resources.
        Resources = resources;

        // Added before every custom rule so that all rules below override the theme's setters for
        // the same properties.
        Styles.Add(new FluentTheme());

        // Disabled inputs keep their normal surfaces
        Styles.Add(Rule(Of<NumericUpDown>().Class(":disabled").Template().OfType<ButtonSpinner>(),
            Dynamic(TemplatedControl.BorderBrushProperty, "TextControlBorderBrushDisabled"),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent)));
        // With the spinner's own background cleared, its repeat buttons are made transparent as
        // well, so a disabled NumericUpDown shows no button surfaces.
        Styles.Add(Rule(Of<ButtonSpinner>().Class(":disabled").Template().OfType<RepeatButton>(),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Set(TemplatedControl.BorderBrushProperty, Brushes.Transparent)));
        Styles.Add(Rule(Of<NumericUpDown>().Class(":disabled").Template().OfType<TextBox>().Template().OfType<Border>().Name("PART_BorderElement"),
            Set(Border.BorderBrushProperty, Brushes.Transparent)));
        Styles.Add(Rule(Of<ButtonSpinner>().Class(":disabled").Template().OfType<RepeatButton>().Template().OfType<ContentPresenter>(),
            Set(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        // Covers a disabled repeat button inside an enabled spinner, which the parent-level
        // :disabled rules above do not match.
        Styles.Add(Rule(Of<ButtonSpinner>().Template().OfType<RepeatButton>().Class(":disabled"),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(Rule(Of<ButtonSpinner>().Template().OfType<RepeatButton>().Class(":disabled").Template().OfType<ContentPresenter>(),
            Set(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        // Clears the disabled fill of ComboBox and TextBox borders, leaving their normal surface
        // showing through.
        Styles.Add(Rule(Of<ComboBox>().Class(":disabled").Template().OfType<Border>().Name("Background"),
            Set(Border.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(Rule(Of<TextBox>().Class(":disabled").Template().OfType<Border>().Name("PART_BorderElement"),
            Set(Border.BackgroundProperty, Brushes.Transparent)));

        // Sliders
        Styles.Add(Rule(Of<Slider>().Class(":disabled").Template().OfType<RepeatButton>().Name("PART_DecreaseButton"),
            Dynamic(TemplatedControl.BackgroundProperty, "SliderTrackValueFill")));
        // Disabled sliders keep the normal value and track fills and the normal thumb background
        // instead of the theme's disabled brushes.
        Styles.Add(Rule(Of<Slider>().Class(":disabled").Template().OfType<RepeatButton>().Name("PART_IncreaseButton"),
            Dynamic(TemplatedControl.BackgroundProperty, "SliderTrackFill")));
        Styles.Add(Rule(Of<Slider>().Class(":disabled").Template().OfType<Thumb>().Name("thumb"),
            Dynamic(TemplatedControl.BackgroundProperty, "SliderThumbBackground")));
        // Horizontal slider thumbs get a 1-wide rim from the shared SliderThumbRim key.
        Styles.Add(Rule(Of<Slider>().Class(":horizontal").Template().OfType<Thumb>().Name("thumb"),
            Dynamic(TemplatedControl.BorderBrushProperty, "SliderThumbRim"),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d))));
        // Each track half extends 5 under the thumb: the decrease part by a negative right margin,
        // the increase part by a negative left margin. With the thumb 11 wide, both ends stay
        // hidden beneath it and no gap shows beside the round thumb.
        Styles.Add(Rule(Of<Slider>().Class(":horizontal").Template().OfType<RepeatButton>().Name("PART_DecreaseButton").Template().OfType<Border>().Name("TrackBackground"),
            Set(Layoutable.MarginProperty, new Thickness(0d, 0d, -5d, 0d))));
        Styles.Add(Rule(Of<Slider>().Class(":horizontal").Template().OfType<RepeatButton>().Name("PART_IncreaseButton").Template().OfType<Border>().Name("TrackBackground"),
            Set(Layoutable.MarginProperty, new Thickness(-5d, 0d, 0d, 0d))));

        // Tab buttons
        Styles.Add(Rule(Selectors.Or(Of<ToggleButton>().Class("kind"), Of<ToggleButton>().Class("addtab")),
            Set(TemplatedControl.PaddingProperty, new Thickness(14d, 10d, 14d, 0d)),
            Set(TemplatedControl.FontSizeProperty, 15d),
            Set(Layoutable.MinWidthProperty, 0d),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
            Dynamic(TemplatedControl.ForegroundProperty, "TextFillColorPrimaryBrush"),
            Set(Visual.OpacityProperty, 0.6),
            Set(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToggleButton>(BuildTabButtonContent))));
        // Tab buttons use an opacity ladder: 0.6 at rest from the rule above, 0.85 on hover, 1
        // when checked, held or a drop target. The checked, drop and held rules come later, so
        // they win over hover when both match.
        Styles.Add(Rule(Selectors.Or(Of<ToggleButton>().Class("kind").Class(":pointerover"), Of<ToggleButton>().Class("addtab").Class(":pointerover")),
            Set(Visual.OpacityProperty, 0.85)));
        // Pressed tabs get no render transform, so they neither move nor scale under the pointer.
        Styles.Add(Rule(Selectors.Or(Of<ToggleButton>().Class("kind").Class(":pressed"), Of<ToggleButton>().Class("addtab").Class(":pressed")),
            Set(Visual.RenderTransformProperty, NoTransform())));
        Styles.Add(Rule(Of<ToggleButton>().Class("kind").Class(":checked"),
            Set(Visual.OpacityProperty, 1d)));
        Styles.Add(Rule(Of<ToggleButton>().Class("addtab").Class("drop"),
            Set(Visual.OpacityProperty, 1d)));
        Styles.Add(Rule(Of<ToggleButton>().Class("kind").Class("held"),
            Set(Visual.OpacityProperty, 1d)));
        // A held tab draws a one-pixel frame on every template Border except the one named Mark.
        // The margin of -1 pushes the frame outward by its own thickness, so the content does not
        // shift by a pixel when the class is added.
        Styles.Add(Rule(Of<ToggleButton>().Class("kind").Class("held").Template().OfType<Border>().Not(x => x.Name("Mark")),
            Dynamic(Border.BackgroundProperty, "PageBrush"),
            Dynamic(Border.BorderBrushProperty, "SurfaceEdgeBrush"),
            Set(Border.BorderThicknessProperty, new Thickness(1d)),
            Set(Layoutable.MarginProperty, new Thickness(-1d)),
            Set(Border.CornerRadiusProperty, new CornerRadius(3d))));
        // An entry toggle stretches across its container while its presenter stays left-aligned,
        // so the whole row is clickable and the text reads from the left.
        Styles.Add(Rule(Of<ToggleButton>().Class("entry"),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)));
        Styles.Add(Rule(Of<ToggleButton>().Class("entry").Template().OfType<ContentPresenter>(),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)));

        // Add-row buttons
        Styles.Add(Rule(Of<Button>().Class("addrow"),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Dynamic(TemplatedControl.BorderBrushProperty, "RaisedEdgeBrush"),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(3d)),
            Set(TemplatedControl.PaddingProperty, new Thickness(8d, 10d, 8d, 10d)),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)));
        // Add-row buttons sit transparent with a raised edge from the rule above; hover and press
        // paint the presenter with the raised brushes rather than the shared button hover brushes.
        Styles.Add(Rule(Of<Button>().Class("addrow").Class(":pointerover").Template().OfType<ContentPresenter>(),
            Dynamic(ContentPresenter.BackgroundProperty, "RaisedBrush"),
            Dynamic(ContentPresenter.BorderBrushProperty, "RaisedHoverEdgeBrush")));
        Styles.Add(Rule(Of<Button>().Class("addrow").Class(":pressed").Template().OfType<ContentPresenter>(),
            Dynamic(ContentPresenter.BackgroundProperty, "RaisedHoverBrush")));
        // A pressed add-row button keeps its shape; the general pressed rule further down repeats
        // this for all buttons.
        Styles.Add(Rule(Of<Button>().Class("addrow").Class(":pressed"),
            Set(Visual.RenderTransformProperty, NoTransform())));

        // Buttons and menus
        Styles.Add(Rule(Of<Button>().Not(x => x.Class("accent")),
            Dynamic(TemplatedControl.BackgroundProperty, "ButtonBrush"),
            Dynamic(TemplatedControl.BorderBrushProperty, "ButtonEdgeBrush"),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(3d))));
        // Padding applies to every Button, accent ones included, while the surface rule above
        // skips class accent so those keep the theme's accent fill.
        Styles.Add(Rule(Of<Button>(),
            Set(TemplatedControl.PaddingProperty, new Thickness(11d, 6d, 11d, 6d))));
        Styles.Add(Rule(Of<MenuItem>(),
            Set(TemplatedControl.PaddingProperty, new Thickness(11d, 6d, 11d, 6d)),
            Set(Layoutable.MarginProperty, new Thickness(4d, 0d, 4d, 0d)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(3d))));
        // Listed menu items take less left padding and do not clip, so content may reach past
        // their bounds.
        Styles.Add(Rule(Of<MenuItem>().Class("listed"),
            Set(TemplatedControl.PaddingProperty, new Thickness(8d, 6d, 11d, 6d)),
            Set(Visual.ClipToBoundsProperty, false)));
        // A chosen menu item shows the button brush on its root, and the button edge brush when
        // hovered; the hover rule comes second so it wins.
        Styles.Add(Rule(Of<MenuItem>().Class("chosen").Template().OfType<Border>().Name("PART_LayoutRoot"),
            Dynamic(Border.BackgroundProperty, "ButtonBrush")));
        Styles.Add(Rule(Of<MenuItem>().Class("chosen").Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"),
            Dynamic(Border.BackgroundProperty, "ButtonEdgeBrush")));
        // Menus and flyout menus force the arrow cursor, so a cursor set on the control that
        // opened them does not carry over.
        Styles.Add(Rule(Selectors.Or(Of<ContextMenu>(), Of<MenuFlyoutPresenter>()),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))));
        // Items with class moment hide the gesture text and the submenu chevron, leaving only
        // their header.
        Styles.Add(Rule(Selectors.Or(
                Of<MenuItem>().Class("moment").Template().OfType<TextBlock>().Name("PART_InputGestureText"),
                Of<MenuItem>().Class("moment").Template().OfType<Avalonia.Controls.Shapes.Path>().Name("PART_ChevronPath")),
            Set(Visual.IsVisibleProperty, false)));
        // Off items fade to 0.45 opacity, and the rule after the separator one removes their hover
        // highlight so they do not look clickable.
        Styles.Add(Rule(Of<MenuItem>().Class("off"),
            Set(Visual.OpacityProperty, 0.45)));
        Styles.Add(Rule(Of<Separator>(),
            Dynamic(TemplatedControl.BackgroundProperty, "MenuFlyoutPresenterBorderBrush")));
        Styles.Add(Rule(Of<MenuItem>().Class("off").Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"),
            Set(Border.BackgroundProperty, Brushes.Transparent)));

        // Text sizes and weights
        Styles.Add(Rule(Selectors.Or(
                Of<Button>(), Of<ComboBox>(), Of<ComboBoxItem>(), Of<TextBox>(), Of<NumericUpDown>(),
                Of<CheckBox>(), Of<RadioButton>(), Of<ToggleSwitch>(), Of<ListBoxItem>()),
            Set(TemplatedControl.FontSizeProperty, 13d)));
        // Text controls share 13 as their font size. Scroll viewers marked beside keep their bars
        // visible instead of auto-hiding.
        Styles.Add(Rule(Of<ScrollViewer>().Class("beside"),
            Set(ScrollViewer.AllowAutoHideProperty, false)));
        Styles.Add(Rule(Of<TextBlock>(),
            Set(TextBlock.FontWeightProperty, FontWeight.Normal)));
        // All listed controls and every TextBlock are forced to normal weight, overriding any
        // heavier weight from the theme.
        Styles.Add(Rule(Selectors.Or(
                Of<Button>(), Of<ComboBox>(), Of<ComboBoxItem>(), Of<TextBox>(), Of<NumericUpDown>(),
                Of<CheckBox>(), Of<RadioButton>(), Of<ToggleSwitch>(), Of<ListBoxItem>(), Of<MenuItem>()),
            Set(TemplatedControl.FontWeightProperty, FontWeight.Normal)));

        // Combo boxes, text boxes and list items
        Styles.Add(Rule(Of<ComboBox>(),
            Set(TemplatedControl.PaddingProperty, new Thickness(12d, 6d, 0d, 6d))));
        // The selected content is any element inside the presenter, so Descendant reaches
        // TextBlocks at any depth; long selections and the placeholder end in an ellipsis instead
        // of overflowing.
        Styles.Add(Rule(Of<ComboBox>().Template().OfType<ContentControl>().Name("ContentPresenter").Descendant().OfType<TextBlock>(),
            Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)));
        Styles.Add(Rule(Of<ComboBox>().Template().OfType<TextBlock>().Name("PlaceholderTextBlock"),
            Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)));
        // Text boxes and numeric inputs center their text vertically; numeric inputs use one less
        // vertical padding than text boxes.
        Styles.Add(Rule(Of<TextBox>(),
            Set(TemplatedControl.PaddingProperty, new Thickness(10d, 6d, 6d, 6d)),
            Set(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(Rule(Of<NumericUpDown>(),
            Set(TemplatedControl.PaddingProperty, new Thickness(10d, 5d, 6d, 5d)),
            Set(NumericUpDown.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(Rule(Of<ComboBoxItem>(),
            Set(TemplatedControl.PaddingProperty, new Thickness(8d, 6d, 12d, 6d)),
            Set(Layoutable.MarginProperty, new Thickness(4d, 0d, 4d, 0d)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(3d))));
        // Only in combo boxes without class plain, the selected item shows the template border
        // named Bar and a button-brush background. The hover variant is added last, so hovering a
        // selected item wins.
        Styles.Add(Rule(Of<ComboBox>().Not(x => x.Class("plain")).Descendant().OfType<ComboBoxItem>().Class(":selected").Template().OfType<Border>().Name("Bar"),
            Set(Visual.IsVisibleProperty, true)));
        Styles.Add(Rule(Of<ComboBox>().Not(x => x.Class("plain")).Descendant().OfType<ComboBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
            Dynamic(ContentPresenter.BackgroundProperty, "ButtonBrush")));
        Styles.Add(Rule(Of<ComboBox>().Not(x => x.Class("plain")).Descendant().OfType<ComboBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>(),
            Dynamic(ContentPresenter.BackgroundProperty, "ButtonEdgeBrush")));
        // List items get a larger touch target than combo items.
        Styles.Add(Rule(Of<ListBoxItem>(),
            Set(TemplatedControl.PaddingProperty, new Thickness(12d, 10d, 12d, 10d))));

        // Button states
        Styles.Add(Rule(Of<Button>().Not(x => x.Class("accent")).Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            Dynamic(ContentPresenter.BackgroundProperty, "ButtonHoverBrush"),
            Dynamic(ContentPresenter.BorderBrushProperty, "ButtonHoverEdgeBrush")));
        // Hover and press share one pair of brushes for non-accent buttons, so pressing shows no
        // further change beyond the hover look.
        Styles.Add(Rule(Of<Button>().Not(x => x.Class("accent")).Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            Dynamic(ContentPresenter.BackgroundProperty, "ButtonHoverBrush"),
            Dynamic(ContentPresenter.BorderBrushProperty, "ButtonHoverEdgeBrush")));
        // Chevron buttons with class reelchevron stay transparent on hover and press; this rule
        // comes after the general hover and press rules, so it wins for them.
        Styles.Add(Rule(Selectors.Or(
                Of<Button>().Class("reelchevron").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Of<Button>().Class("reelchevron").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")),
            Set(ContentPresenter.BackgroundProperty, Brushes.Transparent),
            Set(ContentPresenter.BorderBrushProperty, Brushes.Transparent)));
        // Buttons, toggles and repeat buttons all drop any pressed-state render transform, so
        // nothing shrinks or moves on click.
        Styles.Add(Rule(Selectors.Or(
                Of<Button>().Class(":pressed"),
                Of<ToggleButton>().Class(":pressed"),
                Of<RepeatButton>().Class(":pressed")),
            Set(Visual.RenderTransformProperty, NoTransform())));
        // Pressed list items use the theme's list highlight keys; the selected-and-pressed rule
        // comes second so it wins when both hold.
        Styles.Add(Rule(Of<ListBoxItem>().Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            Dynamic(ContentPresenter.BackgroundProperty, "SystemControlHighlightListLowBrush")));
        Styles.Add(Rule(Of<ListBoxItem>().Class(":selected").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            Dynamic(ContentPresenter.BackgroundProperty, "SystemControlHighlightListAccentMediumBrush")));
        // onvideo buttons and combo boxes use fixed brushes instead of resource keys, so their
        // hover and press look is the same in both variants.
        Styles.Add(Rule(Selectors.Or(
                Of<Button>().Class("onvideo").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Of<Button>().Class("onvideo").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")),
            Set(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xF02E2E2E)),
            Set(ContentPresenter.BorderBrushProperty, new ImmutableSolidColorBrush(0x8CFFFFFF))));
        Styles.Add(Rule(Selectors.Or(
                Of<ComboBox>().Class("onvideo").Class(":pointerover").Template().OfType<Border>().Name("Background"),
                Of<ComboBox>().Class("onvideo").Class(":pressed").Template().OfType<Border>().Name("Background")),
            Set(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xF02E2E2E)),
            Set(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x8CFFFFFF))));
        // Disabled non-accent buttons keep their normal surface brushes instead of the theme's
        // disabled ones.
        Styles.Add(Rule(Of<Button>().Not(x => x.Class("accent")).Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            Dynamic(ContentPresenter.BackgroundProperty, "ButtonBrush"),
            Dynamic(ContentPresenter.BorderBrushProperty, "ButtonEdgeBrush")));

        // Window caption buttons
        Styles.Add(Rule(Of<Button>().Class("caption").Class(":pointerover").Template().OfType<ContentPresenter>(),
            Dynamic(ContentPresenter.BackgroundProperty, "ButtonHoverBrush"),
            Set(ContentPresenter.BorderBrushProperty, Brushes.Transparent)));
        // Caption buttons hover and press with the button hover brush and no border. The close
        // button rules come after these, so they replace the background and add a fixed
        // foreground.
        Styles.Add(Rule(Of<Button>().Class("caption").Class(":pressed").Template().OfType<ContentPresenter>(),
            Dynamic(ContentPresenter.BackgroundProperty, "ButtonHoverBrush"),
            Set(ContentPresenter.BorderBrushProperty, Brushes.Transparent)));
        Styles.Add(Rule(Of<Button>().Class("caption").Class("close").Class(":pointerover").Template().OfType<ContentPresenter>(),
            Set(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFC42B1C)),
            Set(TextElement.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))));
        Styles.Add(Rule(Of<Button>().Class("caption").Class("close").Class(":pressed").Template().OfType<ContentPresenter>(),
            Set(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xE6C42B1C)),
            Set(TextElement.ForegroundProperty, new ImmutableSolidColorBrush(0xB3FFFFFF))));
        // Compact caption buttons size only their presenter at 26 by 26 and center it, so the
        // highlight is a small square however large the button is.
        Styles.Add(Rule(Of<Button>().Class("caption").Class("compact").Template().OfType<ContentPresenter>(),
            Set(Layoutable.WidthProperty, 26d),
            Set(Layoutable.HeightProperty, 26d),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Chips, bare, accent and link buttons
        Styles.Add(Rule(Of<Button>().Class("chip"),
            Dynamic(TemplatedControl.BackgroundProperty, "ButtonBrush"),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d))));
        // Chips fill with the button brush and drop the border; because this rule comes after the
        // general button rule, its zero thickness wins over the 1 set there.
        Styles.Add(Rule(Of<Button>().Class("chip").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            Dynamic(ContentPresenter.BackgroundProperty, "ButtonHoverBrush")));
        // Bare buttons show no surface until hovered or pressed, both of which use the hover
        // brush.
        Styles.Add(Rule(Of<Button>().Class("bare"),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d))));
        Styles.Add(Rule(Of<Button>().Class("bare").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            Dynamic(ContentPresenter.BackgroundProperty, "ButtonHoverBrush")));
        Styles.Add(Rule(Of<Button>().Class("bare").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            Dynamic(ContentPresenter.BackgroundProperty, "ButtonHoverBrush")));
        // Accent buttons keep the 3 radius used elsewhere, since they are excluded from the
        // general surface rule.
        Styles.Add(Rule(Of<Button>().Class("accent"),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(3d))));
        // Link buttons have no surface. Their resting opacity is read from LinkRestOpacity, so it
        // differs by variant, and hover sets it to 1.
        Styles.Add(Rule(Of<Button>().Class("link"),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
            Dynamic(TemplatedControl.ForegroundProperty, "LinkBrush"),
            Dynamic(Visual.OpacityProperty, "LinkRestOpacity")));
        Styles.Add(Rule(Of<Button>().Class("link").Class(":pointerover"),
            Set(Visual.OpacityProperty, 1d)));
        // Hover and press clear the presenter's surface and border that the button state rules
        // would add, and switch the text to the link hover brush.
        Styles.Add(Rule(Of<Button>().Class("link").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            Set(ContentPresenter.BackgroundProperty, Brushes.Transparent),
            Set(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
            Dynamic(TextElement.ForegroundProperty, "LinkHoverBrush")));
        Styles.Add(Rule(Of<Button>().Class("link").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            Set(ContentPresenter.BackgroundProperty, Brushes.Transparent),
            Set(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
            Dynamic(TextElement.ForegroundProperty, "LinkHoverBrush")));

        // Scroll bars
        Styles.Add(Rule(Selectors.Or(
                Of<ScrollBar>().Template().OfType<RepeatButton>().Name("PART_LineUpButton"),
                Of<ScrollBar>().Template().OfType<RepeatButton>().Name("PART_LineDownButton")),
            Set(Visual.IsVisibleProperty, false)));
        // The track rectangle is made fully transparent rather than hidden, so it keeps its place
        // in the layout. The line buttons above are hidden outright.
        Styles.Add(Rule(Of<ScrollBar>().Template().OfType<Rectangle>().Name("TrackRect"),
            Set(Visual.OpacityProperty, 0d)));
        // Thumbs are rounded and filled from ScrollBarThumbFill. Their thickness comes from
        // ScrollThumbWidth, 6 inside a ScrollBarSize of 8, and their length is at least 24 so
        // short thumbs stay grabbable.
        Styles.Add(Rule(Of<ScrollBar>().Template().OfType<Thumb>(),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(3d)),
            Dynamic(TemplatedControl.BackgroundProperty, "ScrollBarThumbFill")));
        // Layout rounding keeps the 6-wide thumb on whole pixels, and the render transform is
        // cleared so no scaling applies to it.
        Styles.Add(Rule(Of<ScrollBar>().Class(":vertical").Template().OfType<Thumb>(),
            Dynamic(Layoutable.WidthProperty, "ScrollThumbWidth"),
            Set(Layoutable.MinHeightProperty, 24d),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            Set(Layoutable.UseLayoutRoundingProperty, true),
            Set(Visual.RenderTransformProperty, NoTransform())));
        Styles.Add(Rule(Of<ScrollBar>().Class(":horizontal").Template().OfType<Thumb>(),
            Dynamic(Layoutable.HeightProperty, "ScrollThumbWidth"),
            Set(Layoutable.MinWidthProperty, 24d),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            Set(Layoutable.UseLayoutRoundingProperty, true),
            Set(Visual.RenderTransformProperty, NoTransform())));
        // The gutter, rows and pane classes widen the vertical bar to 12 and inset it from the
        // top, and for pane also from the bottom. The rows foot rule comes after the rows rule, so
        // its bottom margin of 8 replaces the zero one.
        Styles.Add(Rule(Of<ScrollViewer>().Class("gutter").Template().OfType<ScrollBar>().Class(":vertical"),
            Set(Layoutable.WidthProperty, 12d),
            Set(Layoutable.MinWidthProperty, 12d),
            Set(Layoutable.MarginProperty, new Thickness(0d, 8d, 0d, 0d))));
        Styles.Add(Rule(Of<ScrollViewer>().Class("rows").Template().OfType<ScrollBar>().Class(":vertical"),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            Set(Layoutable.WidthProperty, 12d),
            Set(Layoutable.MinWidthProperty, 12d),
            Set(Layoutable.MarginProperty, new Thickness(0d, 12d, 0d, 0d))));
        Styles.Add(Rule(Of<ScrollViewer>().Class("rows").Class("foot").Template().OfType<ScrollBar>().Class(":vertical"),
            Set(Layoutable.MarginProperty, new Thickness(0d, 12d, 0d, 8d))));
        Styles.Add(Rule(Of<ScrollViewer>().Class("pane").Template().OfType<ScrollBar>().Class(":vertical"),
            Set(Layoutable.WidthProperty, 12d),
            Set(Layoutable.MinWidthProperty, 12d),
            Set(Layoutable.MarginProperty, new Thickness(0d, 12d, 0d, 12d))));
        // A card viewer reaches 20 past its right edge and pads the same 20 back, so content keeps
        // its place while the 20-wide vertical bar sits in the extra strip beside it.
        Styles.Add(Rule(Of<ScrollViewer>().Class("card"),
            Set(Layoutable.MarginProperty, new Thickness(0d, 0d, -20d, 0d)),
            Set(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 20d, 0d))));
        Styles.Add(Rule(Of<ScrollViewer>().Class("card").Template().OfType<ScrollBar>().Class(":vertical"),
            Set(Layoutable.WidthProperty, 20d),
            Set(Layoutable.MinWidthProperty, 20d)));
    }

    /// <summary>
    /// Registers each key as deferred, so BuildThemeResource(variant, key) runs only when that key
    /// is first requested. Each closure captures the variant and its own foreach key; an empty
    /// array adds nothing.
    /// </summary>
    private void AddDeferredResources(ResourceDictionary dictionary, ThemeVariant variant, string[] keys)
    {
        foreach (var key in keys)
        {
            dictionary.AddDeferred(key, _ => BuildThemeResource(variant, key));
        }
    }

    /// <summary>
    /// Passing null as the previous selector makes the type match the start of the chain; Template,
    /// Class, Name and Descendant calls then extend it.
    /// </summary>
    private static Selector Of<T>() where T : StyledElement => Selectors.OfType<T>(null);

    /// <summary>
    /// Setters are added in the order given, and the rule is returned without being added anywhere;
    /// the caller adds it to Styles.
    /// </summary>
    private static Style Rule(Selector selector, params SetterBase[] setters)
    {
        var style = new Style { Selector = selector };
        foreach (var setter in setters)
        {
            style.Setters.Add(setter);
        }

        return style;
    }

    /// <summary>
    /// The value is stored as given, so one brush or thickness object is used by every control the
    /// rule matches.
    /// </summary>
    private static Setter Set(AvaloniaProperty property, object? value) => new(property, value);

    /// <summary>
    /// The value is a dynamic resource reference looked up by key from the styled control's
    /// resource scope at runtime. Keys held in the theme dictionaries therefore change value when
    /// the active variant changes.
    /// </summary>
    private static Setter Dynamic(AvaloniaProperty property, string key) =>
        new(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Parsing "none" yields a transform with no operations, which the pressed-state rules use to
    /// cancel any pressed transform.
    /// </summary>
    private static ITransform NoTransform() => TransformOperations.Parse("none");
}
