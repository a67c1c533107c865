/*
 * Builds the library view's control tree in code and registers its local styles.
 * InitializeComponent adds the styles first, then creates a tab strip across the top and a card
 * below it. The card holds a toolbar with navigation, folder, count, filter, sort and search
 * controls, and a scroll area with the tiles, two message texts and a selection-band overlay. Each
 * control is stored in the field of the same name and registered under that name in a NameScope,
 * which is attached to the view and completed at the end. Toolbar and scroller events go to
 * handlers such as OnUp, OnSortChanged and OnSurfaceMoved.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>
    /// These fields are set only by InitializeComponent, so they are null until it has run.
    /// </summary>
    private DockPanel Inset = null!;
    private Grid TabStrip = null!;
    private Grid TabCell = null!;
    private Border StripLine = null!;
    private TabRow Kinds = null!;
    /// <summary>
    /// Starts hidden with zero width, bottom-left in TabStrip column 0, so it lies over the tab
    /// row; this builder gives it no size or position.
    /// </summary>
    private Border Slider = null!;
    private CapsText StripTitle = null!;
    private Border Card = null!;
    private Grid Toolbar = null!;
    private Button UpButton = null!;
    private TextBlock UpGlyph = null!;
    private Button ForwardButton = null!;
    private TextBlock ForwardGlyph = null!;
    private Button HomeButton = null!;
    private TextBlock HomeGlyph = null!;
    private Button FolderButton = null!;
    private TextBlock FolderText = null!;
    private TextBlock CountText = null!;
    private Button FilterButton = null!;
    private Button ClearFiltersButton = null!;
    private ComboBox SortBox = null!;
    private TextBox SearchBox = null!;
    private Panel ScrollHost = null!;
    private ScrollViewer Scroller = null!;
    /// <summary>
    /// Grid with one cell, so the tile list, EmptyText and BandLayer all overlap there, and the
    /// band is drawn above the tiles.
    /// </summary>
    private Grid Surface = null!;
    private LibraryTiles Tiles = null!;
    private TextBlock MoreText = null!;
    private TextBlock EmptyText = null!;
    /// <summary>
    /// Hit testing is off, so presses and drags over the band reach the Scroller's pointer
    /// handlers.
    /// </summary>
    private Canvas BandLayer = null!;
    private Border Band = null!;

    /// <summary>
    /// Named sets a control's Name and registers it in the local scope, and each name is used once.
    /// Dynamic binds a property to a resource observable, so the value follows theme changes.
    /// NavButton returns a disabled 32×32 button and hands its glyph TextBlock back through the out
    /// parameter. The Slider binding converts a Color resource into an ImmutableSolidColorBrush and
    /// passes any other value through unchanged. In the toolbar, column 1 is the only star column,
    /// so FolderButton takes the leftover width and FolderText trims with an ellipsis. Card and
    /// ScrollHost are the last children of their DockPanels, so they fill the remaining space.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            names.Register(name, control);
            return control;
        }

        void Dynamic(Control control, AvaloniaProperty property, string key)
        {
            control.Bind(property, control.GetResourceObservable(key));
        }

        Button NavButton(string name, string glyphName, out TextBlock glyph)
        {
            glyph = Named(new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }, glyphName);
            return Named(new Button
            {
                IsEnabled = false,
                MinWidth = 0,
                Width = 32,
                Height = 32,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Content = glyph,
            }, name);
        }

        Focusable = true;
        AddStyles();

        Inset = Named(new DockPanel(), "Inset");
        Content = Inset;

        TabStrip = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = 37,
            Margin = new Thickness(0, 0, 0, 8),
        }, "TabStrip");
        DockPanel.SetDock(TabStrip, Dock.Top);
        Inset.Children.Add(TabStrip);

        TabCell = Named(new Grid { HorizontalAlignment = HorizontalAlignment.Left }, "TabCell");
        Grid.SetColumn(TabCell, 0);
        TabStrip.Children.Add(TabCell);

        StripLine = Named(new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Bottom,
        }, "StripLine");
        Dynamic(StripLine, Border.BackgroundProperty, "SurfaceEdgeBrush");
        TabCell.Children.Add(StripLine);

        Kinds = Named(new TabRow
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Bottom,
        }, "Kinds");
        TabCell.Children.Add(Kinds);

        Slider = Named(new Border
        {
            Height = 2,
            CornerRadius = new CornerRadius(1),
            Width = 0,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
        }, "Slider");
        Grid.SetColumn(Slider, 0);
        Slider.Bind(Border.BackgroundProperty, Slider.GetResourceObservable("SystemAccentColor", v => v is Color c ? new ImmutableSolidColorBrush(c) : v));
        TabStrip.Children.Add(Slider);

        StripTitle = Named(new CapsText
        {
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 6),
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.85,
        }, "StripTitle");
        Grid.SetColumn(StripTitle, 1);
        TabStrip.Children.Add(StripTitle);

        Card = Named(new Border
        {
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
        }, "Card");
        Card.Classes.Add("bare");
        Inset.Children.Add(Card);

        var cardDock = new DockPanel();
        Card.Child = cardDock;

        Toolbar = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(4, 0, 4, 0),
        }, "Toolbar");
        DockPanel.SetDock(Toolbar, Dock.Top);
        cardDock.Children.Add(Toolbar);

        var navigation = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(navigation, 0);
        Toolbar.Children.Add(navigation);

        UpButton = NavButton("UpButton", "UpGlyph", out UpGlyph);
        UpButton.Click += OnUp;
        navigation.Children.Add(UpButton);

        ForwardButton = NavButton("ForwardButton", "ForwardGlyph", out ForwardGlyph);
        ForwardButton.Click += OnForward;
        navigation.Children.Add(ForwardButton);

        HomeButton = NavButton("HomeButton", "HomeGlyph", out HomeGlyph);
        HomeButton.Click += OnHome;
        navigation.Children.Add(HomeButton);

        FolderText = Named(new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }, "FolderText");
        FolderButton = Named(new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 12, 0),
            Content = FolderText,
        }, "FolderButton");
        FolderButton.Classes.Add("folder");
        FolderButton.Click += OnOpenFolder;
        Grid.SetColumn(FolderButton, 1);
        Toolbar.Children.Add(FolderButton);

        CountText = Named(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            Margin = new Thickness(0, 0, 12, 0),
        }, "CountText");
        Dynamic(CountText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        Grid.SetColumn(CountText, 2);
        Toolbar.Children.Add(CountText);

        var filters = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(filters, 3);
        Toolbar.Children.Add(filters);

        FilterButton = Named(new Button
        {
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(10, 0, 10, 0),
        }, "FilterButton");
        filters.Children.Add(FilterButton);

        ClearFiltersButton = Named(new Button
        {
            IsVisible = false,
            MinWidth = 0,
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        }, "ClearFiltersButton");
        ClearFiltersButton.Classes.Add("on");
        filters.Children.Add(ClearFiltersButton);

        SortBox = Named(new ComboBox
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        }, "SortBox");
        SortBox.SelectionChanged += OnSortChanged;
        Grid.SetColumn(SortBox, 4);
        Toolbar.Children.Add(SortBox);

        SearchBox = Named(new TextBox
        {
            Width = 200,
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, "SearchBox");
        SearchBox.TextChanged += OnSearchChanged;
        Grid.SetColumn(SearchBox, 5);
        Toolbar.Children.Add(SearchBox);

        ScrollHost = Named(new Panel(), "ScrollHost");
        cardDock.Children.Add(ScrollHost);

        Scroller = Named(new ScrollViewer(), "Scroller");
        Scroller.Classes.Add("beside");
        Scroller.PointerPressed += OnBackgroundPressed;
        Scroller.PointerMoved += OnSurfaceMoved;
        Scroller.PointerReleased += OnSurfaceReleased;
        ScrollHost.Children.Add(Scroller);

        Surface = Named(new Grid(), "Surface");
        Scroller.Content = Surface;

        var list = new StackPanel();
        Surface.Children.Add(list);

        Tiles = Named(new LibraryTiles { Margin = TilePulled }, "Tiles");
        list.Children.Add(Tiles);

        MoreText = Named(new TextBlock
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            FontSize = 12,
            Margin = new Thickness(10, 18, 10, 22),
        }, "MoreText");
        Dynamic(MoreText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        list.Children.Add(MoreText);

        EmptyText = Named(new TextBlock
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            Margin = new Thickness(10, 28, 10, 28),
        }, "EmptyText");
        Dynamic(EmptyText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        Surface.Children.Add(EmptyText);

        BandLayer = Named(new Canvas { IsHitTestVisible = false }, "BandLayer");
        Surface.Children.Add(BandLayer);

        Band = Named(new Border { IsVisible = false }, "Band");
        Band.Classes.Add("band");
        BandLayer.Children.Add(Band);

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Styles are added to the view's own Styles, so they apply only to this view and its
    /// descendants.
    /// </summary>
    private void AddStyles()
    {
        // A transparent brush rather than no brush, so tiles and the folder button still take
        // pointer hits over their empty areas.
        var clear = new ImmutableSolidColorBrush(0x00FFFFFF);
        var white = new ImmutableSolidColorBrush(0xFFFFFFFF);
        // Used in both the folder button's normal and :pressed states, which overrides any
        // transform the theme gives a pressed button.
        var none = TransformOperations.Parse("none");

        // The 1px border is present in every state; only its brush changes on hover, so a tile's
        // size stays the same.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, clear),
                new Setter(Border.BorderBrushProperty, clear),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Border.PaddingProperty, TileInset),
                new Setter(Layoutable.MarginProperty, TileGutter),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("RaisedBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("RaisedEdgeBrush")),
            },
        });
        // The star box stays hidden until its tile is hovered or the box itself has the on class.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Descendant().OfType<Grid>().Class("starbox"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0d) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Class(":pointerover").Descendant().OfType<Grid>().Class("starbox"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Descendant().OfType<Grid>().Class("starbox").Class("on"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Descendant().OfType<TextBlock>().Class("starback"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0x73000000)) },
        });
        // Inside an on star box the backing glyph is hidden and only the star and its edge show.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Descendant().OfType<Grid>().Class("starbox").Class("on").Descendant().OfType<TextBlock>().Class("starback"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0d) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Descendant().OfType<TextBlock>().Class("star"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, white) },
        });
        // A starred star uses the accent colour; otherwise it uses the white brush from the
        // previous style.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Descendant().OfType<TextBlock>().Class("star").Class("on"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor")) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Descendant().OfType<TextBlock>().Class("staredge"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0d) },
        });
        // The edge glyph is hidden unless its star box is on; the next style sets its colour
        // whenever it sits in a star box.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Descendant().OfType<Grid>().Class("starbox").Class("on").Descendant().OfType<TextBlock>().Class("staredge"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Descendant().OfType<Grid>().Class("starbox").Descendant().OfType<TextBlock>().Class("staredge"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xE6000000)) },
        });
        // Pick hit areas are hidden unless an ancestor LibraryTiles has the touch class.
        Styles.Add(new Style(x => x.OfType<Panel>().Class("pickhit"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<LibraryTiles>().Class("touch").Descendant().OfType<Panel>().Class("pickhit"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) },
        });
        // Unpicked check box: dark fill, white 1.5px border, and the check mark hidden at opacity
        // 0.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("pickcheck").Descendant().OfType<Border>().Class("pickbox"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x59000000)),
                new Setter(Border.BorderBrushProperty, white),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.5)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Grid>().Class("pickcheck").Descendant().OfType<Avalonia.Controls.Shapes.Path>().Class("pickmark"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Shapes.Shape.StrokeProperty, white),
                new Setter(Visual.OpacityProperty, 0d),
            },
        });
        // When the tile has the picked class, the box fills with the accent and the next style
        // shows the mark.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Class("picked").Descendant().OfType<Grid>().Class("pickcheck").Descendant().OfType<Border>().Class("pickbox"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SystemAccentColor")),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x99000000)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Class("picked").Descendant().OfType<Grid>().Class("pickcheck").Descendant().OfType<Avalonia.Controls.Shapes.Path>().Class("pickmark"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) },
        });
        // Both selectors target the template's PART_ContentPresenter, which draws the button's
        // visuals. The builder adds on to ClearFiltersButton, so whenever it is visible it has the
        // accent look.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Name("FilterButton").Class("on").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            x.OfType<Button>().Name("ClearFiltersButton").Class("on").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AccentPickBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("SystemAccentColor")),
            },
        });
        // Surface colours for the card, but the builder also adds bare, so the next style sets
        // both brushes to clear unless that class is removed.
        Styles.Add(new Style(x => x.OfType<Border>().Name("Card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SurfaceEdgeBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Name("Card").Class("bare"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, clear),
                new Setter(Border.BorderBrushProperty, clear),
            },
        });
        // Matches any Border with picked, tiles included, giving it an accent fill and edge;
        // hovering switches only the fill.
        Styles.Add(new Style(x => x.OfType<Border>().Class("picked"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentPickBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SystemAccentColor")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("picked").Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentPickHoverBrush")) },
        });
        // Cut items are drawn at 45% opacity.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cut"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.45) },
        });
        // ClipToBounds keeps content inside the 4px rounded corners.
        Styles.Add(new Style(x => x.OfType<Border>().Class("shot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("RaisedBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Visual.ClipToBoundsProperty, true),
            },
        });
        // A flat, half-faded folder button that reaches full opacity on hover, with the raised
        // fill drawn by its template presenter.
        Styles.Add(new Style(x => x.OfType<Button>().Class("folder"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, clear),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.PaddingProperty, new Thickness(8, 6, 8, 6)),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Visual.OpacityProperty, 0.55),
                new Setter(Visual.RenderTransformProperty, none),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("folder").Class(":pointerover"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("folder").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("RaisedBrush")) },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("folder").Class(":pressed"))
        {
            Setters = { new Setter(Visual.RenderTransformProperty, none) },
        });
        // Style for the selection band. Hit testing is off here as well, so the band never takes
        // pointer input from the surface below it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("band"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentBandBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SystemAccentColor")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(InputElement.IsHitTestVisibleProperty, false),
            },
        });
    }
}
