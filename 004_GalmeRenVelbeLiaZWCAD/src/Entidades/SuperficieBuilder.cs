/*
 * Draws a triangulated surface into model space as one closed 3D polyline per triangle plus one
 * subdivision mesh whose vertex colours are all set to the same grey (190,190,190). Desenhar
 * stores the given TIN in the static Atual and paints it, while Redesenhar repaints whatever Atual
 * holds. Pintar locks the document, makes sure the layer exists and is usable, erases earlier
 * surface entities on that layer, then appends the new ones in one transaction. The counts it
 * records in static fields are read by the caller right after it returns, so paints are not meant
 * to overlap.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Superfície no desenho = entidades nativas editáveis:
    ///   • ARESTAS : Polyline3d (nativo, snappable);
    ///   • FILL    : SubDMesh com VertexColorArray por vértice (SOMENTE COR);
    ///   • nada de Solid3d.
    /// </summary>
    public static class SuperficieBuilder
    {
        public const string Camada = "GEOM_SUPERFICIE";
        /// <summary>
        /// Set by Desenhar and read by Redesenhar; while it is still null, Redesenhar returns an
        /// empty Resultado without touching the drawing.
        /// </summary>
        public static SuperficieTin Atual;   // TIN que a detecção pinta

        public class Resultado
        {
            public int Triangulos, Pontos, Materiais, Arestas;
            /// <summary>
            /// -1 means the mesh was not built or its count could not be read.
            /// </summary>
            public int MeshVertices = -1, MeshFaces = -1;
        }
        /// <summary>
        /// Written by Pintar and copied into a Resultado straight after it returns.
        /// </summary>
        private static int _mv = -1, _mf = -1;

        /// <summary>
        /// Number of edge polylines appended in the last paint.
        /// </summary>
        private static int _ar = 0;
        public static Resultado Desenhar(Document doc, SuperficieTin tin, string camada = Camada)
        {
            // Stored before painting so that later Redesenhar calls repaint this same TIN.
            Atual = tin;   // a detecção SEMPRE pinta a TIN atual
            int mats = Pintar(doc, tin, camada);
            return new Resultado { Triangulos = tin.Triangulos.Count, Pontos = tin.Pontos.Count,
                                   Materiais = mats, MeshVertices = _mv, MeshFaces = _mf, Arestas = _ar };
        }

        /// <summary>Re-pinta com a TIN atual (após cortes).</summary>
        public static Resultado Redesenhar(Document doc, string camada = Camada)
        {
            if (Atual == null) return new Resultado();
            int mats = Pintar(doc, Atual, camada);
            return new Resultado { Triangulos = Atual.Triangulos.Count, Pontos = Atual.Pontos.Count,
                                   Materiais = mats, MeshVertices = _mv, MeshFaces = _mf, Arestas = _ar };
        }

        /// <summary>
        /// Returns the value of MaterialCores.ForcarCinza, or 0 if that call throws.
        /// </summary>
        private static int Pintar(Document doc, SuperficieTin tin, string camada)
        {
            Database db = doc.Database;
            Color EDGE = Color.FromRgb(190, 190, 190);
            EntityColor CB = new EntityColor(190, 190, 190);
            // Reset first so that a failed mesh build reports -1 rather than the counts from an
            // earlier paint.
            _mv = _mf = -1; _ar = 0;
            using (doc.LockDocument())
            {
                // Commits in its own transaction first, so the layer record already exists when
                // entities are assigned to it below.
                GarantirCamada(db, camada);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                    // limpa a camada (só entidades de superfície)
                    var toErase = new List<ObjectId>();
                    // Ids are collected first and erased in a second loop, so the block record is
                    // not changed while it is being enumerated; other entity types on the layer
                    // are kept.
                    foreach (ObjectId id in btr)
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e != null && e.Layer == camada && (e is SubDMesh || e is PolyFaceMesh || e is Polyline3d))
                            toErase.Add(id);
                    }
                    foreach (ObjectId id in toErase)
                        tr.GetObject(id, OpenMode.ForWrite).Erase();

                    // With no triangles, the layer is only cleared.
                    if (tin.Triangulos.Count > 0)
                    {
                        // ── ARESTAS: Polyline3d (nativo) ──
                        foreach (var t in tin.Triangulos)
                        {
                            // Each triangle holds three indices into Pontos, and each point is
                            // x,y,z.
                            double[] p0 = tin.Pontos[t[0]], p1 = tin.Pontos[t[1]], p2 = tin.Pontos[t[2]];
                            var v = new Point3dCollection();
                            v.Add(new Point3d(p0[0], p0[1], p0[2]));
                            v.Add(new Point3d(p1[0], p1[1], p1[2]));
                            v.Add(new Point3d(p2[0], p2[1], p2[2]));
                            // One closed three-vertex polyline per triangle, so an edge shared by
                            // two triangles is drawn twice.
                            var pl = new Polyline3d(Poly3dType.SimplePoly, v, closed: true);
                            pl.Layer = camada; pl.Color = EDGE;
                            btr.AppendEntity(pl);
                            tr.AddNewlyCreatedDBObject(pl, true);
                            _ar++;
                        }

                        // ── FILL: SubDMesh com cor por vértice ──
                        var verts = new Point3dCollection();
                        foreach (double[] p in tin.Pontos) verts.Add(new Point3d(p[0], p[1], p[2]));
                        var faces = new Int32Collection();
                        // The face list is a vertex count followed by that many indices; for
                        // example, triangle (4,7,9) adds 3,4,7,9.
                        foreach (var t in tin.Triangulos)
                        { faces.Add(3); faces.Add(t[0]); faces.Add(t[1]); faces.Add(t[2]); }

                        SubDMesh mesh = new SubDMesh();
                        try
                        {
                            // Smoothing level 0 keeps the faces as flat triangles.
                            mesh.SetSubDMesh(verts, faces, 0);
                            mesh.Layer = camada; mesh.Color = EDGE;
                            try { _mv = mesh.NumberOfVertices; } catch { }
                            try { _mf = mesh.NumberOfFaces; } catch { }
                            // COR POR VÉRTICE (SOMENTE COR)
                            var vcs = new EntityColor[tin.Pontos.Count];
                            for (int q = 0; q < vcs.Length; q++) vcs[q] = CB;
                            try { mesh.VertexColorArray = vcs; } catch { }
                            btr.AppendEntity(mesh);
                            tr.AddNewlyCreatedDBObject(mesh, true);
                        }
                        catch { mesh.Dispose(); }
                    }
                    tr.Commit();
                }
            }
            int mats2 = 0;
            // Runs after the commit and after the document lock is released.
            try { mats2 = MaterialCores.ForcarCinza(camada, 190); } catch { }
            return mats2;
        }

        /// <summary>
        /// Creates the layer if it is missing; in both cases it thaws, turns on and unlocks the
        /// layer, so new entities show and the erase step can open entities for write.
        /// </summary>
        private static void GarantirCamada(Database db, string nome)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                LayerTableRecord ltr;
                if (!lt.Has(nome)) { ltr = new LayerTableRecord(); ltr.Name = nome; lt.Add(ltr); tr.AddNewlyCreatedDBObject(ltr, true); }
                else ltr = (LayerTableRecord)tr.GetObject(lt[nome], OpenMode.ForWrite);
                // Each setting is guarded on its own, so one failure does not stop the others.
                try { if (ltr.IsFrozen) ltr.IsFrozen = false; } catch { }
                try { ltr.IsOff = false; } catch { }
                try { ltr.IsLocked = false; } catch { }
                tr.Commit();
            }
        }
    }
}
