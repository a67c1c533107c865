using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The notices over the window's bottom right corner, newest at the bottom. A passing notice
/// goes after a while, counted only while the window is shown, active and the card not under the
/// pointer; a standing or waiting one stays until it is settled or dismissed. The window's clock
/// drives the count through <see cref="Tick"/> while <see cref="Ticking"/>.
/// </summary>
public sealed class NoticeStack : Panel
{
    private static readonly TimeSpan Passing = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan PassingProblem = TimeSpan.FromSeconds(10);

    private readonly StackPanel _column = new()
    {
        Spacing = 8,
        Width = 380,
        Margin = new Thickness(16),
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Bottom,
    };
    private readonly Dictionary<NoticeCard, TimeSpan> _left = new();
    private long _lastTick;

    /// <summary>Raised when a notice is added or taken away.</summary>
    public event Action? Changed;

    public NoticeStack()
    {
        Children.Add(_column);
    }

    /// <summary>The cards drawn now, for what must keep clear of them.</summary>
    public IEnumerable<Control> Drawn => _column.Children.Where(card => card.IsVisible);

    /// <summary>Whether the window is the active one; a notice's time runs only then.</summary>
    public bool WindowActive { get; set; } = true;

    /// <summary>Whether the window shows at all (not hidden nor minimised); a notice's time runs only then.</summary>
    public bool WindowShown { get; set; } = true;

    /// <summary>Whether any notice shown is waiting to go on its own.</summary>
    public bool Ticking => _left.Count > 0;

    /// <summary>Shows a notice; one with the key of a shown one takes that card's place.</summary>
    public void Show(Notice notice)
    {
        var card = notice.Key is { } key ? Find(key) : null;
        if (card is not null)
        {
            card.Become(notice);
        }
        else
        {
            card = new NoticeCard();
            card.Fill(notice);
            card.Dismissed += Remove;
            card.Finished += Remove;
            card.HoverChanged += () => _lastTick = Stopwatch.GetTimestamp();
            _column.Children.Add(card);
        }
        Time(card, notice);
        Changed?.Invoke();
    }

    /// <summary>Takes away the notice with the key, as it settled.</summary>
    public void Clear(string key)
    {
        if (Find(key) is { } card) Remove(card);
    }

    /// <summary>Drops the notice with the key at once, so the one that follows arrives on its own.</summary>
    public void Forget(string key)
    {
        if (Find(key) is not { } card) return;
        _left.Remove(card);
        _column.Children.Remove(card);
        Changed?.Invoke();
    }

    /// <summary>Counts the time since the last tick off every passing notice the window is showing, and lets go those that ran out.</summary>
    public void Tick()
    {
        var now = Stopwatch.GetTimestamp();
        var since = _lastTick == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_lastTick, now);
        _lastTick = now;
        if (!WindowActive || !WindowShown) return;
        foreach (var (card, left) in _left.ToList())
        {
            if (card.Hovered || card.IsKeyboardFocusWithin) continue;
            var still = left - since;
            if (still > TimeSpan.Zero) _left[card] = still;
            else Remove(card);
        }
    }

    /// <summary>
    /// The heading and the line under it: the title and the detail, or, with no detail, a long
    /// title's first sentence over the rest of it.
    /// </summary>
    public static (string Head, string? Tail) Split(string title, string? detail)
    {
        if (!string.IsNullOrWhiteSpace(detail)) return (title, detail);
        var end = title.IndexOf(". ", StringComparison.Ordinal);
        if (end < 0 || end + 2 >= title.Length) return (title, null);
        return (title[..(end + 1)], title[(end + 2)..].Trim());
    }

    /// <summary>A reason as the service gives it ("disk full") as a sentence to show ("Disk full.").</summary>
    public static string Reason(string fragment)
    {
        var said = fragment.Trim();
        if (said.Length == 0) return said;
        said = char.ToUpper(said[0], CultureInfo.CurrentCulture) + said[1..];
        return said[^1] is '.' or '!' or '?' or '…' ? said : said + ".";
    }

    private NoticeCard? Find(string key)
        => _column.Children.OfType<NoticeCard>().FirstOrDefault(card => card.IsHitTestVisible && card.Notice.Key == key);

    private void Time(NoticeCard card, Notice notice)
    {
        // With nothing waiting the clock stood still, so the count starts from now.
        if (_left.Count == 0) _lastTick = Stopwatch.GetTimestamp();
        if (notice.Standing || notice.Waiting) _left.Remove(card);
        else _left[card] = notice.Tone == NoticeTone.Problem ? PassingProblem : Passing;
    }

    private void Remove(NoticeCard card)
    {
        if (!_left.Remove(card) && !_column.Children.Contains(card)) return;
        // A card no window shows goes at once; one on screen fades out first.
        if (!Motion.Enabled || !card.IsEffectivelyVisible || TopLevel.GetTopLevel(card) is null)
        {
            _column.Children.Remove(card);
            Changed?.Invoke();
            return;
        }
        card.IsHitTestVisible = false;
        card.Transitions = Motion.On(OpacityProperty, Motion.Quick);
        card.Opacity = 0;
        DispatcherTimer.RunOnce(() =>
        {
            _column.Children.Remove(card);
            Changed?.Invoke();
        }, Motion.Quick);
    }
}
