using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The settings screen, composed section by section.</summary>
public partial class SettingsView : UserControl
{
    // The overlays page's own state: the clock its previews share, the test background's parts and
    // the webcam the previews show.
    OverlayClock? _overlayClock;
    TestBackground? _overlaysBackground;
    WebcamSource? _webcamSource;

    /// card for drawing, with the grip on top; slim is the same card without the chip or the
    /// info mark, for the card being dragged.
    OverlayCard BuildOverlayCard(string id, string name, string glyph, SettingDescriptor enabled,
                                 Control rows, bool slim = false)
    {
        var grip = new Grip();
        AutomationProperties.SetName(grip, Language.Of("Drag left to put it on top, or right to put it under"));

        var chip = Icons.Ink(glyph, 18, null);
        chip.VerticalAlignment = VerticalAlignment.Center;
        chip.HorizontalAlignment = HorizontalAlignment.Center;
        chip.Opacity = 0.9;

        var title = new TextBlock { Text = name, FontSize = 15, FontWeight = FontWeight.SemiBold,
                                    TextTrimming = TextTrimming.CharacterEllipsis };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Children = { title } };
        // The info mark and title tooltip appear only when the setting has a description; the slim
        // card still builds the mark but hides it.
        if (enabled.Description.Length > 0)
        {
            ToolTip.SetTip(title, enabled.Explains);
            var info = Icons.Ink("\uEA88", 12, null);    // the "i" mark; the transparent wash below makes it hit-testable
            info.Foreground = Palette.QuietMark;
            info.Classes.Add("info");
            var infoHit = new Border { Height = 18, VerticalAlignment = VerticalAlignment.Center,
                                       Margin = new Avalonia.Thickness(7, 0, 0, 0),
                                       Background = Brushes.Transparent, Child = info };
            ToolTip.SetTip(infoHit, enabled.Explains);
            // The mark stays in the header while hidden, presumably so both cards hold the same
            // controls.
            infoHit.IsVisible = !slim;
            head.Children.Add(infoHit);
        }
        head.VerticalAlignment = VerticalAlignment.Center;

        Control toggle = BuildEditor(enabled);
        toggle.VerticalAlignment = VerticalAlignment.Center;
        // The toggle's accessible description is left empty when there is nothing to explain.
        SettingRow.Name(toggle, enabled.Name, enabled.Description.Length > 0 ? enabled.Explains : "");

        // The columns are grip, chip, title, toggle and a fixed 12 at the end; the transparent
        // background lets pointer events land on the whole row.
        var headGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,12"),
                                  MinHeight = 44, Background = Brushes.Transparent,
                                  // the whole row is the grip
                                  Cursor = new Cursor(StandardCursorType.Hand) };
        headGrid.Children.Add(grip);
        var chipHost = new Border { Width = 26, Margin = new Avalonia.Thickness(0, 0, 8, 0), Child = chip,
                                    IsVisible = !slim };
        Grid.SetColumn(chipHost, 1);
        headGrid.Children.Add(chipHost);
        Grid.SetColumn(head, 2);
        headGrid.Children.Add(head);
        Grid.SetColumn(toggle, 3);
        headGrid.Children.Add(toggle);
        rows.Margin = new Avalonia.Thickness(12, 0, 12, 4);

        // Lit is drawn under the header and starts hidden; Over turns it on and off as the pointer
        // enters and leaves.
        var lit = new Border { Background = Palette.Hover, IsVisible = false,
                               CornerRadius = new CornerRadius(2, 2, 0, 0) };
        var card = new OverlayCard(id, rows, grip)
        {
            Focusable = true,
            Head = headGrid,
            Toggle = toggle,
            Title = title,
            Lit = lit,
            Sign = chip,
            Background = Brushes.Transparent,   // the glass behind is seen right through the card
            CornerRadius = new CornerRadius(3, 3, 0, 0),
            BorderBrush = Palette.SurfaceEdge,
            BorderThickness = new Avalonia.Thickness(1, 1, 1, 0),
            Child = new Panel { Children = { lit, headGrid } }
        };
        card.PointerEntered += (_, _) => card.Over(true);
        card.PointerExited += (_, _) => card.Over(false);
        AutomationProperties.SetName(card, name);
        AutomationProperties.SetControlTypeOverride(card, AutomationControlType.TabItem);
        return card;
    }

    private async Task<(string? path, bool reset)> ChooseTestBackgroundAsync(SettingsModel model,
                                                            bool chosen = false)
    {
        // Without a top-level window there is neither a modal layer nor a file picker to show, so
        // the choice counts as cancelled.
        var head = TopLevel.GetTopLevel(this);
        if (head is null)
        {
            return (null, false);
        }
        // The choice card is only offered when Library stars have been handed over and no other
        // modal is open; otherwise the computer's file picker opens straight away.
        if (_libraryStars is { } stars)
        {
            var layer = ModalLayer.For(this);
            if (layer is not null && !layer.IsOpen)
            {
                var way = new AddChoiceCard(Language.Of("Choose a test background"),
                    chosen
                        ? Language.Of("Back to your latest screenshot.") : null);
                await layer.ShowAsync(way);
                if (way.Reset)
                {
                    return (null, true);
                }
                if (way.Library is not { } yes)  // Escape or the scrim: nothing changes
                {
                    return (null, false);
                }
                // A false answer here falls through to the computer's file picker below.
                if (yes)
                {
                    var pick = new LibraryPickCard(Language.Of("Choose a test background from the Library"),
                        _ => Language.Of("Use"), model, stars,
                        _libraryFolders?.Invoke() ?? new(), false, false);
                    await layer.ShowAsync(pick);
                    // Closing the Library card without a pick gives a null path, which the caller
                    // treats as cancelled.
                    return (pick.Result.Count > 0 ? pick.Result[0] : null, false);
                }
            }
        }
        var both = PreviewPictures.Pictures.Concat(PreviewPictures.Videos).ToList();
        var chosen_ = await head.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Language.Of("Choose a test background"),
            AllowMultiple = false,
            SuggestedStartLocation = await FolderAt(head, FileKinds.FolderFor(model, FileKind.Screenshot)),
            FileTypeFilter =
            [
                new (Language.Of("Pictures and videos")) { Patterns = both },
                new (Language.Of("Pictures"))            { Patterns = PreviewPictures.Pictures },
                new (Language.Of("Videos"))              { Patterns = PreviewPictures.Videos }
            ]
        });
        // A file with no local path, such as one from a non-local storage provider, comes back as
        // null and is treated as cancelled.
        return (chosen_.Count > 0 ? chosen_[0].TryGetLocalPath() : null, false);
    }


    /// <summary>A `Key=Value` overlay line, lit while it is picked or under
    /// the cursor.</summary>
    private sealed partial class OverlayCard : Border
    {
        public void Over(bool over)
        {
            _over = over;
            Wear();
        }

        private void Wear()
        {
            // The surface fill and full-strength accent show only while the card is picked.
            // Hovering alone shows the accent at half strength.
            Background = _picked ? Palette.Surface : Brushes.Transparent;
            Lit.IsVisible = _picked || _over;
            Lit.Opacity = _picked ? 1 : .5;
            Sign.Opacity = _picked ? .9 : .55;
        }
    }

    /// <summary>The handle on the card's far edge. It lingers out of the way
    /// until the keyboard lands on the grip.</summary>
    private sealed class Grip : Border
    {
        public Grip()
        {
            Child = Chrome.Dots(2, 3, 3, Palette.Grey);
            Background = Brushes.Transparent;
            Opacity = .55;
            Padding = new Thickness(12, 6, 8, 6);
            CornerRadius = new CornerRadius(4);
            BorderThickness = new Thickness(1.5);
            VerticalAlignment = VerticalAlignment.Center;
            Focusable = true;
            Cursor = new Cursor(StandardCursorType.Hand);
        }

        protected override void OnGotFocus(FocusChangedEventArgs e)
        {
            base.OnGotFocus(e);
            // The grip is only lit when focus arrives by Tab or arrow keys. A mouse click leaves
            // it faint.
            if (e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
            {
                Opacity = 1;
                BorderBrush = Palette.Grey;
            }
        }

        protected override void OnLostFocus(FocusChangedEventArgs e)
        {
            base.OnLostFocus(e);
            Opacity = .55;
            BorderBrush = null;
        }
    }

    /// <summary>One source being tried: where it sits in the stage, the
    /// slot that frames it, and a control for each kind it can take.</summary>
    private sealed class PreviewStage
    {
        public WebcamStage? Stage { get; set; }
        public Control? Slot { get; set; }
        public required WebcamPreview Picture { get; init; }
        public required WebcamPreview Camera { get; init; }
        public required OverlayPreview Keys { get; init; }
        public required CaptionsPreview Said { get; init; }
        public required Border Opening { get; init; }
    }

    /// <summary>The controls at the foot of the stage: one corner control on
    /// each side and a run centred between them. When a corner's full label
    /// would crowd the run, it is told to shorten, and every slot stays on
    /// the one line.</summary>
    private sealed class PreviewFoot : Panel
    {
        private double _leadingFull, _trailingFull;
        private bool _leadingCompact, _trailingCompact;

        /// The left corner control; it shortens when the run needs its room.
        public required Control? Leading { get; init; }

        /// The run's centre piece, at `FirstCentre` when given.
        public required Control? Middle { get; init; }

        /// A second run beside the first, centred at `SecondCentre` when given.
        public required Control? Second { get; init; }

        /// The right corner control; it shortens too.
        public required Control? Trailing { get; init; }

        /// Where the centred run lands; without it, the panel's middle line.
        public required Func<double?> FirstCentre { get; init; }

        /// Where the second run's centre lands; without it the run follows
        /// the first eight pixels on.
        public required Func<double?> SecondCentre { get; init; }

        public required Action<Control, bool> Compact { get; init; }

        protected override Size MeasureOverride(Size availableSize)
        {
            var done = 0d;
            foreach (var one in Children)
            {
                // An infinite size lets each child report its natural, unclipped width, which the
                // corner tests rely on.
                one.Measure(Size.Infinity);
                done = Math.Max(done, one.DesiredSize.Height);
            }

            // Each corner keeps the width its long label rests at, so one
            // told to shorten has somewhere to be wide again come a resize.
            Control? corner;
            // The full width is recorded only while the corner is not compact. Otherwise the
            // shortened width would overwrite it and the corner could never be judged wide enough
            // to grow back.
            if ((corner = Leading) != null && !_leadingCompact) _leadingFull = corner.DesiredSize.Width;
            if ((corner = Trailing) != null && !_trailingCompact) _trailingFull = corner.DesiredSize.Width;
            // With an unbounded width the panel asks for no width at all and takes whatever it is
            // given.
            return new Size(double.IsFinite(availableSize.Width) ? availableSize.Width : 0, done);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // A missing or hidden control takes up no width, so the corner margins drop out too.
            double Width(Control? one) => one is not { IsVisible: true } ? 0 : one.DesiredSize.Width;
            var wide = finalSize.Width;
            var tall = finalSize.Height;

            void Lay(Control? one, double x)
            {
                if (one == null) return;
                // x is rounded to a whole pixel so the text lands on the pixel grid. The control
                // is centred vertically in the row.
                one.Arrange(new Rect(Math.Round(x), (tall - one.DesiredSize.Height) / 2,
                    one.DesiredSize.Width, one.DesiredSize.Height));
            }

            var middle = Width(Middle);
            var row = FirstCentre?.Invoke() ?? wide / 2;
            var upper = row - middle / 2;
            var width = Width(Second);
            var second = Second is { IsVisible: true } && SecondCentre?.Invoke() is { } half
                ? half - width / 2
                : upper + middle + 8;
            // top and bottom span both runs, whichever of them comes first.
            var top = Second is { IsVisible: true } ? Math.Min(upper, second) : upper;
            var bottom = Second is { IsVisible: true } ? Math.Max(upper + middle, second + width) : upper + middle;

            // A corner shortens once its full label would reach the run.
            var shortenLeading = Leading != null && _leadingFull + 8 > top;
            // A corner shortens when its full width plus the 8-pixel margin would meet the run.
            // For example, a leading label 120 wide against a run starting at 100 gives 128 > 100,
            // so it shortens. The full width is used rather than the current one, so a shortened
            // corner grows back once there is room.
            var shortenTrailing = Trailing != null && bottom + 8 + _trailingFull > wide;
            // Compact is only called when a decision flips. Calling it on every arrange would
            // restyle the corners each pass and post a new measure each time, without end.
            if (shortenLeading != _leadingCompact || shortenTrailing != _trailingCompact)
            {
                _leadingCompact = shortenLeading;
                _trailingCompact = shortenTrailing;
                if (Leading != null) Compact?.Invoke(Leading, shortenLeading);
                if (Trailing != null) Compact?.Invoke(Trailing, shortenTrailing);
                // A label receiving a new width can only be measured on
                // the pass after this one.
                Dispatcher.UIThread.Post(InvalidateMeasure);
            }

            // The run slides clear of whichever corner it would cross; the
            // left one wins.
            var left = Width(Leading) + (Leading == null ? 0 : 8);
            var right = wide - Width(Trailing) - (Trailing == null ? 0 : 8);
            // Shifting right wins whenever the run crosses the left corner. When it only crosses
            // the right one, the Max keeps it from sliding back past the left corner, so a run too
            // wide for the gap ends up touching the left edge. For example, left 100, top 80 gives
            // a shift of 20. With right 500, top 150 and bottom 530, right minus bottom is −30 and
            // left minus top is −50, so the shift is −30.
            var shift = top < left ? left - top : bottom > right ? Math.Max(right - bottom, left - top) : 0;
            upper += shift;
            second += shift;

            // Each control keeps the width the measure gave it.
            Lay(Leading, 0);
            Lay(Middle, upper);
            Lay(Second, second);
            Lay(Trailing, wide - Width(Trailing));
            return finalSize;
        }
    }

    /// <summary>A strip sizes itself to its items' own frames and then
    /// arranges them an even gap apart: a `UniformGrid` cell is a constant
    /// width, so the pictures could not both sit true to their shape.</summary>
    private sealed class StageRow : Panel
    {
        private readonly Func<double> _tallest;
        private readonly Func<double> _landscape;

        /// The empty space between two items.
        public double Gap { get; init; } = 8;

        public StageRow(Func<double> tallest, Func<double>? landscape = null)
        {
            _tallest = tallest;
            _landscape = landscape ?? (() => 16.0 / 9.0);
        }

        /// A preview frame's own aspect: a webcam stage's, bare or in a
        /// border, and 16∶9 for anything else.
        private static double AspectOf(Control slot) => slot switch
        {
            WebcamStage stage => stage.Aspect,
            Border { Child: WebcamStage stage } => stage.Aspect,
            _ => 16.0 / 9.0,
        };

        private double Tall(double width)
        {
            var kept = Children.Where(child => child.IsVisible).ToList();
            var level = _tallest();
            if (kept.Count == 0) return 0;

            // On its own a portrait frame is held to the landscape height
            // the width allows.
            if (kept.Count == 1 && AspectOf(kept[0]) < 1) return Math.Min(level, width / _landscape());

            var needs = kept.Sum(AspectOf);
            // The shared height fits every visible frame at its own aspect across the width minus
            // the gaps. For example, at 1000 wide with a 16∶9 and a 9∶16 frame, (1000 − 8) /
            // (1.778 + 0.5625) ≈ 424, then capped by the tallest height. The floor of 1 keeps the
            // height positive when the gaps take up all the width.
            return Math.Max(1, Math.Min(level, (width - Gap * (kept.Count - 1)) / needs));
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // 640 is used in place of an unbounded width so the frame sizes stay finite.
            var width = double.IsFinite(availableSize.Width) ? availableSize.Width : 640;
            var tall = Tall(width);
            foreach (var child in Children)
                child.Measure(child is not { IsVisible: true } ? default : new Size(tall * AspectOf(child), tall));
            return new Size(width, tall);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var tall = Tall(finalSize.Width);
            List<Control> kept = [.. Children.Where(child => child.IsVisible)];

            var needs = kept.Sum(child => tall * AspectOf(child)) + Gap * Math.Max(0, kept.Count - 1);
            // Any space left over is split evenly, so the items stay centred.
            var x = (finalSize.Width - needs) / 2;
            foreach (var child in kept)
            {
                var width = tall * AspectOf(child);
                child.Arrange(new Rect(x, 0, width, tall));
                x += width + Gap;
            }
            return finalSize;
        }
    }

    /// <summary>A strip that centres its content at the stage's 16∶9 width,
    /// no wider than the room it is given.</summary>
    private sealed class StageFrame : Panel
    {
        private readonly Func<double> _tallest;

        public StageFrame(Func<double> tallest)
        {
            _tallest = tallest;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var width = double.IsFinite(availableSize.Width) ? availableSize.Width : 640;
            // The content width is what a 16∶9 frame would need at the tallest height, never wider
            // than the room given. For example, a height of 360 needs 640. The minimum of 1 keeps
            // the width positive.
            var side = Math.Max(1, Math.Min(width, _tallest() * 16 / 9));
            var high = 0d;
            foreach (var child in Children)
            {
                child.Measure(new Size(side, double.PositiveInfinity));
                high = Math.Max(high, child.DesiredSize.Height);
            }
            return new Size(width, high);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var child in Children)
            {
                var width = Math.Min(finalSize.Width, child.DesiredSize.Width);
                child.Arrange(new Rect((finalSize.Width - width) / 2, 0, width, finalSize.Height));
            }
            return finalSize;
        }
    }

    /// <summary>A row of cards that gives way as one. A card lifts with the
    /// cursor while the others slide along to hold a gap open, so it always
    /// lands somewhere it fits; the <see cref="Reordered"/> call carries the
    /// list back on the drop alone. A keyboard step slides the pair past one
    /// another the same way, without any lifting.</summary>
    private sealed class CardDeck : Panel
    {
        /// The empty band between two cards.
        public double Spacing { get; set; } = 8;

        public IReadOnlyList<Control> Order => _order;
        public event Action? Reordered;

        private readonly List<Control> _order = [];
        private Control? _held;       // the card taken with the mouse
        private double _grab;         // the pointer's distance into the card
        private Point _pointer;       // where the pointer last was
        private Point _from;          // where it was taken, until it moves far
        private bool _moving;         // the ride only starts after four pixels
        private IBrush? _wash;        // the card's own background, set aside

        /// The card's wash laid flat over the page: a lifted card rides
        /// above the others, and a translucent fill would show them through
        /// it.
        private static IBrush Solid(IBrush wash)
        {
            if (wash is not ISolidColorBrush drawn || Palette.Page is not ISolidColorBrush page) return Palette.Page;
            // How much the card colour covers the page, from both the colour's alpha and the brush
            // opacity. For example, alpha 128 at opacity 1 gives about 0.5, an even mix of the
            // two.
            var share = drawn.Color.A / 255.0 * wash.Opacity;
            byte Mix(byte over, byte under) => (byte)Math.Round(over * share + under * (1 - share));
            return new SolidColorBrush(Color.FromRgb(Mix(drawn.Color.R, page.Color.R),
                Mix(drawn.Color.G, page.Color.G), Mix(drawn.Color.B, page.Color.B)));
        }

        /// <summary>
        /// Arrange moves the cards' slots, so the held card's offset is worked out again after
        /// every layout pass, on top of each pointer move.
        /// </summary>
        public CardDeck() => LayoutUpdated += (_, _) => Follow();

        public void Deal(IEnumerable<Control> cards)
        {
            foreach (var card in cards)
            {
                _order.Add(card);
                Children.Add(card);
            }
        }

        public bool Carrying(Control card) => ReferenceEquals(_held, card);

        /// A card is being dragged: taken and carried past the threshold.
        public bool Moving => _held != null && _moving;

        protected override Size MeasureOverride(Size availableSize)
        {
            double high = 0;
            var wide = double.IsFinite(availableSize.Width) ? availableSize.Width : 900;
            // Every card gets the same whole-pixel width. For example, 900 wide with three cards
            // and 8 spacing gives floor(884 / 3) = 294.
            var unit = Math.Floor((wide - Spacing * Math.Max(0, _order.Count - 1)) / Math.Max(1, _order.Count));
            foreach (var card in _order)
            {
                card.Measure(new Size(unit, double.PositiveInfinity));
                high = Math.Max(high, card.DesiredSize.Height);
            }
            return new Size(wide, high);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var unit = Math.Floor((finalSize.Width - Spacing * Math.Max(0, _order.Count - 1)) / Math.Max(1, _order.Count));
            var x = 0d;
            foreach (var card in _order)
            {
                // Leftovers land on the last card.
                var width = ReferenceEquals(card, _order[^1]) ? Math.Max(unit, finalSize.Width - x) : unit;
                card.Arrange(new Rect(x, 0, width, finalSize.Height));
                x += unit + Spacing;
            }
            return finalSize;
        }

        /// A card's breadth: the band it was arranged into, or its desired
        /// width before its first arrange.
        private double Extent(Control card) =>
            card.Bounds.Width > 0 ? card.Bounds.Width : card.DesiredSize.Width;

        private double TopOf(Control card)
        {
            var top = 0.0;
            foreach (var other in _order)
            {
                if (ReferenceEquals(other, card)) break;
                // Each card's start is the sum of the earlier cards' widths plus the spacing
                // between them, taken in the current order rather than from arranged positions.
                top += Extent(other) + Spacing;
            }
            return top;
        }

        /// The pointer where it last was, in the panel's own axis.
        private double PointerY()
        {
            var top = TopLevel.GetTopLevel(this);
            return top?.TranslatePoint(_pointer, this)?.X ?? 0;
        }

        /// A `translateX` transform by the given pixels.
        private static TransformOperations Moved(double by) =>
            TransformOperations.Parse($"translateX({by.ToString("0.##", CultureInfo.InvariantCulture)}px)");

        /// The hold starts here, at the press; the card only moves once the
        /// pointer has travelled far enough to mean a drag.
        public void Take(Control card, Point pointer)
        {
            if (_held != null) return;
            _pointer = pointer;
            _from = pointer;
            _moving = false;
            _held = card;
            // The offset between the press and the card's start. Keeping it means the card does
            // not jump to the pointer when it lifts.
            _grab = PointerY() - card.Bounds.X;
        }

        public void Carry(Point pointer)
        {
            if (_held is not { } card) return;
            _pointer = pointer;
            // A move of 4 pixels along either axis counts as a drag. Anything less stays a press,
            // and Drop then ends it without reordering.
            if (!_moving && (Math.Abs(pointer.X - _from.X) >= 4 || Math.Abs(pointer.Y - _from.Y) >= 4))
            {
                _moving = true;
                card.ZIndex = 1;
                // Transitions are cleared while the card is held, so its transform follows the
                // pointer immediately instead of easing behind it.
                card.Transitions = null;
                if (card is Border tinted)
                {
                    _wash = tinted.Background;
                    tinted.Background = Solid(tinted.Background);
                    tinted.BoxShadow = new BoxShadows(new BoxShadow
                    {
                        OffsetY = 6, Blur = 18, Color = Color.FromArgb(96, 0, 0, 0),
                    });
                }
                InvalidateMeasure();
            }
            Follow();
        }

        private void Follow()
        {
            if (_held is not { } card || !_moving) return;
            var at = _order.IndexOf(card);
            var held = PointerY() - _grab;
            var centre = held + Extent(card) / 2;
            // Only one neighbour is swapped per call, once the held card's centre passes that
            // neighbour's midpoint. The next layout pass calls Follow again, so a fast drag can
            // pass several cards.
            if (at + 1 < _order.Count && centre > TopOf(_order[at + 1]) + Extent(_order[at + 1]) / 2) Swap(at, at + 1);
            else if (at > 0 && centre < TopOf(_order[at - 1]) + Extent(_order[at - 1]) / 2) Swap(at, at - 1);

            // The card may ride twelve pixels past either end and no further.
            var over = Math.Max(0, TopOf(_order[^1]) + Extent(_order[^1]) - Extent(card));
            var by = Math.Clamp(held, -12, over + 12) - TopOf(card);
            card.RenderTransform = Moved(by);
        }

        private void Swap(int from, int to)
        {
            var moved = _order[to];
            // The neighbour's start is read before and after the swap. It is first moved back by
            // that difference so it appears not to have moved, and then eased to its new slot.
            var before = TopOf(moved);
            (_order[from], _order[to]) = (_order[to], _order[from]);
            var after = TopOf(moved);
            if (!ReferenceEquals(moved, _held))
            {
                moved.Transitions = null;
                moved.RenderTransform = Moved(before - after);
                // This runs at render priority, after the offset above has been applied. Otherwise
                // the transition would have no starting point to ease from.
                Dispatcher.UIThread.Post(() =>
                {
                    moved.Transitions = Motion.On(Visual.RenderTransformProperty);
                    moved.RenderTransform = TransformOperations.Identity;
                }, DispatcherPriority.Render);
            }
            InvalidateArrange();
        }

        public void Drop()
        {
            if (_held is not { } card) return;
            _held = null;
            // A press that never became a drag clears the hold and returns without raising
            // Reordered. Nothing was restyled in that case, so nothing needs restoring.
            if (!_moving) return;
            _moving = false;
            card.RenderTransform = null;
            card.ZIndex = 0;
            if (card is Border tinted)
            {
                tinted.BoxShadow = default;
                tinted.Background = _wash;
            }
            InvalidateMeasure();
            Reordered?.Invoke();
        }

        /// One place along from the keyboard: the pair slides past one
        /// another as the order changes, so the move reads the same as a
        /// drag.
        public void Step(Control card, int by)
        {
            var at = _order.IndexOf(card);
            var to = at + by;
            // Keyboard steps are ignored while a card is held, and so are steps past either end or
            // for a card not in the deck.
            if (at < 0 || to < 0 || to >= _order.Count || _held != null) return;
            var neighbour = _order[to];
            var before = TopOf(neighbour);
            (_order[at], _order[to]) = (_order[to], _order[at]);
            var after = TopOf(neighbour);
            neighbour.Transitions = null;
            neighbour.RenderTransform = Moved(before - after);
            Dispatcher.UIThread.Post(() =>
            {
                neighbour.Transitions = Motion.On(Visual.RenderTransformProperty);
                neighbour.RenderTransform = TransformOperations.Identity;
            }, DispatcherPriority.Render);
            InvalidateArrange();
            // A keyboard step raises Reordered straight away, since there is no drop to wait for.
            Reordered?.Invoke();
        }
    }

    /// <summary>The background sound test's parts: the label saying what it
    /// plays, the button that picks a file, and how to load it.</summary>
    private sealed record TestBackground(TextBlock Said, Button Choose, Action Load);
}
