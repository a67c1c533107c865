/*
 * Editor actions that open a prompt, picker or card, and the expansion of an export layer with
 * webcam overlays. The asynchronous actions await the dialog and then return keyboard focus to the
 * editor. Renaming repeats its state checks after the name prompt and records an undo step only
 * when moving the open clip succeeds. WithWebcam yields the layer unchanged, followed by one
 * webcam copy for each timeline webcam stretch it overlaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
	private async void RenameAsync()
	{
		if (!Reviewing || !HasFile || _pendingOpen != 0 || _editing || _savingFrame || _saving) return;
		if (_files?.AskForName == null) return;
		var path = _path;
		if (TakesWorkWith?.Invoke(path) == true)
		{
			Notice?.Invoke(new Notice { Title = Language.Of("The Editor has an edit of this clip that hasn't been exported. Export or discard it there before renaming the clip."), Tone = NoticeTone.Problem });
			return;
		}
		var name = await _files.AskForName(Language.Of("Rename"), Language.Of("New name"), Path.GetFileNameWithoutExtension(path));
		Focus();
		var (to, outcome) = LibraryView.Renamed(path, name, false);
		if (outcome != null) Notice?.Invoke(outcome);
		// The name prompt is awaited, so the clip, pending open and save flags are checked again
		// before moving the file.
		if (to == null || _path != path || _pendingOpen != 0 || _editing || _savingFrame || _saving) return;
		RenamesForTest++;
		// Undo renames from the new path back to the old one, and redo renames forward again.
		if (await MoveOpenAsync(path, to)) UndoSteps.Done(new UndoStep { Back = () => RenameAgainAsync(to, path, true), Forward = () => RenameAgainAsync(path, to, false) });
	}

	/// <summary>Lets the player pick videos, pictures and sound to add after the end of the edit.</summary>
	private async Task AddClipsFromPickerAsync()
	{
		if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
		var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = Language.Of("Add clips and pictures after the end of the edit"),
			AllowMultiple = true,
			FileTypeFilter = new[]
			{
				new FilePickerFileType(Language.Of("Videos, pictures and sound")) { Patterns = FileKinds.VideoPatterns.Concat(FileKinds.PicturePatterns).Concat(FileKinds.SoundPatterns).ToArray() },
				new FilePickerFileType(Language.Of("Videos")) { Patterns = FileKinds.VideoPatterns },
				new FilePickerFileType(Language.Of("Pictures")) { Patterns = FileKinds.PicturePatterns },
				new FilePickerFileType(Language.Of("Sound")) { Patterns = FileKinds.SoundPatterns },
			},
		});
		// Picked items with no local file path are dropped.
		var paths = files.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
		if (paths.Count > 0) AddClips(paths);
		Focus();
	}

	/// <summary>Shows the keyboard shortcuts, unless another card is already open.</summary>
	private async Task ShowShortcutsAsync()
	{
		// Gives up when there is no modal layer or a card is already open on it.
		if (ModalLayer.For(this) is not { IsOpen: false } layer) return;
		await layer.ShowAsync(new ShortcutsCard(Reviewing));
		Focus();
	}

	/// <summary>Tells the player why the clips couldn't be joined - in a card, or explained in place
	/// when there's nowhere to show one.</summary>
	private async Task ShowJoinProblemAsync(string reason, string help, string detail, string store, string title)
	{
		JoinProblemForTest = reason;
		if (ModalLayer.For(this) is not { } layer)
		{
			Explain(() => reason, detail, store);
			return;
		}
		await layer.ShowAsync(new JoinProblemCard(reason, help, detail, store, title));
		Focus();
	}

	/// <summary>The layer itself, then the webcam over it for each stretch where the webcam shows.</summary>
	private IEnumerable<ExportLayer> WithWebcam(ExportLayer piece, int clip, bool main)
	{
		yield return piece;
		// There are no webcam copies for an invisible piece, when the webcam is hidden, when
		// encoding isn't possible or when the clip has no webcam.
		if (piece.Opacity <= 0 || !WebcamShown || !CanEncode || WebcamOfClip(clip) is not { } webcam) yield break;
		foreach (var (start, end) in _timeline.WebcamParts)
		{
			var from = Math.Max(piece.From, start);
			var to = Math.Min(piece.To, end);
			// The copy covers only the overlap of the piece and the webcam stretch, so a piece
			// from 2 to 10 with a stretch from 8 to 12 gives 8 to 10; overlaps of 0.0005 or less
			// are skipped.
			if (to - from <= 0.0005) continue;
			var box = WebcamOver(new Rect(piece.X, piece.Y, piece.Width, piece.Height), clip, webcam.Item1, _timeline.IsPortrait, main, _timeline.WebcamPlaceHere, FrameAspectHere);
			// The copy drops the piece's levels, hiding, part, turns and backdrop. Start moves by
			// the skipped time times Speed (Start 5, From 2, from 8, Speed 2 gives 17) unless it
			// is NaN, and a fade is kept only on an edge the copy shares with the piece.
			yield return piece with
			{
				X = box.X,
				Y = box.Y,
				Width = box.Width,
				Height = box.Height,
				Levels = null,
				Hidden = null,
				Part = null,
				Turns = 0,
				Backdrop = null,
				Webcam = true,
				From = from,
				To = to,
				Start = double.IsNaN(piece.Start) ? piece.Start : piece.Start + (from - piece.From) * piece.Speed,
				FadeIn = from > piece.From + 0.0005 ? 0 : piece.FadeIn,
				FadeOut = to < piece.To - 0.0005 ? 0 : piece.FadeOut,
				Look = _timeline.WebcamOwn == null ? null : (WebcamLook?)webcam.Item2,
			};
		}
	}
}
