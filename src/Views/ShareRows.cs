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
