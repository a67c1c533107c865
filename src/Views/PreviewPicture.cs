using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

/// <summary>One upload picture as shown, with what it says about the picture as words.</summary>
/// <remarks>An image conveys nothing to a screen reader, so its description is handed to them as the picture's
/// name rather than alongside it. That keeps the picture what the picture is and gives navigation one square per
/// row, which is how a grid holds its own images.</remarks>
/// <param name="Picture">The cover being shown.</param>
/// <param name="Said">The cover's description.</param>
/// <param name="Chosen">Whether this is the chosen cover.</param>
public sealed record PreviewPicture(Bitmap Picture, string Said, bool Chosen);
