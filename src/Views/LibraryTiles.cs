using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

/// <summary>The library's tile tracks, laid out one tile to a space.</summary>
public sealed class LibraryTiles : Panel
{
    /// <summary>Whether the tiles stretch to spread the row's width over its columns, or keep their pitch and leave the
    /// slack at the end. GARMEZA_LIBRARY_FILL=0 keeps the old behaviour for comparison.</summary>
    public static bool Fill => fill;
    static bool fill = Environment.GetEnvironmentVariable("GARMEZA_LIBRARY_FILL") != "0";

    static bool near = Environment.GetEnvironmentVariable("GARMEZA_LIBRARY_NEAR") != "0";
    /// <summary>During a continuous resize, size only the tiles near the viewport. Off = size every tile.</summary>
    public static bool NearWhileMoving => near;

    static readonly TimeSpan RestAfter = TimeSpan.FromMilliseconds(150);

    double _column;
    double _cell;
    double _tall;
    readonly Reflow _reflow;

    /// <summary>How much is taken off a tile's width before Fitted reports it.</summary>
    public double Around { get; set; }

    /// <summary>Told the width a tile's content is fitted to, each time that width changes.</summary>
    public Action<double>? Fitted { get; set; }

    /// <summary>How tall a track's tiles came out once the width was known.</summary>
    public double Tall => _tall;

    // Where the panel is on screen, as the scroller last reported it.
    Rect _seen;
    DispatcherTimer? _rest;
    long _moved;
    public bool Moving { get; private set; }

    // Every measure and arrange pass, timed and counted so one run reads where its time went.
    public static long MeasureTicksForTest, ArrangeTicksForTest;
    public static int MeasuresForTest;

    public LibraryTiles()
    {
        _reflow = new Reflow(this);
        EffectiveViewportChanged += (_, e) => _seen = e.EffectiveViewport;
    }

    // Near: the tile's row is on screen or within one row of it. True with no viewport seen or no height measured yet, or
    // an unmeasured track would never measure.
    public bool Near(int at) => _seen.Height <= 0 || _tall <= 0
        || at / Count * _tall is var above
        && above + _tall > _seen.Y - _tall && above < _seen.Bottom + _tall;

    /// <summary>Whether child <paramref name="at"/> is sized at all this pass — every one at rest.</summary>
    bool Sized(int at) => !Moving || Near(at);

    /// <summary>The width a tile asks for; a row holds as many as fit.</summary>
    public double Pitch { get; set; } = 230;

    /// <summary>The room the last measure was given; NaN until there was one.</summary>
    double _room = double.NaN;

    // The width last reported through Fitted.
    double _shot = -1;

    public int Count { get; private set; } = 1;

    /// <summary>Settles how many tiles fit across the width and measures each to the same cell width.</summary>
    protected override Size MeasureOverride(Size available)
    {
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        MeasuresForTest += 1;
        try { return Measured(available); }
        finally { MeasureTicksForTest += System.Diagnostics.Stopwatch.GetTimestamp() - start; }
    }

    Size Measured(Size available)
    {
        // With unbounded width the row is laid out as four pitches wide, so Count comes out at 4.
        double room = double.IsFinite(available.Width) ? available.Width : Pitch * 4;
        // Room that changes again within RestAfter counts as moving; once it holds still, every tile is sized again.
        if (NearWhileMoving && Fill && double.IsFinite(_room) && Math.Abs(room - _room) > 0.01)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Only a second width change within RestAfter of the previous one counts as moving; a
            // single change sizes every tile as usual.
            Moving = _moved != 0 && System.Diagnostics.Stopwatch.GetElapsedTime(_moved, now) < RestAfter;
            _moved = now;
            if (Moving)
            {
                if (_rest is null)
                {
                    _rest = new DispatcherTimer { Interval = RestAfter };
                    // When the width has held still, every tile is sized again; clearing _shot
                    // makes Fitted fire again on that pass even if the width matches.
                    _rest.Tick += (_, _) => { _rest.Stop(); Moving = false; _shot = -1; InvalidateMeasure(); };
                }
                // Restarted on each change, so the timer fires RestAfter after the last one.
                _rest.Stop();
                _rest.Start();
            }
        }
        _room = room;
        // The cell is floored to whole device pixels.
        double dev = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // The 0.01 keeps a width a hair under a whole number of pitches from losing a column, e.g.
        // 919.995 / 230 still gives 4.
        Count = Math.Max(1, (int)Math.Floor((room + 0.01) / Pitch));

        // Fill spreads the width over the columns; otherwise each column holds Pitch.
        _column = Fill ? room / Count : Pitch;
        // Floored to whole device pixels and never below Pitch: at 1.5 scaling a 251.7 column
        // gives floor(377.55) / 1.5 = 251.333.
        _cell = Fill
            ? Math.Max(Pitch, Math.Floor(_column * dev) / dev)
            : Pitch;

        double shot = Fill ? Math.Max(Pitch - Around, Math.Floor((_cell - Around) * dev) / dev) : Pitch - Around;
        if (Math.Abs(shot - _shot) > 0.001)
        {
            _shot = shot;
            Fitted?.Invoke(shot);
        }

        double size = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            if (!Sized(i)) continue;
            var c = Children[i];
            c.Measure(new Size(_cell, double.PositiveInfinity));
            size = Math.Max(size, c.DesiredSize.Height);
        }
        // When nothing was sized this pass, the last height is kept so rows and Near still have
        // one.
        _tall = size > 0 ? size : _tall;

        // The rows the columns settle into.
        int rows = (Children.Count + Count - 1) / Count;

        // Without Fill the width shrinks to the tiles present, e.g. 2 tiles at pitch 230 in 1000
        // of room give 460.
        return new Size(Fill ? room : Math.Min(room, Math.Min(Children.Count, Count) * Pitch), rows * _tall);
    }

    /// <summary>Each tile takes its cell's width and the track's height, with the row's slack spread between the
    /// tiles.</summary>
    protected override Size ArrangeOverride(Size final)
    {
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        try { return Arranged(final); }
        finally { ArrangeTicksForTest += System.Diagnostics.Stopwatch.GetTimestamp() - start; }
    }

    Size Arranged(Size final)
    {
        // Flooring leaves each cell a little narrower than its column; that slack is spread
        // between tiles so the last ends flush with the row's edge. With one column there is
        // nowhere to spread it.
        double across = Count > 1 ? (Count * _column - Count * _cell) / (Count - 1) : 0;

        _reflow.Begin(final, still: false);
        for (int i = 0; i < Children.Count; i++)
        {
            // During a move, tiles away from view keep their last place and size.
            if (Sized(i)) _reflow.Place(Children[i], new Rect(i % Count * (_cell + across), (i / Count) * _tall, _cell, _tall));
        }
        _reflow.End();

        return final;
    }
}
