/*
 * Names event kinds and sides, and lays out a fixed-size event record that keeps its text in
 * inline byte buffers.
 */
namespace Garmeza.Gui.Media;

public enum EventKind
{
    Kill, Death, Assist, Objective, Round, Match, Accolade
}

public enum EventSide { Unknown, Ours, Theirs }

internal unsafe struct RdEvent
{
    public long WhenNs;
    public int Kind;
    public fixed byte Id[32];
    public fixed byte Detail[24];
    public int Side;
    public fixed byte Who[160];
    public int Round;
}
