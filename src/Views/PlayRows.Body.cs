using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using Brushes = Avalonia.Media.Brushes;

namespace Garmeza.Gui.Views;

/// <summary>The shapes of a play's rows: its matches, what lies between them, and its file tiles.</summary>
public static partial class PlayRows
{
	/// <summary>A play's body: its files as tiles when it holds no match, otherwise one row per entry - a match in full, anything between matches on one line.</summary>
	private static void Build(StackPanel body, PlayEntry run, IReadOnlyList<PlayEntry> inside, PlayHands hands, CancellationToken cancel, Func<PlayEntry, bool>? lets, bool touching = false)
	{
		// Entries the filter turns down are dropped before anything is laid out. A null filter
		// keeps every entry.
		List<PlayEntry> between = inside.Where(one => lets is null || lets(one)).ToList();
		// With no match to show, even when the run has matches that the filter hid, the body falls
		// back to tiles of all the run's files, at most 24 of them.
		if (run.Matches.Count == 0 || between.All(one => !one.IsMatch))
		{
			GlideWrap grid = new() { Margin = new Thickness(14, 6, 4, 0) };
			Fill(grid, run.Files, hands, cancel, 24, chips: false, tileWidth: 208);
			body.Children.Add(grid);
			return;
		}
		foreach (PlayEntry one in between)
		{
			// Rows that are not touching each get a divider above them. Touching rows in the
			// Studio get a hairline instead, but never above the first child.
			if (!touching) body.Children.Add(Divider());
			else if (Studio(hands) && body.Children.Count > 0) body.Children.Add(Hairline());
			body.Children.Add(one.IsMatch ? Match(one, hands, flat: true, cancel: cancel, thin: true) : Between(one, hands, cancel));
		}
	}

	/// <summary>An entry between matches, on one line: the game's picture, dimmed, and what its files are.</summary>
	private static Control Between(PlayEntry row, PlayHands hands, CancellationToken cancel)
	{
		Border picture = GamePicture(row.Game, 30);
		picture.CornerRadius = new CornerRadius(4);
		picture.Opacity = 0.45;
		picture.HorizontalAlignment = HorizontalAlignment.Center;
		// The clock comes from the first file only, and is left off when there are no files.
		string text = Kinds(row.Files) + (row.Files.Count > 0 ? " · " + Clock(row.Files[0].Written) : "");
		TextBlock story = new() { Text = text, FontSize = 12.5, Foreground = Palette.TextSecondary, TextTrimming = TextTrimming.CharacterEllipsis };
		TipWhenCut(story, text);
		return Row(Colors.Transparent, new Control[] { picture, story }, Files(row, hands, true, cancel, 8), thin: true, row: row, hands: hands, flat: true);
	}

	/// <summary>The faint line between rows.</summary>
	private static Border Divider() => new() { Height = 1, Background = Palette.SurfaceEdge, Opacity = 0.6, IsHitTestVisible = false };

	/// <summary>The Studio's divide between one play's rows and the next.</summary>
	private static Border Hairline() => new() { Height = 1, Background = Palette.Line, IsHitTestVisible = false };

	/// <summary>The Studio's play body, ruled along its foot.</summary>
	private static Border StudioFrame(Control inside) => new() { BorderBrush = Palette.Line, BorderThickness = new Thickness(0, 0, 0, 1), Background = Brushes.Transparent, Child = inside };

	/// <summary>The day's heading line, its date at the left.</summary>
	public static Control DayLine(DateTime day, IReadOnlyList<PlayEntry> runs, bool first)
	{
		List<MatchSummary> matches = runs.SelectMany(run => run.AllMatches).ToList();
		List<string> counts = new();
		if (matches.Count > 0)
		{
			counts.Add(Counted(matches.Count, "1 match", "{0} matches"));
			// The won count appears only if some match has a result at all. Otherwise "0 won"
			// would show for matches that carry no outcome.
			if (matches.Any(match => match.Result.Length > 0))
				counts.Add(Counted(matches.Count(match => match.Result == "win"), "1 won", "{0} won"));
		}
		else counts.Add(Counted(runs.Sum(run => run.Files.Count), "1 file", "{0} files"));
		// The first day line is shorter, since no gap from an earlier day sits above it.
		DockPanel line = new() { Height = first ? 24 : 40 };
		line.Children.Add(new TextBlock
		{
			Text = Day(day, null, false, false), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Palette.TextSecondary,
			VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(1, 0, 0, 8)
		});
		return line;
	}

	private static IBrush Lift => Palette.Hover;

	private static IBrush Blank => Palette.Hover;

	/// <summary>The widths of a match row's columns.</summary>
	internal static (double Reading, double Beats, double Story, double Title) Columns(bool thin) => thin ? (50, 150, 170, 287) : (58, 160, 180, 320);

	/// <summary>The sizes of the hero and player pictures.</summary>
	private static (double Heroes, double Players) Detail(bool thin) => thin ? (22, 20) : (26, 24);

	/// <summary>A match's row: its picture, outcome and place, the player's figures, and the teams or rounds.</summary>
	public static Control Match(PlayEntry row, PlayHands hands, bool thin = false, CancellationToken cancel = default, bool flat = false)
	{
		MatchSummary match = row.Match;
		MatchPlayer? me = match.Me;
		(string words, IBrush chip) = MatchChip.Ended(match, true);
		// A League match with players but no local player is shown as someone else's replay, with
		// teams and a plain title.
		bool suppliers = match.League && me is null && match.Players.Count > 0;
		(double reading, double beats, double story, double title) = Columns(thin);
		(double heroes, double players) = Detail(thin);
		Control picture = Picture(match, reading, row.Game);
		string place = Where(match, map: true, mode: true);
		string titleText, text;
		// The outcome words win the title. With no outcome, the title stays empty when there is a
		// place to show, and becomes "Match" only when there is neither.
		if (!suppliers) titleText = words.Length > 0 ? words : place.Length > 0 ? "" : Language.Of("Match");
		else titleText = Language.Of("Replay");
		string? mode = null;
		// An empty title may take the card's mode instead. The mode is then removed from the place
		// line, so it is not shown twice.
		if (hands.Open is not null && titleText.Length == 0 && !match.League)
		{
			mode = MatchPanel.CardMode(match, tall: false);
			if (mode is not null)
			{
				titleText = mode;
				place = Where(match, map: true, mode: false);
			}
		}
		// Failing a mode, the map or arena name becomes the title, and the place line keeps only
		// the mode.
		if (mode is null && hands.Open is not null && titleText.Length == 0 && !match.League && match.Map.Length > 0)
		{
			titleText = match.Rocket ? MatchChip.ArenaName(match.Map) : MatchChip.MapName(match.Map);
			place = Where(match, map: false, mode: true);
		}
		text = match.Length > 0 ? LibraryView.Clock(match.Length) : "";
		if (!match.League)
		{
			// A place too wide for the beats column keeps only its part before the dot.
			int cut = place.IndexOf(" · ", StringComparison.Ordinal);
			if (cut > 0)
			{
				TextBlock probe = Small(place);
				probe.Measure(Size.Infinity);
				// The probe measures the place at the small text size, so a two-part place that
				// overflows the beats width is cut at its first " · ".
				if (probe.DesiredSize.Width > beats) place = place.Substring(0, cut);
			}
		}
		TextBlock score = Words(titleText, thin ? 14 : 15, FontWeight.SemiBold, brush: null, kind: Display.Kind.Result);
		// In the Studio, the outcome title is tinted to suit its chip's ground. Silver chips use
		// the page colour instead.
		IBrush? onGround = Studio(hands) && !suppliers && words.Length > 0 && titleText == words
			? (MatchChip.IsSilver(chip) ? MatchChip.OnPage(chip) : Palette.OnGround(chip)) : null;
		if (onGround is not null) score.Foreground = onGround;
		if (!match.League && match.Scored)
		{
			// The outcome, then our count and theirs, theirs dimmed.
			score.Text = null;
			// Plain text and the foreground set above are cleared so that the inline runs below
			// carry the colours.
			score.ClearValue(TextBlock.ForegroundProperty);
			score.Inlines ??= new InlineCollection();
			Run drawn = new(Display.Drawn(titleText, Display.Kind.Result));
			if (onGround is not null) drawn.Foreground = onGround;
			score.Inlines.Add(drawn);
			// The three spaces separate the score from the outcome only when there is an outcome
			// to separate.
			score.Inlines.Add(new Run((titleText.Length > 0 ? "   " : "") + match.Ours.ToString()));
			score.Inlines.Add(new Run(" – " + match.Theirs.ToString()) { Foreground = Faint });
		}
		StackPanel content = Column(beats, new Control[] { score, Small(place.Length > 0 ? place : text), Small(place.Length > 0 ? text : "") });
		Control? beatsColumn = null;
		// Figures are shown for a finished, non-remake outcome, or whenever the player was not
		// idle.
		if (me is not null && (words.Length != 0 && match.Result != "remake" || !Idle(match, me)))
		{
			List<Control> figures = new() { Kda(match, me, thin) };
			foreach (string one in match.League ? LeagueFigures(match, me) : match.Heroes ? DotaFigures(match, me) : OtherFigures(match, me)) figures.Add(Small(one));
			beatsColumn = Column(story, figures.ToArray());
		}
		Control? storyColumn = null;
		if (match.League && me is not null)
		{
			StackPanel strip = new() { Orientation = Orientation.Horizontal, Spacing = 14 };
			strip.Children.Add(Items(me, heroes, trinket: !match.Arena));
			strip.Children.Add(match.Arena ? Partners(match, me, players) : Teams(match, players));
			strip.Children.Add(Loadout(me, heroes));
			storyColumn = strip;
		}
		else if (suppliers) storyColumn = Teams(match, players);
		else if (hands.Open is not null && match.Rocket && match.Players.Count > 1) storyColumn = MatchSheet.Teams(match, title);
		else if (hands.Open is not null && !match.Rocket && match.Rounds.Count > 0) storyColumn = MatchSheet.RowRounds(match, title, thin ? 62 : 74);
		else if (match.Rounds.Count > 0) storyColumn = Rounds(match, reading);
		// Suppliers' replays get no outcome colour. Null columns are passed through as given.
		return Row(suppliers ? Colors.Transparent : Outcome(match), new[] { picture, content, beatsColumn, storyColumn },
			Files(row, hands, thin, cancel, 4), thin: thin, row: row, hands: hands, flat: flat);
	}

	/// <summary>The dimmed brush of the other side's count.</summary>
	private static IBrush Faint => Palette.TextSecondary;

	/// <summary>Lays out file tiles: up to <paramref name="most"/> of them, the rest behind one tile that unfolds them.</summary>
	public static void Fill(Panel panel, IReadOnlyList<SavedFile> files, PlayHands hands, CancellationToken cancel, int most = int.MaxValue, Action<bool>? opened = null, bool chips = false,
		Matches? known = null, IReadOnlyList<SavedFile>? order = null, double tileWidth = 208)
	{
		// Tiles keep a 208:117 shape, so the height follows the width. For example, a 208 width
		// gives 117, and a 160 width gives Math.Round(90) = 90.
		double tileHeight = Math.Round(tileWidth * 117 / 208);
		HashSet<string> chipped = new(StringComparer.Ordinal);
		int run = 0;
		// One tile a file, put before the given slot or at the end; with chips, a match gets one
		// chip across the tiles.
		void ShowFirst(IEnumerable<SavedFile> some, Control? before)
		{
			foreach (var file in some)
			{
				var tile = Tile(file, order ?? files, hands, tileWidth, tileHeight, cancel, chips ? known : null, chipped);
				if (before is null) panel.Children.Add(tile);
				else panel.Children.Insert(panel.Children.IndexOf(before), tile);
			}
		}
		// The first 48 at once, the rest 48 at a time on later passes of the UI thread; a newer run,
		// a cancel or a removed anchor ends the chain.
		void Show(List<SavedFile> some, Control? before)
		{
			int mine = ++run;
			void Next(int from) => Dispatcher.UIThread.Post(() =>
			{
				if (mine != run || cancel.IsCancellationRequested || before is not null && !panel.Children.Contains(before)) return;
				ShowFirst(some.Skip(from).Take(48), before);
				if (from + 48 < some.Count) Next(from + 48);
			}, DispatcherPriority.Background);
			ShowFirst(some.Take(48), before);
			if (some.Count > 48) Next(48);
		}
		// When the files fit within the limit there is no rest tile and no fold tile. Only this
		// branch returns early, and the rest of the method wires up the unfolding.
		if (files.Count <= most) { Show(files.ToList(), null); return; }
		ShowFirst(files.Take(most), null);
		// Counts the hidden files. For example, 30 files with most at 24 read "+6". This path only
		// runs when files.Count is above most, so the number is at least 1.
		string said = $"+{files.Count - most}";
		Border frame = new() { CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1.5), BorderBrush = Palette.Accent, IsVisible = false, IsHitTestVisible = false };
		Border rest = new() { Width = tileWidth, Height = tileHeight, VerticalAlignment = VerticalAlignment.Top,
			CornerRadius = new CornerRadius(4), ClipToBounds = true, Background = Blank, Cursor = new Cursor(StandardCursorType.Hand) };
		// The rest tile shows the first hidden file, files[most], which always exists here because
		// files.Count is greater than most.
		rest.Child = new Panel { Children = { RestFace(files[most], said, 18, cancel), PictureEdge.Build(4), frame } };
		rest.PointerEntered += (_, _) => frame.IsVisible = true;
		rest.PointerExited += (_, _) => frame.IsVisible = false;
		StackPanel restColumn = new() { Width = tileWidth, VerticalAlignment = VerticalAlignment.Top, Children = { rest } };
		Border restSlot = Slot(restColumn);
		// Only the files past the shown ones are described and sized beneath the rest tile.
		List<SavedFile> hidden = files.Skip(most).ToList();
		restColumn.Children.Add(new TextBlock { Text = Kinds(hidden), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = tileWidth, Margin = new Thickness(0, 6, 0, 0), FontSize = 12 });
		long bytes = hidden.Sum(file => file.Bytes);
		// The size line is left out when the hidden files add up to zero bytes.
		if (bytes > 0) restColumn.Children.Add(new TextBlock { Text = LibraryView.Size(bytes), Foreground = Palette.TextTertiary, FontSize = 11 });
		Border foldFrame = new() { CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1.5), BorderBrush = Palette.Accent, IsVisible = false, IsHitTestVisible = false };
		TextBlock closeIcon = Icons.Ink("\uE490", 18, null);
		closeIcon.HorizontalAlignment = HorizontalAlignment.Center;
		closeIcon.VerticalAlignment = VerticalAlignment.Center;
		closeIcon.Opacity = 0.8;
		Border fold = new()
		{
			Width = tileWidth, Height = tileHeight, VerticalAlignment = VerticalAlignment.Top,
			CornerRadius = new CornerRadius(4), Background = Blank, Cursor = new Cursor(StandardCursorType.Hand),
			Child = new Panel { Children = { closeIcon, PictureEdge.Build(4), foldFrame } }
		};
		// The fold tile is built up front but only joins the panel when the rest unfolds. Its slot
		// is inserted right after the rest slot and removed again on close.
		Border foldSlot = Slot(fold);
		fold.PointerEntered += (_, _) => foldFrame.IsVisible = true;
		fold.PointerExited += (_, _) => foldFrame.IsVisible = false;
		rest.PointerPressed += (_, e) =>
		{
			if (!Primary(e)) return;
			// A double click opens the gallery instead of unfolding. Marking the event handled
			// keeps the press from reaching controls behind the tile.
			if (e.ClickCount == 2) { e.Handled = true; (opened ?? Gallery)(true); return; }
			Unfold();
		};
		fold.PointerPressed += (_, e) =>
		{
			if (!Primary(e)) return;
			if (e.ClickCount == 2) { e.Handled = true; (opened ?? Gallery)(true); return; }
			Fold();
		};
		// The hidden files play from the first of them, as a gallery of the whole order.
		void Gallery(bool _) => hands.Play(files[most], order ?? files);
		void Unfold()
		{
			frame.IsVisible = false;
			rest.IsVisible = false;
			// The fold slot is placed directly after the rest slot, so IndexOf(restSlot) must find
			// it in the panel. restSlot is added at the end of this method, before any press can
			// happen. The hidden files' tiles go in between.
			panel.Children.Insert(panel.Children.IndexOf(restSlot) + 1, foldSlot);
			Show(hidden, foldSlot);
		}
		void Fold()
		{
			// Closing stops any batch still coming, takes the unfolded tiles out again and shows
			// the rest tile.
			run++;
			foldFrame.IsVisible = false;
			rest.IsVisible = true;
			for (var at = panel.Children.IndexOf(foldSlot) - 1; at > panel.Children.IndexOf(restSlot); at--)
				panel.Children.RemoveAt(at);
			panel.Children.Remove(foldSlot);
		}
		// The keyboard actions mirror the pointer presses, so unfolding and closing behave the
		// same either way.
		Keyed(rest, () => Language.Of("Show all"), Unfold);
		Keyed(fold, () => Language.Of("Close"), Fold);
		// The rest slot goes last, after the first most tiles, so the fold inserted after it lands
		// at the end.
		panel.Children.Add(restSlot);
	}

	/// <summary>Whether a press is the primary (left) button's.</summary>
	private static bool Primary(PointerPressedEventArgs e) => e.GetCurrentPoint(e.Source as Visual).Properties.IsLeftButtonPressed;

	/// <summary>The padded slot a tile sits in.</summary>
	private static Border Slot(Control inside) => new()
	{
		Padding = new Thickness(3),
		Margin = new Thickness(-4, -4, 10, 10),
		BorderThickness = new Thickness(1),
		BorderBrush = Brushes.Transparent,
		VerticalAlignment = VerticalAlignment.Top,
		Child = inside
	};
}
