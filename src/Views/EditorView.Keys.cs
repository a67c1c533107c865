using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

/// <summary>Small pieces of the editor that its keys, glyphs and framing share.</summary>
public sealed partial class EditorView
{
    /// <summary>Whether parts of the picture are being hidden (the blur tool is out).</summary>
    private bool HidingClip => _hiding;

    /// <summary>How far along an eased move is, for how far along its time it is.</summary>
    private static double Ease(double progress) => Garmeza.Gui.Settings.Motion.Ease.Ease(progress);

    /// <summary>How long the other version takes to slide in beside, in milliseconds; none with motion off.</summary>
    private static double BesideSlide => Garmeza.Gui.Settings.Motion.Enabled ? Garmeza.Gui.Settings.Motion.Normal.TotalMilliseconds : 0;

    /// <summary>A picture's shape, width over height, as its header says; 0 where it can't be read.</summary>
    private static double ReadPictureShape(string path) =>
        _shapeRead?.Invoke(path) ?? (Player.PictureSize(path) is ({ } width, { } height) && height > 0 ? (double)width / height : 0);

    /// <summary>A picture's shape as read before, read now when it never was.</summary>
    private double PictureShape(string path) => _pictureShapes.GetOrAdd(path, ReadPictureShape);

    /// <summary>Reads the shapes of pictures not read yet, off the UI thread.</summary>
    private void ReadShapes(IEnumerable<string> paths)
    {
        var unread = paths.Where(path => !_pictureShapes.ContainsKey(path)).ToList();
        if (unread.Count == 0) return;
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            foreach (var path in unread) _pictureShapes.TryAdd(path, ReadPictureShape(path));
        });
    }

    /// <summary>Gives the keys back to the view, so its shortcuts work again.</summary>
    private void FocusView() => Focus();

    /// <summary>A glyph of the icon font at a layout size, kept centred in its key.</summary>
    private static TextBlock Glyph(string glyph, double size) => Icons.Ink(glyph, size, null);

    /// <summary>Puts a glyph whose face was just changed back in the middle of its slot, at the size it had.</summary>
    private static void Snug(TextBlock glyph)
    {
        if (glyph.Text is not { Length: > 0 } face) return;
        double was = glyph.FontSize / Icons.Size(face, 1);
        glyph.FontSize = Icons.Size(face, was);
        glyph.Margin = Icons.Centre(face, was);
    }

    /// <summary>Offers the piece tools only where they have something to work on: the speed on film, the crop,
    /// the turn and the blur on any picture under the playhead, the split where a piece runs, the delete on
    /// the piece in hand.</summary>
    private void ShowPieceKeys()
    {
        if (Reviewing || _still) return;
        double at = _timeline.Position;
        bool picture = _timeline.BlurPieceAt(at) is not null;
        int inHand = PieceInHand();
        if (_speedKey != null) _speedKey.IsEnabled = _timeline.IsVideo(inHand);
        if (_cropKey != null) _cropKey.IsEnabled = picture || Framing;
        if (_turnKey != null) _turnKey.IsEnabled = picture;
        if (_hideKey != null) _hideKey.IsEnabled = picture || HidingClip;
        if (_splitRowKey != null) _splitRowKey.IsEnabled = _timeline.PieceIndexAt(at) >= 0;
        if (_deleteRowKey != null) _deleteRowKey.IsEnabled = inHand >= 0;
    }

    /// <summary>Leaves framing without deciding anything: the crop box goes, a shape and window put aside to
    /// show the whole picture while framing are put back, and the crop key goes out.</summary>
    private void DropFraming()
    {
        if (_framing is null) return;
        if (_framingFrom is (var aspect, var key, var window, _))
        {
            _timeline.FrameAspect = aspect;
            if (_timeline.SpotOfKey(key) is (_, var index)) _timeline.SetWindow(index, window);
            ShowTheShape();
            ShowAgain();
        }
        _framing = null;
        _framed = null;
        _framingFrom = null;
        _framingTogether = null;
        _framingKey = null;
        _frameLayer.Edit(null);
        _frameLayer.Over = null;
        HideFrameShapes();
        ShowFraming();
    }
}
