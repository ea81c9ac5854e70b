// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.EditorInput): the command line of a drawing.
// Messages and prompts are printed on the CAD's text output; answers are the lines typed next:
// a point "x,y[,z]" (or "@dx,dy[,dz]" from the base point; "*x,y" is x,y, the UCS being the WCS), a number,
// a text, a keyword, an entity handle, a list of handles or "todos" for a selection; an empty line is Enter
// and *cancel* is Esc.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        private ObjectId[] _implicita = new ObjectId[0];
        private double _altura = 10;
        private double _largura = 16;
        private Vector3d _direcao = Vector3d.ZAxis;

        internal Editor(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        internal Point2d Centro { get; private set; } = new Point2d(0, 0);

        // The current view's visual style (SHADEMODE) and the named views (-VIEW).
        internal ObjectId EstiloVisual { get; set; }
        internal Dictionary<string, ViewTableRecord> Vistas { get; } = new Dictionary<string, ViewTableRecord>(StringComparer.OrdinalIgnoreCase);

        public bool IsQuiescent => Document.CommandInProgress.Length == 0 && !LinhaDeComando.EsperandoResposta;

        /// <summary>
        /// Fixed at identity here, so no point or vector is ever converted between systems; in
        /// AutoCAD this returns the current UCS, which can be moved or rotated away from the WCS.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        public void WriteMessage(string message)
        {
            LinhaDeComando.Escrever(message ?? "");
        }

        // Nothing is drawn on screen, so there is nothing to regenerate.
        public void Regen() { }

        // Lets pending window messages run, so windows repaint.
        public void UpdateScreen()
        {
            if (!System.Windows.Forms.Application.MessageLoop) return;
            System.Windows.Forms.Application.DoEvents();
        }

        public ViewTableRecord GetCurrentView()
        {
            return new ViewTableRecord { CenterPoint = Centro, Width = _largura, Height = _altura, ViewDirection = _direcao, VisualStyleId = EstiloVisual };
        }

        public void SetCurrentView(ViewTableRecord value)
        {
            if (value == null) return;
            Centro = value.CenterPoint;
            if (value.Width > 0) _largura = value.Width;
            if (value.Height > 0) _altura = value.Height;
            _direcao = value.ViewDirection;
        }

        // ---- prompts ----

        // Prints the prompt and returns the answer (echoed after it), or null for Esc and end of input.
        private static string Perguntar(string texto)
        {
            LinhaDeComando.Escrever("\n" + texto);
            string linha = LinhaDeComando.LerResposta();
            if (linha == null || linha.Trim() == LinhaDeComando.Cancelar)
            {
                LinhaDeComando.Escrever("*Cancelar*");
                return null;
            }
            LinhaDeComando.Escrever(linha);
            return linha.Trim();
        }

        private static void Avisar(string texto) => LinhaDeComando.Escrever("\n" + (texto ?? "").TrimStart('\n'));

        private static bool Numero(string s, out double v)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        internal static bool LerPonto(string s, Point3d? base_, out Point3d p)
        {
            p = default;
            s = s.TrimStart('*');
            bool relativo = s.StartsWith("@");
            if (relativo) s = s.Substring(1);
            string[] partes = s.Split(',');
            // Only comma-separated x,y[,z] forms parse; polar input such as 10<45 or @10<45, which
            // AutoCAD accepts, makes this return false.
            if (partes.Length < 2 || partes.Length > 3) return false;
            double z = 0;
            if (!Numero(partes[0], out double x) || !Numero(partes[1], out double y)) return false;
            if (partes.Length == 3 && !Numero(partes[2], out z)) return false;
            if (relativo)
            {
                Point3d b = base_ ?? Point3d.Origin;
                x += b.X; y += b.Y; z += b.Z;
            }
            p = new Point3d(x, y, z);
            return true;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string r = Perguntar(options.Texto());
                if (r == null) return new PromptPointResult(PromptStatus.Cancel, default);
                if (r.Length == 0)
                {
                    if (!string.IsNullOrEmpty(options.Keywords.Default))
                        return new PromptPointResult(PromptStatus.Keyword, default, options.Keywords.Default);
                    if (options.AllowNone) return new PromptPointResult(PromptStatus.None, default);
                    Avisar("Ponto requerido.");
                    continue;
                }
                // Relative @ input counts from BasePoint only when UseBasePoint is set, and from
                // the origin otherwise; AutoCAD counts @ from the last point entered (LASTPOINT)
                // either way.
                if (LerPonto(r, options.UseBasePoint ? options.BasePoint : (Point3d?)null, out Point3d p))
                    return new PromptPointResult(PromptStatus.OK, p);
                string k = options.Keywords.Achar(r);
                if (k != null) return new PromptPointResult(PromptStatus.Keyword, default, k);
                if (options.AllowArbitraryInput) return new PromptPointResult(PromptStatus.Keyword, default, r);
                Avisar("Ponto ou opção de palavra-chave requerida.");
            }
        }

        public PromptPointResult GetCorner(string message, Point3d basePoint)
        {
            var o = new PromptPointOptions(message) { BasePoint = basePoint, UseBasePoint = true };
            return GetPoint(o);
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            string padrao = options.UseDefaultValue ? options.DefaultValue.ToString(CultureInfo.InvariantCulture) : null;
            while (true)
            {
                string r = Perguntar(options.Texto(padrao));
                if (r == null) return new PromptDoubleResult(PromptStatus.Cancel, 0);
                if (r.Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue);
                    if (options.AllowNone) return new PromptDoubleResult(PromptStatus.None, 0);
                    Avisar("Requer um número.");
                    continue;
                }
                string k = options.Keywords.Achar(r);
                if (k != null) return new PromptDoubleResult(PromptStatus.Keyword, 0, k);
                if (!Numero(r, out double v)) { Avisar("Requer um número."); continue; }
                if (!options.AllowNegative && v < 0) { Avisar("O valor deve ser positivo."); continue; }
                if (!options.AllowZero && v == 0) { Avisar("O valor deve ser diferente de zero."); continue; }
                return new PromptDoubleResult(PromptStatus.OK, v);
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            string r = Perguntar(options.Texto());
            return r == null ? new PromptResult(PromptStatus.Cancel, "") : new PromptResult(PromptStatus.OK, r);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string r = Perguntar(options.Texto());
                if (r == null) return new PromptResult(PromptStatus.Cancel, "");
                if (r.Length == 0)
                {
                    if (!string.IsNullOrEmpty(options.Keywords.Default))
                        return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                }
                string k = options.Keywords.Achar(r);
                if (k != null) return new PromptResult(PromptStatus.OK, k);
                Avisar("Opção de palavra-chave inválida.");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string r = Perguntar(options.Texto());
                if (r == null) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
                if (r.Length == 0)
                {
                    if (!string.IsNullOrEmpty(options.Keywords.Default))
                        return new PromptEntityResult(PromptStatus.Keyword, ObjectId.Null, options.Keywords.Default);
                    if (options.AllowNone) return new PromptEntityResult(PromptStatus.None, ObjectId.Null);
                    Avisar("Nenhum objeto selecionado.");
                    continue;
                }
                string k = options.Keywords.Achar(r);
                if (k != null) return new PromptEntityResult(PromptStatus.Keyword, ObjectId.Null, k);
                ObjectId id = PorAlca(r);
                if (id.IsNull) { Avisar("Nenhum objeto encontrado."); continue; }
                if (!Permitida(options, id)) { Avisar(options.Rejeicao); continue; }
                return new PromptEntityResult(PromptStatus.OK, id);
            }
        }

        private static bool Permitida(PromptEntityOptions options, ObjectId id)
        {
            if (options.Permitidas.Count == 0) return true;
            Type tipo = id.ObjectClass?.Type;
            if (tipo == null) return false;
            foreach (var par in options.Permitidas)
                if (par.Value ? tipo == par.Key : par.Key.IsAssignableFrom(tipo)) return true;
            return false;
        }

        // The live entity of this drawing's model space with that handle (hexadecimal, or as (handent "h")), or Null.
        private ObjectId PorAlca(string texto)
        {
            var lisp = System.Text.RegularExpressions.Regex.Match(texto, "^\\(handent\\s+\"(\\w+)\"\\)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (lisp.Success) texto = lisp.Groups[1].Value;
            if (!long.TryParse(texto, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h)) return ObjectId.Null;
            foreach (ObjectId id in EntidadesDoModelo())
                if (id.Handle.Value == h) return id;
            return ObjectId.Null;
        }

        /// <summary>
        /// Only model space is searched, so the handle of an entity in a paper space layout is
        /// reported as not found, whereas AutoCAD prompts pick from the current space.
        /// </summary>
        private List<ObjectId> EntidadesDoModelo()
        {
            var ids = new List<ObjectId>();
            Database db = Document.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                    if (!id.IsErased) ids.Add(id);
                tr.Commit();
            }
            return ids;
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            options = options ?? new PromptSelectionOptions();
            string texto = string.IsNullOrEmpty(options.MessageForAdding) ? options.Texto() : new PromptOptions(options.MessageForAdding).Texto();
            var escolhidas = new List<ObjectId>();
            while (true)
            {
                string r = Perguntar(texto);
                if (r == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (r.Length == 0) break;
                List<ObjectId> todas = EntidadesDoModelo();
                int antes = escolhidas.Count;
                if (r.Equals("todos", StringComparison.OrdinalIgnoreCase) || r.Equals("_all", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (ObjectId id in todas)
                        if (!escolhidas.Contains(id) && Filtrada(filter, id)) escolhidas.Add(id);
                }
                else
                {
                    foreach (string parte in r.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        ObjectId id = PorAlca(parte);
                        if (!id.IsNull && !escolhidas.Contains(id) && Filtrada(filter, id)) escolhidas.Add(id);
                    }
                }
                Avisar((escolhidas.Count - antes) + " encontrado(s), " + escolhidas.Count + " total");
            }
            if (escolhidas.Count == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(escolhidas.ToArray()));
        }

        private bool Filtrada(SelectionFilter filter, ObjectId id)
        {
            if (filter == null) return true;
            Database db = Document.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                bool ok = ent != null && filter.Aceita(id.ObjectClass.DxfName, ent.Layer);
                tr.Commit();
                return ok;
            }
        }

        // The selection made before the command started (pickfirst).
        public PromptSelectionResult SelectImplied()
        {
            var vivas = new List<ObjectId>();
            foreach (ObjectId id in _implicita)
                if (!id.IsNull && !id.IsErased) vivas.Add(id);
            return vivas.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(vivas.ToArray()));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            _implicita = selectedObjects == null ? new ObjectId[0] : (ObjectId[])selectedObjects.Clone();
        }
    }
}
