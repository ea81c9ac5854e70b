using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using ZwSoft.ZwCAD.Colors;
using Application = ZwSoft.ZwCAD.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{

    public partial class Comandos
    {

        // Segunda etapa do MDT: delimita a área, acha a nuvem publicada que a cobre
        // e insere as curvas por cima do desenho.
        [CommandMethod("GMMDTAREA")]
        public async void MdtArea()
        {
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            GeorefTransform georef = LerGeoref();

            // Um retângulo no desenho, como em GMORTO e GMVETORES.
            AoiHelper.Aoi aoi = AoiHelper.Pedir(Ed, georef);
            if (aoi == null) return;
            // Example: a 200 × 150 m box prints "(200 × 150 m)", and AreaHa shows the area in
            // hectares.
            Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({(aoi.Bbox.MaxX - aoi.Bbox.MinX):F0} × {(aoi.Bbox.MaxY - aoi.Bbox.MinY):F0} m)");

            try
            {
                // Município cuja nuvem cobre a área (só em SIRGAS 2000 / UTM 22S).
                string muniNuvem = georef.Epsg == 31982
                    ? await MunicipioNuvemNoLocal(aoi.Bbox, true, false) : null;
                if (muniNuvem == null)
                {
                    Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos publicada cobre esta área — não dá para gerar o MDT aqui.\n");
                    return;
                }

                // Só as curvas: o DXF que o servidor entrega é exatamente o que se insere,
                // com o município da nuvem em vez do da sessão.
                await BaixarCurvas(aoi, muniNuvem);
            }
            catch (GalmeRen.VelbeLia.Core.Api.AoiForaDoLimiteException okm) { AoiGrande(okm); }
            catch (Exception ex) { Erro(ex); }
        }

        // GMVETORES: abre o catálogo de camadas vetoriais, delimita uma área e recorta.
        [CommandMethod("GMVETORES")]
        public async void Vetores()
        {
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            List<DatasetGeoNode> selecionados;
            using (var f = new Ui.CatalogoForm())
            {
                if (ZwSoft.ZwCAD.ApplicationServices.Application.ShowModalDialog(f)
                        != System.Windows.Forms.DialogResult.OK) return;
                selecionados = f.Selecionados;
            }
            // Non-vector selections are dropped. A null selection from the form is treated like an
            // empty one.
            var vetores = selecionados?.Where(d => d.EhVetor).ToList();
            if (vetores == null || vetores.Count == 0)
            {
                Ed.WriteMessage("\nSelecione ao menos uma camada vetorial.\n");
                return;
            }
            // Layers are processed one after another. Each one prompts for its own area and waits
            // for its download before the next starts.
            foreach (var c in vetores)
                await BaixarVetores(c.Alternate);
        }

        // Delimita a área e baixa as feições do WFS como GeoJSON, inserindo-as no CAD.
        async Task BaixarVetores(string typeName)
        {
            Ed.WriteMessage($"\nGeoMunicípios · {typeName} - delimite a área.");
            GeorefTransform georef = LerGeoref();
            // Mostra o limite do conjunto de dados, quando ele é conhecido.
            var recurso = PluginApp.Datasets?.FirstOrDefault(
                d => string.Equals(d.Alternate, typeName, StringComparison.OrdinalIgnoreCase));
            // The dataset outline is drawn only when the type name matches a known dataset,
            // compared without regard to case.
            if (recurso != null) MostrarLimiteRecurso(recurso, georef, null, null);

            // Retângulo de recorte no desenho.
            AoiHelper.Aoi aoi = AoiHelper.Pedir(Ed, georef, mostrarCoordenadas: false);
            if (aoi == null) return;

            try
            {
                // Até 20 000 feições por consulta.
                var features = await PluginApp.Wfs.GetFeaturesAsync(
                    PluginApp.MunicipioAtual, typeName, aoi.Bbox, georef.Epsg, 20000);
                if (features.Count == 0)
                {
                    Ed.WriteMessage("\nNenhuma feição encontrada nesta área.\n");
                    return;
                }

                // O que vier do WFS é gravado na sessão de edição como base para a diferença.
                PluginApp.Sessao.AdicionarSnapshot(features);

                // The entity count can differ from the feature count, because one feature may
                // produce several entities.
                int entidades = GeoJsonFactory.CriarVetores(features, georef);
                string camada = GeoJsonFactory.CamadaPara(typeName);
                Ed.WriteMessage($"\n✔ {features.Count} feições ({entidades} entidades) em {camada}. " +
                                "Edite e use GMENVIAR para gravar no servidor.\n");

                GalmeRen.VelbeLia.ZWCAD.Paleta.PaletaVelbeLia.Mostrar();
            }
            catch (Exception ex) { Erro(ex); }
        }

        // Envio sempre explícito: nada altera o banco sem o usuário.
        [CommandMethod("GMENVIAR")]
        public async void Enviar()
        {
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            var sessao = PluginApp.Sessao;
            int novos = 0;
            if (sessao != null)
            {
                // New objects are sent first and separately. If that fails, the altered and
                // deleted ones are not sent either.
                try { novos = await EnviarNovasAsync(sessao); }
                catch (Exception ex) { Erro(ex); return; }
            }
            // Pending edits are checked only after the new objects have gone. A session with only
            // new objects ends here.
            if (sessao == null || !sessao.TemPendencias)
            {
                Ed.WriteMessage(novos > 0
                    ? "\n✔ Objetos novos enviados.\n" : "\nNenhuma alteração pendente.\n");
                return;
            }

            try
            {
                // Agrupa por camada e persiste as pendências: alterados e excluídos.
                foreach (var grupo in sessao.Features.Values
                             .Where(f => f.Estado == EstadoFeature.Alterada || f.Estado == EstadoFeature.Excluida)
                             .GroupBy(f => f.Camada))
                {
                    string xml = TransactionBuilder.MontarPorCamada(
                        grupo.Key,
                        alterados: grupo.Where(f => f.Estado == EstadoFeature.Alterada),
                        excluidos: grupo.Where(f => f.Estado == EstadoFeature.Excluida));

                    var r = await PluginApp.Wfs.EnviarTransactionAsync(xml);
                    Ed.WriteMessage($"\n{grupo.Key}: {r.Atualizados} atualizadas, {r.Excluidos} excluídas.");
                }
                Ed.WriteMessage("\n✔ Alterações enviadas.\n");
            }
            catch (Exception ex) { Erro(ex); }
        }

        // GMCATALOGO mostra a paleta.
        [CommandMethod("GMCATALOGO")]
        public void Catalogo()
        {
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
            GalmeRen.VelbeLia.ZWCAD.Paleta.PaletaVelbeLia.Mostrar();
        }

        // GMRIBBON - força a criação da faixa de opções e a exibe.
        [CommandMethod("GMRIBBON")]
        public void Ribbon()
        {
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
            GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonBuilder.Forcar();
        }

        // GMDIAG - mostra por que a ribbon pode não aparecer. Escreve no painel de
        // comandos do ZWCAD; não depende da própria ribbon, então sempre funciona.
        [CommandMethod("GMDIAG")]
        public void Diagnostico()
        {
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Empty when the assembly embeds no resources, and then reported as "NENHUM".
            string embutidos = string.Join(", ", asm.GetManifestResourceNames());

            Ed.WriteMessage("\n──────── GeoMunicípios · diagnóstico ────────");
            Ed.WriteMessage("\nDLL: " + asm.Location);
            Ed.WriteMessage($"\nVersão: {asm.GetName().Version}");
            Ed.WriteMessage($"\nRibbon disponível: {GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonBuilder.Disponivel}");
            Ed.WriteMessage($"\nRibbon criada: {GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonBuilder.Criada}");
            Ed.WriteMessage("\nÚltimo erro: " + (GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonBuilder.UltimoErro ?? "(nenhum)"));
            Ed.WriteMessage("\nÍcones embutidos: " + (string.IsNullOrEmpty(embutidos) ? "NENHUM" : embutidos));
            Ed.WriteMessage($"\nMapa dinâmico: {(GalmeRen.VelbeLia.ZWCAD.Entidades.MapaDinamico.Ativo ? "ativo" : "inativo")} " +
                            $"({GalmeRen.VelbeLia.ZWCAD.Entidades.MapaDinamico.Quantidade} camada(s))");
            // PluginApp.UrlAtual is shown only when authentication exists and reports connected.
            Ed.WriteMessage("\nConectado: " + (PluginApp.Auth != null && PluginApp.Auth.EstaConectado ? PluginApp.UrlAtual : "não"));
            Ed.WriteMessage($"\nCatálogo EPSG: {GalmeRen.VelbeLia.Core.Crs.CrsCatalog.Todos.Count} sistemas");
            Ed.WriteMessage("\n──────────────────────────────────────\n");
        }

        // GMGEOPORTAL - mostra o geoportal do município conectado numa paleta do
        // ZWCAD, sem depender do navegador.
        [CommandMethod("GMGEOPORTAL")]
        public void Geoportal()
        {
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;

            string url = PluginApp.UrlAtual;
            // Without a URL there is no municipality to open, so the palette is never shown.
            if (string.IsNullOrEmpty(url))
            {
                Ui.Mensagem.Mostrar(null,
                    "Conecte-se a um município antes de abrir o geoportal.",
                    "GeoMunicípios", Ui.Mensagem.Tipo.Aviso);
                return;
            }

            Ed.WriteMessage("\nAbrindo o geoportal de " + PluginApp.MunicipioAtual + "...\n");
            Ui.GeoportalPalette.Mostrar(url);
        }

        // GMMAPADIAG - mostra se e quantas vezes o redesenho dinâmico foi executado.
        // Só mede; não altera nada.
        [CommandMethod("GMMAPADIAG")]
        public void MapaDiagnostico()
        {
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;

            Ed.WriteMessage("\n────── GeoMunicípios · mapa dinâmico ──────");
            Ed.WriteMessage("\nAtivo: " + (MapaDinamico.Ativo ? "sim" : "não") +
                            $"   camadas: {MapaDinamico.Quantidade}");
            Ed.WriteMessage($"\nDisparos do gatilho: {MapaDinamico.Disparos}");
            Ed.WriteMessage($"\nRedesenhos concluídos: {MapaDinamico.Redesenhos}");
            Ed.WriteMessage($"\nFalhas: {MapaDinamico.Falhas}");
            Ed.WriteMessage("\nÚltima falha: " + (MapaDinamico.UltimaFalha ?? "(nenhuma)"));
            Ed.WriteMessage("\n  disparos em 0  → o gatilho não roda");
            Ed.WriteMessage("\n  disparos > 0 e redesenhos em 0 → a vista não é considerada alterada");
            Ed.WriteMessage("\n  falhas > 0 → veja a mensagem acima");
            Ed.WriteMessage("\n───────────────────────────────────────────\n");
        }

        // GMORTO: delimita um retângulo no desenho, recorta a ortofoto no servidor
        // e a anexa georreferenciada.
        [CommandMethod("GMORTO")]
        public async void Orto()
        {
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
            if (!Conferir()) return;

            GeorefTransform georef = LerGeoref();
            GarantirUnidade(georef);

            // Um retângulo no desenho, como GMVETORES faz.
            AoiHelper.Aoi aoi = AoiHelper.Pedir(Ed, georef, mostrarCoordenadas: false);
            if (aoi == null) return;

            var esc = Tarefa("Ortofoto", "recorte da ortofoto no servidor",
                new(string, int)[] { ("Servidor: recortando a ortofoto", 70),
                                     ("Baixando a imagem", 20),
                                     ("Anexando no desenho", 10) });
            try
            {
                Passo(0, aoi.Bbox.AreaHa.ToString("F2") + " ha");
                // Resolução padrão de entrega: 5 cm/px.
                var job = await PluginApp.Api.RecorteOrtoAsync(PluginApp.MunicipioAtual, aoi.Bbox, 5, "tif_cog");
                job = await PluginApp.Api.AguardarJobAsync(job.JobId,
                            Progresso("Ortofoto"), CancellationToken.None, 1500, VigiaJobMs);

                string destino = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "orto", aoi.Bbox, ".tif");
                Passo(1, null);
                await PluginApp.Api.BaixarAsync(job, destino, CancellationToken.None);
                // The file is registered in the cache only after the download has finished.
                PluginApp.Cache.Registrar(PluginApp.MunicipioAtual, destino, aoi.Bbox);
                Passo(2, null);

                // The raster is placed using the requested area's box, not by reading bounds from
                // the file.
                EntityFactory.AnexarRaster(destino, aoi.Bbox, LerGeoref(), "OrtoImagem Georreferenciada");

                Ed.WriteMessage("\n✔ Ortofoto anexada.\n");
            }
            catch (GalmeRen.VelbeLia.Core.Api.AoiForaDoLimiteException okm)
            {
                // The task shows a short reason before the area-limit dialog appears. Dispose in
                // finally closes it on every path.
                esc?.Falhar("Área acima do limite do servidor");
                AoiGrande(okm);
            }
            catch (Exception ex) { esc?.Falhar(Resumo1(ex.Message)); Erro(ex); }
            finally { esc?.Dispose(); }
        }
    }
}
