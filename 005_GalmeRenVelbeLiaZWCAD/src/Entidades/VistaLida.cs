using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Vista lida do editor, em 1 passada.</summary>
    public sealed class VistaLida
    {
        /// <summary>Centro em WCS (X,Y planos).</summary>
        public Point2d CenterPoint { get; }

        /// <summary>Largura visível, em UNIDADES DE DESENHO.</summary>
        public double Width { get; }

        /// <summary>Altura visível, em UNIDADES DE DESENHO.</summary>
        public double Height { get; }

        private VistaLida(Point2d centro, double largura, double altura)
        {
            CenterPoint = centro; Width = largura; Height = altura;
        }

        /// <summary>Captura a vista atual do editor informado.
        /// <c>ViewTableRecord</c> é <c>IDisposable</c>: o <c>using</c> o libera.</summary>
        public static VistaLida De(Editor ed)
        {
            // Width and Height are copied out before the view record is disposed.
            using (var view = ed.GetCurrentView())
            {
                return new VistaLida(view.CenterPoint, view.Width, view.Height);
            }
        }
    }
}
