/*
 * Names which kept times apply: only the written one, or both.
 */
namespace Garmeza.Gui.Views;

public enum KeptTimes
{
    Written,
    Both,
}
