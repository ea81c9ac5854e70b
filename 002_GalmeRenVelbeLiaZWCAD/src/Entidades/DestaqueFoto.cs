using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Overrule de realce (hover / seleção) para as fotografias drapeadas.
///
/// Nas malhas de foto o realce é suprimido. Com GM_DESTAQUE=log ele passa adiante
/// e é registrado. Com GM_DESTAQUE=padrao o overrule não é ligado.
///
/// O filtro é por nome de material. Na dúvida, não intercepta.
/// </summary>
public sealed class DestaqueFoto : HighlightOverrule
{
    private static DestaqueFoto _inst;
    // Diagnóstico: o hover passa aqui. Controlado por GM_DESTAQUE=log.
    private static int _nLog;

    private static readonly string Modo = System.Environment.GetEnvironmentVariable("GM_DESTAQUE") ?? "";

    public static void Ligar()
    {
        // Runs at most once per process; with GM_DESTAQUE=padrao the overrule is never registered,
        // so the CAD's default highlighting stays in place.
        if (_inst != null || Modo == "padrao") return;
        try
        {
            _inst = new DestaqueFoto();
            _inst.SetCustomFilter();
            // Registered only for SubDMesh, so other entity types never reach this overrule; the
            // custom filter routes each mesh through IsApplicable.
            Overrule.AddOverrule(RXObject.GetClass(typeof(SubDMesh)), _inst, false);
            Overrule.Overruling = true;
        }
        catch (System.Exception ex) { _inst = null; Diag.M("DestaqueFoto: nao liguei o overrule: " + ex.Message); }
    }

    public override bool IsApplicable(RXObject overruledSubject)
    {
        try
        {
            // Any exception while reading the material means "not a photo mesh", so the mesh keeps
            // normal highlighting.
            return overruledSubject is SubDMesh sm && DoModelo(sm.Material);
        }
        catch { return false; }
    }

    /// <summary>Textura de ortofoto ou a cor por vértice.</summary>
    public static bool DoModelo(string material) =>
        material != null && (material.StartsWith("GeoMun_Foto_", System.StringComparison.Ordinal)
                             || material == "GeoMun_CorDoVertice");

    public override void Highlight(Entity entity, FullSubentityPath subId, bool highlightAll)
    {
        // In every mode other than "log", base is not called, so photo meshes are never
        // highlighted; only "log" passes the call on.
        switch (Modo)
        {
            case "log":
                // Only the first 40 events are logged; the counter is shared with Unhighlight, so
                // both together count toward the limit.
                if (_nLog++ < 40) Diag.M("DestaqueFoto: Highlight " + entity.Handle + " todos=" + highlightAll);
                base.Highlight(entity, subId, highlightAll);
                break;
            default:
                break;
        }
    }

    public override void Unhighlight(Entity entity, FullSubentityPath subId, bool highlightAll)
    {
        switch (Modo)
        {
            case "log":
                if (_nLog++ < 40) Diag.M("DestaqueFoto: Unhighlight " + entity.Handle);
                base.Unhighlight(entity, subId, highlightAll);
                break;
            default:
                break;
        }
    }
}
