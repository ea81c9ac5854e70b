// Stands in for the host CAD's own commands that the plug-in queues with SendStringToExecute, each as far
// as the plug-in reads its effect back: ZOOM, -VIEW and -PAN set the editor's view, UNDO takes its marks,
// SHADEMODE sets the current visual style, -PURGE _LA removes unused layers, -POINTCLOUDATTACH and
// POINTCLOUDCROP attach and crop a point cloud, and a system variable typed as a command asks its value.
// Each reads its answers from the command line, as the lines that follow it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    internal static class ComandosDoCad
    {
        // The command with that global name (no leading '.' or '_'), or null.
        public static Action<Document> Achar(string nome)
        {
            switch (nome)
            {
                case "ZOOM": return Zoom;
                case "-VIEW": return Vista;
                case "-PAN": return Pan;
                // The answer is only read. No undo group is opened or closed, and the Auto,
                // Control, Mark, Back and number options are not offered, whereas AutoCAD groups
                // everything between BEgin and End into one undo step.
                case "UNDO": return d => Opcao(d.Editor, "Desfazer", null, "BEgin", "End");
                case "SHADEMODE": return EstiloVisual;
                case "-PURGE": return Limpar;
                case "-POINTCLOUDATTACH": return AnexarNuvem;
                case "POINTCLOUDCROP": return RecortarNuvem;
            }
            return Sessao.EhVariavel(nome) ? d => Variavel(d, nome) : (Action<Document>)null;
        }

        // The keyword answered, the default on Enter, or null on Esc.
        private static string Opcao(Editor ed, string mensagem, string padrao, params string[] palavras)
        {
            var o = new PromptKeywordOptions("\n" + mensagem);
            foreach (string p in palavras) o.Keywords.Add(p);
            o.Keywords.Default = padrao;
            PromptResult r = ed.GetKeywords(o);
            return r.Status == PromptStatus.OK ? r.StringResult : null;
        }

        private static void Mostrar(Editor ed, Point2d centro, double largura, double altura)
        {
            ViewTableRecord v = ed.GetCurrentView();
            double aspecto = v.Width / v.Height;
            largura = Math.Max(Math.Max(largura, altura * aspecto), 1e-6);
            v.CenterPoint = centro;
            v.Width = largura;
            v.Height = largura / aspecto;
            ed.SetCurrentView(v);
        }

        // ZOOM: a window (two corners, or _W), the drawing's extents (_E) or a factor of the view (nX, or _S then nX).
        private static void Zoom(Document doc)
        {
            Editor ed = doc.Editor;
            var o = new PromptPointOptions("\nCanto da janela, fator de escala (nX) ou") { AllowArbitraryInput = true };
            foreach (string p in new[] { "Extents", "Scale", "Window" }) o.Keywords.Add(p);
            PromptPointResult r = ed.GetPoint(o);
            if (r.Status == PromptStatus.Cancel) return;
            string k = r.Status == PromptStatus.Keyword ? r.StringResult : null;
            if (k == "Extents")
            {
                var ext = new Extents3d();
                bool algum = false;
                foreach (Entity e in doc.Database.AllObjects.OfType<Entity>().Where(e => !e.IsErased && e.OwnerId == doc.Database.ModelSpaceId))
                {
                    try { Extents3d x = e.GeometricExtents; if (algum) ext.AddExtents(x); else ext = x; algum = true; }
                    catch (Runtime.Exception) { }
                }
                if (algum)
                    Mostrar(ed, new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2),
                        ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y);
                return;
            }
            if (k == "Window") r = ed.GetPoint("\nPrimeiro canto");
            if (r.Status == PromptStatus.OK)
            {
                PromptPointResult c = ed.GetCorner("\nCanto oposto", r.Value);
                if (c.Status != PromptStatus.OK) return;
                Mostrar(ed, new Point2d((r.Value.X + c.Value.X) / 2, (r.Value.Y + c.Value.Y) / 2),
                    Math.Abs(c.Value.X - r.Value.X), Math.Abs(c.Value.Y - r.Value.Y));
                return;
            }
            string fator = k == "Scale" ? ed.GetString("\nFator de escala (nX)").StringResult : k;
            // A plain number without X is read as nX here, relative to the current view, while
            // AutoCAD reads a plain n as relative to the drawing limits.
            if (double.TryParse((fator ?? "").TrimEnd('x', 'X'), NumberStyles.Float, CultureInfo.InvariantCulture, out double f) && f > 0)
            {
                ViewTableRecord v = ed.GetCurrentView();
                Mostrar(ed, v.CenterPoint, v.Width / f, v.Height / f);
            }
            else if (fator != null) ed.WriteMessage("\nFator de escala inválido.");
        }

        // The preset views (-VIEW _SWISO, or _O _Front...) by the direction they look from.
        private static readonly Dictionary<string, Vector3d> Direcoes = new Dictionary<string, Vector3d>
        {
            { "Top", new Vector3d(0, 0, 1) }, { "Bottom", new Vector3d(0, 0, -1) }, { "Front", new Vector3d(0, -1, 0) },
            { "BAck", new Vector3d(0, 1, 0) }, { "Left", new Vector3d(-1, 0, 0) }, { "Right", new Vector3d(1, 0, 0) },
            { "SWiso", new Vector3d(-1, -1, 1) }, { "SEiso", new Vector3d(1, -1, 1) },
            { "NEiso", new Vector3d(1, 1, 1) }, { "NWiso", new Vector3d(-1, 1, 1) },
        };

        // -VIEW: saves, restores or deletes a named view, or turns the view to a preset direction.
        private static void Vista(Document doc)
        {
            Editor ed = doc.Editor;
            string k = Opcao(ed, "Vista", null, new[] { "Delete", "Orthographic", "Restore", "Save" }.Concat(Direcoes.Keys).ToArray());
            if (k == "Orthographic") k = Opcao(ed, "Vista ortográfica", "Top", "Top", "Bottom", "Front", "BAck", "Left", "Right");
            if (k != null && Direcoes.TryGetValue(k, out Vector3d direcao))
            {
                ViewTableRecord atual = ed.GetCurrentView();
                atual.ViewDirection = direcao;
                ed.SetCurrentView(atual);
            }
            if (k != "Save" && k != "Restore" && k != "Delete") return;
            PromptResult r = ed.GetString("\nNome da vista");
            if (r.Status != PromptStatus.OK || r.StringResult.Length == 0) return;
            // Named views are kept in the editor's Vistas dictionary here rather than in the
            // drawing's View table, where AutoCAD stores them.
            if (k == "Save") ed.Vistas[r.StringResult] = ed.GetCurrentView();
            else if (!ed.Vistas.TryGetValue(r.StringResult, out ViewTableRecord v)) ed.WriteMessage("\nVista não encontrada: " + r.StringResult);
            else if (k == "Restore") ed.SetCurrentView(v);
            else ed.Vistas.Remove(r.StringResult);
        }

        // -PAN <base point> <second point>: the drawing moves by the displacement, so the view's centre moves against it.
        private static void Pan(Document doc)
        {
            Editor ed = doc.Editor;
            PromptPointResult a = ed.GetPoint("\nPonto base");
            if (a.Status != PromptStatus.OK) return;
            PromptPointResult b = ed.GetPoint(new PromptPointOptions("\nSegundo ponto") { BasePoint = a.Value, UseBasePoint = true });
            if (b.Status != PromptStatus.OK) return;
            ViewTableRecord v = ed.GetCurrentView();
            v.CenterPoint = new Point2d(v.CenterPoint.X - (b.Value.X - a.Value.X), v.CenterPoint.Y - (b.Value.Y - a.Value.Y));
            ed.SetCurrentView(v);
        }

        // SHADEMODE: the current visual style, by the drawing's style names.
        private static void EstiloVisual(Document doc)
        {
            string k = Opcao(doc.Editor, "Estilo visual", null, "2dWireframe", "Wireframe", "Hidden", "Realistic", "Conceptual", "Shaded", "Gouraud");
            if (k == null) return;
            var estilos = (DBDictionary)doc.Database.VisualStyleDictionaryId.Resolve();
            doc.Editor.EstiloVisual = estilos.GetAt(k == "Gouraud" ? "Shaded" : k);
        }

        // -PURGE _LA <names> _N: erases the layers whose names match and that nothing uses.
        private static void Limpar(Document doc)
        {
            Editor ed = doc.Editor;
            if (Opcao(ed, "Tipo de objeto a limpar", null, "LAyers") == null) return;
            PromptResult nomes = ed.GetString("\nNomes a limpar <*>");
            // The Yes or No answer is read but not used, so every matching unused layer is erased
            // without the per-name question that AutoCAD asks on Yes.
            if (nomes.Status != PromptStatus.OK || Opcao(ed, "Confirmar cada nome", "Yes", "Yes", "No") == null) return;
            string padrao = nomes.StringResult.Length == 0 ? "*" : nomes.StringResult;
            var re = new Regex("^(" + string.Join("|", padrao.Split(',').Select(p => Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", "."))) + ")$",
                RegexOptions.IgnoreCase);
            Database db = doc.Database;
            var usadas = new HashSet<string>(db.AllObjects.OfType<Entity>().Where(e => !e.IsErased).Select(e => e.Layer), StringComparer.OrdinalIgnoreCase);
            int n = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                {
                    var camada = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (camada.Name == "0" || id == db.Clayer || usadas.Contains(camada.Name) || !re.IsMatch(camada.Name)) continue;
                    camada.UpgradeOpen();
                    camada.Erase();
                    n++;
                }
                tr.Commit();
            }
            ed.WriteMessage("\n" + n + " camada(s) removida(s).");
        }

        // -POINTCLOUDATTACH "<file>" <insertion point> <scale> <rotation>: a point cloud on the current layer.
        // The file is read as text, one point a line "x y z [...]" ('#' starts a comment).
        private static void AnexarNuvem(Document doc)
        {
            Editor ed = doc.Editor;
            PromptResult arq = ed.GetString("\nArquivo da nuvem de pontos");
            if (arq.Status != PromptStatus.OK) return;
            string caminho = arq.StringResult.Trim('"');
            PromptPointResult p = ed.GetPoint(new PromptPointOptions("\nPonto de inserção <0,0,0>") { AllowNone = true });
            if (p.Status == PromptStatus.Cancel) return;
            PromptDoubleResult escala = ed.GetDouble(new PromptDoubleOptions("\nFator de escala") { DefaultValue = 1, UseDefaultValue = true, AllowZero = false, AllowNegative = false });
            if (escala.Status != PromptStatus.OK) return;
            PromptDoubleResult rotacao = ed.GetDouble(new PromptDoubleOptions("\nÂngulo de rotação") { DefaultValue = 0, UseDefaultValue = true });
            if (rotacao.Status != PromptStatus.OK) return;
            // The file is read as plain text here, while AutoCAD's command attaches only indexed
            // point cloud files (.rcp or .rcs).
            if (!File.Exists(caminho)) { ed.WriteMessage("\nArquivo não encontrado: " + caminho); return; }
            var pontos = new List<Point3d>();
            foreach (string linha in File.ReadLines(caminho))
            {
                string[] v = linha.Split('#')[0].Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (v.Length >= 3 && double.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                    && double.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
                    && double.TryParse(v[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
                    pontos.Add(new Point3d(x, y, z));
            }
            if (pontos.Count == 0) { ed.WriteMessage("\nNenhum ponto legível em " + caminho); return; }
            Point3d base_ = p.Status == PromptStatus.OK ? p.Value : Point3d.Origin;
            Matrix3d posicao = Matrix3d.Displacement(base_ - Point3d.Origin)
                * Matrix3d.Rotation(rotacao.Value * Math.PI / 180, Vector3d.ZAxis, Point3d.Origin)
                * Matrix3d.Scaling(escala.Value, Point3d.Origin);
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nuvem = new PointCloud(pontos.ToArray(), posicao);
                nuvem.SetDatabaseDefaults(db);
                ((BlockTableRecord)tr.GetObject(db.ModelSpaceId, OpenMode.ForWrite)).AppendEntity(nuvem);
                tr.AddNewlyCreatedDBObject(nuvem, true);
                tr.Commit();
            }
            ed.WriteMessage("\nNuvem de pontos anexada: " + pontos.Count + " ponto(s).");
        }

        // POINTCLOUDCROP <cloud> <corner> <opposite corner> [Inside/Outside]: keeps a rectangular boundary on the cloud.
        private static void RecortarNuvem(Document doc)
        {
            Editor ed = doc.Editor;
            var o = new PromptEntityOptions("\nSelecione a nuvem de pontos");
            o.SetRejectMessage("\nO objeto não é uma nuvem de pontos.");
            o.AddAllowedClass(typeof(PointCloud), true);
            PromptEntityResult e = ed.GetEntity(o);
            if (e.Status != PromptStatus.OK) return;
            // Only a rectangular boundary exists here, while AutoCAD first asks for a rectangular,
            // polygonal or circular boundary before taking its points.
            PromptPointResult a = ed.GetPoint("\nPrimeiro canto");
            if (a.Status != PromptStatus.OK) return;
            PromptPointResult b = ed.GetCorner("\nCanto oposto", a.Value);
            if (b.Status != PromptStatus.OK) return;
            string manter = Opcao(ed, "Manter os pontos", "Inside", "Inside", "Outside");
            if (manter == null) return;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var nuvem = (PointCloud)tr.GetObject(e.ObjectId, OpenMode.ForWrite);
                nuvem.Recortar(new[]
                {
                    new Point2d(a.Value.X, a.Value.Y), new Point2d(b.Value.X, a.Value.Y),
                    new Point2d(b.Value.X, b.Value.Y), new Point2d(a.Value.X, b.Value.Y),
                }, manter == "Inside");
                tr.Commit();
            }
        }

        // A system variable typed as a command: asks its new value, Enter keeps it.
        private static void Variavel(Document doc, string nome)
        {
            object atual = Sessao.LerVariavel(nome);
            string texto = Convert.ToString(atual, CultureInfo.InvariantCulture);
            PromptResult r = doc.Editor.GetString("\nNovo valor de " + nome + " <" + texto + ">");
            if (r.Status != PromptStatus.OK || r.StringResult.Length == 0) return;
            try { Sessao.GravarVariavel(nome, Convert.ChangeType(r.StringResult, atual.GetType(), CultureInfo.InvariantCulture)); }
            catch (System.Exception ex) when (ex is FormatException || ex is OverflowException) { doc.Editor.WriteMessage("\nValor inválido para " + nome + "."); }
        }
    }
}
