using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD.Paleta;

/// <summary>
/// Helpers que ligam a paleta ao desenho: ler e fazer a seleção, aproximar a
/// vista, excluir e restaurar entidades pelo GMLID.
/// </summary>
internal static class TabelaInterop
{
    private static Autodesk.AutoCAD.ApplicationServices.Document? Doc =>
        Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

    /// <summary>
    /// Assinatura barata do estado do desenho: handles das entidades
    /// selecionadas. Não abre transação (SelectImplied lê a seleção
    /// implícita sem tocar em objetos), então é seguro de chamar a cada poucos
    /// segundos para detectar que a seleção de fato mudou e só então reindexar.
    /// </summary>
    public static string AssinaturaSelecao()
    {
        // Any failure yields an empty signature, which callers see the same as "nothing selected";
        // a change from a real signature to empty still counts as a change.
        try
        {
            var ed = Doc?.Editor;
            if (ed == null) return "";
            var selecao = ed.SelectImplied();
            if (selecao.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || selecao.Value == null) return "";
            // Handles are joined in selection-set order, so the same entities selected in a
            // different order give a different string.
            return string.Join(",", selecao.Value.GetObjectIds().Select(i => i.Handle.Value));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>GMLIDs das entidades atualmente selecionadas no desenho (busca reversa).</summary>
    public static HashSet<string> LerSelecaoGmlIds()
    {
        var ids = new HashSet<string>();
        try
        {
            var doc = Doc;
            var ed = doc?.Editor;
            if (ed == null) return ids;
            var selecao = ed.SelectImplied();
            if (selecao.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || selecao.Value == null) return ids;
            // The selection is read before locking; entities are opened only inside the lock and a
            // read transaction.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var oid in selecao.Value.GetObjectIds())
                {
                    if (tr.GetObject(oid, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity e)
                    {
                        var g = Entidades.XDataHelper.LerGmlId(e);
                        // Entities without a GMLID are skipped, and duplicates collapse in the
                        // set.
                        if (g != null) ids.Add(g);
                    }
                }
                tr.Commit();
            }
        }
        catch { }
        return ids;
    }

    /// <summary>Seleciona no desenho as entidades com os GMLIDs informados (busca direta).</summary>
    public static void SelecionarNoDesenho(IEnumerable<string> gmlIds)
    {
        try
        {
            // Copying into a set removes duplicates and gives constant-time lookups during the
            // model-space scan.
            var alvo = new HashSet<string>(gmlIds);
            var ed = Doc?.Editor;
            if (ed == null || alvo.Count == 0) return;

            var oids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            using (Doc.LockDocument())
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(
                    Doc.Database.BlockTableId, OpenMode.ForRead);
                var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                    bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // Every model-space entity is opened, so cost grows with drawing size, not with
                // the number of IDs asked for.
                foreach (var oid in ms)
                {
                    if (tr.GetObject(oid, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity e)
                    {
                        var g = Entidades.XDataHelper.LerGmlId(e);
                        if (g != null && alvo.Contains(g)) oids.Add(oid);
                    }
                }
                tr.Commit();
            }
            // Selection is set after the transaction is committed and the lock released; an empty
            // list clears the current selection.
            ed.SetImpliedSelection(oids.ToArray());
        }
        catch { }
    }

    /// <summary>Aproxima a visualização do desenho até as entidades listadas (por GMLID).</summary>
    public static void ZoomPara(IEnumerable<string> gmlIds)
    {
        try
        {
            var doc = Doc;
            var conjunto = new HashSet<string>(gmlIds);
            if (doc?.Editor == null || conjunto.Count == 0) return;

            Autodesk.AutoCAD.DatabaseServices.Extents3d? ext = null;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(
                    doc.Database.BlockTableId, OpenMode.ForRead);
                foreach (var oid in (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                             bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    if (tr.GetObject(oid, OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Entity e) continue;
                    var gmlId = Entidades.XDataHelper.LerGmlId(e);
                    if (gmlId == null || !conjunto.Contains(gmlId)) continue;
                    // Entities whose extents cannot be computed are skipped instead of aborting
                    // the whole zoom.
                    try
                    {
                        var b = e.GeometricExtents;
                        if (ext == null) ext = b;
                        else
                        {
                            var merged = ext.Value;
                            merged.AddExtents(b);
                            ext = merged;
                        }
                    }
                    catch { }
                }
                tr.Commit();
            }

            // When no matching entity had extents, the view is left unchanged.
            if (ext != null) ZoomExtents(ext.Value);
        }
        catch { }
    }

    private static void ZoomExtents(Autodesk.AutoCAD.DatabaseServices.Extents3d ext)
    {
        var ed = Doc!.Editor;
        var min = ext.MinPoint;
        var max = ext.MaxPoint;
        var w = max.X - min.X;
        var h = max.Y - min.Y;
        // A zero width or height, e.g. a single point or a horizontal line, would give a
        // degenerate view, so it is raised to one drawing unit.
        if (w < 0.000001) w = 1;
        if (h < 0.000001) h = 1;

        using var novaView = Entidades.VistaHelper.Nova();
        novaView.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d((min.X + max.X) / 2.0, (min.Y + max.Y) / 2.0);
        // Example: extents 100 wide by 40 high give a view 125 by 50 centered on the same
        // midpoint.
        novaView.Width = w * 1.25;   // margem de 25%
        novaView.Height = h * 1.25;
        Entidades.VistaHelper.Aplicar(ed, novaView);
    }

    /// <summary>Exclui do desenho as entidades com os GMLIDs informados.</summary>
    public static List<Autodesk.AutoCAD.DatabaseServices.ObjectId> ExcluirNoDesenho(IEnumerable<string> gmlIds)
    {
        var removidos = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        try
        {
            var alvo = new HashSet<string>(gmlIds);
            if (alvo.Count == 0 || Doc == null) return removidos;
            using (Doc.LockDocument())
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(
                    Doc.Database.BlockTableId, OpenMode.ForRead);
                var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                    bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (var oid in ms)
                {
                    if (tr.GetObject(oid, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity e)
                    {
                        var g = Entidades.XDataHelper.LerGmlId(e);
                        if (g != null && alvo.Contains(g))
                        {
                            // The entity was opened for read while iterating; UpgradeOpen switches
                            // it to write before Erase.
                            e.UpgradeOpen();
                            e.Erase();
                            removidos.Add(oid);   // id real, para restaurar via RestaurarNoDesenho
                        }
                    }
                }
                // If anything throws before Commit, the transaction is disposed without commit and
                // no entity is erased, so removidos is cleared and returned empty.
                tr.Commit();
            }
        }
        catch { removidos.Clear(); }
        return removidos;
    }

    /// <summary>Desfaz uma exclusão: reativa as entidades apagadas pelos ids reais.
    /// Idempotente por id (se não está apagada, não mexe).</summary>
    public static void RestaurarNoDesenho(IEnumerable<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids)
    {
        try
        {
            if (Doc == null || ids == null) return;
            using (Doc.LockDocument())
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var oid in ids)
                {
                    if (oid.IsNull) continue;
                    // The third argument lets GetObject open erased objects; without it erased ids
                    // could not be revived.
                    if (tr.GetObject(oid, OpenMode.ForWrite, true) is Autodesk.AutoCAD.DatabaseServices.Entity e
                        && e.IsErased)
                        // Revive o próprio objeto apagado (não um clone).
                        e.Erase(false);
                }
                tr.Commit();
            }
            // A screen refresh failure is ignored, as the database change is already committed.
            try { Doc.Editor.UpdateScreen(); } catch { }
        }
        catch { }
    }

    /// <summary>Reaplica a exclusão: apaga de novo as entidades pelos ids reais.
    /// Idempotente por id (se já apagada, não chama Erase).</summary>
    public static void ReApagarNoDesenho(IEnumerable<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids)
    {
        try
        {
            if (Doc == null || ids == null) return;
            using (Doc.LockDocument())
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var oid in ids)
                {
                    if (oid.IsNull) continue;
                    // Opening with erased objects allowed keeps already-erased ids from throwing,
                    // and the IsErased check skips them.
                    if (tr.GetObject(oid, OpenMode.ForWrite, true) is Autodesk.AutoCAD.DatabaseServices.Entity e
                        && !e.IsErased)
                        e.Erase();
                }
                tr.Commit();
            }
            try { Doc.Editor.UpdateScreen(); } catch { }
        }
        catch { }
    }
}
