using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmeza.Gui.Settings;

/// <summary>
/// The overlays.order setting: which overlay card is stacked over which.
/// </summary>
public static class OverlayOrder
{
    public static IReadOnlyList<string> Default { get; } = new[] { "captions", "input_overlay", "webcam" };

    public static IReadOnlyList<string> Of(string value)
    {
        var named = new List<string>();
        foreach (string word in (value ?? "").Split(','))
        {
            var key = word.Trim().ToLowerInvariant();
            // Unknown names and repeats are dropped, so "Webcam, webcam, foo" becomes just webcam.
            if (Default.Contains(key) && !named.Contains(key))
                named.Add(key);
        }
        // A reading that names nothing known falls back to the whole default.
        if (named.Count == 0)
            return Default;
        // A pick that left a card out still works, it gets the place it had
        // in the default rather than moving up the stack and under the rest.
        foreach (string missing in Default.Where(name => !named.Contains(name)).ToList())
            if (missing == "captions")
                named.Insert(0, missing);
            else
                named.Insert(Math.Min(Default.IndexOf(missing), named.Count), missing);
        return named;
    }

    /// <summary>
    /// Comma separated, the way the setting stores it.
    /// </summary>
    public static string Word(IEnumerable<string> order) => string.Join(",", order);

    /// <summary>
    /// The order before with only the shown cards placed, each held back
    /// card keeping its place: the shown cards fill the places of shown
    /// cards in the order they are given.
    /// </summary>
    public static IReadOnlyList<string> Keeping(
        IReadOnlyList<string> before, IEnumerable<string> shown)
    {
        var now = shown.ToList();
        int held = 0;
        var order = new List<string>();
        // Each place of a shown card is filled with the next shown name. With before
        // captions,input_overlay,webcam and shown webcam,captions, the result is
        // webcam,input_overlay,captions.
        foreach (string name in before)
            if (!now.Contains(name))
                order.Add(name);
            else if (held < now.Count)
                order.Add(now[held++]);
        return order;
    }

    public static IReadOnlyList<string> Of(SettingsModel model)
    {
        var order = Of(model.Value("overlays.order"));
        // Anything but the word true, in any case, counts as captions off.
        if (!model.Value("captions.enabled").Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            // Captions switched off take no place here; Cards still holds
            // the stored one.
            return order.Where(name => name != "captions").ToList();
        }
        return order;
    }

    /// <summary>
    /// Every saved place, captions included, whether or not captions are on.
    /// </summary>
    public static IReadOnlyList<string> Cards(SettingsModel model) =>
        Of(model.Value("overlays.order"));

    /// <summary>
    /// Whether the webcam is drawn above at least one other card, a card
    /// named earlier sitting above those named after it.
    /// </summary>
    public static bool WebcamOnTop(IReadOnlyList<string> order) =>
        order.IndexOf("webcam") is int at && at >= 0 && at < order.Count - 1;

    public static bool WebcamOnTop(SettingsModel model) =>
        model != null && WebcamOnTop(Of(model));

    /// <summary>
    /// Whether webcam is above input_overlay. A missing input_overlay card
    /// counts as below the webcam.
    /// </summary>
    public static bool WebcamOverKeys(SettingsModel model) =>
        model != null && Height(Of(model), "webcam") > Height(Of(model), "input_overlay");

    /// <summary>
    /// Zero for the last card, higher for each one named before it, and -1
    /// for a card that is not in the order.
    /// </summary>
    public static int Height(IReadOnlyList<string> order, string name)
    {
        int at = order.IndexOf(name);
        // With three cards the first has height 2 and the last 0.
        return at < 0 ? -1 : order.Count - 1 - at;
    }

    /// <summary>
    /// Whether captions is below the webcam card.
    /// </summary>
    public static bool CaptionsUnderWebcam(IReadOnlyList<string> order)
    {
        int captions = order.IndexOf("captions");
        if (captions < 0)
            return false;
        int webcam = order.IndexOf("webcam");
        return webcam >= 0 && webcam < captions;
    }

    /// <summary>
    /// Whether the overlay is asked to show on a page of this shape. A reading
    /// outside the two words shows on both, which is what an overlay does
    /// when it has never been told otherwise.
    /// </summary>
    public static bool ShownOn(SettingsModel model, string name, bool portrait)
    {
        // A null model yields null, which falls to the default arm and shows the overlay on both
        // shapes.
        return model?.Value(name + ".shown_on").Trim().ToLowerInvariant() switch
        {
            "landscape" => !portrait,
            "portrait" => portrait,
            _ => true
        };
    }

    /// <summary>
    /// Whether placing the overlays per game has been switched off. Only an
    /// explicit false reading counts.
    /// </summary>
    public static bool GamePlacesSwitchedOff(SettingsModel model) =>
        model?.Value("overlays.place_per_game")
            .Equals("false", StringComparison.OrdinalIgnoreCase) == true;

    private static int IndexOf(this IReadOnlyList<string> order, string name)
    {
        for (int at = 0; at < order.Count; at++)
        {
            if (order[at] == name)
                return at;
        }
        return -1;
    }
}
