using System;
using System.Collections.Generic;
using System.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Superfície TIN (malha triangular) a partir de pontos cotados — triangulação de Delaunay
    /// pelo algoritmo de Bowyer-Watson. Sem dependências externas.
    /// </summary>
    public class SuperficieTin
    {
        public List<double[]> Pontos = new List<double[]>();
        public List<int[]> Triangulos = new List<int[]>();
        public double Zmin, Zmax;

        /// <param name="arestaMax">Comprimento máximo de aresta (em unidades do desenho) para triângulos
        /// de borda. 0 desativa a limpeza da borda.</param>
        public static SuperficieTin Construir(IList<double[]> entrada, double arestaMax)
        {
            // 1) elimina duplicatas (mesma posição) mantendo o Z mais baixo
            var idx = new Dictionary<long, int>();
            var pts = new List<double[]>();
            foreach (var p in entrada)
            {
                if (p == null || p.Length < 3) continue;
                // Rounding to thousandths puts x = 10.0004 and x = 10.0001 in the same cell
                // (10000). A point within 0.001 in X and Y of a kept point counts as the same
                // position.
                long kx = (long)Math.Round(p[0] * 1000.0), ky = (long)Math.Round(p[1] * 1000.0);
                // The key hashes the position rounded to a 0.001 grid. Different positions can
                // share a key, so the coordinate check on the next line is what decides a match.
                long k = kx * 73856093L ^ ky * 19349663L;
                if (idx.TryGetValue(k, out var i) && Math.Abs(pts[i][0] - p[0]) < 0.001 && Math.Abs(pts[i][1] - p[1]) < 0.001)
                {
                    // On a duplicate only the Z changes, and the lower elevation wins. The X/Y of
                    // the first point seen is kept.
                    if (p[2] < pts[i][2]) pts[i][2] = p[2];
                }
                else
                {
                    // The key now points at the newly added point, so a later match on this key is
                    // checked against this point.
                    idx[k] = pts.Count;
                    pts.Add(new[] { p[0], p[1], p[2] });
                }
            }
            // Fewer than three distinct positions cannot form a triangle, so construction stops
            // here.
            if (pts.Count < 3) throw new Exception("A superfície precisa de pelo menos 3 pontos distintos.");

            var tris = BowyerWatson(pts);
            // The caller's limit is only a floor, because LimparBorda may raise it from the median
            // of the longest edges.
            if (arestaMax > 0) tris = LimparBorda(pts, tris, arestaMax); // com aresta adaptativa do chamador

            // Zmin and Zmax come from the deduplicated points, which include points that border
            // trimming may leave without a triangle.
            double zmin = double.MaxValue, zmax = double.MinValue;
            foreach (var p in pts) { if (p[2] < zmin) zmin = p[2]; if (p[2] > zmax) zmax = p[2]; }
            return new SuperficieTin { Pontos = pts, Triangulos = tris, Zmin = zmin, Zmax = zmax };
        }

        /// <summary>Recalcula Zmin/Zmax a partir dos vértices atuais.</summary>
        public void RecalcularZ()
        {
            double zmin = double.MaxValue, zmax = double.MinValue;
            foreach (var p in Pontos) { if (p[2] < zmin) zmin = p[2]; if (p[2] > zmax) zmax = p[2]; }
            // On an empty surface the previous Zmin and Zmax are kept rather than being set to
            // MaxValue and MinValue.
            if (Pontos.Count > 0) { Zmin = zmin; Zmax = zmax; }
        }

        /// <summary>Soma dz a todas as cotas (e aos totalizadores).</summary>
        public void Deslocar(double dz)
        {
            foreach (var p in Pontos) p[2] += dz;
            // The extremes move by the same dz, so they stay exact without rescanning the
            // vertices.
            Zmin += dz; Zmax += dz;
        }

        /// <summary>Índice do vértice mais próximo do ponto (x,y) — XY apenas.</summary>
        public int VerticeMaisProximo(double x, double y)
        {
            // This returns -1 when there are no vertices. The comparison uses squared distance,
            // which picks the same nearest vertex without a square root.
            int j = -1; double m = double.MaxValue;
            for (int i = 0; i < Pontos.Count; i++)
            {
                var p = Pontos[i];
                double d = (p[0] - x) * (p[0] - x) + (p[1] - y) * (p[1] - y);
                if (d < m) { m = d; j = i; }
            }
            return j;
        }

        /// <summary>Suavização Laplaciana de Z: cada vértice interno vira a média ponderada do seu
        /// próprio Z e do Z médio dos vizinhos (ao longo das arestas). Vértices de borda não se mexem,
        /// e <paramref name="lambda"/> em (0;1] escolhe a força (1 = média pura, 0,5 = meio a meio).
        /// O Z novo é combinação convexa de cotas que já existem. Retorna quantos vértices mexeu.</summary>
        public int Suavizar(int iteracoes, double lambda)
        {
            if (iteracoes < 1) iteracoes = 1;
            // Out-of-range strengths fall back to 0.5, and fewer than one iteration becomes one.
            if (lambda <= 0 || lambda > 1) lambda = 0.5;
            var adj = Adjacencia();
            var borda = VerticesDeBorda();
            int mudados = 0;
            // The count is of vertices eligible to move (interior with at least one neighbour),
            // taken once; it does not check whether their Z actually changed.
            for (int i = 0; i < Pontos.Count; i++) if (!borda[i] && adj[i].Count > 0) mudados++;

            for (int rep = 0; rep < iteracoes; rep++)
            {
                var novoZ = new double[Pontos.Count];
                for (int i = 0; i < Pontos.Count; i++)
                {
                    // Boundary and isolated vertices keep their Z, so the outline of the surface
                    // never sinks or rises.
                    if (borda[i] || adj[i].Count == 0) { novoZ[i] = Pontos[i][2]; continue; }
                    double soma = 0;
                    foreach (int j in adj[i]) soma += Pontos[j][2];
                    double media = soma / adj[i].Count;
                    // With lambda 0.5, Z 10 and a neighbour mean of 14, the new Z is 12.
                    novoZ[i] = (1 - lambda) * Pontos[i][2] + lambda * media;
                }
                // aplica de forma simultânea (todos calculados sobre o Z anterior) para não propagar viés
                for (int i = 0; i < Pontos.Count; i++) Pontos[i][2] = novoZ[i];
            }
            // Smoothing only averages existing heights, yet the extremes can shrink, so they are
            // rescanned.
            RecalcularZ();
            return mudados;
        }

        /// <summary>Troca a diagonal da aresta mais próxima do ponto (x,y) — XY. Só troca se a aresta
        /// for interna (compartilhada por dois triângulos) E o quadrilátero for convexo (caso
        /// contrário o flip viraria algum triângulo sobre o vizinho). Retorna se trocou.</summary>
        public bool TrocarAresta(double px, double py)
        {
            // mapa: aresta -> triângulos que a usam
            var tris = new Dictionary<long, List<int>>();
            var ends = new Dictionary<long, int[]>();
            for (int ti = 0; ti < Triangulos.Count; ti++)
            {
                var t = Triangulos[ti];
                RegistrarAresta(tris, ends, t[0], t[1], ti);
                RegistrarAresta(tris, ends, t[1], t[2], ti);
                RegistrarAresta(tris, ends, t[2], t[0], ti);
            }
            long melhorK = -1; double melhorD = double.MaxValue;
            foreach (var kv in tris)
            {
                // Only interior edges (shared by exactly two triangles) are candidates for a flip.
                if (kv.Value.Count != 2) continue;
                var e = ends[kv.Key];
                double dist = DistPontoSeg(px, py, Pontos[e[0]], Pontos[e[1]]);
                if (dist < melhorD) { melhorD = dist; melhorK = kv.Key; }
            }
            if (melhorK < 0) return false;

            int t0 = tris[melhorK][0], t1 = tris[melhorK][1];
            var ef = ends[melhorK];
            int a = ef[0], b = ef[1];
            int c = OutroVertice(Triangulos[t0], a, b), d = OutroVertice(Triangulos[t1], a, b);
            // The opposite vertex must exist in both triangles and differ, or there is no
            // quadrilateral to re-split.
            if (c < 0 || d < 0 || c == d) return false;

            // quadrilátero precisa ser convexo: os segmentos (a,b) e (c,d) têm que se cruzar
            if (!SegsCruzam(Pontos[a], Pontos[b], Pontos[c], Pontos[d])) return false;

            // The higher index is removed first, so the lower index still points at the right
            // triangle.
            int hi = Math.Max(t0, t1), lo = Math.Min(t0, t1);
            Triangulos.RemoveAt(hi);
            Triangulos.RemoveAt(lo);
            // The two new triangles replace the shared edge a–b with the diagonal c–d.
            Triangulos.Add(new[] { a, c, d });
            Triangulos.Add(new[] { c, b, d });
            return true;
        }

        private static void RegistrarAresta(Dictionary<long, List<int>> tris, Dictionary<long, int[]> ends, int a, int b, int tri)
        {
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            // This key is unique only while vertex indices stay below 4000037. For example, edge
            // (2,5) gives 8000079.
            long k = lo * 4000037L + hi;
            // The endpoints are stored in the order first met, and the list is sized for the usual
            // two users of an edge.
            if (!tris.TryGetValue(k, out var l)) { l = new List<int>(2); tris[k] = l; ends[k] = new[] { a, b }; }
            l.Add(tri);
        }

        /// <summary>Vértice do triângulo que não é nenhum dos dois da aresta.</summary>
        private static int OutroVertice(int[] t, int a, int b)
        {
            for (int i = 0; i < 3; i++) if (t[i] != a && t[i] != b) return t[i];
            return -1;
        }

        /// <summary>Vizinhos de cada vértice pela malha atual (cada um aparece UMA vez).</summary>
        public List<HashSet<int>> Adjacencia()
        {
            var adj = new List<HashSet<int>>(Pontos.Count);
            for (int i = 0; i < Pontos.Count; i++) adj.Add(new HashSet<int>());
            foreach (var t in Triangulos)
            {
                // HashSet keeps each neighbour once even though an edge appears in two triangles.
                adj[t[0]].Add(t[1]); adj[t[0]].Add(t[2]);
                adj[t[1]].Add(t[0]); adj[t[1]].Add(t[2]);
                adj[t[2]].Add(t[0]); adj[t[2]].Add(t[1]);
            }
            return adj;
        }

        /// <summary>Vértices da borda da malha (cada um aparece em pelo menos uma aresta usada em UM triângulo só).</summary>
        public bool[] VerticesDeBorda()
        {
            var contagemAresta = new Dictionary<long, int>();
            var paresAresta = new Dictionary<long, int[]>();
            foreach (var t in Triangulos)
            {
                ContarAresta(contagemAresta, paresAresta, t[0], t[1]);
                ContarAresta(contagemAresta, paresAresta, t[1], t[2]);
                ContarAresta(contagemAresta, paresAresta, t[2], t[0]);
            }
            var borda = new bool[Pontos.Count];
            foreach (var kv in contagemAresta)
                if (kv.Value == 1)
                {
                    var par = paresAresta[kv.Key];
                    borda[par[0]] = true; borda[par[1]] = true;
                }
            return borda;
        }

        private static void ContarAresta(Dictionary<long, int> cont, Dictionary<long, int[]> pares, int a, int b)
        {
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            long k = lo * 4000037L + hi;
            if (cont.TryGetValue(k, out var v)) cont[k] = v + 1;
            else { cont[k] = 1; pares[k] = new[] { a, b }; }
        }

        private static double DistPontoSeg(double px, double py, double[] a, double[] b)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double ux = px - a[0], uy = py - a[1];
            double t = dx * ux + dy * uy;
            // The projection falls before a, so the nearest point on the segment is a itself.
            if (t <= 0) return Math.Sqrt(ux * ux + uy * uy);
            double len2 = dx * dx + dy * dy;
            // The projection falls past b, so b is nearest. Otherwise the foot of the
            // perpendicular at ratio r is used.
            if (t >= len2) { double ex = px - b[0], ey = py - b[1]; return Math.Sqrt(ex * ex + ey * ey); }
            double r = t / len2; double cx = a[0] + r * dx, cy = a[1] + r * dy;
            double rx = px - cx, ry = py - cy; return Math.Sqrt(rx * rx + ry * ry);
        }

        private static bool SegsCruzam(double[] p1, double[] p2, double[] p3, double[] p4)
        {
            double d1 = Orient(p3, p4, p1), d2 = Orient(p3, p4, p2);
            double d3 = Orient(p1, p2, p3), d4 = Orient(p1, p2, p4);
            // The test is strict, so segments that only touch or are collinear do not count as
            // crossing. A flip is refused for such a quadrilateral.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        /// <summary>
        /// This is positive when c is to the left of a→b (counter-clockwise) and zero when
        /// collinear.
        /// </summary>
        private static double Orient(double[] a, double[] b, double[] c) =>
            (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);

        /// <summary>Cópia profunda (vértices e triângulos).</summary>
        public SuperficieTin Clonar()
        {
            var c = new SuperficieTin { Zmin = Zmin, Zmax = Zmax };
            foreach (var p in Pontos) c.Pontos.Add(new[] { p[0], p[1], p[2] });
            foreach (var t in Triangulos) c.Triangulos.Add(new[] { t[0], t[1], t[2] });
            return c;
        }

        /// <summary>Ray casting (even-odd) em XY: o ponto (x,y) está dentro do polígono
        /// <paramref name="poli"/> (lista de [x,y], aberto ou fechado).</summary>
        private static bool PontoNoPoligono(double x, double y, IList<double[]> poli)
        {
            bool dentro = false;
            // j trails i, so the closing edge from the last vertex to the first is always tested.
            // A closed list repeating its first point adds a zero-length edge, which never toggles
            // the result.
            for (int i = 0, j = poli.Count - 1; i < poli.Count; j = i++)
            {
                double xi = poli[i][0], yi = poli[i][1], xj = poli[j][0], yj = poli[j][1];
                // The first condition guarantees yi != yj before the division runs, because &&
                // short-circuits.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) dentro = !dentro;
            }
            return dentro;
        }

        /// <summary>
        /// Recorta triângulos dentro do polígono e fecha os buracos:
        /// 1) remove os triângulos com algum vértice ou o baricentro dentro do polígono;
        /// 2) cura fixpoint: triângulo adjacente a dois vizinhos cavados também sai;
        /// 3) percorre o contorno de cada buraco e o fecha por recorte de orelhas; laços abertos,
        ///    que tocam a borda da malha ou de orientação inválida ficam sem fechar.
        /// Depois legaliza por Delaunay só os triângulos NOVOS (nunca a malha original) e
        /// compacta os pontos órfãos.
        /// </summary>
        public ResultadoRecorte RecortarEUnir(IList<double[]> poli)
        {
            var res = new ResultadoRecorte();
            // An empty or degenerate polygon, or a surface without triangles, returns a result
            // with every count at zero and changes nothing.
            if (poli == null || poli.Count < 3 || Triangulos.Count == 0) return res;

            // 0) bbox do polígono (pré-filtro por vértice e por triângulo)
            double pminX = double.MaxValue, pminY = double.MaxValue, pmaxX = double.MinValue, pmaxY = double.MinValue;
            foreach (var p in poli)
            {
                if (p[0] < pminX) pminX = p[0]; if (p[0] > pmaxX) pmaxX = p[0];
                if (p[1] < pminY) pminY = p[1]; if (p[1] > pmaxY) pmaxY = p[1];
            }

            // 1) vértices dentro do polígono (em XY): o pré-filtro de bbox evita ray casting em
            //    todos os pontos fora do box.
            var inV = new bool[Pontos.Count];
            for (int i = 0; i < Pontos.Count; i++)
            {
                var p = Pontos[i];
                // Points outside the polygon's bounding box cannot be inside, so ray casting is
                // skipped for them.
                if (p[0] < pminX || p[0] > pmaxX || p[1] < pminY || p[1] > pmaxY) continue;
                inV[i] = PontoNoPoligono(p[0], p[1], poli);
            }

            // 2) remove o triângulo se algum vértice ou o baricentro cai dentro
            int n0 = Triangulos.Count;
            var removido = new bool[n0];
            int nRem = 0;
            for (int t = 0; t < n0; t++)
            {
                var tri = Triangulos[t];
                bool rem = inV[tri[0]] || inV[tri[1]] || inV[tri[2]];
                if (!rem)
                {
                    double bx = (Pontos[tri[0]][0] + Pontos[tri[1]][0] + Pontos[tri[2]][0]) / 3.0;
                    double by = (Pontos[tri[0]][1] + Pontos[tri[1]][1] + Pontos[tri[2]][1]) / 3.0;
                    // The barycenter test catches triangles that the polygon cuts through without
                    // containing any of their vertices.
                    if (bx >= pminX && bx <= pmaxX && by >= pminY && by <= pmaxY) rem = PontoNoPoligono(bx, by, poli);
                }
                if (rem) { removido[t] = true; nRem++; }
            }
            // If nothing was hit the surface is left untouched, including unused points.
            if (nRem == 0) return res;

            // mapa de aresta para os triângulos (compartilhado pelas etapas 2b e 3)
            var tarestas = new Dictionary<long, List<int>>();
            var ends = new Dictionary<long, int[]>();
            for (int t = 0; t < n0; t++)
            {
                var tri = Triangulos[t];
                RegistrarAresta(tarestas, ends, tri[0], tri[1], t);
                RegistrarAresta(tarestas, ends, tri[1], tri[2], t);
                RegistrarAresta(tarestas, ends, tri[2], tri[0], t);
            }

            // 2b) cura: se dois vizinhos saíram, a cunha entre eles também sai. A cura é um
            //    fixpoint; bound determinístico 50 rodadas.
            for (int cura = 0; cura < 50; cura++)
            {
                bool mudou = false;
                for (int t = 0; t < n0; t++)
                {
                    if (removido[t]) continue;
                    var tri = Triangulos[t];
                    int vizRem = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        // The edge is always in the map, because the map was built from these same
                        // triangles.
                        var lista = tarestas[Math.Min(tri[i], tri[(i + 1) % 3]) * 4000037L + Math.Max(tri[i], tri[(i + 1) % 3])];
                        foreach (int o in lista)
                            if (o != t && removido[o]) { vizRem++; break; }
                    }
                    // A triangle with two removed neighbours would be left as a spike into the
                    // hole, so it goes too. Removals in one round are visible to later triangles
                    // of the same round.
                    if (vizRem >= 2) { removido[t] = true; nRem++; mudou = true; }
                }
                if (!mudou) break;
            }

            // 3) arestas de borda dos removidos → laços (buracos)
            var prox = new Dictionary<int, List<int[]>>();
            for (int t = 0; t < n0; t++)
            {
                if (!removido[t]) continue;
                var tri = Triangulos[t];
                double orTri = Orient(Pontos[tri[0]], Pontos[tri[1]], Pontos[tri[2]]);
                for (int i = 0; i < 3; i++)
                {
                    int a = tri[i], b = tri[(i + 1) % 3];
                    var lista = tarestas[Math.Min(a, b) * 4000037L + Math.Max(a, b)];
                    int vizRem = 0;
                    foreach (int o in lista) if (removido[o]) vizRem++;
                    // An edge shared by two removed triangles is inside the hole. Only an edge
                    // with exactly one removed user is on its contour.
                    if (vizRem != 1) continue; // aresta entre dois removidos não é contorno
                    // aresta da borda do buraco: orienta no sentido do triângulo removido
                    int de = orTri >= 0 ? a : b, para = orTri >= 0 ? b : a;
                    if (!prox.TryGetValue(de, out var l)) { l = new List<int[]>(); prox[de] = l; }
                    // The middle flag is 1 when the edge has no kept triangle on the other side,
                    // meaning the hole reaches the outline of the mesh.
                    l.Add(new[] { para, lista.Count == 1 ? 1 : 0, 0 }); // [destino, bordaDaMalha, usado]
                }
            }
            var novos = new List<int[]>();

            // percorre laço a laço; na ramificação escolhe a saída mais à esquerda (ângulo com atan2)
            foreach (var kv in prox.ToList())
                foreach (var e in kv.Value)
                {
                    // Each directed contour edge is consumed once, so a loop already walked from
                    // another start is not walked again.
                    if (e[2] != 0) continue;
                    var laco = new List<int> { kv.Key };
                    bool fechou = false; bool tocouBorda = false;
                    int vAtual = kv.Key; int[] atual = e; int prevVert = -1;
                    for (int guarda = 0; guarda < 2000000; guarda++)
                    {
                        atual[2] = 1;
                        if (atual[1] == 1) tocouBorda = true;
                        prevVert = vAtual;
                        vAtual = atual[0];
                        // A loop is complete only when the walk returns to its starting vertex.
                        if (vAtual == kv.Key) { fechou = true; break; } // fechou no início
                        laco.Add(vAtual);
                        int[] melhor = null; double melhorTurn = double.NegativeInfinity;
                        // turn ∈ [-π, π]: ângulo assinado entre a direção de entrada e a de saída
                        if (prox.TryGetValue(vAtual, out var cand))
                        {
                            // direção de entrada no vértice atual
                            double din_x = Pontos[vAtual][0] - Pontos[prevVert][0];
                            double din_y = Pontos[vAtual][1] - Pontos[prevVert][1];
                            foreach (var c in cand)
                            {
                                if (c[2] != 0) continue;
                                double dout_x = Pontos[c[0]][0] - Pontos[vAtual][0];
                                double dout_y = Pontos[c[0]][1] - Pontos[vAtual][1];
                                // The angle comes from atan2 of the cross and dot products. For
                                // example, a straight continuation gives 0 and a left turn of 90°
                                // gives π/2.
                                double turn = Math.Atan2(din_x * dout_y - din_y * dout_x, din_x * dout_x + din_y * dout_y);
                                // -10 is below any atan2 result (≥ -π), so going back along the
                                // arriving edge is chosen only when no other exit is left.
                                if (c[0] == prevVert) turn = -10; // voltar pela mesma aresta só em último caso
                                if (turn > melhorTurn) { melhorTurn = turn; melhor = c; }
                            }
                        }
                        if (melhor == null) break;
                        atual = melhor;
                    }
                    // Loops that did not close, are degenerate, touch the mesh outline or exceed
                    // 1200 vertices are counted as open and left unfilled.
                    if (!fechou || laco.Count < 3 || tocouBorda || laco.Count > 1200) { res.BuracosAbertos++; continue; }
                    // rejeita laços de orientação invertida ou área nula
                    double area = 0; for (int i = 0; i < laco.Count; i++) { var a = Pontos[laco[i]]; var b = Pontos[laco[(i + 1) % laco.Count]]; area += (b[0] - a[0]) * (a[1] + b[1]); }
                    if (-area <= 0) { res.BuracosAbertos++; continue; }
                    var tris = FecharContorno(laco);
                    // A contour that the ear cutting cannot finish stays open rather than being
                    // partly filled.
                    if (tris == null) { res.BuracosAbertos++; continue; }
                    novos.AddRange(tris);
                    res.BuracosFechados++;
                }

            // 4) legaliza só os TRIÂNGULOS NOVOS: troca a diagonal de aresta interna toda vez
            //    que viola Delaunay, com guarda de convexidade no quadrilátero.
            LegalizarDelaunay(novos);
            // Kept triangles keep their original index arrays. Only the new ones come from the
            // fill.
            var final = new List<int[]>(n0 - nRem + novos.Count);
            for (int t = 0; t < n0; t++) if (!removido[t]) final.Add(Triangulos[t]);
            final.AddRange(novos);
            res.TriRemovidos = nRem;
            res.TriNovos = novos.Count;
            Triangulos = final;

            // 5) compacta pontos órfãos
            res.PontosRemovidos = CompactarPontos();
            RecalcularZ();
            return res;
        }

        /// <summary>
        /// Fecha o contorno por recorte de orelhas: enquanto restarem mais de 3 vértices,
        /// remove uma orelha convexa sem outro ponto do laço dentro. Retorna os triângulos
        /// ou null se o contorno estagnar antes do último triângulo.
        /// </summary>
        private List<int[]> FecharContorno(List<int> laco)
        {
            var v = new List<int>(laco);
            var tris = new List<int[]>();
            int guarda = 0;
            // The guard bounds the loop even though each successful pass removes one vertex.
            while (v.Count > 3 && guarda++ < 100000)
            {
                // 2 passos: o primeiro só aceita orelhas com ângulo mínimo de pelo menos 8°;
                // o segundo aceita qualquer orelha convexa.
                bool fez = false;
                for (int passo = 0; passo < 2 && !fez; passo++)
                {
                    int n = v.Count;
                    for (int k = 0; k < n; k++)
                    {
                        int ia = v[(k + n - 1) % n], ib = v[k], ic = v[(k + 1) % n];
                        var A = Pontos[ia]; var B = Pontos[ib]; var C = Pontos[ic];
                        // For a counter-clockwise contour a convex corner has positive
                        // orientation. The 1e-9 margin also rejects nearly collinear corners.
                        if (Orient(A, B, C) <= 1e-9) continue; // reflexo ou colinear
                        // In the first pass, slivers under 8° are skipped so better-shaped ears
                        // are cut first. The second pass accepts them.
                        if (passo == 0 && AnguloMinimo(A, B, C) < 8.0) continue;
                        // orelha: nenhum ponto do laço em/sobre o triângulo (sobre a aresta conta)
                        bool vazio = true;
                        for (int m = 0; m < n && vazio; m++)
                        {
                            int pm = v[m];
                            if (pm == ia || pm == ib || pm == ic) continue;
                            var P = Pontos[pm];
                            // A contour vertex with the same coordinates as a corner of the ear
                            // does not block it.
                            if (P[0] == A[0] && P[1] == A[1]) continue;
                            if (P[0] == B[0] && P[1] == B[1]) continue;
                            if (P[0] == C[0] && P[1] == C[1]) continue;
                            // Points on an edge of the candidate ear (orientation 0) also block
                            // it.
                            if (Orient(A, B, P) >= 0 && Orient(B, C, P) >= 0 && Orient(C, A, P) >= 0) vazio = false;
                        }
                        if (!vazio) continue;
                        tris.Add(new[] { ia, ib, ic });
                        v.RemoveAt(k);
                        fez = true;
                        break;
                    }
                }
                // No ear was found in either pass, so the contour is given up.
                if (!fez) return null;
            }
            // The last three vertices become a triangle only if they are not reversed or
            // collinear. Otherwise the fill is returned without them.
            if (v.Count == 3 && Orient(Pontos[v[0]], Pontos[v[1]], Pontos[v[2]]) > 1e-9)
                tris.Add(new[] { v[0], v[1], v[2] });
            return tris;
        }

        /// <summary>Ângulo mínimo do triângulo (graus) pela lei dos cossenos sobre os
        /// lados XY.</summary>
        private static double AnguloMinimo(double[] a, double[] b, double[] c)
        {
            double ab2 = (a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]);
            double bc2 = (b[0] - c[0]) * (b[0] - c[0]) + (b[1] - c[1]) * (b[1] - c[1]);
            double ca2 = (c[0] - a[0]) * (c[0] - a[0]) + (c[1] - a[1]) * (c[1] - a[1]);
            double ab = Math.Sqrt(ab2), bc = Math.Sqrt(bc2), ca = Math.Sqrt(ca2);
            // A zero-length side returns 0, which always fails the 8° first pass.
            if (ab < 1e-12 || bc < 1e-12 || ca < 1e-12) return 0;
            double AngLados(double l1, double l2, double opp) =>
                Math.Acos(Math.Max(-1, Math.Min(1, (l1 * l1 + l2 * l2 - opp * opp) / (2 * l1 * l2)))) * 180.0 / Math.PI;
            return Math.Min(AngLados(ab, ca, bc), Math.Min(AngLados(ab, bc, ca), AngLados(bc, ca, ab)));
        }

        /// <summary>
        /// Fixpoint de troca de diagonal nos triângulos NOVOS do recorte: cada aresta interna
        /// cujo quadrilátero é estritamente convexo e que viola Delaunay (teste do círculo
        /// circunscrito, em doubles) é trocada. Guarda de convexidade garante que a troca não
        /// vira triângulo sobre o vizinho. Até 30 rodadas.
        /// </summary>
        private void LegalizarDelaunay(List<int[]> nt)
        {
            // With fewer than two new triangles there is no shared edge to flip.
            if (nt.Count < 2) return;
            for (int rodada = 0; rodada < 30; rodada++)
            {
                var arestas = new Dictionary<long, List<int>>();
                var ends = new Dictionary<long, int[]>();
                for (int t = 0; t < nt.Count; t++)
                {
                    RegistrarAresta(arestas, ends, nt[t][0], nt[t][1], t);
                    RegistrarAresta(arestas, ends, nt[t][1], nt[t][2], t);
                    RegistrarAresta(arestas, ends, nt[t][2], nt[t][0], t);
                }
                var mexido = new bool[nt.Count];
                bool trocouAlgo = false;
                foreach (var kv in arestas)
                {
                    if (kv.Value.Count != 2) continue;
                    int t0 = kv.Value[0], t1 = kv.Value[1];
                    // Triangles flipped this round are skipped, because the edge map was built
                    // before the flip and no longer matches them.
                    if (mexido[t0] || mexido[t1]) continue;
                    var e = ends[kv.Key];
                    int a = e[0], b = e[1];
                    int c = OutroVertice(nt[t0], a, b), d = OutroVertice(nt[t1], a, b);
                    if (c < 0 || d < 0 || c == d) continue;
                    // Only a strictly convex quadrilateral, where the diagonals cross, may be
                    // flipped.
                    if (!SegsCruzam(Pontos[a], Pontos[b], Pontos[c], Pontos[d])) continue;
                    // orienta a aresta (a,b) de modo que c fique à esquerda
                    int cIn = a, dIn = b;
                    // (cIn, dIn, c) is made counter-clockwise, as DentroCirculo requires.
                    if (Orient(Pontos[a], Pontos[b], Pontos[c]) < 0) { cIn = b; dIn = a; }
                    if (!DentroCirculo(Pontos[cIn], Pontos[dIn], Pontos[c], Pontos[d])) continue;
                    // nova diagonal c–d: os dois triângulos ficam em sentido anti-horário (CCW)
                    int[] n1 = new[] { a, d, c }, n2 = new[] { d, b, c };
                    if (Orient(Pontos[n1[0]], Pontos[n1[1]], Pontos[n1[2]]) < 0)
                        n1 = new[] { n1[0], n1[2], n1[1] };
                    if (Orient(Pontos[n2[0]], Pontos[n2[1]], Pontos[n2[2]]) < 0)
                        n2 = new[] { n2[0], n2[2], n2[1] };
                    // The flipped triangles keep their slots, so the indices in later rounds' edge
                    // maps stay consistent.
                    nt[t0] = n1;
                    nt[t1] = n2;
                    mexido[t0] = mexido[t1] = true;
                    trocouAlgo = true;
                }
                if (!trocouAlgo) break;
            }
        }

        /// <summary>
        /// d dentro do círculo circunscrito de (a,b,c) ⇔ det[[a−d],[b−d],[c−d]] > 0 num
        /// triângulo (a,b,c) anti-horário. Critério em doubles.
        /// </summary>
        private static bool DentroCirculo(double[] a, double[] b, double[] c, double[] d)
        {
            double ax = a[0] - d[0], ay = a[1] - d[1];
            double bx = b[0] - d[0], by = b[1] - d[1];
            double cx = c[0] - d[0], cy = c[1] - d[1];
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by)
                       - (bx * bx + by * by) * (ax * cy - cx * ay)
                       + (cx * cx + cy * cy) * (ax * by - bx * ay);
            // The 1e-9 margin keeps near-cocircular quadrilaterals from flipping back and forth
            // between rounds.
            return det > 1e-9;
        }

        /// <summary>Remove pontos que ficaram sem triângulo e renumera os triângulos.
        /// Retorna quantos pontos saíram.</summary>
        private int CompactarPontos()
        {
            var usado = new int[Pontos.Count];
            // Counting uses every remaining triangle, so a point referenced by any of them
            // survives.
            foreach (var t in Triangulos) { usado[t[0]]++; usado[t[1]]++; usado[t[2]]++; }
            var mapa = new int[Pontos.Count];
            var novoPontos = new List<double[]>(Pontos.Count);
            for (int i = 0; i < Pontos.Count; i++)
            {
                // Kept points are renumbered in their original order. For example, if point 1 of
                // 0..3 is unused, point 2 becomes 1 and point 3 becomes 2.
                if (usado[i] > 0) { mapa[i] = novoPontos.Count; novoPontos.Add(Pontos[i]); }
                else mapa[i] = -1;
            }
            int removidos = Pontos.Count - novoPontos.Count;
            if (removidos == 0) return 0;
            // Index arrays are rewritten in place, so every holder of these arrays sees the new
            // numbering.
            foreach (var t in Triangulos) { t[0] = mapa[t[0]]; t[1] = mapa[t[1]]; t[2] = mapa[t[2]]; }
            Pontos = novoPontos;
            return removidos;
        }

        /// <summary>Converte para o formato usado pelo VelbeLiaCore (array de triângulos {a,b,c}).</summary>
        public List<double[][]> ComoTriangulos()
        {
            var lista = new List<double[][]>(Triangulos.Count);
            foreach (var t in Triangulos)
                lista.Add(new[] { Pontos[t[0]], Pontos[t[1]], Pontos[t[2]] });
            return lista;
        }

        /// <summary>Reconstrói a superfície a partir de triângulos no formato do Core (vértices podem se repetir).</summary>
        public static SuperficieTin DeTriangulos(IList<double[][]> tris)
        {
            var mapa = new Dictionary<long, int>();
            var pts = new List<double[]>();
            int Id(double[] p)
            {
                long kx = (long)Math.Round(p[0] * 1000.0), ky = (long)Math.Round(p[1] * 1000.0);
                long k = kx * 73856093L ^ ky * 19349663L;
                // The same 0.001 tolerance as Construir merges repeated corners into one vertex.
                // Unlike Construir, the first Z is kept.
                if (mapa.TryGetValue(k, out var i) && Math.Abs(pts[i][0] - p[0]) < 0.001 && Math.Abs(pts[i][1] - p[1]) < 0.001)
                    return i;
                int novo = pts.Count;
                mapa[k] = novo;
                pts.Add(new[] { p[0], p[1], p[2] });
                return novo;
            }

            var triangulos = new List<int[]>();
            foreach (var tri in tris)
            {
                int a = Id(tri[0]), b = Id(tri[1]), c = Id(tri[2]);
                // Triangles that collapse after merging (two corners on one vertex) are dropped.
                if (a != b && b != c && a != c) triangulos.Add(new[] { a, b, c });
            }

            double zmin = double.MaxValue, zmax = double.MinValue;
            foreach (var p in pts) { if (p[2] < zmin) zmin = p[2]; if (p[2] > zmax) zmax = p[2]; }
            return new SuperficieTin { Pontos = pts, Triangulos = triangulos, Zmin = zmin, Zmax = zmax };
        }

        /// <summary>
        /// Grade de amostragem uniforme por CÉLULA (XY) escolhendo a MENOR cota em cada
        /// célula — preservar o mínimo ajuda a reconstruir o chão contínuo.
        /// Útil p/ decimar nuvens densas antes da triangulação.
        /// </summary>
        public static List<double[]> GradeMinima(IList<double[]> pts, double cel)
        {
            if (pts == null) return new List<double[]>();
            // A cell size of zero or less disables decimation and returns a copy of the list.
            if (cel <= 0 || pts.Count == 0) return new List<double[]>(pts);
            double minX = double.MaxValue, minY = double.MaxValue;
            foreach (var p in pts) { if (p[0] < minX) minX = p[0]; if (p[1] < minY) minY = p[1]; }
            var cels = new Dictionary<long, double[]>();
            foreach (var p in pts)
            {
                // Cells are measured from the minimum X/Y, so indices are never negative. With cel
                // 2 and x − minX = 5.3, ci is 2.
                long ci = (long)Math.Floor((p[0] - minX) / cel);
                long cj = (long)Math.Floor((p[1] - minY) / cel);
                // cj goes in the high 32 bits and ci in the low 32, so the key is unique while
                // both fit in 32 bits.
                long key = (cj << 32) ^ (ci & 0xFFFFFFFFL);
                // The kept point is the input array itself, the lowest one in its cell.
                if (!cels.TryGetValue(key, out var atual) || p[2] < atual[2])
                    cels[key] = p;
            }
            return new List<double[]>(cels.Values);
        }

        /// <summary>Remove iterativamente os triângulos de borda (com alguma aresta usada por um só
        /// triângulo) cuja maior aresta passa do limiar, até a borda estabilizar. O limiar sobe
        /// para 2,5× a mediana das maiores arestas quando isso for maior, e nunca restam menos de
        /// 20 % dos triângulos.</summary>
        private static List<int[]> LimparBorda(List<double[]> pts, List<int[]> tris, double arestaMax)
        {
            // auto-calibração do limiar pela mediana das maiores arestas
            if (tris.Count > 10)
            {
                var ords = tris.Select(t => MaxArestaXY(pts, t)).OrderBy(x => x).ToList();
                // For an even count this takes the upper of the two middle values.
                var mediana = ords[ords.Count / 2];
                var alvo = mediana * 2.5;
                if (alvo > arestaMax) arestaMax = alvo;
            }
            var atual = new List<int[]>(tris);
            // At least 20 % of the triangles, and never fewer than one, are kept. For example,
            // 1000 triangles keep at least 200.
            int alvo2 = Math.Max(1, (int)(tris.Count * 0.20));
            for (int rodada = 0; rodada < 200 && atual.Count > alvo2; rodada++)
            {
                var uso = new Dictionary<long, int>();
                foreach (var t in atual) { Conta(uso, t[0], t[1]); Conta(uso, t[1], t[2]); Conta(uso, t[2], t[0]); }
                var vistos = new List<int[]>(atual.Count);
                int removidos = 0;
                foreach (var t in atual)
                {
                    // A triangle is a border triangle if any of its edges is used once in the
                    // current set.
                    bool vizinhoVazou = (uso[Chave(t[0], t[1])] == 1) || (uso[Chave(t[1], t[2])] == 1) || (uso[Chave(t[2], t[0])] == 1);
                    // The floor is checked during the pass as well, so a single round cannot cut
                    // below it.
                    if (vizinhoVazou && MaxArestaXY(pts, t) > arestaMax && atual.Count - removidos > alvo2) { removidos++; continue; }
                    vistos.Add(t);
                }
                // Removing a border triangle exposes its neighbours, so rounds repeat until
                // nothing more is trimmed or 200 rounds pass.
                if (removidos == 0) break;
                atual = vistos;
            }
            return atual;
        }

        /// <summary>Chave de 64 bits da aresta não-orientada.</summary>
        private static long Chave(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        private static void Conta(Dictionary<long, int> uso, int a, int b)
        {
            long k = Chave(a, b);
            uso.TryGetValue(k, out int n);
            uso[k] = n + 1;
        }

        private static double MaxArestaXY(List<double[]> pts, int[] t)
        {
            double m = 0;
            for (int i = 0; i < 3; i++)
            {
                var a = pts[t[i]]; var b = pts[t[(i + 1) % 3]];
                double d = Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));
                if (d > m) m = d;
            }
            return m;
        }

        // -----------------------------------------------------------------
        // Triangulação Delaunay 2D (Bowyer-Watson incremental)
        // -----------------------------------------------------------------
        private class Tri
        {
            public int A, B, C;
            public double Cx, Cy, R2;
        }

        private static List<int[]> BowyerWatson(List<double[]> pts)
        {
            int n = pts.Count;

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in pts)
            {
                if (p[0] < minX) minX = p[0]; if (p[0] > maxX) maxX = p[0];
                if (p[1] < minY) minY = p[1]; if (p[1] > maxY) maxY = p[1];
            }

            // coordenadas locais em double (mais os 3 vértices do super-triângulo)
            var LX = new double[n + 3];
            var LY = new double[n + 3];

            // super-triângulo envolvente
            // coordenadas locais adjacentes à origem: as somas de ponto flutuante ficam com
            // erro absoluto muito menor, o que estabiliza a triangulação nos casos patológicos
            for (int i = 0; i < n; i++) { LX[i] = pts[i][0] - minX; LY[i] = pts[i][1] - minY; }
            double dx = maxX - minX, dy = maxY - minY;
            // The margin makes the super-triangle enclose all points with room to spare. For
            // example, dx 100 and dy 50 give dmax 1010.
            double dmax = Math.Max(dx, dy) * 10.0 + 10.0;
            double midx = dx / 2.0, midy = dy / 2.0;

            LX[n] = midx - dmax;     LY[n] = midy - dmax;
            LX[n + 1] = midx;     LY[n + 1] = midy + dmax;
            LX[n + 2] = midx + dmax; LY[n + 2] = midy - dmax;

            var tris = new List<Tri> { Make(n, n + 1, n + 2) };

            Tri Make(int a, int b, int c)
            {
                Circ(LX[a], LY[a], LX[b], LY[b], LX[c], LY[c], out double cx, out double cy, out double r2);
                return new Tri { A = a, B = b, C = c, Cx = cx, Cy = cy, R2 = r2 };
            }

            var ruims = new List<Tri>();
            var cont = new Dictionary<long, int>();
            var pares = new Dictionary<long, int[]>();

            for (int p = 0; p < n; p++)
            {
                double px = LX[p], py = LY[p];

                ruims.Clear();
                foreach (var t in tris)
                {
                    // A degenerate triangle (collinear corners, R2 = -1) never counts as
                    // containing a point.
                    if (t.R2 < 0) continue;
                    double ddx = px - t.Cx, ddy = py - t.Cy;
                    // The tolerance makes points on or just inside a circumcircle count, so their
                    // triangles are also replaced.
                    if (ddx * ddx + ddy * ddy <= t.R2 + 1e-9) ruims.Add(t);
                }

                cont.Clear();
                pares.Clear();
                foreach (var t in ruims)
                {
                    Aresta(cont, pares, t.A, t.B, n);
                    Aresta(cont, pares, t.B, t.C, n);
                    Aresta(cont, pares, t.C, t.A, n);
                }

                // List.Remove matches by reference, so only these exact triangle objects leave the
                // list.
                foreach (var t in ruims) tris.Remove(t);
                foreach (var kv in cont)
                    if (kv.Value == 1)
                    {
                        var par = pares[kv.Key];
                        tris.Add(Make(par[0], par[1], p));
                    }
            }

            var resultado = new List<int[]>();
            // Triangles touching a super-triangle vertex (index ≥ n) are discarded, which can
            // leave the hull with missing triangles.
            foreach (var tri in tris)
                if (tri.A < n && tri.B < n && tri.C < n)
                    resultado.Add(new[] { tri.A, tri.B, tri.C });
            return resultado;
        }

        private static void Aresta(Dictionary<long, int> cont, Dictionary<long, int[]> pares, int a, int b, int n)
        {
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            // hi is at most n+2, below the n+8 multiplier, so each pair maps to a distinct key.
            long k = (long)lo * (n + 8) + hi;
            if (cont.TryGetValue(k, out int c)) cont[k] = c + 1;
            else { cont[k] = 1; pares[k] = new[] { a, b }; }
        }

        private static void Circ(double ax, double ay, double bx, double by, double cx, double cy,
            out double ux, out double uy, out double r2)
        {
            double d = 2.0 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            // Collinear corners have no circumcircle, so R2 = -1 marks the triangle as never
            // "bad".
            if (Math.Abs(d) < 1e-12) { ux = 0; uy = 0; r2 = -1; return; }
            double a2 = ax * ax + ay * ay, b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
            ux = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / d;
            uy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / d;
            r2 = (ax - ux) * (ax - ux) + (ay - uy) * (ay - uy);
        }

        /// <summary>Resumo do recorte de triangulação.</summary>
        public class ResultadoRecorte
        {
            public int TriRemovidos;
            public int TriNovos;
            public int PontosRemovidos;
            public int BuracosFechados;
            public int BuracosAbertos;
        }
    }
}
