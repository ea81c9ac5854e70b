/*
 * Places orthophoto imagery from a package into the active drawing as raster images on a given
 * layer, each tied to an image definition stored in the drawing's image dictionary. Anexar works
 * in one call: it cuts the area into PNG tiles next to the package file and inserts one image for
 * each tile that is not empty. The two-phase path splits the work. FixarJp2Async builds or reuses
 * a single .tif off the calling thread, stores the request in the static _pendente and queues the
 * _GMORTOFIXAR command string. InserirPendente then takes that request once and inserts or
 * replaces the image. Both paths orient images from three transformed corners, push them to the
 * bottom of the draw order, turn off the cut-polygon layer and zoom to the area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Fixa as ortofotos da PGD no desenho como imagens (RasterImage) referenciando arquivos PNG
    /// gravados FORA da PGD (pasta irmã <c>&lt;pgd&gt;.blocos</c>): a PGD não cresce. Cada bloco usa uma
    /// definição de imagem (RasterImageDef) nomeada pela área e pela posição do bloco.</summary>
    public static class OrtofotoFixa
    {
        /// <summary>
        /// Tile edge in pixels. In world units a tile spans resolution × 4096, so a resolution of
        /// 0.1 gives 409.6 units.
        /// </summary>
        private const int BlocoPx = 4096;

        /// <summary>Monta a ortofoto da área no nível mais fino do pacote (tiles PNG de 4096 px),
        /// grava os PNGs numa pasta irmã <c>&lt;pgd&gt;.blocos</c> (fora da PGD: o .gm NÃO cresce) e
        /// insere cada tile como uma RasterImage georreferenciada na camada indicada + enquadra a vista.
        /// Blocos sem conteúdo são pulados.</summary>
        public static int Anexar(PacoteGm pacote, GeorefTransform georef, string caminhoGm, string nomeCamada, Bbox? areaFix = null, List<PacoteGm.PontoGm>? poligono = null)
        {
            // resolução mais fina do pacote (último nível)
            PacoteGm.NivelGm ortNivel = pacote.Niveis[pacote.Niveis.Count - 1];
            // The last entry of Niveis is taken as the finest level. An empty Niveis list throws
            // here.
            double baseRes = ortNivel.Resolucao;
            Bbox b = areaFix ?? pacote.Area;
            // Clip polygon choice: the argument if it has at least three vertices, else the
            // package polygon under the same test, else null, meaning no clipping.
            List<PacoteGm.PontoGm>? poly = (poligono != null && poligono.Count > 2) ? poligono : (pacote.Poligono.Count > 2 ? pacote.Poligono : null);
            double tileUnits = baseRes * BlocoPx;
            // Tile grid size, for example a width of 1000 with 409.6-unit tiles gives
            // Ceiling(2.44) = 3 columns. Math.Max keeps at least one row and column even for a
            // zero-size area.
            int tCols = Math.Max(1, (int)Math.Ceiling((b.MaxX - b.MinX) / tileUnits));
            int tRows = Math.Max(1, (int)Math.Ceiling((b.MaxY - b.MinY) / tileUnits));
            // PNGs go to "<package path>.blocos". The prefix has invalid file-name characters
            // replaced by '_' so it can appear in file and definition names.
            string blocosDir = caminhoGm + ".blocos";
            Directory.CreateDirectory(blocosDir);
            string prefixo = Path.GetFileNameWithoutExtension(caminhoGm);
            foreach (char c in Path.GetInvalidFileNameChars()) prefixo = prefixo.Replace(c, '_');
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            int inseridos = 0;
            // The document lock and single transaction cover every database change. Nothing is
            // committed until all tiles are processed.
            using (doc.LockDocument())
            {
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(t, db, nomeCamada, null);
                // pegar/criar o dicionário nomeado de definições de imagem do DB
                ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
                DBDictionary dict = (DBDictionary)t.GetObject(dictId, OpenMode.ForWrite);
                BlockTableRecord ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                for (int jr = 0; jr < tRows; jr++)
                {
                    for (int ic = 0; ic < tCols; ic++)
                    {
                        // Rows run down from MaxY and columns right from MinX. The last row and
                        // column are clipped to b. With MinX 0, MaxX 1000 and 409.6-unit tiles, ic
                        // = 2 gives 819.2..1000.
                        Bbox t0 = new Bbox
                        {
                            MinX = b.MinX + ic * tileUnits,
                            MaxX = Math.Min(b.MaxX, b.MinX + (ic + 1) * tileUnits),
                            MaxY = b.MaxY - jr * tileUnits,
                            MinY = Math.Max(b.MinY, b.MaxY - (jr + 1) * tileUnits)
                        };
                        // Row and column in the file name keep tiles distinct. The definition name
                        // on the following lines reuses the same suffix.
                        string blocoPng = Path.Combine(blocosDir, $"{prefixo}_{jr}_{ic}.png");
                        // A return of 0 skips the tile, so no definition or image is created for
                        // it.
                        if (MosaicoGm.MontarBloco(pacote, ortNivel.Id, baseRes, t0, blocoPng, poly) == 0) continue;
                        string defName = $"GMFIX_{prefixo}_{jr}_{ic}";
                        RasterImageDef def = new RasterImageDef { SourceFileName = blocoPng };
                        def.Load();
                        ObjectId defId = dict.SetAt(defName, def);
                        t.AddNewlyCreatedDBObject(def, true);
                        (double sx, double sy, _) = georef.MundoParaDesenho(t0.MinX, t0.MinY, 0);
                        (double bx, double by, _) = georef.MundoParaDesenho(t0.MaxX, t0.MinY, 0);
                        (double ux, double vy, _) = georef.MundoParaDesenho(t0.MinX, t0.MaxY, 0);
                        RasterImage img = new RasterImage();
                        img.SetDatabaseDefaults();
                        img.Layer = nomeCamada;
                        img.ImageDefId = defId;
                        // Origin is the transformed lower-left corner, the U vector points to the
                        // transformed lower-right corner and the V vector to the transformed
                        // upper-left one. The image therefore fills the tile in drawing
                        // coordinates under whatever scale or rotation MundoParaDesenho applies.
                        img.Orientation = new CoordinateSystem3d(
                            new Point3d(sx, sy, 0),
                            new Vector3d(bx - sx, by - sy, 0),
                            new Vector3d(ux - sx, vy - sy, 0));
                        // imagem pode nascer desligada: liga a exibição explicitamente
                        img.ShowImage = true;
                        // Transparent is requested alongside Show for the display.
                        img.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                        ms.AppendEntity(img);
                        t.AddNewlyCreatedDBObject(img, true);
                        // The raster association is made only after the image is in model space
                        // and registered with the transaction.
                        img.AssociateRasterDef(def);
                        // vetores por cima: manda para o FUNDO do desenho, assim o mapa (importado depois) fica visível sobre a ortofoto
                        try { DrawOrderTable dot = (DrawOrderTable)t.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite); var desenhaNoFundo = new ObjectIdCollection(); desenhaNoFundo.Add(img.ObjectId); dot.MoveToBottom(desenhaNoFundo); } catch { }
                        inseridos++;
                    }
                }
                // One commit publishes all definitions and images together.
                t.Commit();
            }
            }
            // These display steps run after the commit. A failure setting IMAGEFRAME is ignored.
            try { Application.SetSystemVariable("IMAGEFRAME", 0); } catch { }
            DesligarCamada("Poligonal de Corte - OrtoImagem Georreferenciada");
            // Zooming happens only when at least one tile was inserted.
            if (inseridos > 0) Enquadrar(b, georef);
            doc.Editor.Regen();
            QuadroImagem.Desligar();
            return inseridos;
        }

        /// <summary>
        /// Incremented once for each completed InserirPendente. UltimoJp2 keeps the file path of
        /// that last insertion.
        /// </summary>
        public static int Fixadas { get; private set; }
        public static string? UltimoJp2 { get; private set; }

        /// <summary>Chave da área: camada, resolução e bbox arredondados; com polígono, acrescenta um hash
        /// dos vértices (dois recortes com mesmo bbox mas formas diferentes geram nomes distintos).</summary>
        public static string ChaveArea(string camada, double resSaida, Bbox area, System.Collections.Generic.IList<PacoteGm.PontoGm>? poligono)
        {
            // Only the text after the last ':' is kept, so "pgd:orto" becomes "orto". A null layer
            // name becomes "ortofoto".
            string pgd = camada ?? "ortofoto";
            int seg = pgd.LastIndexOf(':');
            if (seg >= 0) pgd = pgd.Substring(seg + 1);
            foreach (char c in Path.GetInvalidFileNameChars()) pgd = pgd.Replace(c, '_');
            // For example, "orto" at resolution 0.25 with area 1000.4, 2000.6, 1500, 2500 gives
            // "orto_250mm_1000_2001_1500_2500".
            var chave = $"{pgd}_{(int)Math.Round(resSaida * 1000)}mm_{(long)Math.Round(area.MinX)}_{(long)Math.Round(area.MinY)}_{(long)Math.Round(area.MaxX)}_{(long)Math.Round(area.MaxY)}";
            if (poligono != null && poligono.Count > 2)
            {
                long h = 17;
                // Vertices are taken at 0.1-unit precision and multiplication wraps silently.
                // Vertex order changes the hash.
                foreach (var p in poligono) h = unchecked(h * 31 + (long)Math.Round(p.X * 10) * 7 + (long)Math.Round(p.Y * 10));
                // The cast to ulong and the modulus keep the suffix non-negative and at most 10
                // digits.
                chave += "_p" + unchecked((ulong)h % 1000000007ul);
            }
            return chave;
        }

        /// <summary>Pasta do desenho aberto (irmã do .dwg), ou null se o desenho ainda não foi salvo.</summary>
        private static string? PastaDoDesenho(Document? doc)
        {
            // Yields a folder only for a rooted path to an existing file. Any exception falls
            // through to null.
            try { string nome = doc?.Name; if (!string.IsNullOrEmpty(nome) && Path.IsPathRooted(nome) && File.Exists(nome)) return Path.GetDirectoryName(nome); } catch { }
            return null;
        }

        /// <summary>Pasta irmã do desenho aberto (&lt;nome_do_dwg&gt;_VelbeLia). Sem desenho salvo, cai na
        /// pasta geral de ortofotos por município (absoluto).</summary>
        public static string PastaDestino(Document doc)
        {
            string? dir = PastaDoDesenho(doc);
            // For C:\proj\a.dwg the result is C:\proj\a_VelbeLia.
            if (dir != null) return Path.Combine(dir, Path.GetFileNameWithoutExtension(doc.Name) + "_VelbeLia");
            // The fallback sits under My Documents and uses "geopdg" when no municipality is set.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VelbeLia", "ortofotos", PluginApp.MunicipioAtual ?? "geopdg");
        }

        /// <summary>Caminho no desenho: relativo (".\pasta\arquivo.tif") quando fica dentro da pasta do
        /// desenho; absoluto quando fica fora.</summary>
        public static string CaminhoParaDesenho(Document? doc, string absoluto)
        {
            string? dir = PastaDoDesenho(doc);
            if (dir == null) return absoluto;
            // The trailing backslash stops C:\proj from matching C:\proj2.
            // C:\proj\a_VelbeLia\x.tif becomes .\a_VelbeLia\x.tif, and the prefix test ignores
            // case.
            string raiz = dir.TrimEnd('\\') + "\\";
            return absoluto.StartsWith(raiz, StringComparison.OrdinalIgnoreCase) ? ".\\" + absoluto.Substring(raiz.Length) : absoluto;
        }

        /// <summary>1ª fase (fora do main thread): garante o .tif (reaproveita o já gravado no disco quando não
        /// é mais antigo que o pacote) e guarda o pedido pra 2ª fase, que roda dentro da sessão de comando
        /// (<see cref="InserirPendente"/>) disparada via SendStringToExecute.</summary>
        public static async Task<string> FixarJp2Async(string caminhoGm, string camada, GeorefTransform georef, string nomeCamada, Bbox area, List<PacoteGm.PontoGm>? poligono, double resSaida, IProgress<int>? progresso)
        {
            Document? doc0 = Application.DocumentManager.MdiActiveDocument;
            var pts = (poligono != null && poligono.Count > 2) ? poligono : null;
            // When no usable polygon is given, the package is opened just to read its polygon and
            // then disposed.
            if (pts == null) using (var pgdt = PacoteGm.Abrir(caminhoGm)) { if (pgdt.Poligono.Count > 2) pts = pgdt.Poligono; }
            string chave = ChaveArea(camada, resSaida, area, pts);
            string jp2 = Path.Combine(PastaDestino(doc0), chave + ".tif");
            Directory.CreateDirectory(Path.GetDirectoryName(jp2));
            // An existing .tif whose write time is at least the package's is reused. An older file
            // or no file triggers generation.
            bool gerar = !(File.Exists(jp2) && File.GetLastWriteTimeUtc(jp2) >= File.GetLastWriteTimeUtc(caminhoGm));
            if (gerar)
            {
                // When generating, the path returned by DestinoLivre replaces jp2, including in
                // the stored request. The key is unchanged.
                jp2 = RecorteLocal.DestinoLivre(jp2);
                List<(double, double)>? ptsXY = pts != null ? pts.Select(v => (v.X, v.Y)).ToList() : null;
                // Generation runs on a pool thread. ConfigureAwait(true) resumes on the captured
                // context for the document calls that follow. Progress values are forwarded when a
                // reporter exists.
                await Task.Run(() => GalmeRen.VelbeLia.Core.Formatos.OgrExterno.GerarOrtofotoJp2(caminhoGm, jp2, area.MinX, area.MinY, area.MaxX, area.MaxY, resSaida, ptsXY, p => progresso?.Report(p))).ConfigureAwait(true);
            }
            progresso?.Report(100);
            Diag.M($"OrtofotoFixa: imagem {(gerar ? "gerada" : "reaproveitada")} {jp2} ({new FileInfo(jp2).Length / (1024 * 1024)} MB)");
            // Only one request is held, so a second call before the command runs overwrites the
            // first.
            _pendente = new PedidoFixacao { Jp2 = jp2, Chave = chave, Area = area, Georef = georef, Camada = nomeCamada };
            // The trailing space ends the command name like Enter.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_GMORTOFIXAR ", true, false, false);
            return jp2;
        }

        /// <summary>
        /// Carries the file, key, area, transform and layer from the first phase to
        /// InserirPendente.
        /// </summary>
        public class PedidoFixacao
        {
            public string Jp2;
            public string Chave;
            public Bbox Area;
            public GeorefTransform Georef;
            public string Camada;
        }

        private static PedidoFixacao? _pendente;

        /// <summary>2ª fase: roda dentro da sessão de comando (`_GMORTOFIXAR`).</summary>
        public static void InserirPendente()
        {
            // The request is cleared before use so it is consumed once even if insertion throws.
            var p = _pendente; _pendente = null;
            if (p == null) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string aInserir = CaminhoParaDesenho(doc, p.Jp2);
            int removidas = 0; bool carregada;
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(t, db, p.Camada, null);
                ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
                DBDictionary dict = (DBDictionary)t.GetObject(dictId, OpenMode.ForWrite);
                BlockTableRecord ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Same layer, resolution, area and polygon give the same name, which leads to the
                // replacement branch.
                string defName = "GMORTO_" + p.Chave;
                RasterImageDef def;
                ObjectId defId;
                if (dict.Contains(defName))
                {
                    defId = dict.GetAt(defName);
                    def = (RasterImageDef)t.GetObject(defId, OpenMode.ForWrite);
                    // Every model-space image that references this definition is erased and
                    // counted, so re-fixing an area replaces the old image.
                    foreach (ObjectId oid in ms)
                    {
                        if (oid.ObjectClass.DxfName != "IMAGE") continue;
                        RasterImage ri = (RasterImage)t.GetObject(oid, OpenMode.ForRead);
                        if (ri.ImageDefId != defId) continue;
                        ri.UpgradeOpen(); ri.Erase(); removidas++;
                    }
                    // def já carregada é descarregada e recarregada com o arquivo atual
                    if (def.IsLoaded) def.Unload(true);
                    {
                        def.SourceFileName = p.Jp2;
                        def.Load();
                    }
                }
                else
                {
                    def = new RasterImageDef { SourceFileName = p.Jp2 };
                    defId = dict.SetAt(defName, def);
                    t.AddNewlyCreatedDBObject(def, true);
                    // A new definition is loaded only if it is not already loaded.
                    if (!def.IsLoaded) def.Load();
                }
                // caminho no desenho: relativo quando o arquivo fica dentro da pasta do desenho
                if (!string.Equals(def.SourceFileName, aInserir, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        def.SourceFileName = aInserir;
                    }
                    catch (Exception ex)
                    {
                        Diag.M($"OrtofotoFixa: caminho relativo recusado ({ex.Message}), fica o absoluto");
                        aInserir = def.SourceFileName;
                    }
                    // If loading by the new path fails, the absolute path is restored. Should that
                    // load also throw, the method exits without committing.
                    if (!def.IsLoaded)
                    {
                        try
                        {
                            def.Load();
                        }
                        catch (Exception ex)
                        {
                            Diag.M($"OrtofotoFixa: nao carregou pelo relativo ({ex.Message}), usa o absoluto");
                            def.SourceFileName = p.Jp2;
                            aInserir = p.Jp2;
                            def.Load();
                        }
                    }
                }
                (double sx, double sy, _) = p.Georef.MundoParaDesenho(p.Area.MinX, p.Area.MinY, 0);
                (double bx, double by, _) = p.Georef.MundoParaDesenho(p.Area.MaxX, p.Area.MinY, 0);
                (double ux, double vy, _) = p.Georef.MundoParaDesenho(p.Area.MinX, p.Area.MaxY, 0);
                RasterImage img = new RasterImage();
                img.SetDatabaseDefaults();
                img.Layer = p.Camada;
                img.ImageDefId = defId;
                // Same corner-based orientation as Anexar, but spanning the whole requested area.
                img.Orientation = new CoordinateSystem3d(new Point3d(sx, sy, 0), new Vector3d(bx - sx, by - sy, 0), new Vector3d(ux - sx, vy - sy, 0));
                img.ShowImage = true;
                img.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                ms.AppendEntity(img);
                t.AddNewlyCreatedDBObject(img, true);
                img.AssociateRasterDef(def);
                try { DrawOrderTable dot = (DrawOrderTable)t.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite); var desenhaNoFundo = new ObjectIdCollection(); desenhaNoFundo.Add(img.ObjectId); dot.MoveToBottom(desenhaNoFundo); } catch { }
                // Loaded state is captured inside the transaction for the closing diagnostic line.
                carregada = def.IsLoaded;
                t.Commit();
            }
            try { Application.SetSystemVariable("IMAGEFRAME", 0); } catch { }
            QuadroImagem.Desligar();
            DesligarCamada("Poligonal de Corte - OrtoImagem Georreferenciada");
            // Zoom runs unconditionally here, unlike Anexar.
            Enquadrar(p.Area, p.Georef);
            doc.Editor.Regen();
            // Counters are updated only after a successful commit.
            Fixadas++;
            UltimoJp2 = p.Jp2;
            Diag.M($"OrtofotoFixa: imagem inserida (carregada={carregada}, {(removidas > 0 ? $"{removidas} imagem(ns) da mesma área substituída(s)" : "novo")}) caminho no desenho={aInserir}");
            // The user message mentions replacement when any earlier image was erased.
            doc.Editor.WriteMessage($"\n✔ ortofoto fixada ({Path.GetFileName(p.Jp2)}{(removidas > 0 ? ", substituiu a anterior" : "")}).\n");
        }

        /// <summary>Desliga a camada indicada, quando ela existe no desenho.</summary>
        private static void DesligarCamada(string nome)
        {
            // Returns quietly with no active document. Any failure below is swallowed.
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                using (doc.LockDocument())
                using (Transaction t = doc.Database.TransactionManager.StartTransaction())
                {
                    LayerTable lt = (LayerTable)t.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    // A missing layer is a no-op, and the transaction still commits.
                    if (lt.Has(nome))
                    {
                        LayerTableRecord ltr = (LayerTableRecord)t.GetObject(lt[nome], OpenMode.ForWrite);
                        ltr.IsOff = true;
                    }
                    t.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Zooms to the rectangle spanned by the transformed lower-left and upper-right corners.
        /// </summary>
        private static void Enquadrar(Bbox area, GeorefTransform georef)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            (double ox, double oy, _) = georef.MundoParaDesenho(area.MinX, area.MinY, 0);
            (double bx, double by, _) = georef.MundoParaDesenho(area.MaxX, area.MaxY, 0);
            // Orientation-independent size, thanks to Math.Abs.
            double w = Math.Abs(bx - ox), h = Math.Abs(by - oy);
            // A zero-width or zero-height area leaves the view unchanged.
            if (w <= 0 || h <= 0) return;
            using (var view = new ViewTableRecord())
            {
                view.CenterPoint = new Point2d((ox + bx) / 2, (oy + by) / 2);
                // A 5% margin on each dimension: 1000 × 600 becomes a 1050 × 630 view, centered.
                view.Width = w * 1.05;
                view.Height = h * 1.05;
                ed.SetCurrentView(view);
            }
        }
    }
}
