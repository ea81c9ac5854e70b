using System;

namespace GalmeRen.VelbeLia.Core
{
    /// <summary>
    /// Nomes de camadas e chaves de XData usadas em toda a ferramenta.
    /// </summary>
    public static class Constantes
    {
        /// <summary>Aplicação registrada no XData das features do modelo.</summary>
        public const string AppXData = "GEOMUN";

        /// <summary>Entrada do Named Object Dictionary com as features.</summary>
        public const string NodFeatures = "GEOMUN_FEATURES";

        /// <summary>Entrada do Named Object Dictionary com o georreferenciamento.</summary>
        public const string NodGeoref = "GEOMUN_GEOREF";

        /// <summary>CRS usado quando o usuário não informa um.</summary>
        public const string CrsPadrao = "EPSG:31982";

        /// <summary>Nomes de camada. GEOM_* são de trabalho; os demais são exportáveis.</summary>
        public static class Camadas
        {
            /// <summary>
            /// Names without the GEOM_ prefix are the exportable ones, so renaming them changes
            /// what gets exported.
            /// </summary>
            public const string Orto = "OrtoImagem Georreferenciada";   // exportável
            public const string Nuvem = "GEOM_NUVEM";                   // origem de trabalho
            public const string NuvemPontos = "GEOM_NUVEM_PONTOS";      // origem de trabalho (pontos)
            public const string Mesh = "GEOM_MESH";                     // origem de trabalho
            public const string MeshFinal = "Modelo 3D Georreferenciado";  // exportável
            public const string NuvemPontosFinal = "Nuvem de Pontos Georreferenciada"; // exportável (pontos)
            public const string MdtCurvasMestra = "GEOM_MDT_CURVAS_MESTRA";        // origem de trabalho
            public const string MdtCurvasSecundaria = "GEOM_MDT_CURVAS_SECUNDARIA"; // origem de trabalho
            /// <summary>
            /// A prefix plus the product name gives one layer per vector product; code matching by
            /// prefix relies on this exact text.
            /// </summary>
            public const string VetPrefixo = "GEOM_VET_";               // 1 camada por produto vetorial
            /// <summary>
            /// Each WMS or WMTS layer becomes its own mosaic layer named with this prefix.
            /// </summary>
            public const string WmsPrefixo = "GEOM_WMS_";               // 1 mosaico por camada WMS/WMTS
            public const string Aoi = "Poligonal de Corte - OrtoImagem Georreferenciada"; // borda do recorte (exportável)
        }

        /// <summary>Cores das poligonais (hex).</summary>
        public static class Cores
        {
            /// <summary>
            /// Orange marks the area the user cuts; blue marks the WMS coverage, so the two
            /// outlines stay distinguishable.
            /// </summary>
            public const string LaranjaAcao = "#E8821E";   // área a ser recortada pelo usuário
            public const string AzulContexto = "#1B2A4A";  // cobertura do WMS
        }
    }
}
