using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Comandos do plugin.</summary>
    public partial class Comandos
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMPLANTASPUBLICAR")]
        public async void PublicarPlantas()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                GeorefTransform georef = LerGeoref();
                int epsg = georef.Epsg;
                var plantas = PlantasDoDesenho(doc.Database);
                if (plantas.Count == 0) { Ed.WriteMessage("\nNenhuma planta com ficha no desenho.\n"); return; }

                // o que o portal não conhece (espécie nova no PC) fica de fora — com aviso
                var cli = new ArvoreFotoClient(PluginApp.Auth);
                // The catalog is fetched before filtering so a plant is never sent with a species
                // the server would reject.
                var catalogo = await cli.CatalogoAsync();
                var idsCatalogo = new HashSet<string>(catalogo.Select(e => e.Id));
                // Species are matched by exact catalog id; plants whose species the portal lacks
                // are counted in fora and reported, never sent.
                var fora = plantas.Where(p => !idsCatalogo.Contains(p.Ficha.Especie)).ToList();
                plantas = plantas.Where(p => idsCatalogo.Contains(p.Ficha.Especie)).ToList();

                // o município do desenho (polígono do IBGE) e o mapeamento da Vegetação 3D
                var municipios = await new VegetacaoClient(PluginApp.Auth).MunicipiosAsync();
                var mun = MunicipioDoDesenho(municipios, georef, epsg);
                if (mun == null)
                {
                    // sem polígono no banco: tenta achar o município do IBGE onde está o desenho
                    var cc = CentroDoDesenho();
                    if (cc.HasValue)
                    {
                        var (lon0, lat0, _) = georef.DesenhoParaMundo(cc.Value.X, cc.Value.Y, 0);
                        // The drawing centre is converted to geographic coordinates only to look
                        // up the IBGE municipality; if the CRS cannot be inverted the plant list
                        // is left unpublished.
                        if (Core.Crs.ProjecaoUtm.TentarInverter(epsg, lon0, lat0, out var lo, out var la))
                        {
                            var achou = Core.Vegetacao.MunicipiosIbgeRs.NoPonto(lo, la);
                            // A municipality found only by the local IBGE lookup carries just slug
                            // and name.
                            if (achou != null) mun = new MunicipioVeg { Slug = achou.Slug, Nome = achou.Nome };
                        }
                    }
                }
                if (mun == null)
                {
                    Ed.WriteMessage("\nO desenho não está em nenhum município da Vegetação 3D do portal: nada publicado.\n");
                    return;
                }

                var ins = new JArray(); var upd = new JArray();
                var ordemIns = new List<PlantaDesenho>();
                int semCoord = 0;
                foreach (var p in plantas)
                {
                    var (lon, lat, z) = georef.DesenhoParaMundo(p.Ponto.X, p.Ponto.Y, p.Ponto.Z);
                    // Plants whose position cannot be converted for this EPSG are skipped and
                    // counted for the final message, not failing the whole run.
                    if (!Core.Crs.ProjecaoUtm.TentarInverter(epsg, lon, lat, out var x, out var y)) { semCoord++; continue; }
                    var j = Feature(p, x, y, z);
                    // já publicada DESTE município (fid + município confere) → atualiza em vez de duplicar
                    if (p.Ficha.Fid != null && (p.Ficha.Municipio == null || p.Ficha.Municipio == mun.Slug))
                    {
                        upd.Add(j);
                        continue;
                    }
                    // fid de outro município (ou sem carimbo): publica aqui como nova
                    j.Remove("id");
                    ins.Add(j);
                    ordemIns.Add(p);
                }
                Ed.WriteMessage($"\nPublicando em {mun.Nome}: {ins.Count} nova(s), {upd.Count} já publicada(s) (atualizar)...");
                var r = await cli.PublicarArvoresAsync(mun.Slug, ins, upd);
                // The service returns the new ids in the order of the insert array, so fids[i]
                // pairs with ordemIns[i]; the loop stops at the shorter list, so surplus ids or
                // plants stay without a stamp.
                var fids = ((JArray)r["inseridos"] ?? new JArray()).Select(x => (long)x).ToList();
                // guarda os fids para GRAVAR na ficha de cada planta; quem grava é o comando GMPLANTASFIDS,
                // que roda sozinho, dentro do documento.
                lock (_fidsPendentes)
                {
                    // Fids are only queued here, not written to the entity: this runs after an
                    // await, outside the command context, so the write is left to GMPLANTASFIDS,
                    // which is queued below and runs inside the document.
                    for (int i = 0; i < fids.Count && i < ordemIns.Count; i++)
                    {
                        var fc = ordemIns[i].Ficha;
                        fc.Fid = fids[i];
                        fc.Municipio = mun.Slug;
                        _fidsPendentes.Add(new KeyValuePair<ObjectId, FichaPlanta>(ordemIns[i].Id, fc));
                    }
                }
                // The command is queued only when something new came back; updates need no write
                // because their fid is already stored.
                if (fids.Count > 0) doc.SendStringToExecute("GMPLANTASFIDS ", true, false, false);
                Ed.WriteMessage($"\n✔ {fids.Count} planta(s) nova(s) no mapa de {mun.Nome} (o fid ficou na ficha) e {(int?)r["alterados"] ?? 0} atualizada(s)." +
                    (fora.Count > 0 ? $"\n  {fora.Count} de espécie(s) que só estão no PC ficaram de fora (envie a espécie ao servidor antes)." : "") +
                    (semCoord > 0 ? $"\n  {semCoord} sem coordenada geográfica ficaram de fora." : "") + "\n");
            }
            catch (Exception e) { Ed.WriteMessage("\n⚠ Não publicou: " + e.Message + "\n"); Diag.M("GMPLANTASPUBLICAR: " + e); }
        }

        /// <summary>Se o usuário digitou um comando durante o prompt, repassa o comando e devolve true.</summary>
        private static bool ReenviarSeComando(Document doc, PromptPointResult r)
        {
            // Only a typed string (Other status with text) counts as a command; Enter, Esc and
            // clicks return false so the caller handles them.
            if (r.Status != PromptStatus.Other || string.IsNullOrWhiteSpace(r.StringResult)) return false;
            // Failure to requeue is ignored; the caller still ends its prompt loop because true is
            // returned.
            try { doc.SendStringToExecute(r.StringResult.Trim() + " ", true, false, false); } catch { }
            return true;
        }

        // ---------- Street View do Google (paleta + cobertura) ----------

        /// <summary>Há como converter coordenadas deste CRS para latitude/longitude (Street View)?</summary>
        private static bool CrsProjetavel(GeorefTransform g)
            => Core.Crs.ProjecaoUtm.TentarInverter(g.Epsg, 500000, 6800000, out _, out _);

        private static bool DesenhoParaLatLon(GeorefTransform g, double x, double y, out double lat, out double lon)
        {
            lat = lon = 0;
            var (mx, my, _) = g.DesenhoParaMundo(x, y, 0);
            return Core.Crs.ProjecaoUtm.TentarInverter(g.Epsg, mx, my, out lon, out lat);
        }

        private static bool LatLonParaDesenho(GeorefTransform g, double lat, double lon, out double x, out double y)
        {
            x = y = 0;
            if (!Core.Crs.ProjecaoUtm.TentarProjetar(g.Epsg, lon, lat, out var mx, out var my)) return false;
            var (dx, dy, _) = g.MundoParaDesenho(mx, my, 0);
            x = dx; y = dy;
            return true;
        }

        /// <summary>Ângulo do desenho (radianos, padrão AutoCAD) para onde a vista aponta, a partir do rumo (0–360 graus,
        /// sentido horário a partir do Norte): projeta o ponto, anda 10 m no rumo e mede a direção entre os dois pontos
        /// já convertidos para o desenho.</summary>
        private static double AnguloDesenhoDoRumo(GeorefTransform g, double lat, double lon, double rumoGraus)
        {
            if (!Core.Crs.ProjecaoUtm.TentarProjetar(g.Epsg, lon, lat, out var mx0, out var my0))
                return (90.0 - rumoGraus) * Math.PI / 180.0; // CRS sem projeção: deixa o ângulo padrão (fallback)

            double rumo = rumoGraus * Math.PI / 180.0;
            // Rumo is clockwise from north, so east is sin and north is cos; a 10 m step is short
            // enough that the drawing transform stays near-linear. Example: rumo 90° gives ux 10,
            // uy 0.
            double ux = Math.Sin(rumo) * 10.0;
            double uy = Math.Cos(rumo) * 10.0;
            var p0 = g.MundoParaDesenho(mx0, my0, 0);
            var p1 = g.MundoParaDesenho(mx0 + ux, my0 + uy, 0);
            // The angle is measured after the drawing transform so any rotation or scale in the
            // georeference is reflected in the marker.
            return Math.Atan2(p1.Item2 - p0.Item2, p1.Item1 - p0.Item1);
        }

        private static void MensagemCrs(GalmeRen.VelbeLia.Core.Georef.GeorefTransform g)
            => Ed.WriteMessage($"\nO sistema de coordenadas do desenho (EPSG:{g.Epsg}) não é um UTM/SIRGAS conhecido. " +
                               "Defina-o em \"Sistema de Coordenadas\" na aba GeoMunicípios.");

        /// <summary>Paleta do Street View + marcador na planta. A paleta abre e o CAD fica livre: clicar no desenho
        /// reposiciona a vista; a paleta só fecha no X.</summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMSTREETVIEW")]
        public void StreetView()
        {
            if (!LicencaGuarda.Ok()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            try
            {
                var g = LerGeoref();
                if (!CrsProjetavel(g)) { MensagemCrs(g); return; }
                // The marker and event handlers are static and created once per session;
                // registering again on every command would fire each handler repeatedly.
                if (_mkSv == null) _mkSv = new MarcadorPosicao(255, 200, 0);
                if (!_svEventos)
                {
                    _svEventos = true;
                    // a paleta reporta o ponto/rumo atuais; a planta segue o mesmo ponto e o mesmo rumo
                    PaletaStreetView.PosicaoMudou += SvPosicaoMudou;
                    // fechar a janela do Street View = desligar o marcador na planta e a cobertura
                    PaletaStreetView.Fechada += () =>
                    {
                        try { _mkSv?.Limpar(); } catch { }
                        try { CoberturaStreetView.Desligar(); } catch { }
                    };
                }
                if (!CoberturaStreetView.Ativa) CoberturaStreetView.Ligar(g);
                // GetPoint em loop: o "Cobertura" mostra/esconde as linhas e NÃO encerra o uso — a vista do Street View
                // continua na paleta, pronta para o próximo ponto. A paleta NUNCA fecha sozinha: só pelo X dela.

                ed.WriteMessage("\nStreet View do Google: clique no ponto desejado (as linhas azuis mostram onde há imagem de rua). Enter ou Esc encerra a seleção (a janela do Street View continua aberta).");
                // enquanto a janela continua aberta, cada clique reposiciona e reaponta a vista na paleta
                while (true)
                {
                    var opt = new PromptPointOptions("\nEspecificar ponto de Street View [Cobertura]: ");
                    opt.AllowNone = true; opt.AllowArbitraryInput = true;
                    opt.Keywords.Add("Cobertura");
                    var r = ed.GetPoint(opt);
                    // Enter ends only the click loop; the palette stays open until its own close
                    // button.
                    if (r.Status == PromptStatus.None) break;                       // Enter: encerra a seleção (paleta fica aberta)
                    if (r.Status == PromptStatus.Keyword)                           // Cobertura: alterna as linhas azuis
                    {
                        if (CoberturaStreetView.Ativa) { CoberturaStreetView.Desligar(); ed.WriteMessage("\nCobertura do Street View: desligada."); }
                        else { CoberturaStreetView.Ligar(LerGeoref()); ed.WriteMessage("\nCobertura do Street View: ligada."); }
                        continue;
                    }
                    // A typed command also ends the loop so it can run after this command
                    // finishes.
                    if (ReenviarSeComando(doc, r)) break;
                    if (r.Status != PromptStatus.OK) break;
                    // The georeference is reread on each click so a CRS change made while the
                    // palette is open applies to the next point.
                    g = LerGeoref();
                    if (!DesenhoParaLatLon(g, r.Value.X, r.Value.Y, out var lat, out var lon))
                    { ed.WriteMessage("\nNão consegui converter esse ponto para latitude/longitude."); continue; }
                    // Rejects results beyond ±85° latitude or ±180° longitude, which indicates a
                    // wrong CRS rather than a real location.
                    if (Math.Abs(lat) > 85 || Math.Abs(lon) > 180)
                    { ed.WriteMessage("\nEsse ponto cai fora da Terra — confira o sistema de coordenadas do desenho."); continue; }
                    // Before the palette has reported any bearing, _svRumo is NaN and the marker
                    // points up the drawing (π/2).
                    double ang = double.IsNaN(_svRumo) ? Math.PI / 2 : AnguloDesenhoDoRumo(g, lat, lon, _svRumo);
                    try { _mkSv.Mostrar(new Autodesk.AutoCAD.Geometry.Point3d(r.Value.X, r.Value.Y, 0), ang, 80.0); } catch { }
                    PaletaStreetView.Mostrar(lat, lon, _svRumo);
                }
                // com a janela do Street View já fechada, marcador e cobertura saem junto com o comando
                if (!PaletaStreetView.Aberta) { try { _mkSv?.Limpar(); } catch { } try { CoberturaStreetView.Desligar(); } catch { } }
            }
            catch (System.Exception ex) { ed.WriteMessage("\nErro no GMSTREETVIEW: " + ex.Message); }
        }

        /// <summary>A paleta do Street View mudou ponto/rumo: a planta segue — o marcador (posição + seta do rumo)
        /// anda junto, sem precisar de um segundo clique.</summary>
        private static void SvPosicaoMudou(double lat, double lon, double rumo, double fov)
        {
            try
            {
                _svRumo = rumo;
                var g = LerGeoref();
                if (!LatLonParaDesenho(g, lat, lon, out var x, out var y)) return;
                var ang = AnguloDesenhoDoRumo(g, lat, lon, rumo);
                // The marker size follows the field of view but is clamped to 40–100.
                _mkSv?.Mostrar(new Autodesk.AutoCAD.Geometry.Point3d(x, y, 0), ang, Math.Max(40, Math.Min(100, fov)));
            }
            catch { }
        }

        // ---------- Tour Virtual Local (paleta) — fotos 360° vindas de uma pasta LOCAL ----------

        /// <summary>Mapeia as fotos JPG de uma pasta LOCAL pelo GPS do EXIF, desenha uma bolha laranja por foto e
        /// abre a foto escolhida na paleta do tour. A paleta NÃO fecha sozinha: só pelo X.
        /// O comando e os botões da paleta percorrem as fotos.</summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMTOUR")]
        public void TourVirtual()
        {
            if (!LicencaGuarda.Ok()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            try
            {
                var g = LerGeoref();
                if (!CrsProjetavel(g)) { MensagemCrs(g); return; }
                var viewer = Core.Formatos.E57Externo.PastaViewer();
                if (viewer == null || !File.Exists(Path.Combine(viewer, "tour.html")))
                { ed.WriteMessage("\nNão achei os arquivos do visualizador (viewer\\tour.html) ao lado do plugin. Reinstale/atualize o GeoMunicípios."); return; }

                if (_mkTv == null) _mkTv = new MarcadorPosicao(232, 130, 30); // mesma cor das bolhas laranja
                if (!_tvEventos)
                {
                    _tvEventos = true;
                    // a paleta mudou de foto/rumo — a planta segue o mesmo ponto
                    PaletaTourVirtual.PosicaoMudou += (idx, rumo) => TvPosicaoMudou(idx, rumo);
                    // o marcador SÓ some ao fechar a janela
                    PaletaTourVirtual.Fechada += () => { try { _mkTv?.Limpar(); } catch { } };
                }
                // o tour da memória pode ser de outro desenho: lê sempre o que foi mapeado neste
                _tourFotos = null; LerTourDoDesenho(doc, g);

                if (!FormularioTour(doc, g, viewer)) return; // cancelou ou falhou

                ed.WriteMessage("\nTour Virtual Local: clique perto de uma bolha laranja para abrir a foto 360°. Enter ou Esc encerra a seleção (a janela do tour continua aberta).");
                // igual ao Street View: o comando termina a seleção de clique SEM apagar a planta
                while (true)
                {
                    var opt = new PromptPointOptions("\nClique perto de uma bolha do tour [Pasta]: ");
                    opt.AllowNone = true; opt.AllowArbitraryInput = true;
                    opt.Keywords.Add("Pasta");                                     // outras fotos (abre a janela Tour Virtual Local)
                    var r = ed.GetPoint(opt);
                    if (r.Status == PromptStatus.None) break;                       // Enter: encerra a seleção (paleta fica aberta)
                    if (r.Status == PromptStatus.Keyword)                           // Pasta: outras fotos (remapear em cima)
                    { if (FormularioTour(doc, LerGeoref(), viewer)) continue; break; }   // Esc/cancelar: encerra (marcadores ficam)
                    if (ReenviarSeComando(doc, r)) break;
                    if (r.Status != PromptStatus.OK) break;
                    // Nearest bubble is chosen with no distance limit, so any click opens some
                    // photo when a tour exists.
                    int hit = MaisProxima(r.Value.X, r.Value.Y);
                    if (hit >= 0) AbrirTourNaFoto(viewer, hit);
                }
            }
            catch (System.Exception ex) { ed.WriteMessage("\nErro no GMTOUR: " + ex.Message); }
        }

        /// <summary>Última pasta mapeada neste PC — só para o campo Pasta nascer preenchido (uma por máquina, não
        /// por desenho).</summary>
        private static string ArquivoUltimaPastaTour()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "GalmeRen", "VelbeLia", "tour_ultima_pasta.txt");

        private static string UltimaPastaTour()
        {
            try { var f = ArquivoUltimaPastaTour(); if (File.Exists(f)) return File.ReadAllText(f).Trim(); } catch { }
            return null;
        }

        private static void SalvarUltimaPastaTour(string pasta)
        {
            try { var f = ArquivoUltimaPastaTour(); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, pasta); }
            catch { }
        }

        /// <summary>Janela Tour Virtual Local para escolher a pasta das fotos e opções.
        /// Nas já mapeadas, oferece "Abrir mapeadas". Devolve false se cancelou ou falhou.</summary>
        private bool FormularioTour(Document doc, GeorefTransform g, string viewer)
        {
            var ed = doc.Editor;
            bool tem = _tourFotos != null && _tourFotos.Count > 0;
            // With a tour mapped, the form starts from the tour's own folder; otherwise from the
            // last folder saved on this machine.
            string pastaPadrao = tem ? _tourPasta : UltimaPastaTour();
            string resumo = tem ? $"{_tourFotos.Count} bolha(s) já mapeada(s) neste desenho." : null;
            using var form = new TourLocalForm(pastaPadrao, tem, resumo);
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK) { ed.WriteMessage("\nCancelado."); return false; }
            if (form.SoAbrirMapeadas)                 // não mexe no tour nem nas fotos
            {
                // Opening the mapped tour needs its folder to exist, because the viewer loads the
                // photos by path relative to it.
                if (!Directory.Exists(_tourPasta))
                { ed.WriteMessage("\nA pasta das fotos mapeadas não existe mais: " + _tourPasta + "\nUse \"Mapear e abrir\" apontando a pasta atual."); return false; }
                AbrirTourNaFoto(viewer, MaisProximaDaVista(ed));
                return true;
            }
            // The folder is saved before mapping, so it is remembered even if mapping then fails.
            SalvarUltimaPastaTour(form.Pasta);
            if (!MapearTour(doc, g, form.Pasta, form.IncluirSubpastas)) return false;   // erro já avisado
            AbrirTourNaFoto(viewer, 0);         // mapeou: abre na primeira
            return true;
        }

        /// <summary>Carrega o visualizador na foto idx com o mapa de bolhas e a rota — chamado pela janela do tour
        /// e pelo GMTOUR (clicar na bolha). A paleta NÃO fecha sozinha.</summary>
        private static void AbrirTourNaFoto(string viewer, int idx)
        {
            // Out-of-range or absent tour is ignored silently; callers may pass -1 or 0 without
            // checking.
            if (_tourFotos == null || idx < 0 || idx >= _tourFotos.Count) return;
            var f = _tourFotos[idx];
            MarcarTour(f, f.Rumo);
            PaletaTourVirtual.Mostrar(_tourPasta, viewer, _tourFotos, idx, f.Rumo, LerGeoref().Epsg);
        }

        /// <summary>Marcador laranja do tour na rota: na posição da foto com o símbolo virado para o rumo dado.</summary>
        private static void MarcarTour(FotoTour f, double rumo)
        {
            try
            {
                var g = LerGeoref();
                var ang = AnguloDesenhoDoRumo(g, f.Lat, f.Lon, rumo);
                _mkTv?.Mostrar(new Autodesk.AutoCAD.Geometry.Point3d(f.X, f.Y, 0), ang, 90.0);
            }
            catch { }
        }
        /// <summary>A paleta mudou de foto/rumo: o marcador na planta segue.</summary>
        private static void TvPosicaoMudou(int indice, double rumo)
        {
            if (_tourFotos == null || indice < 0 || indice >= _tourFotos.Count) return;
            MarcarTour(_tourFotos[indice], rumo);
        }

        /// <summary>Índice da bolha mais próxima do ponto clicado no desenho (-1 se não há tour mapeado).</summary>
        private static int MaisProxima(double x, double y)
        {
            if (_tourFotos == null || _tourFotos.Count == 0) return -1;
            int melhor = -1; double dmin = double.MaxValue;
            for (int i = 0; i < _tourFotos.Count; i++)
            {
                // Squared distance is enough for comparison and avoids a square root.
                double dx = _tourFotos[i].X - x, dy = _tourFotos[i].Y - y, d = dx * dx + dy * dy;
                if (d < dmin) { dmin = d; melhor = i; }
            }
            return melhor;
        }

        /// <summary>Índice da bolha mais próxima do CENTRO da vista atual ("Abrir mapeadas" não precisa de clique);
        /// 0 se não há vista/tour.</summary>
        private static int MaisProximaDaVista(Editor ed)
        {
            try
            {
                using var vista = ed.GetCurrentView();
                // No tour gives -1 from MaisProxima, clamped to 0; AbrirTourNaFoto then ignores it
                // if the list is empty.
                return Math.Max(0, MaisProxima(vista.CenterPoint.X, vista.CenterPoint.Y));
            }
            catch { return 0; }
        }

        /// <summary>Lê as fotos JPG da pasta (com o GPS do EXIF), desenha as bolhas do tour e enquadra a vista.
        /// Retorna false e avisa se der erro.</summary>
        private bool MapearTour(Document doc, GeorefTransform g, string pasta, bool subpastas)
        {
            var ed = doc.Editor;
            string[] arquivos;
            try
            {
                arquivos = Directory.EnumerateFiles(pasta, "*.*", subpastas ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (System.Exception e) { ed.WriteMessage("\nNão consegui ler a pasta: " + e.Message); return false; }
            if (arquivos.Length == 0) { ed.WriteMessage("\nNenhuma foto JPG encontrada nessa pasta."); return false; }

            // progresso
            using var prog = ProgressoTarefa.Iniciar("Tour Virtual Local", "mapeando as fotos 360° da pasta",
                                                     m => { try { ed.WriteMessage(m); } catch { } },
                                                     ("Lendo o GPS das fotos", 3), ("Desenhando as bolhas e a rota", 2));
            FotoGps gps = default;
            try
            {
                prog.Etapa(0, $"{arquivos.Length} foto(s)");
                var fotos = new List<FotoTour>(arquivos.Length);
                var temRumos = new List<bool>(arquivos.Length);   // quais fotos trazem o rumo gravado
                int semGps = 0, feitas = 0;
                string baseRaiz = Path.GetFullPath(pasta).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                foreach (var arq in arquivos)
                {
                    // Progress is reported every 20 files to limit messages.
                    if (++feitas % 20 == 0) prog.Pct(feitas * 100 / arquivos.Length);
                    // A 0,0 position is treated as no GPS, since cameras write zeros when they had
                    // no fix.
                    if (!Core.Georef.ExifGps.TentarLer(arq, ref gps) || (gps.Lat == 0 && gps.Lon == 0)) { semGps++; continue; }
                    if (!Core.Crs.ProjecaoUtm.TentarProjetar(g.Epsg, gps.Lon, gps.Lat, out var mx, out var my)) { semGps++; continue; }
                    var (x, y, _) = g.MundoParaDesenho(mx, my, 0);
                    // caminho relativo à pasta mapeada, com barras normais (o visualizador web junta com o baseUrl)
                    string full = Path.GetFullPath(arq);
                    // Files outside the base folder fall back to the bare file name for the
                    // relative path.
                    var rel = full.StartsWith(baseRaiz, StringComparison.OrdinalIgnoreCase)
                              ? full.Substring(baseRaiz.Length) : Path.GetFileName(arq);
                    rel = rel.Replace('\\', '/');
                    // trecho = nome sem o sequencial (até "_F") + diretório: duas apresentações com o mesmo nome na
                    // mesma pasta raiz (subpastas My_DJI_Photo / My_DJI_Photo2) viram trechos distintos
                    string stemF = Path.GetFileNameWithoutExtension(arq);
                    // Trecho key: name up to the last "_F" plus directory. Example:
                    // "DJI_0001_F12.jpg" in "a" gives "DJI_0001|a"; a name without "_F" at
                    // position above 0 gives just "|a".
                    int iF = stemF.LastIndexOf("_F", StringComparison.Ordinal);
                    string seq = (iF > 0 ? stemF.Substring(0, iF) : "") + "|" + Path.GetDirectoryName(rel.Replace('/', '\\'));
                    fotos.Add(new FotoTour { Arquivo = rel, Lat = gps.Lat, Lon = gps.Lon, Alt = gps.Alt, Rumo = gps.Rumo, X = x, Y = y, Sequencia = seq });
                    temRumos.Add(gps.TemRumo);
                }
                if (fotos.Count == 0)
                {
                    prog.Falhar("Nenhuma dessas fotos tem GPS gravado (EXIF). O tour precisa da posição de cada foto.");
                    ed.WriteMessage("\nNenhuma dessas fotos tem GPS gravado (EXIF). O tour precisa da posição de cada foto.");
                    return false;
                }
                // temRumos runs parallel to fotos, one entry per accepted photo, so only photos
                // without a recorded bearing get one from their trecho.
                CompletarRumos(fotos, temRumos);   // fotos sem rumo gravado ganham a direção de cada trecho
                prog.Etapa(1, $"{fotos.Count} bolha(s)");
                DesenharTour(doc, g, pasta, fotos);
                // In-memory state is replaced only after drawing succeeds, so a failed mapping
                // keeps the previous tour.
                _tourPasta = pasta; _tourFotos = fotos;
                EnquadrarFotos(g, fotos);
                prog.Concluir($"{fotos.Count} foto(s) mapeada(s)");
                ed.WriteMessage($"\n✔ Tour Virtual Local: {fotos.Count} foto(s) com GPS" + (semGps > 0 ? $" ({semGps} sem GPS foram ignoradas)" : "") + ". As bolhas laranja são as fotos — clique perto de uma para abrir.");
                return true;
            }
            catch (System.Exception e) { try { prog.Falhar(e.Message); } catch { } ed.WriteMessage("\nErro ao mapear o tour: " + e.Message); return false; }
        }

        /// <summary>
        /// Extrai a planta vetorial escolhida NO DESENHO — um bloco (rede
        /// instalada), uma malha (Revit → exportar FBX → Insert → escolher)
        /// ou um sólido ACIS (ConvToMesh o converte)
        /// — grava OBJ+MTL+JSON na biblioteca do Gerenciador e devolve o caminho
        /// do ZIP (null se cancelou). Coordenadas: CAD Y+ = norte, o OBJ vem em
        /// metros, Z 0 = base da peça.
        /// </summary>
        private string ExportarPlantaDoDesenho(string pastaBiblioteca)
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            Ed.WriteMessage("\nEscolha a planta no desenho: um bloco, uma malha "
                + "(MESH/SubDMesh ou PolyFaceMesh) ou um 3DSOLID. Enter encerra a escolha.");
            var filtro = new SelectionFilter(new[] {
                new TypedValue((int)DxfCode.Start, "INSERT,MESH,POLYLINE,3DSOLID")
            });
            PromptSelectionResult psr = Ed.GetSelection(
                new PromptSelectionOptions { MessageForAdding = "\nPlanta (bloco, malha ou sólido): " },
                filtro);
            if (psr.Status != PromptStatus.OK || psr.Value.Count == 0)
            { Ed.WriteMessage("\n  nada escolhido.\n"); return null; }

            var tris = new List<TriCor>();
            int solidos = 0;
            Point3d? origemBloco = null;
            double mpu = MetrosPorUnidade(db);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var tabCamadas = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                // A origem da planta para o piso: o PONTO DE INSERÇÃO do bloco,
                // que na rede instalada é o do tronco da peça — ele fica perto
                // do piso, enquanto o centro da base da planta pode estar
                // diversos metros fora da bounding box da peça (malhas de baixa
                // resolução ou desalinhadas) e deixar a planta flutuando.
                // Malhas e sólidos soltos: o centro da base da escolha.
                var escolhidos = psr.Value.GetObjectIds();
                // The insertion point is used as the origin only when exactly one entity is chosen
                // and it is a block reference. Any multi-selection falls back to the bounding-box
                // centre and the lowest Z.
                if (escolhidos.Length == 1
                    && tr.GetObject(escolhidos[0], OpenMode.ForRead) is BlockReference brBase)
                    origemBloco = brBase.Position;
                // The identity matrix and null are passed as the starting transform and parent for
                // the recursive collection of triangles from the selected top-level entities. The
                // solid count comes back through ref.
                foreach (ObjectId id in escolhidos)
                    Coletar((Entity)tr.GetObject(id, OpenMode.ForRead),
                        Matrix3d.Identity, null, tr, tabCamadas, tris, ref solidos);
                tr.Commit();
            }
            if (tris.Count == 0)
            {
                Ed.WriteMessage("\n  ⚠ nada com faces na escolha"
                    + (solidos > 0 ? $" ({solidos} sólido(s) que este CAD não converte em malha: rode "
                        + "CONVTOMESH/MESHSMOOTH e escolha de novo)" : "") + ".\n");
                return null;
            }

            var vertices = tris.SelectMany(t => new[] { t.A, t.B, t.C }).ToList();
            // vertices is never empty here, because an empty tris returned above. Without that
            // return, Min/Max would throw on an empty sequence.
            double minZ = vertices.Min(p => p.Z), maxZ = vertices.Max(p => p.Z);

            // Origem (X,Y)/base de Z para o OBJ: o ponto de inserção do bloco
            // (piso da rede) quando há; senão o centro da bounding box X,Y e a
            // base da altura das malhas.
            Point3d origem = origemBloco ?? new Point3d(
                (vertices.Min(p => p.X) + vertices.Max(p => p.X)) / 2,
                (vertices.Min(p => p.Y) + vertices.Max(p => p.Y)) / 2,
                minZ);
            // A altura é o quanto a peça sobe acima da base: num bloco (rede
            // instalada), do tronco até o ponto mais alto — o que o Revit exportou;
            // numa malha solta, a bounding box.
            double alturaM = (maxZ - origem.Z) * mpu;
            string unidade = db.Insunits.ToString();
            // Fallback: INSUNITS vazio/errado (desenho costuma sair assim do
            // GeoMunicípios — veja "sem unidade no desenho"). Alturas reais de
            // poste/transformador são 1–80 m; uma altura impossível é sinal de
            // que as coordenadas do DXF estão em METROS: a peça veio em ~milha
            // de altura. Reexporta assumindo 1 un = 1 m.
            if ((alturaM < 0.1 || alturaM > 80) && mpu != 1
                && maxZ - origem.Z >= 0.1 && maxZ - origem.Z <= 80)
            {
                Ed.WriteMessage($"\n  o INSUNITS diz {db.Insunits}, o que daria "
                    + $"{alturaM:0.####} m; o desenho está em metros (coordenadas do "
                    + $"GeoMunicípios): vale {maxZ - origem.Z:0.##} m.");
                mpu = 1;
                alturaM = maxZ - origem.Z;
                unidade = "metros (INSUNITS " + db.Insunits + " ignorado: altura impossível)";
            }
            // This runs after the unit fallback, so it judges the final height. A flat or
            // downward-lying selection produces no export.
            if (alturaM <= 0.05)
            {
                Ed.WriteMessage($"\n  ⚠ a planta escolhida tem {alturaM:0.###} m de altura "
                    + "acima do ponto de base: confira a unidade (INSUNITS) e o desenho.\n");
                return null;
            }

            // OBJ (Y da peça = Z do mundo, é o que o viewer assume) + MTL com a
            // cor verdadeira de cada entidade. Wavefront usa vértices indexados:
            // os triângulos do CAD geram três entradas próprias cada.
            var inv = CultureInfo.InvariantCulture;
            var obj = new StringBuilder("# GeoMunicípios: planta exportada do desenho (Gerenciador de Plantas)\n");
            obj.Append("mtllib modelo.mtl\n");
            var mtl = new StringBuilder("# cores das entidades do desenho\n");
            var cores = tris.Select(t => t.Cor).Distinct().ToList();
            foreach (var cor in cores)
                mtl.Append($"newmtl cor_{cor.R:X2}{cor.G:X2}{cor.B:X2}\n"
                    + $"Kd {(cor.R / 255.0).ToString("0.###", inv)} "
                    + $"{(cor.G / 255.0).ToString("0.###", inv)} "
                    + $"{(cor.B / 255.0).ToString("0.###", inv)}\nd 1\nillum 1\n\n");
            int vi = 1;
            // The material names are built from the same R/G/B hex as in the MTL loop, so each
            // usemtl matches a newmtl written above.
            foreach (var grupo in tris.GroupBy(t => t.Cor))
            {
                obj.Append($"usemtl cor_{grupo.Key.R:X2}{grupo.Key.G:X2}{grupo.Key.B:X2}\n");
                foreach (var tri in grupo)
                {
                    // The OBJ axes are remapped: X stays, drawing Z becomes OBJ Y (up) and OBJ Z
                    // is minus drawing Y, so north points along −Z. All values are shifted to the
                    // origin first and then scaled to metres.
                    foreach (Point3d p in new[] { tri.A, tri.B, tri.C })
                        obj.Append("v ").Append(((p.X - origem.X) * mpu).ToString("0.####", inv))
                            .Append(' ').Append(((p.Z - origem.Z) * mpu).ToString("0.####", inv))
                            .Append(' ').Append((-(p.Y - origem.Y) * mpu).ToString("0.####", inv)).Append('\n');
                    // Every triangle writes its own three vertices, so the face indices are always
                    // vi, vi+1, vi+2. OBJ indices start at 1, which is why vi begins at 1 and
                    // rises by 3 per triangle across all colour groups.
                    obj.Append($"f {vi} {vi + 1} {vi + 2}\n");
                    vi += 3;
                }
            }

            // The TrimEnd makes GetDirectoryName return the parent of the library folder, so the
            // output folder sits beside the library and not inside it.
            string raiz = Path.Combine(Path.GetDirectoryName(pastaBiblioteca.TrimEnd('\\')),
                "plantas-do-desenho");
            Directory.CreateDirectory(raiz);
            string nome = "planta-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string zip = Path.Combine(raiz, nome + ".zip");     // nunca sobrescreve: sempre nova
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Only the local time, to the second, separates exports, so two exports in the
                // same second would collide on this name and ZipFile.Open in Create mode would
                // then fail rather than overwrite.
                foreach (var (nomeArq, conteudo) in new[] {
                    ("modelo.obj", obj.ToString()), ("modelo.mtl", mtl.ToString()) })
                {
                    // UTF-8 is written without a BOM, so the first bytes of each OBJ/MTL entry are
                    // the header comment.
                    using (var w = new StreamWriter(z.CreateEntry(nomeArq).Open(), new UTF8Encoding(false)))
                        w.Write(conteudo);
                }
            }
            // The metadata file shares the ZIP's name with a .json extension, next to it.
            File.WriteAllText(Path.ChangeExtension(zip, ".json"), new JObject
            {
                ["altura_m"] = Math.Round(alturaM, 3),
                ["triangulos"] = tris.Count,
                ["cores"] = cores.Count,
                ["unidade"] = unidade,
                ["origem"] = origemBloco.HasValue ? "ponto de inserção do bloco" : "centro da base da escolha",
                ["solidos_sem_malha"] = solidos,
            }.ToString());

            Ed.WriteMessage($"\n✔ planta exportada: {tris.Count} triângulos, {cores.Count} cor(es), "
                + $"{alturaM:0.##} m de altura ({unidade}). Voltando ao Gerenciador de Plantas...\n");
            return zip;
        }
    }
}
