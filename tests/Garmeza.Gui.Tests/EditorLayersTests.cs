using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The editor's cuts by key, layers, joins, blur, portrait version, overlays, audio lanes and kept work, through EditorView(false) as the window
// builds it (the same making as EditorViewTests), over the native stand-ins.
public sealed class EditorLayersTests() : EditorPages(Place)
{
    static readonly string Place = Directory.CreateTempSubdirectory("garmeza-layers-").FullName;

    // The editor with a clip of this class's folder open.
    (EditorView View, Timeline Timeline) Editor(string clip, SettingsModel? settings = null)
    {
        var view = Page(false, settings);
        var path = Path.Combine(Folder, clip);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path)) File.WriteAllBytes(path, [0]);
        view.Show(path);
        Until(() => view.AttachesForTest == 1);
        return (view, view.GetLogicalDescendants().OfType<Timeline>().Single());
    }

    [AvaloniaFact]
    public void Keys_take_a_piece_out_and_undo_puts_it_back_mark_a_range_fade_and_detach_the_audio()
    {
        var (view, timeline) = Editor("pieces.mp4");
        Press(view, Key.Right, PhysicalKey.ArrowRight);
        Until(() => timeline.Position > 0);
        Press(view, Key.S, PhysicalKey.S);
        Until(() => timeline.Clips.Count == 2);
        // Delete takes the piece under the playhead out and closes up; undo puts it back.
        Press(view, Key.Delete, PhysicalKey.Delete);
        Until(() => timeline.Clips.Count == 1);
        Press(view, Key.Z, PhysicalKey.Z, RawInputModifiers.Control);
        Until(() => timeline.Clips.Count == 2);
        // X marks the range around the piece under the playhead.
        Press(view, Key.X, PhysicalKey.X);
        Until(() => timeline.Range is { } range && range.To > range.From);
        // The export key says so; the piece menu opened on the other piece leaves the range be.
        Assert.Contains("Export range", Said(view));
        var marked = timeline.Range;
        Menu(timeline, timeline.TranslatePoint(new Point(timeline.Bounds.Width / 5, timeline.Bounds.Height / 2), TopLevel.GetTopLevel(view)!)!.Value);
        Assert.Equal(marked, timeline.Range);
        // Shift and a drag on the ruler mark a new range from where the drag began.
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var ruler = timeline.TranslatePoint(new Point(timeline.Bounds.Width / 4, 10), window)!.Value;
        window.MouseDown(ruler, MouseButton.Left, RawInputModifiers.Shift);
        window.MouseMove(ruler + new Point(60, 0), RawInputModifiers.Shift);
        window.MouseUp(ruler + new Point(60, 0), MouseButton.Left, RawInputModifiers.Shift);
        Until(() => timeline.Range is { From: > 1 } range && range.To < marked!.Value.From);
        // Ctrl+T fades at the cut under the playhead; Ctrl+Shift+S moves the sound to a track of its own.
        Press(view, Key.T, PhysicalKey.T, RawInputModifiers.Control);
        Until(() => timeline.Fades.Any(fade => fade > 0));
        Press(view, Key.S, PhysicalKey.S, RawInputModifiers.Control | RawInputModifiers.Shift);
        Until(() => timeline.Layers.Any(layer => layer.Sound) && timeline.Clips.Any(clip => clip.Silent));
    }

    [AvaloniaFact]
    public void Alt_dragging_a_piece_slips_what_it_plays()
    {
        var (view, timeline) = Editor("slip.mp4");
        // The piece ends at 5 s, so what it plays has room to slide later in the file.
        Press(view, Key.Right, PhysicalKey.ArrowRight);
        Press(view, Key.W, PhysicalKey.W);
        Until(() => timeline.Clips[0].Out < 10);
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var at = timeline.TranslatePoint(new Point(timeline.Bounds.Width / 5, timeline.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left, RawInputModifiers.Alt);
        window.MouseMove(at - new Point(40, 0), RawInputModifiers.Alt);
        window.MouseUp(at - new Point(40, 0), MouseButton.Left, RawInputModifiers.Alt);
        Until(() => timeline.Clips[0].In > 0);
        Assert.Equal(5, timeline.Clips[0].Out - timeline.Clips[0].In, 3);
        Assert.Equal(0, timeline.Clips[0].At, 3);
    }

    // A right click at a point of the strip, then the rows of the menu it opens, by their words.
    static void Menu(Timeline timeline, Point at, params string[] rows)
    {
        var window = (Window)TopLevel.GetTopLevel(timeline)!;
        window.MouseDown(at, MouseButton.Right);
        window.MouseUp(at, MouseButton.Right);
        Until(() => timeline.ContextMenu is { IsOpen: true });
        IEnumerable<object?> items = timeline.ContextMenu!.Items;
        foreach (var words in rows)
        {
            var row = items.OfType<MenuItem>().Single(item => item.Header as string == words);
            if (words == rows[^1]) row.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            items = row.Items;
        }
        timeline.ContextMenu.Close();
    }

    [AvaloniaFact]
    public async Task A_clip_dropped_on_the_picture_lies_over_it_half_wide_takes_a_blurred_backdrop_and_goes_with_its_track()
    {
        var (view, timeline) = Editor("under.mp4");
        var over = Path.Combine(Folder, "over.mp4");
        File.WriteAllBytes(over, [0]);
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var layer = view.GetVisualDescendants().OfType<LayerOverlay>().First();
        Until(() => layer.Bounds.Width > 0);
        var middle = layer.TranslatePoint(new Point(layer.Bounds.Width / 2, layer.Bounds.Height / 2), window)!.Value;
        var dropped = new DataTransfer();
        dropped.Add(DataTransferItem.CreateFile(await window.StorageProvider.TryGetFileFromPathAsync(new Uri(over))));
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(middle, step, dropped, DragDropEffects.Copy);
        Until(() => timeline.Layers is [{ Width: 0.5, Length: 10, Backdrop: null }]);
        // Its row on the strip: the piece menu's picture rows give it a blurred backdrop, the head's menu removes the row.
        var head = (from y in Enumerable.Range(0, (int)timeline.Bounds.Height) from x in Enumerable.Range(0, 200)
            where timeline.HeadTrackAt(new Point(x, y)) == timeline.MainTrack + 1 select new Point(x, y)).First();
        var at = timeline.TranslatePoint(head, window)!.Value;
        Menu(timeline, at + new Point(timeline.Bounds.Width / 2, 0), "Picture", "Blurred background");
        Until(() => timeline.Layers is [{ Backdrop: not null }]);
        // Opened again, the menu ticks the row for the piece that has its backdrop.
        Menu(timeline, at + new Point(timeline.Bounds.Width / 2, 0), "Picture");
        Assert.True(timeline.ContextMenu!.Items.OfType<MenuItem>().Single(row => row.Header as string == "Picture")
            .Items.OfType<MenuItem>().Single(row => row.Header as string == "Blurred background").IsChecked);
        Menu(timeline, at, "Remove this track");
        Until(() => timeline.Layers.Count == 0);
    }

    [AvaloniaFact]
    public void A_drawing_put_down_becomes_a_layer_and_the_wheel_looks_closer_until_escape()
    {
        var (view, timeline) = Editor("drawn.mp4");
        var window = (Window)TopLevel.GetTopLevel(view)!;
        // D takes up the pen, a drag is a stroke, D again lays the strokes as a drawing over the clip.
        Press(view, Key.D, PhysicalKey.D);
        var ink = view.GetVisualDescendants().OfType<InkLayer>().Single(layer => layer.IsEffectivelyVisible);
        var middle = ink.TranslatePoint(new Point(ink.Bounds.Width / 2, ink.Bounds.Height / 2), window)!.Value;
        window.MouseDown(middle, MouseButton.Left);
        window.MouseMove(middle + new Point(40, 30));
        window.MouseUp(middle + new Point(40, 30), MouseButton.Left);
        Until(() => ink.Strokes.Count == 1);
        Press(view, Key.D, PhysicalKey.D);
        Until(() => timeline.Layers is [{ Ink: not null }]);
        // The wheel over the picture looks closer, past the canvas's edge; Escape looks back at the whole.
        var edge = view.GetVisualDescendants().Single(one => one.GetType().Name == "Pasteboard");
        Until(() => edge.IsVisible);
        window.MouseWheel(middle, new Vector(0, 2));
        Until(() => !edge.IsVisible);
        Press(view, Key.Escape, PhysicalKey.Escape);
        Until(() => edge.IsVisible);
    }

    [AvaloniaFact]
    public void Recordings_edited_together_join_on_one_strip_and_the_one_with_more_tracks_adds_a_lane()
    {
        var (view, timeline) = Editor("alone.mp4");
        Until(() => timeline.LaneCount == 1);
        // As the library's "edit together" hands two recordings to the editor; the second has three tracks.
        var more = Path.Combine(Folder, "more-tracks.mp4");
        File.WriteAllBytes(more, [0]);
        view.ShowTogether([Path.Combine(Folder, "alone.mp4"), more]);
        Until(() => timeline.Clips.Count == 2 && timeline.LaneCount == 2);
        Assert.Equal(20, timeline.StorylineEnd, 3);
    }

    [AvaloniaFact]
    public void B_paints_a_box_over_the_piece_under_the_playhead_that_stays_on_it_when_the_frame_is_reshaped()
    {
        var (view, timeline) = Editor("blur.mp4");
        Press(view, Key.B, PhysicalKey.B);
        var layer = view.GetVisualDescendants().OfType<BlurOverlay>().First(l => l.Using);
        Until(() => layer.Bounds.Width > 0);
        // A drag across the middle of the picture draws a box.
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var middle = layer.TranslatePoint(new Point(layer.Bounds.Width / 2, layer.Bounds.Height / 2), window)!.Value;
        window.MouseDown(middle, MouseButton.Left);
        window.MouseMove(middle + new Point(80, 60));
        window.MouseUp(middle + new Point(80, 60), MouseButton.Left);
        Until(() => timeline.HiddenOf(timeline.MainTrack, 0).Count == 1);
        // Framed 1:1 (Shift+C), the box stays where it was on the picture: the 1280×720 frame is 720×720 now.
        var drawn = timeline.HiddenOf(timeline.MainTrack, 0)[0];
        Press(view, Key.C, PhysicalKey.C, RawInputModifiers.Shift);
        var shapes = view.GetLogicalDescendants().OfType<ComboBox>().Single(box => box.Items.Contains("Free") && box.Items.Contains("4:5"));
        Until(() => shapes.IsEffectivelyVisible);
        shapes.SelectedItem = "1:1";
        Press(view, Key.Enter, PhysicalKey.Enter);
        Until(() => timeline.FrameAspect == 1);
        Assert.Equal(drawn.X * 720 / 1280d, timeline.HiddenOf(timeline.MainTrack, 0)[0].X, 0);
        // A clip added fits the square whole, so the frame is 1280×1280: the box is back 1280 wide, where it was,
        // and shown over the frame of that size.
        Press(view, Key.B, PhysicalKey.B);
        view.AddClips([Clip("blur-more.mp4")]);
        Until(() => view.ClipsBroughtForTest == 1);
        Assert.Equal(drawn.X, timeline.HiddenOf(timeline.MainTrack, 0)[0].X, 1d);
        Assert.Equal(new PixelSize(1280, 1280), layer.Picture);
    }

    [AvaloniaFact]
    public void The_version_switch_shows_the_portrait_then_both_side_by_side_with_its_look()
    {
        var (view, timeline) = Editor("portrait.mp4");
        // Filled, the picture covers the portrait frame; fitted over blur, it fits across it.
        Rect Portrait() => timeline.OnShape(timeline.PortraitAspect, () => timeline.PlaceOfPiece(timeline.MainTrack, 0));
        Click(view, "Portrait");
        Until(() => timeline.EyesOnPortrait && Portrait().Width > 1);
        Click(view, "Both");
        Until(() => timeline.EyesOnBoth && !timeline.EyesOnPortrait);
        Click(view, "Fit over blur");
        Until(() => timeline.PortraitLook == Timeline.FrameLook.FitOverBlur && Portrait() is { Width: 1, Height: < 1 });
    }

    [AvaloniaFact]
    public void Shift_C_frames_the_piece_to_the_shape_picked_under_the_box()
    {
        var (view, timeline) = Editor("frame.mp4");
        Press(view, Key.C, PhysicalKey.C, RawInputModifiers.Shift);
        var shapes = view.GetLogicalDescendants().OfType<ComboBox>().Single(box => box.Items.Contains("Free") && box.Items.Contains("4:5"));
        Until(() => shapes.IsEffectivelyVisible);
        shapes.SelectedItem = "1:1";
        Press(view, Key.Enter, PhysicalKey.Enter);
        Until(() => timeline.Windows[0] is { } window && window.Width == window.Height);
    }

    [AvaloniaFact]
    public void Unsaved_cuts_are_kept_and_brought_back_at_the_next_open()
    {
        var (view, timeline) = Editor("kept.mp4");
        Press(view, Key.Right, PhysicalKey.ArrowRight);
        Until(() => timeline.Position > 0);
        Press(view, Key.S, PhysicalKey.S);
        Until(() => timeline.Clips.Count == 2);
        var shot = Path.Combine(Folder, "kept.png");
        using (var png = new Avalonia.Media.Imaging.WriteableBitmap(new PixelSize(4, 4), new Vector(96, 96))) png.Save(shot);
        view.AddClips([shot]);
        Until(() => view.PicturesAddedForTest == 1);
        view.KeepBeforeClosing();
        var (again, strip) = Editor("kept.mp4");
        // The picture comes back on the strip with its small picture, not a black piece.
        Until(() => again.KeptBroughtForTest == 1 && strip.Clips.Count == 3 && strip.PictureThumb!(shot) is not null);
    }

    [AvaloniaFact]
    public void A_cut_undone_back_to_the_clip_as_recorded_leaves_no_kept_edit_to_bring_back()
    {
        var (view, timeline) = Editor("undone.mp4");
        var path = Path.Combine(Folder, "undone.mp4");
        Press(view, Key.Right, PhysicalKey.ArrowRight);
        Press(view, Key.S, PhysicalKey.S);
        Until(() => timeline.Clips.Count == 2);
        view.KeepBeforeClosing();
        Assert.NotNull(KeptEdits.Read(path));
        Press(view, Key.Z, PhysicalKey.Z, RawInputModifiers.Control);
        Until(() => timeline.Clips.Count == 1);
        view.KeepBeforeClosing();
        Assert.Null(KeptEdits.Read(path));
    }

    [AvaloniaFact]
    public void An_exported_edit_opens_as_recorded_and_a_click_on_the_strip_does_not_write_over_it()
    {
        var (view, timeline) = Editor("exported.mp4");
        Press(view, Key.Right, PhysicalKey.ArrowRight);
        Press(view, Key.S, PhysicalKey.S);
        Until(() => timeline.Clips.Count == 2);
        view.KeepBeforeClosing();
        var path = Path.Combine(Folder, "exported.mp4");
        Assert.True(KeptEdits.Write(KeptEdits.Read(path)! with { Exported = (DateTime.UtcNow, path) }));
        var (again, strip) = Editor("exported.mp4");
        Assert.Single(strip.Clips);
        var window = (Window)TopLevel.GetTopLevel(strip)!;
        var at = strip.TranslatePoint(new Point(strip.Bounds.Width * 0.6, strip.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        again.KeepBeforeClosing();
        Assert.NotNull(KeptEdits.Read(path)?.Exported);
    }

    [AvaloniaFact]
    public void The_recorded_webcam_shows_on_its_row_and_its_key_hides_it_and_brings_it_back()
    {
        var (view, timeline) = Editor("webcam.mp4");
        Until(() => timeline.HasWebcamRow);
        // Dragged on the picture, the webcam keeps its new place on this edit.
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var layer = view.GetVisualDescendants().OfType<LayerOverlay>().First(); // the editor's own, before the other version's
        Until(() => layer.PlaceOf(-3) is not null && layer.Bounds.Width > 0);
        var from = layer.TranslatePoint(layer.ToScreen(layer.PlaceOf(-3)!.Value).Center, window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from - new Point(200, 100));
        window.MouseUp(from - new Point(200, 100), MouseButton.Left);
        Until(() => timeline.WebcamPlaceHere is { X: < 0.7 });
        var key = view.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "Hide the webcam");
        key.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Until(() => timeline.WebcamShown.Landscape == false);
        key.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Until(() => timeline.WebcamShown.Landscape != false);
    }

    [AvaloniaFact]
    public void The_webcam_rows_gear_styles_the_webcam_on_this_edit_and_saves_it_as_the_default()
    {
        // A replay of a game: its folder under the replays' folder names the game.
        var settings = new SettingsModel();
        settings.Set("storage.replay_directory", Path.Combine(Folder, "replays"));
        var (view, timeline) = Editor(Path.Combine("replays", "Valorant", "webcam-style.mp4"), settings);
        Until(() => timeline.HasWebcamRow);
        // The gear at the head of the webcam's row, found as the pointer finds it: by its tip.
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var gear = Enumerable.Range(0, (int)timeline.Bounds.Height).Select(y => timeline.TranslatePoint(new Point(12, y), window)!.Value)
            .First(at => { window.MouseMove(at); return ToolTip.GetTip(timeline) as string == "Webcam settings"; });
        window.MouseDown(gear, MouseButton.Left);
        window.MouseUp(gear, MouseButton.Left);
        Until(() => window.GetVisualDescendants().OfType<WebcamStylePopover>().Any());
        var card = window.GetVisualDescendants().OfType<WebcamStylePopover>().Single();
        card.GetLogicalDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>()
            .Single(b => ToolTip.GetTip(b) as string == "Flip horizontally").IsChecked = true;
        Until(() => timeline.WebcamOwn is { FlipHorizontal: true });
        Click(card, "Save as default");
        Until(() => settings.Value("webcam.flip_horizontal") == "true");
        Click(card, "Close");
        // The webcam row's menu keeps where it sits as this game's own default.
        var onRow = new Point(window.Bounds.Width / 2, gear.Y);
        window.MouseDown(onRow, MouseButton.Right);
        window.MouseUp(onRow, MouseButton.Right);
        Until(() => timeline.ContextMenu is { IsOpen: true });
        timeline.ContextMenu!.Items.OfType<MenuItem>().Single(item => item.Header is string words && words.StartsWith("Save as default for"))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        Until(() => EditorView.WebcamGames.For("Valorant") is not null);
    }

    [AvaloniaFact]
    public void A_lane_is_turned_down_on_its_level_line_muted_or_soloed_from_its_head_and_swapped_to_the_other_named_track()
    {
        // Three tracks on the editor's two lanes: the third waits to be swapped in.
        var (view, timeline) = Editor("tracks.mp4");
        Until(() => timeline.LaneCount == 2);
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var head = (from y in Enumerable.Range(0, (int)timeline.Bounds.Height) from x in Enumerable.Range(0, 200)
            where timeline.HeadLaneAt(new Point(x, y)) == 1 select new Point(x, y)).First();
        var at = timeline.TranslatePoint(head, window)!.Value;
        // The lane's level line, found where the pointer turns to up-and-down, dragged half down the lane.
        var line = Enumerable.Range(-8, 8).Select(dy => new Point(at.X + timeline.Bounds.Width / 2, at.Y + dy))
            .First(over => { window.MouseMove(over); return timeline.Cursor?.ToString() == "SizeNorthSouth"; });
        window.MouseDown(line, MouseButton.Left);
        window.MouseMove(line + new Point(0, 9));
        window.MouseUp(line + new Point(0, 9), MouseButton.Left);
        Until(() => timeline.LevelOf(0, 1) is > 0.4 and < 0.6);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Until(() => timeline.IsMuted(1));
        // The mute is a step of its own: undo hears the lane again at its level, redo mutes it.
        Press(view, Key.Z, PhysicalKey.Z, RawInputModifiers.Control);
        Until(() => !timeline.IsMuted(1) && timeline.LevelOf(0, 1) is > 0.4 and < 0.6);
        Press(view, Key.Y, PhysicalKey.Y, RawInputModifiers.Control);
        Until(() => timeline.IsMuted(1));
        // The lane's menu names the tracks as the file does; the third goes onto lane 1, heard again.
        window.MouseDown(at, MouseButton.Right);
        window.MouseUp(at, MouseButton.Right);
        Until(() => timeline.ContextMenu is { IsOpen: true });
        var discord = timeline.ContextMenu!.Items.OfType<MenuItem>()
            .Single(row => row.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Discord"));
        discord.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        Until(() => view.LanesSwappedForTest == 1 && !timeline.IsMuted(1));
        // Lane 1's solo, at the head's left edge, mutes lane 0; pressed again, both are heard.
        var solo = timeline.TranslatePoint(new Point(12, head.Y), window)!.Value;
        window.MouseDown(solo, MouseButton.Left);
        window.MouseUp(solo, MouseButton.Left);
        Until(() => timeline.IsMuted(0) && !timeline.IsMuted(1));
        window.MouseDown(solo, MouseButton.Left);
        window.MouseUp(solo, MouseButton.Left);
        Until(() => !timeline.IsMuted(0) && !timeline.IsMuted(1));
    }

    [AvaloniaTheory]
    [InlineData(true, "Track 3")]
    [InlineData(false, "Track 2")]
    public void An_exported_edit_brought_back_over_swapped_lanes_names_each_lane_after_its_kept_track(bool swapped, string second)
    {
        // The edit kept lane 1 on the third track, or the lanes as the file has them, and was exported.
        var name = swapped ? "back tracks.mp4" : "back file tracks.mp4";
        var (view, timeline) = Editor(name);
        Until(() => timeline.LaneCount == 2);
        if (swapped) PlayOnLane(view, timeline, 1, "Discord");
        view.Focus();
        Press(view, Key.Right, PhysicalKey.ArrowRight);
        Press(view, Key.S, PhysicalKey.S);
        Until(() => timeline.Clips.Count == 2);
        view.KeepBeforeClosing();
        var path = Path.Combine(Folder, name);
        Assert.Equal(swapped ? [0, 2] : null, KeptEdits.Read(path)!.LaneTracks);
        Assert.True(KeptEdits.Write(KeptEdits.Read(path)! with { Exported = (DateTime.UtcNow, path) }));
        // Opened again as recorded, lane 0 takes the third track before the edit is brought back.
        var again = Page(false);
        Notice? said = null;
        again.Notice += notice => said = notice;
        again.Show(path);
        Until(() => again.AttachesForTest == 1 && said is not null);
        var strip = again.GetLogicalDescendants().OfType<Timeline>().Single();
        PlayOnLane(again, strip, 0, "Discord");
        said!.Actions.Single(action => action.Label == "Bring it back").Run();
        Until(() => again.KeptBroughtForTest == 1);
        // Lane 0 is back on its own first track, lane 1 on the one kept.
        var lanes = (System.Collections.IList)typeof(Timeline)
            .GetField("_lanes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(strip)!;
        Assert.Equal(["Track 1", second], lanes.Cast<object>().Select(lane => (string)lane.GetType().GetField("Name")!.GetValue(lane)!));
    }

    // The lane's menu, opened from its head, puts the named track on it.
    static void PlayOnLane(EditorView view, Timeline timeline, int lane, string track)
    {
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var head = (from y in Enumerable.Range(0, (int)timeline.Bounds.Height) from x in Enumerable.Range(0, 200)
            where timeline.HeadLaneAt(new Point(x, y)) == lane select new Point(x, y)).First();
        var at = timeline.TranslatePoint(head, window)!.Value;
        int swapped = view.LanesSwappedForTest;
        window.MouseDown(at, MouseButton.Right);
        window.MouseUp(at, MouseButton.Right);
        Until(() => timeline.ContextMenu is { IsOpen: true });
        Pick(timeline.ContextMenu!.Items.OfType<MenuItem>()
            .Single(row => row.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == track)));
        Until(() => view.LanesSwappedForTest == swapped + 1);
    }

    [AvaloniaFact]
    public void The_player_shows_its_tracks_key_for_a_clip_of_several_tracks()
    {
        var view = Page(true);
        var path = Path.Combine(Folder, "tracks.mp4");
        if (!File.Exists(path)) File.WriteAllBytes(path, [0]);
        view.Show(path);
        var key = view.GetLogicalDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == "Audio tracks");
        Until(() => key.IsVisible);
    }

    [AvaloniaFact]
    public void Recorded_key_presses_get_their_row_and_their_key_hides_the_overlay()
    {
        var (view, timeline) = Editor("presses.mp4");
        Until(() => timeline.HasInputs);
        // The gear at the head of the presses' row opens their style for this edit.
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var gear = Enumerable.Range(0, (int)timeline.Bounds.Height).Select(y => timeline.TranslatePoint(new Point(12, y), window)!.Value)
            .First(at => { window.MouseMove(at); return ToolTip.GetTip(timeline) as string == "Overlay style"; });
        // A click on the row picks the overlay, and marks no range.
        var onRow = new Point(window.Bounds.Width / 2, gear.Y);
        window.MouseDown(onRow, MouseButton.Left);
        window.MouseUp(onRow, MouseButton.Left);
        Until(() => timeline.InputsPicked && timeline.Range is null);
        window.MouseDown(gear, MouseButton.Left);
        window.MouseUp(gear, MouseButton.Left);
        Until(() => window.GetVisualDescendants().OfType<OverlayStylePopover>().Any());
        var card = window.GetVisualDescendants().OfType<OverlayStylePopover>().Single();
        Click(card, "Outline");
        Until(() => timeline.InputsOwn?.Contains("outline") == true);
        Click(card, "Close");
        var key = view.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "Hide the input overlay");
        key.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Until(() => ToolTip.GetTip(key) as string == "Show the input overlay" && !timeline.InputsShownNow);
    }

    [AvaloniaFact]
    public void A_right_click_on_a_boxed_layer_over_the_picked_one_asks_for_the_boxed_layers_menu()
    {
        // A picked picture with the key presses' box lying over its body, away from its grips.
        var overlay = new LayerOverlay { Frame = new PixelSize(1280, 720) };
        var window = new Window { Content = overlay, Width = 640, Height = 360 };
        window.Show();
        overlay.Pictures = [new(0, new Rect(0, 0, 1, 1)), new(-2, new Rect(0.4, 0.4, 0.2, 0.2), Boxed: true)];
        overlay.Picked = 0;
        int asked = 0;
        overlay.MenuRequested += (index, _) => asked = index;
        window.MouseDown(new Point(320, 180), MouseButton.Right);
        window.MouseUp(new Point(320, 180), MouseButton.Right);
        Assert.Equal(-2, asked);
        window.Close();
    }
}
