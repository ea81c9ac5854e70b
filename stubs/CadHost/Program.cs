// Host example standing in for the CAD program: loads the plug-in DLL, opens one empty in-memory drawing,
// calls the plug-in's Initialize, runs the Windows Forms message loop and takes standard input as the
// CAD's command line. When input ends it waits for the commands it started, prints model space,
// calls Terminate and exits.
//   mono CadHost.exe [plug-in DLL]   (default: the plug-in DLL beside CadHost.exe)
using System;
using System.IO;

namespace CadHost
{
    internal static class Program
    {
        public const string DllPadrao = "GalmeRen.VelbeLia.AutoCAD.dll";

        [STAThread]
        private static int Main(string[] args)
        {
            // The command line speaks UTF-8 whatever the locale says.
            Console.InputEncoding = new System.Text.UTF8Encoding(false);
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            string dll = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DllPadrao);
            if (!File.Exists(dll))
            {
                Console.Error.WriteLine("Plug-in não encontrado: " + dll);
                return 2;
            }
            return new Hospedeiro(Path.GetFullPath(dll)).Rodar(Console.In);
        }
    }
}
