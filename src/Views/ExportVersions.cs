using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views
{
    /// <summary>
    /// Landscape + Portrait versions of one export range. Portrait may be
    /// null; the active version follows `PortraitShown`.
    /// </summary>
    public sealed record ExportVersions(ExportSource Landscape,
                                         ExportSource? Portrait,
                                         bool PortraitShown,
                                         Func<PixelSize, Task<Bitmap>?>? PortraitStill = null);

    /// <summary>
    /// One saved-export range: display seconds, its source and, optionally,
    /// its landscape/portrait versions.
    /// </summary>
    public sealed record ExportRange(double Seconds,
                                      ExportSource Source,
                                      ExportVersions? Versions);
}
