// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.Windows): the CAD's main window.
using System;

namespace Autodesk.AutoCAD.Windows
{
    public sealed class Window
    {
        internal Window(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
