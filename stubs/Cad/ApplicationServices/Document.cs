// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.ApplicationServices): an open drawing and its lock.
using System;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document
    {
        private int _travas;

        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }

        public Editor Editor { get; }

        // Full path of the drawing, or the name of a new drawing never saved.
        public string Name { get; }

        // Global name of the command running in this drawing; empty when none runs.
        public string CommandInProgress { get; private set; } = "";

        public TransactionManager TransactionManager => Database.TransactionManager;

        public DocumentLock LockDocument() => new DocumentLock(this);

        public DocumentLockMode LockMode()
        {
            if (Volatile.Read(ref _travas) > 0) return DocumentLockMode.Write;
            return CommandInProgress.Length > 0 ? DocumentLockMode.Write : DocumentLockMode.NotLocked;
        }

        // Queues the text as if typed on this drawing's command line; it runs once the current command ends.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate) Sessao.Documentos.MdiActiveDocument = this;
            LinhaDeComando.Enviar(command);
        }

        public event EventHandler<CommandEventArgs> CommandWillStart;
        public event EventHandler<CommandEventArgs> CommandEnded;
        public event EventHandler<CommandEventArgs> CommandCancelled;
        public event EventHandler<CommandEventArgs> CommandFailed;

        internal void Travar(int delta) => Interlocked.Add(ref _travas, delta);

        // Called by the host around each command it runs.
        internal void ComandoIniciado(string nome)
        {
            CommandInProgress = nome;
            CommandWillStart?.Invoke(this, new CommandEventArgs(nome));
        }

        internal void ComandoTerminado(string nome, bool cancelado, bool falhou)
        {
            CommandInProgress = "";
            var e = new CommandEventArgs(nome);
            if (falhou) CommandFailed?.Invoke(this, e);
            else if (cancelado) CommandCancelled?.Invoke(this, e);
            else CommandEnded?.Invoke(this, e);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        private Document _doc;

        internal DocumentLock(Document doc)
        {
            _doc = doc;
            doc.Travar(1);
        }

        public void Dispose()
        {
            _doc?.Travar(-1);
            _doc = null;
        }
    }

    public enum DocumentLockMode
    {
        NotLocked,
        Write,
    }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; }
    }
}
