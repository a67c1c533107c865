using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using Path = Avalonia.Controls.Shapes.Path;

namespace Garmeza.Gui.Views;

/// <summary>
/// Every icon glyph in this program, named and gathered here. Each is
/// drawn a little larger than the size it is asked for and centred on its
/// own ink, measured off the font. No state but the per-glyph metric cache.
/// </summary>
public static class Icons
{
	/// <summary>
	/// The icon font. It lives in Assets/Fonts.
	/// </summary>
	public static FontFamily Font { get; } = new("fonts:Fluent#FluentSystemIcons-Resizable");

	// --- the metric cache ---------------------------------------------

	private static readonly Dictionary<(string Glyph, double Size), (Rect Ink, Size Run)> Shapes = new();

	/// <summary>
	/// The font size a glyph is drawn at for the layout size it was asked
	/// for: a quarter over.
	/// </summary>
	public static double Size(double was) => was * 1.25;

	/// <summary>
	/// The common quarter-over size, then the glyph's trim. For example, 16 gives 20, and Check
	/// gives 20 × 0.78 = 15.6.
	/// </summary>
	public static double Size(string glyph, double was)
		=> Size(was) * Trim(glyph);

	/// <summary>
	/// A few glyphs are drawn a little under the common size so they sit
	/// inside their slot rather than flush to its edges.
	/// </summary>
	private static double Trim(string glyph)
		=> glyph switch
		{
			"\uE00D" => 0.87, // Add
			"\uE460" => 0.78, // Check
			_ => 1,
		};

	/// <summary>
	/// The margin that moves the glyph's ink to the middle of its run, or
	/// none for a glyph with no ink.
	/// </summary>
	public static Thickness Centre(string glyph, double was)
	{
		(Rect ink, Size run) = Shaped(glyph, Size(glyph, was));
		// Both sides zero means there is no ink, such as a space or a failed outline. Centring on
		// a zero rect would shift the glyph by half its run.
		if (ink.Width <= 0 && ink.Height <= 0)
		{
			return default;
		}

		// With centre alignment a left or top margin moves the element by only half its size, so
		// the ink's offset from the run's middle is doubled. For example, ink centred at 11 in a
		// run 20 wide is 1 off, the margin is -2, and the glyph moves 1 to the left.
		return new Thickness(-2 * (ink.Center.X - run.Width / 2),
			-2 * (ink.Center.Y - run.Height / 2), 0, 0);
	}

	/// <summary>
	/// The empty space around the glyph's ink within its run, on each side.
	/// </summary>
	public static Thickness Room(string glyph, double was)
	{
		(Rect ink, Size run) = Shaped(glyph, Size(glyph, was));
		return new Thickness(ink.Left, ink.Top,
			Math.Max(0, run.Width - ink.Right),
			Math.Max(0, run.Height - ink.Bottom));
	}

	// --- service -------------------------------------------------------
	/// <summary>
	/// The size of the ink the glyph makes when drawn for the given layout
	/// size.
	/// </summary>
	public static Size InkSize(string glyph, double was)
	{
		(Rect ink, _) = Shaped(glyph, Size(glyph, was));
		return ink.Size;
	}

	/// <summary>
	/// The ink of the glyph drawn at the given font size, with no centring.
	/// </summary>
	public static Rect InkAt(string glyph, double size) => Shaped(glyph, size).Ink;

	/// <summary>
	/// The ink bounds and run size of a glyph at a font size, measured once
	/// and cached.
	/// </summary>
	private static (Rect Ink, Size Run) Shaped(string glyph, double size)
	{
		// The cache is static and shared, so the lookup and the insert are kept in one lock.
		lock (Shapes)
		{
			// The key is the exact double font size, so each distinct size is shaped and kept
			// once. The entries are never evicted.
			if (!Shapes.TryGetValue((glyph, size), out (Rect, Size) metric))
			{
				FormattedText shaped = new(glyph, CultureInfo.InvariantCulture,
					FlowDirection.LeftToRight, new Typeface(Font), size, Brushes.Black);
				// BuildGeometry can return null. The default rect it then falls back to is what
				// Centre and OnMiddle treat as no ink.
				metric = (shaped.BuildGeometry(new Point())?.Bounds ?? default,
					new Size(shaped.Width, shaped.Height));
				Shapes[(glyph, size)] = metric;
			}

			return metric;
		}
	}

	/// <summary>
	/// Keeps the glyph's ink centred in the nearest enclosing control that
	/// holds it alone, by a render transform refreshed after each layout.
	/// A transform someone else set is left alone.
	/// </summary>
	public static void OnMiddle(TextBlock block)
	{
		TranslateTransform? mine = null;
		PlaceAfterLayout(block, () =>
		{
			List<Visual> wornBy = new() { block };
			// A transform that is not the one stored in mine came from elsewhere and is kept. The
			// visual list is still returned, so the block keeps being watched.
			if (block.RenderTransform is not null && block.RenderTransform != mine)
			{
				return wornBy;
			}

			if (!block.IsEffectivelyVisible)
			{
				// A hidden block that was never laid out stops here. One with stale bounds returns
				// null and is tried again after the next layout.
				return block.Bounds == default ? wornBy : null;
			}

			Point offset = default;
			Control? slot = null;
			Point slotAt = default;
			Visual current = block;
			while (true)
			{
				Visual? parent = current.GetVisualParent();
				if (parent is null)
				{
					break;
				}

				offset += current.Bounds.Position;
				// The walk goes up only while a parent holds this one child, not counting children
				// for which CrispCorners.IsPass is true. The outermost such Control becomes the
				// slot.
				if (parent.GetVisualChildren().Count(child => !CrispCorners.IsPass(child)) != 1)
				{
					break;
				}

				// Each single-child parent is watched, because a change in its bounds moves the
				// slot's middle.
				wornBy.Add(parent);
				if (parent is Control control)
				{
					slot = control;
					slotAt = offset;
				}

				current = parent;
			}

			if (slot is null || slot.Bounds.Width <= 0 || slot.Bounds.Height <= 0)
			{
				return wornBy;
			}

			// A compound glyph is centred on the ink of its main shape, so it lines up with that
			// glyph when the two are swapped.
			Rect ink = Shaped(MainShape(block.Text ?? ""), block.FontSize).Ink;
			Point inkCentre = slotAt + (Vector)ink.Center;
			Point shift = new Point(slot.Bounds.Width / 2, slot.Bounds.Height / 2) - inkCentre;
			// Leaning is in ems, so it scales with the font. For example, 0.067 at size 20 nudges
			// 1.34 to the right.
			double x = shift.X + Leaning.GetValueOrDefault(block.Text ?? "") * block.FontSize;
			// The transform is replaced only on a change of more than 0.01. Setting it every time
			// would relayout and call this again without end.
			if (mine is null || Math.Abs(x - mine.X) > 0.01 || Math.Abs(shift.Y - mine.Y) > 0.01)
			{
				// Keeping the new transform in mine is what lets the check above tell it apart
				// from a foreign one.
				mine = new TranslateTransform(x, shift.Y);
				block.RenderTransform = mine;
			}

			return wornBy;
		}, TextBlock.TextProperty, TextBlock.FontSizeProperty);
	}

	/// <summary>
	/// A sideways nudge, in ems, for glyphs whose ink sits off their visual
	/// centre.
	/// </summary>
	private static readonly Dictionary<string, double> Leaning = new()
	{
		["\uE60D"] = 0.067,
	};

	/// <summary>
	/// The Discord mark as SVG path data, drawn as a Path since the icon
	/// font carries no Discord glyph.
	/// </summary>
	private static readonly Geometry DiscordOutline = Geometry.Parse(
		"M20.317 4.37a19.79 19.79 0 0 0-4.885-1.515.074.074 0 0 0-.079.037c-.21.375-.444.864-.608 1.25a18.27 18.27 0 0 0-5.487 0 12.64 12.64 0 0 0-.617-1.25.077.077 0 0 0-.079-.037A19.74 19.74 0 0 0 3.677 4.37a.07.07 0 0 0-.032.027C.533 9.046-.32 13.58.099 18.057a.082.082 0 0 0 .031.057 19.9 19.9 0 0 0 5.993 3.03.078.078 0 0 0 .084-.028 14.09 14.09 0 0 0 1.226-1.994.076.076 0 0 0-.041-.106 13.1 13.1 0 0 1-1.872-.892.077.077 0 0 1-.008-.128 10.2 10.2 0 0 0 .372-.291.074.074 0 0 1 .077-.01c3.928 1.793 8.18 1.793 12.062 0a.074.074 0 0 1 .078.01c.12.099.246.197.373.291a.077.077 0 0 1-.006.127 12.3 12.3 0 0 1-1.873.893.077.077 0 0 0-.041.106c.36.698.772 1.362 1.225 1.993a.076.076 0 0 0 .084.028 19.84 19.84 0 0 0 6.002-3.03.077.077 0 0 0 .032-.054c.5-5.177-.838-9.674-3.549-13.66a.061.061 0 0 0-.031-.03zM8.02 15.331c-1.183 0-2.157-1.085-2.157-2.419 0-1.333.955-2.419 2.157-2.419 1.211 0 2.176 1.096 2.157 2.42 0 1.333-.955 2.418-2.157 2.418zm7.975 0c-1.183 0-2.157-1.085-2.157-2.419 0-1.333.955-2.419 2.157-2.419 1.211 0 2.176 1.096 2.157 2.42 0 1.333-.946 2.418-2.157 2.418z");

	/// <summary>
	/// Compound glyphs that are centred on the ink of another glyph rather
	/// than on their own.
	/// </summary>
	private static readonly Dictionary<string, string> CentredOn = new()
	{
		["\uE137"] = "\uE135", // RepeatOff on RepeatAll
	};

	/// <summary>One entry per icon: its name and its glyph.</summary>
	private static readonly (string Name, string Text)[] Named = new[]
	{
		("Add", "\uE00D"),
		("Close", "\uE6D3"),
		("Minimize", "\uF1A3"),
		("Maximize", "\uEC2A"),
		("Restore", "\uF149"),
		("Settings", "\uF00F"),
		("Search", "\uEFD7"),
		("Info", "\uEA88"),
		("Warning", "\uF561"),
		("Check", "\uE460"),
		("Blocked", "\uEEE3"),
		("Lock", "\uEBAC"),
		("Key", "\uEAA7"),
		("Options", "\uECFA"),
		("Bug", "\uE2F0"),
		("Eye", "\uE883"),
		("ChevronLeft", "\uE48C"),
		("ChevronRight", "\uE48E"),
		("ChevronUp", "\uE490"),
		("ChevronDown", "\uE488"),
		("Back", "\uE115"),
		("Forward", "\uE141"),
		("Home", "\uEA32"),
		("PanelRight", "\uED3F"),
		("Playlist", "\uECA2"),
		("Folder", "\uE8EB"),
		("FolderOpen", "\uE90B"),
		("SaveAs", "\uE8F1"),
		("Save", "\uEF99"),
		("Copy", "\uE5D7"),
		("Clipboard", "\uE4C0"),
		("RepeatOff", "\uE137"),
		("PlayNext", "\uE127"),
		("RepeatAll", "\uE135"),
		("SelectAll", "\uEFED"),
		("Cut", "\uE617"),
		("SplitHere", "\uF121"),
		("Keyboard", "\uEAB1"),
		("KeyboardOff", "\uEABD"),
		("Captions", "\uE51C"),
		("CaptionsOff", "\uE51E"),
		("Star", "\uF15D"),
		("StarOn", "\uF15C"),
		("Play", "\uEE8D"),
		("Pause", "\uED5B"),
		("Stop", "\uF189"),
		("StopOn", "\uF188"),
		("Replay", "\uEA2E"),
		("Clip", "\uF50B"),
		("Record", "\uEF3D"),
		("Rewind", "\uEF73"),
		("Reset", "\uE13F"),
		("ResetEdits", "\uE177"),
		("FastForward", "\uE897"),
		("PreviousFrame", "\uEED9"),
		("NextFrame", "\uECAE"),
		("FullScreen", "\uE117"),
		("LeaveFullScreen", "\uE11D"),
		("PortraitFullScreen", "\uEE59"),
		("Crop", "\uE5E9"),
		("Edit", "\uE837"),
		("ImageEdit", "\uEA66"),
		("Delete", "\uE66D"),
		("RotateLeft", "\uEF85"),
		("RotateRight", "\uEF87"),
		("Flip", "\uE8D9"),
		("FlipDown", "\uE8DB"),
		("Speaker", "\uF109"),
		("SpeakerOff", "\uF113"),
		("Headphones", "\uE9FF"),
		("Microphone", "\uEC40"),
		("Webcam", "\uF519"),
		("WebcamOff", "\uF51F"),
		("Camera", "\uE3C2"),
		("Video", "\uF4FB"),
		("Film", "\uEC7C"),
		("Display", "\uE685"),
		("Phone", "\uEE2F"),
		("PhoneDesktop", "\uEE39"),
		("Window", "\uF5B7"),
		("GamePad", "\uE967"),
		("List", "\uE07D"),
		("Timer", "\uF47F"),
		("DarkTheme", "\uE619"),
		("LocalLanguage", "\uEB88"),
	};

	/// <summary>
	/// How many times a placement has run.
	/// </summary>
	public static int PlacingsForTest { get; private set; }

	/// <summary>
	/// Runs place after the next layout once target is in a visual tree,
	/// and again whenever a visual it returned changes its bounds, the
	/// window's scaling changes, or one of the given properties changes.
	/// A null result means the layout was caught mid-way and it is tried
	/// again after the next one.
	/// </summary>
	internal static void PlaceAfterLayout(
		Control target, Func<IReadOnlyList<Visual>> place,
		params AvaloniaProperty[] reads)
	{
		List<Visual> watched = new();
		bool armed = false;
		TopLevel? top = null;

		void Detach(object? sender, AvaloniaPropertyChangedEventArgs e)
		{
			// Only bounds changes re-arm. Other property changes on a watched visual are ignored.
			if (e.Property == Visual.BoundsProperty)
			{
				Arm();
			}
		}

		void Reached()
		{
			foreach (Visual child in watched)
			{
				child.PropertyChanged -= Detach;
			}

			watched.Clear();
		}

		void Sync(object? sender, EventArgs e)
		{
			PlacingsForTest++;
			IReadOnlyList<Visual>? wornBy = place();
			if (wornBy is null)
			{
				// LayoutUpdated stays hooked, so place runs again after the next layout.
				return; // a layout caught mid-way: try at the next one
			}

			// Once place succeeds it is unhooked, so it runs once for each arming and not on every
			// layout.
			target.LayoutUpdated -= Sync;
			armed = false;
			// The old watches are dropped before the new list is hooked, so no visual holds Detach
			// twice.
			Reached();
			foreach (Visual element in wornBy)
			{
				element.PropertyChanged += Detach;
				watched.Add(element);
			}
		}

		void Arm()
		{
			// The armed flag keeps Sync hooked at most once. Without a TopLevel the target is not
			// in a tree, so arming waits for Dock.
			if (!armed && top is not null)
			{
				armed = true;
				target.LayoutUpdated += Sync;
			}
		}

		void Scaling(object? sender, EventArgs e)
		{
			Arm();
		}

		void Dock()
		{
			top = TopLevel.GetTopLevel(target);
			if (top is not null)
			{
				// A change of scaling alters font rendering and bounds, so it forces a new
				// placement.
				top.ScalingChanged += Scaling;
			}

			Arm();
		}

		target.AttachedToVisualTree += (_, _) => Dock();
		target.DetachedFromVisualTree += (_, _) =>
		{
			if (top is not null)
			{
				top.ScalingChanged -= Scaling;
				top = null;
			}

			// Leaving the tree drops every hook, so a detached control leaves nothing hooked on
			// the TopLevel or on the watched visuals.
			target.LayoutUpdated -= Sync;
			armed = false;
			Reached();
		};

		if (reads.Length != 0)
		{
			// Only the listed properties re-arm. Changing Text or FontSize changes which ink is
			// measured.
			target.PropertyChanged += (_, e) =>
			{
				if (Array.IndexOf(reads, e.Property) >= 0)
				{
					Arm();
				}
			};
		}

		// A target already in a tree gets no AttachedToVisualTree event, so it is docked at once.
		if (TopLevel.GetTopLevel(target) is not null)
		{
			Dock();
		}
	}

	/// <summary>The icon glyph for a layout size, centred and kept centred
	/// in the control that holds it.
	/// </summary>
	public static TextBlock Ink(string glyph, double was, IBrush? paint = null)
	{
		TextBlock result = new()
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		Dress(result, glyph, was);
		if (paint is not null)
		{
			result.Foreground = paint;
		}

		OnMiddle(result);

		return result;
	}

	/// <summary>The heading glyph: centred across, its ink set flush to
	/// the top.
	/// </summary>
	public static TextBlock Heading(string glyph, double was, IBrush? paint = null)
	{
		TextBlock result = new()
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Top,
			Text = glyph,
			FontFamily = Font,
			FontSize = Size(glyph, was),
		};

		(Rect ink, Size run) = Shaped(glyph, result.FontSize);
		// Across, the margin is doubled as in Centre. Down, the ink's own top is taken off, so the
		// ink rather than the run starts at the top edge.
		result.Margin = new Thickness(-2 * (ink.Center.X - run.Width / 2), -ink.Top, 0, 0);
		if (paint is not null)
		{
			result.Foreground = paint;
		}

		return result;
	}

	/// <summary>
	/// The Discord mark, filled with the surrounding text colour.
	/// </summary>
	public static Control DiscordMark(double width)
	{
		Path result = new()
		{
			Data = DiscordOutline,
			Stretch = Stretch.Uniform,
			Width = width,
			Height = width * 0.7625,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			IsHitTestVisible = false,
		};
		// The fill follows the inherited foreground, so the mark recolours with the text around
		// it.
		result.Bind(Shape.FillProperty, result.GetObservable(TextElement.ForegroundProperty));
		return result;
	}

	/// <summary>
	/// A memory stick: a rounded bar with four notches cut out, filled with
	/// the primary text brush.
	/// </summary>
	public static Control MemoryStick(double width)
	{
		// The stick is 15:6. For example, width 15 gives height 6, corner radius 1.08, notch 1.5,
		// gap 1.95, slot 1.4, bar 2.52 and at 1.74.
		double height = width * (6.0 / 15.0);
		double r = height * 0.18;
		double notch = width * 0.1;
		double gap = width * 0.13;
		// The three slots fill what is left between the two end notches and the four gaps. The
		// last gap ends exactly at width - notch.
		double slot = (width - 2 * notch - 4 * gap) / 3;
		double bar = height * 0.42;
		double at = (height - bar) / 2;
		// Under EvenOdd, where the notch rectangles overlap the bar they become holes.
		GeometryGroup drawing = new() { FillRule = FillRule.EvenOdd };
		drawing.Children.Add(new RectangleGeometry(
			new Rect(0, 0, width, height), r, r))
			;
		for (int which = 0; which < 4; which++)
		{
			double left = notch + which * (gap + slot);
			drawing.Children.Add(new RectangleGeometry(new Rect(left, at, gap, bar)));
		}

		Path result = new()
		{
			Data = drawing,
			Width = width,
			Height = height,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		// A dynamic resource, so the fill follows a change of theme.
		result[!Shape.FillProperty] =
			new DynamicResourceExtension("TextFillColorPrimaryBrush");
		return result;
	}

	/// <summary>Sets the glyph, its font, size and centring on the
	/// caller's own TextBlock.
	/// </summary>
	public static void Dress(TextBlock block, string glyph, double was)
	{
		block.Text = glyph;
		block.FontFamily = Font;
		block.FontSize = Size(glyph, was);
		// Dress sets the static centring margin. OnMiddle's transform corrects it later against
		// the real slot.
		block.Margin = Centre(glyph, was);
	}

	/// <summary>
	/// The filled face of a glyph, which the font keeps one code below
	/// its outline.
	/// </summary>
	public static string Solid(string glyph) => ((char)(glyph[0] - 1)).ToString();

	/// <summary>
	/// The glyph that a compound glyph is centred on, else the glyph itself.
	/// </summary>
	public static string MainShape(string glyph)
		=> CentredOn.TryGetValue(glyph, out string? boxed) ? boxed : glyph;
}

/// <summary>
/// A screen's own controls for the window header.
/// </summary>
public interface IHeaderTools
{
	Control? HeaderTools { get; }

	/// <summary>
	/// The screen's own title for the header, or null for the default.
	/// </summary>
	Control? HeaderTitle => null;

	/// <summary>
	/// Called when the screen is shown in or hidden from the header.
	/// </summary>
	void HeaderShown(bool shown) { }
}
