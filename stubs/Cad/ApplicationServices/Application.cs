// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.ApplicationServices and .Core): the application object.
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Sessao.Documentos;

        public static Windows.Window MainWindow => Sessao.Janela;

        /// <summary>
        /// This is a fixed 24.3 whatever host is running, while the real property reports the
        /// version of the running application.
        /// </summary>
        public static Version Version => new Version(24, 3);

        public static object GetSystemVariable(string name) => Sessao.LerVariavel(name);

        public static void SetSystemVariable(string name, object value) => Sessao.GravarVariavel(name, value);

        public static DialogResult ShowModalDialog(Form formToShow) => Sessao.Modal(formToShow);

        public static event EventHandler Idle
        {
            add { Sessao.Idle += value; }
            remove { Sessao.Idle -= value; }
        }

        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged
        {
            add { Sessao.VariavelMudou += value; }
            remove { Sessao.VariavelMudou -= value; }
        }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Sessao.Documentos;

        public static Windows.Window MainWindow => Sessao.Janela;

        public static object GetSystemVariable(string name) => Sessao.LerVariavel(name);

        public static void SetSystemVariable(string name, object value) => Sessao.GravarVariavel(name, value);

        public static event EventHandler Idle
        {
            add { Sessao.Idle += value; }
            remove { Sessao.Idle -= value; }
        }
    }
}
