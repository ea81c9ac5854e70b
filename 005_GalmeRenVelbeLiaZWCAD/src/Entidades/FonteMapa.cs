/*
 * Declares the three map source kinds a value can name: Wms, Wmts and Local.
 */
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    public enum FonteMapa { Wms, Wmts, Local }
}
