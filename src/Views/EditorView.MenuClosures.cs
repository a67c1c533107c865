/*
 * Holds the handlers and callbacks that the editor view attaches to its piece and track context
 * menus, its ink bar and its export flow. Each small class keeps a back-reference to the
 * EditorView plus the items or values its handlers need. The menu classes pair a Name method,
 * which sets an item's header, with a Clicked handler that forwards to the view or its _timeline.
 * ExportPlan, LayerSource and ClipLevels turn timeline clips and layers into ExportPiece and
 * ExportLayer records, with per-lane gains listed only for lanes below 0.9995. ExportJob builds
 * the ExportSource, picks the first reason that forces encoding, and routes pause, finish and
 * rename callbacks back into the view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    private sealed partial class PieceMenuScope
    {
        /// <summary>
        /// Like the other Name methods, this sets one item's Header to the string
        /// Settings.Language.Of returns for the phrase, and the matching Clicked handler does the
        /// work.
        /// </summary>
        internal void NameDraw()
        {
            draw.Header = Settings.Language.Of("Draw here");
        }

        internal void DrawClicked(object sender, RoutedEventArgs e)
        {
            // Passes -1 together with the menu's timeline position, whereas WordsClicked passes
            // the selected layer and a null position.
            view.PickUpInk(-1, view.MenuAt);
        }

        internal void NameCut()
        {
            cut.Header = Settings.Language.Of("Delete this piece");
        }

        internal void CutClicked(object sender, RoutedEventArgs e)
        {
            view.CutOrPutBack();
        }

        /// <summary>
        /// When another track than the main one is active, the fade toggle applies to the layers;
        /// only on the main track does it toggle the fade at the position the menu was opened on.
        /// </summary>
        internal void FadeClicked(object sender, RoutedEventArgs e)
        {
            if (!view._timeline.ActiveIsMain)
            {
                view.ToggleLayerFades();
                return;
            }
            view.ToggleFadeAt(view.MenuAt);
        }

        internal void NameDetach()
        {
            detach.Header = Settings.Language.Of("Detach audio");
        }

        internal void DetachClicked(object sender, RoutedEventArgs e)
        {
            view.DetachAudio();
        }

        internal void NameSpeed()
        {
            speed.Header = Settings.Language.Of("Speed");
        }

        /// <summary>
        /// Each item gets its own SpeedPick, so its click handler remembers the value without
        /// reading Tag. For example, value 2 gives a header from Timeline.SpeedText(2), and a click
        /// calls SetPieceSpeed(2).
        /// </summary>
        internal MenuItem SpeedItem(double value)
        {
            var pick = new SpeedPick { menu = this, value = value };
            var item = new MenuItem
            {
                Header = Timeline.SpeedText(pick.value),
                Tag = pick.value,
            };
            item.Click += pick.Picked;
            return item;
        }

        internal void NameFit()
        {
            fit.Header = Settings.Language.Of("Fit to the player");
        }

        internal void FitClicked(object sender, RoutedEventArgs e)
        {
            view.SizePicked(Timeline.LayerSize.Fit);
        }

        internal void NameFill()
        {
            fill.Header = Settings.Language.Of("Fill the player");
        }

        internal void FillClicked(object sender, RoutedEventArgs e)
        {
            view.SizePicked(Timeline.LayerSize.Fill);
        }

        internal void NamePlace()
        {
            place.Header = Settings.Language.Of("Reset position");
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a picked text is reset first, and ink is tried only
        /// when no text is picked or ResetTextPlace returned false. When either reset succeeds, the
        /// view seeks to the unchanged position, summarises, remembers the cut and shows the layer
        /// box. Otherwise it falls back to a size reset.
        /// </summary>
        internal void PlaceClicked(object sender, RoutedEventArgs e)
        {
            if (view._timeline.PickedText.HasValue && view.ResetTextPlace() || view._timeline.PickedInk.HasValue && view.ResetInkPlace())
            {
                view.Seek(view._timeline.Position);
                view.Summarise();
                view.RememberCut();
                view.ShowLayerBox();
                return;
            }
            view.SizePicked(Timeline.LayerSize.Reset);
        }

        internal void NameHide()
        {
            hide.Header = Settings.Language.Of("Blur a part of the picture");
        }

        internal void HideClicked(object sender, RoutedEventArgs e)
        {
            view.ToggleHiding();
        }

        internal void NameShowAll()
        {
            showAll.Header = Settings.Language.Of("Remove every blur");
        }

        internal void ShowAllClicked(object sender, RoutedEventArgs e)
        {
            view.ShowEverything();
        }

        internal void FramingClicked(object sender, RoutedEventArgs e)
        {
            view.ToggleFraming();
        }

        internal void NameZoomOut()
        {
            zoomOut.Header = Settings.Language.Of("Remove the crop");
        }

        internal void ZoomOutClicked(object sender, RoutedEventArgs e)
        {
            view.ZoomBackOut();
        }

        internal void NameWords()
        {
            words.Header = Settings.Language.Of("Edit caption...");
        }

        /// <summary>
        /// Priority is picked ink, then picked text, and only then the caption editor, so at most
        /// one of the three actions runs.
        /// </summary>
        internal void WordsClicked(object sender, RoutedEventArgs e)
        {
            if (view._timeline.PickedInk.HasValue)
            {
                view.PickUpInk(view._timeline.SelectedLayer, null);
                return;
            }
            if (view._timeline.PickedText.HasValue)
            {
                view.OpenText();
                return;
            }
            view.EditCaption();
        }

        internal void NameBackdrop()
        {
            backdrop.Header = Settings.Language.Of("Blurred background");
        }

        internal void BackdropClicked(object sender, RoutedEventArgs e)
        {
            view.ToggleBackdrop();
        }

        internal void NameTurnRight()
        {
            turnRight.Header = Settings.Language.Of("Rotate right (R)");
        }

        internal void TurnRightClicked(object sender, RoutedEventArgs e)
        {
            view.TurnPieces(1);
        }

        internal void NameTurnLeft()
        {
            turnLeft.Header = Settings.Language.Of("Rotate left (Shift+R)");
        }

        internal void TurnLeftClicked(object sender, RoutedEventArgs e)
        {
            view.TurnPieces(-1);
        }

        internal void NameCloser()
        {
            closer.Header = Settings.Language.Of("Zoom the strip to this piece");
        }

        internal void CloserClicked(object sender, RoutedEventArgs e)
        {
            view.ZoomOnThePiece();
        }

        internal void NameAll()
        {
            all.Header = Settings.Language.Of("Fit the whole edit");
        }

        internal void AllClicked(object sender, RoutedEventArgs e)
        {
            view._timeline.ShowWhole();
        }

        internal void NameReset()
        {
            reset.Header = Settings.Language.Of("Reset");
        }

        internal void ResetClicked(object sender, RoutedEventArgs e)
        {
            view.ResetRange();
        }

        internal void NameLook()
        {
            look.Header = Settings.Language.Of("Picture");
        }

        /// <summary>
        /// Returns false without touching any item when there is no _info or _still is set.
        /// Otherwise it updates visibility and enabled states and returns true. The restore
        /// separator shows only when at least one restore item does. "Fit the whole edit" is
        /// disabled once the timeline is Fitted. Reset stays enabled while the range is not whole
        /// or undo steps remain.
        /// </summary>
        internal bool Ready()
        {
            if (view._info is null || view._still)
            {
                return false;
            }
            restoreWebcam.IsVisible = view._timeline.WebcamDeleted;
            restoreInputs.IsVisible = view._timeline.InputsDeleted;
            restoreSaid.IsVisible = view._timeline.CaptionsDeleted;
            restoring.IsVisible = restoreWebcam.IsVisible || restoreInputs.IsVisible || restoreSaid.IsVisible;
            view._timeline.OnPicked(epo);
            all.IsEnabled = !view._timeline.Fitted;
            rangeReady();
            view.ReadySaidMakeRow(makeSaid);
            reset.IsEnabled = !view._timeline.Whole || view._stepsBack.Count > 0;
            return true;
        }

        /// <summary>
        /// True when HiddenOf, called with the tuple's two items, returns at least one entry.
        /// </summary>
        internal bool HasHidden((int, int) on)
        {
            return view._timeline.HiddenOf(on.Item1, on.Item2).Count > 0;
        }

        internal void MenuOpening(object sender, CancelEventArgs e)
        {
            // The menu opens only when the view's _readyPieceMenu delegate returns true.
            e.Cancel = !view._readyPieceMenu();
        }

        internal void MenuClosed(object sender, RoutedEventArgs e)
        {
            // Sets the stored menu position to NaN once the menu closes, so the old position is
            // not left behind.
            view._menuAt = double.NaN;
        }
    }

    /// <summary>
    /// Carries one speed value per menu item, plus the menu scope needed to reach the view.
    /// </summary>
    private sealed class SpeedPick
    {
        public double value;
        public PieceMenuScope menu;

        internal void Picked(object sender, RoutedEventArgs e)
        {
            menu.view.SetPieceSpeed(value);
        }
    }

    /// <summary>
    /// Handlers for the track menu. They all act on view._menuTrack, the track index the menu
    /// refers to.
    /// </summary>
    private sealed class TrackMenuScope
    {
        public MenuItem above;
        public EditorView view;
        public MenuItem below;
        public MenuItem remove;
        public MenuItem restoreWebcam;
        public MenuItem restoreInputs;
        public MenuItem restoreSaid;
        public Separator restoring;

        internal void NameAbove()
        {
            above.Header = Settings.Language.Of("Add a track above");
        }

        internal void AboveClicked(object sender, RoutedEventArgs e)
        {
            // Inserts one index past the menu's track, while "below" inserts at the track's own
            // index. With the menu on track 2, above uses 3 and below uses 2.
            view._timeline.AddTrack(view._menuTrack + 1);
        }

        internal void NameBelow()
        {
            below.Header = Settings.Language.Of("Add a track below");
        }

        internal void BelowClicked(object sender, RoutedEventArgs e)
        {
            view._timeline.AddTrack(view._menuTrack);
        }

        internal void NameRemove()
        {
            remove.Header = Settings.Language.Of("Remove this track");
        }

        internal void RemoveClicked(object sender, RoutedEventArgs e)
        {
            // Seeks again to the current position only when RemoveTrack reports success; a refused
            // removal changes nothing.
            if (view._timeline.RemoveTrack(view._menuTrack))
            {
                view.Seek(view._timeline.Position);
            }
        }

        internal void Opening(object sender, CancelEventArgs e)
        {
            // Without clip info, or while _still is set, the menu is cancelled and none of the
            // items are updated.
            if (view._info is null || view._still)
            {
                e.Cancel = true;
                return;
            }
            remove.IsEnabled = view._timeline.CanRemoveTrack(view._menuTrack);
            restoreWebcam.IsVisible = view._timeline.WebcamDeleted;
            restoreInputs.IsVisible = view._timeline.InputsDeleted;
            restoreSaid.IsVisible = view._timeline.CaptionsDeleted;
            restoring.IsVisible = restoreWebcam.IsVisible || restoreInputs.IsVisible || restoreSaid.IsVisible;
        }

        internal void BackToPieces(object sender, RoutedEventArgs e)
        {
            // Swaps the timeline's context menu back to a freshly built piece menu.
            view._timeline.ContextMenu = view.PieceMenu();
        }
    }

    private sealed class ExportPlan
    {
        public EditorView view;
        public string black;
        public double tail;
        public double ends;
        public IReadOnlyList<string> pictures;
        public List<int> uneven;
        public Together together;
        public IReadOnlyList<double> gaps;

        internal bool NotPlain(int i)
        {
            return !view._timeline.IsPlain(i);
        }

        /// <summary>
        /// Empty when black is unset or tail is at most half a frame. At a FrameSeconds of 1/30,
        /// the limit is about 0.0167. A tail of 0.01 yields nothing, while a tail of 0.5 yields one
        /// piece from 0 to 0.5 at speed 1 on the given source.
        /// </summary>
        internal IEnumerable<ExportPiece> LeadIn(int source)
        {
            if (black == null || tail <= view._timeline.FrameSeconds / 2)
            {
                return Array.Empty<ExportPiece>();
            }
            return new[] { new ExportPiece(source, 0, tail, 1, null, 0, null, 0, 0, 0, null) };
        }

        /// <summary>
        /// Filters layers through Shown and turns each one into a sequence of ExportLayer via
        /// LayerSource, then appends presses and captions limited by ends, all in that order.
        /// </summary>
        internal List<ExportLayer> LayersFor(int first, Func<double, (int, double)> fileOf, Func<Timeline.LayerClip, IReadOnlyList<(int, double)>> levels)
        {
            var source = new LayerSource { plan = this, first = first, fileOf = fileOf, levels = levels };
            return view._timeline.Layers
                .Where(Shown)
                .SelectMany<Timeline.LayerClip, ExportLayer>(source.ExportOf)
                .Concat(view.PressesForExport(ends))
                .Concat(view.CaptionsForExport(ends))
                .ToList();
        }

        internal bool Shown(Timeline.LayerClip layer)
        {
            // A layer must start more than 0.5 ms before ends: with ends 10, a layer at 9.9996 is
            // dropped. Picture layers on a hidden track are dropped, but non-picture layers pass
            // and are later exported at opacity 0.
            return layer.At < ends - 0.0005 && (layer.Picture == null || !view._timeline.IsHidden(layer.Track));
        }

        internal double LevelOf(Timeline.Clip clip, int lane)
        {
            // A muted lane counts as level 0, whatever level the clip holds.
            return view._timeline.IsMuted(lane) ? 0 : clip.LevelOf(lane);
        }

        /// <summary>
        /// Reports (track(lane), level) for each uneven lane below 0.9995, or null when none
        /// qualifies. With uneven {0,1}, lane 0 at 1.0 and lane 1 muted, the result is [(track(1),
        /// 0)].
        /// </summary>
        internal IReadOnlyList<(int, double)> LevelsOf(Timeline.Clip clip, Func<int, int> track)
        {
            var levels = new ClipLevels { plan = this, clip = clip, track = track };
            List<(int, double)> gains = uneven.Where(levels.Uneven).Select<int, (int, double)>(levels.Gain).ToList();
            return gains.Count > 0 ? gains : null;
        }

        internal IReadOnlyList<(int, double)> LevelsOf(Timeline.LayerClip layer, Func<int, int> track)
        {
            // Same rule as the clip overload, written inline for layers: the mute check and the
            // 0.9995 threshold must stay identical in both.
            List<(int, double)> gains = uneven
                .Where(lane => (view._timeline.IsMuted(lane) ? 0 : layer.LevelOf(lane)) < 0.9995)
                .Select(lane => (track(lane), view._timeline.IsMuted(lane) ? 0 : layer.LevelOf(lane)))
                .ToList();
            return gains.Count > 0 ? gains : null;
        }

        internal int TrackOf(int lane)
        {
            // Lanes past the end of together.Tracks map to themselves. With Tracks [2,0], lane 1
            // gives 0 and lane 3 gives 3.
            return lane >= together.Tracks.Length ? lane : together.Tracks[lane];
        }

        /// <summary>
        /// Keeps the last file whose start is non-negative and at most source + 0.0005, then
        /// converts to an offset inside it. With Starts [0,12,-1], Froms [0,3,0] and source 15, the
        /// result is file 1 and 15 - 12 + 3 = 6. When no start qualifies, file stays 0.
        /// </summary>
        internal (int, double) FileOf(double source)
        {
            int file = 0;
            for (int i = 0; i < together.Starts.Length; i++)
            {
                if (together.Starts[i] >= 0 && together.Starts[i] <= source + 0.0005)
                {
                    file = i;
                }
            }
            return (file, source - together.Starts[file] + together.Froms[file]);
        }

        internal IReadOnlyList<(int, double)> JoinedLevels(Timeline.Clip clip)
        {
            return LevelsOf(clip, TrackOf);
        }

        internal IReadOnlyList<(int, double)> JoinedLevels(Timeline.LayerClip layer)
        {
            return LevelsOf(layer, TrackOf);
        }

        internal string MatchOf(string clip)
        {
            // Gives the default value when the clip has no entry in _clipMatches.
            return view._clipMatches.GetValueOrDefault(clip);
        }

        internal (int, double) JoinedGain((int, double) gain)
        {
            // Maps the lane through the joined files' track table and keeps the gain unchanged,
            // whereas Gain below uses the view's TrackOfLane.
            return (TrackOf(gain.Item1), gain.Item2);
        }

        internal (int, double) Gain((int, double) gain)
        {
            return (view.TrackOfLane(gain.Item1), gain.Item2);
        }

        internal ExportPiece PieceOf(Timeline.Clip clip, int i)
        {
            if (black == null || view._timeline.IsPlain(i))
            {
                string picture = clip.Picture;
                if (picture == null)
                {
                    return new ExportPiece(0, clip.In, clip.Out, clip.Speed, view.OwnShape ? null : clip.Window, clip.Fade,
                        LevelsOf(clip, view.TrackOfLane), gaps[i], view._timeline.FadeInOf(i), view._timeline.FadeOutOf(i), view.DeckHiddenOf(clip, i));
                }
                return view.PictureForExport(clip, i, 1 + IndexOf(pictures, picture));
            }
            return view.StandIn(clip, i, 1 + pictures.Count);
        }

        internal IReadOnlyList<(int, double)> Levels(Timeline.LayerClip layer)
        {
            return LevelsOf(layer, view.TrackOfLane);
        }
    }

    /// <summary>
    /// Converts one timeline layer for export. first is the input index of the first picture, and
    /// fileOf maps a source time to a file index and an offset.
    /// </summary>
    private sealed class LayerSource
    {
        public int first;
        public Func<double, (int, double)> fileOf;
        public Func<Timeline.LayerClip, IReadOnlyList<(int, double)>> levels;
        public ExportPlan plan;

        internal IEnumerable<ExportLayer> ExportOf(Timeline.LayerClip layer)
        {
            EditorView view = plan.view;
            string picture = layer.Picture;
            if (picture == null)
            {
                // Video layers take their file and offset from fileOf(layer.In). Opacity is forced
                // to 0 when the track is hidden or the layer is a sound layer. The final argument
                // tells WithItsWebcam whether the layer sits on track -1.
                return view.WithItsWebcam(
                    new ExportLayer(fileOf(layer.In).Item1, layer.At, layer.End, layer.X, layer.Y, layer.Width, layer.Height,
                        view._timeline.IsHidden(layer.Track) || layer.Sound ? 0 : layer.Opacity, layer.FadeIn, layer.FadeOut,
                        fileOf(layer.In).Item2, layer.Speed, levels(layer), SharesOf(layer.Hidden, view.BlurFrame),
                        layer.Part, layer.Turns, layer.Backdrop, view._timeline.BackdropReach, view._timeline.BackdropDark,
                        false, false, null, false),
                    view.ClipOfSource(layer.In), layer.Track == -1);
            }
            // Picture layers get NaN for the source offset, speed 1 and no levels.
            return new[]
            {
                new ExportLayer(first + IndexOf(plan.pictures, picture), layer.At, layer.End, layer.X, layer.Y, layer.Width, layer.Height,
                    layer.Opacity, layer.FadeIn, layer.FadeOut, double.NaN, 1, null, SharesOf(layer.Hidden, view.BlurFrame),
                    layer.Part, layer.Turns, layer.Backdrop, view._timeline.BackdropReach, view._timeline.BackdropDark,
                    false, false, null, false),
            };
        }
    }

    /// <summary>
    /// Holds one clip and a lane-to-track map so LevelsOf can filter and project lanes with the
    /// same 0.9995 threshold as the layer overload.
    /// </summary>
    private sealed class ClipLevels
    {
        public Timeline.Clip clip;
        public Func<int, int> track;
        public ExportPlan plan;

        internal bool Uneven(int lane)
        {
            return plan.LevelOf(clip, lane) < 0.9995;
        }

        internal (int, double) Gain(int lane)
        {
            return (track(lane), plan.LevelOf(clip, lane));
        }
    }

    private sealed class ExportJob
    {
        public EditorView view;
        public long bytes;
        public double whole;
        public string replacedAs;
        public ClipInfo info;
        public string replacing;
        public (double, double) part;

        /// <summary>
        /// Reasons are tested in a fixed order and the first match wins, so a non-MP4 file with
        /// on-screen captions reports only the MP4 reason. Head lines starting "layer=i", "layer=c"
        /// or "layer=w" are matched after a newline. The reason is null when nothing forces
        /// encoding and any joined clips are not Encoded.
        /// </summary>
        internal ExportSource Source()
        {
            double kept = view._timeline.KeptSeconds;
            double copied = view._timeline.CopySeconds;
            string head = view.ExportHead();
            string reason;
            if (info.Foreign)
            {
                reason = Settings.Language.Of("Only MP4 videos can be copied, so this one needs encoding");
            }
            else if (info.Reordered)
            {
                reason = Settings.Language.Of("Videos with B-frames cannot be copied, so this one needs encoding");
            }
            else if (head.Contains("\nlayer=i", StringComparison.Ordinal))
            {
                reason = Settings.Language.Of("The input overlay needs encoding");
            }
            else if (head.Contains("\nlayer=c", StringComparison.Ordinal))
            {
                reason = Settings.Language.Of("Captions shown on the picture need encoding");
            }
            else if (view._timeline.StorylineHidden)
            {
                reason = Settings.Language.Of("A hidden main track needs encoding");
            }
            else if (head.Contains("\nlayer=w", StringComparison.Ordinal))
            {
                reason = Settings.Language.Of("The webcam needs encoding");
            }
            else if (view._timeline.HasPictures)
            {
                reason = Settings.Language.Of("Pictures need encoding");
            }
            else if (view._timeline.HasLaidPieces)
            {
                reason = Settings.Language.Of("Tracks over the main track need encoding");
            }
            else if (view._timeline.AnyHidden)
            {
                reason = Settings.Language.Of("Blurring needs encoding");
            }
            else if (view.OwnShape)
            {
                reason = Settings.Language.Of("A shape of its own needs encoding");
            }
            else if (view._timeline.Windows.Any(window => window.HasValue))
            {
                reason = Settings.Language.Of("Cropping needs encoding");
            }
            else if (view.Fades)
            {
                reason = Settings.Language.Of("Fades need encoding");
            }
            else if (view._timeline.Gaps.Any(gap => gap > 0))
            {
                reason = Settings.Language.Of("Gaps need encoding");
            }
            else
            {
                reason = view._together?.Encoded == true ? Settings.Language.Of("These clips differ, so only encoding can join them") : null;
            }
            Together together = view._together;
            // The byte estimates scale bytes by copied/whole and by kept/whole. With 100 MB, whole
            // 60 and kept 30, the kept estimate is 50 MB. OthersOf is passed only when clips are
            // joined.
            return new ExportSource(
                view._together?.Paths[0] ?? view._path,
                head,
                kept,
                (long)(bytes * (copied / whole)),
                view.Send,
                Pause,
                Done,
                view.EditFrame.Width,
                view.EditFrame.Height,
                info.Fps,
                info.CodecToken,
                view.Encodable,
                info.Hdr,
                info.TenBit,
                view.StillOfTheFrame,
                view.CanEncode,
                view._timeline.Whole && !view._timeline.AnyTurned && view._together is null,
                info.AudioTracks == 0,
                view._together is not null,
                reason,
                (long)(bytes * (kept / whole)),
                Renamed,
                false,
                false,
                null,
                false,
                !view.EditChanged,
                together != null ? OthersOf(together) : null);
        }

        internal void Pause()
        {
            view.Suspend();
        }

        /// <summary>
        /// On success the view shows the renamed path if Renamed ran, otherwise the original path.
        /// On failure it resumes after the earlier Suspend.
        /// </summary>
        internal void Done(bool ok)
        {
            if (ok)
            {
                view.Show(replacedAs ?? view._path);
                return;
            }
            view.Resume();
        }

        /// <summary>
        /// Moves the _stars entry from the replaced name to the new one, and records the new name
        /// for Done.
        /// </summary>
        internal void Renamed(string now)
        {
            view._stars?.Rename(replacing, now);
            replacedAs = now;
        }

        internal ExportVersions Versions()
        {
            // No versions are offered without a positive width and height, or while _still is set.
            // Otherwise Source is built once per aspect through OnShape.
            if (view._info is not { Width: > 0, Height: > 0 } || view._still)
            {
                return null;
            }
            return new ExportVersions(
                view._timeline.OnShape<ExportSource>(view._timeline.LandscapeAspect, Source),
                view._timeline.OnShape<ExportSource>(view._timeline.PortraitAspect, Source),
                view.MainIsPortrait,
                view.PortraitStill);
        }

        internal ExportRange Range()
        {
            // The length is end minus start, so a part of (5, 12) gives 7.
            return new ExportRange(part.Item2 - part.Item1, view.OnMain<ExportSource>(Source), Versions());
        }

        internal void Saved(string path)
        {
            // Only a whole-edit export records the current cut and calls KeptExported. The
            // Exported event fires in both cases.
            if (!view._timeline.Range.HasValue)
            {
                view._exportedCut = view.CutNow();
                view.KeptExported(path);
            }
            view.Exported?.Invoke(path);
        }

        internal void Reveal(string path)
        {
            view.RevealRequested?.Invoke(path);
        }

        internal void Play(string path)
        {
            view.PlayRequested?.Invoke(path);
        }

        internal void Edit(string path)
        {
            view.EditRequested?.Invoke(new Opening(path));
        }

        internal void SwitchShape()
        {
            view.PickShape(1);
        }
    }

    /// <summary>
    /// Ink bar callbacks. Each pick writes to view._ink and then calls bar.Follow, so the bar
    /// reflects the new tool, colour or size.
    /// </summary>
    private sealed class InkBarHooks
    {
        public EditorView view;
        public InkBar bar;

        internal void ToolPicked(InkTool tool)
        {
            view._ink.Tool = tool;
            bar.Follow();
        }

        internal void ColorPicked(string hex)
        {
            view._ink.Color = hex;
            bar.Follow();
        }

        internal void SizePicked(double size)
        {
            view._ink.Size = size;
            bar.Follow();
        }

        internal void CustomColorPicked(string hex)
        {
            // A custom colour is also stored in InkCustomColor before becoming the current ink
            // colour.
            InkCustomColor = hex;
            view._ink.Color = hex;
            bar.Follow();
        }

        internal void BackToView()
        {
            view.Focus();
        }

        internal void OutlineToggled()
        {
            // Flips the outline and stores the new value in InkOutline in the same step.
            view._ink.Outline = InkOutline = !view._ink.Outline;
            bar.Follow();
        }

        internal void SideMoved(InkSide side)
        {
            InkBarSide = side;
            // The refresh is posted to the UI dispatcher, so it runs after the current event
            // rather than inside it.
            Dispatcher.UIThread.Post(Refresh);
        }

        internal void Refresh()
        {
            // The bar is shown again only while inking, but focus returns to the view either way.
            if (view.Inking)
            {
                view.ShowInkBar();
            }
            view.Focus();
        }

        internal void Undo()
        {
            view._ink.Undo();
        }

        internal void Done()
        {
            view.PutDownInk(true);
        }
    }
}
