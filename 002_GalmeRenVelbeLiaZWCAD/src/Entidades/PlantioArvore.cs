using System;
using System.Collections.Generic;
using Teigha.Colors;
using System.IO;
using Bricscad.ApplicationServices;
using Teigha.Geometry;
using Teigha.DatabaseServices;
using Teigha.GraphicsInterface;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Duplicação eficiente: o DXF da árvore é lido UMA vez para um
    /// Database temporário; ao plantar, a geometria é clonada para a definição
    /// de bloco do desenho de destino (IdMapping) e cada plantio é apenas um
    /// BlockReference — sem reabrir o DXF a cada cópia.
    /// </summary>
    public class PlantioArvore : IDisposable
    {
        private const string MatPrefixo = "GeoMun_Cor_";
        private readonly string _blocoNome;
        private readonly Teigha.DatabaseServices.Database _origem;
        private readonly ObjectIdCollection _ids = new ObjectIdCollection();

        public PlantioArvore(string dxfPath, string blocoNome = "GeoMun_Arvore")
        {
            // A null, empty or whitespace block name falls back to the default, so GarantirBloco
            // always has a usable name to look up.
            _blocoNome = string.IsNullOrWhiteSpace(blocoNome) ? "GeoMun_Arvore" : blocoNome;
            // The source database is created without a default drawing and kept open for the
            // object's lifetime, because every GarantirBloco call clones from it.
            _origem = new Teigha.DatabaseServices.Database(false, true);
            // Only a ".dwg" extension, compared case-insensitively, is read as DWG; any other
            // extension, or none, goes through DxfIn.
            if (System.IO.Path.GetExtension(dxfPath).Equals(".dwg", StringComparison.OrdinalIgnoreCase))
                _origem.ReadDwgFile(dxfPath, System.IO.FileShare.Read, true, null);
            else
                _origem.DxfIn(dxfPath, null);

            using (Teigha.DatabaseServices.Transaction tr = _origem.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(_origem), OpenMode.ForRead);
                // Only the model-space entity ids are collected, and this happens once. Entities
                // in other layouts of the source are never cloned.
                foreach (ObjectId id in btr) _ids.Add(id);
                tr.Commit();
            }
        }

        // Última árvore plantada (para a ficha de medição inserir a varinha).
        public ObjectId UltimoId { get; private set; }

        // Dados da ficha de medição (Diretriz 133), quando a árvore do Rhino
        // traz a planta. Preenchida pelos painéis antes de Plantar().
        public FichaPlanta Ficha { get; set; }

        /// <summary>
        /// Insere uma referência do bloco da árvore no espaço do modelo, na
        /// camada indicada, e grava a ficha de medição quando houver.
        /// </summary>
        public int Plantar(Bricscad.ApplicationServices.Document doc, Teigha.Geometry.Point3d pt,
                           double escala, double rotGraus, string camada)
            => Plantar(doc, pt, new Teigha.Geometry.Scale3d(escala), rotGraus, camada);

        /// <summary>
        /// The method always returns 1, because exactly one reference is inserted per call.
        /// UltimoId is overwritten on each call.
        /// </summary>
        public int Plantar(Bricscad.ApplicationServices.Document doc, Teigha.Geometry.Point3d pt,
                           Teigha.Geometry.Scale3d escalas, double rotGraus, string camada)
        {
            Teigha.DatabaseServices.Database db = doc.Database;
            // Lock de documento antes de tocar no banco.
            using (doc.LockDocument())
            {
            // The layer and the block definition are ensured before the insert transaction opens.
            // Both use their own committed transactions, so they already exist when the reference
            // is created.
            GarantirCamada(db, camada);
            ObjectId btrId = GarantirBloco(db);

            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // The block definition is shared, so every copy is this one BlockReference and no
                // geometry is duplicated.
                BlockReference br = new BlockReference(pt, btrId)
                {
                    Layer = camada,
                    ScaleFactors = escalas,   // X=L raio, Y=W raio, Z=H (Diretriz 144)
                    Rotation = rotGraus * Math.PI / 180.0
                };
                UltimoId = space.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                // The measurement sheet is written inside the same transaction, so it commits or
                // aborts together with the reference.
                Ficha?.Gravar(br, tr);
                tr.Commit();
            }
            }
            return 1;
        }

        // ----- cópia do DXF para a definição de bloco (uma única vez) -----
        private ObjectId GarantirBloco(Teigha.DatabaseServices.Database db)
        {
            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // If a block with this name already exists in the target, it is reused as is. No
                // geometry is cloned and no materials are reapplied, even if the existing
                // definition came from elsewhere.
                if (bt.Has(_blocoNome)) { ObjectId existente = bt[_blocoNome]; tr.Commit(); return existente; }
                tr.Commit();
            }

            // The empty definition is committed before cloning, so WblockCloneObjects has a real
            // owner id to clone into.
            ObjectId novoBtr;
            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord btr = new BlockTableRecord { Name = _blocoNome };
                novoBtr = bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                tr.Commit();
            }

            using (IdMapping map = new IdMapping())
            {
                // Ignore keeps symbol-table records with the same name, such as layers, as the
                // target has them. The final false means the source database keeps its objects.
                _origem.WblockCloneObjects(
                    _ids, novoBtr, map,
                    DuplicateRecordCloning.Ignore, false);
            }
            // As entidades de cor explícita são clonadas SEM o campo
            // Material — por isso as árvores saíam cinza. Aplica um Material por
            // cor (prefixo GeoMun_Cor_), entidade por entidade, só neste bloco
            // (BYLAYER/BYBLOCK ficam como estão).
            AplicarMateriaisBloco(db, novoBtr);
            return novoBtr;
        }

        /// Cria os Materials que faltam (um por cor direta das entidades do
        /// bloco, prefixo `GeoMun_Cor_*`) e atribui a cada entidade o material
        /// da sua cor.
        private void AplicarMateriaisBloco(Teigha.DatabaseServices.Database db, ObjectId btrId)
        {
            // varredura do bloco
            Dictionary<int, string> cores = new Dictionary<int, string>();
            // Each entity is paired with its packed RGB value so that the third pass can look up
            // its material name without reopening the colour.
            List<KeyValuePair<ObjectId, int>> entidades = new List<KeyValuePair<ObjectId, int>>();
            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                foreach (ObjectId oid in btr)
                {
                    Entity e = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    Color c = e.Color;
                    // ByLayer and ByBlock entities take no material here and keep inheriting, as
                    // stated above.
                    if (c.ColorMethod == Teigha.Colors.ColorMethod.ByLayer ||
                        c.ColorMethod == Teigha.Colors.ColorMethod.ByBlock)
                        continue;
                    System.Drawing.Color sc = c.ColorValue;
                    // Only RGB is packed and alpha is dropped, so the key stays within 24 bits.
                    // For example, R=34, G=139, B=34 gives 0x228B22, and the name becomes
                    // GeoMun_Cor_228B22.
                    int argb = (sc.R << 16) | (sc.G << 8) | sc.B;
                    // Entities with the same colour collapse onto one dictionary entry, so each
                    // colour creates only one material.
                    cores[argb] = MatPrefixo + argb.ToString("X6");
                    entidades.Add(new KeyValuePair<ObjectId, int>(oid, argb));
                }
                tr.Commit();
            }

            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary dic = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
                foreach (KeyValuePair<int, string> kv in cores)
                {
                    // A material with the same name that already exists in the drawing is reused
                    // unchanged, even if its properties differ from those set by CriarMaterial.
                    if (dic.Contains(kv.Value)) continue;
                    int argb = kv.Key;
                    // The 24-bit key is unpacked back into its R, G and B bytes, which reverses
                    // the packing done in the scan pass.
                    CriarMaterial(dic, tr, kv.Value,
                                  (byte)((argb >> 16) & 255),
                                  (byte)((argb >> 8) & 255),
                                  (byte)(argb & 255));
                }
                tr.Commit();
            }

            // The material assignment happens only after the creation pass has committed, so every
            // name set on an entity already exists in the dictionary.
            using (Teigha.DatabaseServices.Transaction tr2 = db.TransactionManager.StartTransaction())
            {
                // Associa a cada entidade o material da sua cor.
                foreach (KeyValuePair<ObjectId, int> kv in entidades)
                {
                    Entity e = tr2.GetObject(kv.Key, OpenMode.ForWrite) as Entity;
                    if (e == null) continue;
                    string nomeMat = cores[kv.Value];
                    e.Material = nomeMat;
                }
                tr2.Commit();
            }
        }

        /// Propriedades do Material: cor Diffuse vinda de `BrilhoMateriais`,
        /// SelfIllumination = 1, Luminance/Reflectivity/Translucence = 0,
        /// dupla face.
        private static Material CriarMaterial(DBDictionary dic, Teigha.DatabaseServices.Transaction tr, string nome,
                                              byte r, byte g, byte b)
        {
            Material m = new Material { Name = nome };
            // The material is added to the dictionary and the transaction before its properties
            // are set.
            dic.SetAt(nome, m);
            tr.AddNewlyCreatedDBObject(m, true);
            m.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.Override, 1.0,
                                  BrilhoMateriais.Cor(r, g, b)),
                new MaterialMap());
            m.SelfIllumination = 1.0;
            m.Luminance = 0.0;
            m.Reflectivity = 0.0;
            m.Translucence = 0.0;
            // A refraction index of 1.0 means no bending, which matches Translucence = 0.
            m.Refraction = new MaterialRefractionComponent(1.0, new MaterialMap());
            m.TwoSided = true;
            return m;
        }
        private static void GarantirCamada(Teigha.DatabaseServices.Database db, string nome)
        {
            using (Teigha.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!lt.Has(nome))
                {
                    // The table is upgraded to write access only when the layer is missing, so the
                    // common path stays read-only.
                    lt.UpgradeOpen();
                    LayerTableRecord ltr = new LayerTableRecord { Name = nome };
                    lt.Add(ltr);
                    tr.AddNewlyCreatedDBObject(ltr, true);
                }
                tr.Commit();
            }
        }

        public void Dispose()
        {
            // The source database is disposed last. After Dispose, GarantirBloco can no longer
            // clone, so the object must not plant into a drawing that lacks the block.
            _ids.Dispose();
            _origem?.Dispose();
        }
    }
}
