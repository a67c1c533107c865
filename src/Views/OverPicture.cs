/*
 * Measures its children like any panel but reports a zero desired size, taking no layout space.
 */
using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views
{

    internal sealed class OverPicture : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            base.MeasureOverride(availableSize);

            // The base result is discarded; default is a 0x0 size.
            return default;
        }
       
    }
}
