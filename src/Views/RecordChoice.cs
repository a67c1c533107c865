using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The choice of how a game is recorded, as offered for a target on the game list.</summary>
public static class RecordChoice
{
	public static string Name(RecordWay way) => Language.Of(way switch
	{
		RecordWay.DontRecord => "Exclude",
		RecordWay.ScreenshotsOnly => "Screenshots only",
		RecordWay.Replays => "Replays only",
		RecordWay.Matches => "Every match",
		RecordWay.NotRecorded => "Not recorded",
		_ => "Every session",
	});

	/// <summary>What the combo shows, kept apart so it can be tested: a current way that is not offered is shown too,
	/// first when it is "Not recorded" and last otherwise.</summary>
	public static List<RecordWay> Shown(IReadOnlyList<RecordWay> offered, RecordWay now) =>
		offered.Contains(now) ? [.. offered]
		: now == RecordWay.NotRecorded ? [RecordWay.NotRecorded, .. offered] : [.. offered, now];

	/// <summary>As wide as its longest choice, however long a language's words are.</summary>
	public static double Fitted()
	{
		double width = 0;
		foreach (RecordWay way in Enum.GetValues<RecordWay>())
		{
			// Measured in the default font at size 14, to match the box's text.
			var size = new Avalonia.Media.FormattedText(Name(way), System.Globalization.CultureInfo.CurrentCulture,
				Avalonia.Media.FlowDirection.LeftToRight, new Avalonia.Media.Typeface(Avalonia.Media.FontFamily.Default), 14, Avalonia.Media.Brushes.Black);
			width = Math.Max(width, size.Width);
		}
		// Adds fixed room beside the longest text; for a 100 wide name, 100 + 12 + 32 + 8 gives
		// 152.
		return Math.Ceiling(width + 12 + 32 + 8);
	}

	/// <summary>The row a choice was put up for, while it is still among the entries; without one, whichever entry
	/// matches.</summary>
	static GameListEntry? Row(GameListModel list, string game, string program, GameListEntry? listed) =>
		listed is not null ? list.Entries.Contains(listed) ? listed : null : list.EntryFor(game, program);
	/// <summary>As <see cref="Row"/>, for a row of the exclusions.</summary>
	static GameListEntry? Exclusion(GameListModel list, string game, string program, GameListEntry? listed) =>
		listed is not null ? list.Exclusions.Contains(listed) ? listed : null : list.ExclusionFor(game, program);

	/// <summary>What the choice may be, of a target: none for Monitor.</summary>
	public static IReadOnlyList<RecordWay> Offered(GameListModel list, SettingsModel? settings, string game, string program,
		GameListEntry? listed = null)
	{
		if (game == "Monitor")
			return [];
		var ways = new List<RecordWay>();
		// Excluding needs something to exclude: a program or a row.
		if (program is not null || listed is not null || list.EntryFor(game, program) is not null || list.ExclusionFor(game, program) is not null)
			ways.Add(RecordWay.DontRecord);
		ways.Add(RecordWay.ScreenshotsOnly);
		ways.Add(RecordWay.Replays);
		// Matches only where the game's events are read.
		if (Matched(settings, game, program) is not null)
			ways.Add(RecordWay.Matches);
		ways.Add(RecordWay.Sessions);
		return ways;
	}

	static ReadableGame? Matched(SettingsModel? settings, string game, string program) =>
		settings is not null && GamePage.EventGame(game, program) is { } readable && GameEventCatalog.IsRead(settings, readable)
			? readable : null;

	/// <summary>The choice for a target as things stand.</summary>
	public static RecordWay Current(GameListModel list, SettingsModel? settings, string game, string program,
		GameListEntry? listed = null)
	{
		// The row the page is showing this choice for, while it is still on the list; otherwise whichever row matches.
		if (listed is not null && (list.Entries.Contains(listed) || list.Exclusions.Contains(listed)))
			return listed.Enabled && list.Entries.Contains(listed) ? Remembered(list, settings, game, program, listed)
				: RecordWay.DontRecord;
		GameListEntry? entry = list.EntryFor(game, program);
		// Only with no row does the list's wider rule decide between excluded and not recorded;
		// otherwise the row's own state decides.
		if (entry is null)
			switch (list.RecordedHow(game, program))
			{
				case GameRecorded.Excluded: return RecordWay.DontRecord;
				case GameRecorded.Off: return RecordWay.NotRecorded;
			}
		return entry is null || entry.Enabled ? Remembered(list, settings, game, program, entry) : RecordWay.DontRecord;
	}

	/// <summary>The way a target's own settings and the Matches switch say it is recorded.</summary>
	public static RecordWay Remembered(GameListModel list, SettingsModel? settings, string game, string program, GameListEntry? listed = null)
	{
		// An exclusion still carries own settings, so Remembered can report how the game recorded
		// before it was excluded.
		GameListEntry? entry = listed ?? list.EntryFor(game, program) ?? list.ExclusionFor(game, program);
		GameOwnSettings? own = list.Games.Find(game, program, entry);
		if (own?.ScreenshotsOnly == true)
			return RecordWay.ScreenshotsOnly;
		if (own?.RecordSession == true)
			return RecordWay.Sessions;
		// Matches comes only where the game's events are read and its switch reads "true",
		// ignoring case; anything else falls back to Replays.
		return Matched(settings, game, program) is not null && settings!.Value(GameEventsList.MatchesKey(Matched(settings, game, program)!))
				.Equals("true", StringComparison.OrdinalIgnoreCase)
			? RecordWay.Matches : RecordWay.Replays;
	}

	/// <summary>Sets a target to a choice: its row and exclusions, its own settings, and the Matches switch in the
	/// settings file where its game's events are read.</summary>
	public static void Set(GameListModel list, SettingsModel? settings, string game, string program, RecordWay way,
		GameListEntry? listed = null)
	{
		if (way == RecordWay.NotRecorded)
			return; // not a pick a choice offers, so nothing to store
		GameListEntry? row = Row(list, game, program, listed);
		if (way == RecordWay.DontRecord)
		{
			// An exclusion is added unless an enabled one for the same target is already there.
			if ((row is not null
					? list.Exclusions.FirstOrDefault(rule => rule.Enabled && rule.Kind == row.Kind && string.Equals(rule.Value, row.Value, StringComparison.OrdinalIgnoreCase))
					: Exclusion(list, game, program, listed)) is null)
			{
				// Only a row naming the program's path is copied into an exclusion; any other row
				// kind falls back to excluding the program's path.
				if (row?.Kind is TargetKind.ExecutablePath)
					list.Exclusions.Add(new GameListEntry
					{
						Kind = row.Kind,
						Value = row.Value,
						MatchCase = row.MatchCase,
					});
				else if (program is not null)
					list.Exclusions.Add(new GameListEntry { Kind = TargetKind.ExecutablePath, Value = program });
			}
			// The entry itself is removed.
			if (row is not null)
				list.Entries.Remove(row);
			list.Touch();
			return;
		}
		// Recording removes the exclusions of the same target.
		var overruled = (listed is not null ? list.Exclusions.Where(rule => ReferenceEquals(rule, listed) || rule.Enabled && rule.Kind == listed.Kind && string.Equals(rule.Value, listed.Value, StringComparison.OrdinalIgnoreCase)) : list.Exclusions.Where(rule => rule.Enabled && GameListModel.Names(rule, game, program))).ToList();
		foreach (GameListEntry rule in overruled) list.Exclusions.Remove(rule);
		if (row is not null)
			row.Enabled = true;
		// Without a row, one is added above the rows for any game, taken from a removed exclusion or the program.
		else if (overruled.Count > 0 || list.RecordedHow(game, program) == GameRecorded.Off)
		{
			row = overruled.FirstOrDefault() is { } o
				? new GameListEntry { Kind = o.Kind, Value = o.Value, MatchCase = o.MatchCase }
				: program is not null ? new GameListEntry { Kind = TargetKind.ExecutablePath, Value = program } : null;
			if (row is not null)
				list.AddAboveAnyGame(row);
		}
		// The choice is stored on the game's own settings first, so Remembered finds it even when
		// no row exists.
		GameOwnSettings own = list.Games.For(game, program, row);
		own.RecordSession = way == RecordWay.Sessions;
		own.ScreenshotsOnly = way == RecordWay.ScreenshotsOnly;
		if (row is not null) row.RecordSession = own.RecordSession; // the row's own switch agrees
		list.Games.Keep(own);
		// The settings file's Matches switch is written to match, and only when it changes.
		if (Matched(settings, game, program) is { } ev)
		{
			string matchKey = GameEventsList.MatchesKey(ev), value = way == RecordWay.Matches ? "true" : "false";
			// Left unwritten when already equal, so choosing the same way does not rewrite the
			// settings file.
			if (!settings!.Value(matchKey).Equals(value, StringComparison.OrdinalIgnoreCase))
				settings.Set(matchKey, value);
		}
	}

	/// <summary>The target's whole choice in one box, or null where nothing can be chosen. <c>changed</c> runs after a
	/// choice is saved.</summary>
	public static ComboBox? Box(GameListModel list, SettingsModel settings, string game, string program, Action? changed = null, bool noEncoder = false,
		GameListEntry? listed = null)
	{
		if (Offered(list, settings, game, program, listed).Count == 0)
			return null;
		var box = new ComboBox { Width = Fitted(), VerticalAlignment = VerticalAlignment.Center };
		AutomationProperties.SetName(box, Language.Of("Record"));
		var shown = new List<RecordWay>();
		bool following = false;
		void Choices()
		{
			RecordWay now = Current(list, settings, game, program, listed);
			List<RecordWay> showing = Shown(Offered(list, settings, game, program, listed), now);
			// Left alone when already showing this, since resetting ItemsSource on every layout
			// pass would loop and flicker.
			if (showing.SequenceEqual(shown) && box.SelectedIndex == showing.IndexOf(now))
				return;
			// Marks the ItemsSource and index changes as the box's own, so SelectionChanged does
			// not take them for a pick.
			following = true;
			shown = showing;
			box.ItemsSource = showing.Select(Name).ToList();
			box.SelectedIndex = showing.IndexOf(now);
			following = false;
		}
		Choices();
		box.SelectionChanged += delegate
		{
			if (following || box.SelectedIndex < 0 || box.SelectedIndex >= shown.Count)
				return;
			RecordWay chosen = shown[box.SelectedIndex];
			// Picking what is already current stores nothing and skips the changed callback.
			if (chosen != Current(list, settings, game, program, listed))
			{
				Set(list, settings, game, program, chosen, listed);
				changed?.Invoke();
				// Brought into line with what the call above did.
				Choices();
			}
		};
		// Something else may change what the box should show, so it is brought into line whenever it is laid out,
		// except while its list is open.
		box.LayoutUpdated += delegate
		{
			// Refilling the items while the list is open would close it or move the highlighted
			// item under the pointer.
			if (!box.IsDropDownOpen)
				Choices();
		};
		if (noEncoder)
		{
			box.IsEnabled = false;
			ToolTip.SetTip(box, HardwareLimits.NoEncoder);
			ToolTip.SetShowOnDisabled(box, true);
		}
		return box;
	}
}
