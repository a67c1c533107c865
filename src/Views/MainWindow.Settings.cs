using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views
{
    public partial class MainWindow : Window
    {
        // What one press means to a game running in front of the window.
        public enum GameMove
        {
            Nothing,
            Minimize,
            CloseToTray,
            Reopen,
            ReopenMinimized,
        }

        struct Edges
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        // An item with a thin mark at its left edge, the content centred beside it.
        static readonly FuncControlTemplate<ContentControl> MarkedTemplate = new((owner, scope) =>
        {
            // ClipToBounds stays off here and on the grid, because the mark's -2 left margin draws
            // it past the item's edge.
            var root = new Border { Name = "Root", ClipToBounds = false };
            scope.Register("Root", root);
            root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            root.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            var grid = new Grid { ClipToBounds = false };
            root.Child = grid;
            var mark = new Border
            {
                Name = "Mark",
                Width = 3,
                CornerRadius = new CornerRadius(0, 2, 2, 0),
                Margin = new Thickness(-2, 1, 0, 1),
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsHitTestVisible = false,
            };
            scope.Register("Mark", mark);
            grid.Children.Add(mark);
            var presenter = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            grid.Children.Add(presenter);
            return root;
        });

        // The export opener of another version (CaptionsChosen) stands in MainWindow.Export.Foreign.cs,
        // out of the build; ShareAsync (MainWindow.Export.cs) is this program's.

        // Asks for the Stream Deck software to open the plugin's install
        // prompt. True when it was asked for.
        async Task<bool> InstallStreamDeck(bool remind)
        {
            // Only an unprompted install, not a reminder, skips the confirmation card, and only
            // while the plugin is still Behind.
            var firstTime = !remind && SettingsView.Deck == DeckPlugin.Behind;
            // The app is checked before the package so the message names the first thing missing.
            if (!StreamDeck.SoftwareInstalled)
            {
                Say(new Notice { Title = Language.Of("The Stream Deck app was not found on this computer."), Tone = NoticeTone.Problem });
                return false;
            }
            if (StreamDeck.Package == null)
            {
                Say(new Notice { Title = Language.Of("The Stream Deck plugin was not found next to GARMEZA."), Tone = NoticeTone.Problem });
                return false;
            }
            if (!firstTime)
            {
                var card = new StreamDeckCard(remind);
                await Modals.ShowAsync(card);
                if (!card.Install) return false;
            }
            if (!StreamDeck.Install())
            {
                Say(new Notice { Title = Language.Of("The Stream Deck app could not be opened."), Tone = NoticeTone.Problem });
                return false;
            }
            return true;
        }

        // Tells the client the window stepped beside a game, or came back.
        // Best-effort: a client that is not running needs nothing.
        async void SendAway(bool away)
        {
            // A failed send clears _awaySaid, so the away state counts as not yet told.
            try { await _client.SendAsync("WINDOW_AWAY " + (away ? "1" : "0")); }
            catch (Exception) { _awaySaid = null; }
        }

        // The settings page open in the settings, kept while another page of the window shows.
        private SettingCategory? _category;

        // The settings page on screen, or null while the window shows another page.
        private SettingCategory? SettingsShown => ReferenceEquals(PageHost.Content, _settingsPage) ? _category : null;

        // Shows one page of the settings, asked for by the sidebar, a link or the window's history.
        private async Task SelectCategoryAsync(SettingCategory category)
        {
            _category = category;
            if (category.Id != "search") _lastSettingsPage = category.Id;
            // The title strip and the sidebar say which page shows.
            if (ReferenceEquals(PageHost.Content, _settingsPage)) ShowPageTitle(SettingsTitle(category));
            _settingsPage.Shown(category);
            // The capture page is the list of what is recorded; every other page is the settings view's.
            _settingsPage.Body = category.Id == "capture" ? _gameListView : _settingsView;
            if (!_settingsLoaded) await LoadSettingsAsync();
            _settingsView.Show(category, _settings, _audioDevices, _presets, _hdrAvailable, _tenBitCodecs, _library, null, _target, _codecs, null, _displays);
        }

        // Shows what a search of every setting finds; leaving the search goes back to the page it left.
        private async Task SearchSettingsAsync(string text)
        {
            if (text.Length == 0)
            {
                await SelectCategoryAsync(SettingCatalog.Categories.FirstOrDefault(one => one.Id == _lastSettingsPage) ?? SettingCatalog.FirstOpened);
                return;
            }
            await SelectCategoryAsync(SettingCatalog.Search(text));
        }
    }
}
