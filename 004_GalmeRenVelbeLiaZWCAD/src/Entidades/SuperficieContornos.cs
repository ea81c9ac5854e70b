/*
 * Computes contour lines for a set of triangles, each given as three x,y,z arrays, at two
 * spacings. Gerar finds the z range and steps through the major levels, then the minor levels that
 * are not major ones. For each level, Curvas cuts every triangle's edges with that height to get
 * 2D segments. Unir then chains segments that meet within a small tolerance into point lists, and
 * Curvas gives each point the level as its z.
 */
using System;
using System.Collections.Generic;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Gera, para um conjunto de triângulos, as curvas de nível
    /// como listas de pontos (x,y,z):
    ///   • MAIORES : cotas múltiplas do intervalo maior
    ///   • MENORES : múltiplos do intervalo menor que NÃO são múltiplo do
    ///     maior (evita duplicar a maior)
    /// Varre só no plano XY (a cota é interpolada do triângulo), e monta
    /// segmentos por triângulo que são ligados em polilinhas.
    /// </summary>
    public static class SuperficieContornos
    {
        public class Curva
        {
            public double Nivel;
            public List<double[]> Pontos;     // x,y,z
        }

        public class Resultado
        {
            public List<Curva> Menores = new List<Curva>();
            public List<Curva> Maiores = new List<Curva>();
        }

        /// <summary>
        /// Example: z from 10.3 to 12.1 with intMenor 0.5 and intMaior 1 gives majors 11 and 12,
        /// and minors 10.5 and 11.5, since 11 and 12 are skipped.
        /// </summary>
        public static Resultado Gerar(IList<double[][]> tris, double intMenor, double intMaior)
        {
            double zmin = double.MaxValue, zmax = double.MinValue;
            foreach (var t in tris)
                for (int i = 0; i < 3; i++)
                {
                    double z = t[i][2];
                    if (z < zmin) zmin = z;
                    if (z > zmax) zmax = z;
                }
            // An empty triangle list leaves zmin above zmax, and a flat surface gives zmax equal
            // to zmin; both cases return an empty result.
            if (zmax <= zmin) return new Resultado();

            // Non-positive spacings fall back to 0.2 and 1.0.
            if (intMenor <= 0) intMenor = 0.2;
            if (intMaior <= 0) intMaior = 1.0;

            var res = new Resultado();

            // 1) curvas MAIORES (cotas múltiplas do maior)
            for (double lv = Math.Ceiling(zmin / intMaior) * intMaior; lv <= zmax; lv += intMaior)
            {
                foreach (var c in Curvas(tris, lv)) res.Maiores.Add(c);
            }

            // 2) curvas MENORES (múltiplos do menor que não são do maior)
            for (double lv = Math.Ceiling(zmin / intMenor) * intMenor; lv <= zmax; lv += intMenor)
            {
                // The 1e-6 tolerance absorbs rounding from repeated addition; 11.5/1 is kept as a
                // minor level, while 12/1 is skipped.
                double r = lv / intMaior;
                if (Math.Abs(r - Math.Round(r)) < 1e-6) continue;   // é maior → pula
                foreach (var c in Curvas(tris, lv)) res.Menores.Add(c);
            }
            return res;
        }

        /// <summary>Todas as curvas do nível numa única varredura.</summary>
        private static List<Curva> Curvas(IList<double[][]> tris, double lv)
        {
            // Segments keep only x,y; the z is restored as lv when the curves are built.
            var segs = new List<double[][]>();   // segmento = (p1,p2) só XY
            foreach (var tri in tris)
            {
                var xy = new List<double[]>();
                for (int i = 0; i < 3; i++)
                {
                    double[] a = tri[i], b = tri[(i + 1) % 3];
                    double za = a[2], zb = b[2];
                    // A vertex lying exactly on the level counts as above it.
                    if ((za >= lv) != (zb >= lv))
                    {
                        // zb differs from za here, because exactly one of them is at or above lv.
                        // Example: za=10, zb=12, lv=11 gives s=0.5, the midpoint of the edge.
                        double s = (lv - za) / (zb - za);
                        xy.Add(new[] { a[0] + s * (b[0] - a[0]), a[1] + s * (b[1] - a[1]) });
                    }
                }
                // With a two-way above/below test, a triangle has either 0 or 2 crossing edges.
                if (xy.Count == 2) segs.Add(new[] { xy[0], xy[1] });
            }

            var trilhas = Unir(segs);
            var res = new List<Curva>();
            foreach (var trilha in trilhas)
            {
                var lista = new List<double[]>(trilha.Count);
                foreach (var p in trilha) lista.Add(new[] { p[0], p[1], lv });
                // Only point lists with at least two points become curves.
                if (lista.Count >= 2) res.Add(new Curva { Nivel = lv, Pontos = lista });
            }
            return res;
        }

        private static List<List<double[]>> Unir(List<double[][]> segs)
        {
            // chave 2D com tolerância
            const double PREC = 0.002;   // 0.002 m
            Func<double[], long> Key = (p) =>
            {
                long a = (long)Math.Round(p[0] / PREC), b = (long)Math.Round(p[1] / PREC);
                return (a * 92821L) ^ (b * 68917L);
            };
            // Order-independent edge key: both (3,5) and (5,3) give 3*2000003+5.
            long Ekey(int a, int b) { int x = Math.Min(a, b), y = Math.Max(a, b); return x * 2000003L + y; }

            var idDe = new Dictionary<long, int>();
            var pts = new List<double[]>();
            var adj = new Dictionary<int, List<int>>();
            Func<double[], int> Id = (p) =>
            {
                long k = Key(p);
                int v;
                // An id is reused only when the key matches and the stored point lies within
                // 2*PREC on both axes; otherwise a new id replaces the key's map entry.
                if (idDe.TryGetValue(k, out v) &&
                    Math.Abs(pts[v][0] - p[0]) < PREC * 2 && Math.Abs(pts[v][1] - p[1]) < PREC * 2)
                    return v;
                v = pts.Count; idDe[k] = v; pts.Add(p);
                return v;
            };

            // Builds an undirected adjacency list and skips segments whose two ends map to the
            // same id.
            foreach (var s in segs)
            {
                int a = Id(s[0]), b = Id(s[1]);
                if (a == b) continue;
                List<int> la, lb;
                if (!adj.TryGetValue(a, out la)) { la = new List<int>(); adj[a] = la; }
                if (!adj.TryGetValue(b, out lb)) { lb = new List<int>(); adj[b] = lb; }
                la.Add(b); lb.Add(a);
            }

            // Holds the keys of edges already walked, so each edge key goes into one trail only.
            var usada = new HashSet<long>();
            var trilhas = new List<List<double[]>>();

            // From start, follows the first unused edge at each vertex until none is left or it
            // returns to start; a closed ring ends with its first point repeated.
            Func<int, List<double[]>> Caminhar = (start) =>
            {
                var corda = new List<double[]> { pts[start] };
                int cur = start;
                while (true)
                {
                    int next = -1;
                    List<int> vizs;
                    if (adj.TryGetValue(cur, out vizs))
                        foreach (int v in vizs)
                            if (!usada.Contains(Ekey(cur, v))) { next = v; break; }
                    if (next < 0) break;
                    usada.Add(Ekey(cur, next));
                    corda.Add(pts[next]);
                    cur = next;
                    if (cur == start) break;
                }
                return corda;
            };

            // abertas (extremos)
            foreach (var kv in adj)
            {
                if (kv.Value.Count != 1) continue;
                bool livre = false;
                // An end that was already reached as the far end of an earlier walk has its edge
                // used, so it is skipped.
                foreach (int v in kv.Value) if (!usada.Contains(Ekey(kv.Key, v))) { livre = true; break; }
                if (livre) trilhas.Add(Caminhar(kv.Key));
            }
            // fechadas
            foreach (var kv in adj)
            {
                bool livre = false;
                foreach (int v in kv.Value) if (!usada.Contains(Ekey(kv.Key, v))) { livre = true; break; }
                if (livre) trilhas.Add(Caminhar(kv.Key));
            }
            return trilhas;
        }
    }
}
