using Avalonia.Controls;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

/// <summary>
/// A number on the tuning page, which is sent only when you pause. If the
/// change is turned down, the old figure is put back.
/// </summary>
public sealed class HeldNumber
{
    private readonly NumericUpDown _field;
    private decimal? _written;
    private string? _waiting;
    private bool _puttingBack;
    private bool _asking;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly Func<string, Task<bool>> _ask;
    private readonly Action<string> _write;

    public HeldNumber(NumericUpDown field, Func<string, Task<bool>> ask, Action<string> write)
    {
        _field = field;
        _ask = ask;
        _write = write;
        _written = field.Value;
        _timer.Tick += async (_, _) => await Settle();
    }

    public async Task Settle()
    {
        _timer.Stop();
        // A pending value must wait while a question is open; the timer restarts once it is
        // answered.
        if (_asking || _waiting is not { } value) return;
        _waiting = null;
        // The field's figure is taken before the await, so an accepted value records what was
        // asked about, not later typing.
        var shown = _field.Value;
        _asking = true;
        bool accepted;
        try { accepted = await _ask(value); }
        finally { _asking = false; }
        if (accepted) { _written = shown; _write(value); }
        else if (_waiting is null)
        { _puttingBack = true; try { _field.Value = _written; } finally { _puttingBack = false; } }
        if (_waiting is not null) _timer.Start();
    }

    public void Change(string value)
    {
        // Setting the field while putting back raises a change that must not be sent again.
        if (_puttingBack) return;
        _waiting = value;
        // Stop then start restarts the 600 ms wait, so only the last value in a burst is sent.
        _timer.Stop(); _timer.Start();
    }

    /// <summary>The page is not here any longer; there is no value to ask about.</summary>
    public void Drop() { _timer.Stop(); _waiting = null; }
}
