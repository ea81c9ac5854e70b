// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.DatabaseServices).
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class DBObject : RXObject
    {
        internal Database? _database;
        internal long _handle;
        internal ObjectId _ownerId;
        private bool _erased;
        private bool _writeEnabled;
        internal Transaction? _openedBy;
        // Extended data: one ordered list of values per registered application.
        private List<KeyValuePair<string, List<TypedValue>>>? _xdata;

        public ObjectId ObjectId => _database == null ? ObjectId.Null : new ObjectId(_database, _handle);

        public Handle Handle => new Handle(_handle);

        public Database Database => _database!;

        internal ObjectId OwnerId => _ownerId;

        public bool IsErased => _erased;

        public bool IsWriteEnabled => _writeEnabled;

        // Replaces the extended data of every application the buffer names (1001 code, then its values);
        // an application named with no values loses its data.
        public ResultBuffer XData
        {
            set
            {
                if (value == null) return;
                string? app = null;
                List<TypedValue>? dados = null;
                var novos = new List<KeyValuePair<string, List<TypedValue>>>();
                foreach (TypedValue tv in value)
                {
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        app = Convert.ToString(tv.Value) ?? "";
                        if (_database != null && !_database.RegAppRegistered(app))
                            throw CadErro.Status("eRegappIdNotFound", "Application '" + app + "' is not registered.");
                        dados = new List<TypedValue>();
                        novos.Add(new KeyValuePair<string, List<TypedValue>>(app, dados));
                    }
                    else
                    {
                        if (dados == null)
                            throw CadErro.Status("eBadDxfSequence", "Extended data must start with an application name (1001).");
                        if (tv.TypeCode < 1000)
                            throw CadErro.Status("eBadDxfSequence", "Extended data codes are 1000 and above.");
                        dados.Add(tv);
                    }
                }
                if (_xdata == null) _xdata = new List<KeyValuePair<string, List<TypedValue>>>();
                foreach (var par in novos)
                {
                    _xdata.RemoveAll(p => string.Equals(p.Key, par.Key, StringComparison.OrdinalIgnoreCase));
                    if (par.Value.Count > 0) _xdata.Add(par);
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string application)
        {
            if (_xdata != null)
                foreach (var par in _xdata)
                    if (string.Equals(par.Key, application, StringComparison.OrdinalIgnoreCase))
                    {
                        var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, par.Key));
                        foreach (TypedValue tv in par.Value) rb.Add(tv);
                        return rb;
                    }
            return null!;
        }

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            if (_erased == erasing) return;
            _openedBy?.BeforeChange(this);
            _erased = erasing;
            _database?.RaiseErased(this, erasing);
        }

        public void UpgradeOpen()
        {
            if (_writeEnabled) return;
            _openedBy?.BeforeChange(this);
            _writeEnabled = true;
        }

        // Called when the outermost transaction that had the object open commits.
        internal virtual void AoFechar() { }

        // Called once the object has joined a drawing.
        internal virtual void AoEntrarNoBanco() { }

        internal void SetOpen(Transaction? by, bool write)
        {
            _openedBy = by;
            _writeEnabled = write;
        }

        internal void Close()
        {
            _openedBy = null;
            _writeEnabled = false;
        }

        // Copy of the object's state, for rolling back an aborted transaction.
        internal DBObject Snapshot()
        {
            var copia = (DBObject)MemberwiseClone();
            copia.CopyMutableState();
            return copia;
        }

        // Gives a memberwise copy its own copies of the mutable collections it holds.
        internal virtual void CopyMutableState()
        {
            if (_xdata != null)
            {
                var x = new List<KeyValuePair<string, List<TypedValue>>>();
                foreach (var par in _xdata) x.Add(new KeyValuePair<string, List<TypedValue>>(par.Key, new List<TypedValue>(par.Value)));
                _xdata = x;
            }
        }

        // Puts back every field saved by Snapshot().
        internal void Restore(DBObject snapshot)
        {
            for (Type? t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(snapshot));
        }

        // Copy of a database object for another database (ids of the source are mapped by the caller).
        internal DBObject CloneForCopy()
        {
            var copia = (DBObject)MemberwiseClone();
            copia.CopyMutableState();
            copia._database = null;
            copia._handle = 0;
            copia._ownerId = ObjectId.Null;
            copia._openedBy = null;
            copia._writeEnabled = false;
            return copia;
        }

        // Called on a copy made by CloneForCopy, for objects that own other objects.
        internal virtual void AposCopiar() { }

        internal IEnumerable<string> XDataApplications()
        {
            if (_xdata != null)
                foreach (var par in _xdata) yield return par.Key;
        }
    }

    // Errors the host raises, carrying its status name in the message.
    internal static class CadErro
    {
        internal static System.Exception Status(string status, string mensagem)
        {
            ErrorStatus es;
            switch (status)
            {
                case "eWasErased": es = ErrorStatus.WasErased; break;
                case "eKeyNotFound": es = ErrorStatus.KeyNotFound; break;
                case "eDuplicateKey":
                case "eDuplicateRecordName": es = ErrorStatus.DuplicateKey; break;
                case "eNotOpenForWrite": es = ErrorStatus.NotOpenForWrite; break;
                case "eFileNotFound": es = ErrorStatus.FileNotFound; break;
                case "eNotApplicable":
                case "eNotImplementedYet": es = ErrorStatus.NotApplicable; break;
                default: es = ErrorStatus.InvalidInput; break;
            }
            return new Autodesk.AutoCAD.Runtime.Exception(es, status + ": " + mensagem);
        }
    }
}
