using System;
using System.Linq;

namespace GalmeRen.VelbeLia.Core.Auth
{
    /// <summary>Endereço do portal digitado pelo usuário.</summary>
    public static class UrlHelper
    {
        /// <summary>
        /// Endereço base do portal: sem esquema vira https, sem espaços, sem barra final nem
        /// consulta. Lança com a causa quando o texto não é um endereço.
        /// </summary>
        public static string Normalizar(string url)
        {
            string t = (url ?? "").Trim();
            if (t.Length == 0) throw new ArgumentException("Informe o endereço do portal.");
            if (t.Contains(" ")) throw new ArgumentException("URL inválida: o endereço não pode ter espaços.");
            if (!t.Contains("://")) t = "https://" + t;
            Uri u;
            if (!Uri.TryCreate(t, UriKind.Absolute, out u)
                || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrEmpty(u.Host))
                throw new ArgumentException("URL inválida: " + url.Trim());
            // Um nome sem ponto só vale como localhost; "portal" sozinho é erro de digitação.
            if (u.HostNameType == UriHostNameType.Dns && !u.Host.Contains(".")
                && !u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("URL inválida: falta o domínio em " + u.Host);
            string caminho = u.AbsolutePath.TrimEnd('/');
            return u.Scheme + "://" + u.Authority.ToLowerInvariant() + caminho;
        }

        /// <summary>
        /// Município do portal: o primeiro rótulo do nome do servidor, em minúsculas (ex.:
        /// "https://canoas.exemplo.com.br" → "canoas"). Endereço IP ou localhost dá "local".
        /// </summary>
        public static string NomeMunicipio(string urlBase)
        {
            Uri u = new Uri(Normalizar(urlBase));
            if (u.HostNameType != UriHostNameType.Dns || !u.Host.Contains("."))
                return "local";
            string primeiro = u.Host.Split('.')[0].ToLowerInvariant();
            // "www" não é município: vale o rótulo seguinte.
            if (primeiro == "www") primeiro = u.Host.Split('.').Skip(1).First().ToLowerInvariant();
            return primeiro;
        }
    }
}
