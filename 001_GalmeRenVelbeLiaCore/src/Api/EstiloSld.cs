using System;
using System.Collections.Generic;
using System.Linq;

namespace GalmeRen.VelbeLia.Core.Api
{
  // Modelo interpretado de um StyledLayerDescriptor (SLD): símbolo/rótulo por
  // feição com base na tabela de atributos.
  public class EstiloCamada
  {
    public List<RegraSld> Regras { get; } = new List<RegraSld>();

    public int? CorTraco { get; set; }
    public int? CorPreenchimento { get; set; }
    public double LarguraTraco { get; set; }

    public double TamanhoRotulo { get; set; } = 2.5; // <se:Size> do Font
    public int? CorRotulo { get; set; }             // <se:Fill> do Font
    public string CampoRotulo { get; set; }         // PropertyName do Label

    // Há algo aplicável na camada (cor, rótulo ou regras)?
    public bool TemAlgo
    {
      get { return CorTraco.HasValue || CorPreenchimento.HasValue
          || !string.IsNullOrEmpty(CampoRotulo) || Regras.Count > 0; }
    }

    // Alguma regra depende dos atributos da feição (filtro OU <Else/>).
    public bool TemRegrasComFiltro
    {
      // Else rules also count because whether they apply depends on the other rules' filters for
      // each feature.
      get { return Regras.Any(r => r.Filtro != null || r.Senao); }
    }

    // Interpretação para UMA feição: regras casadas pelo filtro; se nenhuma casa,
    // as <Else/>. De cada regra vale o último símbolo do tipo pedido (ou o último
    // da regra); prevalece o da última regra casada.
    public SimboloSld SimboloPara(IDictionary<string, object> atributos, string tipo)
    {
      SimboloSld resultado = null;
      // Every matched rule overwrites the result, so the last matched rule with any symbol wins.
      foreach (RegraSld regra in Casam(atributos))
      {
        SimboloSld s = regra.Simbolos.LastOrDefault(x => x.Tipo == tipo)
                       ?? regra.Simbolos.LastOrDefault();
        // A rule whose symbol list is empty leaves the previous rule's result in place.
        if (s != null) resultado = Juntar(regra.Simbolos, s);
      }
      return resultado;
    }

    // Rótulo da feição: o da primeira regra casada que o tiver.
    public RotuloSld RotuloPara(IDictionary<string, object> atributos)
    {
      // Unlike the symbol, the label comes from the first matching rule and not the last.
      return Casam(atributos).Select(r => r.Rotulo).FirstOrDefault(x => x != null);
    }

    private IEnumerable<RegraSld> Casam(IDictionary<string, object> a)
    {
      // A rule without a filter and not marked Else always matches, which also means the Else
      // rules are never used while such a rule exists.
      var comFiltro = Regras.Where(r => !r.Senao && (r.Filtro == null || r.Filtro(a))).ToList();
      // Else rules apply only when no other rule matched; with no rules at all the result is
      // empty, so symbol and label are null.
      return comFiltro.Count > 0 ? comFiltro : Regras.Where(r => r.Senao).ToList();
    }

    // Símbolo sem preenchimento herda o preenchimento de outro símbolo da regra.
    private static SimboloSld Juntar(List<SimboloSld> todos, SimboloSld s)
    {
      // A symbol that has its own fill is returned unchanged, and without a filled sibling the
      // original instance is kept too.
      if (s.CorPreenchimento.HasValue) return s;
      var comFill = todos.FirstOrDefault(x => x.CorPreenchimento.HasValue);
      // A new instance is built so the rule's own symbol is never modified.
      return comFill == null ? s : new SimboloSld
      {
        Tipo = s.Tipo,
        CorTraco = s.CorTraco,
        LarguraTraco = s.LarguraTraco,
        Tracejado = s.Tracejado,
        CorPreenchimento = comFill.CorPreenchimento,
        OpacidadePreenchimento = comFill.OpacidadePreenchimento
      };
    }
  }

  // Uma <se:Rule> do SLD: nome, filtro de atributo (ou <se:ElseFilter/>),
  // rótulo e símbolos.
  public class RegraSld
  {
    public string Nome { get; set; }
    public Func<IDictionary<string, object>, bool> Filtro { get; set; }
    public bool Senao { get; set; }
    public RotuloSld Rotulo { get; set; }
    public List<SimboloSld> Simbolos { get; } = new List<SimboloSld>();
  }

  public class SimboloSld
  {
    public string Tipo { get; set; }            // Point, Line ou Polygon
    public int? CorTraco { get; set; }
    public int? CorPreenchimento { get; set; }
    public double OpacidadePreenchimento { get; set; } = 1.0;
    public double LarguraTraco { get; set; }    // largura do traço
    public double[] Tracejado { get; set; }     // padrão de tracejado do traço

    // Cor no cadastro: no polígono, o preenchimento quando ele é (quase) opaco ou
    // não há traço, senão o traço; no ponto, o preenchimento (ou o traço); nas
    // linhas, o traço (ou o preenchimento).
    public int? CorCad
    {
      get
      {
        // A fill at least half opaque counts as visible; a translucent fill gives way to the
        // stroke unless there is no stroke.
        if (Tipo == "Polygon" && CorPreenchimento.HasValue &&
            (OpacidadePreenchimento >= 0.5 || !CorTraco.HasValue)) return CorPreenchimento;
        if (Tipo == "Polygon")  return CorTraco;
        if (Tipo == "Point")    return CorPreenchimento ?? CorTraco;
        return CorTraco ?? CorPreenchimento;
      }
    }
  }

  // <se:TextSymbolizer> de uma feição: texto montado por partes (literais ou
  // campos), posicionamento e rotação como expressão de campo.
  public class RotuloSld
  {
    public List<Func<IDictionary<string, object>, object>> Partes { get; } =
        new List<Func<IDictionary<string, object>, object>>();

    public bool AoLongoDaLinha { get; set; }    // rótulo acompanha a linha
    public double Tamanho { get; set; }         // <se:Size> da <se:Font>
    public int? Cor { get; set; }               // <se:Fill> da <se:Font>
    public Func<IDictionary<string, object>, object> Rotacao { get; set; }

    public string Campo { get; set; } // nome do campo a trocar no rótulo; null = texto estático/composto

    public string Texto(IDictionary<string, object> a)
    {
      var texto = new System.Text.StringBuilder();
      foreach (var p in Partes)
      {
        object v = p(a);
        // Parts that evaluate to null are skipped, so a missing field contributes nothing to the
        // text.
        if (v != null) texto.Append(SldFiltro.ComoTexto(v));
      }
      // Trimming removes spaces left at the ends when a neighbouring field was empty.
      return texto.ToString().Trim();
    }

    // Rotação em graus com o sentido invertido, para o CAD; null = sem rotação
    // ou valor não numérico.
    public double? RotacaoCadGraus(IDictionary<string, object> a)
    {
      if (Rotacao == null) return null;
      double? r = SldFiltro.ComoNumero(Rotacao(a));
      // The sign is negated because the CAD's rotation direction is opposite to the style's.
      return r.HasValue ? -r.Value : null;
    }
  }
}
