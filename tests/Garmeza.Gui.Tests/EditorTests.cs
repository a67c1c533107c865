using Avalonia.Headless.XUnit;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The rules of the editor's timeline cuts, through the Timeline the editor builds.
public class EditorTests
{
    static Timeline Cutting(double seconds)
    {
        // As the editor opens a clip: its length, then the pieces laid over the whole of it.
        var timeline = new Timeline { Trimming = true, Duration = seconds };
        timeline.ClearPieces();
        return timeline;
    }

    [AvaloniaFact]
    public void A_split_leaves_two_halves_of_the_same_film_and_refuses_a_sliver()
    {
        var timeline = Cutting(20);
        Assert.True(timeline.SplitAt(5));
        var (first, second) = (timeline.Clips[0], timeline.Clips[1]);
        Assert.Equal((0d, 5d), (first.In, first.Out));
        Assert.Equal((5d, 20d, 5d), (second.In, second.Out, second.At));
        // Less than a frame from the cut: nothing to split.
        Assert.False(timeline.SplitAt(5 + timeline.FrameSeconds / 2));
    }

    [AvaloniaFact]
    public void A_trim_pulls_the_pieces_after_it_in_and_undo_and_redo_put_each_state_back()
    {
        var timeline = Cutting(20);
        timeline.SplitAt(10);
        var before = timeline.Snapshot();
        Assert.True(timeline.EndPieceAt(6));
        Assert.Equal(6, timeline.Clips[1].At, 3);
        var after = timeline.Snapshot();
        Assert.False(after.SameAs(before));

        timeline.Restore(before);
        Assert.Equal((10d, 10d), (timeline.Clips[0].Out, timeline.Clips[1].At));
        Assert.True(timeline.Snapshot().SameAs(before));
        timeline.Restore(after);
        Assert.True(timeline.Snapshot().SameAs(after));
    }

    [AvaloniaFact]
    public void The_last_piece_is_never_taken_out_and_speed_shortens_a_piece()
    {
        var timeline = Cutting(20);
        Assert.False(timeline.CutOut(0));
        timeline.SplitAt(10);
        Assert.True(timeline.SetSpeed(0, 2));
        Assert.Equal(5, timeline.Clips[1].At, 3);
        Assert.True(timeline.CutOut(0));
        Assert.Single(timeline.Clips);
    }
}
