using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garmeza.Gui.Settings;

/// <summary>
/// What one game records as, the settings a rule holds above the defaults: one entry in [games]
/// and its own keys under it.
/// </summary>
public sealed class GameOwnSettings
{
    public TargetKind Kind { get; set; } = TargetKind.ExecutablePath;

    /// <summary>The key for a program or a window, or the folder when <see cref="ByFolder"/>.</summary>
    public string Value { get; set; } = "";

    /// <summary>Whether the entry is keyed on a folder.</summary>
    public bool ByFolder { get; set; }

    /// <summary>The monitor number a desktop source names when it has no device name.</summary>
    public uint MonitorIndex { get; set; }

    /// <summary>The monitor a source named by device name records.</summary>
    public string MonitorText { get; set; } = "";

    /// <summary>The folder of a rule that is not keyed on one.</summary>
    public string Folder { get; set; } = "";

    public bool RecordSession { get; set; }

    /// <summary>Whether this rule takes screenshots only.</summary>
    public bool ScreenshotsOnly { get; set; }

    public Dictionary<string, string> Overrides { get; } =
        new(StringComparer.Ordinal);

    /// <summary>The folder this entry names: its key when the row is keyed on one, else <see cref="Folder"/>.</summary>
    public string RulesFolder => ByFolder ? Value : Folder;

    public GameOwnSettings Copy()
    {
        GameOwnSettings copy = new()
        {
            Kind = Kind,
            ByFolder = ByFolder,
            Value = Value,
            MonitorIndex = MonitorIndex,
            MonitorText = MonitorText,
            Folder = Folder,
            RecordSession = RecordSession,
            ScreenshotsOnly = ScreenshotsOnly
        };
        foreach ((string key, string value) in Overrides)
        {
            copy.Overrides[key] = value;
        }
        return copy;
    }

    /// <summary>True when the settings hold anything beyond the key.</summary>
    public bool HasAny => Overrides.Count > 0 || RecordSession || ScreenshotsOnly;

    /// <summary>True when both rules match on the same things and say the same things.</summary>
    public bool SameAs(GameOwnSettings other) =>
        SameKey(other) && Folder == other.Folder
        && RecordSession == other.RecordSession && ScreenshotsOnly == other.ScreenshotsOnly
        && Overrides.Count == other.Overrides.Count
        && Overrides.All(pair => other.Overrides.TryGetValue(pair.Key, out string? value) && value == pair.Value);

    /// <summary>
    /// True when both go by the same key.
    /// </summary>
    public bool SameKey(GameOwnSettings other)
    {
        if (ByFolder != other.ByFolder) return false;
        // A folder key matches a folder key regardless of case, whatever the Kind.
        if (ByFolder) return string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);
        if (Kind != other.Kind) return false;
        return Kind switch
        {
            TargetKind.ExecutablePath => SamePath(Value, other.Value),
            TargetKind.Desktop => MonitorIndex == other.MonitorIndex
                && string.Equals(MonitorText, other.MonitorText, StringComparison.OrdinalIgnoreCase),
            _ => string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>True when the entry names the rule these settings belong to.</summary>
    public bool NamedBy(GameListEntry entry)
    {
        // A folder-keyed setting never names a list rule, and Any-game is never named either: it
        // has no value of its own to key on.
        if (ByFolder || Kind != entry.Kind) return false;
        return entry.Kind switch
        {
            TargetKind.ExecutablePath => SamePath(Value, entry.Value),
            TargetKind.WindowSubstring or TargetKind.WindowExact =>
                string.Equals(Value, entry.Value, StringComparison.OrdinalIgnoreCase),
            TargetKind.Desktop => MonitorIndex == entry.MonitorIndex
                && string.Equals(MonitorText, entry.MonitorText, StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>The left side of the entry's line, spelled the way the daemon reads it.</summary>
    public string KeyLine() => ByFolder ? $"folder:{Value}" : Kind switch
    {
        TargetKind.ExecutablePath => $"path:\"{Value}\"",
        TargetKind.WindowExact => $"exact:{Value}",
        TargetKind.Desktop => MonitorText.Length > 0 ? $"desktop:{MonitorText}"
            : MonitorIndex == 0 ? "desktop" : $"desktop:{MonitorIndex.ToString(CultureInfo.InvariantCulture)}",
        _ => $"window:{Value}",
    };

    /// <summary>The settings a rule has as its own, before the defaults under them.</summary>
    public static GameOwnSettings For(GameListEntry entry, string folder) => new()
    {
        Kind = entry.Kind,
        Value = entry.Value,
        MonitorIndex = entry.MonitorIndex,
        MonitorText = entry.MonitorText,
        Folder = folder,
    };

    /// <summary>
    /// Forward and back slashes count as the same separator, so "C:/g/x.exe" and "C:\G\x.exe" are
    /// the same path.
    /// </summary>
    internal static bool SamePath(string a, string b) =>
        string.Equals(a.Replace('/', '\\'), b.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);
}
