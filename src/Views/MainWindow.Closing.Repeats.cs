// The close, move and export-unhook handlers as the window's XAML once wired them, moved here from
// MainWindow.Handlers.cs. They repeat, one for one, the lambdas the constructor (MainWindow.Start.cs)
// hooks up, so this file is kept out of the build (see the csproj).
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
    private void OnExportUnhooked(object? sender, EventArgs e)
    {
        ExportCard.AwayChanged -= OnExportAwayChanged;
        ExportCard.Progressed -= ExportOnTaskbar;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // An export of this window's own keeps running in the background, and
        // the window closes once it is done.
        if (e.CloseReason == WindowCloseReason.WindowClosing && !_exiting)
        {
            var export = ExportCard.Running;
            if (export != null && !export.Abandoned && ReferenceEquals(export.Home, this))
            {
                // Cancelling and hiding keeps this window alive while the export still points at
                // it through Home. Closing it here would tear it down under the running export.
                e.Cancel = true;
                export.ToBackground(true);
                _closingWhenExported = true;
                Hide();
                return;
            }
        }

        _settingsView.CommitFolders();
        SavePlacement();

        _editorView.KeepBeforeClosing();
        _playerView.KeepBeforeClosing();
        _editorView.Close();
        _libraryView.StopBringing();

        // Last flush while the transport is still usable: a slider, a checkbox, or
        // a folder pick made just before closing must not be lost.
        if (_connected)
        {
            try
            {
                if (_save.IsEnabled)
                {
                    // The timer is stopped first so it cannot fire its own save while these final
                    // sends are in flight.
                    _save.Stop();
                    if (_settings.IsDirty)
                        _client.SendAsync("SET_CONFIG", _settings.PendingPayload()).Wait(TimeSpan.FromMilliseconds(500));
                    if (_gameList.ListDirty)
                        _client.SendAsync("SET_GAMELIST", _gameList.Payload()).Wait(TimeSpan.FromMilliseconds(500));
                    // A finding still unread defers the save too: the copy from this session would come
                    // back over what the recorder wrote since.
                    if (_gameList.Games.IsDirty && !_gamesUnread)
                        _client.SendAsync("SET_GAMES", _gameList.Games.Payload()).Wait(TimeSpan.FromMilliseconds(500));
                }

                _client
                    .SendAsync("WINDOW_CLOSED", null)
                    .Wait(TimeSpan.FromMilliseconds(500));
            }
            catch
            {
                // Best effort only; the process is exiting either way.
            }
        }
    }

    private void OnStateChanged(object? sender, PixelPointEventArgs e)
    {
        // Positions are traced only within 1.5 s of _tracedStateAt, so that only moves following
        // that mark are logged.
        if (WindowTrace.On && Environment.TickCount64 - _tracedStateAt < 1500)
            WindowTrace.Say($"window: at {Position.X},{Position.Y} +{Environment.TickCount64 - _tracedStateAt} ms");
        TrackNormalBounds();
        RememberPlacement();
    }

    private async void OnClosed(object? sender, EventArgs e)
    {
        // Flags and timers first, so nothing rearms while the transport is going down.
        _connected = false;
        // _closed is set before the awaits below, so work still queued on the dispatcher can see
        // that the window is gone.
        _closed = true;
        _poll.Stop();
        _levels.Stop();
        _sweep.Stop();
        _placement.Stop();
        if (Program.Instance is { } instance)
            instance.ActivationRequested -= OnActivationRequested;
        // This is async void, so OnClosed returns to Avalonia at this await while the disposal
        // carries on afterwards.
        await _client.DisposeAsync();
    }
}
