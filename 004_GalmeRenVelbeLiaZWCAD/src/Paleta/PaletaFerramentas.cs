/*
 * Shows a dockable palette set that hosts a WinForms panel listing the tools of the level-0 ribbon
 * model as buttons grouped under panel captions. Mostrar creates the palette set and panel once,
 * then rebuilds the panel and shows it on every call. The panel also rebuilds itself whenever the
 * license event fires. Clicking a button sends that item's command string to the active document.
 * If opening fails, the static references are cleared so the next Mostrar starts from scratch.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;

using GalmeRen.VelbeLia.ZWCAD.Ribbon;

namespace GalmeRen.VelbeLia.ZWCAD.Paleta
{
    /// <summary>
    /// Painel próprio com as ferramentas em categorias: um painel Windows (System.Windows.Forms)
    /// carregado como paleta ancorável, sem depender do runtime de ribbon.
    /// </summary>
    public static class PaletaFerramentas
    {
        /// <summary>
        /// Single shared instance. Both fields stay null until the first successful Mostrar and
        /// return to null after a failure.
        /// </summary>
        private static PaletteSet _ps;
        private static PainelFerramentas _painel;

        public static void Mostrar()
        {
            try
            {
                if (_ps == null)
                {
                    // The fixed GUID gives the palette set the same identity on every load.
                    _ps = new PaletteSet("GeoMunicípios",
                        new Guid("5C0E7F42-9B1D-4E36-8A7C-2D4B6F10C3A8"))
                    {
                        MinimumSize = new Size(220, 200),
                    };
                    _painel = new PainelFerramentas();
                    _ps.Add("Ferramentas", _painel);
                    // Docking and size each have their own try, so if the host rejects either one
                    // the palette is still created.
                    try { _ps.DockEnabled = DockSides.Left | DockSides.Right; }
                    catch { }
                    try { _ps.Size = new Size(260, 640); }
                    catch { }
                }
                // The rebuild runs even when the palette already exists, so showing it again picks
                // up the current license state.
                _painel.Reconstruir();
                _ps.Visible = true;   // depois de montar, para não piscar em branco
            }
            catch (Exception ex)
            {
                // avisa na linha de comando e descarta a paleta para ser recriada na próxima vez
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                        ?.Editor.WriteMessage("\n[GeoMun] erro ao abrir o painel: " + ex.Message + "\n");
                }
                catch { }
                // Dropping both references forces the next Mostrar to rebuild the palette set and
                // panel instead of reusing a half-built one.
                _ps = null;
                _painel = null;
            }
        }
    }

    /// <summary>
    /// A palheta das ferramentas: o ribbon modelado por RibbonModelo repinta aqui.
    /// Os rótulos com "\n" ficam inteiros num botão largo.
    /// </summary>
    public class PainelFerramentas : UserControl
    {
        /// <summary>
        /// One column, top to bottom, with no wrapping. Extra items scroll vertically.
        /// </summary>
        private readonly FlowLayoutPanel _fluxo = new FlowLayoutPanel();
        private static readonly Color Navy = Color.FromArgb(27, 42, 74);
        private static readonly Color Laranja = Color.FromArgb(232, 130, 30);

        public PainelFerramentas()
        {
            BackColor = Color.FromArgb(243, 244, 247);   // cinza neutro: os ícones são coloridos
            _fluxo.Dock = DockStyle.Fill;
            _fluxo.FlowDirection = FlowDirection.TopDown;
            _fluxo.WrapContents = false;
            _fluxo.AutoScroll = true;
            _fluxo.Padding = new Padding(6);
            Controls.Add(_fluxo);
            // Every resize recomputes the child widths, because the labels and buttons have
            // AutoSize off.
            Resize += (a, b) => AjustarLargura();
            // o painel se repinta quando a licença muda.
            try { GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Mudou += AoMudarLicenca; }
            catch { }
        }

        /// <summary>
        /// BeginInvoke queues the rebuild on the control's UI thread, whichever thread raises
        /// Mudou. Without a handle nothing is queued, and the next Mostrar rebuilds anyway.
        /// </summary>
        private void AoMudarLicenca()
        {
            try { if (IsHandleCreated) BeginInvoke(new Action(Reconstruir)); }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing from the static event stops it from keeping a disposed panel
                // referenced and calling into it.
                try { GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Mudou -= AoMudarLicenca; } catch { }
            }
            base.Dispose(disposing);
        }

        private void AjustarLargura()
        {
            // Space for the vertical scrollbar is always reserved, with a floor of 120. For
            // example, client 260 − padding 12 − scrollbar 17 gives 231.
            int w = Math.Max(120, _fluxo.ClientSize.Width - _fluxo.Padding.Horizontal
                  - SystemInformation.VerticalScrollBarWidth);
            foreach (Control c in _fluxo.Controls) c.Width = w;
        }

        public void Reconstruir()
        {
            _fluxo.SuspendLayout();
            try
            {
                // The list is rebuilt from nothing on each call, so captions and buttons always
                // match the current model.
                _fluxo.Controls.Clear();
                // The default level 0 is used here, so the palette shows all labels and gets the
                // "Editar" menu of Superfície but not the collapsed Portal menu.
                AbaRibbon aba = RibbonModelo.Montar(Licenciamento.GestorLicenca.Permitido,
                    Licenciamento.GestorLicenca.Motivo);   // a paleta segue a licença
                // One ToolTip is shared by all buttons created in this pass.
                ToolTip dicas = new ToolTip();
                foreach (PainelRibbon pn in aba.Paineis)
                {
                    _fluxo.Controls.Add(new Label
                    {
                        Text = pn.Titulo.ToUpperInvariant(), AutoSize = false, Height = 22,
                        Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = Navy,
                        TextAlign = ContentAlignment.BottomLeft, Margin = new Padding(0, 8, 0, 2),
                    });
                    foreach (ItemRibbon it in pn.Itens)
                    {
                        // The palette has no drop-downs, so a menu becomes an italic caption
                        // followed by its subitems as indented buttons.
                        if (it.EhMenu)
                        {
                            _fluxo.Controls.Add(new Label
                            {
                                Text = it.Texto.Replace("\n", " "), AutoSize = false, Height = 18,
                                Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                                ForeColor = Color.DimGray, Margin = new Padding(0, 2, 0, 0),
                            });
                            foreach (ItemRibbon sub in it.Subitens)
                                _fluxo.Controls.Add(Botao(sub, dicas, true));
                        }
                        else _fluxo.Controls.Add(Botao(it, dicas, false));
                    }
                }
                // Widths are set only after every control has been added, so one pass sizes them
                // all.
                AjustarLargura();
            }
            finally { _fluxo.ResumeLayout(true); }
        }

        /// <summary>
        /// Builds a flat, single-line button. Line breaks in ribbon labels become spaces, and
        /// recuado adds a 12 px left margin for menu subitems.
        /// </summary>
        private Button Botao(ItemRibbon it, ToolTip dicas, bool recuado)
        {
            Button b = new Button
            {
                Text = (it.Texto ?? "").Replace("\n", " "), Height = 30,
                FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                BackColor = Color.White, ForeColor = Navy,
                Font = new Font("Segoe UI", 9f), Margin = new Padding(recuado ? 12 : 0, 1, 0, 1),
                Padding = new Padding(4, 0, 0, 0), UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(201, 206, 216);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(253, 235, 211);
            Image ico = Icone(it.Icone);
            if (ico != null) b.Image = ico;
            if (!string.IsNullOrEmpty(it.Dica)) dicas.SetToolTip(b, it.Dica);
            // The command string is copied into a local, so the click handler keeps it
            // independently of the item object.
            string cmd = it.Comando;
            b.Click += (a, e) => Executar(cmd);
            return b;
        }

        private static void Executar(string cmd)
        {
            // Items with no command do nothing when clicked.
            if (string.IsNullOrEmpty(cmd)) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document d =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing "\n" completes the command line. The flags activate the document,
                // do not wrap up an inactive one, and echo the command.
                if (d != null) d.SendStringToExecute(cmd + "\n", true, false, true);
            }
            catch { }
        }

        /// <summary>Ícone 16px do manifesto embutido, ou null.</summary>
        private static Image Icone(string nome)
        {
            // Nameless items get no image.
            if (string.IsNullOrEmpty(nome)) return null;
            try
            {
                Assembly asm = typeof(PainelFerramentas).Assembly;
                // The 16 px variant is preferred. For "orto" the lookup tries
                // Resources.orto16.png, then Resources.orto.png.
                foreach (string suf in new[] { "16.png", ".png" })
                {
                    // The image is copied into a fresh Bitmap so it no longer depends on the
                    // resource stream, which the using block closes.
                    using (Stream s = asm.GetManifestResourceStream(
                        "GalmeRen.VelbeLia.ZWCAD.Resources." + nome + suf))
                        if (s != null) using (Bitmap tmp = new Bitmap(s)) return new Bitmap(tmp);
                }
            }
            catch { }
            // Returned when neither resource exists or loading throws.
            return null;
        }
    }
}
