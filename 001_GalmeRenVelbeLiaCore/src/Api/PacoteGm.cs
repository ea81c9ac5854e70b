/*
 * Reads and writes the .gm orthophoto package. The layout is: the 5 magic chars, EPSG, the origin
 * X/Y and tile width/height of the first stored level, the area bbox, a count followed by (id,
 * resolution) level pairs, a count followed by polygon points, then the tile blobs each XORed with
 * Chave, then the index (a count, followed by key string, int64 offset and int32 length per tile),
 * and finally an int64 holding the index offset as the last 8 bytes. BaixarAsync builds the file
 * from WMTS tiles. LerCabecalho reads only the header, while Abrir loads the header and the index
 * so that LerTile can seek to a blob and unmask it. Planejar turns a bbox into tile keys in
 * ChaveTile's format.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>Pacote local de ortofoto (.gm).
    ///
    /// Formato v2 — "GMOF2": cabeçalho (origem, tamanho do tile, área, níveis e
    /// polígono) + blobs (PNG dos tiles, embaralhados) + índice no fim.</summary>
    public class PacoteGm : IDisposable
    {
        /// <summary>
        /// BinaryWriter writes these chars as 5 ASCII bytes, which ReadChars(5) reads back.
        /// </summary>
        private const string Magia = "GMOF2";
        private static readonly byte[] Chave = Encoding.ASCII.GetBytes("CHAVE_PACOTE_GM_PLACEHOLDER");

        public class NivelGm { public string Id; public double Resolucao; }
        public class PontoGm { public double X, Y; }

        public int Epsg { get; private set; }
        public Bbox Area { get; private set; }
        public double OrigemX { get; private set; }
        public double OrigemY { get; private set; }
        public int TileLargura { get; private set; }
        public int TileAltura { get; private set; }
        public List<NivelGm> Niveis { get; } = new List<NivelGm>();
        public List<PontoGm> Poligono { get; } = new List<PontoGm>();
        /// <summary>
        /// Tile key mapped to the file offset and byte length of its masked blob.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<long, int>> _indice = new Dictionary<string, KeyValuePair<long, int>>(StringComparer.Ordinal);
        private FileStream _fs;
        /// <summary>
        /// Serializes seek plus read on the single shared FileStream, and Dispose as well.
        /// </summary>
        private readonly object _trava = new object();

        /// <summary>
        /// ChaveTile("12", 3, 7) gives "12|3|7"; the same format is used when writing the index and
        /// as TileMosaico.Url in Planejar, so lookups match.
        /// </summary>
        public static string ChaveTile(string nivel, int linha, int coluna) => nivel + "|" + linha + "|" + coluna;

        /// <summary>
        /// Lowercase hex MD5 of the URL's UTF-8 bytes, used as the file name of a tile under
        /// pastaCacheTiles.
        /// </summary>
        private static string ChaveMd5(string url)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// XOR with the key repeated from index 0 for every blob; applying it twice restores the
        /// bytes, so the same method masks on write and unmasks on read.
        /// </summary>
        private static void Mascarar(byte[] dados)
        {
            for (int i = 0; i < dados.Length; i++) dados[i] ^= Chave[i % Chave.Length];
        }

        /// <summary>Só o cabeçalho — o suficiente para listar e comparar escala, sem
        /// ler o índice. Recorte indica que há polígono gravado.</summary>
        public struct Cabecalho { public int Epsg; public Bbox Area; public bool Recorte; public double ResMaisFina; }

        public static Cabecalho LerCabecalho(string caminho)
        {
            using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BinaryReader(fs))
            {
                if (new string(br.ReadChars(5)) != Magia)
                    throw new InvalidDataException("não é um pacote do GeoMunicípios.");
                int epsg = br.ReadInt32();
                // Skips the origin X/Y (two doubles) and the tile width/height (two ints) to reach
                // the area.
                br.ReadDouble(); br.ReadDouble(); br.ReadInt32(); br.ReadInt32();
                var area = new Bbox { MinX = br.ReadDouble(), MinY = br.ReadDouble(), MaxX = br.ReadDouble(), MaxY = br.ReadDouble() };
                int nn = br.ReadInt32();
                // Stays double.MaxValue when the package has no levels.
                double finaMetros = double.MaxValue;
                for (int i = 0; i < nn; i++) { br.ReadString(); finaMetros = Math.Min(finaMetros, br.ReadDouble()); }
                // This is the polygon point count; Recorte is true only with three or more points.
                bool recorte = br.ReadInt32() > 2;
                return new Cabecalho { Epsg = epsg, Area = area, Recorte = recorte, ResMaisFina = finaMetros };
            }
        }

        /// <summary>Abre o pacote inteiro (cabeçalho e índice). A leitura de tiles é
        /// serializada por uma trava interna.</summary>
        public static PacoteGm Abrir(string caminho)
        {
            var p = new PacoteGm();
            // The stream stays open in _fs for LerTile until Dispose; the BinaryReader is left
            // undisposed so that it does not close the stream.
            p._fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read);
            var br = new BinaryReader(p._fs);
            if (new string(br.ReadChars(5)) != Magia)
                throw new InvalidDataException("este arquivo não é um pacote de ortofoto do GeoMunicípios.");
            p.Epsg = br.ReadInt32();
            p.OrigemX = br.ReadDouble();
            p.OrigemY = br.ReadDouble();
            p.TileLargura = br.ReadInt32();
            p.TileAltura = br.ReadInt32();
            p.Area = new Bbox { MinX = br.ReadDouble(), MinY = br.ReadDouble(), MaxX = br.ReadDouble(), MaxY = br.ReadDouble() };
            int nn = br.ReadInt32();
            for (int i = 0; i < nn; i++)
                p.Niveis.Add(new NivelGm { Id = br.ReadString(), Resolucao = br.ReadDouble() });
            int np = br.ReadInt32();
            for (int i = 0; i < np; i++)
                p.Poligono.Add(new PontoGm { X = br.ReadDouble(), Y = br.ReadDouble() });

            // The last 8 bytes hold the index offset that BaixarAsync writes at the very end.
            p._fs.Seek(-8, SeekOrigin.End);
            long offInd = br.ReadInt64();
            p._fs.Seek(offInd, SeekOrigin.Begin);
            int ni = br.ReadInt32();
            for (int i = 0; i < ni; i++)
            {
                string ch = br.ReadString();
                long off = br.ReadInt64();
                int tam = br.ReadInt32();
                // If a key appears twice, the later entry wins.
                p._indice[ch] = new KeyValuePair<long, int>(off, tam);
            }
            return p;
        }

        public byte[] LerTile(string chave)
        {
            lock (_trava)
            {
                // An unknown key returns null rather than throwing.
                if (!_indice.TryGetValue(chave, out var pos)) return null;
                _fs.Seek(pos.Key, SeekOrigin.Begin);
                var dados = new byte[pos.Value];
                int lido = 0;
                while (lido < dados.Length)
                {
                    // Read may return fewer bytes than asked for, hence the loop; if the stream
                    // ends early, the loop stops and the rest of the array stays zero.
                    int n = _fs.Read(dados, lido, dados.Length - lido);
                    if (n <= 0) break;
                    lido += n;
                }
                Mascarar(dados);
                return dados;
            }
        }

        /// <summary>Monta o mosaico de um bbox a partir do nível de zoom pedido.</summary>
        public PlanoMosaico Planejar(Bbox bbox, double resolucaoAlvo, int maxTiles = 320)
        {
            if (Niveis.Count == 0) return null;
            NivelGm nivel = null;
            // Walks the levels in list order and keeps the last one whose grid fits maxTiles. It
            // stops at the first level at or finer than resolucaoAlvo, or at the first one too
            // large. A bbox 1000 wide with tile 256 and resolution 1 needs ceil(3.9) + 1 = 5
            // columns.
            foreach (var nv in Niveis)
            {
                // The +1 allows for a bbox that is not aligned to the grid and so straddles one
                // extra tile.
                int cols = (int)Math.Ceiling((bbox.MaxX - bbox.MinX) / (nv.Resolucao * TileLargura)) + 1;
                int lins = (int)Math.Ceiling((bbox.MaxY - bbox.MinY) / (nv.Resolucao * TileAltura)) + 1;
                if (cols * lins > maxTiles) break;
                nivel = nv;
                if (nv.Resolucao <= resolucaoAlvo) break;
            }
            // Even when the first level exceeds maxTiles, it is used anyway.
            if (nivel == null) nivel = Niveis[0];

            double dx = nivel.Resolucao * TileLargura, dy = nivel.Resolucao * TileAltura;
            // The package's single origin and tile size are applied to every level; rows count
            // downward from OrigemY.
            int c0 = (int)Math.Floor((bbox.MinX - OrigemX) / dx);
            int c1 = (int)Math.Floor((bbox.MaxX - OrigemX) / dx);
            int l0 = (int)Math.Floor((OrigemY - bbox.MaxY) / dy);
            int l1 = (int)Math.Floor((OrigemY - bbox.MinY) / dy);
            // An inverted bbox gives no plan.
            if (c1 < c0 || l1 < l0) return null;

            // The plan's bbox is snapped outward to tile edges, so its size matches Largura ×
            // Altura pixels.
            var plano = new PlanoMosaico
            {
                Nivel = nivel.Id,
                TileWidth = TileLargura, TileHeight = TileAltura,
                Largura = (c1 - c0 + 1) * TileLargura,
                Altura = (l1 - l0 + 1) * TileAltura,
                Bbox = new Bbox
                {
                    MinX = OrigemX + c0 * dx, MaxX = OrigemX + (c1 + 1) * dx,
                    MaxY = OrigemY - l0 * dy, MinY = OrigemY - (l1 + 1) * dy,
                }
            };
            // Row-major tiles; Url holds the package key rather than an HTTP address, and
            // DestinoX/Y give the pixel offset inside the mosaic.
            for (int l = l0; l <= l1; l++)
                for (int c = c0; c <= c1; c++)
                    plano.Tiles.Add(new TileMosaico
                    {
                        Url = ChaveTile(nivel.Id, l, c),
                        DestinoX = (c - c0) * TileLargura,
                        DestinoY = (l - l0) * TileAltura,
                    });
            return plano;
        }

        public void Dispose()
        {
            // Taking the lock makes Dispose wait for a LerTile already in progress.
            lock (_trava)
            {
                _fs?.Dispose();
                _fs = null;
            }
        }

        // -----------------------------------------------------------------
        // Download cobrindo uma extensão

        /// <summary>Tiles de uma área até a resolução pedida — a conta que o aviso de
        /// tamanho do download precisa antes de começar. Mesma enumeração do BaixarAsync.</summary>
        static List<KeyValuePair<TileMatrix, KeyValuePair<int, int>>> Enumerar(
            TileMatrixSet conjunto, Bbox area, double resolucaoMinima)
        {
            var lista = new List<KeyValuePair<TileMatrix, KeyValuePair<int, int>>>();
            // Uses the same stop rule and tolerance as ContarTiles, but the column and row ranges
            // are clamped to 0..MatrixWidth-1 and 0..MatrixHeight-1.
            foreach (var nivel in conjunto.Niveis)
            {
                double res = nivel.Resolucao(1);
                if (res < resolucaoMinima * 0.999) break;
                double rx = res * nivel.TileWidth, ry = res * nivel.TileHeight;
                int c0 = Math.Max(0, (int)Math.Floor((area.MinX - nivel.TopLeftX) / rx));
                int c1 = Math.Min(nivel.MatrixWidth - 1, (int)Math.Floor((area.MaxX - nivel.TopLeftX) / rx));
                int l0 = Math.Max(0, (int)Math.Floor((nivel.TopLeftY - area.MaxY) / ry));
                int l1 = Math.Min(nivel.MatrixHeight - 1, (int)Math.Floor((nivel.TopLeftY - area.MinY) / ry));
                // Row-major within each level, in level order; this is also the order in which the
                // download queue starts.
                for (int l = l0; l <= l1; l++)
                    for (int c = c0; c <= c1; c++)
                        lista.Add(new KeyValuePair<TileMatrix, KeyValuePair<int, int>>(nivel, new KeyValuePair<int, int>(l, c)));
            }
            return lista;
        }

        /// <summary>Tiles a baixar para cobrir a extensão — a tela usa para avisar do tamanho.</summary>
        public static long EstimarTiles(WmtsClient wmts, string camada, int epsg, Bbox area, double resolucaoMinima)
        {
            var conjunto = wmts.ConjuntoPara(camada, epsg);
            if (conjunto == null) return 0;
            // This matches the number of tiles BaixarAsync requests, because both use Enumerar;
            // tiles that fail to download are not stored, so the returned count can be lower.
            return Enumerar(conjunto, area, resolucaoMinima).Count;
        }

        /// <summary>Baixa uma ortofoto cobrindo a área (até resolução pedida) e grava num
        /// .gm próprio. <paramref name="poligono"/> é gravado no cabeçalho.</summary>
        public static async Task<int> BaixarAsync(WmtsClient wmts, string camada, int epsg, Bbox area,
                                                  double resolucaoMinima, string destino,
                                                  IProgress<double> progresso = null, CancellationToken ct = default,
                                                  IList<PontoGm> poligono = null,
                                                  string pastaCacheTiles = null)
        {
            var conjunto = wmts.ConjuntoPara(camada, epsg);
            if (conjunto == null || conjunto.Niveis.Count == 0)
                throw new InvalidOperationException(string.Format("o servidor não publica tiles desta camada em EPSG:{0}.", epsg));

            // enumera os tiles de todos os níveis cobertos pela área
            var tiles = Enumerar(conjunto, area, resolucaoMinima);
            if (tiles.Count == 0) throw new InvalidOperationException("a área escolhida não cobre nenhum tile.");

            // cabeçalho: origem e tamanho do tile do primeiro nível, área, níveis e polígono
            var niveisGravados = tiles.Select(t => t.Key).Distinct().ToList();
            // The package is written to a temporary file and only replaces the destination once
            // complete. A cancellation or failure leaves any existing package untouched.
            string temporario = destino + ".tmp";
            try
            {
            using (var fs = new FileStream(temporario, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var bw = new BinaryWriter(fs);
                bw.Write((Magia).ToCharArray());
                bw.Write(epsg);
                bw.Write(niveisGravados[0].TopLeftX);
                bw.Write(niveisGravados[0].TopLeftY);
                bw.Write(niveisGravados[0].TileWidth);
                bw.Write(niveisGravados[0].TileHeight);
                bw.Write(area.MinX); bw.Write(area.MinY); bw.Write(area.MaxX); bw.Write(area.MaxY);
                bw.Write(niveisGravados.Count);
                // The level id is written as a length-prefixed string, followed by its resolution.
                foreach (var nv in niveisGravados) { bw.Write(nv.Id); bw.Write(nv.Resolucao(1)); }
                // Zero points when no polygon is given, which LerCabecalho reads as no clip.
                bw.Write(poligono?.Count ?? 0);
                if (poligono != null) foreach (var p in poligono) { bw.Write(p.X); bw.Write(p.Y); }

                // índice: (chave, offset, tamanho) — o offset só é conhecido na hora de
                // gravar; o índice vai no fim do arquivo.
                var indice = new List<KeyValuePair<string, KeyValuePair<long, int>>>();
                // Guards the stream position, the write, the index list and gravados together, so
                // each recorded offset points at its own bytes.
                var travaArquivo = new object();

                // seis tarefas em paralelo consomem a mesma fila de tiles
                var fila = new System.Collections.Concurrent.ConcurrentQueue<KeyValuePair<TileMatrix, KeyValuePair<int, int>>>(tiles);
                int feitos = 0, gravados = 0;
                // Six workers drain one ConcurrentQueue, so the order of blobs in the file is not
                // fixed; the index records where each one landed.
                await Task.WhenAll(Enumerable.Range(0, 6).Select(async _ =>
                {
                    KeyValuePair<TileMatrix, KeyValuePair<int, int>> item;
                    while (fila.TryDequeue(out item))
                    {
                        // Checked before each tile; the exception surfaces from WhenAll into the
                        // catch, which deletes the temporary file.
                        ct.ThrowIfCancellationRequested();
                        var nivel = item.Key;
                        int linha = item.Value.Key, coluna = item.Value.Value;
                        var url = wmts.UrlTile(camada, conjunto, nivel, linha, coluna);
                        byte[] png = null;
                        // o mesmo tile pode ter sido baixado ao navegar — não baixar de novo
                        string arqCache = pastaCacheTiles != null
                            ? System.IO.Path.Combine(pastaCacheTiles, ChaveMd5(url) + ".png") : null;
                        // A tile already cached while browsing skips the network; a failed cache
                        // read falls back to downloading.
                        if (arqCache != null && System.IO.File.Exists(arqCache))
                        {
                            try { png = System.IO.File.ReadAllBytes(arqCache); } catch { png = null; }
                        }
                        if (png == null || png.Length == 0)
                        {
                            png = await wmts.BaixarTileAsync(url).ConfigureAwait(false);
                            if (png != null && png.Length != 0 && arqCache != null)
                            {
                                // Failures while writing the cache are ignored; the tile is still
                                // stored in the package.
                                try { System.IO.Directory.CreateDirectory(pastaCacheTiles); System.IO.File.WriteAllBytes(arqCache, png); }
                                catch { }
                            }
                        }
                        // A null or empty tile is neither written nor indexed, but it still counts
                        // toward progress.
                        if (png != null && png.Length != 0)
                        {
                            // Masking happens in place and only after the cache write above, so
                            // the cached PNG stays unmasked.
                            Mascarar(png);
                            lock (travaArquivo)
                            {
                                long off = fs.Position;
                                fs.Write(png, 0, png.Length);
                                indice.Add(new KeyValuePair<string, KeyValuePair<long, int>>(ChaveTile(nivel.Id, linha, coluna), new KeyValuePair<long, int>(off, png.Length)));
                                gravados++;
                            }
                        }
                        int n = Interlocked.Increment(ref feitos);
                        // Progress is reported every 20 tiles and on the last one: with 45 tiles,
                        // at 20, 40 and 45.
                        if (n % 20 == 0 || n == tiles.Count) progresso?.Report((double)n / tiles.Count);
                    }
                })).ConfigureAwait(false);
                // Catches a cancellation that arrived after the last tile was taken from the
                // queue.
                ct.ThrowIfCancellationRequested();

                // índice
                long offInd = fs.Position;
                bw.Write(indice.Count);
                foreach (var entrada in indice)
                {
                    bw.Write(entrada.Key);
                    bw.Write(entrada.Value.Key);
                    bw.Write(entrada.Value.Value);
                }
                bw.Write(offInd);
                // Flushes the writer's buffer so that everything is on disk before the stream is
                // closed and the file is moved.
                bw.Flush();
                fs.Dispose();
                // File.Replace needs an existing destination, hence the separate Move for a first
                // download.
                if (File.Exists(destino)) File.Replace(temporario, destino, null);
                else File.Move(temporario, destino);
                // The number of tiles actually stored, which can be fewer than the number
                // enumerated.
                return gravados;
            }
            }
            catch
            {
                // Removes the partial temporary file, then rethrows the original exception.
                try { if (File.Exists(temporario)) File.Delete(temporario); } catch { }
                throw;
            }
        }
    }
}
