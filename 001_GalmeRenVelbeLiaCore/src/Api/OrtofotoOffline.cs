/*
 * Keeps track of orthophoto layers stored on disk for offline use and helps decide whether to
 * refresh them. Each layer lives under raizCache/offline/<sanitized portal host> as three files: a
 * .gm package, a .json metadata file named after the sanitized layer name, and a capabilities.xml
 * that is shared by every layer in that folder. Gravar writes the .json and the capabilities.xml.
 * Listar and Achar read them back, and they skip any entry whose .gm or capabilities.xml is
 * missing. VersaoAsync fingerprints the current imagery from a single tile, while ContarTiles and
 * AmostrarAsync estimate the tile count and the average tile size before a download.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>Camadas de ortofoto guardadas no aparelho para uso sem celular (offline).</summary>
    public static class OrtofotoOffline
    {
        /// <summary>
        /// Metadata serialized to the .json file; the two JsonIgnore paths are not stored and are
        /// rebuilt by Listar from where the .json was found.
        /// </summary>
        public class Dados
        {
            public string Alternate;
            public string Titulo;
            public string Portal;
            public int Epsg;
            public string Gridset;
            public double ResMaisFina;
            public string Versao;              // assinatura da imagem no momento do download
            public DateTime Baixada;
            public long Tiles;
            public long Bytes;
            public string BaseUrlTiles;
            public Bbox Extensao;
            [JsonIgnore] public string CaminhoGm;
            [JsonIgnore] public string CaminhoCapabilities;
        }

        /// <summary>
        /// Only the host of the portal URL is used, so portals on the same host share one folder
        /// and one capabilities.xml; new Uri throws on a relative or malformed portal string.
        /// </summary>
        public static string Pasta(string raizCache, string portal) =>
            Path.Combine(raizCache, "offline", NomeArquivo(new Uri(portal).Host));

        /// <summary>
        /// Turns any string into a file name: null becomes "camada", and every invalid file-name
        /// character plus ':' becomes '_', so "geo:orto" gives "geo_orto".
        /// </summary>
        public static string NomeArquivo(string s)
        {
            s = s ?? "camada";
            foreach (var c in Path.GetInvalidFileNameChars().Concat(new[] { ':' }))
                s = s.Replace(c, '_');
            return s;
        }

        public static string CaminhoGm(string raizCache, string portal, string alternate) =>
            Path.Combine(Pasta(raizCache, portal), NomeArquivo(alternate) + ".gm");

        /// <summary>Lista o que está guardado, lendo os metadados de cada pasta.</summary>
        public static List<Dados> Listar(string raizCache)
        {
            var lista = new List<Dados>();
            var raiz = Path.Combine(raizCache, "offline");
            if (!Directory.Exists(raiz)) return lista;
            // Searches subfolders too; a .json that cannot be read or parsed is dropped silently
            // by the empty catch below.
            foreach (var arq in Directory.GetFiles(raiz, "*.json", SearchOption.AllDirectories))
            {
                try
                {
                    var d = JsonConvert.DeserializeObject<Dados>(File.ReadAllText(arq));
                    // The .gm path comes from the .json path by swapping the extension, which
                    // matches CaminhoGm because both names come from NomeArquivo(alternate).
                    d.CaminhoGm = Path.ChangeExtension(arq, ".gm");
                    d.CaminhoCapabilities = Path.Combine(Path.GetDirectoryName(arq), "capabilities.xml");
                    if (File.Exists(d.CaminhoGm) && File.Exists(d.CaminhoCapabilities)) lista.Add(d);
                }
                catch { }
            }
            return lista;
        }

        public static Dados Achar(string raizCache, string alternate, string portal = null)
        {
            // Portals are compared by sanitized host; with no portal given, the first entry with a
            // matching layer name is returned, in directory enumeration order.
            var host = portal == null ? null : NomeArquivo(new Uri(portal).Host);
            return Listar(raizCache).FirstOrDefault(d =>
                string.Equals(d.Alternate, alternate, StringComparison.OrdinalIgnoreCase) &&
                (host == null || NomeArquivo(new Uri(d.Portal).Host) == host));
        }

        public static void Gravar(string raizCache, Dados d, string capabilitiesXml)
        {
            var pasta = Pasta(raizCache, d.Portal);
            Directory.CreateDirectory(pasta);
            // A null XML is written as an empty file, so Listar still finds the capabilities.xml
            // and keeps the entry.
            File.WriteAllText(Path.Combine(pasta, "capabilities.xml"), capabilitiesXml ?? "");
            File.WriteAllText(Path.Combine(pasta, NomeArquivo(d.Alternate) + ".json"),
                              JsonConvert.SerializeObject(d, Formatting.Indented));
        }

        // -----------------------------------------------------------------
        // Versão da imagem + decisão de atualizar

        static TileMatrix NivelVersao(TileMatrixSet conj, Bbox ext)
        {
            // primeiro nível em que a extensão ocupa ao menos dois tiles num dos eixos
            foreach (var nv in conj.Niveis)
            {
                // Ground width of one tile at this level; with Resolucao(1) = 0.5 and TileWidth
                // 256 that is 128 units, so an extent 300 units wide spans 2.34 tiles and this
                // level is picked.
                var res = nv.Resolucao(1) * nv.TileWidth;
                if ((ext.MaxX - ext.MinX) / res >= 2 || (ext.MaxY - ext.MinY) / res >= 2) return nv;
            }
            // No level spans two tiles, so the last level in the list is used.
            return conj.Niveis.LastOrDefault();
        }

        /// <summary>Assinatura do tile que cobre o centro da extensão. Sensor com vista
        /// diferente → bytes diferentes → outra assinatura. Custo: 1 tile; o PNG fica só
        /// na RAM.</summary>
        public static async Task<string> VersaoAsync(WmtsClient wmts, string camada, int epsg, Bbox ext)
        {
            var conj = wmts.ConjuntoPara(camada, epsg);
            if (conj == null || ext == null || conj.Niveis.Count == 0) return null;
            var nv = NivelVersao(conj, ext);
            double res = nv.Resolucao(1) * nv.TileWidth;
            // Column counted rightward from TopLeftX and row counted downward from TopLeftY, both
            // for the extent's centre point.
            int col = (int)Math.Floor((((ext.MinX + ext.MaxX) / 2) - nv.TopLeftX) / res);
            int lin = (int)Math.Floor((nv.TopLeftY - ((ext.MinY + ext.MaxY) / 2)) / res);
            var url = wmts.UrlTile(camada, conj, nv, lin, col);
            var r = await wmts.BaixarTileComStatusAsync(url, 15000).ConfigureAwait(false);
            // A failed or empty fetch yields no version instead of a hash of nothing.
            if (r.Bytes == null || r.Bytes.Length == 0) return null;
            // The signature is the first 12 of the 32 lowercase hex digits of the tile's MD5; it
            // is only compared for equality with Dados.Versao.
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(r.Bytes)).Replace("-", "").Substring(0, 12).ToLowerInvariant();
        }

        /// <summary>Tiles da extensão até a resolução da ortofoto atual — o número que o
        /// contador de progresso do download usa de base.</summary>
        public static long ContarTiles(TileMatrixSet conj, Bbox ext, double resMaisFina)
        {
            long n = 0;
            foreach (var nv in conj.Niveis)
            {
                double res = nv.Resolucao(1);
                // Levels are walked in list order, and counting stops at the first level finer
                // than resMaisFina; the 0.1% tolerance keeps a level equal to it, up to rounding.
                if (res < resMaisFina * 0.999) break;
                double rt = res * nv.TileWidth;
                // Inclusive column count; with MinX 100, MaxX 700, TopLeftX 0 and rt 256 this is 2
                // - 0 + 1 = 3. Unlike Enumerar, it is not clamped to the matrix width or height.
                long cs = (long)Math.Floor((ext.MaxX - nv.TopLeftX) / rt) - (long)Math.Floor((ext.MinX - nv.TopLeftX) / rt) + 1;
                long ls = (long)Math.Floor((nv.TopLeftY - ext.MinY) / rt) - (long)Math.Floor((nv.TopLeftY - ext.MaxY) / rt) + 1;
                n += Math.Max(0, cs) * Math.Max(0, ls);
            }
            return n;
        }

        /// <summary>Mede o tile médio (bytes) com n pedidos em pontos sorteados da área,
        /// no nível mais fino até a resolução pedida, e indica se a sessão recusou todos.</summary>
        public static async Task<(double tileMedio, int amostra, bool sessaoMorta)> AmostrarAsync(
            WmtsClient wmts, string camada, int epsg, Bbox ext, double resMaisFina, int n = 10)
        {
            var conj = wmts.ConjuntoPara(camada, epsg);
            // The last level that still meets the resolution, which is the finest allowed if the
            // levels run coarse to fine.
            var niv = conj?.Niveis.LastOrDefault(x => x.Resolucao(1) >= resMaisFina * 0.999);
            if (niv == null) return (0, 0, false);
            double res = niv.Resolucao(1) * niv.TileWidth;
            var rnd = new Random(7);  // semente fixa: comparável entre sensores
            long bytes = 0; int ok = 0, copiradas = 0;
            for (int i = 0; i < n; i++)
            {
                // Points are drawn only from the middle 60% of each axis (20% to 80%), away from
                // the edges of the extent.
                double x = ext.MinX + (ext.MaxX - ext.MinX) * (0.2 + 0.6 * rnd.NextDouble());
                double y = ext.MinY + (ext.MaxY - ext.MinY) * (0.2 + 0.6 * rnd.NextDouble());
                int col = (int)Math.Floor((x - niv.TopLeftX) / res);
                int lin = (int)Math.Floor((niv.TopLeftY - y) / res);
                var r = await wmts.BaixarTileComStatusAsync(wmts.UrlTile(camada, conj, niv, lin, col), 20000).ConfigureAwait(false);
                if (r.Bytes != null && r.Bytes.Length > 0) { bytes += r.Bytes.Length; ok++; }
                else if (wmts.SessaoRecusada) copiradas++;
            }
            // Average size over successful tiles only; sessaoMorta needs every one of the n
            // requests to fail with SessaoRecusada set, and n = 0 also gives true.
            return (ok > 0 ? (double)bytes / ok : 0, ok, copiradas == n);
        }
    }
}
