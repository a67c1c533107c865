using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public partial class MainWindow
{
    /// <summary>Shows a notice over the window.</summary>
    private void Say(Notice notice) => Notices.Show(notice);

    /// <summary>The notice clock's beat: passing notices count down, and the clock stops once none is left to go.</summary>
    private void TickNotices()
    {
        Notices.Tick();
        WindNoticeClock();
    }

    /// <summary>Runs the notice clock while a passing notice is up and the window shows; stops it otherwise.</summary>
    private void WindNoticeClock()
    {
        if (Notices.Ticking && Notices.WindowShown) _noticeClock.Start();
        else _noticeClock.Stop();
    }

    /// <summary>
    /// Keeps each notice in step with the cards: while a card is open, a notice that would take the
    /// window elsewhere keeps its click and buttons to itself.
    /// </summary>
    private void KeepNoticesPlaced()
    {
        foreach (var card in Notices.Drawn)
        {
            if (card is NoticeCard notice) notice.ModalOpen = Modals.IsOpen;
        }
    }

    /// <summary>Tells the notices whether the window can be seen at all: not minimised, not hidden.</summary>
    private void ShowNoticesWhetherShown()
    {
        Notices.WindowShown = IsVisible && WindowState != WindowState.Minimized;
        WindNoticeClock();
    }
}
