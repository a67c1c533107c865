/*
 * Declares an immutable value record bundling a position, brush, text, mark and count.
 */
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Unset optional fields default to false, empty text and the largest possible Rank.
/// </summary>
public readonly record struct Moment(double At, IBrush Colour, string Says, MomentMark Mark, int Count,
    bool Below = false, string Other = "", int Rank = int.MaxValue);
