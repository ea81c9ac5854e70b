/*
 * Lists the possible sources for a map.
 */
namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

public enum FonteMapa { Wms, Wmts, Local }
