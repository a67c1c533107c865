using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Asks whether an import should take the file's storage folders and delete rules. The differences are grouped
/// by kind of file, then by game for each game's own saved settings, and then by the network folders they reach.
/// </summary>
public sealed class ImportStorageCard : ModalCard
{
    /// <summary>
    /// Cancel comes first so a card closed without a choice reads as cancelled.
    /// </summary>
    public enum Choice { Cancel, KeepMine, UseFile }
    public Choice Result { get; private set; }

    public ImportStorageCard(IReadOnlyList<string> changes, IReadOnlyList<string> network,
        IReadOnlyList<(string Game, IReadOnlyList<string> Changes)>? games = null)
    {
        Width = 520;
        var list = new StackPanel { Spacing = 2 };

        // One section per kind, worded as the Storage pages word it ("File name: …", "Save to: …").
        foreach (var kind in FileKinds.All)
        {
            // Entries are "kind|what|value", split at most three ways so a value holding "|" stays
            // whole; entries with fewer fields or another kind's prefix are left out of this
            // section.
            var lines = changes.Select(c => c.Split('|', 3))
                .Where(p => p.Length == 3 && p[0] == FileKinds.Prefix(kind)).Select(p => Line(kind, p[1], p[2]))
                .Where(line => line.Length > 0).ToList();
            // A kind with no readable line gets no heading at all.
            if (lines.Count > 0) Section(list, Language.Of(FileKinds.Title(kind)), lines);
        }

        // The saved settings, one section per game, headed by the game's name.
        foreach (var (game, cards) in games ?? System.Array.Empty<(string, IReadOnlyList<string>)>())
        {
            // Each game's entries carry a kind name in the first field, and Named's result is
            // taken with "!", so a name it cannot resolve throws here rather than being skipped.
            var lines = cards.Select(c => c.Split('|', 3)).Where(p => p.Length == 3)
                .Select(p => Line(FileKinds.Named(p[0])!.Value, p[1], p[2]))
                .Where(line => line.Length > 0).ToList();
            if (lines.Count > 0) Section(list, game, lines);
        }

        // Network folders the file's settings reach.
        if (network.Count > 0) Section(list, Language.Of("Network folders in the Library"), network);

        var cancel = Quiet(Language.Of("Cancel"), true);
        // Cancel leaves Result at its default, Choice.Cancel, since no other value is set on this
        // path.
        cancel.Click += (_, _) => Cancel();
        var fileRules = Quiet(Language.Of("Use the file's"), false);
        fileRules.Click += (_, _) => { Result = Choice.UseFile; Close(); };
        var keepRules = Primary(Language.Of("Keep mine"), true);
        keepRules.Click += (_, _) => { Result = Choice.KeepMine; Close(); };

        // The question is whether to take the file's folders and rules, not whether to import: the rest is
        // imported whichever way this goes.
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(new TextBlock
        {
            Text = Language.Of("This file saves files somewhere else, or deletes more of them, than this PC does. Keep mine imports everything else."),
            TextWrapping = TextWrapping.Wrap, Opacity = 0.85
        });
        body.Children.Add(list);
        // Keep mine is passed as the default button, so the choice that takes nothing of the
        // file's storage rules is the one the card leans to.
        Build(Language.Of("Use this file's folders and delete rules?"), body, keepRules, null, cancel, fileRules, keepRules);
    }

    // The label and value as the card says them: folders by their job (File name, Save to), and the size limits
    // stored in megabytes shown in gigabytes. A value that does not parse gives no line.
    static string Line(FileKind kind, string what, string value)
    {
        var noun = FileKinds.Nouns(kind);
        return what switch
        {
            "folder" => Language.Of("Save to") + ": " + value,
            "name" => Language.Of("File name") + ": " + value,
            "size" when long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mb)
                => Language.Of("Delete " + noun + " when storage reaches") + " " + FileSizes.Said((mb / 1024d).ToString("0.#", CultureInfo.CurrentCulture), FileSizes.Unit.GB),
            // The one cap shared by every kind, worded as the Settings page words it.
            "shared" when long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var shared)
                => Language.Of("Delete replays and recordings when storage reaches") + " " + FileSizes.Said((shared / 1024d).ToString("0.#", CultureInfo.CurrentCulture), FileSizes.Unit.GB),
            "age" when long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days)
                => Language.Of("Delete " + noun + " older than") + " " + days.ToString(CultureInfo.CurrentCulture) + " " + SettingRow.UnitSaid("days", days),
            "permanent" => Language.Of("Delete permanently"),
            "favorites" => Language.Of("Delete favorites"),
            _ => ""
        };
    }

    static void Section(StackPanel list, string heading, IEnumerable<string> lines)
    {
        // Every heading after the first gets 8 of space above it to set the sections apart.
        list.Children.Add(new TextBlock
        {
            Text = heading, FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, list.Children.Count > 0 ? 8 : 0, 0, 2)
        });
        foreach (var line in lines)
            list.Children.Add(new TextBlock
            {
                Text = line, TextWrapping = TextWrapping.Wrap, Opacity = 0.85,
                Margin = new Thickness(12, 0, 0, 0)
            });
    }
}
