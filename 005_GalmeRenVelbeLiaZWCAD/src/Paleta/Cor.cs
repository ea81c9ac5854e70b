/*
 * Holds the palette as static readonly colors parsed from HTML hex strings, plus a factory for the
 * vertical four-stop gradient brush painted on bar buttons. The brush reads the four Barra fields,
 * and the runtime initializes all static fields before PincelBarra first touches them, so callers
 * can use either member first.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD.Paleta
{
    /// <summary>Paleta de cores no padrão potree-cad.</summary>
    internal static class Cor
    {
        /// <summary>
        /// ColorTranslator.FromHtml accepts the #rrggbb form used below; a malformed string would
        /// throw while the type initializes, and after that every member of Cor fails with
        /// TypeInitializationException.
        /// </summary>
        static Color H(string s) { return ColorTranslator.FromHtml(s); }

        // Gradiente vertical dos botões da faixa.
        public static LinearGradientBrush PincelBarra(Rectangle r)
        {
            // Width and height are raised to at least 1 because LinearGradientBrush rejects an
            // empty rectangle, so a collapsed 0×30 button still gets a 1×30 brush instead of an
            // exception.
            var br = new LinearGradientBrush(
                new Rectangle(r.X, r.Y, Math.Max(1, r.Width), Math.Max(1, r.Height)),
                BarraA, BarraD, LinearGradientMode.Vertical);
            // The blend replaces the two end colors given above. Positions must start at 0, end at
            // 1 and match Colors in count. The close stops at 0.46 and 0.54 make a narrow middle
            // band where BarraB turns into BarraC; on a 30 px button that band runs from 13.8 to
            // 16.2 px.
            br.InterpolationColors = new ColorBlend
            {
                Colors = new[] { BarraA, BarraB, BarraC, BarraD },
                Positions = new[] { 0f, 0.46f, 0.54f, 1f },
            };
            // The caller owns the brush and should dispose it after painting.
            return br;
        }

        public static readonly Color Fundo = H("#131417");
        public static readonly Color BarraA = H("#464a52");                // topo
        public static readonly Color BarraB = H("#3a3d44");
        public static readonly Color BarraC = H("#33363c");
        public static readonly Color BarraD = H("#22242a");                // embaixo
        public static readonly Color Ouro = H("#E9B84A");                  // traço do título
        public static readonly Color OuroClaro = H("#FFDE7E");             // gradiente dos títulos
        public static readonly Color OuroMedio = H("#F1C766");             // gradiente dos títulos
        public static readonly Color OuroD54 = H("#D79E20");               // gradiente dos títulos
        public static readonly Color OuroEscuro = H("#B9820F");            // gradiente dos títulos
        public static readonly Color OuroContador = H("#F5C542");          // contador da tabela
        public static readonly Color Aco0 = H("#5b606b");                  // capa dos botões
        public static readonly Color Aco1 = H("#474c56");
        public static readonly Color Aco2 = H("#33373e");
        public static readonly Color Aco3 = H("#23262c");
        public static readonly Color AcoBorda = H("#07080a");
        public static readonly Color Texto = H("#e8ebf0");                 // fora dos botões
        public static readonly Color TextoFraco = H("#c3c9d2");            // dentro dos botões
        public static readonly Color Header0 = H("#4a4f57");               // cabeçalho
        public static readonly Color Header1 = H("#2b2e34");
        public static readonly Color LinhaA = H("#17181c");                // linhas da tabela
        public static readonly Color LinhaB = H("#1e2024");
        public static readonly Color GutterBg = H("#141518");
        public static readonly Color Grade = H("#2b2f36");                 // grade da tabela
        public static readonly Color SelRow0 = H("#F1C766");               // linha selecionada
        public static readonly Color SelRow1 = H("#C08A12");
        public static readonly Color SelRowTxt = H("#241a00");
        public static readonly Color Calc = H("#c9a24a");
        public static readonly Color Busca = H("#15161a");
        public static readonly Color Realce = H("#2a3242");
        public static readonly Color IcoAcoClaro = H("#eef2f7");
        public static readonly Color IcoAcoEscuro = H("#6c7480");
        public static readonly Color IcoDark = H("#1c1500");
    }
}
