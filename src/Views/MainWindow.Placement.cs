using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Garmeza.Gui.Linux;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

// Where the window stands and how big it is: the band it is dragged by, its floors, the fit to a
// clip, full screen, and the placement kept from one start to the next.
public partial class MainWindow
{
    private double _floorWidth;
    private double _wideFloorWidth;
    private double _floorHeight;
    private Size _normalSize;
    private PixelPoint _normalPosition;
    private WindowState _restoreState = WindowState.Normal;
    private BandPress? _band;
    private bool _filling;
    private WindowState _beforeFilling = WindowState.Normal;
    private Action? _widening;
    private Action? _historyStop;
    private object? _pageHold;
    private (double Width, double Height, PixelPoint Position)? _beforeFit;
    private PixelPoint? _fitPosition;
    private Size? _fitSize;
    private (double At, double Held) _widenHeld;
    private bool _fittedBoth;
    private (double Width, PixelPoint Position, bool Picked)? _beforeBoth;
    private (double Width, PixelPoint Position)? _bothFit;
    private HistoryGrowth _historyGrowth;
    private HistoryGrowth? _historyOwed;
    private HistoryGrowth? _historyGivingBack;
    private HistoryGrowth? _historyHandedOn;
    private bool _webcamKept;
    private bool _webcamFloor;
    private bool _cornerAsked;
    private bool _cornerBeside;

    /// <summary>The file the placement is kept in, beside the window's other local files.</summary>
    internal static string PlacementFile => Path.Combine(KnownFolders.Local, "window.ini");

    /// <summary>How the window's top edge is drawn, as the frame gives it.</summary>
    private void ApplyChrome() => _chrome = Frame.Chrome;

    /// <summary>A press on the title strip (not on a control of its own) drags the window, and a
    /// double press maximises it; a right press offers the system menu.</summary>
    private void OnBandPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!OnBand(e.Source)) return;
        var point = e.GetCurrentPoint(this);
        var press = new BandPress { e = e, at = point.Position };
        TraceBandPress(e.Source?.GetType().Name ?? "", ref press);
        if (point.Properties.IsRightButtonPressed)
        {
            Frame.OfferMenu(this, point.Position);
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;
        if (e.ClickCount == 2)
        {
            Frame.ToggleMaximized(this);
            e.Handled = true;
            return;
        }
        _band = press;
    }

    /// <summary>The drag starts once the pointer moves from where the band was pressed.</summary>
    private void OnBandDragged(object? sender, PointerEventArgs e)
    {
        if (_band is not { } press) return;
        var at = e.GetPosition(this);
        if (Math.Abs(at.X - press.at.X) < 3 && Math.Abs(at.Y - press.at.Y) < 3) return;
        _band = null;
        WindowTrace.Say("band: drag");
        BeginMoveDrag(press.e);
    }

    private void LetGoOfBand(string why)
    {
        if (_band is null) return;
        _band = null;
        WindowTrace.Say($"band: let go, {why}");
    }

    /// <summary>Whether a pointer landed on the title strip itself, not on a button or field in it.</summary>
    private bool OnBand(object? source)
    {
        var strip = this.FindControl<Border>("TitleStrip");
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Button or TextBox) return false;
            if (ReferenceEquals(visual, strip)) return true;
        }
        return false;
    }

    /// <summary>The band is held only while its button is: a move with the button up (its release
    /// went elsewhere) lets go of it.</summary>
    private void OnlyWhileDragging()
        => AddHandler(PointerMovedEvent, (_, e) =>
        {
            if (_band is not null && !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) LetGoOfBand("button up");
        }, RoutingStrategies.Tunnel, true);

    /// <summary>The placement kept at the last close: size, place and state, and what the pages keep with it.</summary>
    private void RestorePlacement()
    {
        var kept = ReadPlacement();
        double Number(string key, double or) =>
            kept.TryGetValue(key, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : or;
        if (kept.TryGetValue("look", out var look) && Enum.TryParse<Timeline.FrameLook>(look, out var frame)) Timeline.LookToStart = frame;
        if (kept.TryGetValue("portrait", out var portrait)) EditorView.OpensOnPortrait = portrait == "1";
        if (kept.TryGetValue("webcam_rows", out var rows)) _webcamKept = _webcamFloor = rows == "1";
        if (kept.TryGetValue("rail", out var rail)) _compact = rail == "compact";
        if (kept.TryGetValue("games_order", out var order)) GamesView.OrderKept = order;
        if (kept.TryGetValue("games_hidden", out var hidden)) GamesView.HiddenKept = hidden;
        if (kept.TryGetValue("games_favorites", out var favorites)) GamesView.FavoritesKept = favorites;
        GamesView.ZoomKept = (int)Number("games_zoom", GamesView.ZoomKept);
        HoverPreview.Sound = kept.TryGetValue("preview_sound", out var sound) && sound == "1";
        if (kept.TryGetValue("places", out var places)) EditorView.Places = OverlayPlaces.Parse(places);
        if (kept.TryGetValue("webcam_places", out var webcams)) EditorView.WebcamGames = WebcamPlaces.Parse(webcams);

        var width = Number("width", 0);
        var height = Number("height", 0);
        if (width > 0 && height > 0)
        {
            Width = Math.Max(width, MinWidth);
            Height = Math.Max(height, MinHeight);
        }
        // Nothing kept (a first start): the window opens at its floor, a real size that a pane's
        // growth is measured from and the next start keeps.
        else (Width, Height) = (MinWidth, MinHeight);
        if (kept.ContainsKey("x") && kept.ContainsKey("y"))
        {
            var at = new PixelPoint((int)Number("x", 0), (int)Number("y", 0));
            // A place on no screen any more (a monitor unplugged) is not taken: the window opens centred.
            var size = PixelSize.FromSize(new Size(Width, Height), DesktopScaling);
            if (Screens.All.Any(screen => screen.WorkingArea.Intersects(new PixelRect(at, size))))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = at;
            }
        }
        if (kept.TryGetValue("state", out var state) && state == nameof(WindowState.Maximized))
            WindowState = _restoreState = WindowState.Maximized;
        _normalSize = new Size(Width, Height);
        _normalPosition = Position;
        // From here on a resize is kept as a move is.
        SizeChanged += (_, _) =>
        {
            TrackNormalBounds();
            RememberPlacement();
        };
    }

    private static Dictionary<string, string> ReadPlacement()
    {
        var kept = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            foreach (var line in File.ReadAllLines(PlacementFile))
            {
                var eq = line.IndexOf('=');
                if (eq > 0) kept[line[..eq].Trim()] = line[(eq + 1)..];
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return kept;
    }

    /// <summary>Writes the placement now: the normal bounds, so a maximised window comes back to the
    /// size it had before, and what the pages keep with it.</summary>
    private void SavePlacement()
    {
        if (_filling) return;
        TrackNormalBounds();
        var keep = _settings.Value("window.remember_position") != "false";
        var lines = new List<string>();
        string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        if (keep)
        {
            lines.Add("x=" + _normalPosition.X.ToString(CultureInfo.InvariantCulture));
            lines.Add("y=" + _normalPosition.Y.ToString(CultureInfo.InvariantCulture));
            lines.Add("width=" + Number(_normalSize.Width));
            lines.Add("height=" + Number(_normalSize.Height));
            lines.Add("state=" + (WindowState == WindowState.Minimized ? _restoreState : WindowState));
        }
        lines.Add("rail=" + (_compact ? "compact" : "full"));
        lines.Add("look=" + Timeline.LookToStart);
        lines.Add("portrait=" + (EditorView.OpensOnPortrait ? "1" : "0"));
        lines.Add("webcam_rows=" + (_webcamKept ? "1" : "0"));
        lines.Add("games_order=" + GamesView.OrderKept);
        lines.Add("games_zoom=" + GamesView.ZoomKept.ToString(CultureInfo.InvariantCulture));
        lines.Add("games_hidden=" + GamesView.HiddenKept);
        lines.Add("games_favorites=" + GamesView.FavoritesKept);
        lines.Add("preview_sound=" + (HoverPreview.Sound ? "1" : "0"));
        lines.Add("places=" + EditorView.Places);
        lines.Add("webcam_places=" + EditorView.WebcamGames);
        try
        {
            Directory.CreateDirectory(KnownFolders.Local);
            File.WriteAllLines(PlacementFile, lines);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            WindowTrace.Say("placement: not written, " + e.Message);
        }
    }

    /// <summary>Keeps the placement a second after the last move or resize.</summary>
    private void RememberPlacement()
    {
        _placement.Stop();
        _placement.Start();
    }

    /// <summary>The bounds the window has while normal, which a maximised window goes back to.</summary>
    private void TrackNormalBounds()
    {
        if (WindowState != WindowState.Normal || _filling) return;
        _normalSize = new Size(Width, Height);
        _normalPosition = Position;
    }

    /// <summary>The smallest the window may be: the page's floor, and a wider one for a page with a pane.</summary>
    private Size Floor => new(PageHost.Content is IPaneRoom { PaneKept: true } ? _wideFloorWidth : _floorWidth, _floorHeight);

    /// <summary>The floors, once the window's scaling is known; a window below them grows to them.</summary>
    private void BackUpToTheFloor()
    {
        // The webcam row in the rail takes a row's height more.
        _floorHeight = MinHeight + (WebcamRowUp ? 36 : 0);
        _floorWidth = Math.Max(_floorWidth, MinWidth);
        _wideFloorWidth = Math.Max(_wideFloorWidth, _floorWidth + (PageHost.Content is IPaneRoom room ? room.SideRoom : 0));
        if (WindowState != WindowState.Normal) return;
        if (Width < Floor.Width) Width = Floor.Width;
        if (Height < _floorHeight) Height = _floorHeight;
    }

    /// <summary>The webcam row of the rail is shown.</summary>
    private bool WebcamRowUp => _webcamKept;

    /// <summary>
    /// A resize by the frame (WM_SIZING) is held to the floor: the edge dragged stops where the
    /// window would be smaller than it.
    /// </summary>
    private void HoldTheFloor(nint handle, int edge, nint rect)
    {
        if (!OperatingSystem.IsWindows()) return;
        var r = Marshal.PtrToStructure<Edges>(rect);
        var scale = RenderScaling;
        var chrome = FrameSize is { } frame ? (frame.Width - ClientSize.Width, frame.Height - ClientSize.Height) : (0, 0);
        var least = ((int)Math.Ceiling((Floor.Width + chrome.Item1) * scale), (int)Math.Ceiling((Floor.Height + chrome.Item2) * scale));
        // WMSZ_LEFT 1, RIGHT 2, TOP 3, TOPLEFT 4, TOPRIGHT 5, BOTTOM 6, BOTTOMLEFT 7, BOTTOMRIGHT 8.
        if (r.Right - r.Left < least.Item1)
        {
            if (edge is 1 or 4 or 7) r.Left = r.Right - least.Item1;
            else r.Right = r.Left + least.Item1;
        }
        if (r.Bottom - r.Top < least.Item2)
        {
            if (edge is 3 or 4 or 5) r.Top = r.Bottom - least.Item2;
            else r.Bottom = r.Top + least.Item2;
        }
        Marshal.StructureToPtr(r, rect, false);
    }

    /// <summary>The title strip reaches the window's right edge, short of the corner the system keeps
    /// for its own keys in the flush style.</summary>
    private void ReachTheEdges()
    {
        if (this.FindControl<DockPanel>("StripRow") is { } strip) strip.Margin = new Thickness(0, 0, Frame.CornerWidth, 0);
    }

    /// <summary>A view fills the screen, or gives it back.</summary>
    private void FillScreen(EditorView view, bool fill)
    {
        if (fill == _filling) return;
        _widening?.Invoke();
        if (fill)
        {
            _beforeFilling = WindowState;
            _filling = true;
            Shell.ColumnDefinitions[0].Width = new GridLength(0);
            Shell.RowDefinitions[0].Height = new GridLength(0);
            PageColumn.Margin = new Thickness(0);
            PageColumn.MaxWidth = double.PositiveInfinity;
            WindowState = WindowState.FullScreen;
        }
        else
        {
            _filling = false;
            WindowState = _beforeFilling;
            Shell.RowDefinitions[0].Height = new GridLength(44);
            PageColumn.Margin = new Thickness(12, 12, 12, 0);
            PageColumn.MaxWidth = 1100;
            ApplySidebar();
        }
        // The page lays itself out for the whole screen, or back; its Esc and F then know which it is.
        view.Fill(fill);
        view.Wake();
    }

    /// <summary>Fits the window to the clip the view shows, unless full screen or switched off.</summary>
    private void FitClip(EditorView view, bool toPick = false) => Fit(view, toPick);

    /// <summary>Nothing moves the window now: no glide, no fold, and it is a normal window.</summary>
    private bool AtRest => _widening is null && _folding is null && _historyStop is null && !_railSliding
        && WindowState == WindowState.Normal;

    /// <summary>The window still has the size the last fit gave it.</summary>
    private bool AtTheFit => _fitSize is { } fit && Math.Abs(Width - fit.Width) < 1 && Math.Abs(Height - fit.Height) < 1;

    private Screen? ScreenOf() => Screens.ScreenFromWindow(this) ?? Screens.Primary;

    /// <summary>Whether any of the window is on some screen.</summary>
    private bool ShowsAnywhere()
    {
        var size = PixelSize.FromSize(FrameSize ?? new Size(Width, Height), RenderScaling);
        var bounds = new PixelRect(Position, size);
        return Screens.All.Any(screen => screen.Bounds.Intersects(bounds));
    }

    /// <summary>The room the page in front keeps beside its column for a pane.</summary>
    private double SideRoom => PageHost.Content is IPaneRoom room ? room.SideRoom : 0;

    /// <summary>How wide the page column may grow for a page with a pane.</summary>
    private double LimitFor(IPaneRoom page) => 1100 + page.SideRoom;

    /// <summary>The column's margin for a page with a pane: no room kept at the side the pane takes.</summary>
    private Thickness InsetFor(IPaneRoom page) => page.PaneKept ? new Thickness(12, 12, 0, 0) : new Thickness(12, 12, 12, 0);

    /// <summary>A clip's window laid down (minimised or hidden) gives back the fit it took.</summary>
    private void PutTheClipDown()
    {
        if (WindowState == WindowState.Minimized || !IsVisible)
        {
            _widening?.Invoke();
            _historyStop?.Invoke();
        }
    }

    /// <summary>The sides beside a page that shades them: where its content stands, and where it is parted.</summary>
    private void ShadeSides()
    {
        if (this.FindControl<ShadedSides>("Sides") is not { } sides) return;
        if (PageHost.Content is not IShadesItsSides { Shading: var (inner, _, _) } page
            || inner.TranslatePoint(default, sides) is not { } at)
        {
            sides.Place(null);
            sides.Part(null);
            return;
        }
        sides.Place((at.X, at.X + inner.Bounds.Width, at.Y, at.Y + inner.Bounds.Height));
        sides.Part(page.Parted is var (_, right) && right.TranslatePoint(default, sides) is { } rule ? rule.X : null);
    }

    /// <summary>The corner beside the page column: asked for, and beside the column or inset.</summary>
    private void FloatCorner(bool asked)
    {
        _cornerAsked = asked;
        RedrawCorner();
    }

    /// <summary>The page area is arranged again for the corner as it now stands.</summary>
    private void RedrawCorner()
    {
        PageArea.InvalidateArrange();
        WindowTrace.Say($"corner: asked {_cornerAsked}, beside {_cornerBeside}");
    }

    /// <summary>The capture changed size: the corner is placed for it again.</summary>
    private void ConfigureCorner() => RedrawCorner();

    /// <summary>Traces the window's state changes, when traced.</summary>
    private void TraceWindow(AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != WindowStateProperty && e.Property != IsVisibleProperty && e.Property != IsActiveProperty) return;
        _tracedStateAt = Environment.TickCount64;
        WindowTrace.Say($"window: {e.Property.Name} {e.OldValue} -> {e.NewValue}");
    }
}
