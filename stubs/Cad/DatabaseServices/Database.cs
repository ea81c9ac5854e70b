// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.DatabaseServices).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A drawing held in memory: every object by handle, the symbol tables and the named-objects dictionary.
    public sealed partial class Database : DisposableWrapper
    {
        private readonly Dictionary<long, DBObject> _objetos = new Dictionary<long, DBObject>();
        private long _proximoHandle = 1;

        public Database() : this(true, true) { }

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            // When buildDefaultDrawing is false, AutoCAD leaves the Database empty so a file can
            // be read into it; this stub still builds the full starting structure and only sets
            // Insunits to Undefined.
            CriarEstrutura();
            if (!buildDefaultDrawing) Insunits = UnitsValue.Undefined;
            if (!noDocument) Working = this;
        }

        public TransactionManager TransactionManager { get; }

        // The drawing entities take their defaults from when they are not in one yet: the last one made for a document.
        internal static Database? Working { get; set; }

        public string Filename { get; internal set; } = "";

        public UnitsValue Insunits { get; set; } = UnitsValue.Meters;

        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId GroupDictionaryId { get; private set; }
        public ObjectId MaterialDictionaryId { get; private set; }
        public ObjectId VisualStyleDictionaryId { get; private set; }

        internal ObjectId ModelSpaceId { get; private set; }
        internal ObjectId PaperSpaceId { get; private set; }

        /// <summary>
        /// This is always model space here, whereas in AutoCAD it follows the active space and can
        /// be a paper space layout.
        /// </summary>
        public ObjectId CurrentSpaceId => ModelSpaceId;

        // Current layer; new entities take it in SetDatabaseDefaults.
        public ObjectId Clayer
        {
            get => _clayer;
            set
            {
                if (!(value.Resolve() is LayerTableRecord) || value.Database != this)
                    throw CadErro.Status("eInvalidInput", "Clayer must be a layer of this drawing.");
                _clayer = value;
            }
        }
        private ObjectId _clayer;

        public event EventHandler<ObjectEventArgs>? ObjectAppended;
        public event EventHandler<ObjectEventArgs>? ObjectModified;
        public event EventHandler<ObjectErasedEventArgs>? ObjectErased;

        // Gives the id of the object with that handle, or the null id when there is none.
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (_objetos.ContainsKey(objHandle.Value)) return new ObjectId(this, objHandle.Value);
            // A true createIfNotFound throws in this stub; in AutoCAD it gives an id for the
            // unknown handle instead.
            if (createIfNotFound)
                throw CadErro.Status("eNotImplementedYet", "Ids are not created for unknown handles.");
            throw CadErro.Status("eUnknownHandle", "No object has handle " + objHandle + ".");
        }

        internal DBObject? Find(long handle) => _objetos.TryGetValue(handle, out DBObject? o) ? o : null;

        internal IEnumerable<DBObject> AllObjects => _objetos.Values;

        // Makes the object part of this drawing, owned by `owner`; the running transaction may undo it.
        internal ObjectId AddObject(DBObject obj, ObjectId owner)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (obj._database != null)
                throw CadErro.Status("eAlreadyInDb", "The object already belongs to a drawing.");
            long h = _proximoHandle++;
            obj._database = this;
            obj._handle = h;
            obj._ownerId = owner;
            _objetos[h] = obj;
            TransactionManager.TopTransaction?.RegistrarNovo(obj);
            obj.AoEntrarNoBanco();
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
            return new ObjectId(this, h);
        }

        // Takes back an object added by a transaction that was aborted.
        internal void Discard(DBObject obj)
        {
            if (obj._database != this) return;
            _objetos.Remove(obj._handle);
            obj._database = null;
            obj.Close();
        }

        internal void RaiseErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));

        internal void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));

        internal bool RegAppRegistered(string name) =>
            LayerLike<RegAppTable>(RegAppTableId)?.Has(name) ?? false;

        internal bool IsLayerLocked(string layer)
        {
            LayerTable? lt = LayerLike<LayerTable>(LayerTableId);
            if (lt == null || string.IsNullOrEmpty(layer) || !lt.Has(layer)) return false;
            return lt[layer].Resolve() is LayerTableRecord r && r.IsLocked;
        }

        private T? LayerLike<T>(ObjectId id) where T : DBObject => id.Resolve() as T;

        internal static T Resolver<T>(ObjectId id) where T : DBObject =>
            id.Resolve() as T ?? throw CadErro.Status("eWrongObjectType", "Object " + id.Handle + " is not a " + typeof(T).Name + ".");

        // The tables and dictionaries every drawing starts with.
        private void CriarEstrutura()
        {
            // Only the block, layer, linetype and registered-application tables are made here; an
            // AutoCAD drawing also holds text style, dimension style, view, UCS and viewport
            // tables.
            var bt = new BlockTable();
            BlockTableId = AddObject(bt, ObjectId.Null);
            var lt = new LayerTable();
            LayerTableId = AddObject(lt, ObjectId.Null);
            var ltt = new LinetypeTable();
            LinetypeTableId = AddObject(ltt, ObjectId.Null);
            var rat = new RegAppTable();
            RegAppTableId = AddObject(rat, ObjectId.Null);

            var nod = new DBDictionary();
            NamedObjectsDictionaryId = AddObject(nod, ObjectId.Null);

            ModelSpaceId = bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            PaperSpaceId = bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });

            _clayer = lt.Add(new LayerTableRecord { Name = "0" });

            ltt.Add(new LinetypeTableRecord { Name = "ByBlock" });
            ltt.Add(new LinetypeTableRecord { Name = "ByLayer" });
            ltt.Add(new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });

            rat.Add(new RegAppTableRecord { Name = "ACAD" });

            GroupDictionaryId = nod.SetAt("ACAD_GROUP", new DBDictionary());
            var materiais = new DBDictionary();
            MaterialDictionaryId = nod.SetAt("ACAD_MATERIAL", materiais);
            materiais.SetAt("ByBlock", new Material { Name = "ByBlock" });
            materiais.SetAt("ByLayer", new Material { Name = "ByLayer" });
            materiais.SetAt("Global", new Material { Name = "Global" });
            var estilos = new DBDictionary();
            VisualStyleDictionaryId = nod.SetAt("ACAD_VISUALSTYLE", estilos);
            foreach (string nome in new[] { "2dWireframe", "Wireframe", "Hidden", "Realistic", "Conceptual", "Shaded" })
                estilos.SetAt(nome, new VisualStyle { Name = nome });
        }
    }

    public partial class ObjectEventArgs : EventArgs
    {
        internal ObjectEventArgs(DBObject obj) { DBObject = obj; }

        public DBObject DBObject { get; }
    }

    public partial class ObjectErasedEventArgs : ObjectEventArgs
    {
        internal ObjectErasedEventArgs(DBObject obj, bool erased) : base(obj) { Erased = erased; }

        public bool Erased { get; }
    }

    public static partial class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
    }
}
