using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Não deixa o ZWCAD desenhar o realce de seleção nas malhas do nosso material (ortofoto e forro de chão),
/// que as deixava em tons de cinza enquanto selecionadas.
///   GM_DESTAQUE=padrao : não liga o overrule (comportamento do ZWCAD).
///   GM_DESTAQUE=log    : realça normalmente e registra quais malhas o ZWCAD realçava (diagnóstico).
///   outros valores     : as malhas do nosso material não são realçadas.
/// </summary>
public sealed class DestaqueFoto : HighlightOverrule
{
    /// <summary>
    /// The environment variable is read once, when the class is loaded, so changing it later has no
    /// effect until the plug-in is loaded again.
    /// </summary>
    private static readonly string Modo = Environment.GetEnvironmentVariable("GM_DESTAQUE") ?? "";

    private static DestaqueFoto? _inst;
    private static int _nLog;

    /// <summary>Chame uma vez, no carregamento do plugin.</summary>
    public static void Ligar()
    {
        // Ligar is idempotent, and the "padrao" mode never registers the overrule.
        if (_inst is not null || Modo == "padrao") return;

        try
        {
            _inst = new DestaqueFoto();
            _inst.SetCustomFilter(); // passa por IsApplicable: só as malhas do nosso material
            Overrule.AddOverrule(RXObject.GetClass(typeof(SubDMesh)), _inst, false);
            Overrule.Overruling = true;
        }
        catch (System.Exception ex)
        {
            // If registration fails, _inst is cleared, so the next call to Ligar tries again.
            _inst = null;
            Diag.M("DestaqueFoto: nao liguei o overrule: " + ex.Message);
        }
    }

    public override bool IsApplicable(RXObject overruledSubject)
    {
        try
        {
            // Any exception while reading Material makes the overrule not apply, and the mesh then
            // behaves as the ZWCAD default.
            return overruledSubject is SubDMesh malha && DoModelo(malha.Material);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>A malha usa um material do plugin: a ortofoto (GeoMun_Foto_*) ou o forro de chão
    /// (GeoMun_CorDoVertice).</summary>
    public static bool DoModelo(string? material)
        => material is not null && (material.StartsWith("GeoMun_Foto_", StringComparison.Ordinal) || material == "GeoMun_CorDoVertice");

    public override void Highlight(Autodesk.AutoCAD.DatabaseServices.Entity entity, FullSubentityPath subId, bool highlightAll)
    {
        if (Modo == "log") // diagnóstico: que malha o ZWCAD realçava, e com quais subentidades
        {
            // At most 40 entries are logged, counted together across Highlight and Unhighlight, so
            // that repeated selection does not flood the log.
            if (_nLog++ < 40) Diag.M("DestaqueFoto: Highlight " + entity.Handle + " todos=" + highlightAll);
            base.Highlight(entity, subId, highlightAll);
        }
        // nos demais modos não chamamos base.Highlight, então o ZWCAD não desenha o realce de seleção.
    }

    public override void Unhighlight(Autodesk.AutoCAD.DatabaseServices.Entity entity, FullSubentityPath subId, bool highlightAll)
    {
        if (Modo == "log")
        {
            if (_nLog++ < 40) Diag.M("DestaqueFoto: Unhighlight " + entity.Handle);
            base.Unhighlight(entity, subId, highlightAll);
        }
    }
}
