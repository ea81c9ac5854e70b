using System.Collections.Generic;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Desenha feições do Core (GeoJSON em coordenadas do sistema do desenho) como entidades CAD,
/// pelo GeoJsonFactory: uma camada GEOM_VET_* por tema, atributos em X-Data.
/// </summary>
public static class DesenhaFeicoes
{
    /// <summary>Cria as entidades das feições no espaço de modelo e devolve quantas criou.</summary>
    public static int Desenhar(IEnumerable<Feature> features)
    {
        // As feições já vêm no EPSG do desenho; a georreferência gravada no desenho (ou a
        // identidade, sem ela) leva do mundo para as coordenadas do desenho.
        GeorefTransform georef = XDataHelper.LerGeoref() ?? new GeorefTransform();
        return GeoJsonFactory.CriarVetores(features, georef);
    }
}
