using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class GamePage
{
    /// <summary>The widest the crumb's game name gets in the header.</summary>
    const double CrumbName = 220;

    /// <summary>The banner column's height, as its place last said it (<see cref="Revealed()"/>).</summary>
    double _tabsMargin;

    /// <summary>The banner column's height and the least its foot may take, as its place last said them.</summary>
    (double Height, double FootMin)? _stops;

    /// <summary>
    /// The page: the banner behind the scrolling list, the picks' band over it and the way back to
    /// the top, all in the grid's first column; the side pane in its second, over or beside.
    /// </summary>
    public GamePage()
    {
        _read = [];
        _reading = new CancellationTokenSource();
        _shown = new CancellationTokenSource();
        _paneShown = new CancellationTokenSource();
        _openWidth = double.PositiveInfinity;

        _scroll.Content = _body;
        // As on the games list: the scroll runs 12 past the sides so lifts and shadows show, and
        // the body brings the content back in line.
        _scroll.Margin = new Thickness(-12, 0, -12, 0);
        _body.Margin = new Thickness(12, 12, 12, 20);
        _back = new BackToTop(_scroll);
        _back.Card.Margin = new Thickness(_back.Card.Margin.Left, _back.Card.Margin.Top + 12, _back.Card.Margin.Right, _back.Card.Margin.Bottom);

        var reaches = new Canvas();
        _picks = new FilePicks(_scroll, reaches, _menus, this) { MatchesMarked = _openMarks.Picked };
        _panePicks = new FilePicks(_pane.Scroller, _pane.Banded(), _menus, _pane);

        // The banner stands behind the list and is moved with its scroll (Scrolled).
        _behind.Child = _backdrop;
        _behind.ClipToBounds = true;
        _backdrop.ClipToBounds = false;
        _main = new Panel { Margin = MainMargin(0), Children = { _behind, _scroll, reaches, _back.Card } };
        _paneFrame = new Border { Child = _pane, Margin = new Thickness(0, 0, 0, 8), BorderBrush = Palette.SurfaceEdge, Background = Palette.Filled };
        _pane.Flush = true;
        _paneHost.Child = _paneFrame;
        _paneHost.IsVisible = false;
        _paneHost.Width = double.NaN;
        _grid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
        _grid.Children.Add(_main);
        Grid.SetColumn(_paneHost, 1);
        _grid.Children.Add(_paneHost);
        ClipToBounds = false;
        Content = _grid;
        BuildTitle();

        _scroll.ScrollChanged += (_, _) => Scrolled();
        AddHandler(KeyDownEvent, HomeToRest, RoutingStrategies.Tunnel);
        KeyDown += OnKeyDown;
        _settle.Tick += SettleTick;
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += KeepPane;
        DetachedFromVisualTree += OnDetached;
        SizeChanged += (_, _) => { if (_paneOpen && !_paneClosing) Restand(); };
        new CtrlZoom(this, ZoomTiles, () => LibraryView.ZoomHome);
    }

    /// <summary>Where the head's middle stands down the scroll: past it the crumb shows.</summary>
    double Revealed() => _revealRoom + _tabsMargin;

    /// <summary>The banner's stops from its column's height and its foot's least, below the revealed band.</summary>
    void FixStops(double height, double footMin)
    {
        _stops = (height, footMin);
        FixStops();
    }

    /// <summary>Puts the banner's stops again, as last told, for the band revealed now.</summary>
    void FixStops()
    {
        if (_stops is { } stops)
            _banner?.Place(_revealRoom + stops.Height, _revealRoom + stops.FootMin);
    }

    /// <summary>
    /// A logo taken from the game's own files, over art it was not made for: a soft pool of the
    /// opposite shade under it keeps it readable.
    /// </summary>
    sealed class PooledLogo : Decorator
    {
        public PooledLogo(Control logo, bool dark)
        {
            HorizontalAlignment = logo.HorizontalAlignment;
            VerticalAlignment = logo.VerticalAlignment;
            Child = logo;
            Effect = new DropShadowEffect
            {
                OffsetX = 0,
                OffsetY = 0,
                BlurRadius = 28,
                Color = dark ? Colors.White : Colors.Black,
                Opacity = 0.55,
            };
        }
    }
}
