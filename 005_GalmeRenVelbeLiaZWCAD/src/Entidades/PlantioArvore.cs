/*
 * Places copies of one tree block, taken from an external DWG or DXF drawing, into the active
 * drawing. The constructor reads the source file into a separate database and remembers the ids of
 * its model-space entities. Each Plantar call makes sure the target layer and block definition
 * exist, inserts a scaled and rotated reference, and writes the Ficha XData on it when Ficha is
 * set. The definition is built only when its name is missing: the source entities are cloned into
 * it, and those with an explicit colour get a self-illuminated material named after that colour.
 * The source database stays open until Dispose, so Plantar must not be called after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZwCad = ZwSoft.ZwCAD;
using ZwColors = ZwSoft.ZwCAD.Colors;
using ZwDb = ZwSoft.ZwCAD.DatabaseServices;
using ZwGeom = ZwSoft.ZwCAD.Geometry;
using ZwGraphicsInterface = ZwSoft.ZwCAD.GraphicsInterface;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

public class PlantioArvore : IDisposable
{
    /// <summary>
    /// Name used to look up and create the target block definition; a definition already present
    /// under this name is reused as it is.
    /// </summary>
    private readonly string _blocoNome;
    private readonly ZwDb.Database _origem;
    /// <summary>
    /// Model-space ids of the source, filled once by the constructor and cloned together into each
    /// new definition.
    /// </summary>
    private readonly ZwDb.ObjectIdCollection _ids = new ZwDb.ObjectIdCollection();

    public PlantioArvore(string dxfPath, string blocoNome = "GeoMun_Arvore")
    {
        // A null, empty or whitespace-only name falls back to the default, so the block table
        // lookup never gets a blank key.
        _blocoNome = string.IsNullOrWhiteSpace(blocoNome) ? "GeoMun_Arvore" : blocoNome;

        // Side database with no default drawing content and no document; it is only read from.
        _origem = new ZwDb.Database(false, true);
        // Only a .dwg extension, in any case, selects the DWG reader; every other path, including
        // .dxf, goes to DxfIn.
        if (Path.GetExtension(dxfPath).Equals(".dwg", StringComparison.OrdinalIgnoreCase))
            _origem.ReadDwgFile(dxfPath, FileShare.Read, true, null);
        else
            _origem.DxfIn(dxfPath, null);

        using (var tr = _origem.TransactionManager.StartTransaction())
        {
            var ms = (ZwDb.BlockTableRecord)tr.GetObject(
                ZwDb.SymbolUtilityServices.GetBlockModelSpaceId(_origem), ZwDb.OpenMode.ForRead);
            // Only entities owned by the source model space are collected; other layouts are left
            // out.
            foreach (ZwDb.ObjectId id in ms) _ids.Add(id);
            tr.Commit();
        }
    }

    /// <summary>Insere uma referência (escala uniforme). Ídem a <see cref="Plantar(Document,Point3d,Scale3d,double,string)"/>.</summary>
    public int Plantar(ZwCad.ApplicationServices.Document doc, ZwGeom.Point3d pt, double escala,
                       double rotGraus, string camada)
        => Plantar(doc, pt, new ZwGeom.Scale3d(escala), rotGraus, camada);

    /// <summary>Id da entidade inserida na planta pela última chamada a <see cref="Plantar(Document,Point3d,Scale3d,double,string)"/>.</summary>
    public ZwDb.ObjectId UltimoId { get; private set; }

    /// <summary>Ficha técnica a gravar como XData em cada inserção (null = nada).</summary>
    public FichaPlanta Ficha { get; set; }

    /// <summary>
    /// Insere uma referência (BlockReference) do bloco carregado no ponto, com escala X/Y/Z
    /// e rotação dadas (ângulo em graus).
    /// Define o bloco na planta se faltar.
    /// Retorna 1.
    /// </summary>
    public int Plantar(ZwCad.ApplicationServices.Document doc, ZwGeom.Point3d pt,
                       ZwGeom.Scale3d escalas, double rotGraus, string camada)
    {
        ZwDb.Database db = doc.Database;

        // Everything below runs while the document is locked, including the layer and block
        // helpers with their own transactions.
        using (doc.LockDocument())
        {
            GarantirCamada(db, camada);
            // Runs in separate committed transactions, so the definition and its materials already
            // exist when the reference is created.
            ZwDb.ObjectId btrId = GarantirBloco(db);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (ZwDb.BlockTableRecord)tr.GetObject(
                    ZwDb.SymbolUtilityServices.GetBlockModelSpaceId(db), ZwDb.OpenMode.ForWrite);
                // The rotation is converted to radians: 90 degrees gives π/2 ≈ 1.5708.
                var br = new ZwDb.BlockReference(pt, btrId)
                {
                    Layer = camada,
                    ScaleFactors = escalas,
                    Rotation = rotGraus * Math.PI / 180.0
                };
                // Only the last inserted id is kept; each call overwrites it.
                UltimoId = ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                // Ficha gets the open reference and the active transaction, so its XData is
                // committed together with the insertion; a null Ficha skips this step.
                Ficha?.Gravar(br, tr);
                tr.Commit();
            }
        }
        // The result is 1 on every return path; failures come out as exceptions, not as 0.
        return 1;
    }

    /// <summary>Define (ou recupera) o BlockTableRecord do catálogo na planta.</summary>
    private ZwDb.ObjectId GarantirBloco(ZwDb.Database db)
    {
        // Já existe aqui → uso (e já está colorido).
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var bt = (ZwDb.BlockTable)tr.GetObject(db.BlockTableId, ZwDb.OpenMode.ForRead);
            // An existing definition is returned without cloning again or reapplying materials, so
            // later changes in the source file do not reach a drawing that already has this block
            // name.
            if (bt.Has(_blocoNome))
            {
                ZwDb.ObjectId existente = bt[_blocoNome];
                tr.Commit();
                return existente;
            }
            tr.Commit();
        }

        // Definição nova = copia a geometria do DXF.
        ZwDb.ObjectId btrId;
        // The empty record is added and committed first; the clone below then fills it by its id.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var bt = (ZwDb.BlockTable)tr.GetObject(db.BlockTableId, ZwDb.OpenMode.ForWrite);
            var btr = new ZwDb.BlockTableRecord { Name = _blocoNome };
            btrId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            tr.Commit();
        }

        // The mapping is only needed by the clone call and is disposed right after it.
        using (var map = new ZwDb.IdMapping())
        {
            // Ignore keeps records with the same name (layers, linetypes) that the target already has.
            _origem.WblockCloneObjects(
                _ids, btrId, map,
                ZwDb.DuplicateRecordCloning.Ignore, false);
        }

        // Materiais por cor das entidades do bloco.
        AplicarMateriaisBloco(db, btrId);
        return btrId;
    }

    /// <summary>
    /// Gain applied to each colour channel before the material is created; results are rounded and
    /// capped at 255.
    /// </summary>
    private const double GanhoZw = 1.3986013986013988;
    /// <summary>
    /// Prefix of the material names, so the same colour always maps to the same name within a
    /// drawing.
    /// </summary>
    private const string MatPrefixo = "GeoMun_CorVeg_";

    /// <summary>
    /// Works in three transactions: read the colours of the definition's entities, create any
    /// missing material, then assign the materials to the entities.
    /// </summary>
    private void AplicarMateriaisBloco(ZwDb.Database db, ZwDb.ObjectId btrId)
    {
        var mapa = new Dictionary<int, string>();
        var aplicar = new List<KeyValuePair<ZwDb.ObjectId, int>>();

        using (var tr = db.TransactionManager.StartTransaction())
        {
            var btr = (ZwDb.BlockTableRecord)tr.GetObject(btrId, ZwDb.OpenMode.ForRead);
            foreach (ZwDb.ObjectId id in btr)
            {
                var ent = tr.GetObject(id, ZwDb.OpenMode.ForRead) as ZwDb.Entity;
                if (ent == null) continue;
                ZwColors.Color c = ent.Color;
                // Entities coloured ByLayer or ByBlock get no material and keep following their
                // layer or block colour.
                if (c.ColorMethod == ZwColors.ColorMethod.ByLayer
                    || c.ColorMethod == ZwColors.ColorMethod.ByBlock) continue;
                System.Drawing.Color dc = c.ColorValue;
                // Packs the colour into a 24-bit key: RGB (34,139,34) becomes 0x228B22 and the
                // material name GeoMun_CorVeg_228B22.
                int chave = (dc.R << 16) | (dc.G << 8) | dc.B;
                // The dictionary removes duplicate colours, so each colour gets one material
                // however many entities use it.
                mapa[chave] = MatPrefixo + chave.ToString("X6");
                aplicar.Add(new KeyValuePair<ZwDb.ObjectId, int>(id, chave));
            }
            tr.Commit();
        }

        using (var tr = db.TransactionManager.StartTransaction())
        {
            var dic = (ZwDb.DBDictionary)tr.GetObject(db.MaterialDictionaryId, ZwDb.OpenMode.ForWrite);
            foreach (KeyValuePair<int, string> par in mapa)
            {
                // A material already in the drawing under that name is reused, not rebuilt, so its
                // earlier settings remain.
                if (dic.Contains(par.Value)) continue;
                int chave = par.Key;
                // The channels are unpacked from the key in the same R, G, B order in which they
                // were packed.
                CriarMaterial(dic, tr, par.Value,
                    (byte)((chave >> 16) & 0xFF), (byte)((chave >> 8) & 0xFF), (byte)(chave & 0xFF));
            }
            tr.Commit();
        }

        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (KeyValuePair<ZwDb.ObjectId, int> par in aplicar)
            {
                var ent = tr.GetObject(par.Key, ZwDb.OpenMode.ForWrite) as ZwDb.Entity;
                // The material is assigned by name, which matches the material created or found
                // above.
                if (ent != null) ent.Material = mapa[par.Value];
            }
            tr.Commit();
        }
    }

    /// <summary>Material que “vaza” luz: autoilumination total + shading zerado vira cor fixa
    /// na tela, igual para qualquer face (sem zona escura nos dois lados).</summary>
    private static ZwDb.Material CriarMaterial(ZwDb.DBDictionary dic, ZwDb.Transaction tr,
                                               string nome, byte r, byte g, byte b)
    {
        var m = new ZwDb.Material { Name = nome };
        // The material is added to the dictionary and to the transaction before its properties are
        // filled in.
        dic.SetAt(nome, m);
        tr.AddNewlyCreatedDBObject(m, true);
        // Gain with rounding and a cap: a channel of 100 becomes 140, while 200 would reach about
        // 280 and is capped at 255.
        r = (byte)Math.Min(255, (int)Math.Round(r * GanhoZw));
        g = (byte)Math.Min(255, (int)Math.Round(g * GanhoZw));
        b = (byte)Math.Min(255, (int)Math.Round(b * GanhoZw));
        m.Diffuse = new ZwGraphicsInterface.MaterialDiffuseComponent(
            new ZwGraphicsInterface.MaterialColor(
                ZwGraphicsInterface.Method.Override, 1.0,
                new ZwColors.EntityColor(r, g, b)),
            new ZwGraphicsInterface.MaterialMap());
        m.SelfIllumination = 1.0;
        m.Luminance = 0.0;
        m.Reflectivity = 0.0;
        m.Translucence = 0.0;
        m.Refraction = new ZwGraphicsInterface.MaterialRefractionComponent(
            1.0, new ZwGraphicsInterface.MaterialMap());
        m.TwoSided = true;
        return m;
    }

    private static void GarantirCamada(ZwDb.Database db, string nome)
    {
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var lt = (ZwDb.LayerTable)tr.GetObject(db.LayerTableId, ZwDb.OpenMode.ForRead);
            // The table is opened for read and upgraded only when the layer is missing; a new
            // layer gets default properties.
            if (!lt.Has(nome))
            {
                lt.UpgradeOpen();
                var ltr = new ZwDb.LayerTableRecord { Name = nome };
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Releases the cloned id list and the source database; after this GarantirBloco can no longer
    /// build a definition.
    /// </summary>
    public void Dispose()
    {
        _ids.Dispose();
        _origem?.Dispose();
    }
}
