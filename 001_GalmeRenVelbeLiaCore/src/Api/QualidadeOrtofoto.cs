using System;
using System.Collections.Generic;
using System.Linq;

namespace GalmeRen.VelbeLia.Core.Api
{
  // Uma combinação de resolução (qualidade) no formato exibido no QGIS.
  public class QualidadeOrtofoto
  {
    public string Rotulo;       // "Máxima — 44 cm/px" / "Alta — 89 cm/px"
    public double ResDownload;  // resolução efetivamente baixada (m/pixel mín.)
    public double ResSaida;     // resolução do raster gerado (m/pixel máx.)

    public override string ToString()
    {
      return Rotulo;
    }

    // "0,80" / "1,02" em centímetros, a partir de uma resolução em metros.
    private static string Cm(double m)
    {
      double c = m * 100;
      return (c < 10 ? c.ToString("0.0") : c.ToString("0")).Replace('.', ',');
    }

    // Opções oferecidas para uma camada do tipo Imagem: "Máxima (nativa)" quando
    // a fonte é mais fina que a característica, Alta = característica,
    // Média ≈ característ.×4, Leve ≈ característ.×10.
    // niveis: as resoluções efetivas que a fonte oferece;
    // nativa: a resolução nativa da fonte, quando conhecida.
    public const double LimiteMpx = 700; // teto de megapixels por requisição

    public static List<QualidadeOrtofoto> Montar(IList<double> niveis, double nativa)
    {
      var res = (niveis ?? new double[0]).Where(r => r > 0).OrderBy(r => r).ToList();
      if (res.Count == 0)
        res = new List<double> { 0.02, 0.04, 0.08, 0.16, 0.32, 0.64 };

      bool temNativa = nativa > 0;
      // Without a native resolution, the characteristic is the first level of at least about 3 cm,
      // or 0 when every level is finer, which then makes every alh target fall back to the first
      // level.
      double N = temNativa ? nativa : res.FirstOrDefault(r => r >= 0.02997); // característica do nível
      Func<double, double> alh = alvo => { // primeiro nível ≥ alvo (o último se não houver)
        // The 0.999 factor lets a level equal to the target despite rounding still match, e.g.
        // 0.08 for a target of 0.0800001.
        double r = res.FirstOrDefault(x => x >= alvo * 0.999);
        return r > 0 ? r : res.Last();
      };

      // The coarsest level within 10% of the characteristic; if none qualifies, the finest level
      // is used.
      double preco = res.Where(r => r <= N * 1.1).DefaultIfEmpty(res.First()).Max();
      double nat = Math.Max(N, preco); // detalhe máximo acessível

      double altaAlvo = alh(N); // "Alta" = característica em m/pixel

      var lista = new List<QualidadeOrtofoto>();
      // A "Máxima (nativa)" entry is added only when a native resolution is given and a strictly
      // finer level exists below the "Alta" target.
      if (temNativa && preco < altaAlvo * 0.999)
      {
        // fonte mais fina que o formato (raro): “Máxima (nativa)”
        lista.Add(new QualidadeOrtofoto { ResDownload = preco, ResSaida = nat,
          Rotulo = "Máxima (nativa) — " + Cm(nat) + " cm/px" });
      }
      // When no native entry precedes it, this level is labelled "Máxima" rather than "Alta".
      lista.Add(new QualidadeOrtofoto { ResDownload = altaAlvo, ResSaida = altaAlvo,
        Rotulo = (lista.Count == 0 ? "Máxima" : "Alta") + " — " + Cm(altaAlvo) + " cm/px" });

      foreach (var nf in new[] { Tuple.Create(4d, "Média"), Tuple.Create(10d, "Leve") })
      {
        double r = alh(N * nf.Item1);
        // Levels within 1% of one already listed are skipped, so coarse sources with few levels
        // can yield only one or two options.
        if (lista.All(o => Math.Abs(o.ResDownload - r) > r * 0.01)) // evita duplicatas
          lista.Add(new QualidadeOrtofoto { ResDownload = r, ResSaida = r,
            Rotulo = nf.Item2 + " — " + Cm(r) + " cm/px" });
      }

      return lista;
    }

    // Estimativas a partir de uma área de interesse.
    public double MpxTrabalho(Models.Bbox bb)
    {
      double l = bb.MaxX - bb.MinX, a = bb.MaxY - bb.MinY;
      // Work area in megapixels at the download resolution, e.g. a 1000 m by 500 m box at 0.5 m/px
      // gives 2000×1000 px, or 2 Mpx.
      return (l / ResDownload) * (a / ResDownload) / 1e6;
    }

    public (long w, long h) Pixels(Models.Bbox bb)
    {
      return ((long)Math.Round((bb.MaxX - bb.MinX) / ResSaida),
              (long)Math.Round((bb.MaxY - bb.MinY) / ResSaida));
    }

    public double MbImagem(Models.Bbox bb, double bytesPorPixel = 0.75)
    {
      var p = Pixels(bb);
      // Pixel count at the output resolution times bytes per pixel, in MiB; the product is taken
      // in double so large areas do not overflow long.
      return (double)p.w * p.h * bytesPorPixel / (1024.0 * 1024.0);
    }
  }
}
