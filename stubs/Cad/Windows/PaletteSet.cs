// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.Windows): a palette set, shown as a tool window
// owned by the CAD's main window and holding the controls added to it (one tab each when there are several).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8,
    }

    public class PaletteSet
    {
        private readonly Form _janela;
        private TabControl _abas;
        private Control _unico;
        private string _nomeUnico;

        public PaletteSet(string name, Guid toolID)
        {
            _janela = new Form
            {
                Text = name,
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Size = new Size(300, 600),
            };
            // Closing the window hides the palettes, as the CAD does; they can be shown again.
            _janela.FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; _janela.Hide(); }
            };
        }

        public Size MinimumSize
        {
            set { _janela.MinimumSize = value; }
        }

        public Size Size
        {
            set { _janela.Size = value; }
        }

        public DockSides DockEnabled { private get; set; }

        public bool Visible
        {
            set
            {
                if (!value) { _janela.Hide(); return; }
                if (_janela.Visible) return;
                var dona = ApplicationServices.Sessao.JanelaPrincipal;
                if (dona != null && _janela.Owner == null) _janela.Owner = dona;
                if (dona != null)
                {
                    // Docked to the side the palette set allows, inside the main window's area.
                    var area = dona.Bounds;
                    int x = (DockEnabled & DockSides.Left) != 0 ? area.Left : area.Right - _janela.Width;
                    _janela.Location = new Point(Math.Max(0, x), area.Top);
                }
                _janela.Show();
            }
        }

        public void Add(string name, Control control)
        {
            if (_unico == null && _abas == null)
            {
                _unico = control;
                _nomeUnico = name;
                control.Dock = DockStyle.Fill;
                _janela.Controls.Add(control);
                return;
            }
            if (_abas == null)
            {
                // A second palette turns the set into tabs, the first one moving into its own tab.
                _janela.Controls.Remove(_unico);
                _abas = new TabControl { Dock = DockStyle.Fill };
                _janela.Controls.Add(_abas);
                Aba(_nomeUnico, _unico);
                _unico = null;
            }
            Aba(name, control);
        }

        private void Aba(string nome, Control controle)
        {
            var pagina = new TabPage(nome);
            controle.Dock = DockStyle.Fill;
            pagina.Controls.Add(controle);
            _abas.TabPages.Add(pagina);
        }
    }
}
