/*
 * Builds, in code rather than markup, the control theme and templates for combo-box items and a
 * second template for content items with a mark under them. BuildComboBoxItemTheme sets the item's
 * defaults, plugs in BuildComboBoxItemTemplate as its template, and adds nested styles that
 * recolour the template's presenter for pointer-over, pressed and disabled states. Colours and
 * padding come from dynamic resources, so they follow resource and theme changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Garmeza.Gui;

public partial class App
{
    private static partial class StyleBuilders
    {
        /// <summary>
        /// Fully transparent white is used rather than no brush because in Avalonia a null
        /// background leaves empty areas out of hit testing, while a transparent one still receives
        /// pointer input.
        /// </summary>
        public static IBrush CreateTransparentBrush()
        {
            return new ImmutableSolidColorBrush(Color.FromArgb(0, 255, 255, 255));
        }

        public static ControlTheme BuildComboBoxItemTheme()
        {
            var theme = new ControlTheme(typeof(ComboBoxItem));
            // Dynamic resources are resolved against the item's resource tree when applied, so a
            // missing key leaves the property unset instead of throwing here.
            theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ComboBoxItemForeground")));
            theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, CreateTransparentBrush()));
            theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new DynamicResourceExtension("ComboBoxItemThemePadding")));
            theme.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            theme.Setters.Add(new Setter(Visual.ClipToBoundsProperty, false));
            // FuncControlTemplate calls BuildComboBoxItemTemplate once per item instance, so each
            // item gets its own panel, presenter and bar.
            theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildComboBoxItemTemplate)));

            // Matches the template's ContentPresenter while the item has the pointer-over
            // pseudo-class; its triggered setter outranks the presenter's template binding to the
            // item's transparent Background.
            var pointerOverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<ContentPresenter>());
            pointerOverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ComboBoxItemBackgroundPointerOver")));
            theme.Children.Add(pointerOverStyle);

            var pressedStyle = new Style(x => x.Nesting().Class(":pressed").Template().OfType<ContentPresenter>());
            pressedStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ComboBoxItemBackgroundPressed")));
            theme.Children.Add(pressedStyle);

            // Disabled changes only the foreground; the background keeps whatever the other states
            // give it.
            var disabledStyle = new Style(x => x.Nesting().Class(":disabled").Template().OfType<ContentPresenter>());
            disabledStyle.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("ComboBoxItemForegroundDisabled")));
            theme.Children.Add(disabledStyle);

            return theme;
        }

        /// <summary>
        /// Panel stacks children on top of each other, so the bar overlays the presenter's left
        /// edge instead of taking its own column.
        /// </summary>
        public static Control BuildComboBoxItemTemplate(TemplatedControl parent, INameScope scope)
        {
            var root = new Panel();

            var presenter = new ContentPresenter();
            root.Children.Add(presenter);
            // The PART_ContentPresenter name is how a ContentControl recognises the presenter that
            // hosts its content; registering it in the scope also makes it findable by name.
            presenter.Name = "PART_ContentPresenter";
            scope.Register("PART_ContentPresenter", presenter);
            // Each template binding forwards one item property, so setters on the item restyle the
            // presenter.
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            presenter.Bind(ContentPresenter.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            presenter.Bind(ContentPresenter.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            presenter.Bind(ContentPresenter.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            // A thin accent strip: 3 wide, right corners rounded by 2, pulled 4 left of the panel
            // edge by the negative margin and inset 1 at top and bottom.
            var bar = new Border();
            root.Children.Add(bar);
            bar.Name = "Bar";
            scope.Register("Bar", bar);
            // Values go in at Template priority, so local values set on the part take precedence
            // over them.
            bar.SetValue(Layoutable.WidthProperty, 3d, BindingPriority.Template);
            bar.SetValue(Border.CornerRadiusProperty, new CornerRadius(0, 2, 2, 0), BindingPriority.Template);
            bar.SetValue(Layoutable.MarginProperty, new Thickness(-4, 1, 0, 1), BindingPriority.Template);
            bar.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
            // Bound through a resource observable so the accent brush updates when the resource
            // changes.
            bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("SystemControlHighlightAccentBrush"), BindingPriority.Template);
            bar.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
            // Starts hidden and not hit-testable, so it never blocks clicks on the item even when
            // shown.
            bar.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);

            return root;
        }

        /// <summary>
        /// The marked template centres its content with a 2-high mark below it inside a padded
        /// Border.
        /// </summary>
        public static Control BuildMarkedItemTemplate(TemplatedControl parent, INameScope scope)
        {
            var root = new Border();
            // Transparent rather than null so the whole padded area takes pointer input.
            root.SetValue(Border.BackgroundProperty, CreateTransparentBrush(), BindingPriority.Template);
            root.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            var panel = new StackPanel();
            root.Child = panel;
            // Centring the StackPanel makes the mark only as wide as the content above it.
            panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);

            var presenter = new ContentPresenter();
            panel.Children.Add(presenter);
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);

            // Registered as Mark so styles and code can find it by name.
            var mark = new Border();
            panel.Children.Add(mark);
            mark.Name = "Mark";
            scope.Register("Mark", mark);
            mark.SetValue(Layoutable.HeightProperty, 2d, BindingPriority.Template);
            mark.SetValue(Border.CornerRadiusProperty, new CornerRadius(1, 1, 1, 1), BindingPriority.Template);
            mark.SetValue(Layoutable.MarginProperty, new Thickness(0, 6, 0, 0), BindingPriority.Template);
            // Even while transparent the mark reserves 8 of height (2 plus the 6 top margin), so
            // giving it a colour does not shift the layout.
            mark.SetValue(Border.BackgroundProperty, CreateTransparentBrush(), BindingPriority.Template);

            return root;
        }
    }
}
