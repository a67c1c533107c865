using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

/// <summary>
/// The 600x900 cover for an Apollo app-list card, drawn from the backdrop and the game's logo.
/// <para/>
/// The backdrop fills the cover and is cropped at the edges; the logo is fitted in the middle.
/// </summary>
public static class BannerCover
{
	public static Bitmap Draw(Bitmap backdrop, Bitmap logo)
	{
		const int canvasWidth = 600, canvasHeight = 900;
		// UniformToFill covers the whole 600x900 box, cropping the backdrop's longer side, with
		// the overflow cut by the canvas clip.
		var art = new Image { Source = backdrop, Width = canvasWidth, Height = canvasHeight, Stretch = Stretch.UniformToFill };
		RenderOptions.SetBitmapInterpolationMode(art, BitmapInterpolationMode.HighQuality);

		// The logo gets a box of nearly the full width and half the height; Uniform keeps its ratio.
		const double artWidth = canvasWidth * 0.96, artHeight = canvasHeight / 2.0;
		// The box is 576x450, centred at 12,225.
		var logoImage = new Image { Source = GameArt.Trimmed(logo), Width = artWidth, Height = artHeight, Stretch = Stretch.Uniform };
		RenderOptions.SetBitmapInterpolationMode(logoImage, BitmapInterpolationMode.HighQuality);
		Canvas.SetLeft(logoImage, (canvasWidth - artWidth) / 2);
		Canvas.SetTop(logoImage, (canvasHeight - artHeight) / 2);

		var canvas = new Canvas { Width = canvasWidth, Height = canvasHeight, ClipToBounds = true };
		canvas.Children.Add(art);
		canvas.Children.Add(logoImage);
		// Explicit measure and arrange, since this tree is rendered off screen and never joins a
		// window's layout.
		canvas.Measure(new Size(canvasWidth, canvasHeight));
		canvas.Arrange(new Rect(0, 0, canvasWidth, canvasHeight));

		// Default 96 DPI, so the cover is exactly 600x900 pixels.
		var target = new RenderTargetBitmap(new PixelSize(canvasWidth, canvasHeight));
		target.Render(canvas);
		return target;
	}
}
