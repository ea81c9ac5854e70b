using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Bloco geometrico de uma arvore 3D (.dxf/.dwg) plantado em INSERCAO FIXA.
    /// E um bloco (BlockReference) com escala, rotacao e camada definidas pelo chamador.
    /// Insercao fixa: mesmas coordenadas, mesmo resultado. O bloco e criado uma unica vez
    /// por documento (clonando a geometria do source) e reutilizado nos plantios seguintes;
    /// as cores das entidades do bloco viram materiais com prefixo GeoMun_Cor_.</summary>
    public class PlantioArvore : IDisposable
    {
        private const string MatPrefixo = "GeoMun_Cor_";
        private readonly string _blocoNome;
        private readonly Database _origem;                 // carregado 1 vez (dwg/dxf)
        private readonly ObjectIdCollection _ids = new ObjectIdCollection(); // geometria do modelo

        /// <param name="blocoNome">Nome do bloco. Um por source distinto (BlockTable.Has
        /// evita recriar). Vazio ou nulo usa GeoMun_Arvore.</param>
        public PlantioArvore(string dxfPath, string blocoNome = "GeoMun_Arvore")
        {
            _blocoNome = string.IsNullOrWhiteSpace(blocoNome) ? "GeoMun_Arvore" : blocoNome;
            // The database is created with no default objects and with no associated document, so
            // it serves only as a source to read and clone from.
            _origem = new Database(false, true);
            if (System.IO.Path.GetExtension(dxfPath).Equals(".dwg", StringComparison.OrdinalIgnoreCase))
                _origem.ReadDwgFile(dxfPath, System.IO.FileShare.Read, true, null);
            else
                _origem.DxfIn(dxfPath, null);
            using (Transaction tr = _origem.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(_origem), OpenMode.ForRead);
                // Only ids are kept, not open objects, so the transaction can end here. The ids
                // remain valid as long as the source database is not disposed.
                foreach (ObjectId id in ms) _ids.Add(id);
                tr.Commit();
            }
        }

        /// <summary>Plantio com escala uniforme em XYZ. FIXA: mesmas coordenadas,
        /// mesmo resultado.
        /// Retorna o numero plantado.</summary>
        public int Plantar(Document doc, Point3d pt, double escala, double rotGraus, string camada)
        {
            return Plantar(doc, pt, new Scale3d(escala), rotGraus, camada);
        }

        /// <summary>ObjectId do BlockReference criado pelo ultimo Plantar. Default invalido.</summary>
        public ObjectId UltimoId { get; private set; }

        /// <summary>Ficha cadastral da planta criada — escrita no
        /// BlockReference logo apos AppendEntity, na mesma transacao.</summary>
        public FichaPlanta Ficha { get; set; }

        /// <summary>Escala per-axis (Sx, Sy, Sz). Retorna 1.</summary>
        public int Plantar(Document doc, Point3d pt, Scale3d escalas, double rotGraus, string camada)
        {
            Database destino = doc.Database;
            using (doc.LockDocument())
            {
                // The layer and the block are each ensured in their own committed transactions
                // before the insert. This makes sure the layer name and the block record already
                // exist when the reference is created.
                GarantirCamada(destino, camada);
                ObjectId btr = GarantirBloco(destino);
                using (Transaction tr = destino.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(destino), OpenMode.ForWrite);
                    BlockReference br = new BlockReference(pt, btr);
                    // The layer must already exist, which is why it is created beforehand. A null
                    // or empty name is not handled here.
                    br.Layer = camada;
                    br.ScaleFactors = escalas;
                    // The angle comes in degrees and AutoCAD expects radians, e.g. 90 becomes
                    // about 1.5708.
                    br.Rotation = rotGraus * Math.PI / 180.0;   // graus -> rad (AutoCAD)
                    // Overwritten on every call, so it only ever identifies the most recent
                    // insert.
                    UltimoId = ms.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                    // The record is written after the reference has been added to model space and
                    // to the transaction, and before the commit. Without a Ficha, only the block
                    // reference is created.
                    Ficha?.Gravar(br, tr);
                    tr.Commit();
                }
            }
            return 1;
        }

        private ObjectId GarantirBloco(Database db)
        {
            // Bloco JA CRIADO UMA VEZ: reutiliza em VEZ de recriar.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // The block name is the cache key for each drawing. A second source loaded under
                // the same name reuses the first geometry and never clones its own.
                if (bt.Has(_blocoNome))
                {
                    ObjectId existente = bt[_blocoNome];
                    tr.Commit();
                    return existente;   // ja existe — reutiliza
                }
                tr.Commit();
            }

            ObjectId btrId;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord btr = new BlockTableRecord();
                btr.Name = _blocoNome;
                btrId = bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                tr.Commit();
            }
            using (IdMapping map = new IdMapping())
            {
                // Copies the source model space into the new, still empty block record. The source
                // database must stay open until this point, which is why it is kept for the
                // lifetime of the instance.
                _origem.WblockCloneObjects(
                    _ids, btrId, map,
                    DuplicateRecordCloning.Ignore, false);
            }
            // Runs only when the block is newly created. A reused block keeps the materials it
            // already had.
            AplicarMateriaisBloco(db, btrId);
            return btrId;
        }

        /// <summary>Reemite a cor das entidades do bloco para um MATERIAL nomeado
        /// (prefixo + cor RGB em hexadecimal). Entidades ByBlock/ByLayer ficam como estao.</summary>
        private void AplicarMateriaisBloco(Database db, ObjectId btrId)
        {
            var porChave = new Dictionary<int, string>();
            // Entity ids and colour keys are collected in a read-only pass. Materials are created
            // in a second transaction and assigned in a third, so every name exists in the
            // dictionary before any entity refers to it.
            var entidades = new List<KeyValuePair<ObjectId, int>>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                foreach (ObjectId id in btr)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    Autodesk.AutoCAD.Colors.Color col = ent.Color;
                    // Only colours set explicitly on the entity become materials. ByBlock and
                    // ByLayer keep following the insert or its layer.
                    if (col.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByBlock
                     || col.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByLayer) continue;
                    System.Drawing.Color c = col.ColorValue;
                    // Packs the true colour into one 24-bit key, e.g. R=34, G=139, B=34 gives
                    // 0x228B22 and the material name GeoMun_Cor_228B22. Entities that share a
                    // colour share one material.
                    int k = (c.R << 16) | (c.G << 8) | c.B;
                    porChave[k] = MatPrefixo + k.ToString("X6");
                    entidades.Add(new KeyValuePair<ObjectId, int>(id, k));
                }
                tr.Commit();
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary md = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
                foreach (KeyValuePair<int, string> p in porChave)
                {
                    // A material with this name may already exist from an earlier block or an
                    // earlier session. It is kept as it is and is neither overwritten nor
                    // duplicated.
                    if (!md.Contains(p.Value))
                    {
                        int k = p.Key;
                        CriarMaterial(md, tr, p.Value, (byte)(k >> 16), (byte)((k >> 8) & 0xFF), (byte)(k & 0xFF));
                    }
                }
                tr.Commit();
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (KeyValuePair<ObjectId, int> kv in entidades)
                {
                    Entity ent = tr.GetObject(kv.Key, OpenMode.ForWrite) as Entity;
                    if (ent != null) ent.Material = porChave[kv.Value];
                }
                tr.Commit();
            }
        }

        /// <summary>Cria (na transacao dada) um Material de cor solida com leve
        /// auto-iluminacao e sem brilho especular, reflexao ou translucencia.</summary>
        private static Material CriarMaterial(DBDictionary dic, Transaction tr, string nome,
                                               byte r, byte g, byte b)
        {
            Material m = new Material();
            m.Name = nome;
            // The material is added to the dictionary and to the transaction before its properties
            // are set.
            dic.SetAt(nome, m);
            tr.AddNewlyCreatedDBObject(m, true);
            m.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.Override, 1.0, BrilhoMateriais.Cor(r, g, b)), new MaterialMap());
            // A quarter of self-illumination keeps colours visible in unlit areas without
            // flattening the shading.
            m.SelfIllumination = 0.25;   // emissao baixa, shading normal.
            m.Luminance = 0.0;
            m.Reflectivity = 0.0;
            try
            {
                m.Specular = new MaterialSpecularComponent(
                    new MaterialColor(Method.Override, 0.0, new EntityColor(0, 0, 0)),
                    new MaterialMap(), 0.0);
            }
            catch { /* ZWCAD builds may not accept this slot */ }
            m.Translucence = 0.0;
            m.Refraction = new MaterialRefractionComponent(1.0, new MaterialMap());
            // Both sides of each face are rendered, so surfaces with inconsistent normals do not
            // disappear.
            m.TwoSided = true;
            return m;
        }

        private static void GarantirCamada(Database db, string nome)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!lt.Has(nome))
                {
                    lt.UpgradeOpen();
                    LayerTableRecord ltr = new LayerTableRecord();
                    ltr.Name = nome;
                    lt.Add(ltr);
                    tr.AddNewlyCreatedDBObject(ltr, true);
                }
                tr.Commit();
            }
        }

        public void Dispose()
        {
            // The id collection is released before the source database it refers to.
            _ids.Dispose();
            _origem?.Dispose();
        }
    }

    /// <summary>Quadro (frame) da imagem georreferenciada DESLIGADO — a
    /// borda ao redor das imagens inseridas. Desliga no armazenamento
    /// (ACAD_IMAGE_VARS.ImageFrame) e na sessao (IMAGEFRAME).</summary>
    public static class QuadroImagem
    {
        public static void Desligar()
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                Database db = doc.Database;
                using (DocumentLock dl = doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        DBDictionary nod = (DBDictionary)tr.GetObject(
                            db.NamedObjectsDictionaryId, OpenMode.ForRead);
                        // The dictionary only exists once the drawing has held images. Without it,
                        // only the session variable is changed.
                        if (nod.Contains("ACAD_IMAGE_VARS"))
                        {
                            RasterVariables rv = tr.GetObject(nod.GetAt("ACAD_IMAGE_VARS"),
                                OpenMode.ForRead) as RasterVariables;
                            // Upgrades to write only when the frame is not already off, which
                            // avoids touching the object needlessly.
                            if (rv != null && rv.ImageFrame != FrameSetting.ImageFrameOff)
                            {
                                rv.UpgradeOpen();
                                rv.ImageFrame = FrameSetting.ImageFrameOff;
                                Diag.M("QuadroImagem: moldura das imagens desligada (ACAD_IMAGE_VARS)");
                            }
                        }
                        tr.Commit();
                    }
                }
                // Sessao: manter o IMAGEFRAME desligado.
                try
                {
                    // The session variable is changed in its own try block, so a failure here does
                    // not undo the stored setting already committed above.
                    if (Convert.ToInt32(Application.GetSystemVariable("IMAGEFRAME")) != 0)
                    {
                        using (DocumentLock dl = doc.LockDocument())
                            Application.SetSystemVariable("IMAGEFRAME", (short)0);
                    }
                }
                catch { /* variavel indisponivel: ignorar */ }
            }
            catch (Exception ex) { Diag.M("QuadroImagem: falhou " + ex.Message); }
        }
    }
}
