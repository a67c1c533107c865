using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    // The folders left off the row, listed below the key that opens them - and a way to add one more.
    void OpenMoreFolders(Control key)
    {
        CloseMore();
        _entryDragged = false;
        IFocusManager? focus = TopLevel.GetTopLevel(this)?.FocusManager;
        IInputElement? before = focus?.GetFocusedElement();  // focus goes back here when the question closes
        StackPanel list = new StackPanel();
        foreach (Control tab in Kinds.LeftOff)
        {
            if (tab.Tag is FolderTabTag tag)
            {
                list.Children.Add(MoreEntry(tag.Path));
            }
        }
        Border line = new Border
        {
            Height = 1,
            Margin = new Thickness(14, 4, 14, 2),
            Background = Palette.SurfaceEdge,
        };
        ToggleButton add = new ToggleButton
        {
            Classes = { "kind", "entry" },
            Content = Language.Of("Add a folder"),
        };
        add.Click += (_, _) => AddFolderChosen(add);
        Border panel = new Border
        {
            Child = new StackPanel { Children = { list, line, add } },
            Padding = new Thickness(0, 2, 0, 6),
            MinWidth = key.Bounds.Width,
            BorderBrush = Palette.SurfaceEdge,
            BorderThickness = new Thickness(1, 0, 1, 1),
            CornerRadius = new CornerRadius(0, 0, 8, 8),
            Background = TopLevel.GetTopLevel(this)?.Background,
        };
        // The list is read on every key press, so entries that FollowLeftOff added or removed
        // while the question was open are counted.
        panel.KeyDown += (_, e) => MoreKeyDown(list, add, e);
        Popup more = new Popup
        {
            Child = panel,
            PlacementTarget = key,
            Placement = PlacementMode.BottomEdgeAlignedRight,
            VerticalOffset = -1,
            IsLightDismissEnabled = true,
            ShouldUseOverlayLayer = true,
        };
        more.Closed += (_, _) => MoreClosed(more, focus, before);
        _more = more;
        _moreList = list;
        // The popup is a child of TabStrip while it is open, and the Closed handler takes it out
        // again.
        TabStrip.Children.Add(more);
        more.Open();
        Control first = list.Children.FirstOrDefault() ?? add;
        first.Focus();
    }

    // The question goes away - if it is open.
    void CloseMore()
    {
        if (_more is { } more)
        {
            // The fields are cleared before Close, so the Closed handler finds _more no longer its
            // own and leaves the fields alone.
            _more = null;
            _moreList = null;
            more.Close();
        }
    }

    // The open question follows the folders left off the row - gone ones leave, new ones join in the row's order.
    void FollowLeftOff()
    {
        StackPanel? list = _moreList;  // the open question, or none
        if (list is null)
        {
            return;
        }
        List<string> wanted = Kinds.LeftOff.Select(tab => (tab.Tag as FolderTabTag)?.Path).OfType<string>().ToList();
        // The carried entry is never counted as gone, even when its folder is not left off. It
        // must stay in the list until it lands.
        List<ToggleButton> gone = FolderEntries().Where(one => !ReferenceEquals(one, _carried)
                                                              && !wanted.Contains(EntryPath(one))).ToList();
        List<string> coming = wanted.Where(path => FolderEntries().All(one => EntryPath(one) != path)).ToList();
        if (gone.Count == 0 && coming.Count == 0)
        {
            return;            // the move changed nothing to join the list - it stands
        }

        Reflow(list, () =>
        {
            foreach (ToggleButton one in gone)
            {
                list.Children.Remove(one);
            }
            foreach (string path in coming)
            {
                // Each new folder goes right after the last entry whose folder comes before it in
                // the row. If no such entry exists, it goes at the top. Example: with wanted A, B,
                // C and only C listed, B goes after no earlier entry that is listed, so it lands
                // at index 0, ahead of C.
                List<string> before = wanted.Take(wanted.IndexOf(path)).ToList();
                Control? last = list.Children.Cast<Control>().LastOrDefault(one => before.Contains(EntryPath(one)));
                list.Children.Insert(last is null ? 0 : list.Children.IndexOf(last) + 1, MoreEntry(path));
            }
        });
    }

    // The folder's name, trimmed to fit.
    static TextBlock FolderWords(string path)
    {
        return new TextBlock { Text = FolderName(path), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 160 };
    }

    // One folder left off the row, as an entry in the question - the folder itself as ToolTip.
    ToggleButton MoreEntry(string path)
    {
        ToggleButton entry = new ToggleButton
        {
            Classes = { "kind", "added", "entry" },
            Content = FolderWords(path),
            Tag = path,
        };
        ToolTip.SetTip(entry, path);
        entry.Click += (_, _) =>
        {
            entry.IsChecked = false;                 // a list entry does not stick - the last tab does
            if (_entryDragged)
            {
                _entryDragged = false;               // this click came at the end of a drag - not asked for
                return;
            }
            CloseMore();
            ShowLeftOff(path);
        };
        MenuItem remove = new MenuItem { Header = Language.Of("Remove from Library") };
        remove.Click += (_, _) =>
        {
            CloseMore();
            RemoveFolder(path);
        };
        entry.ContextMenu = _picking ? null : new ContextMenu { ItemsSource = new[] { remove } };
        CarryFromList(entry);
        return entry;
    }

    // One press, held, across the gap - the question leaves only when the arrow goes on without it.
    // Tap and drag-scroll stay plain clicks - the carry begins only after a mouse button has moved.
    void CarryFromList(ToggleButton entry)
    {
        // The handlers are added with Tunnel and handledEventsToo = true, so they see the press
        // even when the ToggleButton itself marks it handled.
        entry.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }
            _entryHeld = entry;
            _entryAt = e.GetPosition(this);
            _entryDragged = false;
        }, RoutingStrategies.Tunnel, true);
        entry.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent, (_, e) =>
        {
            if (ReferenceEquals(_carried, entry))
            {
                CarryOn(e);
                return;
            }
            if (!ReferenceEquals(_entryHeld, entry))
            {
                return;
            }
            Point at = e.GetPosition(this);
            // The press becomes a drag only after the pointer moves more than 4 units from where
            // it went down on either axis.
            if (Math.Abs(at.X - _entryAt.X) <= 4 && Math.Abs(at.Y - _entryAt.Y) <= 4)
            {
                return;                // a jitter under the drag limit - this press stays a click
            }
            Lift(entry, e);
        }, RoutingStrategies.Tunnel, true);
        entry.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, e) =>
        {
            _entryHeld = null;
            if (ReferenceEquals(_carried, entry))
            {
                PutDown();             // the click is swallowed - carrying is not opening
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, true);
        entry.AddHandler(Avalonia.Input.InputElement.PointerCaptureLostEvent, (_, _) =>
        {
            // While the folder visits the row, _rowBefore is set and capture has moved to the tab.
            // Losing capture then is part of the visit and must not land the entry.
            if (ReferenceEquals(_carried, entry) && _rowBefore is null)
            {
                PutDown();             // the press ended outside the row - the folder goes back to the question
            }
        }, RoutingStrategies.Tunnel, true);
    }

    // The folder leaves the question and follows the arrow - the question reflows around the gap it leaves.
    void Lift(ToggleButton entry, PointerEventArgs e)
    {
        _entryHeld = null;
        _entryDragged = true;
        if (_moreList is not { } list || entry.Tag is not string path)
        {
            return;
        }
        Control look = CarriedLook(path);
        look.Measure(Avalonia.Size.Infinity);
        Point grip = e.GetPosition(entry);
        // The grip is kept at least 4 units inside the right edge of the carried look. A wide
        // entry grabbed at its far right still holds the look under the pointer.
        grip = new Point(Math.Min(grip.X, look.DesiredSize.Width - 4), grip.Y);
        Carry? lifted = Carry.Lift(entry, look, grip);
        if (lifted is null)
        {
            return;            // no window to follow the arrow outside - the folder stays put
        }
        _carry = lifted;
        _carried = entry;
        // This index is where PutDown puts the entry back when the folder is dropped outside the
        // question.
        _carriedFrom = list.Children.IndexOf(entry);
        entry.Opacity = 0;     // the one that follows is drawn at the arrow - this one keeps its place until landing
        // Capture keeps the move and release events coming to this entry after the pointer leaves
        // the popup.
        e.Pointer.Capture(entry);
        CarryOn(e);
    }

    // The folder's own look - the tabs' measurements with the window's surface.
    Control CarriedLook(string path)
    {
        return new Border
        {
            Child = new TextBlock
            {
                Text = FolderName(path),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 160,
                FontSize = _recentTab?.FontSize ?? 15,
                FontFamily = _recentTab?.FontFamily ?? FontFamily.Default,
                Foreground = _recentTab?.Foreground,
            },
            Padding = new Thickness(13, 9, 13, 7),
            Background = TopLevel.GetTopLevel(this)?.Background,
            BorderBrush = Palette.SurfaceEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
        };
    }

    // Position and area of a pointer move with the folder held.
    void CarryOn(PointerEventArgs e)
    {
        if (_carried is not { } entry || _carry is not { } carry)
        {
            return;
        }
        carry.Follow(e);
        double y = e.GetPosition(TabStrip).Y;
        // The row is tested before the question, so a spot inside both counts as the row.
        if (y >= 0 && y < TabStrip.Bounds.Height && TabOf(entry.Tag as string) is { } tab)
        {
            IntoRow(entry, tab, e);            // into the row - the packages answer the arrow
            return;
        }
        if (_more?.Child is { } panel && new Rect(panel.Bounds.Size).Contains(e.GetPosition(panel)))
        {
            MakeRoom(entry, e);                // into the question - the others give way
            return;
        }
        CloseRoom(entry);
    }

    // The other folders of the question step aside and make room for the carried one, where the arrow points.
    void MakeRoom(ToggleButton entry, PointerEventArgs e)
    {
        if (_moreList is not { } list || _carry is not { } carry)
        {
            return;
        }
        // A MaxHeight of 0 marks the carried entry as collapsed. Restoring it inside Reflow lets
        // the others slide to make room.
        if (entry.MaxHeight == 0)
        {
            Reflow(list, () => entry.MaxHeight = double.PositiveInfinity);
        }
        List<ToggleButton> others = FolderEntries();
        if (others.Count < 2)
        {
            return;            // no folder to step aside
        }
        // The top of the carried entry follows the pointer less the grip, held between the first
        // entry's top and the last entry's bottom.
        double top = Math.Clamp(e.GetPosition(list).Y - carry.Grip.Y,
                                others.Min(one => one.Bounds.Y),
                                others.Max(one => one.Bounds.Bottom) - entry.Bounds.Height);
        while (true)
        {
            int turn = others.IndexOf(entry);
            // Each pass swaps with one neighbour whose centre the carried entry has passed. The
            // loop repeats until none is passed, so a fast move crosses several entries.
            ToggleButton? nearby = turn + 1 < others.Count && top + entry.Bounds.Height > others[turn + 1].Bounds.Center.Y
                                       ? others[turn + 1]
                                       : turn > 0 && top < others[turn - 1].Bounds.Center.Y
                                           ? others[turn - 1] : null;
            if (nearby is null)
            {
                break;         // no folder where the arrow now points - it stays where it is
            }
            double at = nearby.Bounds.Y;                                    // where it stands - before the swap
            bool movedUp = nearby.Bounds.Y > entry.Bounds.Y;                // it stood below the carried one
            list.Children.Remove(nearby);
            // A neighbour that stood below goes in at the carried entry's index, above it. One
            // that stood above goes in after it.
            list.Children.Insert(list.Children.IndexOf(entry) + (movedUp ? 0 : 1), nearby);
            list.UpdateLayout();                                            // the new place is there to be seen
            SettleDown(nearby, at - nearby.Bounds.Y);                       // it slides from the old place to the new
            others = FolderEntries();
        }
    }

    // The room the carried folder made is given up again - Reflow sends the others back.
    void CloseRoom(ToggleButton entry)
    {
        if (entry.MaxHeight != 0 && _moreList is { } list)
        {
            Reflow(list, () => entry.MaxHeight = 0);
        }
    }

    // A change of the question's contents - the others slide from where they stood to where they end up.
    static void Reflow(Panel list, System.Action change)
    {
        Dictionary<Control, double> before = list.Children.ToDictionary(child => child, child => child.Bounds.Y);
        change();
        list.UpdateLayout();       // the new places are there to be asked after
        foreach (Control child in list.Children)
        {
            // Shifts of half a unit or less are treated as no move, so no animation starts for
            // rounding noise.
            if (before.TryGetValue(child, out double first) && Math.Abs(first - child.Bounds.Y) > 0.5)
            {
                SettleDown(child, first - child.Bounds.Y);
            }
        }
    }

    // The folder lands - in the row between its neighbours or back into the question where it stood.
    void PutDown()
    {
        if (_carried is not { } entry || _carry is not { } carry)
        {
            return;
        }
        _carried = null;
        _carry = null;
        // A collapsed entry means the drop landed outside the question, so the entry goes back to
        // its old place. Otherwise it was dropped within the question, at a new place. A question
        // closed under the carry keeps no place, and the look still lands.
        if (entry.MaxHeight == 0 && _moreList is { } list)
        {
            Reflow(list, () =>
            {
                list.Children.Remove(entry);
                // The index is capped at the current count, because entries may have left the list
                // during the carry.
                list.Children.Insert(Math.Min(_carriedFrom, list.Children.Count), entry);
                entry.MaxHeight = double.PositiveInfinity;   // allowed to be as large as it wants again
            });
        }
        else
        {
            KeepListOrder();   // the question's folders set the row's order - a dropped folder can change it
        }
        entry.ClearValue(OpacityProperty);
        carry.Land(entry, null);
    }

    // The folders' order in the row follows their order in the question.
    void KeepListOrder()
    {
        List<ToggleButton> inList = FolderEntries().Select(one => TabOf(one.Tag as string)).OfType<ToggleButton>().ToList();
        // These are the slots the listed tabs take in the row, in rising order. The listed tabs
        // are put back into those slots in list order, so tabs that are not listed keep their
        // places.
        List<int> where = inList.Select(tab => Kinds.Children.IndexOf(tab)).Where(at => at >= 0).OrderBy(at => at).ToList();
        // If any listed folder has no tab in Kinds, nothing is reordered.
        if (where.Count != inList.Count || inList.Select(tab => Kinds.Children.IndexOf(tab)).SequenceEqual(where))
        {
            return;            // a folder with no tab, or the order already the row's
        }
        foreach (ToggleButton tab in inList)
        {
            Kinds.Children.Remove(tab);
        }
        for (int i = 0; i < inList.Count; i++)
        {
            Kinds.Children.Insert(where[i], inList[i]);
        }
        _folders!.Arrange(RowNow());   // persisted
        Kinds.InvalidateMeasure();
    }

    // The carried folder enters the row and settles in - the others slide apart to make room, reversible.
    void IntoRow(ToggleButton entry, ToggleButton tab, PointerEventArgs e)
    {
        CloseRoom(entry);
        // The visit reverses on leaving the row - back to the row as it stood before it.
        _rowBefore = Kinds.Children.ToList();
        Kinds.Held = tab;
        Kinds.InvalidateMeasure();
        Kinds.UpdateLayout();              // the settled row is the one to read the neighbours from
        if (_carry is { } carry)
        {
            carry.Shown = false;           // the folder has landed - its own tab stands
            // The slide starts from the tab's left edge plus the grip, kept 4 units inside the
            // tab, so the tab stays under the pointer at the same spot.
            StartSlide(tab, tab.Bounds.X + Math.Min(carry.Grip.X, tab.Bounds.Width - 4));
        }
        e.Pointer.Capture(tab);
        Slide(e.GetPosition(Kinds).X);
    }

    // The carried folder leaves the row - the rest settle back, the arrow is the pointer's again.
    void OutOfRow(ToggleButton tab, PointerEventArgs e)
    {
        if (_carried is not { } entry || _carry is not { } carry)
        {
            return;
        }
        _sliding = null;
        _aimed = false;
        _addFolder?.Classes.Remove("drop");
        tab.ZIndex = 0;
        tab.Classes.Remove("held");
        tab.RenderTransform = Offset(0);
        // Capture goes back to the list entry, so its handlers once more receive the moves and the
        // release.
        e.Pointer.Capture(entry);
        if (_rowBefore is { } before)
        {
            PutRow(before);                // the row settles back as it stood before the visit
        }
        _rowBefore = null;
        Kinds.Held = null;
        Kinds.InvalidateMeasure();
        carry.Shown = true;
        CarryOn(e);
    }
}
