using System;
using System.Collections.Generic;
using System.Linq;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Malha
{
    /// <summary>
    /// Parte a área em blocos de 100 m com alinhamento fixo. Em cada bloco reaproveita
    /// os arquivos do cache alinhados ao passo de 10 m (maiores primeiro); o que sobra
    /// vira consulta nova. Os blocos saem ordenados do centro para fora.
    /// </summary>
    public static class PlanoBlocos
    {
        public const double Celula = 100.0;
        public const double Passo = 10.0;

        private static Bbox B(double x0, double y0, double x1, double y1)
        {
            return new Bbox { MinX = x0, MinY = y0, MaxX = x1, MaxY = y1 };
        }

        /// <summary>
        /// A box thinner than 1e-6 m on either side counts as empty. Inverted boxes from Inter also
        /// count as empty.
        /// </summary>
        private static bool Vazio(Bbox b) => b.MaxX - b.MinX < 1e-6 || b.MaxY - b.MinY < 1e-6;

        private static Bbox Inter(Bbox a, Bbox b) => B(
            Math.Max(a.MinX, b.MinX), Math.Max(a.MinY, b.MinY),
            Math.Min(a.MaxX, b.MaxX), Math.Min(a.MaxY, b.MaxY));

        /// <summary>Está em passo de 10 m?</summary>
        private static bool Alinhado(double v) => Math.Abs(v / Passo - Math.Round(v / Passo)) < 1e-6;

        /// <summary>Resto da caixa fora da tampa, em até quatro retângulos (borda superior,
        /// inferior, esquerda, direita).</summary>
        private static IEnumerable<Bbox> Menos(Bbox r, Bbox c)
        {
            Bbox i = Inter(r, c);
            if (Vazio(i)) { yield return r; yield break; }
            // The top and bottom strips span the full width. The side strips span only the overlap
            // height, so the pieces never overlap.
            if (i.MaxY < r.MaxY) yield return B(r.MinX, i.MaxY, r.MaxX, r.MaxY);
            if (i.MinY > r.MinY) yield return B(r.MinX, r.MinY, r.MaxX, i.MinY);
            if (i.MinX > r.MinX) yield return B(r.MinX, i.MinY, i.MinX, i.MaxY);
            if (i.MaxX < r.MaxX) yield return B(i.MaxX, i.MinY, r.MaxX, i.MaxY);
        }

        public static List<Bloco> Planejar(Bbox aoi, IEnumerable<(string arquivo, Bbox caixa)> cache)
        {
            // Only cache boxes with all four edges on the 10 m step are used. The largest go
            // first, so fewer files cover each block.
            var disponiveis = (cache ?? Enumerable.Empty<(string arquivo, Bbox caixa)>())
                .Where(c => c.caixa != null && Alinhado(c.caixa.MinX) && Alinhado(c.caixa.MinY)
                    && Alinhado(c.caixa.MaxX) && Alinhado(c.caixa.MaxY))
                .OrderByDescending(c => (c.caixa.MaxX - c.caixa.MinX) * (c.caixa.MaxY - c.caixa.MinY))
                .ToList();

            var plano = new List<Bloco>();
            // Cell indices cover every 100 m cell the area touches. For example, MinX 150 and MaxX
            // 320 give cells 1 to 3.
            int x0 = (int)Math.Floor(aoi.MinX / Celula), x1 = (int)Math.Ceiling(aoi.MaxX / Celula) - 1;
            int y0 = (int)Math.Floor(aoi.MinY / Celula), y1 = (int)Math.Ceiling(aoi.MaxY / Celula) - 1;

            for (int i = x0; i <= x1; i++)
                for (int j = y0; j <= y1; j++)
                {
                    Bbox cel = B(i * Celula, j * Celula, (i + 1) * Celula, (j + 1) * Celula);
                    Bbox janela = Inter(cel, aoi);
                    if (Vazio(janela)) continue;
                    // alinha para o passo de 10 m: a consulta nova não pode nascer fora do passo
                    janela = B(Math.Max(cel.MinX, Math.Floor(janela.MinX / Passo) * Passo),
                               Math.Max(cel.MinY, Math.Floor(janela.MinY / Passo) * Passo),
                               Math.Min(cel.MaxX, Math.Ceiling(janela.MaxX / Passo) * Passo),
                               Math.Min(cel.MaxY, Math.Ceiling(janela.MaxY / Passo) * Passo));

                    var bloco = new Bloco { I = i, J = j, Celula = cel };
                    var falta = new List<Bbox> { janela };

                    // Escolha gulosa pela maior caixa do cache primeiro.
                    foreach (var sub in disponiveis)
                    {
                        var proximo = new List<Bbox>();
                        foreach (var retangulo in falta)
                        {
                            Bbox parte = Inter(retangulo, sub.caixa);
                            if (!Vazio(parte))
                                bloco.Partes.Add(new Parte { Recorte = parte, Arquivo = sub.arquivo });
                            // Whatever is still uncovered by this cache box carries on to the next
                            // one. Covered slices become parts that read from the file.
                            proximo.AddRange(Menos(retangulo, sub.caixa).Where(f => !Vazio(f)));
                        }
                        falta = proximo;
                        if (falta.Count == 0) break;
                    }
                    // Leftover rectangles have no file and become new queries, which makes
                    // Bloco.Novo true.
                    foreach (var f in falta) bloco.Partes.Add(new Parte { Recorte = f });
                    plano.Add(bloco);
                }

            // ordem de download: do centro para fora
            double cx = (aoi.MinX + aoi.MaxX) / 2.0, cy = (aoi.MinY + aoi.MaxY) / 2.0;
            // Ordered by squared distance from the cell centre to the area centre. Equal distances
            // keep grid order because OrderBy is stable.
            return plano.OrderBy(b => Math.Pow((b.Celula.MinX + b.Celula.MaxX) / 2.0 - cx, 2)
                                    + Math.Pow((b.Celula.MinY + b.Celula.MaxY) / 2.0 - cy, 2)).ToList();
        }

        public class Bloco
        {
            public int I, J;
            public Bbox Celula;                       // grade fixa, 100 m
            public readonly List<Parte> Partes = new List<Parte>();
            /// <summary>
            /// True when at least one part must be fetched rather than read from cache.
            /// </summary>
            public bool Novo => Partes.Any(p => p.Arquivo == null);
        }

        /// <summary>Um pedaço do bloco: a fatia e de onde sai. Sem <c>Arquivo</c>, é consulta nova.</summary>
        public class Parte
        {
            public Bbox Recorte;
            public string Arquivo;
        }
    }
}
