using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmeza.Gui.Views;

/// <summary>
/// A screenshot's colour work: one value for each <see cref="LookKind"/>, zero being none (the panel's
/// sliders run about -100 to 100), and whether it is shown in black and white.
/// </summary>
public sealed class PictureLook
{
    readonly double[] _values = new double[Kinds.Count];

    /// <summary>Every kind of colour work, in the order the library reads them.</summary>
    public static IReadOnlyList<LookKind> Kinds { get; } = Enum.GetValues<LookKind>();

    /// <summary>The look a picture starts from, as it was taken: no colour work (the player, the panel
    /// and what counts as changed all start from none).</summary>
    public static PictureLook BrightDay => new();

    public double this[LookKind kind]
    {
        get => _values[(int)kind];
        set => _values[(int)kind] = value;
    }

    /// <summary>Black and white.</summary>
    public bool Mono { get; set; }

    /// <summary>No colour work at all.</summary>
    public bool None => !Mono && _values.All(value => value == 0);

    public PictureLook Copy()
    {
        var copy = new PictureLook { Mono = Mono };
        _values.CopyTo(copy._values, 0);
        return copy;
    }

    public bool Same(PictureLook other)
        => Mono == other.Mono && _values.AsSpan().SequenceEqual(other._values);

    /// <summary>The values as the library takes them: each kind in order, then 1 for black and white.</summary>
    public float[] ForDll()
        => [.. _values.Select(value => (float)value), Mono ? 1f : 0f];
}
