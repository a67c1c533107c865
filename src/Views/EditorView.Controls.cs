using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    // The screen panel at the right end of the row past Lead, the bar centred over the rest of it and,
    // while the panel is shown, kept twelve pixels clear of it.
    private sealed partial class Beneath : Panel
    {
        protected override Size ArrangeOverride(Size finalSize)
        {
            double endWidth = End is { IsVisible: true }
                ? End.DesiredSize.Width : 0;
            // A row narrower than Lead leaves a span of zero rather than a negative one.
            double span = System.Math.Max(0, finalSize.Width - Lead);
            End?.Arrange(new Rect(Lead + System.Math.Max(0, span - endWidth), 0, endWidth, finalSize.Height));

            // A bar that no longer fits beside the panel starts at Lead, never left of it.
            foreach (Control child in Children)
                if (child != End)
                {
                    double width = child.DesiredSize.Width;
                    double place = (span - width) / 2;
                    if (endWidth > 0)
                        place = System.Math.Max(0, System.Math.Min(place, span - endWidth - 12 - width));
                    child.Arrange(new Rect(Lead + place, 0, width, finalSize.Height));
                }
            return finalSize;
        }
    }

    // Measures its first child - the slot - at the whole size, then gives the rest of the width to its
    // second. PictureRow is where the other child sits in the picture's own row.
    private sealed class SidePair : Panel
    {
        private readonly Control _slot;
        private readonly Control _other;
        /// <summary>
        /// Inserting at the front keeps the slot as the first child, whichever property is set
        /// first.
        /// </summary>
        public required Control Slot { get => _slot; init { _slot = value; Children.Insert(0, value); } }
        public required Control Other { get => _other; init { _other = value; Children.Add(value); } }
        public System.Func<(double Top, double Height)?> PictureRow { get; init; } = () => null;

        protected override Size MeasureOverride(Size available)
        {
            Slot.Measure(available);
            var row = PictureRow();
            // The other child is measured in the picture's row height when there is one, and in
            // whatever width the slot leaves.
            Other.Measure(new Size(System.Math.Max(0, available.Width - Slot.DesiredSize.Width),
                row?.Height ?? available.Height));
            return new Size(Slot.DesiredSize.Width + Other.DesiredSize.Width,
                System.Math.Max(Slot.DesiredSize.Height, (row?.Top ?? 0) + Other.DesiredSize.Height));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Slot first, at the right end: the other child takes the rest of the width.
            double slot = System.Math.Min(finalSize.Width, Slot.DesiredSize.Width);
            Slot.Arrange(new Rect(finalSize.Width - slot, 0, slot, finalSize.Height));
            var row = PictureRow();
            (double top, double height) = row ?? (0, finalSize.Height);
            Other.Arrange(new Rect(0, top, System.Math.Max(0, finalSize.Width - slot), height));
            return finalSize;
        }
    }

    // The waveform's state.
    private sealed class Overlay
    {
        public object? Key;                        // What the measures below were taken of: rebuilt when it moves.
        public bool Readying;                      // A pass has been started but the seek has not landed yet.
        public bool Ready;                         // Timing verified: the sound marks of a seek are exact.
        public bool Failed;
        public bool Running;
        public double EarlyBy;                     // What the first sound mark fell short of now.
        public int Learning;                       // The pause after the mark, in ms.
        public long CheckedAt;                     // Ticks - when the sound was seen missing.
        public float[] Levels = [];                // The waveform.
        public double ReadyAt = double.NaN;        // Where the measuring stopped, in seconds.
        public double SoughtAt = double.NaN;       // Where the overlay was last asked to search to.
        public double Volume = -1;                 // The level the player is at, and the waveform is drawn for.
    }

    // A box of a set shape (width over height), fitted to the height it is given, to the width beside it
    // and to half of that width. When the width beside it moves, it and its parents up to the column
    // measure again.
    private sealed class OtherFit : Decorator
    {
        public System.Func<double> MainShape { get; init; } = () => (double)3840 / 2160;
        public System.Func<double> Across { get; init; } = () => double.PositiveInfinity;
        private double _shape = (double)9 / 16;
        /// <summary>
        /// A shape of zero or below, or within 1e-6 of the current one, is ignored and causes no
        /// new measure.
        /// </summary>
        public double Shape { get => _shape; set { if (System.Math.Abs(value - _shape) < 1e-6 || value <= 0) return; _shape = value; InvalidateMeasure(); } }
        private double _across = double.NaN, _decided = double.NaN;  // As measured / as decided, for seeing the area move between the two measures.
        private Size _measuredIn;
        Size MeasuredIn { set { _measuredIn = value; } }

        Size Fitted(double tall, double across, double wide)
        {
            double full = tall;
            // Beside the other pane there is exactly the width the frame can get - no more than half of it.
            if (across > 0 && !double.IsInfinity(across))
                full = System.Math.Min(full, System.Math.Min(across / (System.Math.Max(0.1, MainShape()) + _shape), across * 0.5 / _shape));
            full = System.Math.Min(full, wide / _shape);
            // With nothing finite to fit to, the box falls back to 300 pixels wide: for 9/16 that
            // is 533.3 high.
            if (double.IsInfinity(full) || double.IsNaN(full)) full = 300 / _shape;
            full = System.Math.Max(0, full);
            return new Size(full * _shape, full);
        }

        protected override Size MeasureOverride(Size available)
        {
            MeasuredIn = available;
            double across = Across();
            // Only an unbounded width is the pass that decides the box's own width, so only then
            // are the width beside it and the decided size kept.
            if (double.IsInfinity(available.Width)) _across = across;
            var size = Fitted(available.Height, across, available.Width);
            if (double.IsInfinity(available.Width)) _decided = size.Width;
            Child?.Measure(size);
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double across = Across();
            // A pane moved between measure and arrange sends the measure round again.
            var asked = Fitted(finalSize.Height, across, double.PositiveInfinity);
            // While nothing has been decided yet, the decided width is NaN, the comparison fails
            // and the measure is sent round; a change of more than half a pixel does the same.
            if (AcrossMoved(across) || !(System.Math.Abs(asked.Width - _decided) <= 0.5)) DecideAgain(across);
            var size = Fitted(finalSize.Height, across, finalSize.Width);
            Child?.Arrange(new Rect((finalSize.Width - size.Width) / 2, 0, size.Width, finalSize.Height));
            return finalSize;
        }

        // The page moved: measure again if the width beside it has.
        public void PageMoved()
        {
            double across = Across();
            if (AcrossMoved(across)) DecideAgain(across);
        }

        // Two infinite widths are not a move.
        bool AcrossMoved(double across) => !(System.Math.Abs(across - _across) < 0.5) && !(double.IsInfinity(across) && double.IsInfinity(_across));
        /// <summary>
        /// Each parent is invalidated up to the first Column, and that column's parent too, and no
        /// further.
        /// </summary>
        void DecideAgain(double across) { _across = across; InvalidateMeasure(); for (Layoutable? up = Parent as Layoutable; up != null; up = up.Parent as Layoutable) { up.InvalidateMeasure(); if (up is Column) { (up.Parent as Layoutable)?.InvalidateMeasure(); break; } } }
    }

    // The screen, sliding out from under the timeline: it measures at a width of its own and shows the
    // share of it Shown gives, clipped while it is not whole.
    private sealed class Reveal : Decorator
    {
        public double Lead { get; init; } = 0;                          // The clip's left edge.
        private double _shown = 1;                                       // 1 = fully extended, 0 = tucked.
        public double Shown { set { if (_shown != value) { _shown = value; ClipToBounds = value < 1; InvalidateMeasure(); } } }
        public double Whole { get; private set; }                       // The screen's own extent, as it measured.
        // The part hidden: the whole less the shown share, rounded to whole device pixels.
        public double Short => _shown >= 1 ? 0 : Whole - System.Math.Round(Whole * _shown * LayoutHelper.GetLayoutScale(this)) / LayoutHelper.GetLayoutScale(this);

        protected override Size MeasureOverride(Size available)
        {
            // While sliding, the child is measured with no width limit, so its extent stays its
            // own and is not squeezed by the share shown.
            Size asked = new(_shown < 1 ? double.PositiveInfinity : System.Math.Max(0, available.Width - Lead), available.Height);
            var child = Child;
            if (child == null) { Whole = 0; return default; }
            child.Measure(asked);
            Whole = Lead + child.DesiredSize.Width;
            return new Size(Whole - Short, child.DesiredSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The child is arranged at its full width, the hidden part added back, and the clip
            // cuts off what lies past the bounds.
            Child?.Arrange(new Rect(Lead, 0, System.Math.Max(0, finalSize.Width + Short - Lead), finalSize.Height));
            return finalSize;
        }
    }

    // Asks for no size of its own, and gives each child the whole of what it is given.
    private sealed class Screen : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (Control child in Children) child.Measure(availableSize);
            // Asking for nothing keeps the screen from pushing its parent larger; its children
            // still get the whole area at arrange.
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (Control child in Children) child.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }

    // A button showing the chosen playback speed, with a menu of the speeds to pick from.
    public sealed class SpeedKey : Button
    {
        private readonly TextBlock _said = new() { HorizontalAlignment = HorizontalAlignment.Right };
        private int _selected;
        public MenuFlyout Menu { get; } = new();
        public event System.Action? SelectionChanged;

        public SpeedKey()
        {
            Content = _said;
            Flyout = Menu;
            // The rows are there before the first opening: the flyout measures before Opening is raised.
            FillMenu();
            Menu.Opening += OnMenuOpening;
        }

        public int SelectedIndex
        {
            get => _selected;
            set
            {
                // -1 stands for no speed chosen; other values out of range, and the current one,
                // change nothing and raise no event.
                if (value < -1 || value >= EditorView.Speeds.Length || value == _selected) return;
                _selected = value;
                Say();
                SelectionChanged?.Invoke();
            }
        }

        protected override System.Type StyleKeyOverride => typeof(Button);

        // The label changes with every change of value: what it means and what it says, together.
        public void Say()
        {
            _said.Text = _selected >= 0 ? EditorView.SpeedLabels()[_selected] : "";
            // The accessible name joins the purpose and the shown speed, leaving out whichever is
            // empty.
            AutomationProperties.SetName(this, string.Join(" · ", new[] { Purpose, Said }.Where(part => part is { Length: > 0 })));
        }

        public string Purpose { get; set; } = "";
        public string Said => _said.Text ?? "";

        private void FillMenu()
        {
            var labels = EditorView.SpeedLabels();
            // Items are rebuilt only when the number of speeds changes; headers and the check mark
            // are refreshed on every opening.
            if (Menu.Items.Count != labels.Length)
            {
                Menu.Items.Clear();
                for (int number = 0; number < labels.Length; number++)
                {
                    // Each handler keeps its own copy of the index, not the loop variable.
                    int at = number;
                    MenuItem item = new();
                    item.Click += (_, _) => SelectedIndex = at;
                    Menu.Items.Add(item);
                }
            }
            for (int number = 0; number < labels.Length; number++)
                if (Menu.Items[number] is MenuItem item)
                {
                    item.Header = labels[number];
                    item.Icon = number == _selected ? Icons.Ink("\uE460", 14) : null;
                }
        }

        private void OnMenuOpening(object? sender, System.EventArgs e) => FillMenu();
    }

    // A clip being opened ahead of time, and what opening it found.
    private sealed record Ahead(string Path, Task<Opened> Opening, (System.DateTime Written, long Length) Written, ulong Adapter, string Output);
    private sealed record Opened(ClipInfo? Info, string? Problem, bool Unfinished, bool CanDecode, Player Player, string PlayerProblem,
        double[] Marks, GameEvent[] Events, MatchSummary? Match, double[] Keyframes, Task<((double, double, double, double), WebcamLook)?> Webcam)
    { public KeptEdit? Kept { get; init; } public IReadOnlyList<Media.AudioTrackSaid> AudioNames { get; init; } = System.Array.Empty<Media.AudioTrackSaid>(); }
}
