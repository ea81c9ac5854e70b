// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.GraphicsInterface).
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode
    {
        DirectShortTerm = 1,
        DirectTopmost = 3,
    }

    // Temporary graphics shown over the drawing and never saved; here the list of what is shown.
    public partial class TransientManager
    {
        private readonly List<Entity> _mostrados = new List<Entity>();

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        internal IReadOnlyList<Entity> Mostrados => _mostrados;

        public bool AddTransient(Entity drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (drawable == null || _mostrados.Contains(drawable)) return false;
            _mostrados.Add(drawable);
            return true;
        }

        public bool EraseTransient(Entity drawable, IntegerCollection viewportNumbers) =>
            drawable != null && _mostrados.Remove(drawable);
    }
}
