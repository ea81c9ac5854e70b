using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using GalmeRen.VelbeLia.Core;
using Color = System.Drawing.Color;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Materiais por cor para o modo realista.
    /// Cria um material com a cor na difusa (especular zerada, sem reflexão,
    /// translucidez nem refração) por cor RGB distinta e atribui às entidades
    /// das camadas com o prefixo dado (p.ex. "GeoMun_"). Quem já tem material
    /// de foto, de cor por vértice ou de cor é preservado.
    /// </summary>
    public static class MaterialCores
    {
        public const string Prefixo = "GeoMun_Cor_";

        // Material certo por objeto: materiais nomeados "GeoMun_Cor_RRGGBB",
        // um por cor distinta presente. Retorna (objetos alterados, cores distintas).
        public static (int objetos, int materiais) Aplicar(string prefixoCamada)
        {
            var sw = Stopwatch.StartNew();
            // The elapsed time is recorded even when the work throws.
            try { return Aplicar_Medido(prefixoCamada); }
            finally { Cronometro.Add("ZWCAD: criar/aplicar materiais por cor", sw.Elapsed.TotalMilliseconds); }
        }

        private static (int objetos, int materiais) Aplicar_Medido(string prefixoCamada)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return (0, 0);
            var db = doc.Database;

            // 1) Leitura (só leitura): cor efetiva (se BYLAYER, cor da camada) por entidade.
            var alvos = new List<(ObjectId Id, int Rgb)>();
            // Three separate transactions: read targets, create materials, then assign; an entity
            // erased in between is skipped in the last step.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var tabela = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || !ent.Layer.StartsWith(prefixoCamada, StringComparison.OrdinalIgnoreCase)) continue;
                    // Entities carrying vertex-colour, photo or an existing per-colour material
                    // are left untouched, so a second run changes nothing already done.
                    if (ent.Material == "GeoMun_CorDoVertice") continue;
                    if (ent.Material != null && ent.Material.StartsWith("GeoMun_Foto_", StringComparison.Ordinal)) continue;
                    if (!string.IsNullOrEmpty(ent.Material) && ent.Material.StartsWith(Prefixo, StringComparison.Ordinal)) continue;
                    Color? cor = CorEfetiva(ent, tabela, tr);
                    // Colour packed as 0xRRGGBB; an entity whose colour cannot be resolved is
                    // skipped.
                    if (cor.HasValue) alvos.Add((id, (cor.Value.R << 16) | (cor.Value.G << 8) | cor.Value.B));
                }
                tr.Commit();
            }
            if (alvos.Count == 0) return (0, 0);

            // 2) Garante a existência de um material por cor distinta.
            var nomePorRgb = new Dictionary<int, string>();
            // The key is the packed colour, so each distinct colour gets one name, e.g. 0x1E90FF
            // gives "GeoMun_Cor_1E90FF".
            foreach (var (_, rgb) in alvos) nomePorRgb[rgb] = $"{Prefixo}{rgb:X6}";
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dic = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
                foreach (var par in nomePorRgb)
                    if (!dic.Contains(par.Value))
                    {
                        var cor = Color.FromArgb((par.Key >> 16) & 0xFF, (par.Key >> 8) & 0xFF, par.Key & 0xFF);
                        CriarMaterial(dic, tr, par.Value, cor);
                    }
                tr.Commit();
            }

            // 3) Atribui cada objeto o material da sua cor.
            int feitos = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var (id, rgb) in alvos)
                {
                    try
                    {
                        // Opened including erased objects so the null check and try decide; a
                        // failure on one entity does not stop the others.
                        var ent = tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                        if (ent == null) continue;   // apagada entre as fases
                        ent.Material = nomePorRgb[rgb];
                        feitos++;
                    }
                    catch { }
                }
                tr.Commit();
            }
            doc.Editor.Regen();
            // The second value counts distinct colours found, including materials that already
            // existed.
            return (feitos, nomePorRgb.Count);
        }

        // Alternativa: pinta todas as entidades das camadas com o prefixo de um
        // cinza único (tom) e atribui a elas o material "GeoMun_Cor_Cinza".
        public static int ForcarCinza(string prefixoCamada, int tom = 190)
        {
            var sw = Stopwatch.StartNew();
            try { return ForcarCinza_Medido(prefixoCamada, tom); }
            finally { Cronometro.Add("ZWCAD: material cinza", sw.Elapsed.TotalMilliseconds); }
        }

        private static int ForcarCinza_Medido(string prefixoCamada, int tom = 190)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dic = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
                if (!dic.Contains("GeoMun_Cor_Cinza"))
                    CriarMaterial(dic, tr, "GeoMun_Cor_Cinza", Color.FromArgb(tom, tom, tom));
                tr.Commit();
            }
            int feitos = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Every model-space entity is opened for read; only those on matching layers
                    // are upgraded to write.
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || !ent.Layer.StartsWith(prefixoCamada, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        ent.UpgradeOpen();
                        // Setting the entity colour to the same grey keeps display consistent with
                        // the material; tom is cast to byte, so it must be 0–255.
                        ent.Color = Autodesk.AutoCAD.Colors.Color.FromRgb((byte)tom, (byte)tom, (byte)tom);
                        ent.Material = "GeoMun_Cor_Cinza";
                        feitos++;
                    }
                    catch { }
                }
                tr.Commit();
            }
            doc.Editor.Regen();
            return feitos;
        }

        // Se o estilo visual atual ainda não é o realista, ativa-o via SHADEMODE
        // para que os materiais atribuídos apareçam.
        public static void ForcarRenderizacao()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // SHADEMODE is sent only when the view is not already realistic, avoiding a repeated
            // command.
            if (NoRealista(doc)) return;
            // The command runs asynchronously after the current command ends, so the style is not
            // yet changed on return.
            doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
        }

        /// <summary>
        /// Holds the last style name logged, so a message is written only when the style changes.
        /// </summary>
        private static string _estiloVisto;

        /// <summary>
        /// REALISTA ativo na vista atual? Procura o nome do estilo visual da vista
        /// no dicionário de estilos visuais do desenho. Outros estilos ou erro = false.
        /// </summary>
        internal static bool NoRealista(Document doc)
        {
            try
            {
                var db = doc.Database;
                ObjectId visualId;
                using (var vt = doc.Editor.GetCurrentView()) visualId = vt.VisualStyleId;
                if (visualId.IsNull) return false;
                string nome = null;
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var dic = (DBDictionary)tr.GetObject(db.VisualStyleDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry en in dic)
                        if (en.Value == visualId) { nome = en.Key; break; }
                    tr.Commit();
                }
                if (nome != _estiloVisto) { _estiloVisto = nome; Diag.M("estilo visual atual: " + (nome ?? "?")); }
                // Only the English dictionary name "Realistic", in any letter case, counts as
                // realistic.
                return string.Equals(nome, "Realistic", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) { Diag.M("estilo visual: " + ex.Message); return false; }
        }

        private static Material CriarMaterial(DBDictionary dic, Transaction tr, string nome, Color cor)
        {
            var m = new Material { Name = nome };
            // The material must be in the dictionary and the transaction before its properties are
            // set.
            dic.SetAt(nome, m);
            tr.AddNewlyCreatedDBObject(m, true);
            // Cor toda na difusa (Method.Override = impõe a cor).
            var entCor = BrilhoMateriais.Cor(cor.R, cor.G, cor.B);
            m.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.Override, 1.0, entCor), new MaterialMap());
            // Full self-illumination makes the diffuse colour show without depending on scene
            // lighting.
            m.SelfIllumination = 1.0;
            m.Luminance = 0.0;
            m.Reflectivity = 0.0;     // sem reflexão.
            // Especular zerada.
            try { m.Specular = new MaterialSpecularComponent(new MaterialColor(Method.Override, 0.0, new EntityColor(0, 0, 0)), new MaterialMap(), 0.0); }
            catch { }
            m.Translucence = 0.0;
            m.Refraction = new MaterialRefractionComponent(1.0, new MaterialMap());
            m.TwoSided = true;  // dos dois lados.
            return m;
        }

        // Cor RGB efetiva de uma entidade (BYLAYER/BYBLOCK: cor da camada; null se indefinida).
        internal static Color? CorEfetiva(Entity ent, LayerTable tabela, Transaction tr)
        {
            try
            {
                var c = ent.Color;
                if (c.ColorMethod != ColorMethod.ByLayer && c.ColorMethod != ColorMethod.ByBlock)
                    return c.ColorValue;
                if (tabela.Has(ent.Layer))
                    return ((LayerTableRecord)tr.GetObject(tabela[ent.Layer], OpenMode.ForRead)).Color.ColorValue;
            }
            catch { }
            return null;
        }
    }
}
