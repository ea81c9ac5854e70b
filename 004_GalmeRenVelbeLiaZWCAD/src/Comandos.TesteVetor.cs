/*
 * Runs a scripted vector-import test driven by key=value lines in teste-vetor.txt, reporting every
 * step through Tv and always ending with T3Fim. It reads the settings, waits for a login, loads
 * the catalogue and WMS capabilities if they are missing, and writes a fixed georeference into the
 * active drawing. It then imports the chosen layer, zooms, and can take screenshots and run an
 * insert on test layers. The part also declares the planting-mode enum and several plain struct
 * layouts for input, callback and rectangle data.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using System.Collections.Generic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using System;
using System.Diagnostics;
using System.Globalization;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        public enum ModoPlantio
        {
            Pontos,
            Linha,
            Area
        }

        // Teste automatizado de importação vetorial, configurado por
        // teste-vetor.txt (linhas chave=valor) na pasta local do usuário.
        private async void TesteVetor()
        {
            try
            {
                // Any failure in the test is logged as an ERRO line with the exception. The 500 ms
                // wait and T3Fim still follow, so the run finishes the same way on success and on
                // failure.
                try
                {
                    string arq = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeLia", "teste-vetor.txt");
                    if (!File.Exists(arq))
                    {
                        Tv("sem teste-vetor.txt");
                        return;
                    }
                    // Only lines containing '=' count: the key is the text before the first '='
                    // and the value is the rest, both trimmed, so "detalhe = 1,2,3" gives detalhe
                    // → "1,2,3". A repeated key makes ToDictionary throw, which ends up as an ERRO
                    // line.
                    Dictionary<string, string> cfg = File.ReadAllLines(arq)
                        .Where(l => l.Contains("="))
                        .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
                    // A missing key yields null, which turns off the optional steps (tela,
                    // detalhe, inserir).
                    string Cfg(string chave) => cfg.TryGetValue(chave, out var valor) ? valor : null;

                    string tela = Cfg("tela");
                    Tv("inicio cad=AutoCAD versao=" + typeof(Comandos).Assembly.GetName().Version?.ToString()
                        + " cfg=" + string.Join(" ", cfg.Select(kv => kv.Key + "=" + kv.Value)));

                    var sw = Stopwatch.StartNew();
                    // The 60 s limit is checked only between passes. Each TentarAgora call can
                    // itself wait up to 25 s, so a pass that starts at 59 s may run until about 84
                    // s. The test continues even if the connection never comes up.
                    while ((PluginApp.Auth == null || !PluginApp.Auth.EstaConectado) && sw.ElapsedMilliseconds < 60000L)
                    {
                        if (AutoConexao.TentarAgora()) break;
                        await T3Esperar(2000);
                    }
                    Tv("conectado=" + (PluginApp.Auth?.EstaConectado ?? false).ToString()
                        + " portal=" + PluginApp.Auth?.BaseUrl
                        + " usuario=" + PluginApp.Auth?.Usuario
                        + " (" + sw.ElapsedMilliseconds.ToString() + "ms)");

                    // Datasets are fetched here only when a catalogue exists but no list was kept,
                    // for example when the listing failed during login.
                    if (PluginApp.Datasets == null && PluginApp.Catalogo != null)
                        PluginApp.GuardarDatasets(PluginApp.Catalogo, await PluginApp.Catalogo.ListarDatasetsAsync());

                    await T3Vigia.NaThreadDoCad();
                    // If camada is absent, Cfg returns null and only a dataset whose Alternate is
                    // null could match.
                    DatasetGeoNode ds = PluginApp.Datasets?.FirstOrDefault(d => d.Alternate == Cfg("camada"));
                    if (ds == null)
                    {
                        Tv("ERRO camada " + Cfg("camada") + " nao esta no catalogo ("
                            + (PluginApp.Datasets?.Count ?? 0).ToString() + " recursos)");
                        T3Fim();
                        return;
                    }

                    // The capabilities client is created once and reused, but CarregarAsync runs
                    // on every test.
                    if (PluginApp.Capabilities == null)
                        PluginApp.Capabilities = new WmsCapabilitiesClient(PluginApp.Auth);
                    await PluginApp.Capabilities.CarregarAsync();
                    await T3Vigia.NaThreadDoCad();

                    // The test always uses EPSG 31982. The georeference and the metre units are
                    // written while the document is locked, because both change the drawing
                    // database.
                    var geo = new GeorefTransform { Epsg = 31982 };
                    Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                    using (doc.LockDocument())
                    {
                        XDataHelper.GravarGeoref(geo);
                        GarantirMetros();
                    }

                    sw.Restart();
                    await CarregarVetor(ds, geo, geo.Epsg, true);
                    await T3Vigia.NaThreadDoCad();
                    Tv("importou em " + sw.ElapsedMilliseconds.ToString() + "ms; sessao="
                        + (PluginApp.Sessao?.Features.Count ?? 0).ToString() + " feicoes");
                    Resumo(doc, GeoJsonFactory.CamadaPara(ds.Alternate));
                    ZoomExtensao();
                    await T3Esperar(2500);
                    if (tela != null)
                        Foto(tela + "-geral.png");

                    // detalhe is "x,y,width" read with the invariant culture, so decimals use a
                    // dot. A count other than three skips the detail view, and a non-number throws
                    // into the catch.
                    double[] detalhe = Cfg("detalhe")?.Split(',')
                        .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    if (detalhe != null && detalhe.Length == 3)
                    {
                        // The box is width wide and 0.6 × width tall, centred on x,y. For example,
                        // 500000,7000000,200 gives half 100, X from 499900 to 500100 and Y from
                        // 6999940 to 7000060.
                        double meio = detalhe[2] / 2d;
                        ZoomParaExtensao(new Bbox
                        {
                            MinX = detalhe[0] - meio,
                            MinY = detalhe[1] - meio * 0.6,
                            MaxX = detalhe[0] + meio,
                            MaxY = detalhe[1] + meio * 0.6
                        }, geo);
                        await T3Esperar(3000);
                        if (tela != null)
                            Foto(tela + "-detalhe.png");
                    }

                    string inserir = Cfg("inserir");
                    if (inserir != null)
                    {
                        // Inserting runs only when the layer name contains "teste" in any case. A
                        // refused insert is logged, and the run still reaches OK.
                        if (ds.Alternate.IndexOf("teste", StringComparison.OrdinalIgnoreCase) < 0)
                            Tv("ERRO inserir recusado: a camada " + ds.Alternate + " nao e de teste");
                        else
                            await TesteVetorInserir(ds, geo, inserir, detalhe, tela);
                    }
                    Tv("OK");
                }
                catch (Exception ex)
                {
                    Tv("ERRO " + ex);
                }
                await T3Esperar(500);
                T3Fim();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A type tag followed by a union that holds either mouse or keyboard data.
        /// </summary>
        private struct NvEntrada
        {
            public int Tipo;
            public NvUniao U;
        }

        private struct NvMouse
        {
            public int Dx;
            public int Dy;
            public int Dados;
            public uint Flags;
            public uint Tempo;
            public nint Extra;
        }

        private struct NvPonto
        {
            public int X;
            public int Y;
        }

        private struct NvTecla
        {
            public ushort Vk;
            public ushort Scan;
            public uint Flags;
            public uint Tempo;
            public nint Extra;
        }

        /// <summary>
        /// Both members start at offset 0, so M and K share the same memory and writing one
        /// overwrites the other.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct NvUniao
        {
            [FieldOffset(0)]
            public NvMouse M;
            [FieldOffset(0)]
            public NvTecla K;
        }

        /// <summary>
        /// Callback shape taking two native-sized integers and returning whether to continue.
        /// </summary>
        private delegate bool TbEnumProc(nint h, nint l);

        private struct TbRect
        {
            public int L;
            public int T;
            public int R;
            public int B;
        }

        private struct RECT
        {
            public int L;
            public int T;
            public int R;
            public int B;
        }
    }
}
