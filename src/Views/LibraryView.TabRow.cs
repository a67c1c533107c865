using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media.Transformation;
using Garmeza.Gui.Settings;
using static Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Views;

/// <summary>How the library's tabs are kept: their order on the row, how a held tab slides
/// along it, and the folder tabs.</summary>
public partial class LibraryView
{
    /// <summary>Slides the held tab by what the finger has gone so far, <paramref name="x"/>
    /// being where the finger is, less where it gripped the tab, until it passes a neighbour's
    /// centre, then trades places with it.</summary>
    private void Slide(double x)
    {
        var held = _sliding;
        if (held is null)
            return;
        var shown = TabsShown();
        if (shown.Count < 2 || !shown.Contains(held))
            return;
        // The limits are the row's own edges, the first tab's left to the last tab's right.
        var low = shown.Min(tab => tab.Bounds.X);
        // The held tab's left edge can go no further than this, or its right edge would leave the
        // row. With tabs from 0 to 300 and a held width of 80, left stays within 0 to 220.
        var high = shown.Max(tab => tab.Bounds.Right) - held.Bounds.Width;
        var left = Math.Clamp(x - _grip, low, high);

        while (true)
        {
            var nth = shown.IndexOf(held);
            ToggleButton? swap = null;
            // Moving right, the held tab's right edge has to cross the next tab's centre. Moving
            // left, its left edge has to cross the previous tab's centre.
            if (nth + 1 < shown.Count && left + held.Bounds.Width > shown[nth + 1].Bounds.Center.X)
                swap = shown[nth + 1];
            else if (nth > 0 && left < shown[nth - 1].Bounds.Center.X)
                swap = shown[nth - 1];
            if (swap is null)
                break;

            // The swap tab's left edge from before the move, so that Settle can start it from its
            // old spot.
            var aim = swap.Bounds.X;
            var rightward = swap.Bounds.X > held.Bounds.X;

            // The children that stood between the two, moved so the held one changes places
            // with the whole chain rather than one neighbour.
            var kids = Kinds.Children;
            // Moving right, the chain runs from just after the held tab up to and including the
            // swap tab. Moving left, it runs from the swap tab up to just before the held tab.
            // Either way the held tab itself never leaves the children.
            var passed = rightward
                ? kids.Skip(kids.IndexOf(held) + 1).Take(kids.IndexOf(swap) - kids.IndexOf(held)).ToList()
                : kids.Skip(kids.IndexOf(swap)).Take(kids.IndexOf(held) - kids.IndexOf(swap)).ToList();
            foreach (var child in passed)
                kids.Remove(child);
            // Passed tabs go back in before the held tab when moving right and after it when
            // moving left, keeping their own order. With children A H B C and a swap onto C, the
            // row becomes A B C H.
            var spot = kids.IndexOf(held) + (rightward ? 0 : 1);
            for (var i = 0; i < passed.Count; i++)
                kids.Insert(spot + i, passed[i]);
            // The swapped tab's new Bounds are read next, so the layout has to be brought up to
            // date first.
            Kinds.UpdateLayout();

            // The swapped tab settles from where it stood.
            Settle(swap, aim - swap.Bounds.X);

            // The loop checks again against the new places. A fast slide can therefore pass
            // several tabs in one call, and the loop ends when neither neighbour's centre is
            // crossed.
            shown = TabsShown();
        }
        // The offset is taken against the held tab's place after all swaps, so it stays under the
        // finger while its place in the children changes.
        held.RenderTransform = Offset(left - held.Bounds.X);
        if (held.IsChecked == true)
            PlaceSlider(false);
    }

    /// <summary>The press is done. The held tab settles onto the row under it; if it was dealt
    /// onto the add-folder tab, it goes back to the end of the row.</summary>
    private void EndSlide()
    {
        if (_sliding is not { } held)
            return;
        _sliding = null;
        held.ZIndex = 0;
        held.Classes.Remove("held");
        // M31 is the x offset the held tab still stands at, so it settles back from exactly where
        // it was let go.
        var from = held.RenderTransform is TransformOperations t ? t.Value.M31 : 0;
        Settle(held, from);
        if (_carried is not null)
            EndCarry();
        // _aimed is only set when the held tab is a folder tab and some tabs were left off the
        // row.
        if (_aimed)
            SendBack(held);
        else
            // Wherever the finger let it go, the place is its.
            KeepWhereShown(held);
        _aimed = false;
        _addFolder?.Classes.Remove("drop");

        // Held is cleared before the row is measured again, so the measure pass no longer treats
        // this tab as the held one.
        Kinds.Held = null;
        // The order is saved only after the children have their final order from SendBack or
        // KeepWhereShown.
        _folders.Arrange(RowNow());
        Kinds.InvalidateMeasure();
        PlaceSlider(true);
    }

    /// <summary>Marks the add-folder tab while the finger is over it with a tab being carried:
    /// the held tab will be set aside when the press lets go.</summary>
    private void AimAtKey(ToggleButton tab, PointerEventArgs e)
    {
        // The add-folder tab's bounds, not a hard-coded width.
        var over = false;
        if (_addFolder is { } key && key.IsVisible
            && tab.Classes.Contains("added") && Kinds.LeftOff.Count > 0)
        {
            var point = e.GetPosition(key);
            // X has no upper bound, so anywhere right of the add-folder tab's left edge counts as
            // over it, as long as the height is inside.
            over = point.X >= 0 && point.Y >= 0 && point.Y < key.Bounds.Height;
        }
        _aimed = over;
        // The class is only added if it is missing, so moving over the tab does not add it again
        // and again.
        if (over && _addFolder?.Classes.Contains("drop") != true)
            _addFolder!.Classes.Add("drop");
        else if (!over)
            _addFolder?.Classes.Remove("drop");
    }

    /// <summary>Moves a tab back to the end of its row: the children after it, bar the
    /// add-folder tab, are lifted and set back down before it.</summary>
    private void SendBack(ToggleButton tab)
    {
        foreach (var child in Kinds.Children.Skip(Kinds.Children.IndexOf(tab) + 1)
            .Where(child => child != _addFolder).ToList())
        {
            Kinds.Children.Remove(child);
            // Each child is put in just before the tab, which pushes the tab one place later each
            // time. The children keep their order and the tab ends up last, still before the
            // add-folder tab.
            Kinds.Children.Insert(Kinds.Children.IndexOf(tab), child);
        }
    }

    /// <summary>Puts a tab back where its finger let go: the tabs before it that the row left
    /// off are set down after it, in their order.</summary>
    private void KeepWhereShown(ToggleButton tab)
    {
        var shown = Kinds.Children.Take(Kinds.Children.IndexOf(tab))
            .Where(child => Kinds.LeftOff.Contains(child)).ToList();
        for (var i = 0; i < shown.Count; i++)
        {
            Kinds.Children.Remove(shown[i]);
            // Left-off tabs in front of the held tab are moved behind it in their order, so the
            // held tab takes the first place shown on the row.
            Kinds.Children.Insert(Kinds.Children.IndexOf(tab) + 1 + i, shown[i]);
        }
    }

    /// <summary>The row's order by <see cref="SlotNames"/>, from the row on screen.</summary>
    private List<string> RowNow()
        => Kinds.Children.OfType<ToggleButton>().Select(SlotOf).OfType<string>().ToList();

    /// <summary>Which slot a tab answers for, none for the add-folder tab and for none of
    /// ours. A folder tab's slot is its folder's path.</summary>
    private string? SlotOf(ToggleButton tab)
    {
        // SlotNames puts recent first, then one name per file kind in _tabs order, then favorites
        // last. A folder tab's slot is its path instead.
        if (tab == _recentTab)
            return SlotNames[0];
        if (tab == _favoritesTab)
            return SlotNames[^1];
        var kind = _tabs.IndexOf(tab);
        if (kind >= 0)
            return SlotNames[1 + kind];
        return (tab.Tag as FolderTabTag)?.Path;
    }

    /// <summary>Orders the children the way the folders say, by <see cref="SlotNames"/>.</summary>
    private void ArrangeTabs()
    {
        var tabs = Kinds.Children.OfType<ToggleButton>().ToList();
        var order = new List<Control>();
        foreach (var slot in _folders.Row)
        {
            // Slots are matched without regard to case, the same way folder paths are compared in
            // the click handler. Only the first tab that matches a slot is taken.
            var match = tabs.FirstOrDefault(one => string.Equals(SlotOf(one), slot, StringComparison.OrdinalIgnoreCase));
            if (match is not null && !order.Contains(match))
                order.Add(match);
        }
        // Tabs with no saved slot keep their current order after the saved ones. The add-folder
        // tab always goes last.
        order.AddRange(Kinds.Children.Where(child => child != _addFolder && !order.Contains(child)));
        if (_addFolder is not null && Kinds.Children.Contains(_addFolder))
            order.Add(_addFolder);
        // Clearing and refilling the children costs a full layout, so it is skipped when the order
        // has not changed.
        if (order.SequenceEqual(Kinds.Children))
            return;
        Kinds.Children.Clear();
        Kinds.Children.AddRange(order);
    }

    /// <summary>Lets a tab settle from <paramref name="from"/>, how far it stands off its place
    /// on the row, back to its place.</summary>
    private static void Settle(Control tab, double from)
    {
        // Transitions are removed first so the jump to the start offset is not animated. Only the
        // move back to zero is animated.
        tab.Transitions = null;
        tab.RenderTransform = Offset(from);
        tab.Transitions = Motion.On(Visual.RenderTransformProperty, Motion.Quick);
        tab.RenderTransform = Offset(0);
    }

    private static TransformOperations Offset(double x)
        => TransformOperations.Parse(
            string.Format(CultureInfo.InvariantCulture, "translateX({0:0.##}px)", x));

    /// <summary>Lets a carried file settle from where the finger set it down to rest; no slide
    /// happened, so it only settles down to the height of its place.</summary>
    private static void SettleDown(Control entry, double from)
    {
        entry.Transitions = null;
        entry.RenderTransform = Down(from);
        entry.Transitions = Motion.On(Visual.RenderTransformProperty, Motion.Quick);
        entry.RenderTransform = Down(0);
    }

    private static TransformOperations Down(double y)
        => TransformOperations.Parse(
            string.Format(CultureInfo.InvariantCulture, "translateY({0:0.##}px)", y));

    /// <summary>Whether the press on a tab became the window's drag; if so, the tabs are
    /// marked again and the click is left alone.</summary>
    private bool DraggedTheWindow()
    {
        // The flag is used up here, so only the click that ended the drag is ignored.
        if (!_draggedTab)
            return false;
        _draggedTab = false;
        MarkTabs();
        return true;
    }

    // ------------------------------------------------------------------------ the tabs

    /// <summary>Adds the recent, kind and favorites tabs, then the folder tabs.</summary>
    private void BuildKindButtons()
    {
        _recentTab = new ToggleButton { Content = Of("Recent"), Classes = { "kind" }, Name = "RecentTab" };
        DragOnHold(_recentTab);
        _recentTab.Click += (_, _) =>
        {
            if (DraggedTheWindow())
                return;
            // The current tab stays checked.
            if (_recent > 0)
            {
                _recentTab.IsChecked = true;
                return;
            }
            // 200 is stored as _recent and read elsewhere. A value above zero marks the recent tab
            // as the current one.
            _recent = 200;
            _favorites = false;
            _folderTab = null;
            ChangeTab(true);
        };
        Kinds.Children.Add(_recentTab);

        foreach (var kind in FileKinds.All)
        {
            var mine = kind;
            var tab = new ToggleButton { Content = Of(FileKinds.Title(kind)), Classes = { "kind" } };
            DragOnHold(tab);
            tab.Click += (_, _) =>
            {
                if (DraggedTheWindow())
                    return;
                // Clicking the current kind tab again only scrolls to the top and keeps the view
                // as it is.
                if (_kind == mine && !_favorites && _recent == 0 && _folderTab == null)
                {
                    tab.IsChecked = true;
                    Top();
                    return;
                }
                _kind = mine;
                _favorites = false;
                _recent = 0;
                _folderTab = null;
                ChangeTab(true);
            };
            _tabs.Add(tab);
            Kinds.Children.Add(tab);
        }

        _favoritesTab = new ToggleButton { Content = Of("Favorites"), Classes = { "kind" }, Name = "FavoritesTab" };
        DragOnHold(_favoritesTab);
        _favoritesTab.Click += (_, _) =>
        {
            if (DraggedTheWindow())
                return;
            if (_favorites)
            {
                _favoritesTab.IsChecked = true;
                return;
            }
            _favorites = true;
            _recent = 0;
            _folderTab = null;
            ChangeTab(true);
        };
        Kinds.Children.Add(_favoritesTab);

        BuildFolderTabs();
    }

    /// <summary>Rebuilds the folder tabs after the folders change.</summary>
    private void BuildFolderTabs()
    {
        CloseMore();
        // Old folder tabs and the add-folder tab are removed first, so after the rebuild the
        // add-folder tab is added back at the end.
        foreach (var tab in _folderTabList)
            Kinds.Children.Remove(tab);
        _folderTabList.Clear();
        if (_addFolder is not null)
            Kinds.Children.Remove(_addFolder);

        foreach (var path in _folders.Paths)
        {
            var mine = path;
            var tab = new ToggleButton { Classes = { "kind", "added" }, Content = FolderWords(path) };
            ToolTip.SetTip(tab, path);
            DragOnHold(tab);
            tab.Click += (_, _) =>
            {
                if (DraggedTheWindow())
                    return;
                if (_folderTab != null && _folderTab.Equals(mine, StringComparison.OrdinalIgnoreCase))
                {
                    // The current tab stays checked.
                    tab.IsChecked = true;
                    Top();
                    return;
                }
                _folderTab = mine;
                _favorites = false;
                _recent = 0;
                ChangeTab(true);
            };
            var remove = new MenuItem { Header = Of("Remove from Library") };
            remove.Click += (_, _) => RemoveFolder(mine);
            // While _picking is set, folder tabs get no remove menu and the add-folder tab is
            // hidden.
            tab.ContextMenu = _picking ? null : new ContextMenu { ItemsSource = new[] { remove } };
            // A Tag, not its text: the bare path is what the tab's slot is told by.
            tab.Tag = new FolderTabTag(mine, remove);
            _folderTabList.Add(tab);
            Kinds.Children.Add(tab);
        }

        // The add-folder tab is built only once, so its LeftOffChanged handler is hooked up a
        // single time.
        _addFolder ??= BuildAddFolder();
        _addFolder.IsVisible = !_picking;
        Kinds.Children.Add(_addFolder);
        ArrangeTabs();
        MarkTabs();
    }

    /// <summary>The folder's own name, the way a tab shows it: the last piece of its path.</summary>
    private static string FolderName(string path)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        // A root path such as a drive has no last piece, so the whole trimmed path is shown
        // instead.
        return name.Length > 0 ? name : Path.TrimEndingDirectorySeparator(path);
    }

    /// <summary>The tab that adds a folder, or opens the overflow menu when some tabs found
    /// no room on the row.</summary>
    private ToggleButton BuildAddFolder()
    {
        var add = new ToggleButton { Classes = { "addtab" }, Name = "AddFolderTab" };
        DragOnHold(add);
        add.Click += (_, _) =>
        {
            // A toggle that was just clicked must not keep its pressed look.
            add.IsChecked = false;
            if (DraggedTheWindow())
                return;
            if (Kinds.LeftOff.Count > 0)
                OpenMoreFolders(add);
            else
                AddFolderAsync();
        };
        Kinds.LeftOffChanged += () =>
        {
            SayAddFolder(add);
            FollowLeftOff();
        };
        SayAddFolder(add);
        return add;
    }

    private void SayAddFolder(ToggleButton add)
    {
        var more = Kinds.LeftOff.Count > 0;
        var waffle = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        Icons.Dress(waffle, more ? "\uE488" : "\uE00D", 15);
        ToolTip.SetTip(add, more ? Of("More folders") : Of("Add a folder"));
        AutomationProperties.SetName(add, more ? Of("More folders") : Of("Add a folder"));
        add.Content = waffle;
    }
}
