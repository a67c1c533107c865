/*
 * Drives the shell's views under Avalonia's headless platform. The [AvaloniaFact] tests build,
 * show and press real controls inside the TestApp. The [Fact] tests check plain logic: the reasons
 * the rail keys give, and the meter easing. Each test acts through public calls or raised events,
 * then reads back the state the view exposes.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The rules of the shared views: notices, cards, the rail's keys and the row of keys.
public class ShellViewsTests
{
    [AvaloniaFact]
    public void A_notice_with_a_shown_key_takes_its_card_and_settling_clears_it()
    {
        var stack = new NoticeStack();
        var changes = 0;
        stack.Changed += () => changes++;
        stack.Show(new Notice { Title = "Saving", Key = "save", Waiting = true });
        // The same key replaces the earlier card instead of stacking a second one.
        stack.Show(new Notice { Title = "Saved", Key = "save" });
        var card = Assert.Single(stack.Drawn);
        Assert.Equal("Saved", ((NoticeCard)card).Notice.Title);
        Assert.True(stack.Ticking);
        stack.Clear("save");
        Assert.Empty(stack.Drawn);
        // Two shows and one clear each raise Changed once, giving 3.
        Assert.Equal(3, changes);

        // Without a reason, the message is cut after its first sentence into title and body. With
        // a reason, the whole message stays the title and the reason becomes the body.
        Assert.Equal(("Disk full.", "Free some room."), NoticeStack.Split("Disk full. Free some room.", null));
        Assert.Equal(("Disk full. Free some room.", "why"), NoticeStack.Split("Disk full. Free some room.", "why"));
        // Reason trims, capitalises the first letter and adds a full stop, but keeps existing end
        // punctuation such as "?".
        Assert.Equal("Disk full.", NoticeStack.Reason(" disk full "));
        Assert.Equal("Gone?", NoticeStack.Reason("gone?"));
    }

    [AvaloniaFact]
    public void A_confirm_card_says_yes_only_through_its_button_and_closes_once()
    {
        var card = new ConfirmCard("Discard?", "It can't be brought back.", "Discard");
        var closed = 0;
        card.Closed += () => closed++;
        card.Cancel();
        card.Close();
        Assert.False(card.Result);
        // Cancel followed by Close still raises Closed once. Result stays false because only the
        // confirm button sets it.
        Assert.Equal(1, closed);
        Assert.False(card.SizesToContent);
    }

    [AvaloniaFact]
    public void A_card_opens_over_the_page_and_escape_cancels_it()
    {
        var layer = new ModalLayer();
        var window = new Window { Content = layer };
        window.Show();
        var card = new ConfirmCard("Discard?", "It can't be brought back.", "Discard");
        // The task is not awaited, so the test can press Escape while the card is still open.
        var shown = layer.ShowAsync(card);
        Assert.True(layer.IsOpen);
        Assert.Same(card, layer.Top);
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        // Escape cancels the top card and completes the task before KeyPress returns.
        Assert.True(shown.IsCompleted);
        Assert.False(layer.IsOpen);
        Assert.False(card.Result);
    }

    [Fact]
    public void The_rail_keys_say_why_the_engine_cannot_act()
    {
        var stopped = new EngineStats();
        Assert.NotNull(RailActions.BufferReason(stopped));
        Assert.NotNull(RailActions.ShotReason(stopped));
        // With no target, the buffer key is allowed, but saving and recording each give a reason.
        var waiting = EngineStats.Parse(["running=1", "capturing=1", "no_target=1"]);
        Assert.Null(RailActions.BufferReason(waiting));
        Assert.NotNull(RailActions.SaveReason(waiting));
        Assert.NotNull(RailActions.RecordReason(waiting));
        var holding = EngineStats.Parse(["running=1", "capturing=1", "buffered_seconds=30"]);
        Assert.Null(RailActions.SaveReason(holding));
        Assert.Null(RailActions.RecordReason(holding));
        // Pausing blocks saving even with 30 seconds buffered.
        Assert.NotNull(RailActions.SaveReason(EngineStats.Parse(["running=1", "capturing=1", "paused=1", "buffered_seconds=30"])));
        Assert.True(SidebarStats.Unheard(waiting));
        Assert.False(SidebarStats.Unheard(holding));
    }

    [AvaloniaFact]
    public void A_flipping_row_shows_the_other_choice_and_a_press_picks_it()
    {
        var looks = new Segments { Flips = true };
        looks.Add(null, () => "Fill");
        looks.Add(null, () => "Fit");
        looks.On = 0;
        int? picked = null;
        looks.Picked += index => picked = index;
        // With Flips set, the row draws one button labelled with the choice that is not on. Here
        // On is 0, so the button shows "Fit" and a press picks index 1.
        var key = Assert.IsType<Button>(Assert.Single(((StackPanel)looks.Child!).Children));
        Assert.Equal("Fit", ((TextBlock)((StackPanel)key.Content!).Children[0]).Text);
        key.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(1, picked);
    }

    [Fact]
    public void A_meter_rises_quicker_than_it_falls_and_lands_on_its_target()
    {
        // Over the same 0.05 step, a rise from 0 to 1 covers more ground than a fall from 1 to 0.
        var up = SidebarStats.Ease(0, 1, 0.05, false);
        var down = 1 - SidebarStats.Ease(1, 0, 0.05, false);
        Assert.True(up > down);
        var shown = 0d;
        // With the last argument true, repeated 16 ms steps must reach exactly 0.5 within 200
        // steps. The loop stops once the value lands.
        for (var step = 0; step < 200 && shown != 0.5; step++) shown = SidebarStats.Ease(shown, 0.5, 0.016, true);
        Assert.Equal(0.5, shown);
    }
}
