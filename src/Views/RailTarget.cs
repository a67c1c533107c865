using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;
using Language = Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Views;

// The rail's target button: the bare program icon when a game is picked, a crosshair when
// not, and the recorder's words beside it once there is room. The Automation name matters:
// the button's words are split across controls, so without it a screen reader would hear a
// broken sentence or nothing at all, and the state is painted in colour, which alone is not
// a description either.
public sealed class RailTarget : Decorator
{
	public event Action? RequestGameList;
	public event Action? RequestNoEncoder;

	// What is pictured now, so an update does not reload one that has not changed.
	string _pictured = "";

	EngineStats? _stats;
	bool _compact;
	bool _notConnected;
	Button? _target;
	TextBlock? _targetGlyph;
	Image? _targetPicture;
	TextBlock? _targetWords;
	TextBlock? _targetState;
	TextBlock? _targetFigure;

	public RailTarget()
	{
		Margin = new Thickness(0, 4, 0, 0);
		Build();
	}

	public bool Compact
	{
		set
		{
			if (_compact == value)
				return;

			_compact = value;
			Build();
		}
	}

	public void Update(EngineStats? stats)
	{
		_stats = stats;
		FollowTarget();
	}

	public bool NotConnected
	{
		set
		{
			if (_notConnected == value)
				return;

			_notConnected = value;
			FollowTarget();
		}
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);

		// Subscribed only while attached, so a detached rail is not held by Language and rebuilt
		// for nothing.
		Language.Changed += Build;
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);

		Language.Changed -= Build;
	}

	void Build()
	{
		AddTarget();
		Update(_stats);
	}

	void AddTarget()
	{
		_targetGlyph = Icons.Ink("\uF5B7", 18);

		// The program's own icon, over the glyph rather than in place of it: an icon that
		// fails to read leaves the target indistinguishable from none at all, and a network
		// path can take seconds to answer.
		_targetPicture = new Image
		{
			Width = 28,
			Height = 28,
			IsVisible = false,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		RenderOptions.SetBitmapInterpolationMode(_targetPicture, BitmapInterpolationMode.HighQuality);

		// The glyph inside its own plain panel rather than the button: a Viewbox's design
		// size goes into the button's own minimum height and stretches the whole row, which
		// is where the oversized icon comes from in the compact rail.
		var glyphStage = new Panel { ClipToBounds = false };
		glyphStage.Children.Add(_targetGlyph);

		var stage = new Panel { ClipToBounds = false, Opacity = 0.85, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		stage.Children.Add(glyphStage);
		stage.Children.Add(_targetPicture);

		// Glyph before words in both rails: the capture button's own order everywhere.
		_target = RailActions.MakeRow(stage, _compact, out _targetWords, out _targetState, out _targetFigure);
		_target.Click += (_, _) =>
		{
			// Read when clicked, not when built: the same handler serves every later refresh, so
			// it must decide on the stats current at the click.
			var stats = _stats;

			if (stats is { Running: true, NoEncoder: true })
				RequestNoEncoder?.Invoke();
			else
				RequestGameList?.Invoke();
		};

		// The three spans read as one sentence to a sighted eye, and to a reader they are
		// three announcements with nothing between them - worst of all when the state and
		// the figure arrive as two announcements of the same refresh. Names only: a live
		// name is re-announced on every change.
		if (_targetWords != null)
			_targetWords.Name = "TargetWords";

		if (_targetState != null)
			_targetState.Name = "TargetState";

		if (_targetFigure != null)
			_targetFigure.Name = "TargetFigure";

		Child = _target;
		// Build replaces every control, so the new image starts empty; forgetting what was
		// pictured makes the next update load the icon again instead of skipping it as unchanged.
		_pictured = "";
	}

	void FollowTarget()
	{
		if (_target == null || _targetGlyph == null || _targetPicture == null)
			return;

		var stats = _stats;

		string line;
		IBrush? lineColour = null;

		// Not connected only wins while no stats have arrived; once any stats exist, their Running
		// flag decides the line instead.
		if (stats == null && _notConnected)
		{
			line = Language.Of("Not connected");
			lineColour = Palette.Red;
		}
		else if (stats is not { Running: true })
		{
			line = Language.Of("Service not running");
			lineColour = Palette.TextSecondary;
		}
		else if (stats.NoEncoder)
		{
			line = Language.Of("Can't record here");
			lineColour = Palette.Red;
		}
		else if (stats.NoTarget)
		{
			line = Language.Of("No game");
		}
		else
		{
			var programName = ProgramNames.Known(stats.TargetPath);
			// Falls from the known program name to the target's name, then its description, so an
			// unnamed target still shows something; "Stopped" only when all three are empty.
			line = programName is { Length: > 0 } named ? named :
				stats.TargetName.Length > 0 ? stats.TargetName :
				stats.TargetDescription.Length > 0 ? stats.TargetDescription : Language.Of("Stopped");
		}

		// The figure answers "has the buffer filled, or is it still climbing": a climbing
		// number reads as lag, a settled one ("96s") reads as capacity.
		var figure = stats is not { Running: true } ? "" :
			stats.Recording ? stats.RecordingSize :
			stats.NoTarget ? "" :
			stats.BufferedSeconds < 0.5 ? "" :
			string.Format(Language.Numbers, Language.Of("{0}s"), Math.Round(stats.BufferedSeconds).ToString("0", Language.Numbers));

		var (state, stateColour) = State(stats);

		// Set from the status word before the elapsed clock replaces it, so a screen reader hears
		// "Recording" rather than a time that changes every second.
		AutomationProperties.SetName(_target, state.Length > 0 ? $"{line} · {state}" : line);

		// The elapsed time ticking on the button is the live happening, not a status beside it.
		if (stats is { Running: true, Recording: true })
			state = RailActions.Elapsed(stats);

		if (_targetWords != null && _targetState != null && _targetFigure != null)
		{
			_targetWords.Text = line;

			if (lineColour != null)
				_targetWords.Foreground = lineColour;
			else
				_targetWords.ClearValue(TextBlock.ForegroundProperty);

			_targetState.IsVisible = state.Length > 0;

			// No game but still capturing: the line is the status, not a problem.
			if (stats is { Running: true, NoTarget: true, NoEncoder: false })
				stateColour = Palette.TextSecondary;

			// The no-game line holds a whole sentence: one line when a state shows beside
			// it, up to two when it stands alone.
			_targetWords.TextWrapping = state.Length > 0 ? TextWrapping.NoWrap : TextWrapping.Wrap;
			_targetWords.MaxLines = state.Length > 0 ? 1 : 2;

			// The elapsed clock keeps the primary text colour, set the same way in both rails.
			if (stats is { Running: true, Recording: true })
			{
				_targetState.Text = state;
				_targetState.ClearValue(TextBlock.ForegroundProperty);
			}
			else
			{
				Palette.Word(_targetState, state, stateColour ?? Palette.Accent);
			}

			// The separator belongs to the figure, so it only appears when a state word sits
			// before it; a figure alone reads "96s", not " · 96s".
			_targetFigure.Text = state.Length > 0 && figure.Length > 0 ? $" · {figure}" : figure;
			_targetFigure.IsVisible = figure.Length > 0;
			ToolTip.SetTip(_target, stats is { Running: true, NoEncoder: true } ? HardwareLimits.NoEncoder : null);
		}
		else
		{
			// Without the split spans the tooltip carries the whole sentence, skipping empty parts
			// so no stray separators appear.
			var parts = new[] { line, state, figure }.Where(line => line.Length > 0);
			ToolTip.SetTip(_target, stats is { Running: true, NoEncoder: true } ? line + "\n" + HardwareLimits.NoEncoder : string.Join(" · ", parts));
		}

		var noEncoder = stats is { Running: true, NoEncoder: true };
		// Empty means no program icon: not running, no target, or no encoder all keep the glyph.
		var picture = stats is { Running: true, NoTarget: false } && !noEncoder ? stats.TargetPath : "";
		// The decided cases name their own figure: a clock for waiting on a game, a
		// monitor for a screen, the crosshair otherwise.
		var glyph = noEncoder ? "\uEEE3" :
			stats is { Running: true, NoTarget: true } ? "\uE967" :
			stats is { TargetIsWindow: false, Running: true } ? "\uE685" : "\uF5B7";
		Icons.Dress(_targetGlyph, glyph, 18);

		// The decided cases colour their own glyph with the line colour.
		var tinted = (stats is not { Running: true } || stats.NoTarget) || noEncoder;

		if (lineColour != null && tinted)
			_targetGlyph.Foreground = lineColour;
		else
			_targetGlyph.ClearValue(TextBlock.ForegroundProperty);

		// A changed path hides the old icon straight away, so a stale program never shows while
		// the new one is loading.
		if (picture != _pictured)
		{
			_pictured = picture;
			_targetPicture.IsVisible = false;
			_targetGlyph.IsVisible = true;

			if (picture.Length > 0)
				_ = PictureAsync(picture);
		}
	}

	// The engine's state as a word and its colour.
	internal static (string Label, IBrush? Colour) State(EngineStats? stats)
	{
		// No state word when stopped or without an encoder; the line already says it, and the pair
		// would repeat itself.
		if (stats is not { Running: true, NoEncoder: false })
			return ("", null);

		if (stats.Recording)
			return (Language.Of("Recording"), Palette.Red);

		// Checked after Recording, so a recording that reports Paused still reads as Recording.
		if (stats.Paused)
			return (Language.Of("Stopped"), Palette.Accent);

		if (stats.ScreenshotsOnly)
			return (Language.Of("Screenshots only"), Palette.TextSecondary);

		if (stats.NoTarget)
			return (Language.Of("Waiting for a game"), Palette.TextSecondary);

		// A game is bound but nothing is being captured.
		if (!stats.Capturing)
			return (Language.Of("Not recording"), Palette.Red);

		return (Language.Of("Active"), Palette.Green);
	}

	// The icon above, loaded rather than read: a file:// URI can stall on a network path,
	// and the glyph has to stay until it lands.
	async Task PictureAsync(string path)
	{
		Bitmap? picture;

		try
		{
			picture = await AppIcons.LoadAsync(path, 48);
		}
		catch (Exception)
		{
			// This keeps the target on its glyph.
			picture = null;
		}

		// Path compared with _pictured after the await: a load that finishes after the target
		// moved on, or after a rebuild, must not put the old icon over the new target.
		if (picture == null || path != _pictured || _targetPicture == null || _targetGlyph == null)
			return;

		_targetPicture.Source = picture;
		_targetPicture.IsVisible = true;
		_targetGlyph.IsVisible = false;
	}
}
