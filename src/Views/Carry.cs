using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

/// <summary>
/// Lifts a control into the window's overlay layer and takes it where it must go.
/// </summary>
public sealed class Carry
{
    private readonly OverlayLayer _layer;
    private readonly Control _look;
    private readonly Point _grip;

    private Carry(OverlayLayer layer, Control look, Point grip)
    {
        _layer = layer;
        _look = look;
        _grip = grip;
    }

    /// <summary>Where inside the control the hand has it.</summary>
    public Point Grip => _grip;

    /// <summary>
    /// Puts the control in the overlay layer at the place of <paramref name="from"/>.
    ///
    /// Null means the surface has no overlay layer — nothing was lifted, so there is
    /// nothing to give back and nothing should animate.
    /// </summary>
    public static Carry? Lift(Visual from, Control look, Point grip)
    {
        // Lift returns null on this path before it changes the control in any way.
        var overlay = OverlayLayer.GetOverlayLayer(from);
        if (overlay == null) return null;
        // Turned off so the carried control does not take pointer input away from what lies
        // beneath it.
        look.IsHitTestVisible = false;
        overlay.Children.Add(look);
        var carry = new Carry(overlay, look, grip);
        // If no translation to the overlay exists, the control is placed at the layer's origin
        // instead.
        carry.Place(from.TranslatePoint(default, overlay) ?? default);
        return carry;
    }

    public bool Shown { set => _look.IsVisible = value; }

    /// <summary>
    /// Glides the control to where <paramref name="into"/> stands and then takes it out of
    /// the overlay layer — animated when motion is on, at once when it is off.
    /// <paramref name="then"/> runs once the control has been taken out.
    /// </summary>
    public void Land(Visual into, Action? then = null)
    {
        // With motion off, or with a target that cannot be placed in the layer, the control is
        // taken out at once and then still runs.
        if (!Settings.Motion.Enabled || into.TranslatePoint(default, _layer) is not { } to)
        {
            Drop();
            then?.Invoke();
            return;
        }
        // The transitions have to be set before Place, or the move would jump instead of glide.
        _look.Transitions = Settings.Motion.On(Canvas.LeftProperty, Canvas.TopProperty,
            Settings.Motion.Quick);
        Place(to);
        // Waits out the glide before taking the control out.
        DispatcherTimer.RunOnce(() => { Drop(); then?.Invoke(); }, Settings.Motion.Quick);
    }

    /// <summary>Keeps the control under the hand: the pointer's place in the layer, less the grip.</summary>
    public void Follow(PointerEventArgs e) => Place(e.GetPosition(_layer) - _grip);

    /// <summary>Takes the control out of the overlay layer.</summary>
    public void Drop() => _layer.Children.Remove(_look);

    private void Place(Point topLeft)
    {
        Canvas.SetLeft(_look, topLeft.X);
        Canvas.SetTop(_look, topLeft.Y);
    }
}
