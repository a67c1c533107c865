/*
 * Small helper classes nested in the editor view, each holding the values one callback needs plus
 * the methods passed as delegates or event handlers. For adding clips, AddingClips.Read checks
 * whether the files can join, probes each video and finds a webcam layout. Done takes the finished
 * read task and posts AddingDone.Apply to the UI thread, which drops stale results and hands good
 * ones to PutIn. LaneMap, LaneMatch, LevelMap and LineMute move per-lane cut state (levels, mutes,
 * piece lanes) from an old lane order to a new one. The other classes back menu items, the caption
 * style popup, shared-still sizing, and undo/redo of file removal and renaming.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools {
	/// <summary>
	/// Holds a running join check and its fy owner; Apply acts on the result only while it still
	/// matches the view.
	/// </summary>
	private sealed class JoinCheckReply {
		public Task<EditorView.JoinCheck> task;

		public EditorView.fy owner;

		public JoinCheckReply() {
		}

		internal void Apply() {
			// Drops the result if a newer check has replaced owner.check in _joinCheck or the view
			// moved to another path, so an old answer never reaches the wrong file.
			if (this.owner.check != this.owner.view._joinCheck || this.owner.from != this.owner.view._path) {
				return;
			}
			// Reading Result waits if the task is still running and rethrows if it faulted.
			EditorView.JoinCheck joinCheck = this.task.Result;
			string reason = joinCheck.Reason;
			if (reason != null) {
				this.owner.view.TellJoinProblemAsync(reason, joinCheck.Help, joinCheck.Detail, joinCheck.Store, null);
				return;
			}
			// No reason means the files can be joined, so control goes on to owner.egi.
			this.owner.egi();
		}
	}

	private sealed class AddingClips {
		/// <summary>
		/// Picture paths whose shapes Read caches in the view's _pictureShapes.
		/// </summary>
		public List<string> pictures;

		public EditorView view;

		/// <summary>
		/// When true, Read skips the join check and uses a default JoinCheck whose Reason is null,
		/// so the add goes ahead.
		/// </summary>
		public bool skip;

		/// <summary>
		/// If set, replaces CheckJoin; the string it returns becomes the Reason, and null means
		/// joinable.
		/// </summary>
		public Func<IReadOnlyList<string>, string> checkFor;

		public List<string> list;

		public bool canEncode;

		public List<string> videos;

		/// <summary>
		/// If set, replaces Clips.Probe in ReadClip, and keyframes, marks and events stay empty.
		/// </summary>
		public Func<string, ClipInfo?> probe;

		public Func<string, (Box Camera, WebcamLook Look)?> webcamOf;

		public string first;

		/// <summary>
		/// Snapshot of the view's _shown; AddingDone.Apply compares it again to spot a file change.
		/// </summary>
		public int shown;

		/// <summary>
		/// These fields down to fresh are passed unchanged to PutIn once the read succeeds.
		/// </summary>
		public IReadOnlyList<string> adding;

		public int before;

		public double at;

		public (int Track, double Start, Avalonia.Point? Place)? lay;

		public int track;

		public bool fresh;

		public Func<string, EditorView.ClipRead> readClip;

		public AddingClips() {
		}

		/// <summary>
		/// Returns the join check, one ClipRead per entry of videos in the same order, and the
		/// webcam layout of the first path.
		/// </summary>
		internal (EditorView.JoinCheck, List<EditorView.ClipRead>, (Box, WebcamLook)?) Read() {
			List<string> list = this.pictures;
			int i = 0;
			while (i < list.Count) {
				// TryAdd keeps the first shape cached for a path, but ReadPictureShape still runs
				// for paths already present.
				this.view._pictureShapes.TryAdd(list[i], EditorView.ReadPictureShape(list[i]));
				int num = i + 1;
				i = num;
			}
			// Three cases: skip gives a default check, checkFor wraps its reason with no help,
			// detail or store, and otherwise CheckJoin decides from list and canEncode.
			EditorView.JoinCheck joinCheck = ((this.skip ? default(EditorView.JoinCheck) : ((this.checkFor == null) ? EditorView.CheckJoin(this.list, this.canEncode) : new EditorView.JoinCheck(this.checkFor(this.list), null, null, null, false, ""))));
			EditorView.JoinCheck joinCheck2 = joinCheck;
			// A failed check reads no clips at all; the ReadClip delegate is made once and kept in
			// readClip.
			List<EditorView.ClipRead> list2 = ((joinCheck.Reason != null) ? new List<EditorView.ClipRead>() : System.Linq.Enumerable.ToList<EditorView.ClipRead>(System.Linq.Enumerable.Select<string, EditorView.ClipRead>(this.videos, this.readClip ?? (this.readClip = new Func<string, EditorView.ClipRead>(this.ReadClip)))));
			(Box, WebcamLook)? item;
			// The webcam of first is looked up only when the check passed and first is set.
			if (joinCheck.Reason != null || this.first == null) {
				item = default((Box, WebcamLook)?);
			} else {
				item = this.webcamOf(this.first);
			}
			return (joinCheck2, list2, item);
		}

		/// <summary>
		/// A failed Clips.Probe still gives a ClipRead, with null Info and empty lists, so
		/// AddingDone.Apply can name the file that failed.
		/// </summary>
		internal EditorView.ClipRead ReadClip(string path) {
			ClipInfo? clipInfo;
			EditorView.ClipRead clipRead;
			if (this.probe == null) {
				string error;
				bool flag;
				clipInfo = Clips.Probe(path, out error, out flag);
				if (clipInfo == null) {
					clipInfo = default(ClipInfo?);
					clipRead = new EditorView.ClipRead(clipInfo, [], [], [], null);
				} else {
					clipRead = new EditorView.ClipRead(clipInfo, Clips.Keyframes(path), Clips.Marks(path), Clips.Events(path), null);
				}
			} else {
				clipRead = new EditorView.ClipRead(this.probe(path), [], [], [], null);
			}
			EditorView.ClipRead clipRead2 = clipRead;
			// The webcam is filled in on both branches, so webcamOf must be set whenever ReadClip
			// runs.
			clipRead2.Webcam = this.webcamOf(path);
			return clipRead2;
		}

		/// <summary>
		/// The task is finished by now; Apply runs later on the UI thread, where the view's state
		/// can be read and changed.
		/// </summary>
		internal void Done(Task<(EditorView.JoinCheck, List<EditorView.ClipRead>, (Box, WebcamLook)?)> task) {
			EditorView.AddingDone done = new EditorView.AddingDone();
			done.work = this;
			done.task = task;
			Avalonia.Threading.Dispatcher.UIThread.Post(done.Apply);
		}
	}

	private sealed class AddingDone {
		public Task<(EditorView.JoinCheck, List<EditorView.ClipRead>, (Box, WebcamLook)?)> task;

		public EditorView.AddingClips work;

		public AddingDone() {
		}

		internal void Apply() {
			EditorView.JoinCheck joinCheck;
			List<EditorView.ClipRead> list;
			(Box, WebcamLook)? tuple;
			// Stops if the read failed, or if the shown file changed after the read began (_shown
			// moved on), so clips are not added to a different file.
			if (this.task.IsFaulted || this.work.shown != this.work.view._shown) {
				return;
			}
			ClipInfo? info = this.work.view._info;
			// Clips are only added to an open, loaded, non-still file that is not being reviewed.
			if (info == null || this.work.view._still || this.work.view.Reviewing || !this.work.view.HasFile) {
				return;
			}
			(joinCheck, list, tuple) = this.task.Result;
			string reason = joinCheck.Reason;
			if (reason != null) {
				this.work.view.TellJoinProblemAsync(reason, joinCheck.Help, joinCheck.Detail, joinCheck.Store, null);
				return;
			}
			// Finds the first clip that has no info, is a still, or has zero or negative length;
			// for example Still false with DurationNs 0 counts as unreadable.
			int num = list.FindIndex((EditorView.ClipRead one) => {
				ClipInfo? info = one.Info;
				bool flag;
				if (info == null) {
					flag = false;
				} else {
					ClipInfo valueOrDefault = info.GetValueOrDefault();
					flag = (valueOrDefault.Still ? false : valueOrDefault.DurationNs > 0L);
				}
				return !flag;
			});
			if (num >= 0) {
				// The index works for both list and videos because list was built from videos in
				// order; the wording depends on whether that path is a sound file.
				this.work.view.TellJoinProblemAsync(string.Format(System.Globalization.CultureInfo.CurrentCulture, (FileKinds.IsSound(this.work.videos[num]) ? Language.Of("{0} could not be read as sound.") : Language.Of("{0} could not be read as a video.")), Path.GetFileName(this.work.videos[num])), null, null, null, null);
				return;
			}
			this.work.view.PutIn(this.work.adding, list, this.work.before, this.work.at, joinCheck, this.work.lay, this.work.track, this.work.fresh, tuple);
		}
	}

	private sealed class Joining {
		/// <summary>
		/// The earlier Together whose tracks, starts and webcams are kept when a file joins at
		/// offset from.
		/// </summary>
		public EditorView.Together had;

		public ClipInfo info;

		public EditorView view;

		public double from;

		public int[] wasLanes;

		public int[] nowLanes;

		public Func<double, double> keyMove;

		public Func<double, double> markMove;

		public Func<GameEvent, GameEvent> eventMove;

		public Func<int, bool> laneKeep;

		public Joining() {
		}

		internal int[] TracksOf(string a) {
			// Empty kept tracks fall back to the tracks played from info.
			return (this.had.Tracks.Length == 0) ? EditorView.PlayedTracks(this.info) : this.had.Tracks;
		}

		internal double LengthFrom(double start, int i) {
			// A segment runs to the next start, and the last one runs to the timeline's end; with
			// Starts [0, 5, 12] and Duration 20, segment 0 is 5 long and segment 2 is 8 long.
			return ((i + 1 < this.had.Starts.Length) ? this.had.Starts[i + 1] : this.view._timeline.Duration) - start;
		}

		internal Box? WebcamOf(string a, int i) {
			IReadOnlyList<Box?> webcams = this.had.Webcams;
			// A missing list or an index past its end gives no webcam box.
			return (webcams != null && i < webcams.Count) ? webcams[i] : null;
		}

		internal WebcamLook LookOf(string a, int i) {
			IReadOnlyList<WebcamLook> webcamLooks = this.had.WebcamLooks;
			// Falls back to AsItCame when no look was kept for segment i.
			return (webcamLooks != null && i < webcamLooks.Count) ? webcamLooks[i] : WebcamLook.AsItCame;
		}

		internal bool HdrOf(string a) {
			return this.info.Hdr;
		}

		internal ClipInfo InfoOf(string a) {
			return this.info;
		}

		internal double ShiftKey(double key) {
			// Keys, marks and events all move by from; with from 10, a key at 2.5 lands at 12.5.
			return this.from + key;
		}

		internal double ShiftMark(double mark) {
			return this.from + mark;
		}

		internal GameEvent ShiftEvent(GameEvent moment) {
			GameEvent result = moment;
			result.Seconds = this.from + moment.Seconds;
			return result;
		}

		internal CutState MapCut(CutState cut) {
			return EditorView.MapLanes(cut, this.wasLanes, this.nowLanes);
		}

		internal bool NotPutDown(int a) {
			// The lane number is ignored; every lane gets the same answer from _putDown.
			return !this.view._putDown;
		}
	}

	private sealed class LaneMap {
		/// <summary>
		/// Values per new lane; a negative value marks a lane with no match, and each value is
		/// looked up in was to find the old lane.
		/// </summary>
		public int[] now;

		public int[] was;

		public CutState state;

		public LaneMap() {
		}

		internal int WasLane(int lane) {
			// Worked case: with was [1, 2] and now [2, -1, 1], lane 0 maps to old lane 1, lane 1
			// to -1, and lane 2 to old lane 0.
			if (this.now[lane] < 0) {
				return -1;
			}
			return Array.IndexOf<int>(this.was, this.now[lane]);
		}

		internal int NowLane(int old) {
			EditorView.LaneMatch match = new EditorView.LaneMatch();
			match.map = this;
			match.old = old;
			// Returns the first new lane that came from old, or old itself when none did; with the
			// arrays above, old 0 gives 2 and old 5 gives 5.
			return System.Linq.Enumerable.FirstOrDefault<int>(System.Linq.Enumerable.Range(0, this.now.Length), new Func<int, bool>(match.Matches), match.old);
		}

		internal Timeline.Clip MapPiece(Timeline.Clip piece) {
			Timeline.Clip result = piece;
			double[] levels = piece.Levels;
			// Rebuilds levels at the new lane count, taking each from its old lane, or 1.0 where
			// there is no old lane or the old array is too short.
			result.Levels = ((levels != null) ? System.Linq.Enumerable.ToArray<double>(System.Linq.Enumerable.Select<int, double>(System.Linq.Enumerable.Range(0, this.now.Length), delegate(int lane) {
				int num = this.WasLane(lane);
				if (num >= 0 && num < levels.Length) {
					return levels[num];
				}
				return 1.0;
			})) : null);
			// A negative lane means the piece has no lane and stays -1.
			result.Lane = ((piece.Lane >= 0) ? this.NowLane(piece.Lane) : (-1));
			return result;
		}

		internal bool MutedNow(int lane) {
			int num = this.WasLane(lane);
			// A lane that is new or past the end of the old mute list counts as unmuted.
			return num >= 0 && num < this.state.Muted.Length && this.state.Muted[num];
		}

		internal Timeline.LineState[] MapLines(Timeline.LineState[] kept) {
			// Null passes through so callers need no separate check.
			if (kept == null) {
				return null;
			}
			return System.Linq.Enumerable.ToArray<Timeline.LineState>(System.Linq.Enumerable.Select<Timeline.LineState, Timeline.LineState>(kept, new Func<Timeline.LineState, Timeline.LineState>(this.MapLine)));
		}

		internal Timeline.LineState MapLine(Timeline.LineState line) {
			EditorView.LineMute mute = new EditorView.LineMute();
			mute.map = this;
			mute.line = line;
			// The with copy keeps every other part of the line and swaps in remapped pieces and
			// mutes sized to the new lane count.
			return mute.line with {
				Pieces = System.Linq.Enumerable.ToArray<Timeline.Clip>(System.Linq.Enumerable.Select<Timeline.Clip, Timeline.Clip>(mute.line.Pieces, new Func<Timeline.Clip, Timeline.Clip>(this.MapPiece))),
				Muted = System.Linq.Enumerable.ToArray<bool>(System.Linq.Enumerable.Select<int, bool>(System.Linq.Enumerable.Range(0, this.now.Length), new Func<int, bool>(mute.MutedAt)))
			};
		}
	}

	private sealed class LaneMatch {
		public int old;

		public EditorView.LaneMap map;

		public LaneMatch() {
		}

		internal bool Matches(int lane) {
			return this.map.WasLane(lane) == this.old;
		}
	}

	private sealed class LevelMap {
		public double[] levels;

		public EditorView.LaneMap map;

		public LevelMap() {
		}

		/// <summary>
		/// Gives the same level as the lambda in MapPiece: the old lane's value, else 1.0.
		/// </summary>
		internal double LevelOf(int lane) {
			int num = this.map.WasLane(lane);
			if (num >= 0 && num < this.levels.Length) {
				return this.levels[num];
			}
			return 1.0;
		}
	}

	private sealed class LineMute {
		public Timeline.LineState line;

		public EditorView.LaneMap map;

		public LineMute() {
		}

		/// <summary>
		/// Gives the same mute as MutedNow, but reads from this line rather than from the cut
		/// state.
		/// </summary>
		internal bool MutedAt(int lane) {
			int num = this.map.WasLane(lane);
			return num >= 0 && num < this.line.Muted.Length && this.line.Muted[num];
		}
	}

	private sealed class ReasonHolder {
		public string reason;

		public ReasonHolder() {
		}

		internal string Get() {
			return this.reason;
		}
	}

	private sealed class Meetings {
		public EditorView.Together together;

		/// <summary>
		/// Length used by Inside to leave out meeting points at either end.
		/// </summary>
		public double holds;

		public Meetings() {
		}

		internal int[] LanesOf(int clip) {
			int[][] lanes = this.together?.Lanes;
			// Null together, missing lanes or an index out of range all give null.
			if (lanes != null && clip < lanes.Length) {
				return lanes[clip];
			}
			return null;
		}

		internal (double, string, int[], bool) MeetAt(double at, int i) {
			return new ValueTuple<double, string, int[], bool>(at, Path.GetFileNameWithoutExtension(this.together.Paths[i]), this.LanesOf(i), EditorView.SoundClip(this.together, i));
		}

		internal bool Inside((double At, string Name, int[] Tracks, bool Sound) meet) {
			// Keeps only points strictly within 0.0005 of neither end; with holds 10, 0.0003 and
			// 9.9996 are dropped and 5 is kept.
			return (meet.At > 0.0005 && meet.At < this.holds - 0.0005);
		}
	}

	private sealed class OverlayMenu {
		public bool webcam;

		public EditorView view;

		public double at;

		public OverlayMenu() {
		}

		internal void SplitClick(object a, RoutedEventArgs b) {
			// webcam chooses between the webcam and input overlays; the view is told only when a
			// split was made.
			if (this.webcam ? this.view._timeline.SplitWebcam(this.at) : this.view._timeline.SplitInputs(this.at)) {
				this.view.OverlayChanged();
			}
		}

		internal void DeleteClick(object a, RoutedEventArgs b) {
			this.view.DeleteOverlayPart(this.webcam);
		}
	}

	private sealed class SaidMenu {
		public EditorView view;

		public double pressedAt;

		public double at;

		public Action openStyle;

		public SaidMenu() {
		}

		internal void StyleClick(object a, RoutedEventArgs b) {
			// Opening is posted at Background priority rather than run in the click, and the
			// delegate is made once and kept.
			Avalonia.Threading.Dispatcher.UIThread.Post(this.openStyle ?? (this.openStyle = new Action(this.OpenStyle)), Avalonia.Threading.DispatcherPriority.Background);
		}

		internal void OpenStyle() {
			// If no caption box is under the playhead but captions exist where the menu was
			// pressed, it first seeks there and shows the box so the style has a target.
			if (!this.view.SaidBoxAt(this.view._timeline.Position).HasValue && !double.IsNaN(this.pressedAt) && this.view._timeline.CaptionsAt(this.pressedAt)) {
				this.view.Seek(this.pressedAt);
				this.view.ShowLayerBox();
			}
			// Falls back to opening the style from the row when the direct open fails.
			if (!this.view.OpenSaidStyle()) {
				this.view.OpenSaidStyleFromRow();
			}
		}

		internal void EditLineClick(object a, RoutedEventArgs b) {
			this.view.EditSaidLine();
		}

		internal void BackToSettingsClick(object a, RoutedEventArgs b) {
			this.view.SaidBackToSettings();
		}

		internal void EveryClipClick(object a, RoutedEventArgs b) {
			this.view.SaidForEveryClip();
		}

		internal void SplitClick(object a, RoutedEventArgs b) {
			if (this.view._timeline.SplitCaptions(this.at)) {
				this.view.OverlayChanged();
			}
		}

		internal void DeleteClick(object a, RoutedEventArgs b) {
			if (this.view._timeline.DeleteCaptionsPart()) {
				this.view.OverlayChanged();
			}
		}

		internal void ResetClick(object a, RoutedEventArgs b) {
			// The cut is remembered before the caption edits are followed, and only when ResetSaid
			// changed something.
			if (this.view._timeline.ResetSaid()) {
				this.view.RememberCut();
				this.view.FollowSaidEdits();
			}
		}
	}

	private sealed class SaidStyle {
		public EditorView view;

		public Popup popup;

		public SaidStyle() {
		}

		internal CaptionsChoices Choices() {
			return this.view.SaidHere;
		}

		internal void Refresh() {
			this.view.ShowTheCaptions();
			this.view.ShowLayerBox();
		}

		internal void Change(string key, string value) {
			// Each change sends one key; ordinal keys match only exact casing.
			Dictionary<string, string> dictionary = new Dictionary<string, string>(System.StringComparer.Ordinal);
			dictionary[key] = value;
			// A size change also sends scale "0" and, when the frame aspect is known and a place
			// is set, clears that place's Scale.
			if (key == "size") {
				dictionary["scale"] = "0";
				if (this.view._timeline.FrameAspect > 0.0) {
					Timeline.SaidPlace? captionsPlaceHere = this.view._timeline.CaptionsPlaceHere;
					if (captionsPlaceHere != null) {
						Timeline.SaidPlace valueOrDefault = captionsPlaceHere.GetValueOrDefault();
						Timeline timeline = this.view._timeline;
						Timeline.SaidPlace saidPlace = valueOrDefault;
						saidPlace.Scale = null;
						timeline.CaptionsPlaceHere = new Timeline.SaidPlace?(saidPlace);
					}
				}
			}
			this.view.MakeOwnSaid(dictionary, true);
			this.Refresh();
		}

		internal void ForEveryClip() {
			this.view.SaidForEveryClip();
			this.Refresh();
		}

		internal void Closed(object a, EventArgs b) {
			// The view's fields are cleared only if this popup is still the current one, so
			// closing an old popup leaves a newer one in place.
			this.view._stage.Children.Remove(this.popup);
			if (this.view._saidStyle == this.popup) {
				this.view._saidStyle = null;
				this.view._saidStylePopover = null;
			}
		}
	}

	private sealed class AspectBox {
		public ComboBox box;

		public EditorView view;

		public AspectBox() {
		}

		internal void Relabel() {
			// Resetting ItemsSource loses the selection, so the index is kept and put back.
			int selectedIndex = this.box.SelectedIndex;
			// The flag makes Chosen ignore the selection events raised during the reset.
			this.view._settingAspect = true;
			this.box.ItemsSource = EditorView.AspectLabels();
			this.box.SelectedIndex = selectedIndex;
			this.view._settingAspect = false;
			ToolTip.SetTip(this.box, Language.Of("Any shape. Hold Shift while dragging to keep the one it has."));
		}

		internal void Chosen(object a, SelectionChangedEventArgs b) {
			// Ignores self-made changes and indexes outside Shapes; the third item of the chosen
			// shape is the aspect passed on.
			if (this.view._settingAspect || this.box.SelectedIndex < 0 || this.box.SelectedIndex >= EditorView.Shapes.Length) {
				return;
			}
			this.view.ChooseAspect(EditorView.Shapes[this.box.SelectedIndex].Item3);
		}

		internal void Closed(object a, EventArgs b) {
			// Focus goes back to the view when the drop-down closes.
			this.view.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
		}
	}

	private sealed class ShareStill {
		public PixelSize whole;

		public Player player;

		public string target;

		public PixelRect crop;

		public StillEdits edits;

		public Func<PictureSave.SharePlan, long> weigh;

		public ShareStill() {
		}

		internal PictureSave.SharePlan? Plan() {
			long budget = 20971520L;
			Func<PictureSave.SharePlan, long> func = this.weigh ?? (this.weigh = new Func<PictureSave.SharePlan, long>(this.WeighPlan));
			// PictureSave.Share gets the full size, the budget and WeighPlan to measure each plan
			// it tries.
			return PictureSave.Share(this.whole.Width, this.whole.Height, budget, func, null);
		}

		internal long WeighPlan(PictureSave.SharePlan plan) {
			string text;
			// Each trial saves a JPEG at the plan's quality and size to target, then weighs that
			// file; a failed save weighs long.MaxValue.
			return this.player.SaveStill(this.target, StillFormat.Jpeg, plan.Quality, this.crop, new PixelSize(plan.Width, plan.Height), out text, this.edits) ? EditorView.Weigh(this.target) : long.MaxValue;
		}
	}

	private sealed class Removal {
		public EditorView view;

		public string next;

		public bool films;

		public string path;

		public bool permanent;

		/// <summary>
		/// Passed to LibraryView.Remove and PutBackAsync with each call.
		/// </summary>
		public nint owner;

		public UndoStep step;

		public UndoStep undo;

		public Func<Erasure> removeAgain;

		public Removal() {
		}

		internal void ShowNext() {
			this.view.Show(this.next);
		}

		internal Erasure Remove() {
			Erasure erasure;
			// DeleteGate lets only one removal run at a time, including the two-second wait taken
			// when films is false.
			lock (EditorView.DeleteGate) {
				if (!this.films) {
					Thread.Sleep(2000);
				}
				try {
					// Goes to the bin unless permanent; an exception becomes an Erasure built from
					// the path rather than escaping.
					erasure = LibraryView.Remove([this.path], !this.permanent, this.owner);
				} catch (Exception) {
					erasure = Erasure.Of([this.path], !this.permanent, false);
				}
			}
			return erasure;
		}

		internal void Undo() {
			UndoSteps.Back(this.undo);
		}

		internal void ForgetPoster() {
			Posters.Forget([this.path]);
		}
	}

	private sealed class RemovalSteps {
		/// <summary>
		/// Removal time used by PutBackAsync to find the binned file; RedoAsync moves it forward.
		/// </summary>
		public DateTime since;

		public EditorView.Removal removal;

		public RemovalSteps() {
		}

		internal async Task<bool> UndoAsync() {
			IReadOnlyList<string> back = await LibraryView.PutBackAsync([
				this.removal.path
			], this.since, this.removal.owner);
			// Fails only when nothing came back and the file is not on disk, so a file already
			// present counts as restored.
			if (back.Count == 0 && !File.Exists(this.removal.path)) {
				this.removal.view.Notice?.Invoke(LibraryView.NotPutBack(new string[] { this.removal.path }));
				return false;
			}
			this.removal.view.Exported?.Invoke(this.removal.path);
			this.removal.view.ShowFileKeys();
			return true;
		}

		internal async Task<bool> RedoAsync() {
			// Redo refuses when the file is gone or is the file open in the view, compared without
			// case.
			if (!File.Exists(this.removal.path) || string.Equals(this.removal.view._path, this.removal.path, StringComparison.OrdinalIgnoreCase)) {
				this.removal.view.Notice?.Invoke(new Notice {
					Title = Language.Of("Could not redo that."),
					Tone = NoticeTone.Problem
				});
				return false;
			}
			Task announce = HoverPreview.LetGoOf([
				this.removal.path
			]);
			// Waits for the preview to let go of the file only when that is still in progress.
			if (!announce.IsCompleted) {
				await announce;
			}
			DateTime at = DateTime.UtcNow;
			Func<Erasure> action;
			if ((action = this.removal.removeAgain) == null) {
				// Made once and kept; unlike Remove it always bins, never deletes permanently, and
				// has no wait or lock.
				action = (this.removal.removeAgain = delegate() {
					Erasure removed;
					try {
						removed = LibraryView.Remove([this.removal.path], true, this.removal.owner);
					} catch (Exception) {
						removed = Erasure.Of([this.removal.path], true, false);
					}
					return removed;
				});
			}
			Erasure erasure = await EditorView.OnItsOwnThread<Erasure>(action);
			// Nothing binned: any message is shown, and redo counts as done only if the file is
			// gone anyway.
			if (erasure.Binned.Count == 0) {
				Notice notice = LibraryView.Said(erasure, (IReadOnlyList<string> some) => {
					return Path.GetFileName(some[0]);
				}, null);
				if (notice != null) {
					this.removal.view.Notice?.Invoke(notice);
				}
				return erasure.Gone.Count > 0;
			}
			// The time taken before removal becomes the new since, so a later undo finds this
			// removal, and the step stays open one more minute.
			this.since = at;
			this.removal.step.Until = new DateTime?(DateTime.UtcNow + TimeSpan.FromMinutes(1.0));
			this.removal.view.Exported?.Invoke(this.removal.path);
			this.removal.view.Deleted?.Invoke(this.removal.path);
			return true;
		}
	}

	private sealed class RenameSteps {
		public EditorView view;

		public string to;

		public string path;

		public RenameSteps() {
		}

		internal Task<bool> UndoAsync() {
			// Undo renames back from to to path, and redo repeats path to to; the last flag marks
			// which one runs.
			return this.view.RenameAgainAsync(this.to, this.path, true);
		}

		internal Task<bool> RedoAsync() {
			return this.view.RenameAgainAsync(this.path, this.to, false);
		}
	}

	private sealed partial class ClipMenu {
		public MenuItem split;

		public EditorView view;

		public MenuItem trimStart;

		public MenuItem trimEnd;

		public MenuItem text;

		public MenuItem draw;

		public MenuItem cut;

		public MenuItem detach;

		public MenuItem speed;

		public MenuItem fit;

		public MenuItem fill;

		public MenuItem place;

		public MenuItem hide;

		public MenuItem showAll;

		public MenuItem zoomOut;

		public MenuItem words;

		public MenuItem backdrop;

		public MenuItem turnRight;

		public MenuItem turnLeft;

		public MenuItem closer;

		public MenuItem all;

		public MenuItem reset;

		public MenuItem look;

		public MenuItem restoreWebcam;

		public MenuItem restoreInputs;

		public MenuItem restoreSaid;

		public Separator restoring;

		public MenuItem fade;

		public MenuItem zoom;

		public List<MenuItem> speeds;

		public Action rangeReady;

		public MenuItem makeSaid;

		public Func<(int, int), bool> rangeCheck;

		public Action refresh;

		public ClipMenu() {
		}

		/// <summary>
		/// Each Label method sets a header from Language.Of, and each Click acts at the view's
		/// MenuAt.
		/// </summary>
		internal void LabelSplit() {
			this.split.Header = Language.Of("Split here");
		}

		internal void SplitClick(object a, RoutedEventArgs b) {
			this.view.SplitAt(this.view.MenuAt);
		}

		internal void LabelTrimStart() {
			this.trimStart.Header = Language.Of("Trim start here");
		}

		internal void TrimStartClick(object a, RoutedEventArgs b) {
			this.view.SetStartAt(this.view.MenuAt);
		}

		internal void LabelTrimEnd() {
			this.trimEnd.Header = Language.Of("Trim end here");
		}

		internal void TrimEndClick(object a, RoutedEventArgs b) {
			this.view.SetEndAt(this.view.MenuAt);
		}

		internal void LabelText() {
			this.text.Header = Language.Of("Add text here");
		}

		internal void TextClick(object a, RoutedEventArgs b) {
			this.view.AddText(this.view.MenuAt);
		}
	}
}
