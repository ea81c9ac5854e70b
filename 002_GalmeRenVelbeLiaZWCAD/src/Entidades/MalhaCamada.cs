/*
 * Moves each model-space entity whose layer name starts with a prefix onto one destination layer,
 * then queues a purge of the prefixed layers. The work runs in three transactions. The first makes
 * sure the destination layer exists. The second reads the layer table and model space to collect
 * the entities and their layer colors. The third reassigns them. Entities colored ByLayer get
 * their old layer's color set explicitly, so they look the same after the move. Name comparisons
 * ignore case, and the destination layer is never treated as a source.
 */
using Bricscad.ApplicationServices;
using System;
using GalmeRen.VelbeLia.Core;
using System.Collections.Generic;
using System.Diagnostics;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    public static class MalhaCamada
    {
        // Junta numa camada só as layers com o prefixo de origem e apaga as que sobram.
        public static int Consolidar(string prefixoOrigem, string camadaDestino)
        {
            var sw = Stopwatch.StartNew();
            // Elapsed time is recorded in finally, so it is logged even when the work throws.
            try { return Consolidar_Medido(prefixoOrigem, camadaDestino); }
            finally { GalmeRen.VelbeLia.Core.Cronometro.Add("ZWCAD: reunir camadas GEOM_MESH_#### (+purge)", sw.Elapsed.TotalMilliseconds, null); }
        }

        static int Consolidar_Medido(string prefixoOrigem, string camadaDestino)
        {
            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var db = doc.Database;
            ObjectId destino;

            using (doc.LockDocument())
            using (var t = db.TransactionManager.StartTransaction())
            {
                var tabela = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForWrite);
                // An existing destination keeps its own properties. A missing one is created with
                // default layer settings.
                if (tabela.Has(camadaDestino)) destino = tabela[camadaDestino];
                else
                {
                    var nova = new LayerTableRecord { Name = camadaDestino };
                    destino = tabela.Add(nova);
                    t.AddNewlyCreatedDBObject(nova, true);
                }
                // Committed on its own so the destination id is valid for the later steps, even
                // when nothing ends up being moved.
                t.Commit();
            }

            var pares = new List<(ObjectId id, Color cor)>();
            var origens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool temOrigem = false;

            using (doc.LockDocument())
            using (var t = db.TransactionManager.StartTransaction())
            {
                var tabela = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForRead);
                var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                // Cor de cada camada de origem, lida uma vez só.
                var coresPorCamada = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);

                // Existe alguma camada de origem (mesmo vazia) que precise de PURGE?
                foreach (ObjectId lid in tabela)
                {
                    try
                    {
                        var lr = (LayerTableRecord)t.GetObject(lid, OpenMode.ForRead);
                        if (lr.IsErased) continue;
                        var n = lr.Name;
                        if (!n.StartsWith(prefixoOrigem, StringComparison.OrdinalIgnoreCase)) continue;
                        if (string.Equals(n, camadaDestino, StringComparison.OrdinalIgnoreCase)) continue;
                        temOrigem = true; break;
                    }
                    catch { }
                }

                foreach (ObjectId id in ms)
                {
                    var ent = t.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    var layerName = ent.Layer;
                    if (!layerName.StartsWith(prefixoOrigem, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(layerName, camadaDestino, StringComparison.OrdinalIgnoreCase)) continue;

                    origens.Add(layerName);

                    Color cor = null;
                    // Only ByLayer entities get a color. Entities with their own color keep cor
                    // null and are left as they are. The lookup is cached per layer, including a
                    // null result when the layer record can't be read.
                    if (ent.Color.ColorMethod == ColorMethod.ByLayer && !coresPorCamada.TryGetValue(layerName, out cor))
                    {
                        try { if (tabela.Has(layerName)) cor = ((LayerTableRecord)t.GetObject(tabela[layerName], OpenMode.ForRead)).Color; }
                        catch { cor = null; }
                        coresPorCamada[layerName] = cor;
                    }
                    pares.Add((id, cor));
                }
                t.Commit();
            }

            // With nothing to move and no origin layer, the document is left untouched and 0 is
            // returned.
            if (pares.Count == 0 && !temOrigem) return 0;

            int movidas = 0;

            using (doc.LockDocument())
            using (var t = db.TransactionManager.StartTransaction())
            {
                foreach (var (id, cor) in pares)
                {
                    try
                    {
                        // The last argument forces entities on locked layers to open. An entity
                        // that throws is skipped and not counted.
                        var ent = t.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                        if (ent == null) continue;
                        if (cor != null) ent.Color = cor;
                        ent.Layer = camadaDestino;
                        movidas++;
                    }
                    catch { }
                }
                t.Commit();
            }

            // Making the destination current keeps the current layer off the origin layers,
            // because PURGE does not remove the current layer.
            try { db.Clayer = destino; } catch { }

            if (temOrigem)
            {
                try
                {
                    // Queued rather than run now: the command executes after this method returns.
                    // With prefix GEOM_MESH_ the pattern is GEOM_MESH_*, and N skips the per-layer
                    // confirmation.
                    doc.SendStringToExecute("._-PURGE\n_LA\n" + prefixoOrigem + "*\n_N\n", true, false, false);
                }
                catch { }
            }
            try { VistaHelper.Regen(doc.Editor); } catch { }
            // Returns the number of entities reassigned, not the number of layers.
            return movidas;
        }
    }
}
