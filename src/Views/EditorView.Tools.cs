using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The Edit page: open a clip or a screenshot, step through it, trim and
/// cut it down, and export the result.</summary>
public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>The tool rail down the editor's left: the tools in three groups
    /// at the top, and the keyboard shortcuts at the bottom.</summary>
    private Border BuildRail()
    {
        _speedKey = ToolKey("\uF493", () => Language.Of("Video speed (Ctrl+R)"), ShowSpeeds, 18);
        _cropKey = ToolKey("\uE5E9", () => Language.Of("Crop (Shift+C)"), ToggleFraming, 18);
        _turnKey = ToolKey("\uEF87", () => Language.Of("Rotate right (R)"), () => TurnPieces(1), 18);
        _hideKey = ToolKey("\uE233", () => Language.Of("Blur (B)"), ToggleHiding, 18);
        // These keys may turn themselves off; the page takes the keyboard back, as the strip does.
        _backKey = ToolKey("\uE0C7", () => Language.Of("Undo"), () => { UndoCut(); Focus(); }, 20);
        _onKey = ToolKey("\uE0BF", () => Language.Of("Redo"), () => { RedoCut(); Focus(); }, 20);
        _resetCut = ToolKey("\uE177", () => Language.Of("Removes any edits made"), () => { ResetRange(); Focus(); }, 18);
        _resetCut.IsEnabled = false;
        _addKey = ToolKey("\uE00D", () => Language.Of("Add clips and pictures after the end of the edit"), ShowAddChoices, 18);
        _textKey = ToolKey("\uF42F", () => Language.Of("Add text (T)"), () => AddText(_timeline.Position), 18);
        _penKey = ToolKey("\uED67", () => Language.Of("Draw (D)"), ToggleInk, 18);
        Washes(_penKey);
        _keysKey = ToolKey("\uEAB1", () => Language.Of("Keyboard shortcuts"), ShowShortcuts, 18);
        _resetApart = new Border { Height = 1, Background = Palette.Edge, Margin = new Thickness(6, 5) };

        _railTop = new StackPanel { Spacing = RailLevels[0].Item2 };
        // The groupings inside _railTop: add | pieces | undo and reset.
        _railGroups.Clear();
        foreach (var group in new Control[][]
        {
            [_addKey, _textKey, _penKey],
            [_speedKey, _cropKey, _turnKey, _hideKey],
            [_backKey, _onKey, _resetApart, _resetCut]
        })
            _railGroups.Add(group.OfType<Control>().ToList());
        _railGaps.Clear();
        _railGaps.AddRange(_railGroups.Skip(1).Select(_ => new Border { Height = RailLevels[0].Item1 }));

        _railHides.Clear();
        _railHides.AddRange(new Control[] { _turnKey, _speedKey, _hideKey, _penKey, _textKey, _resetCut, _resetApart });
        _railMoved = -1;
        LayRail(0);

        var bottom = new StackPanel { Spacing = 4 };
        bottom.Children.Add(_keysKey);

        DockPanel.SetDock(_railTop, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        var rail = new Border { Margin = new Thickness(0, 0, 12, 0), Child = new DockPanel { LastChildFill = false, Children = { _railTop, bottom } } };
        rail.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
                FitRail();
        };

        ShowTools();
        return rail;
    }

    /// <summary>A key of the rail: its glyph at a size, its tip said again whenever the words change.</summary>
    private Button ToolKey(string glyph, Func<string> tip, Action press, double size)
    {
        var key = ToolKey(glyph, press);
        key.Width = key.Height = size + 14;
        key.Content = Icons.Ink(glyph, size);
        ToolTip.SetPlacement(key, PlacementMode.Right);
        Says(() =>
        {
            ToolTip.SetTip(key, tip());
            AutomationProperties.SetName(key, tip());
        });
        return key;
    }

    /// <summary>A control's full stacked height, both margins.</summary>
    private static double Tall(Border space) =>
        space.Height + space.Margin.Top + space.Margin.Bottom;

    private void ShowRail()
    {
        if (_rail != null)
            _rail.IsVisible = !_still && !Filling && HasFile;
    }

    /// <summary>Puts the blade away and redraws the timeline.</summary>
    private void ShowTools()
    {
        _timeline.Blade = false;
        _timeline.InvalidateVisual();
    }

    private void ShowSpeeds()
    {
        if (_speedKey == null || Reviewing || _still || _info == null)
            return;
        if (_speedMenu == null)
        {
            _speedMenu = new MenuFlyout { Placement = PlacementMode.RightEdgeAlignedTop };
            foreach (var rate in PieceSpeeds)
            {
                var item = new MenuItem { Header = Timeline.SpeedText(rate), Tag = rate };
                item.Click += (_, _) => SetPieceSpeed(rate);
                _speedMenu.Items.Add(item);
            }
            _speedMenu.Opening += (_, _) =>
            {
                // The speed the piece in hand currently sits at, off the timeline.
                var current = _timeline.OnPicked(() =>
                {
                    var index = PieceInHand();
                    return index < 0 ? 1.0 : _timeline.Speeds[index];
                });
                foreach (var flyoutItem in _speedMenu.Items.OfType<MenuItem>())
                    flyoutItem.Icon = flyoutItem.Tag is double rate && Math.Abs(rate - current) < 1e-9
                        ? Icons.Ink("\uE460", 14, null) : null;
            };
            _speedMenu.Closed += MenuClosed;
        }
        _speedMenu.ShowAt(_speedKey);
    }

    /// <summary>The choices for adding at the end of the edit.</summary>
    private void ShowAddChoices()
    {
        if (_addKey == null || Reviewing || _still || _info == null)
            return;
        ChooseOnCardAsync();
    }

    /// <summary>Asks where the clips and pictures to add come from — the Library or the computer — and adds
    /// them after the end of the edit.</summary>
    private async Task ChooseOnCardAsync()
    {
        if (ModalLayer.For(this) is not { IsOpen: false } layer) return;
        var card = new AddChoiceCard();
        await layer.ShowAsync(card);
        if (card.Library == true)
        {
            var pick = await PickFromLibraryAsync(Language.Of("Add from the Library"), _ => Language.Of("Add"), false, true);
            if (pick is { Result.Count: > 0 }) AddClips(pick.Result);
        }
        else if (card.Library == false) await AddClipsFromPickerAsync();
        Focus();
    }

    /// <summary>As many recent files as one row of tiles holds at this width (a tile 208 wide, 12 between);
    /// the strip is filled again when that number changes.</summary>
    private void FitRecent(double width)
    {
        int fit = Math.Max(1, (int)((width + 12) / (208 + 12)));
        if (fit == _recentFit) return;
        _recentFit = fit;
        if (_recent != null && _recentSettings != null && _recentBox?.Parent != null)
            _recent.ShowRecent(_recentSettings, _recentFit, !Reviewing);
    }

    /// <summary>The speed menu gives the keys back to the view once it closes.</summary>
    private void MenuClosed(object? sender, EventArgs e) => Focus();

    /// <summary>Picks one or more files from the Library and opens them: one
    /// on its own, several edited together.</summary>
    private async Task OpenFromLibraryAsync()
    {
        if (_recentSettings == null)
        {
            BackRequested?.Invoke();
            return;
        }

        var card = await PickFromLibraryAsync(Language.Of("Open from the Library"),
            count => Language.Of(count > 1 ? "Edit together" : "Open"), !Reviewing, !Reviewing);
        if (card == null || card.Result.Count == 0)
            return;

        if (card.Result.Count > 1)
        {
            ShowTogether(card.Result);
            return;
        }

        Show(new Opening(card.Result[0], card.Listing));
    }

    /// <summary>A picker card over the page, with the Library's settings, its
    /// favourites and its folders. Nothing is shown when the Library is not in
    /// use or another card is already open.</summary>
    private async Task<LibraryPickCard?> PickFromLibraryAsync(string title, Func<int, string> answer, bool clipsOnly, bool many)
    {
        if (_recentSettings is not { } settings || _stars is not { } stars
            || ModalLayer.For(this) is not { IsOpen: false } stage)
            return null;

        var card = new LibraryPickCard(title, answer, settings, stars, _libraryFolders?.Invoke() ?? new LibraryFolders(), clipsOnly, many);
        await stage.ShowAsync(card);
        return card;
    }

    /// <summary>Shows every keyboard shortcut the editor responds to.</summary>
    private void ShowShortcuts() => ShowShortcutsAsync();

    private int PieceInHand() => _timeline.SelectedPiece >= 0 ? _timeline.SelectedPiece : _timeline.PieceIndexAt(_timeline.Position);

    /// <summary>A transport key showing the given glyph, with its tip also
    /// serving as its automation name.</summary>
    private static Button TransportKey(Control glyph, string tip, double width = 36)
    {
        var key = new Button { Content = glyph, Width = width, Height = 32, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        NamedByTip(key);
        ToolTip.SetTip(key, tip);
        return key;
    }

    /// <summary>Keeps a control's automation name matching its drawn tip, so a
    /// screen reader says the wording the tip and the target already carry.</summary>
    private static void NamedByTip(Control key) =>
        key.PropertyChanged += (_, change) =>
        {
            if (change.Property == ToolTip.TipProperty)
                AutomationProperties.SetName(key, change.NewValue as string);
        };

    /// <summary>A labelled key for one of the timeline's row steps, with its
    /// mark before or after the words. Hovering the key offers the step on
    /// the timeline.</summary>
    private Button RowKey(Control mark, Func<string> label, Func<string> tip, Timeline.RowStep step, bool markAfter = false)
    {
        var words = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        mark.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(markAfter ? words : mark);
        content.Children.Add(markAfter ? mark : words);

        var key = new Button { Height = 32, MinWidth = 0, Padding = new Thickness(11, 0, 12, 0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Content = content };
        Says(() => { words.Text = label(); AutomationProperties.SetName(key, words.Text); ToolTip.SetTip(key, tip()); });
        key.PointerEntered += (_, _) => _timeline.OfferStep(step);
        key.PointerExited += (_, _) => _timeline.OfferStep(Timeline.RowStep.None);
        return key;
    }

    /// <summary>A chip that steps through the media: the glyph's action on top
    /// and the step size beneath.</summary>
    private Button StepKey(string glyph, string seconds, bool forward) =>
        TransportKey(new KeyFace(glyph, seconds, forward, 17, 15, true), "", 34);

    /// <summary>A stage with the dark theme variant, whatever the theme behind it.</summary>
    private static Control OnBlack(Control stage) => new ThemeVariantScope
    {
        RequestedThemeVariant = ThemeVariant.Dark, Child = stage,
        [!TextElement.ForegroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillColorPrimaryBrush"),
    };

    public string FilePath => _path;

    /// <summary>Whether the editor has this file open, on its own or as one of
    /// the files edited together.</summary>
    public bool Holds(string path) =>
        string.Equals(_path, path, StringComparison.OrdinalIgnoreCase)
        || _together is { } together && IsTheJoin(_path)
            && together.Paths.Any(one => string.Equals(one, path, StringComparison.OrdinalIgnoreCase));

    public bool HasFile => _path.Length > 0;

    /// <summary>Every file the editor uses: the open ones, the pictures on the
    /// timeline and the pictures the undo and redo steps still refer to.</summary>
    public IReadOnlyList<string> FilesOpen =>
        (_together?.Paths ?? Enumerable.Empty<string>()).Append(_path)
            .Concat(_timeline.PicturePaths)
            .Concat(_stepsBack.Concat(_stepsOn).SelectMany(PicturesOf))
            .Where(path => path.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static IEnumerable<string> PicturesOf(CutState state) =>
        state.Pieces.Select(piece => piece.Picture).OfType<string>()
            .Concat((state.Lines ?? Enumerable.Empty<Timeline.LineState>())
                .SelectMany(line => line.Pieces).Select(piece => piece.Picture).OfType<string>());

    public bool HasClipForAdding =>
        !Reviewing && HasFile && _info != null && !_still && _pendingOpen == 0;

    /// <summary>Whether there is an edit that would be lost: changed since it
    /// was opened and since it was last exported.</summary>
    public bool HoldsWork =>
        !Reviewing && HasFile && !_still && _info != null && _stepsBack.Count > 0
        && (_openedCut == null || !CutNow().SameAs(_openedCut))
        && (_exportedCut == null || !CutNow().SameAs(_exportedCut))
        && !KeptAsItStands;

    public static ConfirmCard DiscardCard(bool deleting = false) => deleting
        ? new ConfirmCard(Language.Of("Discard the edit in progress?"),
            Language.Of("The Editor has an edit of this clip that hasn't been exported. Deleting the clip discards it, and its changes can't be brought back."),
            Language.Of("Delete"), null)
        : new ConfirmCard(Language.Of("Discard the edit in progress?"),
            Language.Of("The Editor has an edit that hasn't been exported, and its changes can't be brought back."),
            Language.Of("Discard"), null);

    public Func<string, bool>? TakesWorkWith { get; set; }

    /// <summary>A file or a folder has gone: if the editor has it, or anything
    /// under it, open, the editor empties.</summary>
    public void FileGone(string path)
    {
        var folder = Path.TrimEndingDirectorySeparator(path) + Path.DirectorySeparatorChar;
        bool Gone(string one) =>
            string.Equals(one, path, StringComparison.OrdinalIgnoreCase)
            || one.StartsWith(folder, StringComparison.OrdinalIgnoreCase);

        if (HasFile && (Gone(_path) || _together is { } together && together.Paths.Any(Gone)))
            ShowNothing();
    }

    private void ShowNothing()
    {
        PutDownKept();
        LetGoOfEdit();
        PutAwayLayerBox(false);
        Suspend();
        _original = null;
        KeepBarPictures(null, default(ClipInfo?), Array.Empty<double>());
        LeaveTogether();
        ResetZoom(true);
        ForgetWebcam();
        _path = "";
        ShowGround();
        _info = null;
        HoldControls(false);
        SetOrder(Array.Empty<string>());
        ResetStillEdits();
        ShowStill(false);
        _title.Text = Language.Of("Nothing open");
        _allEvents = Array.Empty<GameEvent>();
        ShowMatch(null);
        ShowCloseKey(false);
        ShowKeyRows(false);
        ShowMoments();
        ShowBar(false);
        Summarise();
        _message.Children.Clear();
        _message.IsVisible = false;
        _showingPicture = false;
        BuildEmpty();
        if (_recent != null && _recentSettings != null && _recentBox?.Parent != null)
            _recent.ShowRecent(_recentSettings, _recentFit, !Reviewing);
        ShowEmpty(true);
    }

    /// <summary>Connects the editor to the Library: its settings, its file
    /// actions and folders, and the strip of recent files shown when nothing
    /// is open.</summary>
    public void UseLibrary(SettingsModel settings, FileActions actions, Func<LibraryFolders>? folders = null)
    {
        _recentSettings = settings;
        settings.Changed += OverlaySettingsChanged;
        settings.Changed += WebcamSettingsChanged;
        settings.Changed += ShowEndKey;
        OverlaySettingsChanged();
        ShowEndKey();
        _stars = actions.Stars;
        _files = actions;
        _libraryFolders = folders;
        ShowStar();

        var strip = new LibraryView();
        strip.Use(actions with
        {
            Play = Show,
            Edit = opening =>
            {
                if (Reviewing)
                {
                    EditRequested?.Invoke(opening);
                    return;
                }
                Show(opening);
            },
            EditTogether = paths =>
            {
                if (Reviewing)
                {
                    EditTogetherRequested?.Invoke(paths);
                    return;
                }
                ShowTogether(paths);
            }
        });
        _recent = strip;
        UsePlaylistMenus(settings, actions);
        _recentBox = new Border { Margin = new Thickness(0, 16, 0, 0), Child = strip };
        strip.PageRequested += token => PageRequested?.Invoke(token);
        strip.ShowsNothingCardChanged += () =>
        {
            if (_recentHeading is { } heading)
                heading.IsVisible = !strip.ShowsNothingCard;
        };
        SizeChanged += (_, e) => FitRecent(e.NewSize.Width);

        if (!HasFile)
            ShowNothing();
    }

    /// <summary>Opens a file picked from the disk.</summary>
    private async Task PickFileAsync()
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
            return;

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Language.Of(Reviewing ? "Open a clip or a screenshot" : "Open a video"),
            AllowMultiple = false,
            FileTypeFilter = Reviewing
                ? new[]
                {
                    new FilePickerFileType(Language.Of("Videos and pictures")) { Patterns = FileKinds.VideoPatterns.Concat(FileKinds.PicturePatterns).ToArray() },
                    new FilePickerFileType(Language.Of("Videos")) { Patterns = FileKinds.VideoPatterns },
                    new FilePickerFileType(Language.Of("Pictures")) { Patterns = FileKinds.PicturePatterns },
                }
                : new[]
                {
                    new FilePickerFileType(Language.Of("Videos")) { Patterns = FileKinds.VideoPatterns },
                },
        });

        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            Show(path);
    }

    public void Show(Opening opening)
    {
        SetOrder(opening.Order);
        Show(opening.Path);
        CarryOnFrom(opening);
    }
}
