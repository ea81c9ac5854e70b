/*
 * Cronometro adds up elapsed milliseconds per named step under one lock, keeping the order in
 * which steps first appear, a call count and an optional note for each. De times a delegate and
 * records it even when the delegate throws, and Resumo reports each step against wall-clock time
 * since Zerar or type load. The Vegetacao namespace holds plain data carriers for species records,
 * municipalities, filters and warning results, with a few derived properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace GalmeRen.VelbeLia.Core
{
    // ─── cronômetro interno (medir onde o tempo vai numa importação) ───
    public static class Cronometro
    {
        /// <summary>
        /// Guards the three dictionaries, the order list and every swap of _total, so Add, Zerar
        /// and Resumo can run from different threads.
        /// </summary>
        static readonly object _lk = new object();
        static readonly Dictionary<string, double> _ms = new Dictionary<string, double>();
        static readonly Dictionary<string, int> _n = new Dictionary<string, int>();
        /// <summary>
        /// Resumo prints steps in this first-seen order rather than relying on dictionary
        /// enumeration order.
        /// </summary>
        static readonly List<string> _ordem = new List<string>();
        static readonly Dictionary<string, string> _nota = new Dictionary<string, string>();
        /// <summary>
        /// Starts when the type initializes and is restarted only by Zerar, so percentages are
        /// relative to the last reset.
        /// </summary>
        static System.Diagnostics.Stopwatch _total = System.Diagnostics.Stopwatch.StartNew();

        public static void Zerar()
        {
            lock (_lk) { _ms.Clear(); _n.Clear(); _ordem.Clear(); _nota.Clear();
                         _total = System.Diagnostics.Stopwatch.StartNew(); }
        }

        /// <summary>Disparado a cada Add, com a etapa e os milissegundos somados.</summary>
        public static event Action<string, double> AoAdicionar;

        public static void Add(string etapa, double ms, string nota = null)
        {
            lock (_lk)
            {
                // The first call for a step seeds its sum and count at zero and fixes its position
                // in the report.
                if (!_ms.ContainsKey(etapa)) { _ms[etapa] = 0; _n[etapa] = 0; _ordem.Add(etapa); }
                _ms[etapa] += ms; _n[etapa]++;
                // A later non-null note replaces an earlier one; a null note keeps the existing
                // one.
                if (nota != null) _nota[etapa] = nota;
            }
            // fora do lock: quem assina jamais trava nem derruba a medição
            try { var h = AoAdicionar; if (h != null) h(etapa, ms); } catch { }
        }

        public static T De<T>(string etapa, Func<T> f)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The finally block records the time on both return and exception, and the exception
            // still propagates to the caller.
            try { return f(); }
            finally { Add(etapa, sw.Elapsed.TotalMilliseconds); }
        }
        public static void De(string etapa, Action f)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { f(); }
            finally { Add(etapa, sw.Elapsed.TotalMilliseconds); }
        }

        public static string Resumo()
        {
            lock (_lk)
            {
                // Nested or overlapping measured steps are each added in full, so soma can exceed
                // tot.
                double tot = _total.Elapsed.TotalMilliseconds, soma = 0;
                foreach (var v in _ms.Values) soma += v;
                var sb = new System.Text.StringBuilder();
                sb.Append("\n⏱ ─── TEMPO POR ETAPA (importação do Modelo 3D) ───");
                foreach (var e in _ordem)
                    sb.AppendFormat("\n  {0,7:F1} s  {1,3:F0}%  {2}{3}{4}",
                                    _ms[e] / 1000.0, tot > 0 ? 100 * _ms[e] / tot : 0, e,
                                    _n[e] > 1 ? "  (×" + _n[e] + ")" : "",
                                    _nota.ContainsKey(e) ? "  — " + _nota[e] : "");
                sb.AppendFormat("\n  {0,7:F1} s  total (relógio) · {1:F1} s nas etapas medidas · resto = sem medição/ZWCAD ocioso",
                                tot / 1000.0, soma / 1000.0);
                sb.Append("\n⏱ ──────────────────────────────────────────────");
                return sb.ToString();
            }
        }
    }
}

namespace GalmeRen.VelbeLia.Core.Vegetacao
{
    public sealed class MunicipioRs
    {
        public string Slug, Codigo, Nome;
        public Dictionary<string, double> Regioes = new Dictionary<string, double>();
        public override string ToString() { return Nome; }
    }

    public sealed class FichaRs
    {
        public JObject J;     // JSON original
        public string Slug, NomeComum, NomeCientifico, Familia, Tipo, Origem, Folhagem, Geada, Modelo, Busca;
        public double? AlturaMin, AlturaMax, CopaMin, CopaMax, AltitudeMin, AltitudeMax;
        public bool Comestivel, Fauna, Ameacada;
        public string[] Sinonimos = new string[0], NomesComuns = new string[0], Alertas = new string[0], Usos = new string[0], Regioes = new string[0],
                        CoresFlor = new string[0];
        public int[] MesesFlor = new int[0];
        /// <summary>
        /// Keeps the first two space-separated words, so "Araucaria angustifolia Kuntze" gives
        /// "Araucaria angustifolia"; a null name gives an empty string.
        /// </summary>
        public string Binomial { get { return string.Join(" ", (NomeCientifico ?? "").Split(' ').Take(2)); } }
        /// <summary>Média do intervalo; com só um extremo conhecido, esse extremo.</summary>
        public double? AlturaMedia { get { return Meio(AlturaMin, AlturaMax); } }
        public double? CopaMedia { get { return Meio(CopaMin, CopaMax); } }
        /// <summary>
        /// Both null gives null; for 3 and 8 the result is 5.5, rounded to one decimal with
        /// Math.Round's default banker's rounding.
        /// </summary>
        static double? Meio(double? a, double? b)
        {
            if (!a.HasValue) return b;
            if (!b.HasValue) return a;
            return Math.Round((a.Value + b.Value) / 2.0, 1);
        }
        public string IdArvore { get { return "rs__" + Slug; } }
        /// <summary>
        /// Only the exact value "exotica" maps to "exótica"; anything else, including null, yields
        /// "nativa".
        /// </summary>
        public string OrigemPlugin { get { return Origem == "exotica" ? "exótica" : "nativa"; } }
        public override string ToString() { return NomeComum + " (" + Binomial + ")"; }
    }

    public sealed class ModeloRs
    {
        public JObject Especie;
        public bool Substituto, Provisorio;
    }

    public sealed class FiltroRs
    {
        public int Mes;
        public bool Frutifera, Fauna, Geada, Ameacada;
        public string Busca = "", Tipo = "", Porte = "", Cor = "", Folhagem = "";
        public bool Indicadas = true;
        public List<string> Usos = new List<string>();
    }

    public sealed class AvisoRs
    {
        public string Codigo, Texto;
    }

    public sealed class ResultadoAvisosRs
    {
        public List<AvisoRs> Avisos = new List<AvisoRs>();
        public double? Aderencia;
        public bool? Indicada;
        public bool ForaRegiao;
        /// <summary>
        /// Joins warning texts with single spaces; no warnings gives an empty string.
        /// </summary>
        public string Texto { get { return string.Join(" ", Avisos.Select(a => a.Texto)); } }
    }

}
