using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The base of every card shown over the page (or in a window of its own, see
/// <see cref="ModalLayer.HostAsync"/>): a title with an optional back arrow, the body, and a band
/// of buttons along the foot with one choice set apart on its left.
/// </summary>
public class ModalCard : Border
{
    private readonly TextBlock _title = new()
    {
        FontSize = 20,
        FontWeight = FontWeight.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Button _back;
    private Control? _focus;
    private Action? _stepBack;
    private bool _closed;

    /// <summary>Raised once, when the card is closed or cancelled.</summary>
    public event Action? Closed;

    /// <summary>Whether the dimmed rest of the window is shown, and a press on it cancels a dismissable card.</summary>
    public bool Rest { get; set; } = true;

    /// <summary>Whether Escape, a press beside the card or closing its window cancels it.</summary>
    public bool Dismissable { get; set; } = true;

    /// <summary>Whether the card's height is held within the room its host has (see <see cref="FitToContent"/>).</summary>
    public bool SizesToContent { get; private set; }

    public ModalCard()
    {
        Bind(BackgroundProperty, this.GetResourceObservable("ModalBrush"));
        Bind(BorderBrushProperty, this.GetResourceObservable("ModalEdgeBrush"));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        BoxShadow = BoxShadows.Parse("0 10 30 0 #8C000000");
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Focusable = true;

        _back = new Button
        {
            Classes = { "bare" },
            Content = Icons.Ink("\uE115", 16),
            Padding = new Thickness(6),
            Margin = new Thickness(-6, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };
        AutomationProperties.SetName(_back, Language.Of("Back"));
        _back.Click += (_, _) => StepBack();
    }

    /// <summary>Lays the card out: the title, the body, and the band with the aside and the actions.</summary>
    /// <param name="focus">What takes the focus when the card opens; the card itself when null.</param>
    /// <param name="aside">A control set apart at the left of the band.</param>
    protected void Build(string title, Control body, Control? focus = null, Control? aside = null, params Control[] actions)
    {
        _focus = focus;
        _title.Text = title;
        AutomationProperties.SetName(this, title);

        var head = new DockPanel { Margin = new Thickness(24, 20, 24, 14) };
        DockPanel.SetDock(_back, Dock.Left);
        head.Children.Add(_back);
        head.Children.Add(_title);

        var middle = new Border { Margin = new Thickness(24, 0, 24, 20), Child = body };

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        grid.Children.Add(head);
        Grid.SetRow(middle, 1);
        grid.Children.Add(middle);

        if (aside != null || actions.Length > 0)
        {
            var band = new DockPanel { LastChildFill = false };
            if (aside != null)
            {
                DockPanel.SetDock(aside, Dock.Left);
                band.Children.Add(aside);
            }
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var action in actions) row.Children.Add(action);
            DockPanel.SetDock(row, Dock.Right);
            band.Children.Add(row);

            var foot = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 8, 8),
                Padding = new Thickness(24, 16),
                Child = band,
            };
            foot.Bind(BackgroundProperty, foot.GetResourceObservable("ModalFooterBrush"));
            foot.Bind(BorderBrushProperty, foot.GetResourceObservable("ModalEdgeBrush"));
            Grid.SetRow(foot, 2);
            grid.Children.Add(foot);
        }

        Child = grid;
    }

    /// <summary>
    /// Lets the host hold the card's height within its room, the body giving way, but never below
    /// <paramref name="floor"/>.
    /// </summary>
    protected void FitToContent(double floor)
    {
        SizesToContent = true;
        MinHeight = floor;
    }

    /// <summary>Changes the title; with <paramref name="back"/> a back arrow before it steps back.</summary>
    protected void Retitle(string title, Action? back = null)
    {
        _title.Text = title;
        AutomationProperties.SetName(this, title);
        _stepBack = back;
        _back.IsVisible = back != null;
    }

    /// <summary>Centres the title over the card.</summary>
    protected void CentreTitle()
    {
        _title.TextAlignment = TextAlignment.Center;
        _title.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>Goes one step back, when the title shows a back arrow.</summary>
    public void StepBack() => _stepBack?.Invoke();

    /// <summary>A press on the card's surroundings: the back mouse button steps back.</summary>
    public void Side(PointerPressedEventArgs e, Visual relativeTo)
    {
        if (e.GetCurrentPoint(relativeTo).Properties.PointerUpdateKind == PointerUpdateKind.XButton1Pressed && _stepBack != null)
        {
            StepBack();
            e.Handled = true;
        }
    }

    /// <summary>Puts the focus on the card's chosen control, or on the card.</summary>
    public void TakeFocus()
    {
        if (_focus is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } && _focus.Focus()) return;
        Focus();
    }

    /// <summary>Cancels the card: Escape, a press beside it, its window closing.</summary>
    public virtual void Cancel() => Close();

    /// <summary>Closes the card; the first call raises <see cref="Closed"/>.</summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        Closed?.Invoke();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.Handled) Side(e, this);
    }

    /// <summary>The accent button of the band.</summary>
    /// <param name="dismisses">The button ends the card; the band's buttons that end it share a width.</param>
    /// <param name="grow">False keeps the button to its words' width.</param>
    /// <param name="isDefault">Enter presses it.</param>
    public static Button Primary(string text, bool dismisses = false, bool cancel = false, bool primary = false,
        bool grow = true, bool secondary = false, bool isDefault = false, bool accent = true)
        => Make(text, accent, grow && (dismisses || cancel || primary || secondary), isDefault);

    /// <summary>A plain button of the band, or one standing alone in the body.</summary>
    public static Button Quiet(string text, bool dismisses = false, bool cancel = false, bool primary = false,
        bool grow = true, bool secondary = false, bool isDefault = false, bool accent = false)
        => Make(text, accent, grow && (dismisses || cancel || primary || secondary), isDefault);

    private static Button Make(string text, bool accent, bool even, bool isDefault)
    {
        var button = new Button
        {
            Content = text,
            IsDefault = isDefault,
            MinWidth = even ? 96 : 0,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(16, 7),
        };
        if (accent) button.Classes.Add("accent");
        return button;
    }

    /// <summary>A page that scrolls when it is taller than the card has room for.</summary>
    public static Control Scrolling(Control page) => new ScrollViewer
    {
        Classes = { "card" },
        Content = page,
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
    };

    /// <summary>The height a page wants at the given width.</summary>
    public static double MeasuredHeight(Control page, double width)
    {
        // A scrolling page is measured by what it scrolls, since the viewer would take any room.
        var inner = page is ScrollViewer { Content: Control content } ? content : page;
        inner.Measure(new Size(width, double.PositiveInfinity));
        return inner.DesiredSize.Height + page.Margin.Top + page.Margin.Bottom;
    }

    /// <summary>
    /// Sizes the body to the page it shows: to <paramref name="height"/> when given, else to the
    /// page's measured height at <paramref name="width"/>, plus <paramref name="extra"/>; gliding
    /// there when <paramref name="animate"/>.
    /// </summary>
    public static void FitBody(Panel body, Control page, double width, bool animate, double? height = null, double extra = 0)
    {
        // A page is measured once the window has laid it out, whether its body was shown before it or with it: a page
        // measured before then is sized short of what it shows.
        if (!page.IsLoaded)
        {
            void Shown(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            {
                page.Loaded -= Shown;
                FitBody(body, page, width, animate, height, extra);
            }
            page.Loaded += Shown;
            return;
        }
        var target = (height ?? MeasuredHeight(page, width)) + extra;
        if (animate && !double.IsNaN(body.Height))
        {
            body.Transitions ??= new Transitions();
            if (body.Transitions.Count == 0)
                body.Transitions.Add(new DoubleTransition
                {
                    Property = HeightProperty,
                    Duration = TimeSpan.FromMilliseconds(200),
                    Easing = new CubicEaseOut(),
                });
        }
        else
        {
            body.Transitions?.Clear();
        }
        body.Height = target;
    }
}
