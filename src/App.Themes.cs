using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Garmeza.Gui.Views;

namespace Garmeza.Gui;

/// <summary>The theme pieces <see cref="LoadTheme"/> asks for: the colours of its keys and the control themes it replaces.</summary>
public partial class App
{
    /// <summary>The brush of one of the dark, light or shared keys, for its variant.</summary>
    private static object? BuildThemeResource(ThemeVariant variant, string key) => Palette.Build(variant, key);

    /// <summary>
    /// The program's own theme of a control, built on Fluent's: the switch and the selector get the
    /// templates in App.ToggleSwitch.cs and App.ComboBox.cs (the parts keep Fluent's names, so Fluent's state rules still
    /// reach them), and the selector's items get theirs whole.
    /// </summary>
    private object? BuildThemeResource(ThemeVariant variant, Type controlType)
    {
        if (controlType == typeof(ComboBoxItem)) return StyleBuilders.BuildComboBoxItemTheme();

        // Fluent's own theme, asked of Fluent itself: the application's lookup would land on this
        // very entry.
        var fluent = Styles.OfType<FluentTheme>().FirstOrDefault() is { } theme
                     && theme.TryGetResource(controlType, variant, out var found) ? found as ControlTheme : null;
        var built = new ControlTheme(controlType) { BasedOn = fluent };
        if (controlType == typeof(ComboBox))
            built.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ComboBox>(BuildComboBoxTemplate)));
        else if (controlType == typeof(ToggleSwitch))
            built.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToggleSwitch>(BuildToggleSwitchTemplate)));
        return built;
    }

    /// <summary>
    /// The switch's tree from its decompiled template. It names its parts in a scope of its own;
    /// they are named again in the template's scope, where the switch looks them up.
    /// </summary>
    private static Control BuildToggleSwitchTemplate(ToggleSwitch owner, INameScope scope)
    {
        var root = (Control)ToggleSwitchTree.Build(null!);
        foreach (var part in new ILogical[] { root }.Concat(root.GetLogicalDescendants()).OfType<StyledElement>())
        {
            if (!string.IsNullOrEmpty(part.Name)) scope.Register(part.Name, part);
        }
        return root;
    }

    /// <summary>A tab's face: its content with the mark under it.</summary>
    private static Control BuildTabButtonContent(ToggleButton button, INameScope scope)
        => StyleBuilders.BuildMarkedItemTemplate(button, scope);

    /// <summary>The editable selector's text box draws no frame of its own when focused: the selector's frame shows through.</summary>
    private static object? BuildEditableTextBoxFocusedBackground(IServiceProvider? _) => StyleBuilders.CreateTransparentBrush();

    /// <summary>Nor when the pointer is over it.</summary>
    private static object? BuildEditableTextBoxPointerOverBackground(IServiceProvider? _) => StyleBuilders.CreateTransparentBrush();
}
