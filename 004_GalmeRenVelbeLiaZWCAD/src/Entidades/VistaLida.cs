/*
 * Captures the editor's current view center, width and height in an immutable object. De disposes
 * the view record right after copying those three values.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

// Leitura da vista corrente do editor: centro, largura e altura.
public sealed class VistaLida
{
    public Point2d CenterPoint { get; }
    public double Width { get; }
    public double Height { get; }

    private VistaLida(Point2d centro, double largura, double altura)
    { CenterPoint = centro; Width = largura; Height = altura; }

    public static VistaLida De(Editor ed)
    {
        using (var v = ed.GetCurrentView())
            return new VistaLida(v.CenterPoint, v.Width, v.Height);
    }
}
