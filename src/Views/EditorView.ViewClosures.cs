using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using static Garmeza.Gui.Settings.Motion;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>The title column beside the rail the settings buttons sit on.</summary>
    private sealed partial class RailScope
    {
        /// <summary>The width the title column must never cross.</summary>
        internal double TitleRoom() => Math.Max(fan.view.Below(fan.head) + (rail.IsVisible ? 32 + rail.Margin.Right : 0), fan.view.NameEnd(fan.head));

        /// <summary>Measures the head again and gives the timeline the rail's width when the rail is shown or hidden.</summary>
        internal void OnRailPropertyChanged(object? a, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Visual.IsVisibleProperty)
            {
                fan.head.InvalidateMeasure();
                // The rail's width is 32 plus its right margin; the timeline's header takes that
                // width while the rail shows and none when it is hidden.
                fan.view._timeline.HeaderWidth = rail.IsVisible
                    ? 32 + rail.Margin.Right
                    : 0;
            }
        }
    }

    /// <summary>A preview's menu is the editor's, so closing it puts the editor's one back.</summary>
    private sealed class PreviewMenuScope
    {
        /// <summary>The preview's.</summary>
        public ContextMenu? menu;
        /// <summary>Who it belongs to.</summary>
        public EditorView? view;

        /// <summary>Gives the screen back to the editor the moment the preview's own menu has closed, whatever closed it.</summary>
        internal void OnMenuClosed(object? sender, RoutedEventArgs args)
        {
            // The handler unhooks itself first so each preview menu restores the editor's menu at
            // most once.
            menu!.Closed -= OnMenuClosed;
            // The editor's menu is put back only if the preview's menu is still the one on the
            // screen, so a menu set since is not overwritten.
            if (ReferenceEquals(view!._screen.ContextMenu, menu))
            {
                view._screen.ContextMenu = view.Reviewing ? view.FileMenu() : null;
            }
        }
    }

    /// <summary>An icon button: its tooltip and its action.</summary>
    private sealed class IconButtonScope
    {
        /// <summary>The button.</summary>
        public Button? made;
        /// <summary>The tooltip's text.</summary>
        public Func<string> tip;
        /// <summary>The action.</summary>
        public Action press;
        /// <summary>Who it belongs to.</summary>
        public EditorView view;

        /// <summary>Writes the tooltip.</summary>
        internal void SetTip() =>
            ToolTip.SetTip(made, tip());

        /// <summary>Puts the ink down unless this is the pen's own button, runs the action and takes the focus back.</summary>
        internal void OnClick(object? a, RoutedEventArgs b)
        {
            // Any button except the pen's own puts the ink down before acting, so an action never
            // runs with ink still active.
            if (view.Inking && !ReferenceEquals(made, view._penKey))
            {
                view.PutDownInk(true);
            }

            press();
            // Focus returns to the editor so its keyboard shortcuts keep working after a click.
            view.Focus();
        }
    }

    /// <summary>A row's step button, and the offer it makes while the pointer is over it.</summary>
    private sealed class RowStepScope
    {
        /// <summary>The words of the row's button.</summary>
        public TextBlock? words;
        /// <summary>The text for the words.</summary>
        public Func<string> label;
        /// <summary>The button.</summary>
        public Button? button;
        /// <summary>The tooltip's text.</summary>
        public Func<string> tip;
        /// <summary>Who it belongs to.</summary>
        public EditorView view;
        /// <summary>The step the row offers.</summary>
        public Timeline.RowStep step;

        /// <summary>Writes the words, the button's automation name and its tooltip.</summary>
        internal void Refresh()
        {
            words!.Text = label();
            AutomationProperties.SetName(button!, words.Text);
            ToolTip.SetTip(button!, tip());
        }

        /// <summary>Offers the row's step when the row is put under the pointer.</summary>
        internal void OnPointerEntered(object? a, PointerEventArgs b) =>
            view._timeline.OfferStep(step);

        /// <summary>Takes it back when the pointer goes.</summary>
        internal void OnPointerExited(object? a, PointerEventArgs b) =>
            view._timeline.OfferStep(Timeline.RowStep.None);
    }

    /// <summary>Zooming and panning the view beside the screen.</summary>
    private sealed class BesideScope
    {
        /// <summary>Who it belongs to.</summary>
        public EditorView view;
        /// <summary>The frame.</summary>
        public Border? frame;

        /// <summary>A wheel turn zooms in or out around the pointer.</summary>
        internal void OnWheel(object? a, PointerWheelEventArgs e)
        {
            // Tiny wheel deltas under .01 are ignored so touchpad noise does not zoom.
            if (!view.Framing && view.CanZoom && Math.Abs(e.Delta.Y) >= .01
                && view._otherHost is { } host)
            {
                e.Handled = true;
                view.LookCloserBeside(e.GetPosition(host), e.Delta.Y, false);
                view.Rouse();
            }
        }

        /// <summary>The same for a pinch, in frame coordinates.</summary>
        internal bool OnPinch(Point at, double factor)
        {
            if (!view.Framing && view.CanZoom && view._otherHost is { } host
                && frame!.TranslatePoint(at, host) is { } point)
            {
                // The pinch factor is turned into wheel steps of 1.25 each, so a factor of 1.5625
                // counts as two steps and 0.8 as minus one.
                view.LookCloserBeside(point, Math.Log(factor) / Math.Log(1.25), true);
                view.Rouse();
                return true;
            }

            return false;
        }

        /// <summary>Lets go of the drag.</summary>
        internal void EndDrag()
        {
            view._besideDragging = null;
            view._click.Stop();
        }

        /// <summary>Carries a drag, panning the zoomed view.</summary>
        internal void OnPointerMoved(object? a, PointerEventArgs e)
        {
            if (view._besideDragging is not { } from || view._otherHost is not { } host)
            {
                return;
            }

            Point at = e.GetPosition(host);
            view._besideDragging = at;
            // Once movement passes 4 pixels on either axis the drag counts as a pan for the rest
            // of the gesture, so release is no longer a click.
            view._besidePanned |= Math.Abs(at.X - view._besideDragFrom.X) > 4
                                 || Math.Abs(at.Y - view._besideDragFrom.Y) > 4;
            // The shown zoom follows the target's pan at once only when the pan actually moved.
            if (view._besideZoomTo.PanBy(at - from))
            {
                view._besideZoomNow.PutAt(view._besideZoomNow.Zoom, view._besideZoomTo.Pan);
            }

            e.Handled = true;
        }

        /// <summary>Lets go, and a drag that never panned counts as a click.</summary>
        internal void OnPointerReleased(object? a, PointerReleasedEventArgs e)
        {
            if (view._besideDragging is null)
            {
                return;
            }

            view._besideDragging = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            // A release after no pan counts as a click on the side view.
            if (!view._besidePanned)
            {
                view.ClickBeside();
            }
        }

        /// <summary>The capture taken away ends the drag.</summary>
        internal void OnCaptureLost(object? a, PointerCaptureLostEventArgs b)
        {
            view._besideDragging = null;
        }
    }

    /// <summary>A file and its folder, to match paths against.</summary>
    private sealed class OpenWindowMatch
    {
        public string? path, folder;

        /// <summary>Whether the path is the file or lies in the folder.</summary>
        internal bool Matches(string one) =>
            string.Equals(one, path, StringComparison.OrdinalIgnoreCase)
            || one.StartsWith(folder!, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The carousel's picks, told to the window that owns the editor.</summary>
    private sealed class CarouselScope
    {
        /// <summary>Who it belongs to.</summary>
        public EditorView view;
        /// <summary>The carousel.</summary>
        public LibraryView strip;

        /// <summary>A pick from the carousel opens what the pick was.</summary>
        internal void OnPicked(Opening opening)
        {
            // In review the pick is handed to the owning window to edit; otherwise this editor
            // shows it itself.
            if (view.Reviewing)
            {
                view.EditRequested?.Invoke(opening);
            }
            else
            {
                view.Show(opening);
            }
        }

        /// <summary>Several files picked together are opened together.</summary>
        internal void OnPickedTogether(System.Collections.Generic.IReadOnlyList<string> paths)
        {
            if (view.Reviewing)
            {
                view.EditTogetherRequested?.Invoke(paths);
            }
            else
            {
                view.ShowTogether(paths);
            }
        }

        /// <summary>Asks for a settings page.</summary>
        internal void OnPageRequested(string token) =>
            view.PageRequested?.Invoke(token);

        /// <summary>The heading is shown only when the carousel has cards.</summary>
        internal void OnCardsChanged()
        {
            if (view._recentHeading is { } heading)
            {
                heading.IsVisible = !strip.ShowsNothingCard;
            }
        }

        /// <summary>Fits the recent row to its new width.</summary>
        internal void OnRecentSizeChanged(object? a, SizeChangedEventArgs e)
        {
            view.FitRecent(e.NewSize.Width);
        }
    }

    /// <summary>Opening a file and placing what the open found.</summary>
    private sealed class OpenScope
    {
        /// <summary>The file's path.</summary>
        public string? path;

        /// <summary>The call's serial.</summary>
        public int shown;
        /// <summary>Who it belongs to.</summary>
        public EditorView view;

        /// <summary>Why the player could not be made.</summary>
        public PlayerTrouble? trouble;

        /// <summary>This open's ticket.</summary>
        public int ticket;

        /// <summary>The source the open carried.</summary>
        public string? source;

        /// <summary>The adapter the open carried.</summary>
        public ulong adapter;

        /// <summary>The output the open carried.</summary>
        public string? output;

        /// <summary>Whether the open carried a webcam.</summary>
        public bool webcamShown;
        /// <summary>The message for a file that cannot be opened.</summary>
        public Func<string>? cantOpen;
        /// <summary>The same, for a picture that needs an extension.</summary>
        public Func<string>? needsExtension;
        /// <summary>The bare fallback.</summary>
        public Func<string>? unreadable;

        /// <summary>Reads the folder's order; a blocking call, so it stays off the interface thread.</summary>
        internal IReadOnlyList<string> ReadOrder() =>
            FileOrder.InFolder(path!);

        /// <summary>Places the result once it has come, provided the file is still the one asked for.</summary>
        internal void OnOrderRead(Task<IReadOnlyList<string>> task)
        {
            OrderScope order = new OrderScope { open = this, task = task };
            // The order is read off the interface thread, so adopting it is posted back to that
            // thread.
            Dispatcher.UIThread.Post(order.Adopt);
        }

        /// <summary>Why there is no player.</summary>
        internal string NoPlayerText() =>
            EditorView.NoPlayer(trouble!);

        /// <summary>Shows the waiting state while the clip being left is still taken apart.</summary>
        internal void OnStillLeaving()
        {
            // The waiting state is shown only while this open is still pending and the previous
            // clip is still being taken apart.
            if (view._pendingOpen == ticket && view._leavingClip is not null)
            {
                view.DropLeaving();
                view.ShowWaiting(Language.Of("Opening"));
                view.ShowBar(false);
            }
        }

        /// <summary>Opens the file, off the interface thread.</summary>
        internal EditorView.Opened Open() =>
            view.OpenFile(source!, adapter, output, webcamShown);

        /// <summary>Places what the open found, unless another open has begun since.</summary>
        internal void OnOpened(EditorView.Opened result)
        {
            // The pending ticket is cleared before the staleness check, so even a superseded open
            // stops the waiting state it started.
            if (view._pendingOpen == ticket)
            {
                view._pendingOpen = 0;
            }

            // A result whose ticket is no longer the latest, or whose path has changed, belongs to
            // an open that was overtaken; its player is disposed off the interface thread and
            // nothing of it is placed.
            if (ticket != view._opening || view._path != path)
            {
                if (result.Player is { } stale)
                {
                    // Disposal may block, so it runs on a worker thread.
                    Task.Run(stale.Dispose);
                }

                return;
            }

            // When a step was owed on arrival, that step takes over the open and nothing below
            // runs for this result.
            if (view.OpenTheStepOwed(result.Player))
            {
                return;
            }

            // While ink is being put down the arrived player is disposed and the editor parks
            // instead of attaching it; the waveforms and autoplay wait until marking ends.
            bool marking = view._putDown;
            bool parked = marking && result.Player is not null;
            if (parked)
            {
                result.Player!.Dispose();
            }

            // With no clip info nothing can be shown, so the duration drops to zero and the
            // explanations below are tried from the most basic cause to the least: gone,
            // unreadable, unsupported kind, picture extension, unfinished, then the bare fallback.
            if (result.Info is not ClipInfo info)
            {
                view._timeline.Duration = 0;
                if (view.Reviewing)
                {
                    view.ShowUnopened();
                }
                else
                {
                    view.ShowKeyRows(false);
                }

                view.ShowBar(false);

                if (!File.Exists(path))
                {
                    view.ExplainGone();
                }
                else if (!Readable(path))
                {
                    view.Explain(static () => Language.Of("Permission needed to read this file."), null, null);
                }
                else if (!FileKinds.CanOpen(path))
                {
                    // The message delegates are cached on the scope with ??= so repeated
                    // explanations reuse one delegate per open.
                    view.Explain(cantOpen ??= CantOpenText, WhatOpens(), null);
                }
                else if (FileKinds.IsPicture(path) && PictureExtension(path!, result.Problem) is (true, var alters))
                {
                    view.Explain(needsExtension ??= NeedsExtensionText, null, alters);
                }
                else if (result.Unfinished && !FileKinds.IsPicture(path))
                {
                    view.ExplainUnfinished(path, null, true);
                }
                else
                {
                    view.Explain(unreadable ??= UnreadableText, null, null);
                }

                return;
            }

            view._info = info;
            // The shape is width over height, so a 1920 by 1080 clip gives about 1.778; a zero or
            // negative side gives 0 rather than dividing by zero.
            view._timeline.ClipShape = info.Width > 0 && info.Height > 0
                ? (double)info.Width / info.Height
                : 0;
            // Negative sizes from the probe are clamped to zero so the pixel size is never
            // negative.
            view._timeline.FirstPixels = new PixelSize(
                Math.Max(0, info.Width),
                Math.Max(0, info.Height));
            view.ShowStill(info.Still);

            // The picture's shape is announced on every open outside review, and in review only
            // when a fit is owed.
            if (!view.Reviewing || view._fitOwed)
            {
                view._fitOwed = false;
                view.PictureShaped?.Invoke();
            }

            // A still picture has no duration or lanes of its own, so it is placed and finished
            // here and the clip steps below never run for it.
            if (view._still)
            {
                view._timeline.Duration = 0;
                view.ShowLanes();
                if (parked)
                {
                    view.Park();
                }
                else
                {
                    view.Attach(info, result.CanDecode, result.Player, result.PlayerProblem, null);
                }

                view.Summarise();
                if (marking)
                {
                    // While marking, an edit asked for on open survives only if the player was
                    // parked.
                    view._editOnOpen &= parked;
                }
                else
                {
                    view.PaceTheTicker();
                    view._ticker.Start();
                    view.LookForKeptPicture(path!);
                    if (view._editOnOpen)
                    {
                        view._editOnOpen = false;
                        view.EnterEdit();
                    }

                    view.Focus();
                    view.ReadAhead();
                }

                return;
            }

            // DurationNs is in nanoseconds, so 2,500,000,000 gives 2.5 seconds.
            double total = info.DurationNs / 1e9;
            view._timeline.Duration = total;
            // A probe that reports no frame rate falls back to one sixtieth of a second per frame.
            view._timeline.FrameSeconds = info.Fps > 0 ? 1.0 / info.Fps : 1.0 / 60;
            // Joins, pieces, range and position left by the previous clip are cleared before the
            // new clip's lanes and marks are set.
            view._timeline.SetJoins([], null, null, null, null);
            view._timeline.ClearPieces();
            view._timeline.SetRange(null);
            view._timeline.ShowWhole();
            view._timeline.Position = 0;
            view._playing = 0;
            view._laneTracks = Array.Empty<int>();
            view._timeline.SetLanes(LaneNames(info.AudioTracks, view.LaneRoom));
            view.MuteAsTheFileSays(info);
            view.TakeTrackNames(result.AudioNames);
            view.ShowLanes();
            view._timeline.SetKeyframes(result.Keyframes);
            view.ShowFilm(path!, info, result.Keyframes);
            view.ShowTheJoins(true);
            view._portraitShown = EditorView.OpensOnPortrait && !view.Reviewing;
            view._fillingPortrait = false;
            // Set to the opposite of the current state so the next placement always sees a change
            // and lays out portrait or landscape afresh.
            view._mainWasPortrait = !view.MainIsPortrait;
            if (!view.Reviewing)
            {
                view.ShowTheVersions();
            }

            view.StartCutHistory();
            view.TidyPictureThumbs();

            // Whether the editor stays on the same file after an open is decided before
            // BringWaiting runs.
            bool staying = view._afterOpen is { } after
                           && string.Equals(after.Item1, path, StringComparison.OrdinalIgnoreCase);
            view.BringWaiting();

            view._timeline.SetMarks(result.Marks);
            view._seekbar.SetMarks(result.Marks);
            view._allEvents = result.Events;
            view.ShowMatch(result.Match);
            view.MirrorToBar();
            view.ShowMoments();
            view.ShowBar(true);
            if (parked)
            {
                view.Park();
            }
            else
            {
                view.Attach(info, result.CanDecode, result.Player, result.PlayerProblem, result.Webcam);
            }

            view._editOnOpen = false;

            // A resume point beyond the clip's end is clamped to its duration.
            if (view._resumeAt > 0)
            {
                view.Seek(Math.Min(view._resumeAt, total));
            }

            view.MarkRangeOnArrival();

            view.ArriveKept(path!, result.Kept, staying);

            if (!view.Reviewing)
            {
                if (marking)
                {
                    view._wavesOwed = true;
                }
                else
                {
                    view.ReadWaveformsLater(path!, info, shown, null);
                }
            }

            // Moments are shown again after the kept state and waveforms have been placed.
            view.ShowMoments();

            view.Summarise();
            if (marking)
            {
                view._playOnArrival = null;
            }
            else
            {
                // An explicit play request only plays while the view is attached to a window; with
                // no request, review plays and editing does not.
                bool playing = view._playOnArrival is { } asked
                    ? asked && view.VisualRoot is not null
                    : view.Reviewing;
                // The request is consumed either way, so it never carries over to a later open.
                view._playOnArrival = null;
                if (playing && view._player is not null)
                {
                    view.PlayOn();
                }

                view.ShowPlayState();
                view.PaceTheTicker();
                view._ticker.Start();
                view.Focus();
            }
        }

        /// <summary>The message for a file that cannot be opened.</summary>
        internal string CantOpenText() =>
            EditorView.CantOpen(path!);
        /// <summary>The message for a picture that needs an extension.</summary>
        internal string NeedsExtensionText() =>
            NeedsPictureExtension(path!);

        /// <summary>The bare fallback message.</summary>
        internal string UnreadableText() =>
            FileKinds.IsPicture(path!)
                ? Language.Of("This picture could not be opened.")
                : Language.Of("This file could not be read as a video.");

        /// <summary>Show what happened and stay, rather than re-throwing on a background thread.</summary>
        internal void OnFailed(Exception why)
        {
            if (view._pendingOpen == ticket)
            {
                view._pendingOpen = 0;
            }

            // A failure is shown only for the latest open of the current path, and not when an
            // owed step takes over.
            if (ticket != view._opening || view._path != path || view.OpenTheStepOwed(null))
            {
                return;
            }

            view.CouldNotOpen(path!, why);
        }
    }

    /// <summary>The folder's order, once it has been read.</summary>
    private sealed class OrderScope
    {
        /// <summary>The read.</summary>
        public Task<IReadOnlyList<string>>? task;
        /// <summary>The open it belongs to.</summary>
        public OpenScope? open;

        /// <summary>Adopts the order, provided the file is still the one asked for.</summary>
        internal void Adopt()
        {
            // The order is adopted only if it was read without error and both the show serial and
            // path still match; a later show discards it.
            if (task!.IsCompletedSuccessfully && open!.shown == open.view._shown && open.view._path == open.path)
            {
                open.view.SetOrder(task.Result);
            }
        }
    }

    /// <summary>The webcam's place and look, read for an arrived player.</summary>
    private sealed class WebcamScope
    {
        /// <summary>The file.</summary>
        public string? path;

        /// <summary>Whether the webcam is shown.</summary>
        public bool webcamShown;
        /// <summary>The arrived player.</summary>
        public Player? player;
        /// <summary>Who it belongs to.</summary>
        public EditorView view;

        /// <summary>Reads the webcam's place and look, and readies the player's webcam when it is shown.</summary>
        internal ((double, double, double, double), WebcamLook)? ReadWebcam()
        {
            var webcam = Player.WebcamPlaceAndLook(path!);
            if (webcam.HasValue && webcamShown)
            {
                player!.WebcamReady(Math.Max(0, Volatile.Read(ref view._resumeAt)));
            }

            return webcam;
        }
    }

    /// <summary>The widths of a row's groups while it is fitted.</summary>
    private sealed class WidthScope
    {
        /// <summary>Who it belongs to.</summary>
        public EditorView view;
        /// <summary>The controls left out.</summary>
        public HashSet<Control>? spare;
        /// <summary>The width always taken.</summary>
        public double always;
        /// <summary>The groups that may be left out.</summary>
        public List<Control[]>? spares;
        /// <summary>The groups' own spacing.</summary>
        public double gaps;
        /// <summary>The row.</summary>
        public Grid? row;

        internal double WidthOf(Control key) => view._widths.GetValueOrDefault(key);

        internal bool Counts(Control key) => !spare.Contains(key) && key.IsVisible && key != view._portraitRoom;

        /// <summary>The width the groups after the skipped ones need, with the gaps.</summary>
        internal double SpareWidth(int skipped) => always + spares.Skip(skipped).SelectMany(group => group)
            .Where(view.Allowed).Sum(WidthOf) + gaps;

        /// <summary>What one column's visible keys want in width.</summary>
        internal double ColumnWidth(int column) => row.Children.OfType<StackPanel>()
            .Where(side => side.IsVisible && Grid.GetColumn(side) == column)
            .SelectMany(side => side.Children).Where(key => key.IsVisible).Sum(WidthOf);
    }

    /// <summary>The summary column sliding in or out.</summary>
    private sealed class SlideScope
    {
        /// <summary>Whether the summary is arriving as opposed to leaving.</summary>
        public bool arriving;
        /// <summary>Who it belongs to.</summary>
        public EditorView view;
        /// <summary>The summary column.</summary>
        public Column? summary;
        /// <summary>Whether the slide has already ended.</summary>
        public bool finished;
        /// <summary>Whether the side is given while the follow-up runs.</summary>
        public bool follows;
        /// <summary>What runs once the slide has ended.</summary>
        public Action? then;
        /// <summary>When the slide began.</summary>
        public TimeSpan? start;
        /// <summary>The window.</summary>
        public TopLevel? top;

        /// <summary>One step of the slide.</summary>
        internal void Step(double done)
        {
            double share = arriving ? Ease.Ease(done) : 1 - Ease.Ease(done);
            double scale = LayoutHelper.GetLayoutScale(view);
            // The column's short width runs from 412 down to 0 as the slide arrives; rounding in
            // device pixels then dividing by the scale keeps edges on whole pixels, and the last
            // frame always ends at 0.
            summary!.Short = done >= 1D ? 0D : 412D - Math.Round(412D * share * scale) / scale;
            view.PlaceUnderBoth();
            view.ToolsBeside(412D - summary.Short);
        }

        /// <summary>Ends the slide; runs once only.</summary>
        internal void Finish()
        {
            // Finish can be reached from the last frame and from elsewhere, so the flag keeps it
            // to one run.
            if (finished)
            {
                return;
            }

            finished = true;
            view._sliding = null;
            view.SlideStep = null;
            // The window's follow-up is taken and cleared before it runs, so it cannot run twice.
            Action? done = view.WindowFollows;
            view.WindowFollows = null;
            done?.Invoke();
            summary!.Short = 0;
            summary.ClipToBounds = false;
            view.PlaceUnderBoth();
            // The side counts as given only while the follow-up runs, then goes back to false.
            view._sideGiven = follows;
            then?.Invoke();
            view._sideGiven = false;
        }

        /// <summary>A frame of the slide, ending it at the last.</summary>
        internal void OnFrame(double done)
        {
            if (done >= 1D)
            {
                Finish();
                return;
            }

            if (!finished)
            {
                Step(done);
            }
        }
    }

    /// <summary>What a measuring pass began with, to tell whether the arrangement changed.</summary>
    private sealed class MeasureScope
    {
        /// <summary>The title's scroller.</summary>
        public ScrollViewer? after;
        /// <summary>Where it was before the pass.</summary>
        public Vector scrolled;
        /// <summary>Who it belongs to.</summary>
        public EditorView view;
        /// <summary>The panel's width before the pass.</summary>
        public double panelBefore;
        /// <summary>Whether the match side was shown before the pass.</summary>
        public bool stood;
        /// <summary>Whether the other view was shown before the pass.</summary>
        public bool other;

        /// <summary>Puts the scroller back where it was.</summary>
        internal void RestoreScroll() => after.Offset = scrolled;

        /// <summary>Places the head and fits the transport when the arrangement changed, telling of a moved side.</summary>
        internal void AfterPlace()
        {
            view.PlaceHead();
            bool shown = view._matchSide.IsVisible;
            bool otherShown = view.OtherShown;
            double panel = view.PanelRoom;
            // A panel change of half a pixel or less is treated as no change, and the transport is
            // refitted only when a side appeared or went.
            if (Math.Abs(panel - panelBefore) <= .5)
            {
                if (shown != stood || otherShown != other)
                {
                    view.FitTransport();
                }
            }
            else
            {
                // A real width change is reported as a moved side, except while unfilling or while
                // the side is given, where the change is expected.
                if (!view._unfilling && !view._sideGiven)
                {
                    // During a widening slide the change goes to the slide's handler instead of
                    // SideMoved.
                    if (view._widenSliding && view.SideSliding is { } sliding)
                    {
                        sliding(panel - panelBefore);
                    }
                    else
                    {
                        view.SideMoved?.Invoke(panel - panelBefore);
                    }
                }

                view.FitTransport();
            }
        }
    }

    /// <summary>The event kinds the filter lists.</summary>
    private sealed class EventFilterScope
    {
        /// <summary>What the panel lists.</summary>
        public IReadOnlyList<GameEvent>? kinds;
        /// <summary>Who it belongs to.</summary>
        public EditorView view;

        /// <summary>One kind shown or hidden.</summary>
        internal void OnOneChanged(string id, bool shown) =>
            Apply(new[] { id }, shown);

        /// <summary>Every kind shown or hidden.</summary>
        internal void OnAllChanged(bool shown)
        {
            Apply(kinds.Select(kind => kind.Id), shown);
        }

        /// <summary>Sets the filter and shows the match side and the events again.</summary>
        internal void Apply(IEnumerable<string> ids, bool shown)
        {
            // The filter is set before the match side and events are shown again, so both read the
            // new filter.
            view.Filter.Set(ids, shown);
            view.ShowMatchSide();
            view.ShowEvents();
        }
    }

    /// <summary>The key and its clock.</summary>
    private sealed class StopKeyScope
    {
        /// <summary>Which put-down this was.</summary>
        public int put;
        /// <summary>Who it belongs to.</summary>
        public EditorView view;
        /// <summary>The key.</summary>
        public Button? key;

        /// <summary>Back on, unless the key has been put down again since.</summary>
        internal void Restore()
        {
            // A later put-down bumps the count, so an older restore leaves the key disabled.
            if (put == view._stopPuts)
            {
                key!.Opacity = 1;
                key.IsHitTestVisible = true;
            }
        }
    }

    /// <summary>Why a clip could not be played.</summary>
    private sealed class DecoderTroubleScope
    {
        /// <summary>Who it belongs to.</summary>
        public EditorView view;
        /// <summary>What the probe said.</summary>
        public ClipInfo info;
        /// <summary>Whether there is no decoder for what it said.</summary>
        public bool noDecoder;

        /// <summary>The picture's extension message.</summary>
        internal string PictureExtensionText() =>
            NeedsPictureExtension(view._path!);

        /// <summary>What the file is and which extension Windows is missing.</summary>
        internal string ExtensionText() => string.Format(
            CultureInfo.CurrentCulture,
            Language.Of(info.Foreign
                ? "This video is {0}, and Windows needs an extension from the Store to play it."
                : "This clip is {0}, and Windows needs an extension from the Store to play it here. Cutting it works without."),
            info.CodecName);

        /// <summary>The store entry for the codec.</summary>
        internal string StoreText() =>
            EditorView.CodecStore(info);

        /// <summary>What stands where the clip cannot be shown.</summary>
        internal string TroubleText() =>
            noDecoder
                ? ExtensionText()
                : info.Foreign
                    ? Language.Of("Windows could not play this video.")
                    : Language.Of("The clip could not be played, though it can still be cut.");
    }

    /// <summary>Repairing an unfinished recording.</summary>
    private sealed class RepairScope
    {
        /// <summary>Who it belongs to.</summary>
        public EditorView view;
        /// <summary>Which file.</summary>
        public string? path;
        /// <summary>What a failed attempt says.</summary>
        public Func<string>? failed;
        /// <summary>Whether another attempt is offered.</summary>
        public bool again;
        /// <summary>The button, disabled while the attempt runs.</summary>
        public Button? repair;
        /// <summary>How the request is sent.</summary>
        public Func<string, string, Task<GarmezaResponse>>? send;

        /// <summary>Says what a failed attempt says.</summary>
        internal void ExplainAgain() =>
            view.ExplainUnfinished(path!, failed, again);

        /// <summary>Asks the service to repair the file.</summary>
        internal async void OnRepairClicked(object? a, RoutedEventArgs b)
        {
            // The button stays disabled while the request runs; it is not enabled again here,
            // because a reply rebuilds the message.
            repair!.IsEnabled = false;
            GarmezaResponse result;
            try
            {
                result = await send!("REPAIR_RECORDING", path!);
            }
            catch (Exception)
            {
                // Any failure to send is treated as a failed reply with the DriverError code, so
                // it falls into the generic message below.
                result = new GarmezaResponse(false, "", "DriverError", "");
            }

            // What came back is about this file only where this is still it.
            if (!string.Equals(view._path, path, StringComparison.OrdinalIgnoreCase)
                || !view._message.Children.Contains(repair))
            {
                return;
            }

            if (result.Ok)
            {
                // A successful repair opens the file again from the start.
                view.Show(path!);
                return;
            }

            // An invalid argument means trying again will not help, so only then is no further
            // attempt offered.
            bool arguments = string.Equals(result.ErrorCode, "InvalidArgument", StringComparison.Ordinal);
            view.ExplainUnfinished(path!, arguments
                ? () => Language.Of("It could not be repaired.")
                : string.Equals(result.ErrorCode, "NotRunning", StringComparison.Ordinal)
                    ? () => Language.Of("GARMEZA is not running.")
                    : () => Language.Of("It could not be repaired right now. Check that its drive is connected and has space, then try again."),
                !arguments);
        }
    }
}
