// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.DatabaseServices).
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Path to a piece of an entity; the whole entity when empty.
    public partial struct FullSubentityPath
    {
    }

    // Lets a plug-in take over selection highlighting; the default marks the entity highlighted or not.
    public partial class HighlightOverrule : Overrule
    {
        public virtual void Highlight(Entity entity, FullSubentityPath subId, bool highlightAll)
        {
            if (entity != null) entity.Realcada = true;
        }

        public virtual void Unhighlight(Entity entity, FullSubentityPath subId, bool highlightAll)
        {
            if (entity != null) entity.Realcada = false;
        }
    }

    public abstract partial class Entity
    {
        // Drawn highlighted (selected); no effect beyond this flag, nothing is rendered.
        internal bool Realcada { get; set; }
    }
}
