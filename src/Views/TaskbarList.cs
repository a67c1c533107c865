using System.Runtime.InteropServices;

namespace Garmeza.Gui.Views;

/// <summary>The shell's taskbar list (CLSID_TaskbarList), made to be asked for ITaskbarList3.</summary>
[ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
internal class TaskbarList
{
}
