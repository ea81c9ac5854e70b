using System;
using System.Collections.Generic;

namespace GalmeRen.VelbeLia.Core.Models
{
    public class Feature
    {
        public string GmlId { get; set; }
        public string Camada { get; set; }
        public string Municipio { get; set; }
        public string GeometriaGeoJson { get; set; }
        public string HashSnapshot { get; set; }
        public DateTime TimestampDownload { get; set; }
        public EstadoFeature Estado { get; set; }

        // Campos do AutoCAD (handle e rótulo), se aplicável
        public long EntityHandle { get; set; }
        /// <summary>O mesmo que <see cref="EntityHandle"/>.</summary>
        public long Handle { get => EntityHandle; set => EntityHandle = value; }
        public double RotuloX { get; set; }
        public double RotuloY { get; set; }

        /// <summary>
        /// Initialised so callers can add attributes without a null check.
        /// </summary>
        public Dictionary<string, object> Atributos { get; set; } = new Dictionary<string, object>();

        // Campos calculados.
        public static readonly HashSet<string> CamposCalculados = new HashSet<string>
        { "area_terr_m2", "area_edif_m2", "tax_ocup", "fid_lote", "qtd_edificacoes" };
    }
}
