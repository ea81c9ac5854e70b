/*
 * Keeps a file cache of outputs tied to rectangular areas, grouped by municipality folder under a
 * root path that is loaded from and saved to a JSON config. Each municipality folder holds a
 * manifest.json listing entries with type, parameter text, serialized box, size and last-use time.
 * Registrar adds entries. The lookup methods load the manifest with Ler and filter entries by
 * type, parameters, file existence and a box test with a 0.5 tolerance; those that return a match
 * stamp UltimoUso and rewrite the manifest with Gravar. Manifest read-modify-write cycles run
 * under a lock on the instance's _trava, so calls on the same instance don't interleave. Most
 * filesystem errors are swallowed and show up as empty or null results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using GalmeRen.VelbeLia.Core.Config;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Cache {
    public class CacheManager {
        /// <summary>
        /// Shape of config.json; only Pasta, the cache root, is stored.
        /// </summary>
        private class Config {
            public string Pasta { get; set; }
        }
        /// <summary>
        /// One manifest record. Bbox is kept as the semicolon text from Serializar, so
        /// BuscarExistente can compare it as a string. Data is set at registration and UltimoUso on
        /// every hit, both in UTC. Tamanho is the file length at registration, or 0 if it could not
        /// be read.
        /// </summary>
        private class Entrada {
            public string Arquivo { get; set; }
            public string Tipo { get; set; }
            public string Bbox { get; set; }
            public string Parametros { get; set; }
            public DateTime Data { get; set; }
            public long Tamanho { get; set; }
            public DateTime UltimoUso { get; set; }
        }
        /// <summary>
        /// Slack in box coordinate units, used by Contem and MesmaArea; for example, a cached box
        /// starting at MinX 100.4 still counts as starting at 100 for a target at 100.
        /// </summary>
        private const double Tolerancia = 0.5;
        /// <summary>
        /// Not readonly because DefinirRaiz replaces it. Manifest paths are rebuilt from it on
        /// every call, so changing it points later lookups at a different set of manifests.
        /// </summary>
        private string _raiz;
        private readonly object _trava = new object();
        /// <summary>
        /// The root comes from config.json when it is set there, otherwise from RaizPadrao. A
        /// failure to create the folder is ignored here and retried each time Raiz is read.
        /// </summary>
        public CacheManager() {
            _raiz = CarregarRaizConfigurada();
            try {
                Directory.CreateDirectory(_raiz);
            }
            catch {
            }
        }
        /// <summary>
        /// Recreates the folder on every read, so a root deleted while the program runs exists
        /// again before paths are built from it. Errors are ignored and the path is returned either
        /// way.
        /// </summary>
        public string Raiz {
            get {
                try {
                    Directory.CreateDirectory(_raiz);
                }
                catch {
                }

                return _raiz;
            }
        }
        /// <summary>
        /// Blank input is ignored. Folder creation here is not wrapped in a try, so an unusable
        /// path throws before _raiz changes and nothing is saved. The config write that follows is
        /// best-effort. Entries already in the old root's manifests are not moved.
        /// </summary>
        public void DefinirRaiz(string pasta) {
            if (string.IsNullOrWhiteSpace(pasta)) {
                return;
            }

            pasta = pasta.Trim();
            Directory.CreateDirectory(pasta);
            _raiz = pasta;
            SalvarRaizConfigurada(pasta);
        }
        /// <summary>
        /// Sums the length of every file, recursively, under each distinct cache folder, including
        /// the fixed candidate folders besides the root. Unreadable folders or files are skipped,
        /// so the total can come out low.
        /// </summary>
        public long TamanhoTotal() {
            long total = 0;
            foreach (var pasta in PastasCache()) {
                try {
                    if (!Directory.Exists(pasta)) {
                        continue;
                    }

                    foreach (var arq in Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories)) {
                        try {
                            total += new FileInfo(arq).Length;
                        }
                        catch {
                        }
                    }
                }
                catch {
                }
            }

            return total;
        }
        /// <summary>
        /// Measures before deleting, so the return value is the size that was there, not what was
        /// actually removed when some deletes fail. It empties each cache folder but keeps the
        /// folder itself; manifests are deleted along with everything else.
        /// </summary>
        public long LimparTudo() {
            lock (_trava) {
                long liberado = TamanhoTotal();
                foreach (var pasta in PastasCache()) {
                    try {
                        if (!Directory.Exists(pasta)) {
                            continue;
                        }

                        foreach (var item in Directory.EnumerateFileSystemEntries(pasta)) {
                            try {
                                if (Directory.Exists(item)) {
                                    Directory.Delete(item, true);
                                }
                                else {
                                    File.Delete(item);
                                }
                            }
                            catch {
                            }
                        }
                    }
                    catch {
                    }
                }

                return liberado;
            }
        }
        /// <summary>
        /// Drops null or empty paths and duplicates compared case-insensitively, so a root that
        /// equals one of the fixed locations is neither counted nor cleared twice.
        /// </summary>
        private IEnumerable<string> PastasCache() {
            var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in CandidatasCache()) {
                if (!string.IsNullOrEmpty(p) && vistas.Add(p)) {
                    yield return p;
                }
            }
        }
        /// <summary>
        /// Yields the configured root, then fixed locations under Downloads, Documents and local
        /// application data. A location whose lookup throws is yielded as null, and PastasCache
        /// filters it out.
        /// </summary>
        private IEnumerable<string> CandidatasCache() {
            yield return _raiz;
            string p;
            try {
                p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "VelbeLia");
            }
            catch {
                p = null;
            }

            yield return p;
            try {
                p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VelbeLia");
            }
            catch {
                p = null;
            }

            yield return p;
            try {
                p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalmeRen",
                    "VelbeLia");
            }
            catch {
                p = null;
            }

            yield return p;
        }
        /// <summary>
        /// Builds root/municipio/tipo/tipo_key.ext, where the key is the box rounded to whole
        /// units. For example, tipo "nuvem", box (100.4, 200.6, 300.5, 400) and extension "bin"
        /// give nuvem_100_201_300_400.bin. An empty extension becomes .dat, and a missing leading
        /// dot is added.
        /// </summary>
        public string CaminhoPara(string municipio, string tipo, Bbox bbox, string extensao) {
            var pasta = Path.Combine(Raiz, Sanitizar(municipio), Sanitizar(tipo));
            try {
                Directory.CreateDirectory(pasta);
            }
            catch {
            }

            if (string.IsNullOrEmpty(extensao)) {
                extensao = ".dat";
            }

            if (!extensao.StartsWith(".")) {
                extensao = "." + extensao;
            }

            return Path.Combine(pasta, Sanitizar(tipo) + "_" + Chave(bbox) + extensao);
        }
        /// <summary>
        /// Returns without doing anything for an empty path, a null box or a file that is not on
        /// disk. Under the lock it removes every earlier entry for the same path (case-insensitive)
        /// and every entry whose file no longer exists. It then appends a fresh entry and rewrites
        /// the manifest, so afterwards the path has exactly one entry.
        /// </summary>
        public void Registrar(string municipio, string arquivo, Bbox bbox, string tipo = null, string parametros = null) {
            if (string.IsNullOrEmpty(arquivo) || bbox == null) {
                return;
            }

            if (!File.Exists(arquivo)) {
                return;
            }

            if (string.IsNullOrEmpty(tipo)) {
                try {
                    // With no tipo given, the name of the file's parent folder is used; if
                    // building that name throws, the type becomes misc.
                    tipo = new DirectoryInfo(Path.GetDirectoryName(arquivo)).Name;
                }
                catch {
                    tipo = "misc";
                }
            }

            lock (_trava) {
                var lista = Ler(municipio);
                lista.RemoveAll(e => string.Equals(e.Arquivo, arquivo, StringComparison.OrdinalIgnoreCase));
                // Prunes entries whose files were deleted outside the cache, so each registration
                // also shrinks stale manifests.
                lista.RemoveAll(e => !SafeExists(e.Arquivo));
                long tam = 0;
                try {
                    tam = new FileInfo(arquivo).Length;
                }
                catch {
                }

                lista.Add(new Entrada {
                    Arquivo = arquivo,
                    Tipo = tipo,
                    Bbox = Serializar(bbox),
                    Parametros = parametros ?? "",
                    Data = DateTime.UtcNow,
                    Tamanho = tam,
                    UltimoUso = DateTime.UtcNow
                });
                Gravar(municipio, lista);
            }
        }
        /// <summary>
        /// Exact match only: the box must serialize to identical text, so 100 and 100.0000001 do
        /// not match, and parameters are not compared at all. A hit refreshes UltimoUso and
        /// rewrites the whole manifest.
        /// </summary>
        public string BuscarExistente(string municipio, string tipo, Bbox bbox) {
            lock (_trava) {
                var lista = Ler(municipio);
                var alvo = Serializar(bbox);
                var e = System.Linq.Enumerable.FirstOrDefault(lista,
                    x => string.Equals(x.Tipo, tipo, StringComparison.OrdinalIgnoreCase) && x.Bbox == alvo &&
                         File.Exists(x.Arquivo));
                if (e == null) {
                    return null;
                }

                e.UltimoUso = DateTime.UtcNow;
                Gravar(municipio, lista);
                return e.Arquivo;
            }
        }
        /// <summary>
        /// Considers entries of the same type whose parameter text matches exactly (null counts as
        /// empty) and whose box matches the target within Tolerancia on all four edges. Among these
        /// it picks the smallest-area entry; because the test is a strict less-than, ties keep the
        /// first entry in manifest order.
        /// </summary>
        public string BuscarCobertura(string municipio, string tipo, Bbox alvo, string parametros = null) {
            if (alvo == null) {
                return null;
            }

            var pm = parametros ?? "";
            lock (_trava) {
                var lista = Ler(municipio);
                Entrada melhor = null;
                var melhorArea = double.MaxValue;
                foreach (var e in lista) {
                    if (!string.Equals(e.Tipo, tipo, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    if ((e.Parametros ?? "") != pm) {
                        continue;
                    }

                    if (!File.Exists(e.Arquivo)) {
                        continue;
                    }

                    var b = Desserializar(e.Bbox);
                    if (b == null || !MesmaArea(b, alvo)) {
                        continue;
                    }

                    // Negative widths or heights are clamped to 0, so an inverted box scores area
                    // 0.
                    var area = Math.Max(0, b.MaxX - b.MinX) * Math.Max(0, b.MaxY - b.MinY);
                    if (area < melhorArea) {
                        melhorArea = area;
                        melhor = e;
                    }
                }

                if (melhor == null) {
                    return null;
                }

                melhor.UltimoUso = DateTime.UtcNow;
                Gravar(municipio, lista);
                return melhor.Arquivo;
            }
        }
        /// <summary>
        /// Returns every file of the given type and parameters whose box overlaps regiao with
        /// positive area; boxes that only share an edge fail the &lt;= and &gt;= tests. It only
        /// reads: UltimoUso is not touched and nothing is written.
        /// </summary>
        public List<(string arquivo, Bbox bbox)> ListarAreas(string municipio, string tipo, Bbox regiao,
            string parametros = null) {
            var r = new List<(string, Bbox)>();
            if (regiao == null) {
                return r;
            }

            var pm = parametros ?? "";
            lock (_trava) {
                foreach (var e in Ler(municipio)) {
                    if (!string.Equals(e.Tipo, tipo, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    if ((e.Parametros ?? "") != pm) {
                        continue;
                    }

                    if (!SafeExists(e.Arquivo)) {
                        continue;
                    }

                    var b = Desserializar(e.Bbox);
                    if (b == null) {
                        continue;
                    }

                    if (b.MaxX <= regiao.MinX || b.MinX >= regiao.MaxX ||
                        b.MaxY <= regiao.MinY || b.MinY >= regiao.MaxY) {
                        continue;
                    }

                    r.Add((e.Arquivo, b));
                }
            }

            return r;
        }
        /// <summary>
        /// Finds the smallest cached box that contains the target within Tolerancia. If the
        /// parameter text ends in *, any entry whose parameters start with the text before the star
        /// matches (ordinal, case-sensitive); otherwise the match must be exact. For example,
        /// "res=1*" accepts both "res=1" and "res=10", while "" accepts only entries without
        /// parameters.
        /// </summary>
        public string BuscarContida(string municipio, string tipo, Bbox alvo, string parametros = null) {
            if (alvo == null) {
                return null;
            }

            var pm = parametros ?? "";
            lock (_trava) {
                var lista = Ler(municipio);
                Entrada melhor = null;
                var melhorArea = double.MaxValue;
                foreach (var e in lista) {
                    if (!string.Equals(e.Tipo, tipo, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    if (pm.EndsWith("*") ? !(e.Parametros ?? "").StartsWith(pm.Substring(0, pm.Length - 1), StringComparison.Ordinal) : (e.Parametros ?? "") != pm) {
                        continue;
                    }

                    if (!SafeExists(e.Arquivo)) {
                        continue;
                    }

                    var b = Desserializar(e.Bbox);
                    if (b == null || !Contem(b, alvo)) {
                        continue;
                    }

                    // The smallest containing box wins; for example, if boxes of 1000x1000 and
                    // 500x500 both contain the target, the 500x500 file is returned.
                    var area = Math.Max(0, b.MaxX - b.MinX) * Math.Max(0, b.MaxY - b.MinY);
                    if (area < melhorArea) {
                        melhorArea = area;
                        melhor = e;
                    }
                }

                if (melhor == null) {
                    return null;
                }

                melhor.UltimoUso = DateTime.UtcNow;
                Gravar(municipio, lista);
                return melhor.Arquivo;
            }
        }
        /// <summary>
        /// Calls BuscarContida for each municipality folder under the root, skipping names that
        /// start with an underscore. It keeps the candidate with the smallest file on disk, not the
        /// smallest box, and drops candidates whose length cannot be read. Each call takes the lock
        /// separately and, on a hit, rewrites that folder's manifest.
        /// </summary>
        public string BuscarContidaEmTodos(string tipo, Bbox alvo, string parametros = null) {
            if (alvo == null) {
                return null;
            }

            string melhor = null;
            var melhorTam = long.MaxValue;
            string[] pastas;
            try {
                pastas = Directory.GetDirectories(Raiz);
            }
            catch {
                return null;
            }

            foreach (var pasta in pastas) {
                var mun = Path.GetFileName(pasta);
                if (mun.StartsWith("_")) {
                    continue;
                }

                var cand = BuscarContida(mun, tipo, alvo, parametros);
                if (cand == null) {
                    continue;
                }

                long tam;
                try {
                    tam = new FileInfo(cand).Length;
                }
                catch {
                    continue;
                }

                if (tam < melhorTam) {
                    melhorTam = tam;
                    melhor = cand;
                }
            }

            return melhor;
        }
        /// <summary>
        /// Parameters are filtered in one of three ways. A non-null parametros must match exactly;
        /// otherwise aceitaParametros, if given, decides on the raw stored value, which may be
        /// null; with neither, every entry of the type passes. Nothing is written back to the
        /// manifest.
        /// </summary>
        public List<KeyValuePair<string, Bbox>> TilesSobrepostos(string municipio, string tipo, Bbox alvo,
            string parametros = null, Func<string, bool> aceitaParametros = null) {
            var r = new List<KeyValuePair<string, Bbox>>();
            if (alvo == null) {
                return r;
            }

            lock (_trava) {
                foreach (var e in Ler(municipio)) {
                    if (!string.Equals(e.Tipo, tipo, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    if (parametros != null) {
                        if ((e.Parametros ?? "") != parametros) {
                            continue;
                        }
                    }
                    else if (aceitaParametros != null && !aceitaParametros(e.Parametros)) {
                        continue;
                    }

                    if (!SafeExists(e.Arquivo)) {
                        continue;
                    }

                    var b = Desserializar(e.Bbox);
                    if (b == null) {
                        continue;
                    }

                    // Computes the intersection rectangle; an empty intersection or one that only
                    // touches an edge gives ox >= mx or oy >= my. For example, b on x 0..10 and
                    // alvo on x 10..20 give ox = mx = 10, so b is skipped.
                    var ox = Math.Max(b.MinX, alvo.MinX);
                    var oy = Math.Max(b.MinY, alvo.MinY);
                    var mx = Math.Min(b.MaxX, alvo.MaxX);
                    var my = Math.Min(b.MaxY, alvo.MaxY);
                    if (ox >= mx || oy >= my) {
                        continue;
                    }

                    r.Add(new KeyValuePair<string, Bbox>(e.Arquivo, b));
                }
            }

            // Sorted after the lock is released; comparing ay to ax gives descending area, so
            // callers get the largest tiles first.
            r.Sort((x, y) => {
                var ax = Math.Max(0, x.Value.MaxX - x.Value.MinX) * Math.Max(0, x.Value.MaxY - x.Value.MinY);
                var ay = Math.Max(0, y.Value.MaxX - y.Value.MinX) * Math.Max(0, y.Value.MaxY - y.Value.MinY);
                return ay.CompareTo(ax);
            });
            return r;
        }
        /// <summary>
        /// Pairs a malha entry that contains the target with a nuvem entry whose box matches the
        /// malha's box within Tolerancia, not the target's box. The smallest-area malha that has
        /// such a partner wins, and its nuvem is the first matching entry in manifest order. The
        /// inner search re-parses the whole list for each malha candidate, so cost grows with the
        /// square of the manifest size.
        /// </summary>
        public (string malha, string nuvem) BuscarParContida(string municipio, Bbox alvo,
            string tipoMalha, string paramMalha,
            string tipoNuvem, string paramNuvem) {
            if (alvo == null) {
                return (null, null);
            }

            var pm = paramMalha ?? "";
            var pmNuvem = paramNuvem ?? "";
            lock (_trava) {
                var lista = Ler(municipio);
                string melhorMalha = null;
                string melhorNuvem = null;
                var melhorArea = double.MaxValue;
                foreach (var e in lista) {
                    if (!string.Equals(e.Tipo, tipoMalha, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    if ((e.Parametros ?? "") != pm) {
                        continue;
                    }

                    if (!SafeExists(e.Arquivo)) {
                        continue;
                    }

                    var bm = Desserializar(e.Bbox);
                    if (bm == null || !Contem(bm, alvo)) {
                        continue;
                    }

                    var n = System.Linq.Enumerable.FirstOrDefault(lista, x =>
                        string.Equals(x.Tipo, tipoNuvem, StringComparison.OrdinalIgnoreCase) &&
                        (x.Parametros ?? "") == pmNuvem &&
                        SafeExists(x.Arquivo) &&
                        Desserializar(x.Bbox) is Bbox bx && MesmaArea(bx, bm));
                    if (n == null) {
                        continue;
                    }

                    var area = Math.Max(0, bm.MaxX - bm.MinX) * Math.Max(0, bm.MaxY - bm.MinY);
                    if (area < melhorArea) {
                        melhorArea = area;
                        melhorMalha = e.Arquivo;
                        melhorNuvem = n.Arquivo;
                    }
                }

                if (melhorMalha == null) {
                    return (null, null);
                }

                // Stamps entries by path rather than by object, so every entry with either path,
                // compared case-insensitively, is refreshed before the rewrite.
                foreach (var e in lista) {
                    if (string.Equals(e.Arquivo, melhorMalha, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(e.Arquivo, melhorNuvem, StringComparison.OrdinalIgnoreCase)) {
                        e.UltimoUso = DateTime.UtcNow;
                    }
                }

                Gravar(municipio, lista);
                return (melhorMalha, melhorNuvem);
            }
        }
        /// <summary>
        /// The malha only has to overlap the target, and the pair with the largest overlap wins.
        /// The malha's own box is returned so the caller knows what it covers. Starting melhorArea
        /// at 0 and using &lt;= rejects pairs with no overlap and keeps the earlier entry on ties.
        /// For example, against target 0..100 x 0..100, a malha at 50..150 x 0..100 (overlap 5000)
        /// beats one at 0..40 x 0..100 (overlap 4000).
        /// </summary>
        public (string malha, string nuvem, Bbox bboxMalha) BuscarMelhorParSobreposto(string municipio, Bbox alvo,
            string tipoMalha, string paramMalha,
            string tipoNuvem, string paramNuvem) {
            if (alvo == null) {
                return (null, null, null);
            }

            var pm = paramMalha ?? "";
            var pmNuvem = paramNuvem ?? "";
            lock (_trava) {
                var lista = Ler(municipio);
                string melhorMalha = null;
                string melhorNuvem = null;
                Bbox melhorBb = null;
                double melhorArea = 0;
                foreach (var e in lista) {
                    if (!string.Equals(e.Tipo, tipoMalha, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    if ((e.Parametros ?? "") != pm) {
                        continue;
                    }

                    if (!SafeExists(e.Arquivo)) {
                        continue;
                    }

                    var bm = Desserializar(e.Bbox);
                    if (bm == null) {
                        continue;
                    }

                    var sob = AreaSobreposta(bm, alvo);
                    if (sob <= 0) {
                        continue;
                    }

                    var n = System.Linq.Enumerable.FirstOrDefault(lista, x =>
                        string.Equals(x.Tipo, tipoNuvem, StringComparison.OrdinalIgnoreCase) &&
                        (x.Parametros ?? "") == pmNuvem &&
                        SafeExists(x.Arquivo) &&
                        Desserializar(x.Bbox) is Bbox bx && MesmaArea(bx, bm));
                    if (n == null) {
                        continue;
                    }

                    if (sob <= melhorArea) {
                        continue;
                    }

                    melhorArea = sob;
                    melhorMalha = e.Arquivo;
                    melhorNuvem = n.Arquivo;
                    melhorBb = bm;
                }

                if (melhorMalha == null) {
                    return (null, null, null);
                }

                foreach (var e in lista) {
                    if (string.Equals(e.Arquivo, melhorMalha, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(e.Arquivo, melhorNuvem, StringComparison.OrdinalIgnoreCase)) {
                        e.UltimoUso = DateTime.UtcNow;
                    }
                }

                Gravar(municipio, lista);
                return (melhorMalha, melhorNuvem, melhorBb);
            }
        }
        /// <summary>
        /// Returns 0 for disjoint or edge-touching boxes rather than a negative area.
        /// </summary>
        /// <summary>
        /// A malha guardada que cobre a área, com os parâmetros dados; devolve o arquivo e a
        /// área que ele cobre. Sem ela no cache, lança.
        /// </summary>
        public System.Threading.Tasks.Task<(string arquivo, Bbox bbox)> ObterMalha(string ns, AoiBbox aoi, double alvoM, string parametros) {
            // The lookup runs synchronously and its result is wrapped in a completed task, so a
            // missing mesh throws FileNotFoundException from this call itself, not when the task
            // is awaited. alvoM appears only in the error text, with at most two decimals; for
            // example, 2.5 gives "malha de 2.5 m".
            return System.Threading.Tasks.Task.FromResult(Obter(ns, "mesh", aoi,
                parametros, string.Format(CultureInfo.InvariantCulture, "malha de {0:0.##} m", alvoM)));
        }
        /// <summary>A nuvem guardada que cobre a área, com os parâmetros dados. Sem ela no cache, lança.</summary>
        public System.Threading.Tasks.Task<(string arquivo, Bbox bbox)> ObterNuvem(string ns, AoiBbox aoi, string parametros) {
            return System.Threading.Tasks.Task.FromResult(Obter(ns, "nuvem", aoi, parametros, "nuvem"));
        }
        /// <summary>
        /// Picks the file with BuscarContida, which also refreshes its UltimoUso. It then finds the
        /// same path again through ListarAreas to recover the box it was registered with. If that
        /// second search does not find the path, the target box is returned as the coverage.
        /// </summary>
        private (string arquivo, Bbox bbox) Obter(string ns, string tipo, AoiBbox aoi, string parametros, string oque) {
            var alvo = aoi.ParaBbox();
            var arquivo = BuscarContida(ns, tipo, alvo, parametros);
            if (arquivo == null) {
                throw new FileNotFoundException(oque + " desta área (" + alvo + ") não está no cache");
            }

            foreach (var (a, b) in ListarAreas(ns, tipo, alvo, parametros)) {
                if (string.Equals(a, arquivo, StringComparison.OrdinalIgnoreCase)) {
                    return (arquivo, b);
                }
            }

            return (arquivo, alvo);
        }
        /// <summary>
        /// Move o DXF baixado para o cache, na pasta da área e dos parâmetros, e o registra como
        /// malha; devolve o caminho no cache.
        /// </summary>
        public string GuardarMesh(string ns, Bbox bbox, string dxf, string parametros) {
            var destino = NomeArea(ns, "mesh", bbox, "malha.dxf", parametros);
            // Comparing full paths case-insensitively keeps a file that is already at its
            // destination from being copied onto itself and then deleted. The copy overwrites any
            // earlier malha.dxf for the same area and parameters. The source is deleted on a
            // best-effort basis, so a failed delete leaves a second copy outside the cache.
            if (!string.Equals(Path.GetFullPath(dxf), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase)) {
                File.Copy(dxf, destino, true);
                try {
                    File.Delete(dxf);
                }
                catch {
                }
            }

            // Registering under the destination path replaces any earlier entry for it, so storing
            // the same area again still leaves a single manifest entry.
            Registrar(ns, destino, bbox, "mesh", parametros);
            return destino;
        }
        /// <summary>
        /// Caminho de um arquivo com nome próprio de uma área: uma pasta por área e parâmetros,
        /// dentro da pasta do tipo. A pasta é criada.
        /// </summary>
        public string NomeArea(string ns, string tipo, Bbox bbox, string nome, string parametros) {
            // The folder name is the rounded box key plus the sanitized parameters. For example,
            // box (0, 0, 1000, 1000) with parametros "a/b" gives 0_0_1000_1000_a_b, since / is an
            // invalid file-name character; with no parameters the name is just the key.
            var area = Chave(bbox) + (string.IsNullOrEmpty(parametros) ? "" : "_" + Sanitizar(parametros));
            var pasta = Path.Combine(Raiz, Sanitizar(ns), Sanitizar(tipo), area);
            // Not wrapped in a try, so a folder that cannot be created makes NomeArea, and
            // therefore GuardarMesh, throw.
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, Sanitizar(nome));
        }
        /// <summary>
        /// Multiplies the width and height of the intersection; for example, x ranges 0..10 and
        /// 5..20 with y ranges 0..4 and 2..8 give 5 × 2 = 10.
        /// </summary>
        private static double AreaSobreposta(Bbox a, Bbox b) {
            var ox = Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX);
            var oy = Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY);
            if (ox <= 0 || oy <= 0) {
                return 0;
            }

            return ox * oy;
        }
        /// <summary>
        /// config.json lives in roaming application data, which is not one of the folders
        /// CandidatasCache yields.
        /// </summary>
        private static string CaminhoConfig() {
            var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalmeRen",
                "VelbeLia");
            try {
                Directory.CreateDirectory(pasta);
            }
            catch {
            }

            return Path.Combine(pasta, "config.json");
        }
        /// <summary>
        /// Uses Documents/VelbeLia, or the user profile when Documents resolves to an empty string;
        /// the temp folder is used only when the lookup throws.
        /// </summary>
        private static string RaizPadrao() {
            string baseDir;
            try {
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (string.IsNullOrEmpty(baseDir)) {
                    baseDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                }
            }
            catch {
                baseDir = Path.GetTempPath();
            }

            return Path.Combine(baseDir, "VelbeLia");
        }
        /// <summary>
        /// A missing file, any read or parse error, or a blank Pasta falls back to RaizPadrao. The
        /// stored path is not checked here; the constructor and Raiz create it.
        /// </summary>
        private static string CarregarRaizConfigurada() {
            try {
                var c = CaminhoConfig();
                if (File.Exists(c)) {
                    var cfg = JsonConvert.DeserializeObject<Config>(File.ReadAllText(c));
                    if (cfg != null && !string.IsNullOrWhiteSpace(cfg.Pasta)) {
                        return cfg.Pasta;
                    }
                }
            }
            catch {
            }

            return RaizPadrao();
        }
        /// <summary>
        /// Best-effort: if the write fails, the new root stays in effect only for this instance.
        /// </summary>
        private static void SalvarRaizConfigurada(string pasta) {
            try {
                var json = JsonConvert.SerializeObject(new Config {Pasta = pasta}, Formatting.Indented);
                File.WriteAllText(CaminhoConfig(), json);
            }
            catch {
            }
        }
        /// <summary>
        /// There is one manifest per sanitized municipality name, so "a/b" and "a_b" share a folder
        /// and a manifest. The folder is created as a side effect of every read.
        /// </summary>
        private string ManifestoDe(string municipio) {
            var pasta = Path.Combine(Raiz, Sanitizar(municipio));
            try {
                Directory.CreateDirectory(pasta);
            }
            catch {
            }

            return Path.Combine(pasta, "manifest.json");
        }
        /// <summary>
        /// A missing, unreadable or malformed manifest reads as an empty list. The next Registrar
        /// then writes that list back, so a corrupt manifest's entries are lost.
        /// </summary>
        private List<Entrada> Ler(string municipio) {
            var manifesto = ManifestoDe(municipio);
            try {
                if (!File.Exists(manifesto)) {
                    return new List<Entrada>();
                }

                return JsonConvert.DeserializeObject<List<Entrada>>(File.ReadAllText(manifesto)) ??
                       new List<Entrada>();
            }
            catch {
                return new List<Entrada>();
            }
        }
        /// <summary>
        /// Rewrites the whole file each time. Write failures are ignored, so an update such as a
        /// new UltimoUso can be lost silently while the caller still gets its result.
        /// </summary>
        private void Gravar(string municipio, List<Entrada> lista) {
            try {
                File.WriteAllText(ManifestoDe(municipio), JsonConvert.SerializeObject(lista, Formatting.Indented));
            }
            catch {
            }
        }
        private static bool SafeExists(string p) {
            try {
                return File.Exists(p);
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// Math.Round rounds halves to even by default, so 0.5 becomes 0 and 1.5 becomes 2. Boxes
        /// that round to the same integers share a key and therefore a file name.
        /// </summary>
        private static string Chave(Bbox b) {
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}",
                (long)Math.Round(b.MinX), (long)Math.Round(b.MinY), (long)Math.Round(b.MaxX),
                (long)Math.Round(b.MaxY));
        }
        /// <summary>
        /// Invariant culture keeps "." as the decimal separator, which Desserializar depends on
        /// because it splits on ";" and parses with the invariant culture.
        /// </summary>
        private static string Serializar(Bbox b) {
            return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3}", b.MinX, b.MinY, b.MaxX, b.MaxY);
        }
        /// <summary>
        /// Returns null for empty text, a part count other than four, or any number that fails to
        /// parse; callers skip such entries instead of failing.
        /// </summary>
        private static Bbox Desserializar(string s) {
            if (string.IsNullOrEmpty(s)) {
                return null;
            }

            var p = s.Split(';');
            if (p.Length != 4) {
                return null;
            }

            try {
                return new Bbox {
                    MinX = double.Parse(p[0], CultureInfo.InvariantCulture),
                    MinY = double.Parse(p[1], CultureInfo.InvariantCulture),
                    MaxX = double.Parse(p[2], CultureInfo.InvariantCulture),
                    MaxY = double.Parse(p[3], CultureInfo.InvariantCulture)
                };
            }
            catch {
                return null;
            }
        }
        /// <summary>
        /// a may fall short of b by up to Tolerancia on each side; for example, a with MinX 100.3
        /// contains b with MinX 100, but a with MinX 100.6 does not.
        /// </summary>
        private static bool Contem(Bbox a, Bbox b) {
            return a.MinX <= b.MinX + Tolerancia && a.MinY <= b.MinY + Tolerancia &&
                   a.MaxX >= b.MaxX - Tolerancia && a.MaxY >= b.MaxY - Tolerancia;
        }
        /// <summary>
        /// All four edges must be within Tolerancia, whatever the box sizes; for example, 0..100
        /// and 0.4..99.6 match, while 0..100 and 0..101 do not.
        /// </summary>
        private static bool MesmaArea(Bbox a, Bbox b) {
            return Math.Abs(a.MinX - b.MinX) <= Tolerancia && Math.Abs(a.MinY - b.MinY) <= Tolerancia &&
                   Math.Abs(a.MaxX - b.MaxX) <= Tolerancia && Math.Abs(a.MaxY - b.MaxY) <= Tolerancia;
        }
        /// <summary>
        /// Null or empty input becomes a fixed placeholder name, so every path gets a segment. Each
        /// platform-invalid file-name character, path separators included, becomes "_".
        /// </summary>
        private static string Sanitizar(string nome) {
            if (string.IsNullOrEmpty(nome)) {
                return "geopdg";
            }

            foreach (var c in Path.GetInvalidFileNameChars()) {
                nome = nome.Replace(c, '_');
            }

            return nome;
        }
    }
}
