/*
 * Moves model-space entities whose layer name starts with a given prefix onto a destination layer,
 * then purges the prefix layers. The work runs in three separate locked transactions. The first
 * makes sure the destination layer exists. The second reads the layers and model space to collect
 * entity ids, plus any colour they inherit from their layer. The third reopens those ids for write
 * to apply the colour and the new layer. Afterwards the destination becomes the current layer, a
 * PURGE command is queued for the prefix pattern, and the view is regenerated.
 */
using System;
using System.Collections.Generic;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Reúne em uma única camada as malhas 3D importadas (camadas
    /// GEOM_MESH_####) e, em seguida, purga a sobra.
    /// </summary>
    public static class MalhaCamada
    {
        /// <summary>
        /// Returns how many entities were actually moved. The elapsed time is recorded in the
        /// finally block even when the inner call returns early or throws.
        /// </summary>
        public static int Consolidar(string prefixoOrigem, string camadaDestino)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { return Consolidar_Medido(prefixoOrigem, camadaDestino); }
            finally { GalmeRen.VelbeLia.Core.Cronometro.Add("ZWCAD: reunir camadas GEOM_MESH_#### (+purge)", sw.Elapsed.TotalMilliseconds, null); }
        }

        private static int Consolidar_Medido(string prefixoOrigem, string camadaDestino)
        {
            Document doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            Database db = doc.Database;

            // The layer is created in its own committed transaction, so it already exists when
            // entities are moved onto it. Its id is kept for setting the current layer later.
            ObjectId destinoId;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                if (lt.Has(camadaDestino))
                {
                    destinoId = lt[camadaDestino];
                }
                else
                {
                    var nova = new LayerTableRecord { Name = camadaDestino };
                    destinoId = lt.Add(nova);
                    tr.AddNewlyCreatedDBObject(nova, true);
                }
                tr.Commit();
            }

            var movidos = new List<(ObjectId id, Color cor)>();
            var camadasOrigem = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool camadasExistem = false;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var corCacheLayer = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);

                // Only checks whether any prefixed layer other than the destination exists, even
                // an empty one, so the purge can still run when no entity needs moving. The loop
                // stops at the first match, and errors reading a layer are ignored.
                foreach (ObjectId lid in lt)
                {
                    try
                    {
                        var ltr = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForRead);
                        if (ltr.IsErased) continue;
                        string nome = ltr.Name;
                        if (!nome.StartsWith(prefixoOrigem, StringComparison.OrdinalIgnoreCase)) continue;
                        if (string.Equals(nome, camadaDestino, StringComparison.OrdinalIgnoreCase)) continue;
                        camadasExistem = true;
                        break;
                    }
                    catch { }
                }

                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    string camOrig = ent.Layer;
                    if (!camOrig.StartsWith(prefixoOrigem, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(camOrig, camadaDestino, StringComparison.OrdinalIgnoreCase)) continue;
                    camadasOrigem.Add(camOrig);

                    Color corFixa = null;
                    // For ByLayer entities, the source layer's colour is captured so the entity
                    // keeps its look once it sits on the destination layer. For example, a ByLayer
                    // entity on a red prefixed layer ends up with an explicit red colour. Entities
                    // with any other colour method keep null and are not recoloured.
                    if (ent.Color.ColorMethod == ColorMethod.ByLayer && !corCacheLayer.TryGetValue(camOrig, out corFixa))
                    {
                        try
                        {
                            LayerTableRecord ltrOrig = lt.Has(camOrig) ? (LayerTableRecord)tr.GetObject(lt[camOrig], OpenMode.ForRead) : null;
                            corFixa = ltrOrig?.Color;
                        }
                        catch { corFixa = null; }
                        // A null result is cached too, so a missing or unreadable layer is looked
                        // up only once.
                        corCacheLayer[camOrig] = corFixa;
                    }
                    movidos.Add((id, corFixa));
                }
                tr.Commit();
            }

            // No entities to move and no prefixed layers means there is nothing to purge either.
            if (movidos.Count == 0 && !camadasExistem) return 0;

            int movidosOk = 0;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var (id, corFixa) in movidos)
                {
                    try
                    {
                        // Opens the entity with openErased false and forceOpenOnLockedLayer true,
                        // so entities on locked layers can still be changed. An entity that fails
                        // to open or update is skipped and not counted.
                        var ent = tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                        if (ent == null) continue;
                        if (corFixa != null) ent.Color = corFixa;
                        ent.Layer = camadaDestino;
                        movidosOk++;
                    }
                    catch { }
                }
                tr.Commit();
            }

            // Setting the destination as current keeps the current layer off the prefixed layers,
            // since the current layer cannot be purged.
            try { db.Clayer = destinoId; } catch { }

            if (camadasExistem)
            {
                // The command is queued and runs after this method returns, so the returned count
                // does not reflect the purge. The string selects the Layers option with the
                // pattern prefix* and answers No to confirming each name.
                try { doc.SendStringToExecute("._-PURGE\n_LA\n" + prefixoOrigem + "*\n_N\n", true, false, false); }
                catch { }
            }
            try { doc.Editor.Regen(); } catch { }

            return movidosOk;
        }
    }
}
