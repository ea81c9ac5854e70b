/*
 * Plain data types describing WMTS tile matrix sets and layers. A matrix set holds its CRS text,
 * EPSG code and list of zoom levels; a layer names its image format, PNG by default, and the
 * matrix set ids it lists. Resolucao converts a level's scale denominator into CRS units per pixel
 * at 0.28 mm per pixel. For example, ScaleDenominator 10000 with metrosPorUnidade 1 gives 10000 ×
 * 0.00028 = 2.8 units per pixel.
 */
using System.Collections.Generic;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>Um nível do TileMatrixSet (uma "lente" de zoom).</summary>
    public class TileMatrix
    {
        public string Id { get; set; }
        public double ScaleDenominator { get; set; }
        public double TopLeftX { get; set; }
        public double TopLeftY { get; set; }
        public int TileWidth { get; set; }
        public int TileHeight { get; set; }
        public int MatrixWidth { get; set; }
        public int MatrixHeight { get; set; }

        /// <summary>Resolução em unidades do CRS por pixel, supondo pixel de 0,28 mm.</summary>
        public double Resolucao(double metrosPorUnidade = 1.0) => ScaleDenominator * 0.00028 / metrosPorUnidade;
    }

    public class TileMatrixSet
    {
        public string Id { get; set; }
        public string Crs { get; set; }              // ex.: urn:ogc:def:crs:EPSG::31982
        public int Epsg { get; set; }
        public List<TileMatrix> Niveis { get; set; } = new List<TileMatrix>();
    }

    public class CamadaWmts
    {
        public string Id { get; set; }
        public string Formato { get; set; } = "image/png";
        public List<string> MatrixSets { get; set; } = new List<string>();
    }
}
