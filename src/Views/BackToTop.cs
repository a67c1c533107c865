using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>One round chip for long pages, in the style of Settings: an up arrow on the quiet fill.</summary>
public sealed class BackToTop
{
	public Border Card { get; }

	private readonly ScrollViewer _scroll;
	private readonly Button _top;
	/// <summary>
	/// Generation counters: each glide or hold keeps the value it started with and stops once a
	/// bump makes them differ.
	/// </summary>
	private int _rising;
	private int _holding;

	public BackToTop(ScrollViewer scroll)
	{
		Card = new Border
		{
			Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
			BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0),
			// Floats above the rows, so it wears a shadow.
			BoxShadow = BoxShadows.Parse("0 4 16 0 #66000000"),
			Opacity = 0, IsHitTestVisible = false,
		};
		_top = new Button
		{
			Width = 40, Height = 40, Padding = new Thickness(0),
			CornerRadius = new CornerRadius(20),
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			HorizontalContentAlignment = HorizontalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center,
			Content = Icons.Ink("\uE1A7", 18),
		};
		_scroll = scroll;
		Card.Child = _top;
		// Resource bindings, so the fills follow a theme change.
		Card[!Border.BackgroundProperty] = new DynamicResourceExtension("ModalBrush");
		Card[!Border.BorderBrushProperty] = new DynamicResourceExtension("ButtonHoverEdgeBrush");
		_top[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("ButtonHoverBrush");
		Card.Transitions = Motion.On(Visual.OpacityProperty, Motion.Quick);
		_top.Click += (_, _) => ToTop();
		scroll.ScrollChanged += (_, _) => Say();
		// Reader input takes the page back: a wheel tick ends a glide and a hold,
		// a press or a key ends a hold.
		scroll.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) =>
		{
			// Bumping _rising makes any pending glide frame return without moving.
			_rising++;
			_holding++;
			Gliding = false;
		}, RoutingStrategies.Tunnel, handledEventsToo: true);
		scroll.AddHandler(InputElement.PointerPressedEvent, (_, _) => _holding++, RoutingStrategies.Tunnel, handledEventsToo: true);
		scroll.AddHandler(InputElement.KeyDownEvent, (_, _) => _holding++, RoutingStrategies.Tunnel, handledEventsToo: true);
		Relabel();
		Say();
	}

	/// <summary>Re-read the accessible name. The button is built once, after the language is up.</summary>
	public void Relabel() => AutomationProperties.SetName(_top, Language.Of("Back to top"));

	/// <summary>Shows the chip once the page stands more than a screen below <see cref="Rest"/>.</summary>
	private void Say()
	{
		// The threshold is at least 400, so a short viewport of 300 still needs the page 400 below
		// Rest.
		bool visible = _scroll.Offset.Y - Rest > System.Math.Max(_scroll.Viewport.Height, 400);
		Card.Opacity = visible ? 1 : 0;
		Card.IsHitTestVisible = visible;
		// Faded out, it also leaves the tab order and the accessibility tree.
		_top.IsTabStop = visible;
		_top.Focusable = visible;
		AutomationProperties.SetAccessibilityView(_top, visible ? AccessibilityView.Default : AccessibilityView.Raw);
	}

	/// <summary>The offset that counts as the top of the page.</summary>
	public double Rest { get; set; }

	/// <summary>
	/// Glides back to <see cref="Rest"/>. The glide starts at most a viewport away, so a long
	/// page is not scrolled through; without motion, or with nothing to travel, it jumps.
	/// </summary>
	public void ToTop()
	{
		var rise = ++_rising;
		double room = _scroll.Viewport.Height;
		// Signed distance capped at one viewport: with a viewport of 800 and the page 5000 below
		// Rest, the glide covers 800.
		double from = Math.Clamp(_scroll.Offset.Y - Rest, -room, room);
		// Under half a pixel counts as nothing to travel, and a missing TopLevel also means a
		// jump.
		var top = Motion.Enabled && !(Math.Abs(from) < 0.5) ? TopLevel.GetTopLevel(_scroll) : null;
		if (top is null) { Gliding = false; _scroll.Offset = new Vector(_scroll.Offset.X, Rest); return; }

		var ease = Motion.Ease;
		var clock = System.Diagnostics.Stopwatch.StartNew();
		var span = TimeSpan.FromMilliseconds(260);

		Gliding = true;
		// Jump to within a viewport first; the rest is eased.
		_scroll.Offset = new Vector(_scroll.Offset.X, Rest + from);
		// From here each frame asks for the next one until the time span is spent.
		top.RequestAnimationFrame(Step);

		void Step(TimeSpan _)
		{
			// A newer glide, hold or wheel tick has taken over; this chain ends without touching
			// the offset.
			if (rise != _rising) return;
			// Progress from 0 to 1 over 260 ms; the offset moves from Rest + from to Rest as the
			// ease runs.
			double t = Math.Min(1, clock.Elapsed / span);
			_scroll.Offset = new Vector(_scroll.Offset.X, Rest + from * (1 - ease.Ease(t)));
			if (t < 1) top.RequestAnimationFrame(Step);
			else Gliding = false;
		}
	}

	/// <summary>True while the page glides to the top, and only until the reader takes the wheel.</summary>
	public bool Gliding { get; private set; }

	/// <summary>How far below <see cref="Rest"/> the viewport stands right now.</summary>
	public double Place => _scroll.Offset.Y - Rest;

	/// <summary>
	/// Puts the reader back where they were and keeps them there: re-applied on each layout pass
	/// for <see cref="HeldFor"/>, because a list whose shape is still moving does not hold its own
	/// offset. Reader input on <see cref="_scroll"/> ends the hold early.
	/// </summary>
	public void PutBack(double place)
	{
		// A newer PutBack or a press, key or wheel tick changes _holding and ends this hold.
		var hold = ++_holding;
		_rising++;                        // stops a glide in flight
		Gliding = false;
		var clock = System.Diagnostics.Stopwatch.StartNew();

		void Reapply()
		{
			// Never targets an offset above zero, even if Rest + place is negative.
			double target = Math.Max(0, Rest + place);
			// Only while the page can scroll that far down, and only when the offset
			// actually differs: a write re-layouts every descendant.
			if (_scroll.Extent.Height - _scroll.Viewport.Height + 0.5 < target) return;
			if (Math.Abs(_scroll.Offset.Y - target) > 0.5) _scroll.Offset = new Vector(_scroll.Offset.X, target);
		}

		Reapply();
		void Tick(object? sender, EventArgs e)
		{
			// The handler removes itself on the first pass after the hold ends, not at the moment
			// it ends.
			if (hold != _holding || clock.Elapsed > HeldFor) { _scroll.LayoutUpdated -= Tick; return; }
			Reapply();
		}
		// Per layout pass: that is when a position can move.
		_scroll.LayoutUpdated += Tick;
	}

	// How long a restored position is held.
	private static readonly TimeSpan HeldFor = TimeSpan.FromSeconds(3);
}
