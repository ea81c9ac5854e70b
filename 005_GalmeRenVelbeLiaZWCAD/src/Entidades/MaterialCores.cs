/*
 * Gives model-space entities on layers matching a prefix materials that carry their colour, so
 * those colours show in the Realistic visual style. Aplicar runs three transactions. The first
 * reads each eligible entity's effective RGB, the second creates one self-illuminated material per
 * distinct colour, and the third assigns the material names. ForcarCinza uses one grey material
 * and also overwrites entity colours. Aplicar and ForcarCinza record their elapsed time in
 * Core.Cronometro. ForcarRenderizacao asks NoRealista for the current view's visual style name and
 * queues a SHADEMODE command when it is not Realistic.
 */
using System.Collections.Generic;
using System.Drawing;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.GraphicsInterface;
using ZwSoft.ZwCAD.Runtime;
using Color = System.Drawing.Color;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    public static class MaterialCores
    {
        /// <summary>
        /// Per-colour material names are this prefix plus six hex digits. Entities whose material
        /// already starts with it are skipped, so a repeated run leaves them as they are.
        /// </summary>
        public const string Prefixo = "GeoMun_Cor_";

        public static (int pintados, int materiais) Aplicar(string prefixoCamada)
        {
            // The elapsed time is read in finally, so it is recorded even when the measured work
            // throws.
            var _cron = new System.Diagnostics.Stopwatch(); _cron.Start();
            try { return Aplicar_Medido(prefixoCamada); }
            finally { Core.Cronometro.Add("ZWCAD: criar/aplicar materiais por cor", _cron.Elapsed.TotalMilliseconds); }
        }
        /// <summary>
        /// Returns the number of entities given a material and the number of distinct colours. Both
        /// are zero with no active document or with nothing eligible.
        /// </summary>
        private static (int pintados, int materiais) Aplicar_Medido(string prefixoCamada)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return (0, 0);
            Database db = doc.Database;

            // Coleta: qual cor efetiva cada entidade tem
            var paraPintar = new List<(ObjectId id, int rgb)>();

            // This pass only reads. Collecting ids first and writing later keeps material creation
            // and assignment in their own transactions.
            using (DocumentLock dlo = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable tabela = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                foreach (ObjectId id in ms)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    // The layer test is a case-insensitive prefix match.
                    if (!ent.Layer.StartsWith(prefixoCamada, System.StringComparison.OrdinalIgnoreCase)) continue;
                    // Cor por vértice ("GeoMun_CorDoVertice") não é sobrescrita.
                    if (ent.Material == "GeoMun_CorDoVertice") continue;
                    // Fotos: o material é a textura ("GeoMun_Foto_<Layer>") e NÃO
                    // pode ser sobrescrito com cor sólida.
                    if (ent.Material != null && ent.Material.StartsWith("GeoMun_Foto_",
                        System.StringComparison.Ordinal)) continue;
                    // idempotente: já tem material por-cor aplicado
                    if (!string.IsNullOrEmpty(ent.Material)
                        && ent.Material.StartsWith(Prefixo, System.StringComparison.Ordinal)) continue;

                    Color? cor = CorEfetiva(ent, tabela, tr);
                    if (!cor.HasValue) continue;
                    // Packs the colour as 0xRRGGBB. For example, R=255, G=128, B=0 gives 0xFF8000,
                    // which the map below turns into the name "GeoMun_Cor_FF8000".
                    paraPintar.Add((id, (cor.Value.R << 16) | (cor.Value.G << 8) | cor.Value.B));
                }

                tr.Commit();
            }

            // With nothing collected, no material is created and no regen happens.
            if (paraPintar.Count == 0) return (0, 0);

            // Um material por cor única
            var mapa = new Dictionary<int, string>();
            // Repeated colours overwrite the same key, so each distinct RGB gets exactly one
            // material name.
            foreach (var p in paraPintar)
                mapa[p.rgb] = Prefixo + p.rgb.ToString("X6");

            using (DocumentLock dl = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary dic = (DBDictionary)tr.GetObject(
                    db.MaterialDictionaryId, OpenMode.ForWrite);

                foreach (var kv in mapa)
                {
                    // A material with this name from an earlier run is reused unchanged.
                    if (dic.Contains(kv.Value)) continue;
                    // Unpacks the 0xRRGGBB key back into its three channels.
                    Color c = Color.FromArgb((kv.Key >> 16) & 0xFF, (kv.Key >> 8) & 0xFF, kv.Key & 0xFF);
                    CriarMaterial(dic, tr, kv.Value, c);
                }
                tr.Commit();
            }

            int aplicados = 0;
            using (DocumentLock dl = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var p in paraPintar)
                {
                    try
                    {
                        // The last argument opens entities even on locked layers. A failure on one
                        // entity is swallowed, and that entity is simply not counted.
                        Entity ent = tr.GetObject(p.id, OpenMode.ForWrite, false, true) as Entity;
                        if (ent == null) continue;
                        ent.Material = mapa[p.rgb];
                        aplicados++;
                    }
                    catch { }
                }
                tr.Commit();
            }

            // As cores por material só aparecem no estilo visual Realista.
            doc.Editor.Regen();
            // The second count includes colours whose material already existed, not only newly
            // created ones.
            return (aplicados, mapa.Count);
        }

        /// <summary>Pinta de cinza (cor e material "GeoMun_Cor_Cinza") todas as
        /// entidades das camadas com o prefixo informado.</summary>
        public static int ForcarCinza(string prefixoCamada, int tom = 190)
        {
            var _cron = new System.Diagnostics.Stopwatch(); _cron.Start();
            try { return ForcarCinza_Medido(prefixoCamada, tom); }
            finally { Core.Cronometro.Add("ZWCAD: material cinza", _cron.Elapsed.TotalMilliseconds); }
        }
        /// <summary>
        /// The grey material is created only if absent. An existing "GeoMun_Cor_Cinza" keeps its
        /// stored colour even when tom differs, while the entity colour always follows the current
        /// tom.
        /// </summary>
        private static int ForcarCinza_Medido(string prefixoCamada, int tom = 190)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            Database db = doc.Database;
            using (DocumentLock dl = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary dic = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
                if (!dic.Contains("GeoMun_Cor_Cinza")) CriarMaterial(dic, tr, "GeoMun_Cor_Cinza", Color.FromArgb(tom, tom, tom));
                tr.Commit();
            }
            int n = 0;
            using (DocumentLock dl = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    if (!ent.Layer.StartsWith(prefixoCamada, System.StringComparison.OrdinalIgnoreCase)) continue;
                    // Unlike Aplicar, no material is excluded here, so entities with photo,
                    // per-vertex or per-colour materials are also switched to grey.
                    try { ent.UpgradeOpen(); ent.Color = ZwSoft.ZwCAD.Colors.Color.FromRgb((byte)tom, (byte)tom, (byte)tom); ent.Material = "GeoMun_Cor_Cinza"; n++; } catch { }
                }
                tr.Commit();
            }
            doc.Editor.Regen();
            return n;
        }

        /// <summary>Troca a vista para o estilo visual Realista, se ainda não estiver.</summary>
        public static void ForcarRenderizacao()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || NoRealista(doc)) return;
            // SendStringToExecute queues the command, so the visual style has not changed yet when
            // this method returns.
            doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
        }

        // Último estilo visual registrado no diagnóstico
        private static string _estiloVisto;
        /// <summary>
        /// Finds the dictionary key whose id equals the view's VisualStyleId and compares it
        /// case-insensitively with "Realistic". A null id, an unknown key or any exception yields
        /// false, so ForcarRenderizacao then sends the command.
        /// </summary>
        internal static bool NoRealista(Document doc)
        {
            try
            {
                Database db = doc.Database;

                // O estilo visual efetivo da vista atual.
                ObjectId vsId;
                using (ViewTableRecord vtr = doc.Editor.GetCurrentView())
                    vsId = vtr.VisualStyleId;

                if (vsId.IsNull) return false;

                string nome = null;
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary dic = (DBDictionary)tr.GetObject(
                        db.VisualStyleDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry en in dic)
                        if (en.Value == vsId) { nome = en.Key; break; }
                    tr.Commit();
                }
                // The name is logged only when it differs from the last one seen, so repeated
                // checks do not repeat the message.
                if (nome != _estiloVisto)
                {
                    _estiloVisto = nome;
                    Diag.M("estilo visual atual: " + (nome ?? "?"));
                }
                return string.Equals(nome, "Realistic", System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception ex)
            {
                Diag.M("estilo visual: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The material is added to the dictionary and the transaction before its properties are
        /// set. The caller must commit for it to persist.
        /// </summary>
        private static Material CriarMaterial(DBDictionary dic, Transaction tr, string nome, Color cor)
        {
            Material mat = new Material { Name = nome };
            dic.SetAt(nome, mat);
            tr.AddNewlyCreatedDBObject(mat, true);

            var cc = new EntityColor(cor.R, cor.G, cor.B);

            // The diffuse colour is set to the given RGB with an empty map.
            mat.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.Override, 1.0, cc),
                new MaterialMap());

            // Autoilumina TOTALMENTE: a cor pintada aparece igual à cor real do
            // objeto.
            mat.SelfIllumination = 1.0;
            // With full self-illumination and no luminance, reflectivity or translucence, shading
            // does not darken or tint the painted colour.
            mat.Luminance = 0;
            mat.Reflectivity = 0;
            mat.Translucence = 0;
            // A refraction index of 1.0 means light passing through is not bent.
            mat.Refraction = new MaterialRefractionComponent(1.0, new MaterialMap());
            // Two-sided, so back faces show the same colour.
            mat.TwoSided = true;

            return mat;
        }

        /// <summary>A cor EFETIVA da entidade: a própria, ou a da camada quando
        /// a cor é PorCamada ou PorBloco.</summary>
        internal static Color? CorEfetiva(Entity ent, LayerTable tabela, Transaction tr)
        {
            try
            {
                // ByBlock is resolved to the layer colour here, not to a block reference's colour.
                var c = ent.Color;
                var m = c.ColorMethod;
                // Any other colour method returns its own RGB value directly.
                if (m != ZwSoft.ZwCAD.Colors.ColorMethod.ByLayer
                    && m != ZwSoft.ZwCAD.Colors.ColorMethod.ByBlock)
                    return c.ColorValue;
                // If the layer is missing or anything throws, the result is null and Aplicar skips
                // the entity.
                if (tabela.Has(ent.Layer))
                {
                    var lr = (LayerTableRecord)tr.GetObject(tabela[ent.Layer], OpenMode.ForRead);
                    return lr.Color.ColorValue;
                }
            }
            catch { }
            return null;
        }
    }
}
