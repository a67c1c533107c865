/*
 * Builds in code the visual tree of an Avalonia ToggleSwitch template. A root grid holds a header
 * presenter above a switch grid, which holds a focus area, the off and on content presenters, two
 * stacked track borders and a canvas carrying the sliding knob panel. Build creates one name scope
 * per call, attaches it to the root, and registers the named parts in it so they can be found
 * through that scope. Fixed values are set at template priority. Colours and sizes follow dynamic
 * theme resources, and content and alignment follow template bindings to the owning control.
 * RowHeight converts margin resources for use as row heights.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Garmeza.Gui;

public partial class App : Application
{
    private partial class ToggleSwitchTree
    {
        /// <summary>
        /// Builds the visual tree of the on/off switch template and returns its root grid. Every
        /// child is added to its parent before being named or bound, and each EndInit runs only
        /// after all of that element's children have closed theirs.
        /// </summary>
        /// <summary>
        /// The margin resources are plain numbers in some themes and grid lengths in others; a row
        /// height takes either.
        /// </summary>
        private static object? RowHeight(object? value) => value is double pixels ? new GridLength(pixels) : value;

        /// <summary>
        /// Each call returns a separate tree with its own elements and its own name scope, so
        /// switches built from this template never share parts.
        /// </summary>
        public static object Build(IServiceProvider param)
        {
            // The scope is created here and attached below, so names registered in it resolve only
            // within this one template instance.
            var nameScope = new NameScope();

            // Sets the element's Name and its scope entry together, so looking the element up
            // through the scope and reading its Name give matching results.
            void Register(StyledElement element, string name)
            {
                element.Name = name;
                nameScope.Register(name, element);
            }

            var root = new Grid();
            root.BeginInit();
            // The scope is attached to the root before any child registers, which makes the root
            // the owner of every name used further down the tree.
            NameScope.SetNameScope(root, nameScope);
            // A template binding tracks the owning control's Background, so whatever background
            // the switch is given fills the whole root grid.
            root.Bind(Panel.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            // The Auto row sizes itself to the header presenter, and the Star row gives all
            // remaining height to the switch grid.
            root.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(0.0, GridUnitType.Auto)),
                new RowDefinition(new GridLength(1.0, GridUnitType.Star))
            };

            var contentPresenter = new ContentPresenter();
            contentPresenter.BeginInit();
            root.Children.Add(contentPresenter);
            Register(contentPresenter, "PART_ContentPresenter");
            // Template priority marks these as values supplied by the template rather than local
            // values set on the element.
            contentPresenter.SetValue(Grid.RowProperty, 0, BindingPriority.Template);
            contentPresenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            // A dynamic resource is looked up again whenever the theme resource it names changes,
            // so the header margin follows theme switches without rebuilding the tree.
            contentPresenter.Bind(Layoutable.MarginProperty, new DynamicResourceExtension("ToggleSwitchTopHeaderMargin"));
            contentPresenter.EndInit();

            var switchGrid = new Grid();
            switchGrid.BeginInit();
            root.Children.Add(switchGrid);
            switchGrid.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
            switchGrid.Bind(Layoutable.MinWidthProperty, new DynamicResourceExtension("ToggleSwitchThemeMinWidth"));
            switchGrid.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
            switchGrid.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);

            // RowHeight converts the resource before it reaches Height. For example, a resource of
            // 6.0 becomes a 6-pixel GridLength, while a value that is already a GridLength passes
            // through unchanged.
            var preContentRow = new RowDefinition();
            // A row definition is not a control, so the resource lookup is anchored at switchGrid.
            preContentRow.Bind(RowDefinition.HeightProperty, switchGrid.GetResourceObservable("ToggleSwitchPreContentMargin", RowHeight));
            switchGrid.RowDefinitions.Add(preContentRow);

            var contentRow = new RowDefinition();
            // The middle Auto row holds the track and knob. The rows above and below it are the
            // themed pre- and post-content margins.
            contentRow.SetValue(RowDefinition.HeightProperty, new GridLength(0.0, GridUnitType.Auto), BindingPriority.Template);
            switchGrid.RowDefinitions.Add(contentRow);

            var postContentRow = new RowDefinition();
            postContentRow.Bind(RowDefinition.HeightProperty, switchGrid.GetResourceObservable("ToggleSwitchPostContentMargin", RowHeight));
            switchGrid.RowDefinitions.Add(postContentRow);

            var switchColumn = new ColumnDefinition();
            switchColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(0.0, GridUnitType.Auto), BindingPriority.Template);
            switchGrid.ColumnDefinitions.Add(switchColumn);

            var spacerColumn = new ColumnDefinition();
            // The spacer is fixed at 12 pixels. Setting MaxWidth to the same 12 stops the column
            // from growing past that width.
            spacerColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(12.0, GridUnitType.Pixel), BindingPriority.Template);
            spacerColumn.SetValue(ColumnDefinition.MaxWidthProperty, 12.0, BindingPriority.Template);
            switchGrid.ColumnDefinitions.Add(spacerColumn);

            var labelColumn = new ColumnDefinition();
            labelColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(0.0, GridUnitType.Auto), BindingPriority.Template);
            switchGrid.ColumnDefinitions.Add(labelColumn);

            var switchAreaGrid = new Grid();
            switchAreaGrid.BeginInit();
            switchGrid.Children.Add(switchAreaGrid);
            Register(switchAreaGrid, "SwitchAreaGrid");
            // Spanning all three rows and all three columns lets this grid sit behind the track,
            // the spacer and the label together. The 5-pixel top and bottom margin insets it
            // slightly from the row edges.
            switchAreaGrid.SetValue(Grid.RowSpanProperty, 3, BindingPriority.Template);
            switchAreaGrid.SetValue(Grid.ColumnSpanProperty, 3, BindingPriority.Template);
            switchAreaGrid.SetValue(Layoutable.MarginProperty, new Thickness(0.0, 5.0, 0.0, 5.0), BindingPriority.Template);
            switchAreaGrid.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("ToggleSwitchContainerBackground"));
            // Marks this grid, rather than the whole control, as the element that shows the
            // template's keyboard focus.
            switchAreaGrid.SetValue(TemplatedControl.IsTemplateFocusTargetProperty, true, BindingPriority.Template);
            switchAreaGrid.EndInit();

            var offContentPresenter = new ContentPresenter();
            offContentPresenter.BeginInit();
            // The off presenter and the on presenter below both sit in column 2 across all three
            // rows, so they occupy the same cell and overlap.
            switchGrid.Children.Add(offContentPresenter);
            Register(offContentPresenter, "PART_OffContentPresenter");
            offContentPresenter.SetValue(Grid.RowSpanProperty, 3, BindingPriority.Template);
            offContentPresenter.SetValue(Grid.ColumnProperty, 2, BindingPriority.Template);
            offContentPresenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            offContentPresenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            offContentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ToggleSwitch.OffContentProperty));
            offContentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ToggleSwitch.OffContentTemplateProperty));
            offContentPresenter.EndInit();

            var onContentPresenter = new ContentPresenter();
            onContentPresenter.BeginInit();
            switchGrid.Children.Add(onContentPresenter);
            Register(onContentPresenter, "PART_OnContentPresenter");
            onContentPresenter.SetValue(Grid.RowSpanProperty, 3, BindingPriority.Template);
            onContentPresenter.SetValue(Grid.ColumnProperty, 2, BindingPriority.Template);
            onContentPresenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            onContentPresenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            onContentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ToggleSwitch.OnContentProperty));
            onContentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ToggleSwitch.OnContentTemplateProperty));
            onContentPresenter.EndInit();

            // OuterBorder draws the track in its off colours. SwitchKnobBounds, added later with
            // the same size and in the same row, is drawn on top of it in the on fill.
            var outerBorder = new Border();
            outerBorder.BeginInit();
            switchGrid.Children.Add(outerBorder);
            Register(outerBorder, "OuterBorder");
            outerBorder.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
            outerBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(3.0, 3.0, 3.0, 3.0), BindingPriority.Template);
            outerBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1.0, 1.0, 1.0, 1.0), BindingPriority.Template);
            outerBorder.Bind(Layoutable.WidthProperty, new DynamicResourceExtension("SwitchTrackWidth"));
            outerBorder.Bind(Layoutable.HeightProperty, new DynamicResourceExtension("SwitchTrackHeight"));
            outerBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ToggleSwitchFillOff"));
            outerBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("ToggleSwitchStrokeOff"));
            outerBorder.EndInit();

            var switchKnobBounds = new Border();
            switchKnobBounds.BeginInit();
            switchGrid.Children.Add(switchKnobBounds);
            Register(switchKnobBounds, "SwitchKnobBounds");
            switchKnobBounds.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
            switchKnobBounds.SetValue(Border.CornerRadiusProperty, new CornerRadius(3.0, 3.0, 3.0, 3.0), BindingPriority.Template);
            switchKnobBounds.Bind(Layoutable.WidthProperty, new DynamicResourceExtension("SwitchTrackWidth"));
            switchKnobBounds.Bind(Layoutable.HeightProperty, new DynamicResourceExtension("SwitchTrackHeight"));
            switchKnobBounds.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ToggleSwitchFillOn"));
            switchKnobBounds.EndInit();

            // The knob grid matches the track size and splits it into a Star column and an Auto
            // column. The spacer in the Auto column is as wide as the track is tall, so the Star
            // column gets the track width minus its height. With a track 40 wide and 20 high, for
            // example, that column is 20 wide.
            var knobGrid = new Grid();
            knobGrid.BeginInit();
            switchGrid.Children.Add(knobGrid);
            knobGrid.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
            knobGrid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            knobGrid.Bind(Layoutable.WidthProperty, new DynamicResourceExtension("SwitchTrackWidth"));
            knobGrid.Bind(Layoutable.HeightProperty, new DynamicResourceExtension("SwitchTrackHeight"));

            var knobSpacer = new Border();
            knobSpacer.BeginInit();
            knobGrid.Children.Add(knobSpacer);
            knobSpacer.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            // The width is bound to the track height, not the track width, so the space the spacer
            // reserves is exactly one knob-panel width.
            knobSpacer.Bind(Layoutable.WidthProperty, new DynamicResourceExtension("SwitchTrackHeight"));
            knobSpacer.EndInit();

            // A Canvas does not stretch or arrange its children by layout. Without canvas offsets,
            // the knob panel stays at the canvas origin, in the Star column.
            var switchKnob = new Canvas();
            switchKnob.BeginInit();
            knobGrid.Children.Add(switchKnob);
            Register(switchKnob, "PART_SwitchKnob");
            switchKnob.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);

            // The knob panel is a square with sides equal to the track height. Both knob borders
            // inside it have fixed sizes, so each is centred in the square and the two overlap.
            var movingKnobs = new Panel();
            movingKnobs.BeginInit();
            switchKnob.Children.Add(movingKnobs);
            Register(movingKnobs, "PART_MovingKnobs");
            movingKnobs.Bind(Layoutable.WidthProperty, new DynamicResourceExtension("SwitchTrackHeight"));
            movingKnobs.Bind(Layoutable.HeightProperty, new DynamicResourceExtension("SwitchTrackHeight"));

            var switchKnobOn = new Border();
            switchKnobOn.BeginInit();
            movingKnobs.Children.Add(switchKnobOn);
            Register(switchKnobOn, "SwitchKnobOn");
            switchKnobOn.SetValue(Border.CornerRadiusProperty, new CornerRadius(2.0, 2.0, 2.0, 2.0), BindingPriority.Template);
            // The on knob is sized by SwitchKnobSizeOn and the off knob by SwitchKnobSize, so the
            // two states can use different knob sizes.
            switchKnobOn.Bind(Layoutable.WidthProperty, new DynamicResourceExtension("SwitchKnobSizeOn"));
            switchKnobOn.Bind(Layoutable.HeightProperty, new DynamicResourceExtension("SwitchKnobSizeOn"));
            switchKnobOn.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ToggleSwitchKnobFillOn"));
            switchKnobOn.EndInit();

            var switchKnobOff = new Border();
            switchKnobOff.BeginInit();
            // Added after the on knob, the off knob is drawn above it where the two overlap.
            movingKnobs.Children.Add(switchKnobOff);
            Register(switchKnobOff, "SwitchKnobOff");
            switchKnobOff.SetValue(Border.CornerRadiusProperty, new CornerRadius(2.0, 2.0, 2.0, 2.0), BindingPriority.Template);
            switchKnobOff.Bind(Layoutable.WidthProperty, new DynamicResourceExtension("SwitchKnobSize"));
            switchKnobOff.Bind(Layoutable.HeightProperty, new DynamicResourceExtension("SwitchKnobSize"));
            switchKnobOff.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ToggleSwitchKnobFillOff"));
            switchKnobOff.EndInit();

            // The EndInit calls run from the innermost open element out to the root, closing each
            // element only after all its children have closed.
            movingKnobs.EndInit();
            switchKnob.EndInit();
            knobGrid.EndInit();
            switchGrid.EndInit();
            root.EndInit();
            // The caller gets the finished root with the name scope already attached.
            return root;
        }
    }
}
