using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Linux;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class MainWindow : Window
{
    // The export moved away or finished: the taskbar follows it, and a close
    // that waited for it goes through once nothing is running any more.
    private void OnExportAwayChanged()
    {
        ShowExportAway();
        ExportOnTaskbar();
        // The flag is cleared before Close so that a later progress change cannot close the window
        // a second time. The Close below comes back through OnClosing with no export running, so
        // it goes straight through.
        if (_closingWhenExported && ExportCard.Running is null && !_askingExit)
        {
            _closingWhenExported = false;
            Close();
        }
    }

    // OnClosing, OnClosed, OnStateChanged and OnExportUnhooked repeat the constructor's lambdas;
    // they stand in MainWindow.Closing.Repeats.cs, out of the build.

    // The blend's loudness is the player's.
    private double BlendLoudness() => _playerView.Loudness;

    // Window shortcuts: only with Control held, and only while no card or modal
    // is up and no hotkey box is capturing keys.
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Masking out Shift lets both Ctrl and Ctrl+Shift through, while any combination with Alt
        // or Meta is refused.
        if (e.Handled || (e.KeyModifiers & ~KeyModifiers.Shift) != KeyModifiers.Control || Modals.Top != null || Modals.IsOpen)
            return;
        if (FocusManager?.GetFocusedElement() is HotkeyBox hot && hot.IsCapturing)
            return;

        // Ctrl+Tab walks the pages, Ctrl+Shift+Tab walks them backwards.
        if (e.Key == Key.Tab)
        {
            StepPlace(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
            e.Handled = true;
            return;
        }

        // Digit and B shortcuts take Control alone, so Ctrl+Shift+1 or Ctrl+Shift+B does nothing.
        if (e.KeyModifiers != KeyModifiers.Control)
            return;

        // Ctrl+1 through Ctrl+7, in row order. Top row and keypad take the same keys.
        int shortcut = e.Key switch
        {
            >= Key.D1 and <= Key.D7 => e.Key - Key.D1,
            >= Key.NumPad1 and <= Key.NumPad7 => e.Key - Key.NumPad1,
            _ => -1,
        };
        // The shortcut index runs 0 to 6, so PlaceOrder needs at least seven entries. A page with
        // no row falls through, and its key matches nothing further down.
        if (shortcut >= 0 && _navRows.TryGetValue(PlaceOrder[shortcut], out var asked))
        {
            PressPlace(asked);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.B)
        {
            OnSidebarToggle(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    // Whether the row is there to be walked to at all: shown and enabled.
    private bool NavShown(string id) => _navRows.TryGetValue(id, out var row) && row.IsVisible && row.IsEnabled;

    // Whether the row is the checked one.
    private bool NavFocused(string id) => _navRows[id].IsChecked == true;

    // A left click released on the title scrolls the home or history page back to the top.
    private void OnTitleReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;
        var head = PageTitle.Bounds;
        // The release can land outside the title after a drag. GetPosition is relative to
        // PageTitle, so the hit rectangle starts at the origin with the title's size.
        if (!new Rect(head.Size).Contains(e.GetPosition(PageTitle)))
            return;
        if (ReferenceEquals(PageHost.Content, _homeView))
            _homeView.ToTop();
        else if (ReferenceEquals(PageHost.Content, _historyView))
            _historyView.ToTop();
    }

    private void OnSpacerSide(bool beside)
    {
        _cornerBeside = beside;
        // The last asked corner is applied again, now with the new side.
        FloatCorner(_cornerAsked);
    }

    private void OnSpacerRatio(double offset) => FloatCorner(offset > 0.5);

    // Logs a press on a band, with where it landed and on what.
    private static void TraceBandPress(string what, ref BandPress press)
    {
        if (WindowTrace.On)
            WindowTrace.Say($"band: press, clicks {press.e.ClickCount}, "
                + $"at {press.at.X:0},{press.at.Y:0} on "
                + $"{press.e.Source?.GetType().Name}: {what}");
    }

    private nint FloorSignal(nint handle, uint message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != 0x0214)
            return 0;
        HoldTheFloor(handle, (int)wParam, lParam);
        handled = true;
        return 1;
    }

    // True when the devices are the same: the same count, and the same id, name and
    // detail at every place in the list.
    internal static bool SameDevices(IReadOnlyList<AudioInput> now, IReadOnlyList<AudioInput> before)
        => now.Count == before.Count && now.Select(DeviceKey).SequenceEqual(before.Select(DeviceKey));

    /// <summary>
    /// Tabs keep the fields apart, so an id of "a" with a name of "bc" does not read the same as an
    /// id of "ab" with a name of "c".
    /// </summary>
    internal static string DeviceKey(AudioInput device) => device.Id + "\t" + device.Name + "\t" + device.Detail;

    // The share of the way travelled so far, rounded to the tick's scale; the whole way once done.
    private static double SliceMoment(double from, double to, ref SliceTick tick)
        => tick.done >= 1 ? to - from : Math.Round((to - from) * tick.eased * tick.scale) / tick.scale;
}
