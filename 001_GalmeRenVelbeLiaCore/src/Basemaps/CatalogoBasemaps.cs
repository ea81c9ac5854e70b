using System;
using System.Collections.Generic;
using System.Linq;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.Core.Basemaps
{
    /// <summary>
    /// Um mapa de fundo: modelo de URL XYZ ({z}, {x}, {y} e, com subdomínios, {s}) ou, quando
    /// EhWms, uma camada raster do portal.
    /// </summary>
    public class FonteBasemap
    {
        public string Chave { get; set; }
        public string Nome { get; set; }
        public string Grupo { get; set; }
        public string Atribuicao { get; set; }
        public string Url { get; set; }
        public string MiniaturaUrl { get; set; }
        public string[] Subdominios { get; set; }
        /// <summary>Maior zoom que o servidor de tiles tem.</summary>
        public int ZoomMax { get; set; } = 19;
        /// <summary>Camada do portal (WMS/WMTS) em vez de tiles XYZ.</summary>
        public bool EhWms { get; set; }
        /// <summary>O dataset do portal quando EhWms.</summary>
        public DatasetGeoNode Raster { get; set; }

        public override string ToString() => Nome;
    }

    /// <summary>Os mapas de fundo de terceiros (tiles XYZ em EPSG:3857), por grupo.</summary>
    public static class CatalogoBasemaps
    {
        static readonly List<FonteBasemap> _fontes = new List<FonteBasemap>
        {
            new FonteBasemap { Chave = "google-satelite", Grupo = "Google", Nome = "Google Satélite", Atribuicao = "© Google",
                Url = "https://mt{s}.google.com/vt/lyrs=s&x={x}&y={y}&z={z}", Subdominios = new[] { "0", "1", "2", "3" }, ZoomMax = 21 },
            new FonteBasemap { Chave = "google-hibrido", Grupo = "Google", Nome = "Google Híbrido", Atribuicao = "© Google",
                Url = "https://mt{s}.google.com/vt/lyrs=y&x={x}&y={y}&z={z}", Subdominios = new[] { "0", "1", "2", "3" }, ZoomMax = 21 },
            new FonteBasemap { Chave = "google-mapa", Grupo = "Google", Nome = "Google Mapa", Atribuicao = "© Google",
                Url = "https://mt{s}.google.com/vt/lyrs=m&x={x}&y={y}&z={z}", Subdominios = new[] { "0", "1", "2", "3" }, ZoomMax = 21 },
            new FonteBasemap { Chave = "esri-imagery", Grupo = "Esri", Nome = "Esri World Imagery", Atribuicao = "© Esri, Maxar, Earthstar Geographics",
                Url = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}", ZoomMax = 19 },
            new FonteBasemap { Chave = "esri-topo", Grupo = "Esri", Nome = "Esri Topográfico", Atribuicao = "© Esri",
                Url = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Topo_Map/MapServer/tile/{z}/{y}/{x}", ZoomMax = 19 },
            new FonteBasemap { Chave = "osm", Grupo = "OpenStreetMap", Nome = "OpenStreetMap", Atribuicao = "© colaboradores do OpenStreetMap",
                Url = "https://tile.openstreetmap.org/{z}/{x}/{y}.png", ZoomMax = 19 },
            new FonteBasemap { Chave = "usgs-imagery", Grupo = "USGS", Nome = "USGS Imagery (só EUA)", Atribuicao = "USGS The National Map",
                Url = "https://basemap.nationalmap.gov/arcgis/rest/services/USGSImageryOnly/MapServer/tile/{z}/{y}/{x}", ZoomMax = 16 },
        };

        /// <summary>Os grupos, na ordem do catálogo.</summary>
        public static IEnumerable<string> Grupos => _fontes.Select(f => f.Grupo).Distinct();

        /// <summary>As fontes de um grupo.</summary>
        public static IEnumerable<FonteBasemap> Do(string grupo) =>
            _fontes.Where(f => string.Equals(f.Grupo, grupo, StringComparison.OrdinalIgnoreCase));
    }
}
