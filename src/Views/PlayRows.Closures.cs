/*
 * Holds the per-control state and event handlers that PlayRows attaches to its rows, tiles, stars,
 * focus, keys and clicks, with each instance keeping the fields its handlers share. FoldScope
 * swaps a panel's rest slot for a fold slot on Expand and back on Collapse, and BatchScope feeds
 * the opened tail into the panel in posted batches. The two share FoldScope's run counter:
 * Collapse bumps it, and any batch whose captured mine no longer matches drops out. Cancellation,
 * or a missing anchor control, also stops a batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static partial class PlayRows
{
    // A long list's tail: shown folded behind a "rest" slot, opened in place and folded back again.
    private sealed partial class FoldScope
    {
        /// <summary>
        /// Leaving the fold slot hides only its highlight frame; LightFold can show it again.
        /// </summary>
        internal void OnFoldExited(object? sender, PointerEventArgs e)
        {
            foldFrame.IsVisible = false;
        }

        internal void Expand()
        {
            // The index and focus are read before restSlot is removed, because neither can be
            // recovered afterwards.
            var at = panel.Children.IndexOf(restSlot);
            var focused = rest.IsFocused;
            frame.IsVisible = false;
            panel.Children.Remove(restSlot);
            panel.Children.Add(foldSlot);
            // Everything past the first most files goes in ahead of the fold slot; Show decides how
            // it is batched.
            Show(files.Skip(most).ToList(), foldSlot);
            opened?.Invoke(true);
            // The bounds check keeps the lookup valid if the panel now holds fewer children than
            // that index. The first focusable Border at that position takes the focus the rest
            // slot had.
            if (focused && at >= 0 && at < panel.Children.Count)
            {
                panel.Children[at].GetVisualDescendants().OfType<Border>().FirstOrDefault(one => one.Focusable)?.Focus(NavigationMethod.Tab);
            }
        }

        internal void Collapse()
        {
            // Bumping run makes every pending BatchScope whose mine was captured earlier fail its
            // check, so no more tail items arrive after folding.
            run++;
            var focused = fold.IsFocused;
            foldFrame.IsVisible = false;
            // Walks backwards from just before foldSlot down to index most, so removals never
            // shift the indexes still to visit. With most = 12 and foldSlot at 30, children 29
            // through 12 are released and removed. If foldSlot is absent, IndexOf gives -1 and the
            // loop does nothing.
            for (var at = panel.Children.IndexOf(foldSlot) - 1; at >= most && at < panel.Children.Count; at--)
            {
                Thumbnails.LetGo(panel.Children[at]);
                panel.Children.RemoveAt(at);
            }
            panel.Children.Remove(foldSlot);
            panel.Children.Add(restSlot);
            opened?.Invoke(false);
            // Focus moves to rest only if the fold control held it, so keyboard focus is not lost
            // with the removed slot.
            if (focused)
            {
                rest.Focus(NavigationMethod.Tab);
            }
        }

        internal void OnRestPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button folds or unfolds; marking the event handled stops it routing
            // further.
            if (e.GetCurrentPoint(rest).Properties.IsLeftButtonPressed)
            {
                e.Handled = true;
                Expand();
            }
        }

        internal void OnFoldPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(fold).Properties.IsLeftButtonPressed)
            {
                e.Handled = true;
                Collapse();
            }
        }

        internal string Said()
        {
            return said;
        }

        internal void LightRest(bool on)
        {
            frame.IsVisible = on;
        }

        internal void LightFold(bool on)
        {
            foldFrame.IsVisible = on;
        }
    }

    // Adds the opened tail in batches of 48, each on a later pass of the UI thread.
    private sealed class BatchScope
    {
        public int mine;
        public Control before;
        public Control kept;
        public List<SavedFile> some;
        public FoldScope owner;

        /// <summary>
        /// Each batch runs at Background priority, so the UI thread handles input and layout
        /// between batches. With 130 files, the calls take items 0–47, 48–95 and 96–129, and then
        /// stop because 96 + 48 is not below 130.
        /// </summary>
        internal void Next(int from)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // A batch is dropped if the fold was collapsed since it was queued, if the owner
                // was cancelled, or if before or kept has left the panel. A null before or kept
                // skips that membership check.
                if (mine != owner.run || owner.cancel.IsCancellationRequested ||
                    (before != null && !owner.panel.Children.Contains(before)) ||
                    (kept != null && !owner.panel.Children.Contains(kept)))
                {
                    return;
                }
                owner.ShowFirst(some.Skip(from).Take(48), before);
                if (from + 48 < some.Count)
                {
                    Next(from + 48);
                }
            }, DispatcherPriority.Background);
        }
    }

    private sealed class TileScope
    {
        public bool pickedNow;
        public Border raised;
        public Image drawn;
        public Border shot;
        public Border chip;
        public Action opens;
        public PlayHands hands;
        public SavedFile file;
        public IReadOnlyList<SavedFile> order;
        public Border frame;
        public Border lifted;
        public Action<SavedFile, IReadOnlyList<SavedFile>> picking;
        public Grid picture;
        public StackPanel tile;
        public TextBlock name;
        public TextBlock facts;
        public LibraryView.WrittenName? written;
        public string named;
        public Thumbnails.Box read;
        public CancellationToken cancel;

        /// <summary>
        /// The flag is stored even when raised is null. The raise state is reapplied from the
        /// current pointer-over state, so picking does not override hover.
        /// </summary>
        internal void SetPicked(bool on)
        {
            pickedNow = on;
            if (raised != null)
            {
                raised.Classes.Set("picked", on);
                Raise(raised, raised.IsPointerOver);
            }
        }

        internal Visual? Drawn()
        {
            // The first Image under shot is cached. If none is found the field stays null, and the
            // search repeats on the next call.
            return drawn ??= shot.GetVisualDescendants().OfType<Image>().FirstOrDefault();
        }

        internal void OnChipPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed)
            {
                // A supplied opens action takes precedence over playing the file directly.
                if (opens != null)
                {
                    opens();
                }
                else
                {
                    hands.Play(file, order);
                }
                e.Handled = true;
            }
        }

        internal bool IsEdge(Control one)
        {
            return PictureEdge.Is(one) || one == frame;
        }

        internal void OnEntered(object? sender, PointerEventArgs e)
        {
            Raise(lifted, true);
        }

        internal void OnExited(object? sender, PointerEventArgs e)
        {
            Raise(lifted, false);
        }

        internal void OnContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            picking(file, order);
        }

        /// <summary>
        /// Sizes are always applied. When rested is false, the method returns before the name text
        /// and thumbnail are touched.
        /// </summary>
        internal void Resize(double wide, double high, bool rested)
        {
            shot.Width = wide;
            shot.Height = high;
            picture.Width = wide;
            picture.Height = high;
            tile.Width = wide;
            name.MaxWidth = wide;
            facts.MaxWidth = wide;
            if (!rested)
            {
                return;
            }
            // The name is refitted only when no written value exists, shortened to fit wide at
            // size 12.
            if (!written.HasValue)
            {
                name.Text = LibraryView.Middle(System.IO.Path.GetFileNameWithoutExtension(named), FontFamily.Default, 12, wide);
            }
            var box = BoxFor(wide, high);
            // The thumbnail reloads only when the size box changes. read is updated only once an
            // Image is found, so a tile without one retries on a later resize.
            if (box != read)
            {
                var image = shot.GetLogicalDescendants().OfType<Image>().FirstOrDefault();
                if (image != null)
                {
                    read = box;
                    Load(image, file, cancel, read);
                }
            }
        }
    }

    // Keeps a row lit while its context menu is open, and settles it once the menu closes.
    private sealed class MenuScope
    {
        public Action<bool> lit;
        public bool menu;
        public Control target;

        /// <summary>
        /// Entering lights the row. Exiting leaves it lit while a context menu is open.
        /// </summary>
        internal void OnEntered(object? sender, PointerEventArgs e)
        {
            lit(true);
        }

        internal void OnExited(object? sender, PointerEventArgs e)
        {
            if (!menu)
            {
                lit(false);
            }
        }

        internal void OnContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            // While a menu from this row is open, further requests are ignored.
            if (menu || e.Source is not Visual from)
            {
                return;
            }
            // The nearest control, from the source upward, that has a ContextMenu supplies the
            // menu. Without one, nothing changes.
            if (from.GetSelfAndVisualAncestors().OfType<Control>().FirstOrDefault(one => one.ContextMenu != null)?.ContextMenu is not ContextMenu opened)
            {
                return;
            }
            menu = true;
            lit(true);

            // Settle detaches its own handler and relights the row only if the pointer is still
            // over a visible target. Whichever path calls it first clears menu, so it runs once
            // per opening.
            void Settle()
            {
                opened.Closed -= Closed;
                menu = false;
                lit(Under(target) && target.IsEffectivelyVisible);
            }

            void Closed(object? sender, RoutedEventArgs args)
            {
                Settle();
            }

            opened.Closed += Closed;
            // If the menu is not open when this posted check runs, the row settles at once instead
            // of waiting for Closed.
            Dispatcher.UIThread.Post(() =>
            {
                if (menu && !opened.IsOpen)
                {
                    Settle();
                }
            }, DispatcherPriority.Background);
        }
    }

    private sealed class StarScope
    {
        public Favorites stars;
        public string path;
        public TextBlock star;
        public TextBlock under;
        public TextBlock edge;
        public Grid box;
        public bool over;

        /// <summary>
        /// Every visual is derived from two inputs, whether the path is starred and whether the
        /// pointer is over it. The box shows when either is true.
        /// </summary>
        internal void Paint()
        {
            var starred = stars.Contains(path);
            ToolTip.SetTip(star, Language.Of(starred ? "Remove from favorites" : "Add to favorites"));
            star.Text = starred ? "\uF15C" : "\uF15D";
            star.Foreground = starred ? Palette.Accent : Brushes.White;
            under.Opacity = starred ? 0 : 1;
            edge.Opacity = starred ? 1 : 0;
            box.Opacity = starred || over ? 1 : 0;
        }

        internal void OnEntered(object? sender, PointerEventArgs e)
        {
            over = true;
            Paint();
        }

        internal void OnExited(object? sender, PointerEventArgs e)
        {
            over = false;
            Paint();
        }

        /// <summary>
        /// Toggling writes through stars and then repaints, so the tooltip, glyph and colour follow
        /// the new state.
        /// </summary>
        internal void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(star).Properties.IsLeftButtonPressed)
            {
                stars.Toggle(path);
                Paint();
                e.Handled = true;
            }
        }
    }

    // Names a row for screen readers on focus, lights it when focus came by keyboard, and presses it on Enter or Space.
    private sealed class KeyScope
    {
        public Control target;
        public Func<string> name;
        public bool byKeys;
        public Action<bool>? lit;
        public Action press;

        internal void OnGotFocus(object? sender, FocusChangedEventArgs e)
        {
            // Focus events bubbling up from children are ignored. The accessible name is rebuilt
            // on each focus, so it reflects current data.
            if (e.Source != target)
            {
                return;
            }
            AutomationProperties.SetName(target, name());
            // Only Tab and arrow-key focus lights the row. byKeys records this, so OnLostFocus
            // unlights only what it lit and leaves pointer lighting alone.
            if (e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
            {
                byKeys = true;
                lit?.Invoke(true);
            }
        }

        internal void OnLostFocus(object? sender, FocusChangedEventArgs e)
        {
            if (e.Source == target && byKeys)
            {
                byKeys = false;
                lit?.Invoke(false);
            }
        }

        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Enter or Space with any modifier held is left to other handlers.
            if (e.Key is Key.Enter or Key.Space && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                press();
            }
        }
    }

    // A click only when the left button comes up inside the control, less than 4 pixels from where it went down.
    private sealed class ClickScope
    {
        public Point? from;
        public Control target;
        public Action click;

        internal void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            // A press with another button, or one already handled, clears the start point, so its
            // release cannot count as a click.
            from = !e.GetCurrentPoint(target).Properties.IsLeftButtonPressed || e.Handled
                ? null
                : e.GetPosition(target);
        }

        internal void OnReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (from is not Point start || e.InitialPressMouseButton != MouseButton.Left || e.Handled)
            {
                return;
            }
            // The start is cleared before the distance test, so one press yields at most one
            // click.
            from = null;
            var end = e.GetPosition(target);
            // Both offsets must stay under 4 and the release must lie inside the target's own
            // bounds. A press at (10,10) released at (13,12) clicks; released at (14,10), it does
            // not.
            if (Math.Abs(end.X - start.X) < 4 && Math.Abs(end.Y - start.Y) < 4 && new Rect(target.Bounds.Size).Contains(end))
            {
                e.Handled = true;
                click();
            }
        }
    }

    private sealed class EntryScope
    {
        public Border hover;
        public PlayEntry row;
        public Action<PlayEntry> open;
        public Border face;
        public PlayHands hands;
        public Action<PlayEntry> opens;
        public GlideWrap all;
        public PlayRows.Strip strip;

        internal void LightRow(bool on)
        {
            hover.Background = on ? Lift : Brushes.Transparent;
        }

        internal string Spoken()
        {
            return PlayRows.Spoken(row);
        }

        internal void OpenRow()
        {
            open(row);
        }

        internal void LightCard(bool on)
        {
            hover.Background = on ? Lift : Brushes.Transparent;
        }

        internal void OpenCard()
        {
            open(row);
        }

        internal void MarkPicked(bool? on)
        {
            PlayRows.MarkPicked(face, on);
        }

        internal string SpokenMatch()
        {
            if (row.Match is not MatchSummary match)
            {
                return What(row, true);
            }
            var ended = MatchChip.Ended(match, true).Item1;
            return (!string.IsNullOrEmpty(ended) ? ended : Language.Of("Match")) + ", " + Clock(When(row));
        }

        /// <summary>
        /// Plays the row's first file with the whole file list as the order, which requires Files
        /// to be non-empty.
        /// </summary>
        internal void PlayRow()
        {
            hands.Play(row.Files[0], row.Files);
        }

        internal void LightFace(bool on)
        {
            hover.Background = on ? Lift : Brushes.Transparent;
        }

        internal void PlayCard()
        {
            hands.Play(row.Files[0], row.Files);
        }

        internal void Opens()
        {
            opens(row);
        }

        /// <summary>
        /// The full list is filled only the first time it is shown, while it has no children. Later
        /// toggles only flip visibility, and strip.Open mirrors it.
        /// </summary>
        internal void ToggleAll()
        {
            if (all.Children.Count == 0)
            {
                Fill(all, row.Files, hands, strip.Cancel, int.MaxValue, null, false, null, null, 208);
            }
            all.IsVisible = !all.IsVisible;
            strip.Open = all.IsVisible;
        }
    }

    // Delete on a focused match deletes the picked matches; Shift+Delete deletes them everywhere.
    private sealed class EntryKeyScope
    {
        public FilePicks picks;
        public PickedMatch held;
        public EntryScope entry;

        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Only a Delete aimed at the face itself counts, with no modifier or Shift alone.
            // Shift is passed on as the flag that deletes everywhere.
            if (e.Key == Key.Delete && e.Source == entry.face && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift)
            {
                e.Handled = true;
                picks.DeleteMatches(These(held, picks), e.KeyModifiers == KeyModifiers.Shift);
            }
        }
    }

    private sealed class FileScope
    {
        public Image image;
        public SavedFile file;
        public CancellationToken cancel;
        public int read;
        public double width;
        public double height;
        public bool small;
        public bool marks;
        public Panel panel;
        public double marksWords;
        public PlayHands hands;
        public IReadOnlyList<SavedFile> order;
        public Border lit;
        public bool over;
        public bool hoverFrame;
        public bool keyed;
        public bool washed;
        public Action<bool>? picked;
        public Border wash;
        public Border shot;
        public Action<SavedFile, IReadOnlyList<SavedFile>> picking;

        internal void LoadPicture()
        {
            // A positive read asks for a square box of that size; otherwise the box comes from
            // width and height. Marks are added only for tiles that are not small and have marks
            // enabled.
            Load(image, file, cancel, read > 0 ? Thumbnails.Box.Square(read) : BoxFor(width, height));
            if (!small && marks)
            {
                Marks(panel, file, height, cancel, false, marksWords);
            }
        }

        internal void PlayPath(string path)
        {
            // Plays the file in order whose path matches, falling back to this tile's file when
            // none does.
            hands.Play(order.FirstOrDefault(one => one.Path == path) ?? file, order);
        }

        internal IReadOnlyList<string> Paths()
        {
            return order.Select(one => one.Path).ToList();
        }

        internal void Paint()
        {
            // The frame shows for hover only when hoverFrame is set, and always for keyboard focus
            // or a pick wash.
            lit.IsVisible = over && hoverFrame || keyed || washed;
        }

        internal void OnEntered(object? sender, PointerEventArgs e)
        {
            over = true;
            Paint();
        }

        internal void OnExited(object? sender, PointerEventArgs e)
        {
            over = false;
            Paint();
        }

        internal string Spoken()
        {
            return Language.Of(Noun(file.Kind)) + ", " + Clock(file.Written);
        }

        internal void Play()
        {
            hands.Play(file, order);
        }

        internal void LightByKey(bool on)
        {
            keyed = on;
            Paint();
        }

        internal void PlayByKey()
        {
            hands.Play(file, order);
        }

        internal void Pick(bool on)
        {
            // When a picked callback is supplied, it takes over entirely, and the local wash and
            // its flag stay untouched.
            if (picked != null)
            {
                picked(on);
                return;
            }
            washed = on;
            wash.IsVisible = on;
            Paint();
        }

        internal void OnShotPressed(object? sender, PointerPressedEventArgs e)
        {
            // A left press on the picture plays at once, without the movement check ClickScope
            // applies.
            if (e.GetCurrentPoint(shot).Properties.IsLeftButtonPressed)
            {
                hands.Play(file, order);
                e.Handled = true;
            }
        }

        internal void OnContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            picking(file, order);
        }

        internal void OnPlayClick(object? sender, RoutedEventArgs e)
        {
            hands.Play(file, order);
        }

        internal void OnEditClick(object? sender, RoutedEventArgs e)
        {
            hands.Edit(file);
        }

        internal void OnRevealClick(object? sender, RoutedEventArgs e)
        {
            hands.Reveal(file.Path);
        }
    }

    private struct GridScope
    {
        public double size;
        public Grid grid;
    }

    private struct FactsScope
    {
        public TextBlock facts;
        public System.IO.FileInfo info;
        public bool dated;
        public DateTime? under;
    }

    private struct CursorPoint
    {
        public int X;
        public int Y;
    }
}
