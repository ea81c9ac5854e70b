using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Planta de localização como imagem raster no BricsCAD.
    /// Diagnóstico das transições (JPG↔PNG e overview↔local):
    /// cada passo da sequência Def.Load→AssociateRasterDef→Clip é gravado no
    /// log %LOCALAPPDATA%\VelbeLia\raster-diag.log com o estado antes/depois.
    /// </summary>
    public static class RasterHelper
    {
        static string SafePts(RasterImage img) { try { return img.GetClipBoundary().Count.ToString(); } catch (Exception e) { return "erro:" + e.GetType().Name; } }

        static readonly string Arq = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelbeLia", "raster-diag.log");
        static int _n;
        static int _clipLog;

        static void Log(string m)
        {
            try
            {
                // The log stops after about 400 calls per process, to bound the file's growth.
                if (_n++ > 400) return;
                Directory.CreateDirectory(Path.GetDirectoryName(Arq));
                File.AppendAllText(Arq, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + m + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Ponto de log na criação da definição; o Load só é feito depois que
        /// a def tem ObjectId no desenho (PosAdicionar).
        /// </summary>
        public static void PreCarregar(RasterImageDef def)
        {
            Log("def criada (sem Load antes de ir ao desenho): " + def.SourceFileName);
        }

        /// <summary>Depois de ter o ObjectId da def no desenho, carrega de vez.</summary>
        public static void PosAdicionar(RasterImageDef def)
        {
            try { Log("def adicionada ao desenho; Load()..."); def.Load();
                  Log("def.Load ok; IsLoaded=" + def.IsLoaded + " tamanho=" + def.Size); }
            catch (Exception e) { Log("def.Load FALHOU: " + e.Message); }
        }

        public static RasterImageDef ObterDef(Transaction tr, DBDictionary dict,
                                              string nome, string arquivo, out ObjectId defId)
        {
            if (dict.Contains(nome))
            {
                defId = dict.GetAt(nome);
                var def = (RasterImageDef)tr.GetObject(defId, OpenMode.ForWrite);
                try
                {
                    // The path is only reassigned when it differs, ignoring case, so an unchanged
                    // definition is just reloaded.
                    if (!string.Equals(def.SourceFileName, arquivo, StringComparison.OrdinalIgnoreCase))
                        def.SourceFileName = arquivo;
                    def.Load();
                }
                catch (Exception e) { Log("ObterDef: reuso falhou: " + e.Message); }
                return def;
            }
            var nova = new RasterImageDef { SourceFileName = arquivo };
            PreCarregar(nova);
            // SetAt happens before Load because the definition needs an ObjectId in the drawing
            // first.
            defId = dict.SetAt(nome, nova);
            tr.AddNewlyCreatedDBObject(nova, true);
            PosAdicionar(nova); // load depois do ObjectId existir
            return nova;
        }

        /// <summary>
        /// Garante que o cache de imagens (IMAGECACHEMAXMEMORY) comporte as
        /// imagens: tamanho delas + 256 MiB, até 8 GiB.
        /// </summary>
        public static void GarantirCache(long bytesImagens)
        {
            try
            {
                // Integer division floors the size. For example, 300.5 MiB of images becomes 300 +
                // 256 = 556 MiB, capped at 8192.
                long precisoMiB = bytesImagens / (1024 * 1024) + 256;
                long neededMB    = Math.Min(8192, precisoMiB);
                var atual = Convert.ToInt32(Application.GetSystemVariable("IMAGECACHEMAXMEMORY"));
                Log($"IMAGECACHEMAXMEMORY atual={atual} MiB, imagens={bytesImagens / (1024 * 1024)} MiB, preciso={neededMB}");
                if (atual < neededMB)
                {
                    // The cache is only ever raised, never lowered. The cap keeps the value within
                    // the short range.
                    Application.SetSystemVariable("IMAGECACHEMAXMEMORY", (short)neededMB);
                    Log("IMAGECACHEMAXMEMORY ajustado para " + neededMB + " MiB");
                }
            }
            catch (Exception e) { Log("GarantirCache falhou: " + e.Message); }
        }

        /// <summary>
        /// Associa a imagem à definição e define o recorte por toda a imagem.
        /// </summary>
        public static void Associar(RasterImage img, RasterImageDef def)
        {
            // Se o binding .NET não implementar AssociateRasterDef, segue sem associar.
            try { img.AssociateRasterDef(def); }
            catch (NotImplementedException) { }

            try
            {
                // The before/after clip lines are logged for the first five calls only. The
                // counter keeps counting after that.
                if (_clipLog++ < 5) Log("clip antes: IsClipped=" + img.IsClipped + " tipo=" + img.ClipBoundaryType + " pts=" + SafePts(img));
                img.SetClipBoundaryToWholeImage();
                if (_clipLog <= 5) Log("clip depois: IsClipped=" + img.IsClipped + " tipo=" + img.ClipBoundaryType + " pts=" + SafePts(img));
            }
            catch (Exception e)
            {
                Log("SetClipBoundaryToWholeImage falhou: " + e.GetType().Name + " " + e.Message);
            }
        }
    }
}
