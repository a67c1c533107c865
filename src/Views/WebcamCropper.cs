using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Garmeza.Gui.Views;

// The picture, with a crop box over it. The box is written to the choices once the mouse lets go,
// and a circle or a rounded box is outlined over it.
public sealed class WebcamCropper : Panel
{
    private readonly WebcamChoices _choices;
    private readonly WebcamSource _source;
    private readonly Underneath _shown;
    private readonly CropOverlay _overlay;
    private CropBox? _box;
    private (PixelSize Picture, Rect Crop, bool FlipHorizontal, bool FlipVertical, bool Circle)? _built;

    public WebcamCropper(WebcamChoices choices, WebcamSource source)
    {
        _overlay = new CropOverlay { ClipToBounds = false };
        _choices = choices;
        _source = source;
        _shown = new Underneath(this);
        Children.Add(_shown);
        Children.Add(_overlay);
        Margin = new Thickness(12);

        _overlay.Changed += () => _shown.InvalidateVisual();
        // The box is noted when the mouse is taken, so a release can tell whether anything moved.
        // With no box yet, an empty box is noted.
        _overlay.Took += () => { _took = _box?.Box ?? new PixelRect(); _held = true; };
        // Handled releases are listened to as well, since the overlay may mark the release as
        // handled itself.
        _overlay.AddHandler(InputElement.PointerReleasedEvent,
            (_, _) => Released(), Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        // If the mouse is lost without a release, the box is still ended and written.
        _overlay.AddHandler(InputElement.PointerCaptureLostEvent,
            (_, _) => Released(), Avalonia.Interactivity.RoutingStrategies.Direct, handledEventsToo: true);

        // The cropper follows the source only while it is on screen, and leaves the source once it
        // is taken off, so a closed pane gets no more reports.
        AttachedToVisualTree += (_, _) => { _source.Changed += Follow; _source.Join(this); Follow(); };
        DetachedFromVisualTree += (_, _) => { _source.Changed -= Follow; _source.Leave(this); };
    }

    /// <summary>
    /// A picture the source has not sized yet still gets at least 16 by 16 pixels. This keeps the
    /// fifth sizes and the divisions in Write above zero.
    /// </summary>
    private PixelSize PictureSize => new(Math.Max(16, (int)Math.Round(_source.Size.Width)),
                                         Math.Max(16, (int)Math.Round(_source.Size.Height)));

    // While someone draws the box themselves, nothing the camera or the choices report starts it over.
    public void Follow()
    {
        // While the box is held, only the picture is redrawn. Building the box again here would
        // throw away the drag.
        if (_box is { Holding: true })
        {
            _shown.InvalidateVisual();
            return;
        }

        var picture = PictureSize;
        var crop = _choices.Crop;
        var circle = _choices.Shape == "circle";
        var key = (picture, crop, _choices.FlipHorizontal, _choices.FlipVertical, circle);
        // The box is only built again when the picture size, the crop, a flip or the circle choice
        // has changed. A repeat report with the same values keeps the box the user is working on.
        if (_built != key || _box is null)
        {
            // The stored box is in the unflipped orientation. A circle is drawn square.
            var shown = Shown(circle ? WebcamPlace.Square(crop, picture.Width, picture.Height) : crop);
            // Shown works in shares of the picture, so the box is scaled to pixels here. For
            // example, a share of 0.25 on a 640 wide picture starts the box at x 160.
            var box = new PixelRect((int)Math.Round(shown.X * picture.Width), (int)Math.Round(shown.Y * picture.Height),
                                    (int)Math.Round(shown.Width * picture.Width), (int)Math.Round(shown.Height * picture.Height));
            // The smallest box is one fifth of each side of the picture. A circle takes the larger
            // of the two, but never more than the box it starts from.
            var smallestWidth = (int)Math.Ceiling(picture.Width * 0.2);
            var smallestHeight = (int)Math.Ceiling(picture.Height * 0.2);
            if (circle)
                smallestWidth = smallestHeight = Math.Min(Math.Max(smallestWidth, smallestHeight),
                    Math.Min(box.Width, box.Height));
            _box = new CropBox(picture) { SmallestWidth = smallestWidth, SmallestHeight = smallestHeight };
            _box.Use(box, circle ? 1 : 0);
            _overlay.Edit(_box);
            _built = key;
        }

        _overlay.IsEnabled = _choices.Enabled;
        _shown.InvalidateVisual();
        _overlay.InvalidateVisual();
    }

    // Where a crop lands once the picture is flipped. The same step turns it back again.
    private Rect Shown(Rect crop)
    {
        // Mirroring about the middle moves the far edge to where the near edge was: a crop from
        // 0.1 to 0.4 lands from 0.6 to 0.9. Doing it twice gives back the first crop.
        var x = _choices.FlipHorizontal ? 1 - crop.Right : crop.X;
        var y = _choices.FlipVertical ? 1 - crop.Bottom : crop.Y;
        return new Rect(x, y, crop.Width, crop.Height);
    }

    // Set when the overlay takes the mouse, so only a release after that writes the box.
    private bool _held;

    // The box as it was when the overlay took the mouse. A release that leaves it so writes nothing.
    private PixelRect _took;

    private void Released()
    {
        // Only a release that follows a take writes, so a second release or a lost capture after a
        // release does nothing.
        if (!_held)
            return;
        _held = false;
        if (_box is { Holding: true })
            _box.End();
        Write();
    }

    // Writes the box as a share of the picture, in the orientation the choices keep it.
    private void Write()
    {
        if (_box is null || _box.Box == _took)
            return;
        var picture = _box.Picture;
        var draw = _box.Box;
        if (_choices.Shape == "circle")
        {
            // A box smaller than a fifth of the longer side is replaced by a square of that size,
            // no larger than the shorter side, over the middle of the box that was drawn.
            var least = (int)Math.Ceiling(Math.Max(picture.Width, picture.Height) * 0.2);
            if (draw.Width < least || draw.Height < least)
            {
                // The square is never larger than the shorter side, so the clamp below always has
                // room. For example, on 1280 by 720 the least side is 256; a 100 by 300 box
                // centred at (400, 300) becomes 256 square at (272, 172).
                var side = Math.Min(least, Math.Min(picture.Width, picture.Height));
                var middleX = draw.X + draw.Width / 2;
                var middleY = draw.Y + draw.Height / 2;
                draw = new PixelRect(Math.Clamp(middleX - side / 2, 0, picture.Width - side),
                                     Math.Clamp(middleY - side / 2, 0, picture.Height - side),
                                     side, side);
            }
        }

        var unflipped = new Rect((double)draw.X / picture.Width, (double)draw.Y / picture.Height,
            (double)draw.Width / picture.Width, (double)draw.Height / picture.Height);
        var shown = Shown(unflipped);
        // A box within one part in ten thousand of the whole picture is stored as the whole, so
        // rounding of pixels does not leave a crop a hair short of it.
        var whole = shown.Width > 0.9999 && shown.Height > 0.9999;
        _choices.Set("crop", whole ? "0,0,1,1" : WebcamChoices.CropWord(shown));
    }

    public void Whole()
    {
        // Only the crop changes. A flip and a shape stay as they are.
        _choices.Set("crop", "0,0,1,1");
    }

    // The whole picture, flipped as chosen, with the chosen shape outlined over the box.
    private sealed class Underneath : Control
    {
        private readonly WebcamCropper _owner;

        public Underneath(WebcamCropper owner) => _owner = owner;

        public override void Render(DrawingContext context)
        {
            var picture = _owner._overlay.Placed;
            // Until the overlay has placed the picture, there is nothing to draw into.
            if (picture.Width < 1 || picture.Height < 1)
                return;
            var choices = _owner._choices;
            WebcamDrawing.Draw(context, _owner._source.Picture, picture,
                               new Rect(0, 0, 1, 1), choices.FlipHorizontal, choices.FlipVertical,
                               "rectangle", 0, Colors.White, 0.18, _owner._source.Dark);
            // A circle or a rounded box is outlined over the box in a dashed line.
            if (_owner._box is { } box && choices.Shape != "rectangle")
            {
                var overlay = _owner._overlay;
                var at = new Rect(overlay.ToScreen(new PixelPoint(box.Box.X, box.Box.Y)),
                                  overlay.ToScreen(new PixelPoint(box.Box.Right, box.Box.Bottom)));
                if (choices.Shape == "circle")
                {
                    var width = Math.Min(at.Width, at.Height);
                    context.DrawEllipse(null, ShapeLine, at.Center, width / 2, width / 2);
                }
                else
                {
                    // Radius is a share of the shorter side of the box on screen, so the rounding
                    // keeps its look as the box is resized.
                    var corner = choices.Radius * Math.Min(at.Width, at.Height);
                    context.DrawRectangle(null, ShapeLine, at, corner, corner);
                }
            }
        }
    }

    private static readonly IPen ShapeLine = new Pen(new SolidColorBrush(Color.FromArgb(0xCC, 0xF5, 0xF5, 0xF5)), 1,
        new DashStyle(new double[] { 3, 3 }, 0));
}

// A corner, offsets and a size kept for each game, the most recent first, written as one line of text.
public sealed class WebcamPlaces
{
    private static readonly string[] Corners = new[] { "top_left", "top_right", "bottom_left", "bottom_right" };
    private readonly List<(string Game, WebcamSpot Spot)> _kept = new();

    public IEnumerable<string> Games => _kept.Select(one => one.Game);

    public static WebcamPlaces Parse(string text)
    {
        var places = new WebcamPlaces();
        // A null text reads as empty. Empty entries between bars are dropped.
        foreach (var entry in (text ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            // An entry with no game before its last colon is skipped.
            var colon = entry.LastIndexOf(':');
            var game = colon > 0 ? entry[..colon].Trim() : "";
            var parts = colon > 0 ? entry[(colon + 1)..].Split(',') : Array.Empty<string>();
            // An entry is dropped if it has no game, once 64 are kept, if the fields are not four,
            // if the corner is unknown, if a game repeats without regard to case (the first one
            // wins), or if a number does not read.
            if (game.Length == 0 || places._kept.Count >= 64
                || parts.Length != 4 || !Corners.Contains(parts[0].Trim())
                || places._kept.Any(one => string.Equals(one.Game, game, StringComparison.OrdinalIgnoreCase))
                || !Number(parts[1], out var x) || !Number(parts[2], out var y)
                || !int.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out var size))
                continue;
            places._kept.Add((game, new WebcamSpot(parts[0].Trim(), x, y, size)));
        }

        return places;
    }

    // An empty share stays unset. Any other must be a finite number and is kept between 0 and 1.
    internal static bool Number(string part, out double? share)
    {
        share = null;
        part = part.Trim();
        if (part.Length == 0)
            return true;
        if (!double.TryParse(part, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            return false;
        share = Math.Clamp(value, 0, 1);
        return true;
    }

    public override string ToString() => string.Join("|", _kept.Select(one => string.Join(",", new[]
    {
        one.Game + ":" + one.Spot.Corner,
        one.Spot.X is { } xx ? xx.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : "",
        one.Spot.Y is { } yy ? yy.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : "",
        one.Spot.SizePercent.ToString(System.Globalization.CultureInfo.InvariantCulture),
    })));

    public WebcamSpot? For(string game)
    {
        if (string.IsNullOrWhiteSpace(game))
            return null;
        foreach (var (savedGame, spot) in _kept)
            if (savedGame.Equals(game.Trim(), StringComparison.OrdinalIgnoreCase))
                return spot with { SizePercent = Math.Clamp(spot.SizePercent, 10, 50) };
        return null;
    }

    // True when a place was kept for the game and is now gone.
    public bool Forget(string game)
        => !string.IsNullOrWhiteSpace(game) && _kept.RemoveAll(one => string.Equals(one.Game, game.Trim(),
            StringComparison.OrdinalIgnoreCase)) > 0;

    public void Remember(string game, WebcamSpot spot)
    {
        game = game.Trim();
        // A game holding a bar or a colon would break the line ToString writes, so it is not kept.
        if (game.Length == 0 || game.Contains('|') || game.Contains(':') || !Corners.Contains(spot.Corner))
            return;
        _kept.RemoveAll(one => string.Equals(one.Game, game, StringComparison.OrdinalIgnoreCase));
        // The newest goes first. Past 64 the oldest at the end are dropped, matching the limit
        // Parse keeps.
        _kept.Insert(0, (game, spot));
        while (_kept.Count > 64)
            _kept.RemoveAt(_kept.Count - 1);
    }
}
