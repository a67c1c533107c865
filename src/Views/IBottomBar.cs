/*
 * Lets a view hand over the control it shows as its bottom bar.
 */
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public interface IBottomBar
{
    Control BottomBar { get; }
}
