// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.DatabaseServices).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A block: the entities it holds, in the order they were appended (erased ones are skipped).
    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public static string ModelSpace => "*Model_Space";
        internal static string PaperSpace => "*Paper_Space";

        private List<ObjectId> _entidades = new List<ObjectId>();

        public ObjectId DrawOrderTableId { get; private set; }

        /// <summary>
        /// AutoCAD throws eNotOpenForWrite when the block is not open for write, and eAlreadyInDb
        /// for an entity that already belongs to a drawing; this stub checks neither.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (_database == null)
                throw CadErro.Status("eNoDatabase", "The block is not in a drawing.");
            _openedBy?.BeforeChange(this);
            ObjectId id = _database.AddObject(entity, ObjectId);
            _entidades.Add(id);
            return id;
        }

        // Each block gets its draw-order table when it joins the block table.
        internal override void AoEntrarNaTabela()
        {
            DrawOrderTableId = _database!.AddObject(new DrawOrderTable(), ObjectId);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (ObjectId id in _entidades.ToArray())
                if (id.Resolve() is DBObject o && !o.IsErased) yield return id;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal IEnumerable<ObjectId> AllEntityIds => _entidades;

        internal override void CopyMutableState()
        {
            base.CopyMutableState();
            _entidades = new List<ObjectId>(_entidades);
        }
    }

    // Drawing order of a block's entities: first drawn first; entities not placed yet follow in append order.
    public partial class DrawOrderTable : DBObject
    {
        private List<ObjectId> _ordem = new List<ObjectId>();

        public void MoveToBottom(ObjectIdCollection collection) => Mover(collection, false);

        public void MoveToTop(ObjectIdCollection collection) => Mover(collection, true);

        /// <summary>
        /// Nothing here checks that the table is open for write, whereas AutoCAD throws
        /// eNotOpenForWrite.
        /// </summary>
        private void Mover(ObjectIdCollection collection, bool paraCima)
        {
            if (collection == null) throw new ArgumentNullException(nameof(collection));
            List<ObjectId> ordem = FullDrawOrder();
            var mover = new List<ObjectId>();
            foreach (ObjectId id in collection)
            {
                if (!ordem.Contains(id))
                    throw CadErro.Status("eInvalidInput", "Entity " + id.Handle + " is not in this block.");
                if (!mover.Contains(id)) mover.Add(id);
            }
            _openedBy?.BeforeChange(this);
            ordem.RemoveAll(mover.Contains);
            if (paraCima) ordem.AddRange(mover);
            else ordem.InsertRange(0, mover);
            _ordem = ordem;
        }

        internal List<ObjectId> FullDrawOrder()
        {
            var ordem = new List<ObjectId>();
            if (_ownerId.Resolve() is BlockTableRecord btr)
            {
                var presentes = new HashSet<ObjectId>(btr);
                foreach (ObjectId id in _ordem) if (presentes.Remove(id)) ordem.Add(id);
                foreach (ObjectId id in btr) if (presentes.Remove(id)) ordem.Add(id);
            }
            return ordem;
        }

        internal override void CopyMutableState()
        {
            base.CopyMutableState();
            _ordem = new List<ObjectId>(_ordem);
        }
    }
}
