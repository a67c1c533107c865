using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

/// <summary>The scene's own lists, and the other version beside the editor.</summary>
public sealed partial class EditorView
{
    /// <summary>Whether the other picture is the big one, filling the screen.</summary>
    private bool BigOnTop => Filling && _fillingPortrait;

    /// <summary>Lays the other version's slot out again at the share of it now shown, and the scene after it.</summary>
    private void PlaceOtherBesideSlot()
    {
        _otherSlot.InvalidateMeasure();
        PlaceUnderBoth();
        PlaceScene();
        Wake();
    }

    /// <summary>
    /// What one scene entry of the given shape shows at a moment, back first: the laid pieces as that shape
    /// places them, each playing one by its decoder's slot and a still by its path. The faded count is how many
    /// at the back belong to the ground, which the scene fades with the clip. A piece not ready, or a still
    /// that could not be read, is left out. The player's own page, and a still, list nothing.
    /// </summary>
    private (IReadOnlyList<Player.ViewPiece> Pieces, int Faded) ListFor(double aspect, double at, bool beside)
    {
        if (Reviewing || _still) return ([], 0);
        at = Shown(at);
        var laid = _timeline.OnShape(aspect, () => _timeline.LayersAt(at, unfadedFirst: beside));
        var frame = BlurFrame;
        var pieces = new List<Player.ViewPiece>();
        int faded = 0;
        bool ground = true;
        foreach (var one in laid)
        {
            if (one.Opacity <= 0) continue;
            int source = one.Plays ? SlotOf(one.Key) : -1;
            if (one.Plays ? source < 0 || !_overlays[source].Ready : _unreadable.Contains(one.Path)) continue;
            pieces.Add(new Player.ViewPiece(source, one.Path, one.Opacity,
                new Rect(one.X, one.Y, one.Width, one.Height), one.Part, one.Turns, one.Backdrop,
                _timeline.BackdropReach, _timeline.BackdropDark, SharesOf(one.Hidden, frame)));
            // Counted only while the pieces are still the ground's, from the back.
            ground = ground && _timeline.OnMainTrack(one.Key);
            if (ground) faded++;
        }
        return (pieces, faded);
    }
}
