using System.Collections.Generic;
using Bricscad.ApplicationServices;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using GalmeRen.VelbeLia.Core.SuperficieTopografica;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>Desenha a SUPERFICIE no espaco modelo, numa camada propria:
///  - cada triangulo como Polyline3d fechada (cinza);
///  - todos os triangulos num unico SubDMesh (cinza, cor por vertice).
/// Entidades anteriores da camada sao apagadas antes do novo desenho.</summary>
public static class SuperficieBuilder
{
    /// <summary>Nome da camada da malha.</summary>
    public const string Camada = "GEOM_SUPERFICIE";

    /// <summary>TIN da superficie da janela ativa — preservado para redesenhos
    /// que nao tem acesso aos arrays da matriz (ex.: apos edicao do foco).</summary>
    public static SuperficieTin? Atual;

    /// <summary>Desenha a malha completa do TIN e guarda-o em <see cref="Atual"/>.</summary>
    public static Resultado Desenhar(Document doc, SuperficieTin tin, string camada = Camada)
    {
        // Stored before drawing so Redesenhar can repaint this TIN later, even if Pintar throws.
        Atual = tin;
        // The counters below are read after Pintar, which resets and refills _mv, _mf and _ar on
        // every call.
        int mat = Pintar(doc, tin, camada);
        return new Resultado
        {
            Triangulos = tin.Triangulos.Count,
            Pontos = tin.Pontos.Count,
            Materiais = mat,
            MeshVertices = _mv,
            MeshFaces = _mf,
            Arestas = _ar,
        };
    }

    /// <summary>Redesenha com as mesmas cores, a partir do TIN atual guardado
    /// em <see cref="Atual"/> — uso em rotinas de edicao apos o rebuild, que
    /// nao tem acesso direto aos arrays paralelos.</summary>
    public static Resultado Redesenhar(Document doc, string camada = Camada)
    {
        var tin = Atual;
        // With no stored TIN nothing is drawn and the result keeps its defaults (mesh counters at
        // -1).
        if (tin == null) return new Resultado();
        int mat = Pintar(doc, tin, camada);
        return new Resultado
        {
            Triangulos = tin.Triangulos.Count,
            Pontos = tin.Pontos.Count,
            Materiais = mat,
            MeshVertices = _mv,
            MeshFaces = _mf,
            Arestas = _ar,
        };
    }

    /// <summary>
    /// Shared by all calls: they hold only the counts of the most recent Pintar, -1 meaning the
    /// SubDMesh count was not read.
    /// </summary>
    static int _mv = -1, _mf = -1, _ar = 0;

    /// <summary>Apaga as malhas/polilinhas anteriores da camada e desenha as
    /// arestas de cada triangulo e o SubDMesh, tudo em cinza.</summary>
    /// <returns>Resultado de <c>MaterialCores.ForcarCinza</c> (0 em falha).</returns>
    static int Pintar(Document doc, SuperficieTin tin, string camada)
    {
        var db = doc.Database;
        var corCinza = Color.FromRgb(190, 190, 190);
        var entCorCinza = new EntityColor(190, 190, 190);

        _mv = -1; _mf = -1; _ar = 0;
        using (doc.LockDocument())
        {
            // Runs in its own committed transaction first, so the layer exists and is unlocked
            // before entities are erased and placed on it.
            GarantirCamada(db, camada);
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            // Ids are collected first and erased afterwards, so the model space is not changed
            // while it is being enumerated.
            var velhas = new List<ObjectId>();
            foreach (ObjectId id in ms)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null || e.Layer != camada) continue;
                // Only these three entity types are cleared; anything else on the layer stays.
                if (e is SubDMesh || e is PolyFaceMesh || e is Polyline3d)
                    velhas.Add(id);
            }
            foreach (var id in velhas)
                ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();

            // With no triangles the old drawing is still erased and the layer is left empty.
            if (tin.Triangulos.Count > 0)
            {
                // Desenha PRIMEIRO as arestas de cada triangulo como Polyline3d
                // fechadas, independentes do mesh.
                foreach (var tri in tin.Triangulos)
                {
                    var a = tin.Pontos[tri[0]];
                    var b = tin.Pontos[tri[1]];
                    var c = tin.Pontos[tri[2]];
                    var v3 = new Point3dCollection
                    {
                        new Point3d(a[0], a[1], a[2]),
                        new Point3d(b[0], b[1], b[2]),
                        new Point3d(c[0], c[1], c[2]),
                    };
                    // The closing flag joins the third vertex back to the first, giving one
                    // outline per triangle, so a shared edge is drawn twice.
                    var p = new Polyline3d(Poly3dType.SimplePoly, v3, true)
                    {
                        Layer = camada,
                        Color = corCinza
                    };
                    ms.AppendEntity(p);
                    tr.AddNewlyCreatedDBObject(p, true);
                    _ar++;
                }

                var verts = new Point3dCollection();
                foreach (var p in tin.Pontos)
                    verts.Add(new Point3d(p[0], p[1], p[2]));

                // Faces do SubDMesh: 3 seguido dos indices dos vertices de cada triangulo.
                var smIdx = new Teigha.Geometry.Int32Collection();
                foreach (var tri in tin.Triangulos)
                {
                    // Each face is a vertex count followed by its indices, e.g. triangle (4,7,9)
                    // adds 3,4,7,9; indices point into verts, which has the same order as
                    // tin.Pontos.
                    smIdx.Add(3);
                    smIdx.Add(tri[0]);
                    smIdx.Add(tri[1]);
                    smIdx.Add(tri[2]);
                }
                var subd = new SubDMesh();
                try
                {
                    // Level 0 keeps the triangles as given without smoothing.
                    subd.SetSubDMesh(verts, smIdx, 0);
                    subd.Layer = camada;
                    subd.Color = corCinza;
                    // Contadores REAIS do SubDMesh (pra conferir no audit).
                    try { _mv = subd.NumberOfVertices; } catch { }
                    try { _mf = subd.NumberOfFaces; }    catch { }
                    // VertexColorArray cinza por vertice.
                    var cores = new EntityColor[tin.Pontos.Count];
                    for (int i = 0; i < cores.Length; i++) cores[i] = entCorCinza;
                    try { subd.VertexColorArray = cores; } catch { }
                    // Any failure before this line drops the mesh but keeps the triangle outlines,
                    // which are still committed.
                    ms.AppendEntity(subd);
                    tr.AddNewlyCreatedDBObject(subd, true);
                }
                catch { subd.Dispose(); }
            }

            tr.Commit();
        }

        // Malha da superficie sempre cinza; tolerante a falha.
        int mat = 0;
        // Runs after the commit and outside the lock; any exception gives 0 without undoing the
        // drawing.
        try { mat = MaterialCores.ForcarCinza(camada, 190); } catch { }
        return mat;
    }

    /// <summary>Cria a camada se faltar e garante que esteja descongelada,
    /// ligada e destravada.</summary>
    static void GarantirCamada(Database db, string nome)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
        LayerTableRecord ltr;
        if (!lt.Has(nome))
        {
            ltr = new LayerTableRecord { Name = nome };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }
        else
        {
            ltr = (LayerTableRecord)tr.GetObject(lt[nome], OpenMode.ForWrite);
        }
        // Each flag is set on its own so a failure on one does not stop the others.
        try { if (ltr.IsFrozen) ltr.IsFrozen = false; }
        catch { }
        try { ltr.IsOff = false; } catch { }
        try { ltr.IsLocked = false; } catch { }
        tr.Commit();
    }

    public class Resultado
    {
        public int Triangulos;
        public int Pontos;
        public int Materiais;
        public int MeshVertices = -1;
        public int MeshFaces = -1;
        public int Arestas;
    }
}
