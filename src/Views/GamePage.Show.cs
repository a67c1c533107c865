/*
 * Shows a game on the page and keeps its state in step with which game is current. It picks the
 * newest shelf record it knows and resets the page when the game changes. It then draws what it
 * has, optionally re-reads shelves from settings, and redraws. A fresh cancellation token per call
 * lets a later Show stop an earlier one from drawing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class GamePage : UserControl, IHeaderTools, IDrawnLater, IKeepsPlace, IPaneRoom
{
    public async void Show(string game, SettingsModel settings, bool fromFolders = false, GameShelf shelf = null)
    {
        _settings = settings;
        var already = _read.FirstOrDefault(one => one.Game == game);
        // A cached record replaces the passed shelf only if it was read later; with no shelf
        // passed, any cached match is used.
        if (already != null && (shelf == null || already.ReadAt > shelf.ReadAt))
        {
            shelf = already;
        }
        var sameGame = game == Game;
        Game = game;
        // Cancelling first makes any earlier Show still awaiting see its token cancelled and skip
        // drawing.
        _reading.Cancel();
        _reading = new CancellationTokenSource();
        var cancel = _reading.Token;
        if (!sameGame)
        {
            _arrivals.Forget();
            ClosePane();
            _picks.Clear();
            _kept = null;
            _shown.Cancel();
            if (_body.Content is Control old)
            {
                Thumbnails.LetGo(old);
            }

            _body.Content = null;
            _backdrop.Content = null;
            _tabs = null;
            _tabPlaces.Clear();
            _kinds = Array.Empty<MatchFilter.Kind>();
            ShowFilter();
            // A new game: the drive that played the old one is left behind.
            _drive = null;
            Crumb(false);
            _scroll.Offset = new Avalonia.Vector(0, 0);
            _toRest = true;
            _launch = null;
            _program = null;
            _startKnown = false;
            Shelf = null;
            _drawn = "";
            // Completing the old task releases anything waiting on the previous game's first
            // drawing before a new one is created.
            _firstDrawing.TrySetResult();
            _firstDrawing = new TaskCompletionSource();
        }

        // Waits at most 300 ms; a slower Learn keeps running in the background.
        await Task.WhenAny(Learn(game), Task.Delay(300));
        if (shelf != null && !cancel.IsCancellationRequested)
        {
            Shelf = shelf;
            Draw();
        }

        if (fromFolders)
        {
            try
            {
                var read = await GameShelf.ReadAsync(settings, cancel);
                if (!cancel.IsCancellationRequested)
                {
                    _read = read;
                    // With no matching record, a new shelf holding only the game is drawn.
                    Shelf = read.FirstOrDefault(one => one.Game == game) ?? new GameShelf { Game = game };
                    Draw();
                    _ = Learn(game);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

