using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// The player's seek bar: the clip's length as a line with the part played lit, the game's moments and
/// the recording's marks along it, and under the pointer the time and a picture of the clip there. A
/// press or a drag asks to seek; the player moves <see cref="Position"/>.
/// </summary>
public sealed class Seekbar : Control
{
    const double Line = 4, Dot = 7, Room = 10;
    double _position, _duration;
    double? _hover;
    bool _dragging;
    IReadOnlyList<GameEvent> _events = [];
    IReadOnlyList<double> _marks = [];
    Filmstrip? _film;
    bool _above, _below;

    /// <summary>A press or a drag asks for a time; the second value is whether the drag is still going.</summary>
    public event Action<double, bool>? SeekRequested;

    public Seekbar()
    {
        Height = 28;
        Cursor = new Cursor(StandardCursorType.Hand);
        ClipToBounds = false;
    }

    /// <summary>The size of the picture shown over the bar for a clip of that shape; 16:9 when unknown.</summary>
    public static Size PreviewPicture(double aspect)
    {
        const double tall = 90;
        return new Size(tall * (aspect > 0 ? aspect : 16.0 / 9), tall);
    }

    public double Position
    {
        get => _position;
        set { if (Math.Abs(_position - value) > 0.0005) { _position = value; InvalidateVisual(); } }
    }

    public double Duration
    {
        get => _duration;
        set { _duration = Math.Max(0, value); InvalidateVisual(); }
    }

    /// <summary>The clip's pictures, drawn over the bar where the pointer rests.</summary>
    public Filmstrip? Film
    {
        get => _film;
        set
        {
            if (_film is not null) _film.Arrived -= InvalidateVisual;
            _film = value;
            if (_film is not null) _film.Arrived += InvalidateVisual;
            InvalidateVisual();
        }
    }

    /// <summary>How long before a moment a seek to it lands.</summary>
    public double EventLead { get; set; }

    /// <summary>Room kept above the line for moments drawn there.</summary>
    public bool KeepAboveRoom { set { _above = value; Height = Wanted; } }

    /// <summary>Room kept under the line for moments drawn there.</summary>
    public bool KeepBelowRoom { set { _below = value; Height = Wanted; } }

    /// <summary>Where the time under the pointer is written, in the bar's own space; null while none is.</summary>
    public Rect? LabelBox { get; private set; }

    double Wanted => 28 + (_above ? Room : 0) + (_below ? Room : 0);

    public void SetEvents(IReadOnlyList<GameEvent> events, string? seenBy = null)
    {
        _events = events;
        InvalidateVisual();
    }

    public void SetMarks(IReadOnlyList<double> seconds)
    {
        _marks = seconds.ToArray();
        InvalidateVisual();
    }

    double Middle => (_above ? Room : 0) + 14;

    double X(double seconds) => _duration > 0 ? Math.Clamp(seconds / _duration, 0, 1) * Bounds.Width : 0;

    double Seconds(double x) => Bounds.Width > 0 ? Math.Clamp(x / Bounds.Width, 0, 1) * _duration : 0;

    /// <summary>Where a press lands: on a moment within a few pixels, its lead ahead of it; else the time under the pointer.</summary>
    double LandingAt(double x)
    {
        foreach (var moment in _events)
            if (Math.Abs(X(moment.Seconds) - x) <= Dot) return Math.Max(0, moment.Seconds - EventLead);
        return Seconds(x);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || _duration <= 0) return;
        _dragging = true;
        e.Pointer.Capture(this);
        SeekRequested?.Invoke(LandingAt(e.GetPosition(this).X), true);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        double x = e.GetPosition(this).X;
        _hover = Seconds(x);
        if (_dragging) SeekRequested?.Invoke(Seconds(x), true);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);
        SeekRequested?.Invoke(Seconds(e.GetPosition(this).X), false);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hover = null;
        LabelBox = null;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, middle = Middle;
        if (width <= 0) return;
        var accent = Palette.Accent;
        context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)), null,
            new Rect(0, middle - Line / 2, width, Line), Line / 2, Line / 2);
        context.DrawRectangle(accent, null, new Rect(0, middle - Line / 2, X(_position), Line), Line / 2, Line / 2);
        foreach (var mark in _marks)
            context.DrawRectangle(Brushes.White, null, new Rect(X(mark) - 1, middle - 6, 2, 12));
        foreach (var moment in _events)
        {
            double y = moment.Side == EventSide.Theirs && _below ? middle + Room : _above ? middle - Room : middle;
            context.DrawEllipse(Brushes.White, new Pen(accent, 1.5), new Point(X(moment.Seconds), y), Dot / 2, Dot / 2);
        }
        context.DrawEllipse(Brushes.White, null, new Point(X(_position), middle), 6, 6);

        if (_hover is not { } at) { LabelBox = null; return; }
        var text = new FormattedText(Clock(at), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, 12, Brushes.White);
        double left = Math.Clamp(X(at) - text.Width / 2 - 4, 0, Math.Max(0, width - text.Width - 8));
        var label = new Rect(left, middle - 30, text.Width + 8, text.Height + 4);
        LabelBox = label;
        if (_film?.At(at) is { } picture)
        {
            var cell = PreviewPicture(_film.Aspect);
            double x = Math.Clamp(X(at) - cell.Width / 2, 0, Math.Max(0, width - cell.Width));
            context.DrawImage(picture, new Rect(x, label.Y - cell.Height - 4, cell.Width, cell.Height));
        }
        context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)), null, label, 4, 4);
        context.DrawText(text, new Point(label.X + 4, label.Y + 2));
    }

    static string Clock(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return time.TotalHours >= 1
            ? time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : time.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }
}
