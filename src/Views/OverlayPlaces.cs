using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Garmeza.Gui.Views;

/// <summary>
/// Overlay placements remembered per game folder, newest first. The game folder is the
/// clip folder's first component under the library root. One line holds the pairs
/// <c>game:left,bottom[,pitch]</c>, joined with <c>|</c>; a pair that does not parse is dropped.
/// </summary>
public sealed class OverlayPlaces {
  private readonly List<(string Game, Place At)> _kept = new();

  public IEnumerable<string> Games => _kept.Select(one => one.Game);

  public static OverlayPlaces Parse(string text) {
    var parsed = new OverlayPlaces();
    // Pairs are newest first, so when a game repeats, the first pair kept wins and later ones are
    // dropped; at most 64 pairs are read.
    foreach (var item in (text ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries)) {
      // The last colon splits the game from the numbers, and a missing colon or an empty game
      // skips the pair.
      var split = item.LastIndexOf(':');
      var game = split > 0 ? item[..split].Trim() : "";
      if (game.Length == 0 || parsed._kept.Count >= 64)
        continue;
      var numbers = item[(split + 1)..].Split(',')
        .Select(part => double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var one) && double.IsFinite(one) ? one : double.NaN)
        .ToArray();
      if (numbers.Length is < 2 or > 3 || numbers.Any(double.IsNaN) || parsed._kept.Any(one => string.Equals(one.Game, game, StringComparison.OrdinalIgnoreCase)))
        continue;
      parsed._kept.Add((game, new Place(numbers[0], numbers[1], numbers.Length == 3 ? numbers[2] : null)));
    }
    return parsed;
  }

  /// <summary>
  /// Numbers are written with at most four decimals in invariant culture, so 0.123456 is stored as
  /// 0.1235 and reads back on any locale.
  /// </summary>
  public override string ToString() => string.Join("|", _kept.Select(one =>
    one.Game + ":" + string.Join(",", new[] { one.At.Left, one.At.Bottom }.Concat(one.At.Pitch is { } pitch ? new[] { pitch } : []).Select(value => value.ToString("0.####", CultureInfo.InvariantCulture)))));

  /// <summary>The place for a game's folder, clamped to the playable band; null for a game never arranged.</summary>
  public Place? For(string game) {
    if (string.IsNullOrWhiteSpace(game))
      return null;
    foreach (var (found, place) in _kept) {
      // Stored values are kept as given; only the returned copy is clamped, with pitch held
      // between 0.005 and 0.25.
      if (string.Equals(found, game.Trim(), StringComparison.OrdinalIgnoreCase))
        return new Place(Math.Clamp(place.Left, 0, 1), Math.Clamp(place.Bottom, 0, 1), place.Pitch is { } pitch ? Math.Clamp(pitch, 0.005, 0.25) : null);
    }
    return null;
  }

  /// <summary>Forget a game's place — returns whether one was held.</summary>
  public bool Forget(string game) => !string.IsNullOrWhiteSpace(game) && _kept.RemoveAll(one => string.Equals(one.Game, game.Trim(), StringComparison.OrdinalIgnoreCase)) > 0;

  /// <summary>Remember a game's place; the newest 64 games are kept.</summary>
  public void Remember(string game, Place place) {
    game = game.Trim();
    // A game holding '|' or ':' would break the stored line, and a value that is not finite would
    // not parse back, so either is ignored.
    if (game.Length == 0 || game.Contains('|') || game.Contains(':') || !double.IsFinite(place.Left) || !double.IsFinite(place.Bottom) || place.Pitch is { } pitch && !double.IsFinite(pitch))
      return;
    _kept.RemoveAll(one => string.Equals(one.Game, game, StringComparison.OrdinalIgnoreCase));
    // Inserting at the front keeps newest first, and the trim below drops the oldest.
    _kept.Insert(0, (game, place));
    while (_kept.Count > 64)
      _kept.RemoveAt(_kept.Count - 1);
  }

  /// <summary>
  /// Where a clip belongs: the first component of its folder under the root that holds it
  /// shallowest. Empty when no root claims it.
  /// </summary>
  public static string GameOf(string clip, IEnumerable<string> roots) {
    string folder;
    try {
      folder = Path.GetDirectoryName(Path.GetFullPath(clip)) ?? "";
    } catch (Exception) {
      return "";
    }
    string? one = null;
    var depth = int.MaxValue;
    foreach (var root in roots.Where(root => !string.IsNullOrWhiteSpace(root))) {
      try {
        // A clip outside the root gives a path starting with ".." or a rooted path on another
        // drive; both are skipped.
        var relative = Path.GetRelativePath(Path.GetFullPath(root), folder);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
          continue;
        // A clip directly in the root has no parts and belongs to the empty game.
        string[] parts = relative == "." ? [] : relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Strict less-than keeps the first root listed when two roots give the same depth.
        if (parts.Length < depth) {
          depth = parts.Length;
          one = parts.Length == 0 ? "" : parts[0];
        }
      } catch (Exception) {
        continue;
      }
    }
    return one ?? "";
  }

  public readonly record struct Place(double Left, double Bottom, double? Pitch = null);
}
