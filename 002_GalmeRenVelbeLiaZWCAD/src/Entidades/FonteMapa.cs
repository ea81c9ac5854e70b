namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>Fonte do mapa: WMS, WMTS ou GeoTIFF local.</summary>
public enum FonteMapa { Wms, Wmts, Local }
