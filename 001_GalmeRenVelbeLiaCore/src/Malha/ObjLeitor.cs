using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GalmeRen.VelbeLia.Core.Malha
{
    /// <summary>Grupo (um material) de uma malha.</summary>
    public class GrupoMalha
    {
        public string Material;
        public string Textura;            // caminho da imagem, se houver
        public double[] Vertices;         // x,y,z
        public double[] Uvs;              // u,v
        public int[] Faces;               // índices de 3 em 3
        public int TotalVertices => Vertices == null ? 0 : Vertices.Length / 3;
        public int TotalFaces => Faces == null ? 0 : Faces.Length / 3;
    }

    /// <summary>
    /// Leitor de OBJ/MTL: separa a malha em grupos por material e triangula as faces em leque.
    /// </summary>
    public static class ObjLeitor
    {
        /// <summary>
        /// Faces are kept only within the current material group. Vertices are duplicated per group
        /// so each group indexes its own arrays.
        /// </summary>
        public static List<GrupoMalha> Ler(string caminhoObj)
        {
            string pasta = Path.GetDirectoryName(Path.GetFullPath(caminhoObj));
            var v = new List<double[]>();
            var vt = new List<double[]>();
            var mapaMateriais = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var grupos = new List<GrupoMalha>();
            string materialAtual = null;
            var remapeado = new Dictionary<long, int>();
            var vsaida = new List<double>();
            var uvsaida = new List<double>();
            var fsaida = new List<int>();

            // Closes the current group when usemtl appears and at end of file, then starts fresh
            // buffers. A group with no faces is dropped.
            Action fechar = () =>
            {
                if (fsaida.Count == 0) return;
                string tex = null;
                if (materialAtual != null) mapaMateriais.TryGetValue(materialAtual, out tex);
                grupos.Add(new GrupoMalha
                {
                    Material = materialAtual ?? "sem_material",
                    Textura = tex,
                    Vertices = vsaida.ToArray(),
                    Uvs = uvsaida.Count == vsaida.Count / 3 * 2 ? uvsaida.ToArray() : null,
                    Faces = fsaida.ToArray(),
                });
                remapeado = new Dictionary<long, int>();
                vsaida = new List<double>();
                uvsaida = new List<double>();
                fsaida = new List<int>();
            };

            foreach (string bruta in File.ReadLines(caminhoObj))
            {
                string linha = bruta.Trim();
                if (linha.Length == 0 || linha[0] == '#') continue;

                if (linha.StartsWith("mtllib ", StringComparison.Ordinal))
                {
                    string mtl = Path.Combine(pasta, linha.Substring(7).Trim());
                    if (File.Exists(mtl)) LerMtl(mtl, pasta, mapaMateriais);
                    continue;
                }
                if (linha.StartsWith("v ", StringComparison.Ordinal))
                {
                    var partes = Partes(linha, 1);
                    if (partes.Length >= 3)
                        v.Add(new[] { Num(partes[0]), Num(partes[1]), Num(partes[2]) });
                    continue;
                }
                if (linha.StartsWith("vt ", StringComparison.Ordinal))
                {
                    var partes = Partes(linha, 2);
                    if (partes.Length >= 2) vt.Add(new[] { Num(partes[0]), Num(partes[1]) });
                    continue;
                }
                if (linha.StartsWith("usemtl ", StringComparison.Ordinal))
                {
                    fechar();
                    materialAtual = linha.Substring(7).Trim();
                    continue;
                }
                if (linha.StartsWith("f ", StringComparison.Ordinal))
                {
                    var cantos = Partes(linha, 1);
                    if (cantos.Length < 3) continue;
                    var idx = new int[cantos.Length];
                    for (int c = 0; c < cantos.Length; c++)
                        idx[c] = Canto(cantos[c], v, vt, remapeado, vsaida, uvsaida);
                    // triangula em leque
                    for (int k = 1; k + 1 < idx.Length; k++)
                    {
                        // A corner whose vertex index is invalid (-1) drops every fan triangle
                        // that uses it, not the whole face.
                        if (idx[0] < 0 || idx[k] < 0 || idx[k + 1] < 0) continue;
                        fsaida.Add(idx[0]); fsaida.Add(idx[k]); fsaida.Add(idx[k + 1]);
                    }
                }
            }
            fechar();
            return grupos;
        }

        /// <summary>OBJ indexa vértice e textura em pares. glTF indexa um só: repete vértice.</summary>
        private static int Canto(string token, List<double[]> posicoes, List<double[]> texturas,
            Dictionary<long, int> remapeado, List<double> vsaida, List<double> uvsaida)
        {
            var p = token.Split('/');
            int iv = Indice(p.Length > 0 ? p[0] : null, posicoes.Count);
            int it = Indice(p.Length > 1 ? p[1] : null, texturas.Count);
            if (iv < 0) return -1;
            // Key packs the vertex and texture indices together. it + 1 maps "no UV" (-1) to 0.
            // Texture indices of 4,000,000 or more would collide with the next vertex.
            long chave = iv * 4000000L + (it + 1);
            if (remapeado.TryGetValue(chave, out int novo)) return novo;

            // The new index is the count of vertices already in the group, before this vertex is
            // added.
            novo = vsaida.Count / 3;
            var pt = posicoes[iv];
            vsaida.Add(pt[0]); vsaida.Add(pt[1]); vsaida.Add(pt[2]);
            if (it >= 0)
            {
                var t = texturas[it];
                uvsaida.Add(t[0]); uvsaida.Add(t[1]);
            }
            else { uvsaida.Add(0); uvsaida.Add(0); }
            remapeado[chave] = novo;
            return novo;
        }

        private static int Indice(string texto, int total)
        {
            if (string.IsNullOrEmpty(texto)) return -1;
            if (!int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return -1;
            // Positive OBJ indices are 1-based. For example, 1 becomes 0, and anything beyond the
            // list becomes -1.
            if (i > 0) return i - 1 >= total ? -1 : i - 1;   // OBJ é 1-based
            // Negative indices count back from the elements read so far. For example, -1 with 10
            // items gives 9.
            if (i < 0) return total + i < 0 ? -1 : total + i;   // relativo
            // Zero is not a valid OBJ index.
            return -1;
        }

        // Lê o map_Kd de cada material; textura ausente fica sem caminho.
        private static void LerMtl(string caminho, string pasta, Dictionary<string, string> mapa)
        {
            string mat = null;
            foreach (string bruta in File.ReadLines(caminho))
            {
                string l = bruta.Trim();
                if (l.Length == 0 || l[0] == '#') continue;
                if (l.StartsWith("newmtl ", StringComparison.Ordinal))
                {
                    mat = l.Substring(7).Trim();
                    // A material without a map_Kd still gets an entry, so the lookup finds it with
                    // a null texture.
                    if (!mapa.ContainsKey(mat)) mapa[mat] = null;
                }
                else if (mat != null && l.StartsWith("map_Kd", StringComparison.OrdinalIgnoreCase))
                {
                    var partes = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Takes the last token, so options before the file name are skipped. A file
                    // name containing spaces would be cut.
                    string nome = partes[partes.Length - 1];
                    string arq = Path.Combine(pasta, nome);
                    if (File.Exists(arq)) mapa[mat] = arq;
                }
            }
        }

        private static string[] Partes(string linha, int pular)
        {
            return linha.Substring(pular + 1).Split(new[] { ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries);
        }

        private static double Num(string s)
        {
            // Text that does not parse becomes 0 instead of raising an error.
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
            return d;
        }
    }
}
