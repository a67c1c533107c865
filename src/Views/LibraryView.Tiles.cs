using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The tiles: each stands at its size at once and is filled in only once it comes near
/// the part of the list that is seen.</summary>
public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>How tall a tile's picture is: the width it is given, at 16:9.</summary>
    private double ShotTall => Math.Round(_shot * 9 / 16);

    /// <summary>The size the pictures are asked for.</summary>
    private Thumbnails.Box ShotBox => Thumbnails.Box.Of(_shot, ShotTall, Thumbnails.Scale);

    /// <summary>One tile's whole size, gutter included, before the tiles have been measured.</summary>
    private Size TileSize() => new(Tiles.Pitch,
        _body + TileInset.Top + TileInset.Bottom + 2 + TileGutter.Bottom);

    /// <summary>A file's tile: it takes presses at once and is filled in by <see cref="Realize"/>.</summary>
    private Border BuildTile(FileInfo file)
    {
        string path = file.FullName;
        var tile = Shell(path);
        _reread.AddOrUpdate(tile, () =>
        {
            if (tile.Child is not Unbuilt) return;
            var loading = CancellationTokenSource.CreateLinkedTokenSource(_loading.Token);
            _building.AddOrUpdate(tile, loading);
            var shot = new Border { Classes = { "shot" } };
            var picture = new Grid();
            var hdr = HdrTag(shot);
            var (starBox, star) = BuildStar(Stars.Contains(path));
            star.PointerPressed += (_, e) => StarPressed(file, star, e);
            picture.Children.Add(shot);
            picture.Children.Add(hdr);
            picture.Children.Add(starBox);
            picture.Children.Add(BuildPickCheck());
            picture.Children.Add(PictureEdge.Build(4));
            var (name, facts) = Words();
            var stack = new StackPanel { Children = { picture, name, facts } };
            WrittenName? written = Named(_settings, _written, file);
            MediaDetails? read = null;
            ShortenName(name, file);
            LabelFileTile(file, written, read, name, facts, tile, hdr, star);
            SizeFileTile(stack, shot, picture, name, facts);
            tile.Child = stack;

            var box = ShotBox;
            LoadThumbnail(shot, path, Thumbnails.VersionOf(file), _quietListing, loading.Token, box);
            LoadDetails(file, loading.Token, details =>
            {
                read = details;
                LabelFileTile(file, written, read, name, facts, tile, hdr, star);
            });
            _says.AddOrUpdate(tile, () => LabelFileTile(file, written, read, name, facts, tile, hdr, star));
            _widen.AddOrUpdate(tile, () =>
            {
                SizeFileTile(stack, shot, picture, name, facts);
                if (written is null) ShortenName(name, file);
                box = ReloadShot(shot, file, box, loading);
            });
            if (_matchesNow is { } matches) ShowMatch(tile, file, matches, false);
            _hover ??= new HoverPreview.Hands(Menu(), PickForHover, OnKeyDown);
            HoverPreview.Attach(shot, picture, path, Thumbnails.VersionOf(file), loading.Token,
                Open, ListedPaths, hands: _hover);
        });
        return tile;
    }

    /// <summary>A folder's tile, or the tile that lists everything below the top folder.</summary>
    private Border BuildFolderTile(string path, string title, DirectoryInfo folder, int count, bool game)
    {
        var tile = Shell(path);
        bool all = IsAllEntry(path);
        bool added = _folderTab is not null;
        var kind = _kind;
        _reread.AddOrUpdate(tile, () =>
        {
            if (tile.Child is not Unbuilt) return;
            var shot = new Border { Classes = { "shot" }, Child = Icons.Ink(all ? "\uE90B" : "\uE8EB", Math.Max(24, ShotTall / 3)) };
            shot.Child.HorizontalAlignment = HorizontalAlignment.Center;
            shot.Child.VerticalAlignment = VerticalAlignment.Center;
            var (name, facts) = Words();
            name.Text = all ? title : folder.Name;
            var stack = new StackPanel { Children = { new Grid { Children = { shot } }, name, facts } };
            int now = count;
            LabelFolderTile(name, facts, tile, all, added, kind, game, title, now);
            SizeFolderTile(stack, shot, name);
            tile.Child = stack;
            _says.AddOrUpdate(tile, () => LabelFolderTile(name, facts, tile, all, added, kind, game, title, now));
            _widen.AddOrUpdate(tile, () => SizeFolderTile(stack, shot, name));
            _counts[path] = counted =>
            {
                now = counted;
                LabelFolderTile(name, facts, tile, all, added, kind, game, title, now);
            };
        });
        return tile;
    }

    /// <summary>What every tile starts as: a border of the tile's size that picks, drags and
    /// opens, with nothing inside yet.</summary>
    private Border Shell(string path)
    {
        var tile = new Border { Classes = { "tile" }, Tag = path, Child = new Unbuilt(() => _body), ContextMenu = Menu() };
        tile.PointerPressed += (_, e) => OnTilePressed(path, e);
        tile.PointerMoved += (_, e) => OnTileMoved(e);
        tile.PointerReleased += (_, _) => UnpressTouch();
        tile.Tapped += (_, e) => OnTileTapped(path, e);
        tile.Holding += (_, e) =>
        {
            if (e.HoldingState == HoldingState.Started) OnTileHeld(path);
        };
        if (_picked.Contains(path)) tile.Classes.Add("picked");
        if (_cut.Contains(path)) tile.Classes.Add("cut");
        return tile;
    }

    /// <summary>A tile's two lines: its name and its facts.</summary>
    private static (TextBlock Name, TextBlock Facts) Words()
    {
        var name = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 6, 2, 0) };
        var facts = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 2, 2, 0) };
        facts[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
        return (name, facts);
    }

    /// <summary>Fills in the tiles that are seen, or a row away from it; the rest stay empty.</summary>
    private void Realize()
    {
        double row = RowTall();
        int columns = Math.Max(1, Tiles.Count);
        // Before the first layout nothing has been seen yet, so a screenful is filled in.
        Rect seen = _seen.Height > 0 ? _seen : new Rect(0, 0, 0, Math.Max(Bounds.Height, 1000));
        for (int at = 0; at < Tiles.Children.Count; at++)
        {
            double top = at / columns * row;
            if (top + row < seen.Y - row || top > seen.Bottom + row) continue;
            if (Tiles.Children[at] is Border { Child: Unbuilt } tile && _reread.TryGetValue(tile, out var build))
                build();
        }
    }

    /// <summary>Sizes every tile to the width the pictures are given now.</summary>
    private void SizeTiles()
    {
        _body = ShotTall + _words;
        foreach (var tile in Tiles.Children.OfType<Border>())
            if (_widen.TryGetValue(tile, out var widen)) widen();
        Tiles.InvalidateMeasure();
    }

    /// <summary>Whether two listings hold the same files, unchanged, in the same order.</summary>
    private static bool Same(List<FileInfo> these, List<FileInfo> those)
        => these.Count == those.Count && these.Zip(those).All(pair =>
            string.Equals(pair.First.FullName, pair.Second.FullName, StringComparison.OrdinalIgnoreCase)
            && Thumbnails.VersionOf(pair.First) == Thumbnails.VersionOf(pair.Second));

    /// <summary>Puts the new listing into the file tiles already standing: an unchanged file keeps
    /// its tile, a new or changed one gets a new tile, and the tiles of files gone are let go.
    /// False where the tiles on screen are not this listing's, and nothing is changed.</summary>
    private bool Reconcile(List<FileInfo> files)
    {
        int first = _folderNames.Count;
        if (Tiles.Children.Count != first + _files.Count) return false;
        var standing = new Dictionary<string, (Control Tile, long Version)>(StringComparer.OrdinalIgnoreCase);
        for (int n = 0; n < _files.Count; n++)
            standing[_files[n].FullName] = (Tiles.Children[first + n], Thumbnails.VersionOf(_files[n]));
        var tiles = new List<Control>();
        foreach (var file in files)
        {
            if (standing.Remove(file.FullName, out var was) && was.Version == Thumbnails.VersionOf(file))
            {
                tiles.Add(was.Tile);
                continue;
            }
            if (was.Tile is not null) Discard(was.Tile);
            tiles.Add(BuildTile(file));
        }
        foreach (var (gone, _) in standing.Values) Discard(gone);
        Tiles.Children.RemoveRange(first, Tiles.Children.Count - first);
        Tiles.Children.AddRange(tiles);
        _files = files;
        Realize();
        return true;
    }

    /// <summary>Stops what a tile was still loading and lets go of its picture.</summary>
    private void Discard(Control item)
    {
        if (item is Border tile && _building.TryGetValue(tile, out var loading))
        {
            loading.Cancel();
            _building.Remove(tile);
        }
        Thumbnails.LetGo(item);
    }

    /// <summary>Forgets the picks, cut marks and anchor of entries no longer listed.</summary>
    private void ForgetWhatWent()
    {
        string? anchor = _anchorPath;
        _picked.RemoveWhere(path => IndexOf(path) < 0);
        _cut.RemoveWhere(path => IndexOf(path) < 0 && !File.Exists(path));
        if (anchor is not null && IndexOf(anchor) < 0) _anchorPath = null;
    }

    /// <summary>Takes every tile down, for a listing that belongs to another tab.</summary>
    private void TakeDown()
    {
        _loading.Cancel();
        _loading = new CancellationTokenSource();
        foreach (var item in Tiles.Children) Discard(item);
        Tiles.Children.Clear();
        _files = [];
        _folderNames = [];
        _listing = null;
        _shown = null;
    }

    /// <summary>Shows the waiting sign while a listing is still being read.</summary>
    private void Waiting(bool on) => _waiting.IsVisible = on;

    /// <summary>Says the tiles again in the language now chosen, once it has changed.</summary>
    private void Said()
    {
        if (_saidIn == Language.Wording) return;
        bool first = _saidIn is null;
        _saidIn = Language.Wording;
        if (first) return;
        foreach (var (_, say) in _says.ToList()) say();
    }
}
