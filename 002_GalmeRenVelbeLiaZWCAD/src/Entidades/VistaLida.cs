using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    // Snapshot da vista atual. NÃO substitui VistaHelper.Nova(): aqui a
    // ViewTableRecord é descartada logo após a leitura.
    public sealed class VistaLida
    {
        public Point2d CenterPoint { get; }
        public double Width { get; }
        public double Height { get; }

        private VistaLida(Point2d centro, double largura, double altura)
        {
            CenterPoint = centro;
            Width = largura;
            Height = altura;
        }

        public static VistaLida De(Editor ed)
        {
            // The record is disposed right after its values are copied, so only this snapshot
            // outlives the call.
            using (ViewTableRecord v = ed.GetCurrentView())
                return new VistaLida(v.CenterPoint, v.Width, v.Height);
        }
    }
}
