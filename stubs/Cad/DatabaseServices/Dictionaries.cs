// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.DatabaseServices).
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Named entries in key order; keys compare without regard to case; erased objects are skipped.
    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private SortedDictionary<string, ObjectId> _entradas = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName) =>
            entryName != null && _entradas.TryGetValue(entryName, out ObjectId id) && !id.IsErased && id.Resolve() != null;

        public ObjectId GetAt(string entryName)
        {
            if (!Contains(entryName))
                throw CadErro.Status("eKeyNotFound", "No entry '" + entryName + "'.");
            return _entradas[entryName];
        }

        // Stores the object under the key (adding it to the drawing if needed); an object the key held before is erased.
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (string.IsNullOrEmpty(searchKey)) throw CadErro.Status("eInvalidInput", "A dictionary key cannot be empty.");
            if (newValue == null) throw new ArgumentNullException(nameof(newValue));
            if (_database == null)
                throw CadErro.Status("eNoDatabase", "The dictionary is not in a drawing.");
            _openedBy?.BeforeChange(this);
            ObjectId id = newValue._database == null ? _database.AddObject(newValue, ObjectId) : newValue.ObjectId;
            if (_entradas.TryGetValue(searchKey, out ObjectId antigo) && antigo != id && antigo.Resolve() is DBObject velho && !velho.IsErased)
            {
                _database.TransactionManager.TopTransaction?.BeforeChange(velho);
                velho.Erase();
            }
            _entradas[searchKey] = id;
            return id;
        }

        // Takes the entry out; the object itself stays in the drawing.
        public void Remove(string entryName)
        {
            if (entryName == null || !_entradas.ContainsKey(entryName))
                throw CadErro.Status("eKeyNotFound", "No entry '" + entryName + "'.");
            _openedBy?.BeforeChange(this);
            _entradas.Remove(entryName);
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator()
        {
            foreach (var par in new List<KeyValuePair<string, ObjectId>>(_entradas))
                if (!par.Value.IsErased && par.Value.Resolve() != null)
                    yield return new DBDictionaryEntry(par.Key, par.Value);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void CopyMutableState()
        {
            base.CopyMutableState();
            _entradas = new SortedDictionary<string, ObjectId>(_entradas, StringComparer.OrdinalIgnoreCase);
        }
    }

    public partial struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    public partial class Xrecord : DBObject
    {
        private TypedValue[]? _dados;

        public ResultBuffer Data
        {
            get => _dados == null ? null! : new ResultBuffer(_dados);
            set => _dados = value?.AsArray();
        }
    }

    public partial class Group : DBObject
    {
        private List<ObjectId> _membros = new List<ObjectId>();

        public Group(string description, bool selectable)
        {
            Description = description ?? "";
            Selectable = selectable;
        }

        /// <summary>
        /// Description and Selectable can be read only inside this assembly and cannot be changed
        /// after construction. On AutoCAD's Group both are public read-write properties.
        /// </summary>
        internal string Description { get; }
        internal bool Selectable { get; }

        public void Append(ObjectId id)
        {
            if (!(id.Resolve() is Entity))
                throw CadErro.Status("eInvalidInput", "Only entities of the drawing join a group.");
            _openedBy?.BeforeChange(this);
            if (!_membros.Contains(id)) _membros.Add(id);
        }

        public void Append(ObjectIdCollection ids)
        {
            if (ids == null) throw new ArgumentNullException(nameof(ids));
            foreach (ObjectId id in ids) Append(id);
        }

        public ObjectId[] GetAllEntityIds() => _membros.FindAll(id => !id.IsErased && id.Resolve() != null).ToArray();

        internal override void CopyMutableState()
        {
            base.CopyMutableState();
            _membros = new List<ObjectId>(_membros);
        }
    }

    // Drawing-wide raster settings, kept in the named-objects dictionary as ACAD_IMAGE_VARS.
    public partial class RasterVariables : DBObject
    {
        public FrameSetting ImageFrame { get; set; } = FrameSetting.ImageFrameAbove;
    }

    // A visual style, known by its dictionary name.
    internal sealed class VisualStyle : DBObject
    {
        internal string Name { get; set; } = "";
    }

    public partial class ObjectIdCollection : DisposableWrapper, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public int Add(ObjectId value) { _ids.Add(value); return _ids.Count - 1; }
        public int Count => _ids.Count;

        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _ids.GetEnumerator();
    }

    public partial class DBObjectCollection : DisposableWrapper, IEnumerable<DBObject>
    {
        private readonly List<DBObject> _itens = new List<DBObject>();

        public int Add(DBObject value) { _itens.Add(value); return _itens.Count - 1; }
        public int Count => _itens.Count;
        public DBObject this[int index] => _itens[index];

        public IEnumerator<DBObject> GetEnumerator() => _itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _itens.GetEnumerator();
    }

    // Source-to-copy id pairs of a clone operation.
    public partial class IdMapping : DisposableWrapper
    {
        internal Dictionary<ObjectId, ObjectId> Pares { get; } = new Dictionary<ObjectId, ObjectId>();
    }
}
