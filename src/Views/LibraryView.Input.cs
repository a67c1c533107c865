/*
 * Handles mouse and keyboard input on the library's tile grid. It covers dragging picked entries
 * out as files, rubber-band selection from the background, clearing the selection with a still
 * click, arrow-key cursor movement with Shift ranges, and a chain of shortcuts. The handlers share
 * _picked (selected paths), _anchor (range origin index), the press fields
 * _dragFrom/_dragPress/_tapFrom/_collapseTo and the band fields _bandFrom/_bandStarted. Most
 * changes to _picked are followed by Restyle, which syncs tile classes and the count text. A
 * background press sets the band start and captures the pointer, moves redraw it, and release
 * hides it and drops capture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace {
  /// <summary>
  /// Runs while a tile press is pending. _dragging blocks a second drag while DoDragDropAsync is
  /// still awaited, and releasing the left button forgets the pending press.
  /// </summary>
  private async void OnTileMoved(PointerEventArgs e) {
    if (_dragging || _dragFrom is not Point from || _dragPress is not { } press) return;
    if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
      _dragFrom = null;
      _dragPress = null;
      return;
    }
    var now = e.GetPosition(this);
    // The drag starts only once the pointer moves 4 px on either axis; moving 3 px right and 2 px
    // down still counts as a click.
    if (Math.Abs(now.X - from.X) < 4 && Math.Abs(now.Y - from.Y) < 4) return;
    // The press fields are cleared before the first await so later move events cannot start
    // another drag. _collapseTo is cleared so the release does not shrink a multi-selection to one
    // tile.
    _dragFrom = null;
    _dragPress = null;
    _collapseTo = null;
    if (FilePicks.ByHand(e)) return;
    var items = await PickedItemsAsync();
    if (items.Count == 0) return;
    var data = new DataTransfer();
    foreach (var (_, item) in items) data.Add(DataTransferItem.CreateFile(item));
    _dragging = true;
    try {
      // Any failure of the drag is swallowed, and finally resets _dragging so the next press can
      // drag again.
      await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
    } catch (Exception) {
    } finally {
      _dragging = false;
    }
  }

  /// <summary>
  /// Resolves each picked path through the window's storage provider, using a folder lookup for
  /// folder entries. Paths that resolve to null or throw are skipped, so the list can be shorter
  /// than the selection. The list is empty when there is no top level.
  /// </summary>
  private async Task<IReadOnlyList<(string Path, IStorageItem Item)>> PickedItemsAsync() {
    var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
    if (provider == null) return Array.Empty<(string, IStorageItem)>();
    var found = new List<(string, IStorageItem)>();
    foreach (var path in PickedPaths()) {
      try {
        IStorageItem item;
        if (IsFolderEntry(path)) item = await provider.TryGetFolderFromPathAsync(path);
        else item = await provider.TryGetFileFromPathAsync(path);
        if (item != null) found.Add((path, item));
      } catch (Exception) {
      }
    }
    return found;
  }

  public static bool PressedInsideTile(object source) {
    if (source is Visual visual)
      return visual.GetSelfAndVisualAncestors().OfType<Border>().Any(border => border.Classes.Contains("tile"));
    return false;
  }

  public static Rect BandBox(Point from, Point to) {
    // Normalises two corners into a rectangle with non-negative size; from (10,50) to (4,20) gives
    // x 4, y 20, width 6, height 30.
    return new Rect(Math.Min(from.X, to.X), Math.Min(from.Y, to.Y), Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y));
  }

  private void OnSurfaceMoved(object sender, PointerEventArgs e) {
    if (_tapFrom is Point tap) {
      var now = e.GetPosition(this);
      // A pending background tap is cancelled once the pointer wanders 4 px, so the release will
      // not clear the selection.
      if (Math.Abs(now.X - tap.X) >= 4 || Math.Abs(now.Y - tap.Y) >= 4) _tapFrom = null;
    }
    if (_bandFrom is not Point from) return;
    var box = BandBox(from, e.GetPosition(Surface));
    // The band stays hidden until it is at least 3 px in one direction.
    if (box.Width < 3 && box.Height < 3) return;
    Band.IsVisible = true;
    Canvas.SetLeft(Band, box.X);
    Canvas.SetTop(Band, box.Y);
    Band.Width = box.Width;
    Band.Height = box.Height;
    // The selection is rebuilt on every move from the Control-held base in _bandStarted plus the
    // tiles under the box, so shrinking the band unpicks tiles again.
    _picked.Clear();
    foreach (var path in _bandStarted) _picked.Add(path);
    var at = 0;
    // Tile children are matched to entries by position, and children past EntryCount are ignored.
    // Each tile's corner is translated into Surface coordinates, the same space as the band.
    foreach (var tile in Tiles.Children.OfType<Border>()) {
      if (at >= EntryCount) break;
      if (tile.TranslatePoint(new Point(), Surface) is Point corner && box.Intersects(new Rect(corner, tile.Bounds.Size)))
        _picked.Add(EntryAt(at));
      at++;
    }
    Restyle();
    e.Handled = true;
  }

  private void OnSurfaceReleased(object sender, PointerReleasedEventArgs e) {
    // A pending collapse turns a multi-selection into just the remembered path, but only if that
    // path is still picked.
    if (_collapseTo is string keep) {
      _collapseTo = null;
      if (_picked.Count > 1 && _picked.Contains(keep)) {
        _picked.Clear();
        _picked.Add(keep);
        Restyle();
      }
    }
    _dragFrom = null;
    _dragPress = null;
    // A tap that survived to release without moving clears the whole selection.
    if (_tapFrom.HasValue) {
      _tapFrom = null;
      _picked.Clear();
      _anchor = -1;
      Restyle();
    }
    if (!_bandFrom.HasValue) return;
    _bandFrom = null;
    _bandStarted.Clear();
    Band.IsVisible = false;
    e.Pointer.Capture(null);
  }

  /// <summary>
  /// Presses that land inside a tile are left to the tile handlers.
  /// </summary>
  private void OnBackgroundPressed(object sender, PointerPressedEventArgs e) {
    if (PressedInsideTile(e.Source)) return;
    Focus();
    _tapFrom = null;
    // In this mode the press does not clear anything; it only arms a tap when something is picked,
    // so a still release clears it.
    if (FilePicks.ByHand(e)) {
      if (_picked.Count > 0) _tapFrom = e.GetPosition(this);
      return;
    }
    // A band starts only on a left press, and in picking mode only when many may be picked.
    if (e.GetCurrentPoint(this).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed && (!_picking || _pickMany)) {
      _bandFrom = e.GetPosition(Surface);
      _bandStarted.Clear();
      // With Control held, the current selection becomes the band's base and is kept.
      if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        foreach (var path in _picked) _bandStarted.Add(path);
      // Capturing on the scroller keeps move and release events coming when the pointer leaves the
      // surface.
      e.Pointer.Capture(Scroller);
    }
    // Without Control, a background press drops the selection at once.
    if (_picked.Count == 0 || e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
    _picked.Clear();
    _anchor = -1;
    Restyle();
  }

  public void FocusSearch() {
    SearchBox.Focus(NavigationMethod.Tab);
    SearchBox.SelectAll();
  }

  private bool Typing() {
    return TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox;
  }

  private bool MoveCursor(KeyEventArgs e) {
    // Handles only unmodified or Shift-only keys, and never while a TextBox has focus. Columns
    // come from Tiles.Count, and a page is the number of whole rows that fit the viewport.
    if (EntryCount == 0 || (e.KeyModifiers & ~KeyModifiers.Shift) != KeyModifiers.None || Typing()) return false;
    var columns = Math.Max(1, Tiles.Count);
    var rows = Math.Max(1, (int)(Scroller.Viewport.Height / Math.Max(1d, RowTall())));
    var last = EntryCount - 1;
    var at = Cursor;
    int to;
    switch (e.Key) {
      case Key.Left:
        to = at - 1;
        break;
      case Key.Right:
        to = at + 1;
        break;
      case Key.Up:
        // Up stays put on the first row.
        to = at - columns < 0 ? at : at - columns;
        break;
      case Key.Down:
        // Down moves a full row if that entry exists, else jumps to the last entry when it sits on
        // a lower row. With 4 columns and last 9: at 7 gives 9, and at 9 stays 9.
        to = at + columns <= last ? at + columns : at / columns < last / columns ? last : at;
        break;
      case Key.Home:
        to = 0;
        break;
      case Key.End:
        to = last;
        break;
      case Key.PageUp:
        to = at - columns * rows;
        break;
      case Key.PageDown:
        to = at + columns * rows;
        break;
      default:
        return false;
    }
    // A negative cursor means none is set, so any key lands on the first entry, or the last for
    // End.
    if (at < 0) to = e.Key == Key.End ? last : 0;
    // Clamping makes PageUp and PageDown stop at the ends.
    to = Math.Clamp(to, 0, last);
    if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && (!_picking || _pickMany)) {
      // The anchor is kept across Shift presses so each one re-selects from the same origin;
      // anchor 2 and target 5 pick entries 2 through 5.
      var from = _anchor >= 0 ? _anchor : Math.Max(at, 0);
      _picked.Clear();
      for (var one = Math.Min(from, to); one <= Math.Max(from, to); one++) _picked.Add(EntryAt(one));
      _anchor = from;
    } else {
      _picked.Clear();
      _picked.Add(EntryAt(to));
      _anchor = to;
    }
    _cursorPath = EntryAt(to);
    Restyle();
    KeepInView(to, true);
    return true;
  }

  private void KeepInView(int at, bool cancel = true) {
    var height = Scroller.Viewport.Height;
    if (height <= 0) return;
    var row = RowTall();
    // Rows are Tiles.Count wide with a 2 px top margin. Entry 9 with 4 columns and 120 px rows
    // gives top 2 + 2 × 120 = 242.
    var top = 2 + at / Math.Max(1, Tiles.Count) * row;
    var offset = Scroller.Offset.Y;
    // Scrolls up to show the row's top, or down just enough to show its bottom, and otherwise
    // keeps the offset.
    var wanted = top < offset ? top - 2 : top + row > offset + height ? top + row - height : offset;
    var most = Math.Max(0, Scroller.Extent.Height - height);
    // Shifts under half a pixel are skipped; real scrolls call CancelLanding first when cancel is
    // set, and the target is clamped to the scrollable range.
    if (Math.Abs(wanted - offset) > 0.5) {
      if (cancel) CancelLanding();
      Scroller.Offset = Scroller.Offset.WithY(Math.Clamp(wanted, 0, most));
    }
  }

  protected override void OnKeyDown(KeyEventArgs e) {
    // Ctrl+F is checked first so it works even while typing in the search box.
    if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control) {
      FocusSearch();
      e.Handled = true;
      return;
    }
    if (!Typing() && UndoKey(e)) {
      e.Handled = true;
      return;
    }
    if (e.Key == Key.Up && e.KeyModifiers == KeyModifiers.Alt && Inside) {
      Up();
      e.Handled = true;
      return;
    }
    if (MoveCursor(e) || MenuKey(e)) {
      e.Handled = true;
      return;
    }
    // Picking mode has its own small key set and always passes the key on to the base. Enter on a
    // single folder opens it instead of choosing it.
    if (_picking) {
      if (e.Key == Key.Enter && _picked.Count > 0) {
        if (_picked.Count == 1 && FirstPicked() is string one && IsFolderEntry(one)) OpenEntry(one);
        else ChoosePicked();
        e.Handled = true;
      } else if (e.Key == Key.Back && !SearchBox.IsFocused && Inside) {
        Up();
        e.Handled = true;
      } else if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control) && _pickMany) {
        _picked.Clear();
        _picked.UnionWith(Entries());
        _anchor = EntryCount > 0 ? 0 : -1;
        Restyle();
        e.Handled = true;
      }
      base.OnKeyDown(e);
      return;
    }
    // Escape steps back one level per press: clear search text, then the selection, then go up a
    // folder when side buttons are used for folders.
    if (e.Key == Key.Escape) {
      if (SearchBox.IsFocused && (SearchBox.Text ?? "").Length > 0) {
        SearchBox.Text = "";
      } else if (_picked.Count > 0) {
        _picked.Clear();
        _anchor = -1;
        Restyle();
      } else if (UseSideButtonsForFolders && Inside && !SearchBox.IsFocused) {
        Up();
      } else {
        base.OnKeyDown(e);
        return;
      }
      e.Handled = true;
      return;
    }
    if (e.Key == Key.Back && !SearchBox.IsFocused && Inside) {
      Up();
      e.Handled = true;
      return;
    }
    if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control)) {
      _picked.Clear();
      _picked.UnionWith(Entries());
      _anchor = EntryCount > 0 ? 0 : -1;
      Restyle();
      e.Handled = true;
      return;
    }
    // Delete also works with nothing picked when _heldMatches holds entries; Shift is passed
    // through to DeletePicked.
    if (e.Key == Key.Delete && (_picked.Count > 0 || _heldMatches is { Count: > 0 })) {
      DeletePicked(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
      e.Handled = true;
      return;
    }
    if (e.Key == Key.Enter && _picked.Count > 0) {
      OpenPicked();
      e.Handled = true;
      return;
    }
    if (e.Key == Key.C && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift)) {
      CopyPaths();
      e.Handled = true;
      return;
    }
    if (e.Key == Key.C && e.KeyModifiers == KeyModifiers.Control && _picked.Count > 0) {
      PutOnClipboard(false);
      e.Handled = true;
      return;
    }
    if (e.Key == Key.X && e.KeyModifiers == KeyModifiers.Control && _picked.Count > 0) {
      PutOnClipboard(true);
      e.Handled = true;
      return;
    }
    if (e.Key == Key.V && e.KeyModifiers == KeyModifiers.Control) {
      PastePicked();
      e.Handled = true;
      return;
    }
    if (e.Key == Key.F2 && _picked.Count > 0) {
      RenamePicked();
      e.Handled = true;
      return;
    }
    // Ctrl+D is only marked handled when some picked entry was starred or unstarred.
    if (e.Key == Key.D && e.KeyModifiers == KeyModifiers.Control && !Typing() && StarPicked()) {
      e.Handled = true;
      return;
    }
    base.OnKeyDown(e);
  }

  private bool StarPicked() {
    // Only picked entries found in _files take part. If any of them is unstarred, the paths are
    // passed as the second argument to Stars.Put; otherwise an empty list is passed.
    var paths = _files.Where(one => _picked.Contains(one.FullName)).Select(one => one.FullName).ToList();
    if (paths.Count == 0) return false;
    Stars.Put(paths, paths.Any(path => !Stars.Contains(path)) ? paths : []);
    Refresh(true);
    return true;
  }

  private void Restyle() {
    // Emptying the selection also ends hand picking.
    if (_picked.Count == 0) _handPicking = false;
    var at = 0;
    foreach (var tile in Tiles.Children.OfType<Border>()) {
      if (at >= EntryCount) break;
      var path = EntryAt(at);
      var picked = _picked.Contains(path);
      // Classes are added only when missing, so repeated restyles do not stack duplicates.
      if (picked && !tile.Classes.Contains("picked")) tile.Classes.Add("picked");
      else if (!picked) tile.Classes.Remove("picked");
      var cut = _cut.Contains(path);
      if (cut && !tile.Classes.Contains("cut")) tile.Classes.Add("cut");
      else if (!cut) tile.Classes.Remove("cut");
      var starred = Stars.Contains(path);
      foreach (var star in tile.GetVisualDescendants().OfType<TextBlock>().Where(block => block.Classes.Contains("star")))
        Light(star, starred);
      at++;
    }
    Enable(_picked.Count);
  }

  private void Enable(int picked) {
    // The count text is blank at zero, and otherwise uses the singular or plural format from
    // Language.Count.
    CountText.Text = picked == 0 ? string.Empty : string.Format(CultureInfo.CurrentCulture, Language.Count(picked, "1 selected", "{0} selected"), picked);
    PickChanged?.Invoke();
  }

  private ContextMenu Menu() {
    // The menu is built once and cached, so the picking state at the first call decides which menu
    // is kept.
    return _menu ??= _picking ? BuildPickMenu() : BuildMenu();
  }

  private ContextMenu BuildPickMenu() {
    var answer = new MenuItem();
    answer.Click += (_, _) => {
      // Chooses when files are picked, and otherwise opens the first picked entry, such as a
      // folder.
      if (PickedFiles().Count > 0) {
        ChoosePicked();
        return;
      }
      if (FirstPicked() is string path) OpenEntry(path);
    };
    var show = new MenuItem();
    show.Click += (_, _) => {
      // The "all" entry shows the current folder rather than its own path.
      if (FirstPicked() is string path) Chrome.ShowInExplorer(IsAllEntry(path) ? CurrentFolder() : path);
    };
    var favorite = new MenuItem();
    favorite.Click += (_, _) => StarPicked();
    var menu = new ContextMenu { ItemsSource = new Control[] { answer, new Separator(), show, favorite } };
    menu.Opening += (_, _) => {
      var files = PickedFiles().Count;
      // The header comes from the PickWord callback for the file count and falls back to "Open".
      answer.Header = files <= 0 ? Language.Of("Open") : PickWord?.Invoke(files) ?? Language.Of("Open");
      var first = FirstPicked();
      show.Header = first != null && IsFolderEntry(first)
        ? Language.Of("Open this folder in Explorer")
        : Language.Of(_picked.Count > 1 ? "Show the first in folder" : "Show in folder");
      var starrable = _files.Where(one => _picked.Contains(one.FullName)).ToList();
      favorite.IsVisible = starrable.Count > 0;
      // "Remove" appears only when every starrable pick is already starred, matching the
      // all-starred case in StarPicked.
      favorite.Header = Language.Of(starrable.All(one => Stars.Contains(one.FullName)) ? "Remove from favorites" : "Add to favorites");
    };
    return menu;
  }

  public IReadOnlyList<string> Encodable {
    get {
      // A stored _encodable list wins over asking _actions; the result is null when both are null.
      return _encodable ?? _actions?.Encodable();
    }
  }

  public int SharePlacesDecidedForTest { get; private set; }
}
