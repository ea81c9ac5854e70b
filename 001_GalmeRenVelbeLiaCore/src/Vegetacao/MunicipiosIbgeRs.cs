using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Vegetacao;

namespace GalmeRen.VelbeLia.Core.Vegetacao
{
    /// <summary>
    /// Finds the municipality that contains a point and lists every municipality, from a gzipped
    /// JSON resource embedded in the assembly. The list is loaded once and kept for the life of the
    /// process.
    /// </summary>
    public static class MunicipiosIbgeRs
    {
        private static readonly object _trava = new object();
        private static List<Mun> _lista;

        private sealed class Mun
        {
            public MunicipioIbge M;
            public double X0, Y0, X1, Y1;
            public List<double[][]> Aneis;
        }

        private static List<Mun> Lista()
        {
            // The lock makes concurrent first calls parse the resource only once. Later calls
            // return the same list instance.
            lock (_trava)
            {
                if (_lista != null) return _lista;
                var lista = new List<Mun>();
                try
                {
                    var asm = typeof(MunicipiosIbgeRs).Assembly;
                    string nome = asm.GetManifestResourceNames()
                        .FirstOrDefault(n => n.EndsWith("ibge_municipios_rs.json.gz",
                            StringComparison.OrdinalIgnoreCase));
                    if (nome != null)
                    {
                        using (var st = asm.GetManifestResourceStream(nome))
                        using (var gz = new GZipStream(st, CompressionMode.Decompress))
                        using (var sr = new StreamReader(gz, Encoding.UTF8))
                        {
                            var root = JObject.Parse(sr.ReadToEnd());
                            var mun = (JObject)root["municipios"] ?? new JObject();
                            foreach (var p in mun.Properties())
                            {
                                var o = (JObject)p.Value;
                                var bb = (JArray)o["bbox"];
                                // An entry whose bbox does not have exactly four numbers is
                                // dropped, so it never appears in lookups or in the full list.
                                if (bb == null || bb.Count != 4) continue;
                                var aneis = new List<double[][]>();
                                foreach (JArray anel in (JArray)o["aneis"] ?? new JArray())
                                    aneis.Add(anel.Select(pt => new[]
                                    { (double)pt[0], (double)pt[1] }).ToArray());
                                lista.Add(new Mun
                                {
                                    M = new MunicipioIbge
                                    {
                                        Codigo = p.Name,
                                        Slug = (string)o["slug"],
                                        Nome = (string)o["nome"],
                                    },
                                    X0 = (double)bb[0], Y0 = (double)bb[1],
                                    X1 = (double)bb[2], Y1 = (double)bb[3],
                                    Aneis = aneis,
                                });
                            }
                        }
                    }
                }
                catch { }
                _lista = lista;
                return lista;
            }
        }

        /// <summary>
        /// Even-odd ray casting over all rings together. A hole ring flips the result back, so a
        /// point inside a hole counts as outside.
        /// </summary>
        private static bool Dentro(double lon, double lat, List<double[][]> aneis)
        {
            bool dentro = false;
            foreach (var anel in aneis)
            {
                // j starts at the last vertex, so the edge from the last point back to the first
                // closes the ring without a repeated point.
                int j = anel.Length - 1;
                for (int i = 0; i < anel.Length; i++)
                {
                    double xi = anel[i][0], yi = anel[i][1];
                    double xj = anel[j][0], yj = anel[j][1];
                    // The half-open test (yi > lat) != (yj > lat) skips horizontal edges, so the
                    // division never has yj == yi.
                    if (((yi > lat) != (yj > lat)) &&
                        (lon < (xj - xi) * (lat - yi) / (yj - yi) + xi))
                        dentro = !dentro;
                    j = i;
                }
            }
            return dentro;
        }

        /// <summary>
        /// Returns the first municipality whose ring test passes, in file order, or null when none
        /// contains the point. The bbox check is a cheap filter before the ring test.
        /// </summary>
        public static MunicipioIbge NoPonto(double lon, double lat)
        {
            foreach (var m in Lista())
            {
                if (lon < m.X0 || lon > m.X1 || lat < m.Y0 || lat > m.Y1) continue;
                if (Dentro(lon, lat, m.Aneis)) return m.M;
            }
            return null;
        }

        public static List<MunicipioIbge> Todos()
        {
            return Lista().Select(m => m.M)
                .OrderBy(m => m.Nome, StringComparer.CurrentCulture).ToList();
        }
    }
}
