using System;

namespace GalmeRen.VelbeLia.Core.Models
{
    public class ProdutoCatalogo
    {
        public string Id { get; set; }
        public string Nome { get; set; }
        public TipoProduto Tipo { get; set; }
        public Bbox Bbox { get; set; }
        public DateTime? Data { get; set; }
        public long TamanhoBytes { get; set; }
        public bool PodeVer { get; set; }
        public bool PodeEditar { get; set; }
        public string CamadaGeoServer { get; set; }
        /// <summary>
        /// Default CRS code when none is set. The Bbox units follow whatever CRS is stored here.
        /// </summary>
        public string Crs { get; set; } = "EPSG:31982";
    }
}
