/*
 * Builds the ComboBox control template in code instead of in markup. A DataValidationErrors root
 * wraps a two-column grid: a star column for the selected content and a 32-pixel column for the
 * drop-down glyph. Grid children are added in drawing order, so later parts render above earlier
 * ones. Each named part is registered in the supplied name scope so lookups by name, including the
 * PART_ names, resolve to these instances. Owner properties reach the parts through
 * TemplateBinding, while theme values come from resource observables so they follow resource
 * changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Garmeza.Gui;

public partial class App : Application
{
    /// <summary>
    /// Binds to the resource observable instead of reading the resource once, so the property
    /// updates whenever the lookup of that key changes for this control, for example after a theme
    /// switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Creates a new RelativeSource on each access, so every binding gets its own instance pointing
    /// at the templated ComboBox.
    /// </summary>
    private static RelativeSource TemplatedParentSource => new RelativeSource(RelativeSourceMode.TemplatedParent);

    /// <summary>
    /// Registers each named part in the scope as it is created and returns the root, which the
    /// caller installs as the template's visual tree.
    /// </summary>
    private static Control BuildComboBoxTemplate(ComboBox owner, INameScope scope)
    {
        // The root decorates the whole grid, so validation errors on the ComboBox are shown around
        // the complete control.
        var root = new DataValidationErrors();

        // At 200 pixels wide, column 0 gets 168 pixels and column 1 keeps its fixed 32 for the
        // glyph and overlay.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(32, GridUnitType.Pixel)),
            },
        };
        root.Content = grid;

        // Spans both columns and is added first, so it draws beneath every other part. It also
        // serves as the popup's placement target further down.
        var background = new Border { Name = "Background" };
        grid.Children.Add(background);
        scope.Register("Background", background);
        background.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
        background.SetValue(Grid.ColumnSpanProperty, 2, BindingPriority.Template);
        background.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        background.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        background.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        background.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        // The minimum width comes from the theme, so the control cannot shrink below that width
        // even when its content is narrow.
        BindResource(background, Layoutable.MinWidthProperty, "ComboBoxThemeMinWidth");

        // This second full-width border takes its brushes from the unfocused resources and starts
        // hidden, so nothing shows it here.
        var highlightBackground = new Border { Name = "HighlightBackground" };
        grid.Children.Add(highlightBackground);
        scope.Register("HighlightBackground", highlightBackground);
        highlightBackground.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
        highlightBackground.SetValue(Grid.ColumnSpanProperty, 2, BindingPriority.Template);
        BindResource(highlightBackground, Border.BackgroundProperty, "ComboBoxBackgroundUnfocused");
        BindResource(highlightBackground, Border.BorderBrushProperty, "ComboBoxBackgroundBorderBrushUnfocused");
        highlightBackground.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        highlightBackground.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        highlightBackground.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);

        var placeholder = new TextBlock { Name = "PlaceholderTextBlock" };
        grid.Children.Add(placeholder);
        scope.Register("PlaceholderTextBlock", placeholder);
        placeholder.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
        placeholder.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ComboBox.HorizontalContentAlignmentProperty));
        placeholder.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ComboBox.VerticalContentAlignmentProperty));
        BindResource(placeholder, Visual.OpacityProperty, "TextControlPlaceholderOpacity");
        placeholder.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        placeholder.Bind(TextBlock.TextProperty, new TemplateBinding(ComboBox.PlaceholderTextProperty));
        placeholder.Bind(TextBlock.ForegroundProperty, new TemplateBinding(ComboBox.PlaceholderForegroundProperty));
        // The placeholder appears only when both conditions hold. With no selection and IsEditable
        // false, IsNull yields true, Not yields true, and And yields true, so it is visible. In
        // editable mode it stays hidden because the text box shows its own placeholder.
        placeholder.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("SelectionBoxItem")
                {
                    // A plain Binding would resolve against the DataContext, so the
                    // templated-parent source is needed to read the ComboBox's own properties.
                    RelativeSource = TemplatedParentSource,
                    Converter = ObjectConverters.IsNull,
                },
                new Binding("IsEditable")
                {
                    RelativeSource = TemplatedParentSource,
                    Converter = BoolConverters.Not,
                },
            },
        });

        // Shows the selected item through SelectionBoxItemTemplate. It hides when IsEditable is
        // true, and the text box shows only then, so exactly one of the two is visible at a time.
        var contentPresenter = new ContentControl { Name = "ContentPresenter" };
        grid.Children.Add(contentPresenter);
        scope.Register("ContentPresenter", contentPresenter);
        contentPresenter.Bind(ContentControl.ContentProperty, new TemplateBinding(ComboBox.SelectionBoxItemProperty));
        contentPresenter.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
        contentPresenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        contentPresenter.Bind(ContentControl.HorizontalContentAlignmentProperty, new TemplateBinding(ComboBox.HorizontalContentAlignmentProperty));
        contentPresenter.Bind(ContentControl.ContentTemplateProperty, new TemplateBinding(ComboBox.SelectionBoxItemTemplateProperty));
        contentPresenter.Bind(ContentControl.VerticalContentAlignmentProperty, new TemplateBinding(ComboBox.VerticalContentAlignmentProperty));
        contentPresenter.Bind(Visual.IsVisibleProperty, new TemplateBinding(ComboBox.IsEditableProperty) { Converter = BoolConverters.Not });

        var editableTextBox = new TextBox { Name = "PART_EditableTextBox" };
        grid.Children.Add(editableTextBox);
        scope.Register("PART_EditableTextBox", editableTextBox);
        editableTextBox.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
        editableTextBox.Bind(TemplatedControl.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        editableTextBox.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ComboBox.HorizontalContentAlignmentProperty));
        editableTextBox.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ComboBox.VerticalContentAlignmentProperty));
        editableTextBox.Bind(TemplatedControl.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
        editableTextBox.SetValue(TemplatedControl.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
        // TwoWay lets typed text flow back into ComboBox.Text and programmatic changes to Text
        // flow into the box.
        editableTextBox.Bind(TextBox.TextProperty, new TemplateBinding(ComboBox.TextProperty) { Mode = BindingMode.TwoWay });
        editableTextBox.Bind(TextBox.PlaceholderTextProperty, new TemplateBinding(ComboBox.PlaceholderTextProperty));
        editableTextBox.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);
        editableTextBox.Bind(Visual.IsVisibleProperty, new TemplateBinding(ComboBox.IsEditableProperty));
        // These local resources override the same theme keys only inside this text box. Focus and
        // pointer-over backgrounds therefore come from these entries, and AddDeferred builds each
        // brush on its first lookup.
        var textBoxResources = (ResourceDictionary)editableTextBox.Resources;
        textBoxResources.AddDeferred("TextControlBackgroundFocused", BuildEditableTextBoxFocusedBackground);
        textBoxResources.AddDeferred("TextControlBackgroundPointerOver", BuildEditableTextBoxPointerOverBackground);
        // The zero focused border thickness matches the zero thickness set above, so focusing the
        // box does not draw its own border inside the ComboBox's.
        textBoxResources.Add("TextControlBorderThemeThicknessFocused", new Thickness(0, 0, 0, 0));

        // Fills column 1, 30 pixels wide inside the 32-pixel column. The 0,1,1,1 margin keeps it
        // one pixel inside the outer border on the top, right and bottom. It starts hidden.
        var dropDownOverlay = new Border { Name = "DropDownOverlay" };
        grid.Children.Add(dropDownOverlay);
        scope.Register("DropDownOverlay", dropDownOverlay);
        dropDownOverlay.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        dropDownOverlay.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
        dropDownOverlay.SetValue(Layoutable.MarginProperty, new Thickness(0, 1, 1, 1), BindingPriority.Template);
        dropDownOverlay.SetValue(Layoutable.WidthProperty, 30d, BindingPriority.Template);
        dropDownOverlay.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
        dropDownOverlay.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);

        // The glyph is not hit-test visible, so clicks pass through to the parts beneath. Its
        // 12-pixel width plus 10-pixel right margin uses 22 of the 32 pixels in column 1.
        var dropDownGlyph = new Panel { Name = "DropDownGlyph" };
        grid.Children.Add(dropDownGlyph);
        scope.Register("DropDownGlyph", dropDownGlyph);
        dropDownGlyph.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        dropDownGlyph.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
        dropDownGlyph.SetValue(Layoutable.WidthProperty, 12d, BindingPriority.Template);
        dropDownGlyph.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 10, 0), BindingPriority.Template);
        dropDownGlyph.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
        dropDownGlyph.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);

        // The chevron is centred in the glyph panel and gets no text here.
        var dropDownChevron = new TextBlock { Name = "DropDownChevron" };
        dropDownGlyph.Children.Add(dropDownChevron);
        scope.Register("DropDownChevron", dropDownChevron);
        dropDownChevron.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        dropDownChevron.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        var popup = new Popup { Name = "PART_Popup" };
        grid.Children.Add(popup);
        scope.Register("PART_Popup", popup);
        popup.SetValue(Popup.WindowManagerAddShadowHintProperty, false, BindingPriority.Template);
        // TwoWay keeps IsOpen and IsDropDownOpen in sync. When light dismiss closes the popup,
        // IsDropDownOpen is written back as false.
        popup.Bind(Popup.IsOpenProperty, new TemplateBinding(ComboBox.IsDropDownOpenProperty) { Mode = BindingMode.TwoWay });
        // Binding to the ComboBox's Bounds.Width keeps the drop-down at least as wide as the
        // control as it resizes.
        popup.Bind(Layoutable.MinWidthProperty, new Binding("Bounds.Width") { RelativeSource = TemplatedParentSource });
        popup.Bind(Layoutable.MaxHeightProperty, new TemplateBinding(ComboBox.MaxDropDownHeightProperty));
        // Anchors the popup to the background border, with its left edge aligned to the border's
        // bottom edge and 4 pixels below it.
        popup.SetValue(Popup.PlacementTargetProperty, background, BindingPriority.Template);
        popup.SetValue(Popup.PlacementProperty, PlacementMode.BottomEdgeAlignedLeft, BindingPriority.Template);
        popup.SetValue(Popup.VerticalOffsetProperty, 4d, BindingPriority.Template);
        popup.SetValue(Popup.IsLightDismissEnabledProperty, true, BindingPriority.Template);
        popup.SetValue(Popup.InheritsTransformProperty, true, BindingPriority.Template);

        var popupBorder = new Border { Name = "PopupBorder" };
        popup.Child = popupBorder;
        scope.Register("PopupBorder", popupBorder);
        BindResource(popupBorder, Border.BackgroundProperty, "ComboBoxDropDownBackground");
        BindResource(popupBorder, Border.BorderBrushProperty, "ComboBoxDropDownBorderBrush");
        BindResource(popupBorder, Border.BorderThicknessProperty, "ComboBoxDropdownBorderThickness");
        BindResource(popupBorder, Decorator.PaddingProperty, "ComboBoxDropdownBorderPadding");
        popupBorder.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        BindResource(popupBorder, Border.CornerRadiusProperty, "OverlayCornerRadius");

        // The scroll settings are read from the attached ScrollViewer properties on the ComboBox.
        // Scroll chaining is off, so scrolling past the list's end does not scroll an outer
        // container.
        var scrollViewer = new ScrollViewer();
        popupBorder.Child = scrollViewer;
        scrollViewer.Bind(ScrollViewer.HorizontalScrollBarVisibilityProperty, new TemplateBinding(ScrollViewer.HorizontalScrollBarVisibilityProperty));
        scrollViewer.SetValue(ScrollViewer.IsScrollChainingEnabledProperty, false, BindingPriority.Template);
        scrollViewer.Bind(ScrollViewer.VerticalScrollBarVisibilityProperty, new TemplateBinding(ScrollViewer.VerticalScrollBarVisibilityProperty));
        scrollViewer.Bind(ScrollViewer.IsDeferredScrollingEnabledProperty, new TemplateBinding(ScrollViewer.IsDeferredScrollingEnabledProperty));

        // The items panel comes from the ComboBox's ItemsPanel, and the theme margin insets the
        // items inside the popup border.
        var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
        scrollViewer.Content = itemsPresenter;
        scope.Register("PART_ItemsPresenter", itemsPresenter);
        BindResource(itemsPresenter, Layoutable.MarginProperty, "ComboBoxDropdownContentMargin");
        itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));

        // The returned root has the popup as a grid child, but the popup's content is hosted
        // outside the grid's layout when it opens.
        return root;
    }
}
