using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Files dragged in from outside: held over the picture, over the strip, or over an empty page.</summary>
public sealed partial class EditorView
{
    /// <summary>The local paths of the files a drag carries; none for anything else.</summary>
    public static IEnumerable<string> DroppedFiles(DragEventArgs e) =>
        e.DataTransfer.TryGetFiles() is { } items
            ? items.Select(item => item.TryGetLocalPath()).OfType<string>()
            : [];

    /// <summary>The first dropped file this page takes: the player opens videos and pictures, the editor
    /// takes clips, sound and pictures. Null when it takes none of them.</summary>
    private string? DroppedPath(IReadOnlyList<string> files) =>
        files.FirstOrDefault(Reviewing ? FileKinds.CanOpen : FileKinds.InEdit);

    /// <summary>Whether dropped files go into the edit open now rather than opening a file.</summary>
    private bool TakesIntoEdit => !Reviewing && HasFile && _info is not null && !_still;

    /// <summary>Where a drag is over the picture, as shares of the whole picture; null off it, or where
    /// nothing can be laid over it.</summary>
    private Point? OnTheFrame(DragEventArgs e)
    {
        if (!TakesIntoEdit || !_shownOn.IsVisible) return null;
        var (frame, part) = MainBox();
        if (frame.Width < 1 || frame.Height < 1) return null;
        var point = e.GetPosition(_shownOn);
        if (!frame.Contains(point)) return null;
        return new Point(part.X + (point.X - frame.X) / frame.Width * part.Width,
            part.Y + (point.Y - frame.Y) / frame.Height * part.Height);
    }

    /// <summary>Where on the strip a drag is: the track and the time it would go in at; null off it.</summary>
    private Timeline.DropTarget? OnTheStrip(DragEventArgs e)
    {
        if (!TakesIntoEdit || !_timeline.IsVisible) return null;
        var point = e.GetPosition(_timeline);
        return new Rect(_timeline.Bounds.Size).Contains(point) ? _timeline.DropTargetAt(point, HeldLength()) : null;
    }

    /// <summary>Holds files over the picture: an outline shows where the first would lie, half the frame
    /// wide and centred on the pointer.</summary>
    private bool HeldOverFrame(IReadOnlyList<string> files, Point at)
    {
        var laid = files.Where(FileKinds.InEdit).ToList();
        if (laid.Count == 0) return false;
        Hold(laid, at);
        _timeline.HeldDrop = null;
        _timeline.HoldingPictures = false;
        double frame = EditFrame is { Width: > 0, Height: > 0 } size ? (double)size.Width / size.Height : 16.0 / 9;
        double ratio = _pictureShapes.TryGetValue(laid[0], out var shape) && shape > 0 ? shape : frame;
        double width = 0.5, height = width * frame / ratio;
        if (height > 0.9) (width, height) = (width * 0.9 / height, 0.9);
        _laidOverlay.Ghost = new Rect(at.X - width / 2, at.Y - height / 2, width, height);
        FollowBoxOverPicture();
        return true;
    }

    /// <summary>Holds files over the strip, lighting the place they would go in; on an empty page, or in
    /// the player, over anywhere, taking what can be opened.</summary>
    private bool HeldOver(IReadOnlyList<string> files, Timeline.DropTarget? target)
    {
        _laidOverlay.Ghost = null;
        if (!TakesIntoEdit)
            return files.Count > 0 && DroppedPath(files) is not null;
        var adding = files.Where(FileKinds.InEdit).ToList();
        if (target is not { } place || adding.Count == 0)
        {
            _timeline.HeldDrop = null;
            _timeline.HoldingPictures = false;
            return false;
        }
        Hold(adding, null);
        _timeline.HoldingPictures = true;
        _timeline.HeldDrop = (place.Track, place.Fresh, place.At, HeldLength());
        return true;
    }

    /// <summary>Notes what is held and starts reading the clips' lengths, so the strip can open room
    /// for them while they are still held.</summary>
    private void Hold(IReadOnlyList<string> files, Point? at)
    {
        _held = (files, at, null);
        foreach (var path in files)
        {
            if (FileKinds.IsClip(path) && !_heldReads.ContainsKey(path))
                _heldReads[path] = Task.Run(() => Clips.Probe(path, out _, out _));
            if (FileKinds.IsPicture(path) && _heldShapes.Add(path))
                _ = Task.Run(() => _pictureShapes.TryAdd(path, ReadPictureShape(path)));
        }
    }

    /// <summary>How long the held files are on the strip as far as is known yet: a picture ten seconds,
    /// a clip its length once read.</summary>
    private double HeldLength()
    {
        if (_held is not { } held) return 0;
        double length = 0;
        foreach (var path in held.Others)
        {
            if (FileKinds.IsPicture(path))
                length += 10;
            else if (_heldReads.TryGetValue(path, out var read) && read.IsCompletedSuccessfully
                     && read.Result is { Still: false, DurationNs: > 0 } info)
                length += info.DurationNs / 1e9;
        }
        return length;
    }

    /// <summary>Lets go of what a drag held.</summary>
    private void ForgetHeld()
    {
        _held = null;
        _heldReads.Clear();
        _heldShapes.Clear();
    }

    /// <summary>Lays dropped files over the picture where they were let go, at the playhead.</summary>
    private bool DroppedOnFrame(IReadOnlyList<string> files, Point at)
    {
        var laid = files.Where(FileKinds.InEdit).ToList();
        _laidOverlay.Ghost = null;
        FollowBoxOverPicture();
        ForgetHeld();
        if (laid.Count == 0) return false;
        LayOver(laid, 0, _timeline.Position, at);
        return true;
    }

    /// <summary>Takes dropped files: into the edit at the place on the strip, or, with no edit open or in
    /// the player, by opening the first.</summary>
    private bool Dropped(IReadOnlyList<string> files, Timeline.DropTarget? target)
    {
        _timeline.HeldDrop = null;
        _timeline.HoldingPictures = false;
        _laidOverlay.Ghost = null;
        ForgetHeld();
        if (DroppedPath(files) is not { } path) return false;
        if (Reviewing)
        {
            Show(path);
            return true;
        }
        if (!TakesIntoEdit)
        {
            AddClips(files);
            return true;
        }
        if (target is not { } place) return false;
        var adding = files.Where(FileKinds.InEdit).ToList();
        if (place.Free)
            AddClips(adding, -1, place.At, place.Track, place.Fresh);
        else
            AddClips(adding, place.Before, double.NaN, place.Track, place.Fresh);
        return true;
    }

    /// <summary>Says a dropped file can't be opened, and what can.</summary>
    private Task TellCantOpenAsync(string path) =>
        TellJoinProblemAsync(CantOpen(path), WhatOpens(), null, null, Language.Of("This file can't be opened"));
}
