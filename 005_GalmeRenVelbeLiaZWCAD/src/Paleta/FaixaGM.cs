/*
 * Shows the plugin's tools in a dockable ZWCAD palette. A static entry point creates the palette
 * set once and then asks its user control to rebuild. The control turns the full ribbon model into
 * one scrolling column: a heading per panel, full-width buttons, and menu entries flattened into
 * indented buttons. A click sends the item's command string to the active drawing as if typed. The
 * column is rebuilt when the license manager reports a change, and every child is resized to the
 * palette width whenever the control resizes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZwSoft.ZwCAD.ApplicationServices;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ribbon;

namespace GalmeRen.VelbeLia.ZWCAD.Paleta
{
    /// <summary>
    /// Paleta do GeoMunicípios no ZWCAD, encaixável à esquerda ou à direita: os
    /// painéis e os comandos vêm do RibbonModelo.
    /// </summary>
    public static class PaletaFerramentas
    {
        /// <summary>
        /// _ps and _painel are created together and set back to null together, so a non-null _ps
        /// always has its control.
        /// </summary>
        static ZwSoft.ZwCAD.Windows.PaletteSet _ps;
        static PainelFerramentas _painel;

        /// <summary>Abre (ou refresca) a paleta.</summary>
        public static void Mostrar()
        {
            try
            {
                if (_ps == null)
                {
                    // The fixed Guid gives the palette set the same identity in every session.
                    _ps = new ZwSoft.ZwCAD.Windows.PaletteSet("GeoMunicípios",
                        new Guid("5C0E7F42-9B1D-4E36-8A7C-2D4B6F10C3A8"))
                    {
                        MinimumSize = new Size(220, 200),
                    };
                    _painel = new PainelFerramentas();
                    _ps.Add("Ferramentas", _painel);
                    // Docking and size each have their own try, so if either setting fails the
                    // palette still opens with its defaults.
                    try { _ps.DockEnabled = ZwSoft.ZwCAD.Windows.DockSides.Left | ZwSoft.ZwCAD.Windows.DockSides.Right; }
                    catch { }
                    try { _ps.Size = new Size(260, 640); } catch { }
                }
                // Reconstruir runs on every call, not only on creation, so calling Mostrar again
                // refreshes the buttons.
                _painel.Reconstruir();
                _ps.Visible = true;
            }
            catch (Exception e)
            {
                try { ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[GeoMun] erro ao abrir o painel: " + e.Message + "\n"); }
                catch { }
                // Clearing both fields makes the next Mostrar build a fresh palette instead of
                // reusing a half-built one.
                _ps = null; _painel = null;
            }
        }
    }

    public class PainelFerramentas : UserControl
    {
        static readonly Color Navy = Color.FromArgb(27, 42, 74);
        static readonly Color Laranja = Color.FromArgb(232, 130, 30);

        /// <summary>
        /// WrapContents false keeps everything in one column, and AutoScroll adds a vertical
        /// scrollbar when the column is taller than the palette.
        /// </summary>
        readonly FlowLayoutPanel _fluxo = new FlowLayoutPanel();
        public PainelFerramentas()
        {
            BackColor = Color.FromArgb(243, 244, 247);
            _fluxo.Dock = DockStyle.Fill;
            _fluxo.FlowDirection = FlowDirection.TopDown;
            _fluxo.WrapContents = false;
            _fluxo.AutoScroll = true;
            _fluxo.Padding = new Padding(6);
            Controls.Add(_fluxo);
            Resize += new EventHandler((_, __) => AjustarLargura());
            // The control subscribes to a static event, so GestorLicenca keeps a reference to it
            // until Dispose removes the handler.
            try { GestorLicenca.Mudou += AoMudarLicenca; } catch { }
        }

        void AoMudarLicenca()
        {
            // BeginInvoke queues Reconstruir on the thread that owns the handle, whatever thread
            // raises Mudou. Without a handle it would throw, so changes are ignored until the
            // handle exists.
            try { if (IsHandleCreated) BeginInvoke(new System.Action(Reconstruir)); }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { try { GestorLicenca.Mudou -= AoMudarLicenca; } catch { } }
            base.Dispose(disposing);
        }

        void AjustarLargura()
        {
            // The scrollbar width is always reserved, so buttons are not covered when it appears.
            // For example, a 260 px client with 6 px padding on each side and a 17 px scrollbar
            // gives 260 − 12 − 17 = 231; the width never goes below 120.
            int w = Math.Max(120, _fluxo.ClientSize.Width - _fluxo.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            foreach (Control c in _fluxo.Controls) c.Width = w;
        }

        public void Reconstruir()
        {
            // Layout is suspended while dozens of controls are added, and ResumeLayout in finally
            // runs even if the model throws.
            _fluxo.SuspendLayout();
            try
            {
                _fluxo.Controls.Clear();
                // Level 0 asks for the full model, so no panel is folded into a menu or reduced to
                // icons.
                var aba = RibbonModelo.Montar(GestorLicenca.Permitido, GestorLicenca.Motivo, 0);
                ToolTip dicas = new ToolTip();
                foreach (var p in aba.Paineis)
                {
                    _fluxo.Controls.Add(new Label
                    {
                        Text = p.Titulo.ToUpperInvariant(),
                        AutoSize = false, Height = 22,
                        Font = new Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold),
                        ForeColor = Navy,
                        TextAlign = ContentAlignment.BottomLeft,
                        Margin = new Padding(0, 8, 0, 2),
                    });
                    foreach (var it in p.Itens)
                    {
                        // A menu item becomes an italic caption followed by its subitems as
                        // buttons indented 12 px.
                        if (it.EhMenu)
                        {
                            _fluxo.Controls.Add(new Label
                            {
                                Text = it.Texto.Replace("\n", " "),
                                AutoSize = false, Height = 18,
                                Font = new Font("Segoe UI", 8F, System.Drawing.FontStyle.Italic),
                                ForeColor = Color.DimGray,
                                Margin = new Padding(0, 2, 0, 0),
                            });
                            foreach (var s in it.Subitens) _fluxo.Controls.Add(Botao(s, dicas, true));
                        }
                        else _fluxo.Controls.Add(Botao(it, dicas, false));
                    }
                }
                // Newly added controls start at their default width, so the width is applied after
                // the whole column is built.
                AjustarLargura();
            }
            finally { _fluxo.ResumeLayout(true); }
        }

        // Botão do tamanho da largura da paleta, alinhado à esquerda, com o ícone antes do texto.
        Button Botao(ItemRibbon it, ToolTip dicas, bool recuado)
        {
            // Ribbon labels use \n for two-line captions; here they become single-line text, and a
            // null label becomes empty.
            var b = new Button
            {
                Text = (it.Texto ?? "").Replace("\n", " "),
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                BackColor = Color.White,
                ForeColor = Navy,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(recuado ? 12 : 0, 1, 0, 1),
                Padding = new Padding(4, 0, 0, 0),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(201, 206, 216);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(253, 235, 211);
            var ic = Icone(it.Icone);
            if (ic != null) b.Image = ic;
            if (!string.IsNullOrEmpty(it.Dica)) dicas.SetToolTip(b, it.Dica);
            // Only the command string is captured, so the click handler does not keep the item
            // alive.
            string cmd = it.Comando;
            b.Click += new EventHandler((_, __) => Executar(cmd));
            return b;
        }

        // Manda o comando para o desenho ativo, como se digitado na linha de comando.
        static void Executar(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return;
            try
            {
                Document doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing newline ends the input like Enter, and nothing is sent when no
                // drawing is open.
                if (doc != null) doc.SendStringToExecute(cmd + "\n", true, false, true);
            }
            catch { }
        }

        // PNG embutido na pasta Resources (primeiro a versão de 16 px).
        static Image Icone(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return null;
            try
            {
                var asm = typeof(PainelFerramentas).Assembly;
                // Both names are tried in turn; for "abrir" that is ...Resources.abrir16.png and
                // then ...Resources.abrir.png.
                foreach (string suf in new[] { "16.png", ".png" })
                {
                    // The bitmap is copied because a Bitmap read from a stream needs that stream
                    // open; the copy lets the stream be disposed here.
                    using (var st = asm.GetManifestResourceStream(
                        "GalmeRen.VelbeLia.ZWCAD.Resources." + nome + suf))
                        if (st != null) using (var tmp = new Bitmap(st)) return new Bitmap(tmp);
                }
            }
            catch { }
            return null;
        }
    }
}
