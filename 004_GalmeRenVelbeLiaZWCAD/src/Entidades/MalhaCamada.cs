using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Consolida as camadas dos sombreamentos 3D numa camada unica.
    ///
    /// Entidade nenhuma muda de tipo nem de coordenada: so muda de camada (e a cor, que vinha da propria
    /// camada de origem).
    /// </summary>
    public static class MalhaCamada
    {
        /// <summary>
        /// Move as entidades das camadas "prefixoOrigem*" para "camadaDestino", cria a camada se preciso e, ao
        /// final, descarrega (purge) as camadas de origem que ficaram vazias. Retorna quantas entidades moveu.
        /// </summary>
        public static int Consolidar(string prefixoOrigem, string camadaDestino)
        {
            var cro = System.Diagnostics.Stopwatch.StartNew();
            try { return Consolidar_Medido(prefixoOrigem, camadaDestino); }
            finally
            {
                GalmeRen.VelbeLia.Core.Cronometro.Add("ZWCAD: reunir camadas GEOM_MESH_#### (+purge)",
                                                          cro.Elapsed.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Each phase uses its own lock and transaction, so the destination layer is committed
        /// before any entity refers to it.
        /// </summary>
        private static int Consolidar_Medido(string prefixoOrigem, string camadaDestino)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            Database db = doc.Database;

            // 1) garante a camada de destino
            ObjectId camadaDestinoId;
            using (DocumentLock l = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var tabela = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                if (tabela.Has(camadaDestino))
                    camadaDestinoId = tabela[camadaDestino];
                else
                {
                    var nova = new LayerTableRecord { Name = camadaDestino };
                    camadaDestinoId = tabela.Add(nova);
                    tr.AddNewlyCreatedDBObject(nova, true);
                }
                tr.Commit();
            }

            // 2) inventaria a origem: entidades cuja camada combina com o prefixo, e a cor de cada uma delas.
            //    A cor e lida antes de mover, porque a camada de destino tem cor propria.
            var movidas = new List<(ObjectId id, Color cor)>();
            var origens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool restaOrigem = false;                                 // ainda existe camada de origem?
            using (DocumentLock l = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var tabelaCL = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                var corPorCamada = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjectId lid in tabelaCL)
                {
                    try
                    {
                        var rec = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForRead);
                        if (!rec.IsErased && rec.Name.StartsWith(prefixoOrigem, StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(rec.Name, camadaDestino, StringComparison.OrdinalIgnoreCase))
                        {
                            // ha camada de origem: o purge tera o que descarregar
                            restaOrigem = true;
                            // One matching source layer is enough to schedule the purge, so the
                            // scan stops at the first one.
                            break;
                        }
                    }
                    catch { }
                }

                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    string camada = ent.Layer;
                    if (!(camada.StartsWith(prefixoOrigem, StringComparison.OrdinalIgnoreCase)
                          && !string.Equals(camada, camadaDestino, StringComparison.OrdinalIgnoreCase))) continue;
                    origens.Add(camada);

                    Color cor = null;
                    // Only ByLayer entities take the source layer's colour; an entity with its own
                    // colour keeps it and gets null here. Each layer's colour is looked up once
                    // and cached, null included.
                    if (ent.Color.ColorMethod == ColorMethod.ByLayer && !corPorCamada.TryGetValue(camada, out cor))
                    {
                        try { if (tabelaCL.Has(camada)) cor = ((LayerTableRecord)tr.GetObject(tabelaCL[camada], OpenMode.ForRead)).Color; }
                        catch { cor = null; }
                        corPorCamada[camada] = cor;
                    }
                    movidas.Add((id, cor));
                }
                tr.Commit();
            }

            // Even with no entities to move, a leftover empty source layer is still purged.
            if (movidas.Count == 0 && !restaOrigem) return 0;          // nada a fazer

            // 3) move cada entidade para a camada de destino, preservando a cor (antes de trocar a camada)
            int n = 0;
            using (DocumentLock l = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var mv in movidas)
                {
                    try
                    {
                        // The entity is opened with forceOpenOnLockedLayer true, because a source
                        // layer may be locked and the move must still go through.
                        var ent = tr.GetObject(mv.id, OpenMode.ForWrite, false, true) as Entity;
                        if (ent == null) continue;
                        // The colour is set before the layer changes, so ByLayer becomes an
                        // explicit colour instead of picking up the destination layer's colour.
                        if (mv.cor != null) ent.Color = mv.cor;
                        ent.Layer = camadaDestino;
                        n++;
                    }
                    catch { /* segue com as proximas; uma malha bloqueada de mudar nao derruba o resto */ }
                }
                tr.Commit();
            }

            // 4) torna corrente a camada de destino (a camada corrente nao pode ser purgada) e faz o PURGE
            //    das camadas de origem, pelo nome com curinga e sem confirmar uma a uma.
            try { db.Clayer = camadaDestinoId; } catch { }
            if (restaOrigem)
            {
                // PURGE is queued with SendStringToExecute and runs only after this method
                // returns, so the entity moves must already be committed and Clayer set before it
                // starts.
                try { doc.SendStringToExecute($"._-PURGE\n_LA\n{prefixoOrigem}*\n_N\n", true, false, false); }
                catch { }
            }

            try { doc.Editor.Regen(); } catch { }
            return n;
        }
    }
}
