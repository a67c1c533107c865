using System;
using System.Collections.Generic;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Which listed camera a stored webcam setting means.</summary>
public static class WebcamPick
{
    /// <summary>
    /// No stored camera means the first one listed. A stored camera is found by its id; one that is
    /// not plugged in gives -1, so the picker says "Not found" instead of choosing another camera.
    /// </summary>
    public static int Index(IReadOnlyList<AudioInput> cameras, string id)
    {
        if (id.Length == 0)
            return cameras.Count > 0 ? 0 : -1;
        for (var at = 0; at < cameras.Count; at++)
            if (string.Equals(cameras[at].Id, id, StringComparison.Ordinal))
                return at;
        return -1;
    }
}
