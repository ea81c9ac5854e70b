/*
 * Implements two plugin commands, driven by shared PluginApp state. The attributes command
 * rebuilds the edit session by fetching each plugin layer found in the drawing from the WFS
 * server, then queues the table command. The orthophoto self-test downloads an imagery package
 * around a raster's centre, or reuses one already on disk, generates and inserts a JP2, and logs
 * how long each stage took. It stores the last area, output resolution and georeference in static
 * fields of Comandos. A mouse helper drags with the middle button and turns recorded screen-change
 * times into frame statistics, and two small helpers read the configuration dictionary.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime; using TD = Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using BD = Autodesk.AutoCAD.ApplicationServices.Document;
using GalmeRen.VelbeLia.Core.Api; using GalmeRen.VelbeLia.Core.Georef; using GalmeRen.VelbeLia.Core.Cache; using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades; using GalmeRen.VelbeLia.ZWCAD.Paleta; using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD
{
public partial class Comandos {
 /// <summary>
 /// Exceptions thrown after an await cannot reach the caller of an async void method, so the outer
 /// try routes every failure to Erro.
 /// </summary>
 [CommandMethod("GMATRIBUTOS", CommandFlags.Modal)]
 public async void ComandoAtributos() { try { if(!LicencaGuarda.Ok()) return;
   // já carregado → mostra os atributos, sem nova consulta
   if (PluginApp.Sessao!=null && PluginApp.Sessao.Features.Count>0) { PaletaVelbeLia.MostrarAtributos(); return; }
   var georef=LerGeoref();
   int epsg=georef.Epsg;
   var camadas=DetectarCamadasNoDesenho(georef);
   if(camadas.Count==0){PaletaVelbeLia.MostrarAtributos();Ed.WriteMessage("\nGeoMunicípios: nenhuma feição do plugin neste desenho.\n");return;}
   Ed.WriteMessage($"\nGeoMunicípios: {camadas.Count} camada(s) no desenho — recuperando atributos do servidor...");
   if(!Conferir()) return;   // confere antes de baixar os atributos
   // An existing session that has no features is reused, and new snapshots are added to it. A null
   // current municipality becomes an empty string.
   if(PluginApp.Sessao==null) PluginApp.Sessao=new Core.Edicao.SessaoEdicao(PluginApp.MunicipioAtual??"",PluginApp.Wfs);
   int total=0;
   foreach(var kv in camadas){
     // If one layer fails, only a message is written and the loop continues, so the total counts
     // only layers that succeeded.
     try{
       // Each layer is requested with its own bbox in the georeference's EPSG. A missing
       // description falls back to the current municipality.
       var feats=await PluginApp.Wfs.GetFeaturesAsync(kv.Value.descricao??PluginApp.MunicipioAtual,kv.Key,kv.Value.bbox,epsg);
       PluginApp.Sessao.AdicionarSnapshot(feats);
       total+=feats.Count;
       Ed.WriteMessage($"\n  {kv.Key}: {feats.Count} feições.");
     }catch(Exception e){ Ed.WriteMessage($"\n  {kv.Key}: falha ({e.Message})."); }
   }
   Ed.WriteMessage($"\n✔ {total} feições vinculadas à tabela.\n");
   // abre a tabela (comando, fora do handler)
   Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("GMMOSTRARTAB ",true,false,true);
 }catch(Exception e){ Erro(e); } }

 // autoteste de ortofoto: "<raster> [qual] [lado_m] [r<outroRaster>]" — baixa o pacote, gera o JP2 e mede cada etapa
 private static async Task ComandoTesteOrto(string arg){
  string[] p=Partes(arg);
  // int.Parse throws on a non-numeric quality argument. Without the argument, quality 0 is used.
  int qual=p.Length>1?int.Parse(p[1]):0;
  double largura=p.Length>2?Num(p[2]):250;
  await GarantirServidor();
  var ras=AcharRaster(p[0]); if(ras==null)throw new InvalidOperationException($"raster '{p[0]}' nao encontrado");
  int epsg=EpsgOrto(ras.Alternate);
  var md=Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
  var georef=LerGeoref();
  using(md.LockDocument()){
    // The georeference is replaced when none is stored or its EPSG differs from the raster's, and
    // it is written inside the document lock.
    if(XDataHelper.LerGeoref()==null||georef.Epsg!=epsg){ georef=new GeorefTransform{Epsg=epsg}; XDataHelper.GravarGeoref(georef); }
    GarantirMetros();
  }
  // If the native resolution cannot be resolved, it stays 0.
  double nativa=0; try{nativa=await PluginApp.Wmts.ResolucaoNativaAsync(ras.Alternate);}catch{}
  // mesma matematica do painel: grade do WMTS -> presets relativos a nativa
  var ms=PluginApp.Wmts.ConjuntoPara(ras.Alternate,epsg);
  var niveis=ms==null?null:ms.Niveis.Select(nv=>nv.Resolucao()).ToList();
  var opcoes=QualidadeOrtofoto.Montar(niveis,nativa);
  // The requested index is clamped, so qual=9 with 4 options picks index 3 and a negative value
  // picks 0.
  var q=opcoes[Math.Max(0,Math.Min(opcoes.Count-1,qual))];
  var box=PluginApp.Capabilities?.Extensao(ras.Alternate,epsg);
  if(p.Length>3 && p[3].StartsWith("r")){   // "r<nomeDoRaster>": usa a extensao desse outro raster para achar o centro
    var outro=AcharRaster(p[3].Substring(1));
    var ob=outro==null?null:PluginApp.Capabilities?.Extensao(outro.Alternate,epsg);
    if(ob!=null) box=new Bbox{MinX=ob.MinX,MinY=ob.MinY,MaxX=ob.MaxX,MaxY=ob.MaxY};
    Diag.M($"AUTOTESTE ORTO usando o centro de '{outro?.Titulo}'");}
  if(box==null)throw new InvalidOperationException($"sem extensao do raster em EPSG:{epsg}");
  double cx=(box.MinX+box.MaxX)/2, cy=(box.MinY+box.MaxY)/2;
  // Builds a square of side largura around the centre, rounded to whole units: cx=1000 and
  // largura=250 give MinX=875 and MaxX=1125.
  var bb=new Bbox{MinX=Math.Round(cx-largura/2),MinY=Math.Round(cy-largura/2),MaxX=Math.Round(cx+largura/2),MaxY=Math.Round(cy+largura/2)};
  // Clipping to the raster extent can shrink the square near an edge.
  bb=new Bbox{MinX=Math.Max(bb.MinX,box.MinX),MinY=Math.Max(bb.MinY,box.MinY),MaxX=Math.Min(bb.MaxX,box.MaxX),MaxY=Math.Min(bb.MaxY,box.MaxY)};
  // Takes the text after the last ':' ("ws:orto" gives "orto"). With no ':', the whole string is
  // used.
  string nome=ras.Alternate[(ras.Alternate.LastIndexOf(':')+1)..];
  Directory.CreateDirectory(PastaTesteRaster);
  // The file name encodes the download resolution in cm (0.1 m gives "10cm") and the bbox, so a
  // repeated run finds the same package.
  string gm=Path.Combine(PastaTesteRaster,$"{nome}_{(int)Math.Round(q.ResDownload*100)}cm_{(long)bb.MinX}_{(long)bb.MinY}_{(long)bb.MaxX}_{(long)bb.MaxY}.gm");
  Diag.M($"AUTOTESTE ORTO raster='{ras.Titulo}' qual={qual} '{q.Rotulo}' nativa={F(nativa*100,"0.##")}cm download={F(q.ResDownload*100,"0.##")}cm saida={F(q.ResSaida*100,"0.##")}cm area={F((bb.MaxX-bb.MinX)*(bb.MaxY-bb.MinY)/1e4,"0.0")}ha trabalho={F(q.MpxTrabalho(bb),"0")}Mpx EPSG:{epsg}");
  var cron=System.Diagnostics.Stopwatch.StartNew();
  // A package is reused when its finest resolution is at least as fine as the request, with a 0.1%
  // tolerance. In that case tiles stays -1.
  int tiles=-1; bool reaprov=File.Exists(gm)&&PacoteGm.LerCabecalho(gm).ResMaisFina<=q.ResDownload*1.001;
  // pacote ja baixado nessa resolucao: so vai ladrilhar, nao rebaixa
  if(!reaprov)
    tiles=await PacoteGm.BaixarAsync(PluginApp.Wmts,ras.Alternate,epsg,bb,q.ResDownload,gm,null,CancellationToken.None,null,Path.Combine(PluginApp.Cache.Raiz,PluginApp.MunicipioAtual??"geopdg","tiles"));
  long tDown=cron.ElapsedMilliseconds; double gmMB=new FileInfo(gm).Length/1048576.0;
  // insere o .jp2 e espera a imagem aparecer
  int visAntes=OrtofotoFixa.Fixadas;
  cron.Restart();
  int ultPct=-1;
  // Logs progress only after a gain of 15 points. Because ultPct starts at -1, the first report
  // comes at 14% or more.
  var prog=new Progress<int>(pct=>{ if(pct>=ultPct+15){ultPct=pct;Diag.M($"  ladrilhando {pct}%");}});
  string jp2=await OrtofotoFixa.FixarJp2Async(gm,ras.Alternate,georef,"OrtoImagem Georreferenciada",bb,null,q.ResSaida,prog);
  long tGerar=cron.ElapsedMilliseconds;  // ladrilhagem + insercao terminaram: so falta a imagem aparecer
  cron.Restart();
  while(OrtofotoFixa.Fixadas==visAntes && cron.ElapsedMilliseconds<60000) await Task.Delay(20);
  long tVis=cron.ElapsedMilliseconds;
  cron.Restart(); await Task.Delay(50);
  // espera o comando em andamento terminar (ate 30 s)
  while(!string.IsNullOrEmpty(Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.CommandInProgress) && cron.ElapsedMilliseconds<30000) await Task.Delay(20);
  long tOcioso=cron.ElapsedMilliseconds;
  var gmInfo=new FileInfo(jp2);
  Diag.M($"AUTOTESTE ORTO RESULTADO raster='{ras.Titulo}' qual={qual} download={(reaprov?"reaproveitado":$"{tDown}ms tiles={tiles}")} gm={F(gmMB,"0.0")}MB saida={F(q.ResSaida*100,"0.##")}cm jp2={F(gmInfo.Length/1048576.0,"0.0")}MB gerar={tGerar}ms (fora da UI) inserir={tVis}ms ateOcioso={tOcioso}ms caminho={jp2}");
  // Keeps the last area, output resolution and georeference in static fields of Comandos.
  Comandos._ultArea=bb; Comandos._ultRes=q.ResSaida; Comandos._ultGeoref=georef;
 }

 // arrasta com o botao do meio em vaivem por ~3 s a partir do ponto e mede as mudancas de tela registradas
 private static string MedirGesto(NvPonto centro,string nome,bool shift,int dx,int dy,Func<double> agora,Func<IEnumerable<double>> mudancas){
  int x=centro.X, y=centro.Y, passo=0;
  NvMouseAbs(x,y,0u,0);
  Thread.Sleep(150);
  if(shift){ NvShift(true); Thread.Sleep(50); }
  try{
    NvMouseAbs(x,y,0x20u,0);   // botao do meio pressionado
    Thread.Sleep(150);
    double t0=agora();
    // The loop drags for 3000 units of agora, which the report treats as milliseconds, moving one
    // step about every 8 ms.
    while(agora()-t0<3000){
      // Direction flips every 40 steps, so the cursor swings between the centre and centre plus
      // 40·(dx,dy).
      int sentido=passo++/40%2==0?1:-1;
      x+=sentido*dx; y+=sentido*dy;
      NvMouseAbs(x,y,0u,0);
      Thread.Sleep(8);
    }
    double fim=agora();
    NvMouseAbs(x,y,0x40u,0);   // botao do meio solto
    // The pause lets late screen changes be recorded before mudancas is read.
    Thread.Sleep(1500);
    var quadros=mudancas().Where(t=>t>=t0).ToList();
    // Sorted gaps between consecutive frames, so the last one is the largest.
    var intervalos=quadros.Zip(quadros.Skip(1),(ant,prox)=>prox-ant).OrderBy(v=>v).ToList();
    double maiorIntervalo=intervalos.Count>0?intervalos.Last():fim-t0;
    double duracao=quadros.Count>1?quadros.Last()-quadros.First():fim-t0;
    // Example: 61 frames over 3000 ms give fps=20.0. Max(1,…) avoids division by zero. atrasoNoFim
    // is the last frame minus the release time.
    return nome+" quadros="+quadros.Count+" em "+(duracao/1000).ToString("0.0",T3Ci)+"s fps="+((quadros.Count-1)*1000.0/Math.Max(1.0,duracao)).ToString("0.0",T3Ci)+" maiorIntervalo="+maiorIntervalo.ToString("0",T3Ci)+"ms atrasoNoFim="+(quadros.Count>0?quadros.Last()-fim:0.0).ToString("0",T3Ci)+"ms";
  }finally{
    // The finally block releases Shift even when the gesture throws.
    if(shift) NvShift(false);
    Thread.Sleep(600);
  }
 }

 // valor da configuracao, ou null quando ausente ou vazio
 private static string ValorCfg(Dictionary<string,string> cfg,string k){
  if(!cfg.TryGetValue(k,out var v)||v.Length<=0) return null;
  return v;
 }

 /// <summary>
 /// The case-insensitive match is against the "camada" setting. When that setting is missing or
 /// empty, it matches only a null Alternate.
 /// </summary>
 private static bool EhCamadaDoCfg(Dictionary<string,string> cfg,DatasetGeoNode d)
  => string.Equals(d.Alternate,ValorCfg(cfg,"camada"),StringComparison.OrdinalIgnoreCase);
}
}
