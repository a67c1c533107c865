using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Garmeza.Gui.Services;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

// What the Share menu offers: one row per place a video can go, plus a custom one.
// A row is off when there is no encoder, or when the file is too long or too small
// for that place.
public sealed class ShareRows
{
    private readonly Func<ClipFacts?> _clip;
    private readonly MenuItem _custom;

    public ShareRows(Func<ClipFacts?> clip, Action<string> share, Action<string, int>? trim = null)
    {
        _clip = clip;
        foreach (var place in ExportCard.Places)
        {
            var row = new MenuItem { Header = place.Name,
                                     Icon = ExportCard.Logo(place.Mark, place.MarkSize * 0.8) };
            Aside(row, block => block.Text = Said(place));
            _places.Add((row, place.Name, place.MaxSeconds));
            _details.Add((row, place));
        }
        _custom = new MenuItem { Header = Language.Of("Custom"), Icon = Icons.Ink("\uECFA", 14) };
        Aside(_custom, block => block.Text = ExportCard.OwnSettings);
        // The custom row has no place, no name and no length limit.
        _places.Add((_custom, null, 0));
        _trim = trim;
        foreach (var (row, name, maxSeconds) in _places)
        {
            row.Click += (_, _) =>
            {
                // A row that is on shares; one that is off only for its length gets trimmed
                if (!row.Classes.Contains("off"))
                {
                    share(name);
                    return;
                }
                // Only rows marked trimmable by the last Decide trim; any other row that is off
                // does nothing.
                if (_trim is { } trimming && name is not null && _trimmable.Contains(row))
                    trimming(name, maxSeconds);
            };
        }
    }

    public IReadOnlyList<MenuItem> Rows => _places.Select(place => place.Item1).ToList();

    // What the row says beside its name: the place's own settings
    private string Said(ExportCard.Place place) => string.Join(" · ", ExportCard.Facts(place, _clip()));

    /// <summary>
    /// Rewrites every row's detail text and on-off state; call it again whenever the clip, the
    /// encoder or the file changes.
    /// </summary>
    public void Decide(bool canEncode, bool hasFile)
    {
        _custom.Header = Language.Of("Custom");
        // The detail column already exists once the template has been applied, so the text is set
        // directly as well as on each reapply.
        foreach (var block in KeyColumn(_custom)) block.Text = ExportCard.OwnSettings;
        var clip = _clip();
        // With no clip the length counts as zero seconds.
        var seconds = clip?.Seconds ?? 0;
        foreach (var (row, place) in _details)
            foreach (var block in KeyColumn(row)) block.Text = Said(place);
        foreach (var (row, name, maxSeconds) in _places)
        {
            var tooLong = ExportCard.TooLong(seconds, maxSeconds);
            // The custom row has a null name, so no place matches it and it is never too small.
            var place = ExportCard.Places.FirstOrDefault(one => one.Name == name);
            var tooSmall = place is not null && ExportCard.TooSmall(place, clip);
            // Every row is off when nothing can encode; a missing file leaves length and size
            // unchecked, so rows stay on.
            var off = !canEncode || (hasFile && (tooLong || tooSmall));
            row.Classes.Set("off", off);
            // Off only because of its length is the row's own to fix, by trimming
            var trimmable = off && canEncode && tooLong && !tooSmall && _trim is not null;
            if (trimmable) _trimmable.Add(row);
            else _trimmable.Remove(row);
            // A row that is off and cannot be trimmed keeps the menu open on click, so the click
            // goes nowhere and the tooltip stays readable.
            row.StaysOpenOnClick = off && !trimmable;
            // Say why a row is off on its hover
            ToolTip.SetTip(row, !off ? null
                                : !canEncode ? HardwareLimits.NoEncoder
                                : tooLong ? ExportCard.WhyTooLong(row.Header as string ?? "", maxSeconds, seconds)
                                          : ExportCard.WhyTooSmall(place!.Bytes));
        }
    }

    // The text blocks of the row's shortcut column, which carry the row's details
    public static IEnumerable<TextBlock> KeyColumn(MenuItem row)
    {
        // Only blocks whose name holds "Gesture" belong to the shortcut column; the header's
        // blocks are left alone.
        return row.GetVisualDescendants().OfType<TextBlock>()
            .Where(block => (block.Name?.Contains("Gesture",
                StringComparison.Ordinal)) ?? false);
    }

    // Fills the row's shortcut column each time its template is applied, and shows it
    public static void Aside(MenuItem row, Action<TextBlock> dress)
    {
        row.TemplateApplied += (_, _) =>
        {
            // The shortcut column stays hidden unless shown here, because these rows have no
            // gesture of their own.
            foreach (var block in KeyColumn(row)) { dress(block); block.IsVisible = true; }
        };
    }

    private readonly List<(MenuItem, string?, int)> _places = new();              // In panel order
    private readonly List<(MenuItem, ExportCard.Place)> _details = new();        // One per place
    private readonly HashSet<MenuItem> _trimmable = new();                        // Short enough to make one
    private readonly Action<string, int>? _trim;
}

// A page whose sides can be shaded, and where a rule parts it, if anywhere
internal interface IShadesItsSides
{
    (Control, Control, Control)? Shading { get; }

    public (Control, Control)? Parted => null;
}

// Strips of rail colour over the sides of a panel, fading in as they widen, and a
// rule where the panel is parted
public sealed class ShadedSides : Control
{
    private const double RetireAt = 24;

    public (double left, double right, double top, double bottom)? Placed { get; private set; }

    public double? PartedAt { get; private set; }

    // Where the rule through the window stands, if anywhere
    public void Part(double? at)
    {
        // Changes under a hundredth of a pixel count as the same, so no redraw follows; null only
        // equals null.
        if (at is { } value ? PartedAt is { } was && Math.Abs(was - value) < 0.01 : PartedAt is null) return;
        PartedAt = at;
        InvalidateVisual();
    }

    public ShadedSides()
    {
        // The shading is drawn over the panel without ever taking the pointer from it.
        IsHitTestVisible = false;
        // The colours come from the theme, so a theme change must redraw.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    // Where the sides are; nothing placed is no side to shade
    public void Place((double left, double right, double top, double bottom)? placed)
    {
        // Redraws only when a side has moved a hundredth of a pixel or more, or placement has come
        // or gone.
        if (Same(Placed, placed)) return;
        Placed = placed;
        InvalidateVisual();
    }

    private static bool Same((double left, double right, double top, double bottom)? one,
                             (double left, double right, double top, double bottom)? other)
        => one is { } left && other is { } right
               ? Math.Abs(left.left - right.left) < 0.01 && Math.Abs(left.right - right.right) < 0.01
                 && Math.Abs(left.top - right.top) < 0.01 && Math.Abs(left.bottom - right.bottom) < 0.01
               : one is null && other is null;

    // How much each side shows right now, from zero to one
    public (double horizontal, double vertical) Shown
    {
        get
        {
            if (Placed is not { } placed) return (0, 0);
            // A side fades in across its first 24 units of width: 12 wide shows at 0.5, and 30
            // wide is fully shown.
            return (Math.Clamp((placed.right - placed.left) / RetireAt, 0d, 1d),
                    Math.Clamp((placed.bottom - placed.top) / RetireAt, 0d, 1d));
        }
    }

    public override void Render(DrawingContext context)
    {
        if (Bounds.Height <= 0) return;
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // At a scale of 1.5, 10.3 becomes 15.45, rounds to 15, then 10: a whole device pixel.
        double Snap(double v) => Math.Round(v * scale) / scale;

        // One strip and the rule beside it, only while it shows at all
        void Side(double shown, Rect room, Rect line)
        {
            if (shown <= 0) return;
            using var _ = context.PushOpacity(shown);
            context.FillRectangle(Palette.Rail, room);
            context.FillRectangle(Palette.Line, line);
        }

        // The rule where the panel is parted, from top to bottom
        if (PartedAt is { } at) context.FillRectangle(Palette.Line,
            new Rect(Snap(at), 0, 1 / scale, Bounds.Height));
        if (Placed is not { } side) return;

        // Snapped to whole pixels, so a fraction between two pixels coats neither
        var left = Snap(side.left);
        var right = Snap(side.right);
        var top = Snap(side.top);
        var bottom = Snap(side.bottom);
        // The rule is one device pixel wide at any scaling.
        var rule = 1 / scale;
        var (horizontal, vertical) = Shown;
        Side(horizontal, new Rect(left, 0, Math.Max(0, right - left), Bounds.Height), new Rect(right, 0, rule, Bounds.Height));
        // The vertical strip's rule stands just before its start, outside the strip, where the
        // horizontal one's stands after its end.
        Side(vertical, new Rect(top, 0, Math.Max(0, bottom - top), Bounds.Height), new Rect(top - rule, 0, rule, Bounds.Height));
    }
}

public partial class SettingsView
{
    // The settings a page offers here: the Stream Deck ones only with a deck, its look and
    // editor page only where the deck's keys are, and the Steam screenshot row only where it applies
    private IEnumerable<SettingDescriptor> Offered(IEnumerable<SettingDescriptor> settings)
    {
        foreach (var setting in settings)
        {
            if (setting.Heading == "Stream Deck")
            {
                if (Deck == default) continue;
                if ((setting.Key == "deck_look" || setting.Key == "deck_editor_page") && !DeckKeysHere) continue;
            }
            if (!SteamScreenshotRowHere && setting.DottedKey == "service.save_on_steam_screenshot") continue;
            yield return setting;
        }
    }

    // While something is being asked the view takes no input; nested asks are counted
    private async Task<T> Asking<T>(Func<Task<T>> ask)
    {
        _asking++;
        // Only the outermost ask turns input off, and only its end turns input back on.
        if (_asking == 1) IsHitTestVisible = false;
        try { return await ask(); }
        finally
        {
            // Runs even when the ask throws, so input is never left blocked.
            if (--_asking == 0) IsHitTestVisible = true;
        }
    }

    private async Task CaughtUp(SettingsModel shipped, SettingCategory category)
    {
        // Collected first, because the desktop check below awaits for each one.
        var held = new List<(string, string[])>();
        foreach (var surface in category.Surfaces)
            if (Fields.NodeIn(shipped.DesktopJson, surface) is System.Text.Json.Nodes.JsonObject one
                && one["hotkeys"] is System.Text.Json.Nodes.JsonObject keys)
                foreach (var pair in keys)
                    if ((string?)pair.Value is { } chord)
                        held.Add((pair.Key, Garmeza.Hotkeys.Accelerators.NamesOf(chord)));
        foreach (var (who, want) in held)
        {
            // A chord the desktop does not hold here is skipped.
            if (await DesktopKeysHere(who, string.Join(",", want)) is null) continue;
            // Only a hotkey set open for editing takes the held chord.
            if (DesktopKeys is { } kept && kept.Edit)
                DesktopKeys = kept.WithHeld(who, want);
        }
    }

    // What the last update check found, then when it was made
    public IEnumerable<string> Updates
    {
        get
        {
            // With no version from the check, the app's own version is shown.
            var from = _updates.Version.Length > 0 ? _updates.Version : AppVersion.Current;
            switch (_updates.State)
            {
                case "available":
                    yield return string.Format(CultureInfo.CurrentCulture,
                        Language.Of("GARMEZA {0} is available. You have {1}."), _updates.Latest, from);
                    break;
                case "uptodate": yield return string.Format(CultureInfo.CurrentCulture, Language.Of("GARMEZA {0} is the latest version."), from); break;
                case "failed": yield return Language.Of("Could not check for updates."); break;
                case "checking":
                    yield return Language.Of("Checking for updates") + new string('.', _dots);
                    // While checking, no last-checked line follows.
                    yield break;
                default: yield return string.Format(CultureInfo.CurrentCulture, Language.Of("You have GARMEZA {0}. Nothing has been checked yet this session."), from); break;
            }
            // Zero means no check has ever been recorded.
            if (_updates.LastCheck > 0)
                 yield return string.Format(CultureInfo.CurrentCulture, Language.Of("Last checked {0}"), Language.Day(DateTimeOffset.FromUnixTimeSeconds(_updates.LastCheck).ToLocalTime().DateTime, true, false, true));
        }
    }
}
