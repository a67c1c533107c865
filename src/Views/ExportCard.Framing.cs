using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

public sealed partial class ExportCard : ModalCard
{
    public sealed partial class Framing : Control
    {
        private static readonly IBrush Bars = new SolidColorBrush(Color.FromRgb(16, 16, 16));
        private static readonly IBrush Missing = new SolidColorBrush(Color.FromRgb(42, 42, 42));
        private static readonly IBrush Dim = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));

        private static readonly IPen Edge =
            new Pen(new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)), 2, null, PenLineCap.Flat, PenLineJoin.Miter);

        private double _focusX = 0.5;
        private double _focusY = 0.5;
        private double _zoom = 1;

        /// <summary>The live values. Saving them is the caller's.</summary>
        private void Aim(double zoom, double along, double down)
        {
            // Zoom is held to 1–4 and both focus fractions to 0–1, so no caller can push the box
            // past the clip's edges or magnify beyond four times.
            double z = Math.Clamp(zoom, 1, 4);
            double a = Math.Clamp(along, 0, 1);
            double d = Math.Clamp(down, 0, 1);
            // Changes under 0.0005 are dropped, so a drag that has not really moved raises no
            // repaint and no Aimed event.
            if (double.Abs(z - _zoom) < 0.0005 && double.Abs(a - _focusX) < 0.0005 && double.Abs(d - _focusY) < 0.0005)
                return;
            _zoom = z; _focusX = a; _focusY = d;
            InvalidateVisual();
            Aimed?.Invoke();
        }

        /// <summary>Put the clip back the way it lands whether or not anything is being zoomed: whole width,
        /// whole height, nothing taken off either end.</summary>
        public void Recentre() => Aim(1, 0.5, 0.5);

        /// <summary>
        /// The part that will be kept, measured over the CLIP — the same unit the work measures it in, so the
        /// box that is shown is the box that is rendered rather than a number that used to agree with it.
        /// </summary>
        public PixelRect Kept => ExportCard.CropFor(Source.Width, Source.Height, Frame.Width, Frame.Height, _focusX, _focusY, _zoom);

        /// <summary>
        /// Lay the box where the pointer is, by the fraction of the detail it leaves over on each side — so
        /// nothing on screen has to be converted into pixels to answer "what is being taken off".
        /// </summary>
        public void Aim(Point at)
        {
            Rect on = Picture;
            PixelRect k = Kept;
            if (Whole || k.Width <= 0 || on.Width < 1 || on.Height < 1) return;
            // The kept box is mapped onto the screen picture by the same proportion as in Render.
            double w = k.Width * on.Width / Source.Width;
            double h = k.Height * on.Height / Source.Height;
            // The box is centred on the pointer, and the focus is how far along the spare room
            // that places it. With a picture 400 wide, a box 200 wide and the pointer at 250, the
            // focus is (250 − 100) / 200 = 0.75. With under half a pixel of room, that axis keeps
            // its focus.
            double rw = on.Width - w, rh = on.Height - h;
            Aim(_zoom,
                rw > 0.5 ? (at.X - on.X - w / 2) / rw : _focusX,
                rh > 0.5 ? (at.Y - on.Y - h / 2) / rh : _focusY);
        }

        /// <summary>
        /// Magnify by <paramref name="zoom"/> about <paramref name="about"/>: the point of the clip under it
        /// keeps its place inside the box, so the picture does not slide away from the pointer while zooming.
        /// </summary>
        public void Magnify(double zoom, Point about)
        {
            double z = Math.Clamp(zoom, 1, 4);
            Rect on = Picture;
            PixelRect k = Kept;
            // Focus 0,0 here is only a placeholder; only this box's width and height are used
            // below.
            PixelRect to = ExportCard.CropFor(Source.Width, Source.Height, Frame.Width, Frame.Height, 0, 0, z);
            if (on.Width < 1 || on.Height < 1 || k.Width <= 0 || k.Height <= 0 || to.Width <= 0 || to.Height <= 0)
            {
                Aim(z, _focusX, _focusY);
                return;
            }
            // This is the clip pixel under the pointer. With a 400-wide picture of a 1920-wide
            // clip, a pointer 100 in lands on pixel 480.
            double px = (about.X - on.X) / on.Width * Source.Width;
            double py = (about.Y - on.Y) / on.Height * Source.Height;
            // The pointer's fraction across the current kept box is what has to stay fixed while
            // the zoom changes.
            double fx = (px - k.X) / k.Width, fy = (py - k.Y) / k.Height;
            // This is the slack the new box leaves. Focus is the fraction of that slack taken off
            // the left or top. For a clip 1920 wide, a new box 960 wide, px 1200 and fx 0.5, the
            // focus is (1200 − 480) / 960 = 0.75.
            int rw = Source.Width - to.Width, rh = Source.Height - to.Height;
            Aim(z,
                rw > 0 ? (px - fx * to.Width) / rw : 0.5,
                rh > 0 ? (py - fy * to.Height) / rh : 0.5);
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (Whole) return;
            // Each wheel step multiplies the zoom by 1.1, and a step back divides by it. Magnify
            // clamps the result.
            Magnify(_zoom * Math.Pow(1.1, e.Delta.Y), e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnPointerPressed(global::Avalonia.Input.PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // Capturing the pointer keeps a drag aiming the box even after the pointer leaves the
            // control. OnPointerMoved only aims while this capture holds.
            e.Pointer.Capture(this);
            Aim(e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnPointerMoved(global::Avalonia.Input.PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (ReferenceEquals(e.Pointer.Captured, this))
            {
                Aim(e.GetPosition(this));
                e.Handled = true;
            }
        }

        protected override void OnPointerReleased(global::Avalonia.Input.PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            e.Pointer.Capture(null);
        }

        /// <summary>Where the picture falls inside the panel: aspect kept, so what you see is the shape you get.</summary>
        public Rect Picture
        {
            get
            {
                if (!Whole)
                    return Fitted(Room, Source);
                Rect box = Fitted(Room, Frame);
                return Fitted(box, Source);
            }
        }

        /// <summary>Rounded to the screen's pixels, so neighbouring fills meet without a seam between them.</summary>
        private Rect Snapped(Rect what)
        {
            double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            // At a scaling of 1.5, 10.2 becomes 15.3 device pixels, rounds to 15 and comes back as
            // 10.
            double On(double value) => Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;

            // A scaling that is zero or below would divide by zero, so the rect is left as it is.
            if (scale <= 0) return what;
            double x = On(what.X), y = On(what.Y);
            // The right and bottom edges are rounded on their own, so two fills that share an edge
            // round it to the same pixel.
            return new Rect(x, y, Math.Max(0, On(what.Right) - x), Math.Max(0, On(what.Bottom) - y));
        }

        private Rect Room => new(0, 0, Bounds.Width, Bounds.Height);

        private static Rect Fitted(Rect room, PixelSize shape)
        {
            // With an empty room or shape, the room itself is used.
            if (shape.Width <= 0 || shape.Height <= 0 || room.Width <= 0 || room.Height <= 0)
                return room;
            // This fits the whole shape inside the room and centres it. In a 400×300 room,
            // 1920×1080 scales by 0.2083 to 400×225, with 37.5 above and below.
            double scale = Math.Min(room.Width / shape.Width, room.Height / shape.Height);
            double w = shape.Width * scale, h = shape.Height * scale;
            return new Rect(room.X + (room.Width - w) / 2, room.Y + (room.Height - h) / 2, w, h);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            // The clip itself, whole and fitted inside the panel.
            Rect pic = Snapped(Picture);
            if (pic.Width < 1 || pic.Height < 1) return;

            if (Whole)
            {
                // The finished picture, whole: the frame's window first, in the work's bars, then the clip at
                // its own shape laid inside it.
                Rect box = Snapped(Fitted(Room, Frame));
                context.FillRectangle(Bars, box, 0f);

                // Blurred bars are shown the way they are saved: the clip, blurred, behind it.
                if (_blurred && _still != null) Behind(context, box);

                Show(context, pic);
                context.DrawRectangle(null, Edge, box);
                return;
            }

            // Not whole: the picture, with what is taken off dimmed around the kept box.
            Show(context, pic);

            PixelRect kept = Kept;
            if (kept.Width <= 0 || kept.Height <= 0) return;

            // The same mapping the screen uses: proportionate to the detail, so what is on screen is what is cut.
            Rect cut = Snapped(new Rect(
                pic.X + kept.X * pic.Width / Source.Width,
                pic.Y + kept.Y * pic.Height / Source.Height,
                kept.Width * pic.Width / Source.Width,
                kept.Height * pic.Height / Source.Height));

            // The left and right bands take the full height, and the top and bottom bands take
            // only the box's width. This way no corner is covered twice by the translucent dim and
            // drawn darker.
            context.FillRectangle(Dim, new Rect(pic.X, pic.Y, cut.X - pic.X, pic.Height), 0f);
            context.FillRectangle(Dim, new Rect(cut.Right, pic.Y, pic.Right - cut.Right, pic.Height), 0f);
            context.FillRectangle(Dim, new Rect(cut.X, pic.Y, cut.Width, cut.Y - pic.Y), 0f);
            context.FillRectangle(Dim, new Rect(cut.X, cut.Bottom, cut.Width, pic.Bottom - cut.Bottom), 0f);
            context.DrawRectangle(null, Edge, cut);
        }

        /// <summary>
        /// The clip, blurred and stretched to cover the window, drawn behind it as the bars. The drawing is
        /// clipped to the window so nothing of it spills over the panel.
        /// </summary>
        private void Behind(DrawingContext context, Rect phone)
        {
            // The blur radius scales with the window at 25 per 540 of its width, with a floor of
            // 4. A window 270 wide gets 12.5.
            const double Radius = 25.0 / 540;
            double pad = Math.Max(4, phone.Width * Radius);
            double scale = Math.Max(phone.Width / _still!.Size.Width, phone.Height / _still.Size.Height);
            // The image covers the window and runs one radius past it on every side, so the blur's
            // faded rim falls outside the clip.
            double w = _still.Size.Width * scale + 2 * pad, h = _still.Size.Height * scale + 2 * pad;
            Rect reaches = new(phone.X + (phone.Width - w) / 2, phone.Y + (phone.Height - h) / 2, w, h);

            using (context.PushClip(phone))
            using (context.PushEffect(new ImmutableBlurEffect(pad), reaches))
                context.DrawImage(_still, new Rect(_still.Size), reaches);
        }

        private void Show(DrawingContext context, Rect at)
        {
            if (_still == null)
            {
                context.FillRectangle(Missing, at, 0f);
                return;
            }
            context.DrawImage(_still, new Rect(_still.Size), at);
        }
    }

    /// <summary>
    /// The options on the left, a portrait picture on the right at 9:16 and as tall as the options allow,
    /// with the link centred below it. The picture's size in screen pixels is reported once it is laid out.
    /// </summary>
    private sealed class PortraitColumn : Panel
    {
        private readonly Control _options;
        private readonly Control _picture;
        private readonly Control _link;
        private Size _shown;

        public PortraitColumn(Control options, Control picture, Control link)
        {
            _options = options;
            _picture = picture;
            _link = link;
            Children.Add(options);
            Children.Add(picture);
            Children.Add(link);
        }

        public PixelSize Pixels { get; private set; }

        public event Action<PixelSize>? Sized;

        protected override Size MeasureOverride(Size available)
        {
            // An unbounded width falls back to 612, and the first pass guesses a picture 180 wide.
            double width = double.IsFinite(available.Width) ? available.Width : 612;
            double shownWidth = _shown.Width > 0 ? _shown.Width : 180;
            double height = 320;
            // The options' height depends on the width left to them, and that depends on the
            // picture's width. A few passes let the two settle, and four passes cap the loop if
            // they never agree.
            for (int pass = 0; pass < 4; pass++)
            {
                _options.Measure(new Size(Math.Max(0, width - shownWidth - 20), double.PositiveInfinity));
                _link.Measure(new Size(shownWidth + 20, double.PositiveInfinity));
                // The height is at least 320 and a multiple of 4. 8 is the gap above the link.
                height = Math.Max(320, Math.Floor((_options.DesiredSize.Height - 8 - _link.DesiredSize.Height) / 4) * 4);
                // The width is 9/16 of the height, rounded to a multiple of 4. A height of 640
                // gives 360.
                double fits = Math.Round(height * 9 / 16 / 4) * 4;
                if (Math.Abs(fits - shownWidth) < 0.5)
                    break;
                shownWidth = fits;
            }
            _shown = new Size(shownWidth, height);
            _picture.Measure(_shown);
            return new Size(width, Math.Max(_options.DesiredSize.Height, height + 8 + _link.DesiredSize.Height));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double left = finalSize.Width - _shown.Width;
            double optionsHeight = _options.DesiredSize.Height;
            // The options are centred vertically beside the picture, 20 to its left.
            _options.Arrange(new Rect(0, Math.Max(0, Math.Round((finalSize.Height - optionsHeight) / 2)),
                Math.Max(0, left - 20), optionsHeight));
            _picture.Arrange(new Rect(left, 0, _shown.Width, _shown.Height));
            double linkWidth = Math.Min(_link.DesiredSize.Width, _shown.Width + 20);
            _link.Arrange(new Rect(left + (_shown.Width - linkWidth) / 2, _shown.Height + 8, linkWidth, _link.DesiredSize.Height));

            double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            PixelSize pixels = new((int)Math.Round(_shown.Width * scale), (int)Math.Round(_shown.Height * scale));
            // The size is reported only when it changes and is not empty.
            if (pixels != Pixels && pixels.Width > 0 && pixels.Height > 0)
            {
                Pixels = pixels;
                // Posting runs the handlers after this layout pass rather than inside Arrange.
                Dispatcher.UIThread.Post(() => Sized?.Invoke(pixels));
            }
            return finalSize;
        }
    }
}
