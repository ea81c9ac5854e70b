using System;
using System.Collections.Generic;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>Curvas de nivel da matriz topografica: interseccao dos planos z nos
/// triangulos do TIN (marching triangles). Calculo puro, sem dependencia de CAD.
/// Niveis multiplos do intervalo maior viram curvas mestras.</summary>
public static class SuperficieContornos
{
    /// <summary>Uma curva de nivel: cota e vertices (X, Y, Z).</summary>
    public class Curva
    {
        public double Nivel;
        public List<double[]> Pontos = null!;
    }

    /// <summary>Curvas geradas, separadas em menores e maiores (mestras).</summary>
    public class Resultado
    {
        public List<Curva> Menores = new();
        public List<Curva> Maiores = new();
    }

    public static Resultado Gerar(IList<double[][]> tris, double intMenor, double intMaior)
    {
        var z0 = double.MaxValue;
        var z1 = double.MinValue;
        foreach (var tri in tris)
        {
            for (int i = 0; i < 3; i++)
            {
                var z = tri[i][2];
                if (z < z0) z0 = z;
                if (z > z1) z1 = z;
            }
        }

        // A flat or empty surface has no levels to cut, so the result is empty.
        if (z1 <= z0) return new Resultado();

        // intervalos padrao: menor 20cm, maior 1,00 => curva mestra a cada 5 menores
        if (intMenor <= 0.0) intMenor = 0.20;
        if (intMaior <= 0.0) intMaior = 1.00;
        var res = new Resultado();

        // The first level is the smallest multiple of the interval at or above the lowest z, e.g.
        // z0=12.3, interval 1 gives 13.
        for (var z = Math.Ceiling(z0 / intMaior) * intMaior; z <= z1; z += intMaior)
        {
            foreach (var c in Curvas(tris, z)) res.Maiores.Add(c);
        }

        for (var z = Math.Ceiling(z0 / intMenor) * intMenor; z <= z1; z += intMenor)
        {
            // niveis que caem exatamente nos niveis maiores sao mestras, nao menores
            var q = z / intMaior;
            // The 1e-6 tolerance allows for summing error, e.g. after five steps of 0.20, z is
            // 1.0000000000000002.
            if (Math.Abs(q - Math.Round(q)) < 1e-6) continue;
            foreach (var c in Curvas(tris, z)) res.Menores.Add(c);
        }

        return res;
    }

    static List<Curva> Curvas(IList<double[][]> tris, double lv)
    {
        var seg = new List<double[][]>();

        foreach (var tri in tris)
        {
            var pts = new List<double[]>();

            for (int i = 0; i < 3; i++)
            {
                var a = tri[i];
                var b = tri[(i + 1) % 3];
                var za = a[2];
                var zb = b[2];

                // A vertex lying exactly on the level is counted as above it, so a triangle with
                // one vertex on the level and the other two on opposite sides still gives two
                // points and adds a segment.
                if ((za >= lv) != (zb >= lv))
                {
                    // Linear interpolation along the edge, e.g. za=10, zb=12, lv=11 gives t=0.5,
                    // the midpoint.
                    var t = (lv - za) / (zb - za);
                    pts.Add(new double[] { a[0] + t * (b[0] - a[0]), a[1] + t * (b[1] - a[1]) });
                }
            }

            // A cut triangle crosses exactly two edges; the segment is kept in XY and the level z
            // is added later.
            if (pts.Count == 2) seg.Add(new[] { pts[0], pts[1] });
        }

        var curvasNaoOrdenadas = Unir(seg);
        var res = new List<Curva>();

        foreach (var c in curvasNaoOrdenadas)
        {
            var pontos = new List<double[]>(c.Count);
            foreach (var p in c) pontos.Add(new double[] { p[0], p[1], lv });
            if (pontos.Count >= 2) res.Add(new Curva { Nivel = lv, Pontos = pontos });
        }

        return res;
    }

    static List<List<double[]>> Unir(List<double[][]> segs)
    {
        long Ekey(int a, int b)
        {
            var x = Math.Min(a, b);
            var y = Math.Max(a, b);
            // This key is the same whichever order the ends come in, so an edge counts as used
            // from both sides.
            return (long)x * 2000003L + y;
        }

        var idDe = new Dictionary<long, int>();
        var pts = new List<double[]>();
        var adj = new Dictionary<int, List<int>>();

        int Id(double[] p)
        {
            // quantiza em 2 mm: pontos coincidentes recebem o mesmo indice
            var qx = (long)Math.Round(p[0] / 0.002);
            var qy = (long)Math.Round(p[1] / 0.002);
            // The hash keeps only the grid cell, so different cells can share a key; the distance
            // check below then makes a new index and overwrites the entry.
            var hk = qx * 92821L ^ qy * 68917L;
            int j;
            if (idDe.TryGetValue(hk, out j)
                && Math.Abs(pts[j][0] - p[0]) < 0.004
                && Math.Abs(pts[j][1] - p[1]) < 0.004) return j;
            j = pts.Count; idDe[hk] = j; pts.Add(p); return j;
        }

        void Lig(int a, int b)
        {
            if (!adj.TryGetValue(a, out var la)) adj[a] = la = new();
            if (!adj.TryGetValue(b, out var lb)) adj[b] = lb = new();
            la.Add(b); lb.Add(a);
        }

        var usada = new HashSet<long>();

        foreach (var s in segs)
        {
            int a = Id(s[0]);
            int b = Id(s[1]);
            // A segment shorter than the 2 mm grid merges into a single point and is dropped.
            if (a == b) continue;
            Lig(a, b);
        }

        List<double[]> Caminhar(int start)
        {
            var curva = new List<double[]> { pts[start] };
            int cur = start;
            while (true)
            {
                int nxt = -1;
                foreach (var v in adj[cur])
                {
                    if (!usada.Contains(Ekey(cur, v))) { nxt = v; break; }
                }

                if (nxt < 0) break;
                usada.Add(Ekey(cur, nxt));
                curva.Add(pts[nxt]);
                cur = nxt;
                if (cur == start) break;
            }

            return curva;
        }

        var curvas = new List<List<double[]>>();

        // Walks start at degree-1 ends first so open curves come out whole instead of broken at a
        // point in the middle.
        foreach (var kv in adj)
        {
            if (kv.Value.Count != 1) continue;
            bool hasU = false;
            foreach (var v in kv.Value) if (!usada.Contains(Ekey(kv.Key, v))) hasU = true;
            if (!hasU) continue;
            curvas.Add(Caminhar(kv.Key));
        }

        // What is still unused after that is closed loops; each walk stops when it returns to its
        // start.
        foreach (var kv in adj)
        {
            bool hasU = false;
            foreach (var v in kv.Value) if (!usada.Contains(Ekey(kv.Key, v))) hasU = true;
            if (!hasU) continue;
            curvas.Add(Caminhar(kv.Key));
        }

        return curvas;
    }
}
