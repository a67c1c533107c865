using System;
using Avalonia;
using Avalonia.Controls;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView
{
    /// <summary>Room the header's title may not use: the two right-hand columns, less the gap, plus
    /// what the side columns are currently holding back.</summary>
    private double LeadWidth()
    {
        // With any other column count the lead is infinite, which leaves the header title no room
        // in Head.Span.
        if (_body?.ColumnDefinitions is not { Count: 3 } columns)
            return double.PositiveInfinity;
        // For example, columns of 300 and 200 give 488 after the gap. That drops to 76 when both
        // side panels show, and the Short values of the columns are added back on top.
        return columns[1].ActualWidth + columns[2].ActualWidth - 12d
            - (_matchSide.IsVisible && _panelSlot.IsVisible ? 412d : 0d)
            + (_summarySide?.Short ?? 0d) + _otherSlot.Short;
    }

    /// <summary>The width the header's title must never cross: the picture's start past the rail, or the end
    /// of the page's name, whichever is further (EditorView.ViewClosures.cs RailScope.TitleRoom).</summary>
    private double TitleRoom()
        => Math.Max(Below(_head!) + (_rail is { IsVisible: true } rail ? 32 + rail.Margin.Right : 0), NameEnd(_head!));

    /// <summary>
    /// A lane counts as text-like when it is either a text layer or an ink layer.
    /// </summary>
    private LayerOverlay.Shown ShownOf((int Lane, double X, double Y, double W, double H) one)
        => new(one.Lane, new Rect(one.X, one.Y, one.W, one.H), _timeline.IsGroundLayer(one.Lane), false,
            _timeline.IsTextLayer(one.Lane) || _timeline.IsInkLayer(one.Lane));

    /// <summary>A clip's place on the decoder's frame: the webcam's own place where it has one, else
    /// the place on its clip's picture.</summary>
    private (double Share, double X, double Y, double W, double H) FramedPlace(
        int clip, (double X, double Y, double W, double H) place, double at, double share)
    {
        (double x, double y, double w, double h) = OwnWebcamPlace(EditWebcamPlace, clip, place, FrameAspectHere) is { } own
            ? (own.X, own.Y, own.Width, own.Height)
            : OnItsClipsPicture(clip, place);
        (double dx, double dy, double dw, double dh) = OnTheDecodersFrame(_timeline.WindowAt(at), x, y, w, h);
        // The share is passed through unchanged; only the place is mapped onto the decoder's
        // frame.
        return (share, dx, dy, dw, dh);
    }

    /// <summary>Holds its child at a fixed width-to-height shape, centred in whatever room it gets.</summary>
    private sealed class FitShape : Decorator
    {
        /// <summary>
        /// Until Shape is set, the box keeps a 16:9 shape.
        /// </summary>
        private double _shape = 16d / 9;

        public double Shape
        {
            set
            {
                // Zero or negative shapes are ignored, and so are changes too small to matter, so
                // no needless relayout follows.
                if (value > 0d && Math.Abs(value - _shape) > 1e-9)
                {
                    _shape = value;
                    InvalidateMeasure();
                }
            }
        }

        protected override Size MeasureOverride(Size available)
        {
            // The child is measured at the fitted size, but the box itself claims all the finite
            // room. An unbounded side reports 0.
            Child?.Measure(Fitted(available));
            return new Size(double.IsInfinity(available.Width) ? 0d : available.Width,
                double.IsInfinity(available.Height) ? 0d : available.Height);
        }

        protected override Size ArrangeOverride(Size room)
        {
            Size fitted = Fitted(room);
            // The room left over is split evenly on both sides, which centres the child.
            Child?.Arrange(new Rect((room.Width - fitted.Width) / 2, (room.Height - fitted.Height) / 2, fitted.Width, fitted.Height));
            return room;
        }

        /// <summary>
        /// An unbounded or empty room fits to nothing rather than to an infinite size.
        /// </summary>
        private Size Fitted(Size room)
            => double.IsInfinity(room.Width) || double.IsInfinity(room.Height) || room.Width <= 0d || room.Height <= 0d
                ? new Size(0d, 0d)
                : Compositing.Fit(new Size(_shape, 1d), room);
    }
}
