// One umbrella for the undo stack: a step is a reversible edit (its undo and
// its redo) on any surface, and the panel's two arrows walk every surface's
// stack at once. Each view declares its Back and Forward; this file knows no
// profile, no config dictionary, no overlay. The back stack is capped at
// fifty steps, and every redo dies the moment a fresh edit lands: the pile
// is lost, like a journal's redo after a new command.
namespace Garmeza.Gui.Views;

public sealed class UndoStep
{
    public required Func<Task<bool>> Back { get; init; }
    public Func<Task<bool>>? Forward { get; init; }

    // The edit selected something while it ran: a pressed cell, a typed path.
    // Undo rides with that selection, so the card and the preview the user
    // is looking at are the ones the press touched. After [Until] the edit
    // can no longer be undone.
    public DateTime? Until { get; set; }

    /// <summary>
    /// A step with no Until never expires.
    /// </summary>
    public bool Live(DateTime now) => Until is not { } limit || now < limit;
}

public static class UndoSteps
{
    static readonly List<UndoStep> Backs = [], Forwards = [];
    static Task _going = Task.CompletedTask;
    static int _edits;

    // The clock Until is measured against.
    internal static Func<DateTime> Now { get; } = () => DateTime.UtcNow;

    public static UndoStep Done(UndoStep step)
    {
        Backs.Add(step);
        // Past fifty the oldest step is dropped, so very old edits cannot be undone.
        if (Backs.Count > 50)
            Backs.RemoveAt(0);
        Forwards.Clear();
        _edits++;
        return step;
    }

    public static bool Back()
    {
        var now = Now();
        // Expired steps are discarded before choosing, so Back always acts on the newest step that
        // is still live.
        Backs.RemoveAll(step => !step.Live(now));
        if (Backs.Count is 0)
            return false;
        var step = Backs[^1];
        Backs.RemoveAt(Backs.Count - 1);
        Run(step, back: true);
        return true;
    }

    // Back on one step, wherever it sits: a pressed cell's own arrow owes a
    // checker stone back and must not be eaten by a stranger's keystroke.
    public static bool Back(UndoStep step)
    {
        var at = Backs.IndexOf(step);
        if (at < 0 || !step.Live(Now()))
            return false;
        // Only the topmost step may go onto the redo pile; undoing one from further down would
        // leave redo replaying it out of order.
        var top = at == Backs.Count - 1;
        Backs.RemoveAt(at);
        Run(step, back: true, forward: top);
        return true;
    }

    public static bool Forward()
    {
        if (Forwards.Count is 0)
            return false;
        var step = Forwards[^1];
        Forwards.RemoveAt(Forwards.Count - 1);
        Run(step, back: false);
        return true;
    }

    // An act can sweep past live edits ("games up"), so a second one may
    // start before the first has finished writing. Chaining each act behind
    // the last serializes them: the walk starts from disk truth every time.
    static void Run(UndoStep step, bool back, bool forward = true) =>
        _going = Then(_going, step, back, forward);

    static async Task Then(Task before, UndoStep step, bool back, bool forward)
    {
        var edits = _edits;
        // A failure in an earlier act must not stop the ones queued behind it.
        try { await before; } catch (Exception) { }
        bool moved;
        try { moved = await (back ? step.Back() : step.Forward!()); }
        catch (Exception) { moved = false; }
        // A step whose act reports no change is dropped from both stacks.
        if (!moved)
            return;
        // An undone step goes to the redo pile only if it has a Forward and no fresh edit landed
        // meanwhile; a redone step goes back on the undo stack without clearing redo.
        if (back && forward && step.Forward is not null && edits == _edits) Forwards.Add(step);
        else if (!back) Backs.Add(step);
    }
}
