using System;
using System.Collections.Generic;
using System.IO;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.ApplicationServices.Core;
using ZwSoft.ZwCAD.Geometry;
using Document = ZwSoft.ZwCAD.ApplicationServices.Document;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Fase ortofoto — fixa PERMANENTE: grava blocos PNG em disco (pasta irmã do .gm)
    /// ou um jp2 georreferenciado, e insere imagens raster (RasterImage) no desenho.
    /// </summary>
    public static class OrtofotoFixa
    {
        /// <summary>Tamanho do bloco em pixels no nível base (4096).</summary>
        private const int BlocoPx = 4096;

        private static PedidoFixacao _pendente;

        /// <summary>
        /// Anexa imagens raster do nível base do pacote .gm.
        /// Grava PNGs em pasta ao lado do .gm e insere RasterImage na camada indicada.
        /// </summary>
        /// <param name="areaFix">Se informado, usa este bbox para fixar (ex.: área digitada),
        /// em vez da área interna do .gm.</param>
        public static int Anexar(PacoteGm pacote, GeorefTransform georef, string caminhoGm, string nomeCamada,
            GalmeRen.VelbeLia.Core.Models.Bbox areaFix = null,
            List<GalmeRen.VelbeLia.Core.Api.PacoteGm.PontoGm> poligono = null)
        {
            // The last entry of Niveis is used as the base level, and its resolution sets the
            // block size. An empty Niveis list throws here.
            GalmeRen.VelbeLia.Core.Api.PacoteGm.NivelGm nivelBase =
                pacote.Niveis[pacote.Niveis.Count - 1];

            double resBase = nivelBase.Resolucao;
            GalmeRen.VelbeLia.Core.Models.Bbox area = areaFix ?? pacote.Area;

            // Polígono só se tiver pelo menos 3 vértices (uma área / um ponto não rasteriza).
            List<GalmeRen.VelbeLia.Core.Api.PacoteGm.PontoGm> poli =
                poligono != null && poligono.Count > 2 ? poligono
                : (pacote.Poligono.Count > 2 ? pacote.Poligono : null);

            // This is the ground size of one block, from resolution times 4096 px. For example, a
            // resolution of 0.1 gives 409.6 units per block side, so an area 1000 units wide needs
            // ceil(2.44) = 3 columns.
            double tamanhoUnidadePx = resBase * BlocoPx;

            // Math.Max keeps at least one column, and one row below, even when the area has zero
            // or negative width or height.
            int colunas = Math.Max(1, (int)Math.Ceiling(
                (area.MaxX - area.MinX) / tamanhoUnidadePx));
            int linhas = Math.Max(1, (int)Math.Ceiling(
                (area.MaxY - area.MinY) / tamanhoUnidadePx));

            string pastaPng = caminhoGm + ".blocos";
            Directory.CreateDirectory(pastaPng);

            // Nome de arquivo seguro (sem caracteres proibidos)
            string baseNome = Path.GetFileNameWithoutExtension(caminhoGm);
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                baseNome = baseNome.Replace(c, '_');
            }

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            int fixadas = 0;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, nomeCamada);

                // Dicionário de imagens do DWG (raiz do banco, categoria ACAD_IMAGE_DICT)
                ObjectId imageDictId = RasterImageDef.GetImageDictionary(db);
                if (imageDictId.IsNull)
                {
                    imageDictId = RasterImageDef.CreateImageDictionary(db);
                }
                DBDictionary imageDict = (DBDictionary)tr.GetObject(imageDictId, OpenMode.ForWrite);

                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                for (int j = 0; j < linhas; j++)
                {
                    for (int k = 0; k < colunas; k++)
                    {
                        // Rows run from the top (MaxY) downward and columns from the left. The
                        // last row and column are clipped to the area, so with 409.6 unit blocks
                        // on a 1000 unit width the third block spans only 180.8 units.
                        GalmeRen.VelbeLia.Core.Models.Bbox blocoBbox =
                            new GalmeRen.VelbeLia.Core.Models.Bbox
                            {
                                MinX = area.MinX + k * tamanhoUnidadePx,
                                MaxX = Math.Min(area.MaxX, area.MinX + (k + 1) * tamanhoUnidadePx),
                                MaxY = area.MaxY - j * tamanhoUnidadePx,
                                MinY = Math.Max(area.MinY, area.MaxY - (j + 1) * tamanhoUnidadePx)
                            };

                        // The file name carries the row and column, so each block of one .gm gets
                        // its own PNG in the shared .blocos folder.
                        string pngBloco = Path.Combine(
                            pastaPng, string.Format("{0}_{1}_{2}.png", baseNome, j, k));

                        int pxBloco = MosaicoGm.MontarBloco(pacote, nivelBase.Id, resBase,
                            blocoBbox, pngBloco, poli);

                        // MontarBloco returns 0 pixels when the block falls wholly outside the
                        // clipping polygon. No image definition or entity is created for it, and
                        // it is not counted.
                        if (pxBloco == 0)
                        {
                            continue; // bloco sem cobertura (poligonal) -> pula
                        }

                        // Nome DENTRO do ACAD_IMAGE_DICT (nada de criar pasta de dicionário).
                        string imgDictName = string.Format("GMFIX_{0}_{1}_{2}", baseNome, j, k);

                        RasterImageDef imgDef = new RasterImageDef
                        {
                            SourceFileName = pngBloco
                        };
                        imgDef.Load();
                        ObjectId imgDefId = imageDict.SetAt(imgDictName, imgDef);
                        tr.AddNewlyCreatedDBObject(imgDef, true);

                        double xMin = blocoBbox.MinX;
                        double xMax = blocoBbox.MaxX;
                        double yMax = blocoBbox.MaxY;
                        double yMin = blocoBbox.MinY;

                        (double x, double y, double z) wMinMin =
                            georef.MundoParaDesenho(xMin, yMin, 0.0);
                        double baseX = wMinMin.x;
                        double baseY = wMinMin.y;

                        (double x, double y, double z) wMaxMin =
                            georef.MundoParaDesenho(xMax, yMin, 0.0);
                        double uX = wMaxMin.x;
                        double uY = wMaxMin.y;

                        (double x, double y, double z) wMinMax =
                            georef.MundoParaDesenho(xMin, yMax, 0.0);
                        double vX = wMinMax.x;
                        double vY = wMinMax.y;

                        RasterImage rasterImage = new RasterImage
                        {
                            Layer = nomeCamada
                        };
                        rasterImage.SetDatabaseDefaults();

                        rasterImage.ImageDefId = imgDefId;

                        // The orientation comes from three mapped corners: the origin at (MinX,
                        // MinY), u toward (MaxX, MinY) and v toward (MinX, MaxY). Any rotation or
                        // scale in the georef therefore carries into the image, not just a
                        // translation.
                        rasterImage.Orientation = new CoordinateSystem3d(
                            new Point3d(baseX, baseY, 0),
                            new Vector3d(uX - baseX, uY - baseY, 0),
                            new Vector3d(vX - baseX, vY - baseY, 0));

                        rasterImage.ShowImage = true;
                        rasterImage.DisplayOptions =
                            ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;

                        ms.AppendEntity(rasterImage);
                        tr.AddNewlyCreatedDBObject(rasterImage, true);
                        rasterImage.AssociateRasterDef(imgDef);

                        // Imagem vai para trás das demais entidades do desenho.
                        try
                        {
                            // This puts the image under the existing entities. A failure is
                            // swallowed, so the image still gets inserted, only possibly above
                            // other geometry.
                            DrawOrderTable dot = (DrawOrderTable)tr.GetObject(
                                ms.DrawOrderTableId, OpenMode.ForWrite);
                            ObjectIdCollection solo = new ObjectIdCollection();
                            solo.Add(rasterImage.ObjectId);
                            dot.MoveToBottom(solo);
                        }
                        catch { }
                        fixadas++;
                    }
                }

                tr.Commit();
            }

            // Oculta o contorno das imagens raster
            try
            {
                // IMAGEFRAME is a drawing-wide setting, so this hides the frame of every raster
                // image, not just the ones added here. A failure is ignored.
                Application.SetSystemVariable("IMAGEFRAME", 0);
            }
            catch { }

            // Desliga a camada da poligonal de corte.
            DesligarCamada("Poligonal de Corte - OrtoImagem Georreferenciada");

            // The view is zoomed only when at least one block was inserted. Regen runs in either
            // case.
            if (fixadas > 0)
            {
                // Enquadra a view no bbox da ortofoto
                Enquadrar(area, georef);
            }

            doc.Editor.Regen();
            return fixadas;
        }

        public static int Fixadas { get; private set; }

        public static string UltimoJp2 { get; private set; }

        /// <summary>
        /// Assinatura "do que foi fixado": resolução + bbox exato (+ hash do polígono).
        /// Nome de arquivo idêntico SÓ quando a combinação é a mesma — trocar a
        /// resolução ou o corte fixa um arquivo novo, do lado a lado.
        /// </summary>
        public static string ChaveArea(string camada, double resSaida,
            GalmeRen.VelbeLia.Core.Models.Bbox area,
            IList<GalmeRen.VelbeLia.Core.Api.PacoteGm.PontoGm> poligono)
        {
            string camadaSegura = camada ?? "ortofoto";
            // Only the text after the last ':' is kept, so "orto:ORTO_IND_CD_3" becomes
            // "ORTO_IND_CD_3". A null layer name falls back to "ortofoto".
            int sep = camadaSegura.LastIndexOf(':');
            if (sep >= 0)
            {
                camadaSegura = camadaSegura.Substring(sep + 1);
            }

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                camadaSegura = camadaSegura.Replace(c, '_');
            }

            // Mm arredondado: 4cm e 5cm são arquivos distintos, o mesmo valor repete.
            string chave = string.Format("{0}_{1}mm_{2}_{3}_",
                camadaSegura, (int)Math.Round(resSaida * 1000.0),
                (long)Math.Round(area.MinX), (long)Math.Round(area.MinY))
                + string.Format("{0}_{1}",
                    (long)Math.Round(area.MaxX), (long)Math.Round(area.MaxY));

            // Polygons with fewer than 3 vertices add no suffix, the same as having no polygon at
            // all.
            if (poligono != null && poligono.Count > 2)
            {
                // The hash uses vertex coordinates at 0.1 unit precision and depends on vertex
                // order. Overflow wraps (unchecked), and the modulo by 1000000007 keeps the suffix
                // to at most 10 digits.
                long hash = 17;
                foreach (GalmeRen.VelbeLia.Core.Api.PacoteGm.PontoGm p in poligono)
                {
                    hash = unchecked(hash * 31 + (long)Math.Round(p.X * 10.0) * 7
                        + (long)Math.Round(p.Y * 10.0));
                }
                chave += "_p" + (unchecked((ulong)hash) % 1000000007UL).ToString();
            }

            return chave;
        }

        /// <summary>
        /// Pasta do desenho salvo em disco; null para desenho novo nunca salvo
        /// (Drawing1.dwg).
        /// </summary>
        private static string PastaDoDesenho(Document doc)
        {
            try
            {
                string caminho = doc?.Name;
                // File.Exists is required because an unsaved drawing still has a name
                // (Drawing1.dwg) that does not exist on disk. That case returns null.
                if (!string.IsNullOrEmpty(caminho)
                    && Path.IsPathRooted(caminho) && File.Exists(caminho))
                {
                    return Path.GetDirectoryName(caminho);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Pasta onde o jp2 fica salvo. Desenho em disco -> &lt;desenho&gt;_VelbeLia,
        /// do lado do desenho (fica junto nos backups/transferências). Desenho novo
        /// nunca salvo -> pasta geral em Documentos.
        /// </summary>
        public static string PastaDestino(Document doc)
        {
            string pasta = PastaDoDesenho(doc);
            if (pasta != null)
            {
                return Path.Combine(pasta,
                    Path.GetFileNameWithoutExtension(doc.Name) + "_VelbeLia");
            }

            // Unsaved drawings share one folder per municipality. When no municipality is set,
            // "geopdg" is used as the folder name.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "VelbeLia", "ortofotos",
                PluginApp.MunicipioAtual ?? "geopdg");
        }

        /// <summary>
        /// Caminho que GRAVA no desenho: relativo à pasta do DWG — assim os dois
        /// vão juntos a qualquer pasta (pendrive, cliente, nuvem) sem quebrar o
        /// link. Fora da pasta do desenho, fica o absoluto mesmo.
        /// </summary>
        public static string CaminhoParaDesenho(Document doc, string absoluto)
        {
            string pasta = PastaDoDesenho(doc);
            if (pasta == null)
            {
                return absoluto;
            }

            // The trailing backslash stops a sibling folder from matching as a prefix.
            // "C:\obra2\x.jp2" does not start with "C:\obra\", so it stays absolute.
            string pastaBarra = pasta.TrimEnd('\\') + "\\";
            if (!absoluto.StartsWith(pastaBarra, StringComparison.OrdinalIgnoreCase))
            {
                return absoluto;
            }

            // A file inside the drawing folder is stored as ".\sub\x.jp2", relative to the DWG.
            return ".\\" + absoluto.Substring(pastaBarra.Length);
        }

        /// <summary>
        /// Gera UM jp2 georreferenciado (região = área inteira + polígono + resolução
        /// escolhida), persistente na pasta de destino do desenho. Reaproveita o mesmo
        /// arquivo se a área (bbox + polígono + resolução) é a mesma e o .gm
        /// não mudou. A inserção no desenho acontece DEPOIS, no thread do ZWCAD.
        /// </summary>
        /// <param name="caminhoGm">Pacote com os tiles (somente leitura aqui).</param>
        /// <param name="camada">Identificador da camada (ex.: orto:ORTO_IND_CD_3) — entra no nome do arquivo.</param>
        public static async System.Threading.Tasks.Task<string> FixarJp2Async(
            string caminhoGm, string camada, GeorefTransform georef, string nomeCamada,
            Bbox area, List<GalmeRen.VelbeLia.Core.Api.PacoteGm.PontoGm> poligono,
            double resSaida, IProgress<int> progresso)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;

            // Polígono: o da seleção; cai para o do pacote se a seleção veio nula.
            List<GalmeRen.VelbeLia.Core.Api.PacoteGm.PontoGm> poli =
                poligono != null && poligono.Count > 2 ? poligono : null;
            if (poli == null)
            {
                using (GalmeRen.VelbeLia.Core.Api.PacoteGm pacote =
                    GalmeRen.VelbeLia.Core.Api.PacoteGm.Abrir(caminhoGm))
                {
                    poli = pacote.Poligono.Count > 2 ? pacote.Poligono : null;
                }
            }

            string chave = ChaveArea(camada, resSaida, area, poli);
            string jp2 = Path.Combine(PastaDestino(doc), chave + ".jp2");

            // Cache por área+resolução+recorte (MS-28): existe jp2 na pasta do
            // desenho para esta combinação -> reusa, sem refazer nem perguntar.
            // Resolução nova no mesmo desenho = arquivo novo do lado (MS-29).
            // .gm mais novo que o jp2 = refaz (tiles atualizados sairiam velhos).
            bool gerar = !File.Exists(jp2)
                || File.GetLastWriteTimeUtc(jp2) < File.GetLastWriteTimeUtc(caminhoGm);

            if (gerar)
            {
                // Nunca sobrescreve: gerado agora dá um nome livre.
                jp2 = RecorteLocal.DestinoLivre(jp2);
                Action<int> reportDraw = p => progresso?.Report(p);
                List<(double X, double Y)> pts = poli?.ConvertAll(v => (v.X, v.Y));
                // The jp2 is generated off the calling thread. Progress callbacks arrive through
                // the IProgress passed in, which may be null.
                await System.Threading.Tasks.Task.Run(() =>
                    GalmeRen.VelbeLia.Core.Formatos.OgrExterno.GerarOrtofotoJp2(
                        caminhoGm, jp2, area.MinX, area.MinY, area.MaxX, area.MaxY, resSaida, pts, reportDraw));
            }

            progresso?.Report(100);
            // Size is integer MB, so files under 1 MB log as 0.
            Diag.M("OrtofotoFixa: imagem " + (gerar ? "gerada" : "reaproveitada") + " " + jp2 + " (" + (new FileInfo(jp2).Length / 1048576).ToString() + " MB)");
            // There is a single pending slot. A second call before the command runs replaces the
            // first request, and only the last one gets inserted.
            _pendente = new PedidoFixacao
            {
                Jp2 = jp2,
                Chave = chave,
                Area = area,
                Georef = georef,
                Camada = nomeCamada
            };

            // Inserção no thread principal do ZWCAD, via comando.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_GMORTOFIXAR ", true, false, false);
            return jp2;
        }

        /// <summary>Insere a imagem do jp2 pendente. Chamado pelo comando disparado em
        /// FixarJp2Async, no thread principal do ZWCAD.</summary>
        public static void InserirPendente()
        {
            // The request is taken and cleared first, so a repeated run of the command with
            // nothing pending does nothing.
            PedidoFixacao pedido = _pendente;
            _pendente = null;
            if (pedido == null)
            {
                return;
            }

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string pathDesenho = CaminhoParaDesenho(doc, pedido.Jp2);
            int removidas = 0;
            bool carregouR8 = false;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, pedido.Camada);

                ObjectId imageDictId = RasterImageDef.GetImageDictionary(db);
                if (imageDictId.IsNull)
                {
                    imageDictId = RasterImageDef.CreateImageDictionary(db);
                }
                DBDictionary imageDict = (DBDictionary)tr.GetObject(imageDictId, OpenMode.ForWrite);

                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                // Uma imagem por área E resolução: regerar a mesma área na mesma
                // resolução substitui a anterior (nunca duas por cima
                // uma da outra gastando memória).
                string imgDictName = "GMORTO_" + pedido.Chave;
                // The dictionary name comes from the same key as the jp2 name. The same area,
                // resolution and clipping therefore always map to one definition.
                RasterImageDef imgDef;
                ObjectId imgDefId;

                // When the definition already exists, every model-space image that points at it is
                // erased before the new one is added. After this call exactly one image per key
                // remains in model space.
                if (imageDict.Contains(imgDictName))
                {
                    // Reusa a mesma RasterImageDef (fica uma só). O que sai sempre é a
                    // imagem antiga do desenho, mesmo quando é o mesmo arquivo.
                    imgDefId = imageDict.GetAt(imgDictName);
                    imgDef = (RasterImageDef)tr.GetObject(imgDefId, OpenMode.ForWrite);
                    foreach (ObjectId asid in ms)
                    {
                        // Checking the DXF class first avoids opening non-image entities as
                        // RasterImage.
                        if (asid.ObjectClass.DxfName != "IMAGE")
                        {
                            continue;
                        }
                        RasterImage velha = (RasterImage)tr.GetObject(asid, OpenMode.ForRead);
                        if (velha.ImageDefId == imgDefId)
                        {
                            velha.UpgradeOpen();
                            velha.Erase(); // poda da ortofoto antiga; as outras camadas ficam intactas
                            removidas++;
                        }
                    }
                    // A reused definition that is loaded is unloaded first, then always takes the
                    // current jp2 path and is loaded again, so a rebuilt file is read anew.
                    if (imgDef.IsLoaded) imgDef.Unload(true);
                    {
                        imgDef.SourceFileName = pedido.Jp2;
                        imgDef.Load();
                    }
                }
                else
                {
                    imgDef = new RasterImageDef { SourceFileName = pedido.Jp2 };
                    imgDefId = imageDict.SetAt(imgDictName, imgDef);
                    tr.AddNewlyCreatedDBObject(imgDef, true);
                    if (!imgDef.IsLoaded)
                    {
                        imgDef.Load();
                    }
                }

                // Caminho gravado: RELATIVO à pasta do desenho (portável).
                if (!string.Equals(imgDef.SourceFileName, pathDesenho, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        imgDef.SourceFileName = pathDesenho;
                    }
                    catch (Exception ex)
                    {
                        Diag.M("OrtofotoFixa: caminho relativo recusado (" + ex.Message + "), fica o absoluto");
                        pathDesenho = imgDef.SourceFileName;
                    }
                    if (!imgDef.IsLoaded)
                    {
                        // Plano B: nada de imagem sumindo — carrega com o absoluto.
                        try
                        {
                            imgDef.Load();
                        }
                        catch (Exception ex)
                        {
                            Diag.M("OrtofotoFixa: nao carregou pelo relativo (" + ex.Message + "), usa o absoluto");
                            imgDef.SourceFileName = pedido.Jp2;
                            pathDesenho = pedido.Jp2;
                            // This last Load is not guarded. If the absolute file cannot load
                            // either, the exception escapes and the transaction is not committed.
                            imgDef.Load();
                        }
                    }
                }

                (double X, double Y, double Z) onde = pedido.Georef.MundoParaDesenho(pedido.Area.MinX, pedido.Area.MinY, 0);
                double baseX = onde.X; double baseY = onde.Y;
                (double X, double Y, double Z) ondeU = pedido.Georef.MundoParaDesenho(pedido.Area.MaxX, pedido.Area.MinY, 0);
                double uX = ondeU.X; double uY = ondeU.Y;
                (double X, double Y, double Z) ondeV = pedido.Georef.MundoParaDesenho(pedido.Area.MinX, pedido.Area.MaxY, 0);
                double vX = ondeV.X; double vY = ondeV.Y;

                RasterImage raster = new RasterImage { Layer = pedido.Camada };
                raster.SetDatabaseDefaults();
                raster.ImageDefId = imgDefId;
                raster.Orientation = new CoordinateSystem3d(
                    new Point3d(baseX, baseY, 0),
                    new Vector3d(uX - baseX, uY - baseY, 0),
                    new Vector3d(vX - baseX, vY - baseY, 0));
                raster.ShowImage = true;
                raster.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                ms.AppendEntity(raster);
                tr.AddNewlyCreatedDBObject(raster, true);
                raster.AssociateRasterDef(imgDef);
                try
                {
                    DrawOrderTable dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                    ObjectIdCollection solo = new ObjectIdCollection();
                    solo.Add(raster.ObjectId);
                    dot.MoveToBottom(solo);
                }
                catch { }

                // The load state is read before commit, only for the log line.
                carregouR8 = imgDef.IsLoaded;
                tr.Commit();
            }

            try
            {
                Application.SetSystemVariable("IMAGEFRAME", 0);
            }
            catch { }

            DesligarCamada("Poligonal de Corte - OrtoImagem Georreferenciada");
            Enquadrar(pedido.Area, pedido.Georef);
            doc.Editor.Regen();

            // Fixadas counts only jp2 insertions made here. Anexar does not change it.
            Fixadas++;
            UltimoJp2 = pedido.Jp2;
            Diag.M("OrtofotoFixa: imagem inserida (carregada=" + carregouR8.ToString() + ", " + (removidas > 0 ? removidas.ToString() + " imagem(ns) da mesma área substituída(s)" : "novo") + ") caminho no desenho=" + pathDesenho);
            doc.Editor.WriteMessage("\n✔ ortofoto fixada (" + Path.GetFileName(pedido.Jp2)
                + (removidas > 0 ? ", substituiu a anterior" : "") + ").\n");
        }

        /// <summary>Dados para inserir a imagem no desenho (MS-14).</summary>
        public class PedidoFixacao
        {
            public string Jp2;
            /// <summary>
            /// This must equal the jp2 name without extension, since InserirPendente builds the
            /// dictionary name from it.
            /// </summary>
            public string Chave;          // mesma chave do nome do jp2 (ChaveArea)
            public Bbox Area;
            public GeorefTransform Georef;
            public string Camada;
        }

        private static void DesligarCamada(string nome)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The layer is looked up by its exact name. When it is missing nothing is
                    // changed, and the transaction still commits.
                    LayerTable lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    if (lt.Has(nome))
                    {
                        LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(lt[nome], OpenMode.ForWrite);
                        ltr.IsOff = true;
                    }
                    tr.Commit();
                }
            }
            catch
            {
                // camada não existe ou erro de permissão — não é grave, segue sem ela
            }
        }

        /// <summary>
        /// Aplica zoom na viewport do ZWCAD para mostrar a área geográfica da ortofoto
        /// (com 5% de folga).
        /// </summary>
        private static void Enquadrar(Bbox area, GeorefTransform georef)
        {
            ZwSoft.ZwCAD.EditorInput.Editor editor = Application.DocumentManager.MdiActiveDocument.Editor;

            (double x, double y, double z) canto1 = georef.MundoParaDesenho(area.MinX, area.MinY, 0.0);
            (double x, double y, double z) canto2 = georef.MundoParaDesenho(area.MaxX, area.MaxY, 0.0);

            double xMinDw = canto1.x, yMinDw = canto1.y;
            double xMaxDw = canto2.x, yMaxDw = canto2.y;

            // Abs is used so the width and height stay positive even if the georef flips an axis.
            double larguraDw = Math.Abs(xMaxDw - xMinDw);
            double alturaDw = Math.Abs(yMaxDw - yMinDw);

            // A zero-size area in drawing units has no view to set, so the zoom is skipped.
            if (larguraDw <= 0 || alturaDw <= 0)
            {
                return;
            }

            using (ViewTableRecord view = new ViewTableRecord())
            {
                view.CenterPoint = new Point2d((xMinDw + xMaxDw) / 2.0, (yMinDw + yMaxDw) / 2.0);
                // The 1.05 factor is the 5% margin. A 200 by 100 unit area gives a 210 by 105 view
                // around the same centre.
                view.Width = larguraDw * 1.05;
                view.Height = alturaDw * 1.05;
                editor.SetCurrentView(view);
            }
        }
    }
}
