using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Janela principal do CAD como IWin32Window, para servir de dono das paletas.
    /// </summary>
    internal sealed class JanelaCad : IWin32Window
    {
        public IntPtr Handle { get; }

        public JanelaCad()
        {
            // If the lookup fails, IntPtr.Zero is used, which gives the windows no owner instead
            // of throwing.
            try { Handle = Process.GetCurrentProcess().MainWindowHandle; }
            catch { Handle = IntPtr.Zero; }
        }
    }
}
