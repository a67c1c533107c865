using Avalonia;
using Avalonia.Controls;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>A settings page, marking only what arrived since its last look at the program.</summary>
/// <remarks>
/// A page built afresh each time it is shown cannot tell what is new by comparing against
/// itself, nor does it stay open while the program is running. This keeps what was there
/// when the page was last built, and marks only what is not there, then.
/// </remarks>
public sealed partial class Arrivals
{
    /// <summary>How slowly a mark of a change fades.</summary>
    public static TimeSpan Fade => Motion.Normal;

    /// <summary>What was here when the page was last built, or null at the first.</summary>
    private HashSet<string>? _were;

    /// <summary>What has not been shown yet.</summary>
    private HashSet<string> _new = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Takes down what is here, for the next build to be compared against.</summary>
    public void Note(IEnumerable<string> keys)
    {
        var now = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The first Note after construction or after Forget marks nothing new, so a page's first
        // build does not fade in every entry.
        _new = _were is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : now.Where(key => !_were.Contains(key)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys are compared without regard to case, the same way as _new.
        _were = now;
    }

    /// <summary>Forgets what <see cref="Note"/> took down, for the page not built for some time.</summary>
    public void Forget()
    {
        _were = null;
        _new.Clear();
    }

    /// <summary>Whether any of the keys is new since the last build.</summary>
    private bool IsNew(string[] keys) => keys.Any(_new.Contains);

    /// <summary>
    /// The control as is, when what it stands for is new — faded from nothing, once on screen.
    /// </summary>
    /// <remarks>
    /// The fade waits for the control to be attached, or what is there for it then is not on
    /// screen: <see cref="Visual.Opacity"/> is what is shown, whatever the transition is toward.
    /// The mark is taken once — it applies to the control, not the page, and a later page
    /// would not have had it.
    /// </remarks>
    public T Mark<T>(T control, params string[] keys) where T : Control
    {
        // A control that is not new is returned untouched, with no handler attached.
        if (!IsNew(keys)) return control;

        void Attached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // The handler unhooks itself first, so moving the control elsewhere in the tree does
            // not fade it again.
            control.AttachedToVisualTree -= Attached;
            // Keys are cleared only once the control is on screen. A rebuild before that still
            // fades the entry; after it, the entry never fades again.
            _new.ExceptWith(keys);
            Motion.Arrive(control, 0, default, Fade);
        }

        control.AttachedToVisualTree += Attached;
        return control;
    }

    /// <summary>
    /// Brings <paramref name="control"/> to being now fading in — for a control created after
    /// the page was built, the page's own marks having gone with the build that followed the
    /// last arrival.
    /// </summary>
    /// <remarks>
    /// For a control already in the tree the fade runs at once; for one not yet attached, when
    /// it is.
    /// </remarks>
    public static void Now(Control control)
    {
        // A control with a TopLevel is already attached, so AttachedToVisualTree would not fire
        // for it; the fade has to start now.
        if (TopLevel.GetTopLevel(control) is not null)
            Motion.Arrive(control, 0, default, Fade);
        else
        {
            void Attached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                control.AttachedToVisualTree -= Attached;
                Motion.Arrive(control, 0, default, Fade);
            }

            control.AttachedToVisualTree += Attached;
        }
    }
}
