/*
 * Colors the vector features on layers with a given prefix through shared materials, one per
 * distinct color, instead of one per entity. Aplicar works in three separate document-locked
 * transactions: it reads each entity's effective color (its own, or its layer's for ByLayer and
 * ByBlock) and packs it into a 24-bit RGB key, then creates any missing material named from that
 * key, then writes the names onto the entities. ForcarCinza does the same with a single gray
 * material and also sets the entity color. NoRealista reads the current visual style, and
 * ForcarRenderizacao queues a switch to Realistic when that style is not already in use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Aplica cor verdadeira às feições vetoriais por meio de materiais: cria um material
/// por cor (compartilhado entre muitas entidades) e o atribui via entity.Material.
/// </summary>
public static class MaterialCores
{
    public const string Prefixo = "GeoMun_Cor_";

    /// <summary>
    /// Last visual style name that was logged, kept across calls so the log line appears only when
    /// the style changes.
    /// </summary>
    private static string _estiloVisto;

    /// <summary>Atribui materiais por cor às feições vetoriais do prefixo informado.
    /// Devolve (entidades atualizadas, cores distintas).</summary>
    public static (int entidades, int cores) Aplicar(string prefixoCamada)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The finally block records the elapsed time even when the measured work throws.
        try { return Aplicar_Medido(prefixoCamada); }
        finally { Cronometro.Add("ZWCAD: criar/aplicar materiais por cor", sw.Elapsed.TotalMilliseconds); }
    }

    private static (int entidades, int cores) Aplicar_Medido(string prefixoCamada)
    {
        var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        // With no active document there is nothing to scan, so both counts are zero.
        if (doc == null) return (0, 0);
        var bd = doc.Database;

        // Etapa 1: coleta a cor efetiva de cada entidade elegível.
        var atribuicoes = new List<(Teigha.DatabaseServices.ObjectId id, int corRgb)>();
        using (doc.LockDocument())
        using (var tr = bd.TransactionManager.StartTransaction())
        {
            var tabela = (Teigha.DatabaseServices.LayerTable)tr.GetObject(
                bd.LayerTableId, Teigha.DatabaseServices.OpenMode.ForRead);
            var btr = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(
                Teigha.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(bd),
                Teigha.DatabaseServices.OpenMode.ForRead);
            // Only direct children of model space are visited; entities nested inside block
            // definitions are never reached.
            foreach (Teigha.DatabaseServices.ObjectId id in btr)
            {
                var ent = tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead)
                          as Teigha.DatabaseServices.Entity;
                if (ent == null || !ent.Layer.StartsWith(prefixoCamada, StringComparison.OrdinalIgnoreCase)) continue;
                // Entities that already carry a vertex-color material, a photo material or a
                // material with this class's prefix keep it. Because "GeoMun_Cor_Cinza" also
                // starts with Prefixo, entities grayed by ForcarCinza are skipped too.
                if (ent.Material == "GeoMun_CorDoVertice") continue;
                // preserva o material da foto
                if (ent.Material != null && ent.Material.StartsWith("GeoMun_Foto_", StringComparison.Ordinal))
                    continue;
                if (!string.IsNullOrEmpty(ent.Material) && ent.Material.StartsWith(Prefixo, StringComparison.Ordinal))
                    continue;
                var cor = CorEfetiva(ent, tabela, tr);
                // A null color means the layer lookup failed, so the entity gets no material.
                // Packing example: RGB (200, 100, 50) gives (200<<16)|(100<<8)|50 = 0xC86432,
                // which becomes the name "GeoMun_Cor_C86432".
                if (cor != null)
                    atribuicoes.Add((id, (cor.Value.R << 16) | (cor.Value.G << 8) | cor.Value.B));
            }
            tr.Commit();
        }
        // Returning here also skips the later transactions and the regeneration.
        if (atribuicoes.Count == 0) return (0, 0);

        // Etapa 2: um material por cor distinta (compartilhado).
        var nomePorCor = new Dictionary<int, string>();
        // The dictionary keeps each color only once, so the second count returned is the number of
        // distinct colors, not of entities.
        foreach (var (_, c) in atribuicoes)
            nomePorCor[c] = $"{Prefixo}{c:X6}";

        using (doc.LockDocument())
        using (var tr = bd.TransactionManager.StartTransaction())
        {
            var mats = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(
                bd.MaterialDictionaryId, Teigha.DatabaseServices.OpenMode.ForWrite);
            foreach (var kv in nomePorCor)
            {
                // A material with this name was built from the same RGB key, so reusing it gives
                // the same color.
                if (mats.Contains(kv.Value)) continue;   // já existe: reaproveita
                // Unpacks the key back into its channels: 0xC86432 gives 0xC8, 0x64, 0x32, that is
                // 200, 100, 50.
                var c = Color.FromArgb((kv.Key >> 16) & 0xFF, (kv.Key >> 8) & 0xFF, kv.Key & 0xFF);
                CriarMaterial(mats, tr, kv.Value, c);
            }
            tr.Commit();
        }

        // Etapa 3: atribui o material a cada entidade.
        int n = 0;
        using (doc.LockDocument())
        using (var tr = bd.TransactionManager.StartTransaction())
        {
            foreach (var a in atribuicoes)
            {
                try
                {
                    // The arguments skip erased objects and force entities on locked layers open
                    // for write. A failure on one entity is swallowed, so it is left out of the
                    // count without stopping the others.
                    var ent = tr.GetObject(a.id, Teigha.DatabaseServices.OpenMode.ForWrite, false, true)
                              as Teigha.DatabaseServices.Entity;
                    if (ent == null) continue;
                    ent.Material = nomePorCor[a.corRgb];
                    n++;
                }
                catch { }
            }
            tr.Commit();
        }
        // The scene is regenerated so that the new materials are drawn.
        VistaHelper.Regen(doc.Editor);
        return (n, nomePorCor.Count);
    }

    /// <summary>Aplica um único cinza (cor verdadeira + material GeoMun_Cor_Cinza) a
    /// todas as feições das camadas com o prefixo informado.</summary>
    public static int ForcarCinza(string prefixoCamada, int tom = 190)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { return ForcarCinza_Medido(prefixoCamada, tom); }
        finally { Cronometro.Add("ZWCAD: material cinza", sw.Elapsed.TotalMilliseconds); }
    }

    private static int ForcarCinza_Medido(string prefixoCamada, int tom = 190)
    {
        var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return 0;
        var bd = doc.Database;

        // ETAPA A: cria o material cinza, se ainda não existir.
        using (doc.LockDocument())
        using (var tr = bd.TransactionManager.StartTransaction())
        {
            var mats = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(
                bd.MaterialDictionaryId, Teigha.DatabaseServices.OpenMode.ForWrite);
            // An existing gray material is kept with its old tone, so a different tom changes only
            // the entity colors set below.
            if (!mats.Contains("GeoMun_Cor_Cinza"))
                CriarMaterial(mats, tr, "GeoMun_Cor_Cinza", Color.FromArgb(tom, tom, tom));
            tr.Commit();
        }

        // ETAPA B: cor verdadeira cinza + material em todas as feições do prefixo.
        int n = 0;
        using (doc.LockDocument())
        using (var tr = bd.TransactionManager.StartTransaction())
        {
            var btr = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(
                Teigha.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(bd),
                Teigha.DatabaseServices.OpenMode.ForRead);
            foreach (Teigha.DatabaseServices.ObjectId id in btr)
            {
                var ent = tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead)
                          as Teigha.DatabaseServices.Entity;
                if (ent == null || !ent.Layer.StartsWith(prefixoCamada, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Entities are opened for read and upgraded one by one, so only matching
                    // entities are opened for write.
                    ent.UpgradeOpen();
                    // The true color is set as well as the material, so the feature shows as gray
                    // even where materials are not rendered.
                    ent.Color = Teigha.Colors.Color.FromRgb((byte)tom, (byte)tom, (byte)tom);
                    ent.Material = "GeoMun_Cor_Cinza";
                    n++;
                }
                catch { }
            }
            tr.Commit();
        }
        VistaHelper.Regen(doc.Editor);
        return n;
    }

    /// <summary>
    /// Se o viewport atual não estiver no estilo Realistic, muda para ele
    /// para mostrar os materiais recém-criados.
    /// </summary>
    public static void ForcarRenderizacao()
    {
        var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        // SHADEMODE is sent only when the style is not Realistic. If the style cannot be read,
        // NoRealista returns false, so the command is still sent.
        if (doc == null || NoRealista(doc)) return;
        // SendStringToExecute queues the command for the editor and returns at once, so the switch
        // happens after this method has finished.
        doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
    }

    // identifica o estilo visual em uso na vista atual: id do estilo da vista →
    // nome no dicionário de estilos visuais → comparação com "Realistic".
    internal static bool NoRealista(Bricscad.ApplicationServices.Document doc)
    {
        try
        {
            var bd = doc.Database;
            Teigha.DatabaseServices.ObjectId idAtivo;
            using (var ved = doc.Editor.GetCurrentView())
                idAtivo = ved.VisualStyleId;
            // A view with no visual style id is treated as not Realistic.
            if (idAtivo.IsNull) return false;
            string nome = null;
            using (doc.LockDocument())
            using (var tr = bd.TransactionManager.StartTransaction())
            {
                // The dictionary is searched for the entry whose id matches the view's style,
                // because the view gives only the id and not the name.
                foreach (Teigha.DatabaseServices.DBDictionaryEntry e in (Teigha.DatabaseServices.DBDictionary)
                         tr.GetObject(bd.VisualStyleDictionaryId, Teigha.DatabaseServices.OpenMode.ForRead))
                    if (e.Value == idAtivo) { nome = e.Key; break; }
                tr.Commit();
            }
            if (nome != _estiloVisto) { _estiloVisto = nome; Diag.M("estilo visual atual: " + (nome ?? "?")); }
            // The comparison ignores case; an unmatched id leaves nome null, which counts as not
            // Realistic.
            return string.Equals(nome, "Realistic", StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Exception ex)
        { Diag.M("estilo visual: " + ex.Message); return false; }
    }

    private static Teigha.DatabaseServices.Material CriarMaterial(
        Teigha.DatabaseServices.DBDictionary dic, Teigha.DatabaseServices.Transaction tr,
        string nome, System.Drawing.Color cor)
    {
        var mat = new Teigha.DatabaseServices.Material { Name = nome };
        // The material must be added to the material dictionary and to the transaction before it
        // is committed, or it is never written to the drawing.
        dic.SetAt(nome, mat);
        tr.AddNewlyCreatedDBObject(mat, true);
        var cc = BrilhoMateriais.Cor(cor.R, cor.G, cor.B);
        // Method.Override with factor 1.0 makes the diffuse color the one computed from the
        // requested RGB, rather than the entity's own color.
        mat.Diffuse = new Teigha.GraphicsInterface.MaterialDiffuseComponent(
            new Teigha.GraphicsInterface.MaterialColor(Teigha.GraphicsInterface.Method.Override, 1.0, cc),
            new Teigha.GraphicsInterface.MaterialMap());
        // Self-illumination is set to full while reflectivity and translucence are set to zero.
        mat.SelfIllumination = 1.0;
        mat.Luminance = 0.0;
        mat.Reflectivity = 0.0;
        mat.Translucence = 0.0;
        mat.Refraction = new Teigha.GraphicsInterface.MaterialRefractionComponent(
            1.0, new Teigha.GraphicsInterface.MaterialMap());
        // TwoSided is set so that faces seen from either side take the material.
        mat.TwoSided = true;
        return mat;
    }

    /// <summary>Cor EFETIVA da entidade: a própria, se não for ByLayer/ByBlock;
    /// senão a cor da camada da entidade.</summary>
    internal static System.Nullable<System.Drawing.Color> CorEfetiva(
        Teigha.DatabaseServices.Entity ent,
        Teigha.DatabaseServices.LayerTable tabela,
        Teigha.DatabaseServices.Transaction tr)
    {
        try
        {
            var c = ent.Color;
            // A color set directly on the entity is returned as it is; both ByLayer and ByBlock
            // fall through to the layer color, so a ByBlock entity never takes its block's color.
            if (c.ColorMethod != Teigha.Colors.ColorMethod.ByLayer
                && c.ColorMethod != Teigha.Colors.ColorMethod.ByBlock)
                return c.ColorValue;
            // If the layer is missing, or any read throws, the method returns null.
            if (tabela.Has(ent.Layer))
            {
                var lay = (Teigha.DatabaseServices.LayerTableRecord)tr.GetObject(
                    tabela[ent.Layer], Teigha.DatabaseServices.OpenMode.ForRead);
                return lay.Color.ColorValue;
            }
        }
        catch { }
        return null;
    }
}
