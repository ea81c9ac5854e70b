namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>Tipo de um dataset do portal, pelo subtipo do GeoNode: raster é ortofoto.</summary>
    public enum GeoNodeTipo { Outro, Ortofoto }

    /// <summary>Nomes do GeoServer do portal.</summary>
    public static class GeoServerApi
    {
        /// <summary>Nome da camada no GeoServer: o alternate sem o workspace ("geonode:lotes" → "lotes").</summary>
        public static string NomeCamada(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return nome;
            int i = nome.IndexOf(':');
            return i >= 0 ? nome.Substring(i + 1) : nome;
        }
    }
}
