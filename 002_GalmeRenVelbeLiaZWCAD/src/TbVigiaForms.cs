using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD
{
public partial class Comandos
{
    // Vigia de forms cortados por multi-DPI: ao detectar um Form NOVO e visível,
    // varre os controles de texto: se a altura da string medida
    // com o font do WinForms é maior que Height ⇒ Label com AutoSize=false cortado
    // (ou Button/Check/Radio com texto cortado). Reporta via Tb.
    // Estado "visto" global; um Form é checado no máx 1x (evita flood).
    private static partial class TbVigiaForms
    {
        /// <summary>
        /// Forms already reported, so each form is logged and photographed at most once.
        /// </summary>
        private static readonly HashSet<Form> _vistos = new HashSet<Form>();
        /// <summary>
        /// Logs every visible text on the form, lists the controls whose text looks clipped, and
        /// saves a screenshot of the window.
        /// </summary>
        private static void Registrar(Form f)
        {
            var cortados=new List<string>();
            var textos=new List<string>();
            foreach (Control c in TbTodos(f))
            {
                // Editable inputs are skipped because their Text is user data, not a caption that
                // can be clipped.
                if (!c.Visible || string.IsNullOrWhiteSpace(c.Text) || c is TextBoxBase || c is ComboBox || c is NumericUpDown) continue;
                string texto=c.Text.Replace("\r"," ").Replace("\n"," ").Trim();
                textos.Add(texto.Length>70?texto.Substring(0,70)+"…":texto);
                // Only the first 40 characters go into the clipped list, so a long caption doesn't
                // flood the log line.
                if (Cortado(c)) cortados.Add("'"+(texto.Length>40?texto.Substring(0,40)+"…":texto)+"' ("+c.GetType().Name+" "+c.Width+"x"+c.Height+")");
            }
            Tb("FORM aberto '"+f.Text+"' classe="+f.GetType().Name+" modal="+f.Modal+" tamanho="+f.Width+"x"+f.Height+" dpi="+f.DeviceDpi+(cortados.Count>0?" CORTADO: "+string.Join("; ",cortados):" sem corte"));
            Tb("  textos: "+string.Join(" | ",textos.Take(40)));
            // foto da janela do form — útil pra ver textos no detalhe
            try {
                using var bmp=FotoJanela(f.Handle);
                string nome=new string((f.Text??"form").Where(ch=>char.IsLetterOrDigit(ch)||ch==' ').ToArray()).Trim();
                // The file name keeps only letters, digits and spaces from the caption, cut to 30
                // characters; the ++N counter keeps two forms with the same caption from
                // overwriting each other.
                bmp.Save(Path.Combine(_tbPasta??Path.GetTempPath(),$"{_tbCaso}-{++N}-{(nome.Length>30?nome.Substring(0,30):nome)}.png"));
            } catch{}
        }
        private static bool Cortado(Control c)
        {
            // Controls of 4 px or less and plain containers are never reported.
            if (c.Width<=4 || c.Height<=4 || c is Panel || c is GroupBox) return false;   // só controles de texto
            // AutoSize labels, checks and radios grow to fit their text, so they cannot clip.
            if (c is Label lb && lb.AutoSize) return false;
            if (c is CheckBox cb && cb.AutoSize) return false;
            if (c is RadioButton rb && rb.AutoSize) return false;
            if (c is ListControl || c is DataGridView || c is ListView || c is TreeView || c is WebBrowser || c is TabControl || c is ToolStrip) return false;
            // Buttons count even with children; any other control with children is treated as a
            // composite and ignored.
            if (c.Controls.Count>0 && !(c is ButtonBase)) return false;                   // containers/labels com filhos: ignora (label c/ filhos = composto)
            // Width set aside from the measure: 22 px for the check glyph, 2 px for labels, 10 px
            // for button borders.
            int margem=(c is CheckBox || c is RadioButton)?22:(c is Label)?2:10;            // margem do glifo + folga do gdi↔GDI+
            var s=TextRenderer.MeasureText(c.Text,c.Font,new System.Drawing.Size(Math.Max(1,c.Width-margem),int.MaxValue),TextFormatFlags.WordBreak|TextFormatFlags.NoPadding);
            // "cortado" = o texto medido é mais alto que a própria área do controle.
            if (s.Height>c.Height+2) return true;
            // For a label only height counts; a too-wide line wraps and is caught by the height
            // test.
            if (c is Label) return false;   // label: só o corte vertical conta
            // botão/check/radio: cortado se a linha mais longa não cabe na largura e o texto medido ocupa uma linha só
            int larguraLinha=TextRenderer.MeasureText(c.Text.Split('\n').OrderByDescending(x=>x.Length).First(),c.Font).Width;
            // Clipped only if the longest line is wider than the usable width and the wrapped text
            // still fits one line of "X" height.
            return larguraLinha>c.Width-margem && s.Height<=TextRenderer.MeasureText("X",c.Font).Height;
        }
    }
}
}
