/*
 * Builds the main window's whole visual tree in code and gathers the elements other code looks up
 * into one name scope. InitializeLayout sets the window's own properties, adds the style rules
 * from AddStyles, then fills a two-by-two grid: a navigation rail down the left column, a title
 * strip and a page area on the right, and two overlay layers over every cell. Each element that
 * must be found by name goes through Named, which sets its Name and registers it in the shared
 * scope. The scope is attached to the window and completed only after the last element is
 * registered. Most colors are bound to resource observables or dynamic resources, so they follow
 * resource changes instead of being read once.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;

namespace Garmeza.Gui.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The alpha byte of this ARGB value is zero, so the brush paints nothing. Unlike a null
    /// background, it still gives an element a surface that receives pointer input.
    /// </summary>
    private static readonly IBrush ClearBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

    /// <summary>
    /// Must run before the window is shown, because it replaces Content and installs the name
    /// scope. Every Named call registers into the local scope, and the scope is only attached and
    /// completed at the end of this method.
    /// </summary>
    private void InitializeLayout()
    {
        var scope = new NameScope();

        Title = "GARMEZA";
        MinWidth = 1210;
        MinHeight = 798;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GARMEZA GUI/Assets/garmeza.ico")));
        // A resource observable keeps the background bound, so a later change to the PageBrush
        // resource repaints the window without rebuilding anything.
        Bind(BackgroundProperty, this.GetResourceObservable("PageBrush"));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Styles are added before any content exists, so each element picks up its class rules as
        // soon as it joins the tree.
        AddStyles();

        // A fixed 184-pixel rail column with the rest to the right, and a fixed 44-pixel title row
        // above the page row.
        var shell = Named(scope, "Shell", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("184,*"),
            RowDefinitions = new RowDefinitions("44,*"),
        });
        Content = shell;

        // Navigation rail
        var navColumn = Named(scope, "NavColumn", new Border
        {
            ClipToBounds = true,
            BorderThickness = new Thickness(0, 0, 1, 0),
        });
        Grid.SetColumn(navColumn, 0);
        // Spanning both rows lets the rail run the full height, beside both the title strip and
        // the page area.
        Grid.SetRowSpan(navColumn, 2);
        navColumn.Bind(Border.BackgroundProperty, navColumn.GetResourceObservable("RailBrush"));
        navColumn.Bind(Border.BorderBrushProperty, navColumn.GetResourceObservable("LineBrush"));
        shell.Children.Add(navColumn);

        var navDock = new DockPanel();
        navColumn.Child = navDock;

        // In a DockPanel, elements docked to the same side stack inward in the order they are
        // added. Foot is added first, so it sits at the very bottom, and Recorder goes directly
        // above it.
        var foot = Named(scope, "Foot", new StackPanel());
        DockPanel.SetDock(foot, Dock.Bottom);
        navDock.Children.Add(foot);

        var recorder = Named(scope, "Recorder", new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 8, 0, 4),
        });
        DockPanel.SetDock(recorder, Dock.Bottom);
        recorder.Bind(Border.BorderBrushProperty, recorder.GetResourceObservable("LineBrush"));
        navDock.Children.Add(recorder);

        var recorderStack = new StackPanel { Spacing = 6 };
        recorder.Child = recorderStack;
        recorderStack.Children.Add(Named(scope, "TargetRow", new RailTarget()));
        recorderStack.Children.Add(Named(scope, "Actions", new RailActions()));
        recorderStack.Children.Add(Named(scope, "SidebarInfo", new SidebarStats()));

        var navScroll = new ScrollViewer();
        // As the last child of navDock, the scroll viewer fills whatever height the two
        // bottom-docked blocks leave, so only the navigation list scrolls.
        navDock.Children.Add(navScroll);
        navScroll.Content = Named(scope, "NavPanel", new StackPanel
        {
            Margin = new Thickness(0, 5, 0, 2),
        });

        // Title bar
        var titleStrip = Named(scope, "TitleStrip", new Border
        {
            Background = ClearBrush,
        });
        Grid.SetColumn(titleStrip, 1);
        Grid.SetRow(titleStrip, 0);
        // The role is given as a raw enum value and is left as it stands here. The strip's
        // interactive children each get role 2 below.
        WindowDecorationProperties.SetElementRole(titleStrip, (WindowDecorationsElementRole)3);
        shell.Children.Add(titleStrip);

        var stripRow = Named(scope, "StripRow", new DockPanel());
        titleStrip.Child = stripRow;

        // Docked right and added first, the caption buttons take the outermost right edge. Each
        // later right-docked element lands to the left of the one before it.
        var caption = Named(scope, "Caption", new CaptionButtons());
        DockPanel.SetDock(caption, Dock.Right);
        stripRow.Children.Add(caption);

        // Starts hidden, so it only takes space in the strip once other code makes it visible.
        var exportAway = Named(scope, "ExportAway", new Button
        {
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            Height = 28,
        });
        DockPanel.SetDock(exportAway, Dock.Right);
        exportAway.Classes.Add("chip");
        WindowDecorationProperties.SetElementRole(exportAway, (WindowDecorationsElementRole)2);
        stripRow.Children.Add(exportAway);

        var headerTools = Named(scope, "HeaderTools", new ContentControl
        {
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        DockPanel.SetDock(headerTools, Dock.Right);
        WindowDecorationProperties.SetElementRole(headerTools, (WindowDecorationsElementRole)2);
        stripRow.Children.Add(headerTools);

        // Also starts hidden. While visible, it sits left of HeaderTools because it is docked
        // right after it.
        var pageSearch = Named(scope, "PageSearch", new TextBox
        {
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 10, 0),
            Height = 28,
            MinHeight = 28,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = "Search hotkeys",
        });
        DockPanel.SetDock(pageSearch, Dock.Right);
        WindowDecorationProperties.SetElementRole(pageSearch, (WindowDecorationsElementRole)2);
        stripRow.Children.Add(pageSearch);

        // Not docked, and the last child of stripRow, so it fills the space left of the
        // right-docked controls.
        var titleSlot = Named(scope, "TitleSlot", new Panel());
        stripRow.Children.Add(titleSlot);

        // IsHitTestVisible is false, so pointer input on the title text reaches the strip under
        // it. Character-ellipsis trimming shortens a long title instead of letting it run under
        // the header tools.
        var pageTitle = Named(scope, "PageTitle", new CapsText
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = ClearBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        });
        WindowDecorationProperties.SetElementRole(pageTitle, (WindowDecorationsElementRole)2);
        titleSlot.Children.Add(pageTitle);
        // HeaderTitle shares the Panel cell with PageTitle, so both are drawn over the same area,
        // with HeaderTitle on top.
        titleSlot.Children.Add(Named(scope, "HeaderTitle", new ContentControl()));

        // Title bar bottom line
        var titleLine = new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(titleLine, 1);
        Grid.SetRow(titleLine, 0);
        titleLine.Bind(Border.BackgroundProperty, titleLine.GetResourceObservable("LineBrush"));
        shell.Children.Add(titleLine);

        // Page area
        var pageArea = Named(scope, "PageArea", new Grid());
        Grid.SetColumn(pageArea, 1);
        Grid.SetRow(pageArea, 1);
        shell.Children.Add(pageArea);

        // Sides is added before PageColumn, so it is drawn beneath the page content in the same
        // cell.
        pageArea.Children.Add(Named(scope, "Sides", new ShadedSides()));

        // With 12-pixel margins on three sides and a 1100-pixel width cap, the column stops
        // growing once the page area is wide enough to hold it.
        var pageColumn = Named(scope, "PageColumn", new PageColumnPanel
        {
            Margin = new Thickness(12, 12, 12, 0),
            MaxWidth = 1100,
        });
        pageArea.Children.Add(pageColumn);
        pageColumn.Children.Add(Named(scope, "PageHost", new ContentControl
        {
            ClipToBounds = false,
        }));

        // Overlays
        var modals = Named(scope, "Modals", new ModalLayer());
        Grid.SetColumn(modals, 0);
        Grid.SetColumnSpan(modals, 2);
        Grid.SetRow(modals, 0);
        Grid.SetRowSpan(modals, 2);
        shell.Children.Add(modals);

        // Added after Modals, so notices draw above an open modal layer.
        var notices = Named(scope, "Notices", new NoticeStack());
        Grid.SetColumn(notices, 0);
        Grid.SetColumnSpan(notices, 2);
        Grid.SetRow(notices, 0);
        Grid.SetRowSpan(notices, 2);
        shell.Children.Add(notices);

        // Attaching the scope lets name lookups on the window resolve the registered elements.
        // Complete is called only after the last Named call, since the scope takes no further
        // registrations once completed.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Order matters here: when two styles set the same property on one element, the one added
    /// later wins. For example, the navchild padding rule comes after the nav rule, so a button
    /// carrying both classes gets padding 6,4,12,4 instead of 16,5,12,5.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("navheader"))
        {
            Setters =
            {
                new Setter(OpacityProperty, 0.72),
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(MarginProperty, new Thickness(16, 13, 0, 4)),
            },
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navchild"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 13d),
            },
        });
        // Replaces the template of any nav radio button with MarkedTemplate. The Mark rules
        // further down rely on that template containing a Border named Mark.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("nav"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 5, 12, 5)),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                new Setter(MarginProperty, new Thickness(6, 1, 6, 1)),
                new Setter(ClipToBoundsProperty, false),
                new Setter(TemplatedControl.TemplateProperty, MarkedTemplate),
            },
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navsection"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0, 10, 0)),
                new Setter(HeightProperty, 32d),
                new Setter(MarginProperty, new Thickness(9.6667, 1, 9.6667, 1)),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
            },
        });
        // A checked section switches from the secondary text brush to the primary one.
        // DynamicResourceExtension resolves the brush when applied and follows later resource
        // changes.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navsection").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")),
            },
        });
        // The negative left margin equals the button's own left margin, so the Mark is pulled back
        // to the rail edge. For example, 9.6667 out and -9.6667 back puts it at 0.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navsection").Template().OfType<Border>().Name("Mark"))
        {
            Setters =
            {
                new Setter(MarginProperty, new Thickness(-9.6667, 1, 0, 1)),
            },
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navlist"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navlist").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")),
            },
        });
        // The nav rule gives buttons a 6-pixel side margin, so -6 brings the list's Mark back to
        // the rail edge.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navlist").Template().OfType<Border>().Name("Mark"))
        {
            Setters =
            {
                new Setter(MarginProperty, new Thickness(-6, 1, 0, 1)),
            },
        });
        // A fixed 36 by 32 size with no padding and left alignment keeps compact items from
        // stretching across the rail like the other nav buttons.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navcompact"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(WidthProperty, 36d),
                new Setter(HeightProperty, 32d),
                new Setter(MarginProperty, new Thickness(9.6667, 1, 0, 1)),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left),
            },
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navcompact").Template().OfType<Border>().Name("Mark"))
        {
            Setters =
            {
                new Setter(MarginProperty, new Thickness(-9.6667, 1, 0, 1)),
            },
        });
        // Starts from a transparent, borderless button. The hover and press rules below then paint
        // the ContentPresenter inside its template, not the button itself.
        Styles.Add(new Style(x => x.OfType<Button>().Class("corner"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, ClearBrush),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3, 6, 3)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("corner").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("RaisedBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("corner").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("RaisedBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("railrow").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, ClearBrush),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("railrow").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("RaisedBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("railrow").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("RaisedBrush")),
            },
        });
        // Disabled rail rows fade to 40 percent opacity. The next rule clears their presenter fill
        // so a disabled row shows no hover or press background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("railrow").Class(":disabled"))
        {
            Setters =
            {
                new Setter(OpacityProperty, 0.4),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("railrow").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, ClearBrush),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("railkey").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ButtonBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("railkey").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ButtonHoverBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("railkey").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ButtonHoverBrush")),
            },
        });
        // A disabled key keeps its normal ButtonBrush fill, so only other settings set it apart
        // from an idle one.
        Styles.Add(new Style(x => x.OfType<Button>().Class("railkey").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ButtonBrush")),
            },
        });
        // A fixed 24 by 24 square with zero padding and centered content.
        Styles.Add(new Style(x => x.OfType<Button>().Class("foot"))
        {
            Setters =
            {
                new Setter(WidthProperty, 24d),
                new Setter(HeightProperty, 24d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Placed after the nav rule on purpose, so for a button carrying both classes this padding
        // overrides the nav padding.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navchild"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4, 12, 4)),
            },
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("nav").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("RaisedBrush")),
            },
        });
        // The near class gives the same RaisedBrush fill as hovering. It is set on buttons from
        // outside these styles, not through a pseudo-class.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("nav").Class("near"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("RaisedBrush")),
            },
        });
        // Comes after the pointerover and near rules, so a checked button keeps RaisedHoverBrush
        // even while hovered or marked near.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("nav").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("RaisedHoverBrush")),
            },
        });
        // Only a checked nav button's Mark gets the accent fill; when unchecked, this setter no
        // longer applies.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("nav").Class(":checked").Template().OfType<Border>().Name("Mark"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SystemAccentColor")),
            },
        });
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("navchild").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
            },
        });
    }

    /// <summary>
    /// Sets Name and registers the element under the same name, then returns it, so an element can
    /// be named inline where it is built. The StyledElement constraint supplies the Name property.
    /// Registering a second, different element under a name already in the scope throws.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }
}
