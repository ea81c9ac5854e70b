using System;
using System.Collections.Generic;
using System.Linq;

namespace GalmeRen.VelbeLia.Core.Formatos
{
    /// <summary>Um formato de arquivo que o conversor (OGR/GDAL) lê ou grava.</summary>
    public class FormatoInfo
    {
        public string Nome { get; set; }
        /// <summary>Nome do driver OGR/GDAL.</summary>
        public string Driver { get; set; }
        /// <summary>Extensões, com o ponto; a primeira é a padrão.</summary>
        public string[] Extensoes { get; set; } = new string[0];
        public string ExtensaoPadrao => Extensoes.Length > 0 ? Extensoes[0] : "";
        public string Categoria { get; set; }
        public string Descricao { get; set; }
        /// <summary>Programas que costumam usar o formato.</summary>
        public string Programa { get; set; }
        /// <summary>Sigla curta mostrada no cartão quando não há ícone.</summary>
        public string Selo { get; set; }
        public string IconeArquivo { get; set; }
        /// <summary>Formato de imagem (raster), não vetorial.</summary>
        internal bool Matricial;
        /// <summary>O conversor grava neste formato (entra na lista de exportar).</summary>
        internal bool Grava;

        /// <summary>Trecho de filtro de diálogo de arquivo: "Nome (*.a;*.b)|*.a;*.b".</summary>
        public string Filtro()
        {
            string m = string.Join(";", Extensoes.Select(e => "*" + e));
            return Nome + " (" + m + ")|" + m;
        }

        public override string ToString() => Nome;
    }

    /// <summary>Os formatos oferecidos ao importar e ao exportar.</summary>
    public static class CatalogoFormatos
    {
        static FormatoInfo F(string nome, string driver, string categoria, string descricao, string programa, string selo, bool grava, params string[] ext)
        {
            return new FormatoInfo
            {
                Nome = nome, Driver = driver, Categoria = categoria, Descricao = descricao, Programa = programa,
                Selo = selo, Extensoes = ext, IconeArquivo = "formato_" + selo.ToLowerInvariant() + ".png", Grava = grava
            };
        }

        static readonly List<FormatoInfo> _vetor = new List<FormatoInfo>
        {
            F("Shapefile", "ESRI Shapefile", "SIG", "Camada vetorial clássica (.shp com .shx e .dbf)", "ArcGIS, QGIS", "SHP", true, ".shp"),
            F("GeoPackage", "GPKG", "SIG", "Banco SQLite com várias camadas", "QGIS, ArcGIS Pro", "GPKG", true, ".gpkg"),
            F("GeoJSON", "GeoJSON", "Web", "Feições em JSON (WGS 84 na norma)", "Web, QGIS", "JSON", true, ".geojson", ".json"),
            F("KML", "KML", "Web", "Marcadores e contornos do Google Earth", "Google Earth", "KML", true, ".kml"),
            F("GML", "GML", "Web", "Geography Markup Language (XML)", "WFS, QGIS", "GML", true, ".gml"),
            F("DXF", "DXF", "CAD", "Desenho de intercâmbio do CAD", "AutoCAD, ZWCAD", "DXF", true, ".dxf"),
            F("CSV", "CSV", "Tabela", "Tabela com colunas de coordenadas", "Excel, LibreOffice", "CSV", true, ".csv", ".txt"),
            F("MapInfo TAB", "MapInfo File", "SIG", "Tabela do MapInfo", "MapInfo", "TAB", true, ".tab", ".mif"),
            F("GPS Exchange", "GPX", "GPS", "Trilhas e pontos de GPS", "Receptores GPS", "GPX", true, ".gpx"),
            F("FlatGeobuf", "FlatGeobuf", "SIG", "Vetor binário rápido", "QGIS", "FGB", true, ".fgb"),
            F("SQLite / SpatiaLite", "SQLite", "SIG", "Banco SQLite espacial", "QGIS", "SQL", true, ".sqlite", ".db"),
            F("OpenStreetMap", "OSM", "Web", "Extrato do OpenStreetMap (só leitura)", "OSM", "OSM", false, ".osm", ".pbf"),
        };

        static readonly List<FormatoInfo> _raster = new List<FormatoInfo>
        {
            M("GeoTIFF", "GTiff", "Imagem georreferenciada", "TIF", ".tif", ".tiff"),
            M("JPEG 2000", "JP2OpenJPEG", "Imagem comprimida de ortofoto", "JP2", ".jp2"),
            M("ECW", "ECW", "Imagem comprimida (ERDAS)", "ECW", ".ecw"),
            M("JPEG com world file", "JPEG", "Foto com arquivo .jgw", "JPG", ".jpg", ".jpeg"),
            M("PNG com world file", "PNG", "Imagem com arquivo .pgw", "PNG", ".png"),
        };

        static FormatoInfo M(string nome, string driver, string descricao, string selo, params string[] ext)
        {
            var f = F(nome, driver, "Imagem", descricao, "GDAL", selo, false, ext);
            f.Matricial = true;
            return f;
        }

        public static IEnumerable<FormatoInfo> ParaImportar => _vetor;
        public static IEnumerable<FormatoInfo> ParaExportar => _vetor.Where(f => f.Grava);

        /// <summary>
        /// Filtro do diálogo de abrir: primeiro "todos os suportados" com todas as extensões, depois
        /// cada formato e "todos os arquivos". Com <paramref name="matriciais"/>, também as imagens.
        /// </summary>
        public static string FiltroCompleto(bool matriciais)
        {
            var lista = _vetor.Concat(matriciais ? _raster : Enumerable.Empty<FormatoInfo>()).ToList();
            string todas = string.Join(";", lista.SelectMany(f => f.Extensoes).Distinct().Select(e => "*" + e));
            return "Todos os formatos suportados|" + todas + "|" + string.Join("|", lista.Select(f => f.Filtro())) + "|Todos os arquivos (*.*)|*.*";
        }
    }
}
