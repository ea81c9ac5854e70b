/*
 * Holds the fixed colour set used by the windows, each parsed once from a hex string into a static
 * field, plus a factory for the vertical four-stop gradient that fills title bars.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GalmeRen.VelbeLia.ZWCAD.Paleta
{
    // Cores e gradiente de barra compartilhados pelas janelas.
    internal static class Cor
    {
        /// <summary>
        /// ColorTranslator.FromHtml reads the "#rrggbb" form, so every field below is fixed when
        /// the class is first used.
        /// </summary>
        private static Color H(string s) { return ColorTranslator.FromHtml(s); }

        public static readonly Color Fundo = H("#131417");
        public static readonly Color BarraA = H("#464a52");
        public static readonly Color BarraB = H("#3a3d44");
        public static readonly Color BarraC = H("#33363c");
        public static readonly Color BarraD = H("#22242a");
        public static readonly Color Ouro = H("#E9B84A");
        public static readonly Color OuroClaro = H("#FFDE7E");
        public static readonly Color OuroMedio = H("#F1C766");
        public static readonly Color OuroD54 = H("#D79E20");
        public static readonly Color OuroEscuro = H("#B9820F");
        public static readonly Color OuroContador = H("#F5C542");
        public static readonly Color Aco0 = H("#5b606b");
        public static readonly Color Aco1 = H("#474c56");
        public static readonly Color Aco2 = H("#33373e");
        public static readonly Color Aco3 = H("#23262c");
        public static readonly Color AcoBorda = H("#07080a");
        public static readonly Color Texto = H("#e8ebf0");
        public static readonly Color TextoFraco = H("#c3c9d2");
        public static readonly Color Header0 = H("#4a4f57");
        public static readonly Color Header1 = H("#2b2e34");
        public static readonly Color LinhaA = H("#17181c");
        public static readonly Color LinhaB = H("#1e2024");
        public static readonly Color GutterBg = H("#141518");
        public static readonly Color Grade = H("#2b2f36");
        public static readonly Color SelRow0 = H("#F1C766");
        public static readonly Color SelRow1 = H("#C08A12");
        public static readonly Color SelRowTxt = H("#241a00");
        public static readonly Color Calc = H("#c9a24a");
        public static readonly Color Busca = H("#15161a");
        public static readonly Color Realce = H("#2a3242");
        public static readonly Color IcoAcoClaro = H("#eef2f7");
        public static readonly Color IcoAcoEscuro = H("#6c7480");
        public static readonly Color IcoDark = H("#1c1500");

        public static LinearGradientBrush PincelBarra(Rectangle r)
        {
            // Width and height are raised to at least 1 because LinearGradientBrush rejects an
            // empty rectangle, so a collapsed or not-yet-sized bar still gets a brush.
            LinearGradientBrush br = new LinearGradientBrush(
                new Rectangle(r.X, r.Y, System.Math.Max(1, r.Width), System.Math.Max(1, r.Height)), BarraA, BarraD, LinearGradientMode.Vertical);
            ColorBlend cb = new ColorBlend(4);
            cb.Colors = new[] { BarraA, BarraB, BarraC, BarraD };
            // The middle stops sit close together, which gives a sharp step at mid-height. For a
            // 100 px bar, rows 0–46 blend BarraA→BarraB, rows 46–54 blend BarraB→BarraC, and rows
            // 54–100 blend BarraC→BarraD.
            cb.Positions = new[] { 0f, 0.46F, 0.54F, 1f };
            // Setting InterpolationColors replaces the plain BarraA→BarraD blend given to the
            // constructor.
            br.InterpolationColors = cb;
            // The brush is IDisposable and belongs to the caller, who must dispose it after
            // painting.
            return br;
        }
    }
}
