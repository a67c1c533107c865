/*
 * Adds to HoverPreview a private integer X/Y struct and the public four-member enum Way.
 */
namespace Garmeza.Gui.Views;

public static partial class HoverPreview
{
  private struct ScreenPoint
  {
    public int X;
    public int Y;
  }

  public enum Way { Off, Scrub, Inside, Popup }
}
