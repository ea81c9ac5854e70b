/*
 * Provides helper routines and small types for the plugin's commands in ZWCAD. One self-test draws
 * a 12 m square, sends it to the portal as a new feature, checks the stored record over WFS and
 * the entity in the drawing, then deletes it from the portal. Other helpers summarize model-space
 * layers, take screenshots, format coordinates and carry a planting session, passed by ref as
 * `SessaoPlantio`, through choosing the block file and placing plants. `Insercao3d` inserts 3D
 * mesh pieces under a time budget and keeps a cursor between calls, so `Lote` is called repeatedly
 * until it returns true. For the tests, `TbContexto` queues async continuations onto the window
 * thread and `TbVigiaForms` logs each form that appears and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ZwA = Autodesk.AutoCAD.ApplicationServices;

namespace GalmeRen.VelbeLia.ZWCAD
{
  public partial class Comandos
  {
    async Task TesteVetorInserir(DatasetGeoNode ds, GeorefTransform georef, string temaClasse, double[] det, string tela)
    {
      // A value like "A|B" gives tema "A" and classe "B"; with no bar there is a single part and
      // classe goes in as null.
      var partes = temaClasse.Split('|');
      var camada = GeoJsonFactory.CamadaDaFeicao(new Feature
      {
        Camada = ds.Alternate,
        Atributos = new Dictionary<string, object> { ["tema"] = partes[0], ["classe"] = partes.Length > 1 ? partes[1] : null }
      });
      var ext = PluginApp.Capabilities.Extensao(ds.Alternate, georef.Epsg);
      // With no `det`, the square is centred on the layer's extent: MinX 100 and MaxX 300 give cx
      // 200.
      var cx = det != null ? det[0] : (ext.MinX + ext.MaxX) / 2;
      var cy = det != null ? det[1] : (ext.MinY + ext.MaxY) / 2;

      // um quadrado de 12 metros no centro da camada, desenhado no ZWCAD ja na camada da feicao
      var doc = ZwA.Core.Application.DocumentManager.MdiActiveDocument;
      long handle;
      using (doc.LockDocument())
      using (var t = doc.Database.TransactionManager.StartTransaction())
      {
        // The layer is prepared inside the same transaction before the polyline below is given its
        // name.
        EntityFactory.GarantirCamada(t, doc.Database, camada);
        var space = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
        var quad = new Polyline { Layer = camada, Closed = true };
        // Corner offsets are in world units around the centre, and each corner is converted to
        // drawing coordinates with z ignored; a centre of (1000, 2000) puts the first corner at
        // world (994, 1994).
        var pts = new[] { (-6.0, -6.0), (6.0, -6.0), (6.0, 6.0), (-6.0, 6.0) };
        var i = 0;
        foreach (var (x, y) in pts)
        {
          var (dx, dy, _) = georef.MundoParaDesenho(cx + x, cy + y, 0);
          // Bulge 0 and widths 0 make every side a straight, thin segment; `i` keeps the vertices
          // in the order listed.
          quad.AddVertexAt(i++, new Point2d(dx, dy), 0, 0, 0);
        }
        space.AppendEntity(quad);
        t.AddNewlyCreatedDBObject(quad, true);
        // The handle outlives the transaction, so it is kept to find the feature in the session
        // and to reopen the entity later.
        handle = quad.Handle.Value;
        t.Commit();
      }
      Tv("inserir: desenhado quadrado " + handle.ToString("X") + " em " + camada);

      // enviar como inserido, com o formulario do tema em modo de teste automatico
      TemaForm.TesteAuto = tela != null ? tela + "-tema.png" : "";
      int enviados;
      try { enviados = await EnviarNovasAsync(PluginApp.Sessao); }
      finally { TemaForm.TesteAuto = null; }
      await T3Vigia.NaThreadDoCad();
      // The sent feature is matched by the drawing handle; if none matches, nothing was recorded
      // and there is nothing to check or delete.
      var nova = PluginApp.Sessao.Features.Values.FirstOrDefault(f => f.EntityHandle == handle);
      Tv("inserir: gravados=" + enviados + " gmlId=" + nova?.GmlId);
      if (nova == null) return;

      // conferir no portal o que FICOU GRAVADO: tipo da geometria, primeiro vertice e tema
      var url = PluginApp.Wfs.WfsUrl + "?service=WFS&version=2.0.0&request=GetFeature&outputFormat=application/json&srsName=EPSG:31982&typeNames=" + Uri.EscapeDataString(ds.Alternate) + "&featureID=" + Uri.EscapeDataString(nova.GmlId);
      using (var http = new System.Net.Http.HttpClient())
      {
        var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
        // The request passes through `PluginApp.Auth.Autenticar` before it is sent.
        PluginApp.Auth.Autenticar(req);
        var resp = await (await http.SendAsync(req)).Content.ReadAsStringAsync();
        // If the response has no "features" key, `doJson` is null and the log line below prints
        // empty values; coordinates[0][0][0] is the first vertex of the first ring of a polygon.
        var doJson = JObject.Parse(resp)["features"]?[0];
        Tv("inserir: no portal tema=" + doJson?["properties"]?["tema"] + " classe=" + doJson?["properties"]?["classe"] + " geom=" + doJson?["geometry"]?["type"] + " 1o vertice=" + doJson?["geometry"]?["coordinates"]?[0]?[0]?[0]?.ToString(Formatting.None));
      }

      // conferir NO DESENHO: a entidade tem a camada certa e o XData com o gmlId?
      await T3Vigia.NaThreadDoCad();   // ler a entidade recem-gravada pede a thread do CAD
      using (var tdoc = doc.LockDocument())
      using (var t = doc.Database.TransactionManager.StartTransaction())
      {
        // The entity is reopened from the stored handle; false means a missing handle is not
        // created.
        var ent = (Entity)t.GetObject(doc.Database.GetObjectId(false, new Handle(handle), 0), OpenMode.ForRead);
        Tv("inserir: no desenho camada=" + ent.Layer + " xdata=" + XDataHelper.LerGmlId(ent));
        t.Commit();
      }

      // apagar no portal a propria feicao de teste, enviada com gmlId
      var txApagar = TransactionBuilder.MontarPorCamada(ds.Alternate, null, null, new[] { nova });
      var r = await PluginApp.Wfs.EnviarTransactionAsync(txApagar);
      Tv("inserir: objeto de teste apagado no portal: " + r.Excluidos);
    }

    /// <summary>
    /// Counts entities on layers whose name starts with `prefixo` (case-insensitive): per layer,
    /// c[0] holds non-text entities, c[1] DBText and c[2] entities with their own ByColor colour.
    /// The SortedDictionary prints the layers in name order.
    /// </summary>
    static void Resumo(ZwA.Document doc, string prefixo)
    {
      using (doc.LockDocument())
      using (var t = doc.Database.TransactionManager.StartTransaction())
      {
        var space = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
        var porCamada = new SortedDictionary<string, int[]>();
        var rotulos = new List<string>();
        var cores = new HashSet<string>();
        foreach (ObjectId id in space)
        {
          var ent = t.GetObject(id, OpenMode.ForRead) as Entity;
          // Non-entities and layers outside the prefix are skipped.
          if (ent == null || !ent.Layer.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)) continue;
          if (!porCamada.TryGetValue(ent.Layer, out var c)) porCamada[ent.Layer] = c = new int[3];
          var txt = ent as DBText;
          if (txt != null)
          {
            c[1]++;
            // Rotations up to 0.01 rad count as unrotated; only the first three rotated labels are
            // kept, in degrees, so 1.5708 rad shows as "90".
            if (Math.Abs(txt.Rotation) > 0.01 && rotulos.Count < 3) rotulos.Add(txt.TextString + "@" + (txt.Rotation * 180 / Math.PI).ToString("0.#"));
          }
          else c[0]++;
          if (ent.Color.ColorMethod == ColorMethod.ByColor)
          {
            c[2]++;
            // The key uses the layer name with the prefix cut off plus RGB, and the HashSet drops
            // repeats; only the first six are printed.
            cores.Add(ent.Layer.Substring(prefixo.Length) + ":" + ent.Color.ColorValue.R + "," + ent.Color.ColorValue.G + "," + ent.Color.ColorValue.B);
          }
        }
        var lt = (LayerTable)t.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
        foreach (var kv in porCamada)
        {
          // The lookup by name finds the layer because some counted entity sits on it.
          var dado = (LayerTableRecord)t.GetObject(lt[kv.Key], OpenMode.ForRead);
          Tv("camada " + kv.Key + " entidades=" + kv.Value[0] + " textos=" + kv.Value[1]
             + " corPropria=" + kv.Value[2] + " cor=" + dado.Color.ColorValue.R + "," + dado.Color.ColorValue.G + "," + dado.Color.ColorValue.B);
        }
        Tv("rotulos girados: " + string.Join(" | ", rotulos) + " ; cores proprias: " + string.Join(" ", cores.Take(6)));
        t.Commit();
      }
    }

    /// <summary>
    /// Creates the folder, captures the main window and saves it as PNG; any failure is only
    /// logged, so a test run goes on without the picture.
    /// </summary>
    static void Foto(string png)
    {
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(png));
        using (var fotoBmp = FotoJanela(ZwA.Core.Application.MainWindow.Handle))
          fotoBmp.Save(png, ImageFormat.Png);
        Tv("print " + png);
      }
      catch (Exception ex) { Tv("ERRO print " + ex.Message); }
    }

    internal static string XyTexto(double x, double y)
    {
      // Invariant culture with up to three decimals keeps the dot as decimal mark, so the comma
      // only separates x from y: (1234.5678, 10) gives "1234.568,10".
      return x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
        + "," + y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    // as duas primeiras palavras, em minusculas
    internal static string DuasPrimeirasPalavras(string s)
    {
      // Null becomes empty; the split is on spaces only, so "  Ipê Amarelo Grande" gives "ipê
      // amarelo".
      return string.Join(" ", (s ?? "").Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(2));
    }

    // ---------- plantio ----------

    static double GiroDaPlanta(ref SessaoPlantio estado)
    {
      // Without random rotation the angle is 0; otherwise it is a value in [0, 360) drawn from the
      // session's own generator.
      if (!estado.giroAleatorio) return 0;
      return estado.rnd.NextDouble() * 360;
    }

    internal static bool EhDwgLeve(string arq)
    {
      // Only the file name counts, ignoring folder and case; null gives false.
      return string.Equals(Path.GetFileName(arq ?? ""), "bloco-leve.dwg", StringComparison.OrdinalIgnoreCase);
    }

    static void UsarDwg(string arq, ref SessaoPlantio estado)
    {
      // The previous planting object is disposed before it is replaced; the "__leve" suffix gives
      // the light file a block name distinct from the photorealistic one, and the session's ficha
      // is carried over.
      estado.plantio?.Dispose();
      estado.plantio = new PlantioArvore(arq, VegBiblioteca.BlocoDe(estado.esp) + (EhDwgLeve(arq) ? "__leve" : "")) { Ficha = estado.ficha };
      estado.dwg = arq;
    }

    // muitas plantas na qualidade Fotorrealista: oferecer a Leve, se o portal tiver
    static void OferecerQualidadeLeve(int nPlantas, ref SessaoPlantio estado)
    {
      // 30 plants or fewer, or a light file already in use, leaves things as they are; 31 plants
      // triggers the offer.
      if (nPlantas <= 30 || EhDwgLeve(estado.dwg)) return;
      var leve = CatalogoVegetacaoForm.DwgLeve(estado.dwg);
      // When the light file is not found locally, the user is only warned and the quality stays.
      if (!File.Exists(leve))
      {
        Ed.WriteMessage("\n  ⚠ São " + nPlantas + " plantas na qualidade Fotorrealista (~20 mil faces cada): o desenho pode ficar pesado para girar. "
          + "A qualidade Leve desta espécie ainda não está no portal.");
        return;
      }
      var opcoes = new PromptKeywordOptions("\nSão " + nPlantas + " plantas: usar a qualidade Leve (~4 mil faces cada, gira mais leve)?") { AllowNone = true };
      opcoes.Keywords.Add("Sim");
      opcoes.Keywords.Add("Nao");
      opcoes.Keywords.Default = "Sim";
      var resp = Ed.GetKeywords(opcoes);
      // "Sim" is the default and AllowNone is on, so Enter returns None and falls through to
      // switch to Leve; "Nao" keeps the current file.
      if (resp.Status == PromptStatus.OK && resp.StringResult == "Nao")
      {
        Ed.WriteMessage("\n  Fica a Fotorrealista.");
        return;
      }
      // Any other status, such as a cancel, returns without changing the file.
      if (resp.Status != PromptStatus.OK && resp.Status != PromptStatus.None) return;
      UsarDwg(leve, ref estado);
      Ed.WriteMessage("\n  Qualidade Leve.");
    }

    static void PlantarNoPonto(Point3d p, ref SessaoPlantio estado)
    {
      try
      {
        // The warning callback is optional; if it throws, the failure is logged and the point is
        // treated as having no warnings.
        if (estado.avisosNoPonto != null)
        {
          List<string> avisos = null;
          try { avisos = estado.avisosNoPonto(p); }
          catch (Exception ex) { Diag.M("avisos do Catálogo do RS: " + ex.Message); }
          estado.ficha.Avisos = avisos == null || avisos.Count == 0 ? null : string.Join(" ", avisos);
          // `avisados` lasts for the whole session, so each distinct warning is printed once even
          // across many points.
          foreach (var aviso in avisos ?? new List<string>())
            if (estado.avisados.Add(aviso)) Ed.WriteMessage("\n  ⚠ " + aviso);
        }
        // X and Y are scaled by kxy and Z by kz; `n` counts only plants that were placed, and any
        // error is written to the command line so the session goes on.
        estado.plantio.Plantar(estado.doc, p, new Scale3d(estado.kxy, estado.kxy, estado.kz), GiroDaPlanta(ref estado), "GEOM_VEGETACAO");
        estado.n++;
      }
      catch (Exception ex) { Ed.WriteMessage("\n  ⚠ " + ex.Message); }
    }

    /// <summary>
    /// Same format as XyTexto, but with the T3Ci culture.
    /// </summary>
    internal static string XyTextoT3(double x, double y) { return x.ToString("0.###", T3Ci) + "," + y.ToString("0.###", T3Ci); }

    // uma peca de malha 3D: o DXF a inserir ou, com cor por vertice, a malha ja preparada
    private class Peca3d
    {
      /// <summary>
      /// Used only when Vertice is null.
      /// </summary>
      public string Dxf;
      public MalhaVertice.Preparada Vertice;   // cor por vertice: inserida direto, sem DXF
      public bool Colorida;
      public readonly List<string> Avisos = new List<string>();
    }

    // insere as pecas em lotes curtos, para a janela continuar respondendo entre um e outro
    private class Insercao3d
    {
      readonly List<Peca3d> _pecas;
      readonly GeorefTransform _georef;
      readonly ProgressoTarefa _pt;
      int _k, _pos;            // peca da vez e vertice dentro dela (peca colorida so)
      public bool Colorida;    // alguma peca saiu com cor de vertice

      public Insercao3d(List<Peca3d> pecas, GeorefTransform georef, ProgressoTarefa pt)
      {
        _pecas = pecas;
        _georef = georef;
        _pt = pt;
      }

      // um lote dura no maximo OrcamentoLote3dMs; a peca com cor por vertice pode parar no
      // meio e o cursor (_k, _pos) retoma dela no lote seguinte. true = todas inseridas.
      public bool Lote()
      {
        // Each call gets a fresh budget.
        var orc = System.Diagnostics.Stopwatch.StartNew();
        while (_k < _pecas.Count)
        {
          // The budget is checked before each piece, so a DXF piece that starts in time runs to
          // the end even if it overruns.
          if (orc.ElapsedMilliseconds >= OrcamentoLote3dMs) return false;   // lote cheio
          var pc = _pecas[_k];
          var nVert = pc.Vertice != null ? pc.Vertice.Pecas.Count : 1;
          // Progress counts whole pieces plus the done share of the current one: with 4 pieces, _k
          // = 1 and _pos 50 of 100, it reports 100 × 1.5 / 4 = 37.
          _pt?.Pct((int)(100.0 * (_k + (double)_pos / nVert) / _pecas.Count));
          _pt?.Detalhe("peça " + (_k + 1) + " de " + _pecas.Count + "  ·  inserindo no ZWCAD");
          if (pc.Vertice != null)
          {
            if (_pos == 0) Ed.WriteMessage("\n  [malha] inserindo " + (_k + 1) + "/" + _pecas.Count + " (cor por vértice, " + nVert + " malhas)...");
            // ate esgotar as pecas do vertice ou o orcamento; o relogio pega a peca em curso
            if (MalhaVertice.Inserir(pc.Vertice, "Modelo 3D Georreferenciado", ref _pos, OrcamentoLote3dMs - orc.ElapsedMilliseconds) > 0 && pc.Colorida) Colorida = true;
            // If the piece is unfinished, the cursor stays where it is for the next batch.
            if (_pos < nVert) return false;
            _pos = 0;
            _k++;
          }
          else
          {
            Ed.WriteMessage("\n  [malha] inserindo " + (_k + 1) + "/" + _pecas.Count + "...");
            EntityFactory.InserirDxf(pc.Dxf, _georef, "Modelo 3D Georreferenciado", true);
            // OR-ing keeps the flag true once any piece was coloured.
            Colorida |= pc.Colorida;
            _k++;
          }
        }
        return true;
      }
    }

    sealed class EstadoNuvem
    {
      public DatasetGeoNode Ds;
      public string Pasta;
      public List<string> Visiveis;
    }

    // repassa o progresso e encerra a tarefa ao chegar a 100
    private sealed class ProgressoAuto : IProgress<int>
    {
      readonly ProgressoTarefa _t;
      readonly IProgress<int> _tr;

      public ProgressoAuto(ProgressoTarefa t, IProgress<int> tr)
      {
        _t = t;
        _tr = tr;
      }

      /// <summary>
      /// The value is forwarded first; from 100 up, the task is concluded, and it is concluded
      /// again on each such report.
      /// </summary>
      public void Report(int p)
      {
        _tr.Report(p);
        if (p >= 100) _t.Concluir(null);
      }
    }

    private sealed class MalhasDoDesenho
    {
      public int Malhas;
      public int ComFoto;
      public int ComCorPorVertice;
      public int CorUnica;
      public int FotosFaltando;
      public double AreaHa;
      public long Triangulos;
      public List<PecaMalha> Pecas = new List<PecaMalha>();
      public Dictionary<string, byte[]> Fotos = new Dictionary<string, byte[]>();
    }

    private class ObjetoNovo
    {
      public long Handle;
      public string Camada;
      public NovaFeicao Feicao;
    }

    private sealed class TriCor
    {
      public Point3d A;
      public Point3d B;
      public Point3d C;
      public System.Drawing.Color Cor;
    }

    private sealed class ArvoreWeb
    {
      public IDictionary<string, object> Atributos;
      public double E;
      public double N;
    }

    // contexto dos testes: as continuacoes entram numa fila e rodam na thread da janela,
    // drenadas no proprio Post e por um timer de 40 ms
    private sealed class TbContexto : SynchronizationContext
    {
      static TbContexto _eu;
      static Control _ui;
      static System.Windows.Forms.Timer _timer;
      readonly Queue<(long Quando, SendOrPostCallback Callback, object Estado)> _fila = new Queue<(long Quando, SendOrPostCallback Callback, object Estado)>();

      /// <summary>
      /// Repeated calls return the same instance. The hidden Control gets its handle on the calling
      /// thread, and that thread receives every later Invoke and BeginInvoke.
      /// </summary>
      public static TbContexto Instalar()
      {
        if (_eu != null) return _eu;
        _eu = new TbContexto();
        _ui = new Control();
        _ui.CreateControl();
        _ = _ui.Handle;
        _timer = new System.Windows.Forms.Timer { Interval = 40 };
        _timer.Tick += (s, e) =>
        {
          // com dialogo aberto roda tudo; sem ele, so o que espera ha mais de 1,5 s
          var dialogoAberto = TbTopo(true) != null || TbNativa(null) != IntPtr.Zero;
          // Example: at 10000 ms with no dialog open, only items queued at or before 8500 ms run.
          _eu.Drenar(dialogoAberto ? long.MaxValue : _tbRelogio.ElapsedMilliseconds - 1500);
        };
        _timer.Start();
        return _eu;
      }

      public override void Post(SendOrPostCallback d, object state)
      {
        // The lock covers the clock read and the enqueue, so queue times never go backwards and
        // posts from any thread are serialized.
        lock (_fila) _fila.Enqueue((_tbRelogio.ElapsedMilliseconds, d, state));
        // Draining is requested on the window thread; if BeginInvoke fails, the item stays queued
        // for the timer.
        try { _ui.BeginInvoke(new Action(() => Drenar(long.MaxValue))); }
        catch { }
      }

      public override void Send(SendOrPostCallback d, object state)
      {
        // On the window thread the callback runs inline; elsewhere Invoke blocks until it has run
        // there.
        if (!_ui.InvokeRequired)
        {
          d(state);
          return;
        }
        _ui.Invoke(d, new object[] { state });
      }

      /// <summary>
      /// Copies are the same object, so every copy shares one queue.
      /// </summary>
      public override SynchronizationContext CreateCopy() { return this; }

      void Drenar(long ate)
      {
        while (true)
        {
          (long Quando, SendOrPostCallback Callback, object Estado) item;
          lock (_fila)
          {
            // Items are in time order, so the first one newer than the limit ends the drain.
            if (_fila.Count == 0 || _fila.Peek().Quando > ate) break;
            item = _fila.Dequeue();
          }
          // The lock is released before the callback runs, so it may post again; its own awaits
          // resume here, and an exception is logged without stopping the drain.
          var anterior = Current;
          SetSynchronizationContext(this);
          try { item.Callback(item.Estado); }
          catch (Exception e) { Tb("ERRO na continuacao: " + e.GetType().Name + ": " + e.Message); }
          finally { SetSynchronizationContext(anterior); }
        }
      }
    }

    // registra cada formulario que aparece e anota quando fecha
    private static partial class TbVigiaForms
    {
      static System.Windows.Forms.Timer _t;
      public static int N;

      public static void Iniciar()
      {
        // Every 300 ms the open forms are copied with ToArray and scanned, so forms opened or
        // closed during the scan do not break the loop; each visible form not yet seen is
        // registered once and gets a close handler that logs its result.
        _t = new System.Windows.Forms.Timer { Interval = 300 };
        _t.Tick += (s, e) =>
        {
          try
          {
            foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
            {
              if (!f.Visible || _vistos.Contains(f)) continue;
              _vistos.Add(f);
              f.FormClosed += (s2, e2) =>
              {
                _vistos.Remove(f);
                Tb("FORM fechado '" + f.Text + "' resultado=" + f.DialogResult);
              };
              Registrar(f);
            }
          }
          catch (Exception ex) { Tb("vigia de formularios: " + ex.Message); }
        };
        _t.Start();
      }
    }
  }
}
