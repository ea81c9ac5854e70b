// Overrule de destaque (highlight) das malhas de foto do VelbeLia.
// O comportamento depende da variável de ambiente GM_DESTAQUE.

using System;
using GalmeRen.VelbeLia.Core;
using zm = ZwSoft.ZwCAD;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Destaque de foto (highlight) custom para as malhas SubDMesh com
    /// material de foto ou de cor por vértice.
    /// </summary>
    public sealed class DestaqueFoto : zm.DatabaseServices.HighlightOverrule
    {
        // Referência forte ao overrule registrado.
        private static DestaqueFoto _inst;

        // Teto de registros no modo "log".
        private static int _nLog;

        // GM_DESTAQUE: "padrao", "log" ou outro valor.
        private static readonly string Modo = Environment.GetEnvironmentVariable("GM_DESTAQUE") ?? "";

        /// <summary>
        /// Liga o destaque de foto conforme GM_DESTAQUE: "padrao" = nenhum overrule (fica o Highlight padrao do ZwCAD);
        /// "log" = overrule registra e delega ao Highlight base do ZwCAD;
        /// outro valor = overrule suprime o destaque das malhas de foto.
        /// </summary>
        public static void Ligar()
        {
            // The "padrao" mode never registers an overrule, and a second call after a successful
            // registration does nothing, so the overrule is only added once per session.
            if (_inst != null || Modo == "padrao") return;
            try
            {
                // The instance is kept in a static field so the registered overrule stays
                // reachable for the whole session.
                _inst = new DestaqueFoto();
                // With a custom filter, the CAD calls IsApplicable for each SubDMesh, so only
                // photo meshes are affected and other meshes keep their normal highlight.
                _inst.SetCustomFilter();
                zm.Runtime.Overrule.AddOverrule(
                    zm.Runtime.RXObject.GetClass(typeof(zm.DatabaseServices.SubDMesh)),
                    _inst, false);
                // This turns on overruling for the whole application; without it the registered
                // overrule is never consulted.
                zm.Runtime.Overrule.Overruling = true;
            }
            catch (System.Exception ex)
            {
                // Sem overrule: fica o Highlight padrao do ZwCAD.
                _inst = null;
                // If registration fails, the field is reset so a later call to Ligar can try
                // again.
                Diag.M("DestaqueFoto: nao liguei o overrule: " + ex.Message);
            }
        }

        // Só se aplica a SubDMesh com material de foto do VelbeLia.
        public override bool IsApplicable(zm.Runtime.RXObject overruledSubject)
        {
            // Reading Material can throw on some objects; any exception counts as "not
            // applicable", so the mesh keeps its normal highlight.
            try
            {
                return overruledSubject is zm.DatabaseServices.SubDMesh sd
                    && DoModelo(sd.Material);
            }
            catch { return false; }
        }

        // Material das malhas geradas: foto (GeoMun_Foto_<id>) ou cor por
        // vértice (GeoMun_CorDoVertice).
        public static bool DoModelo(string material)
            => material != null
               && (material.StartsWith("GeoMun_Foto_", StringComparison.Ordinal)
                   || material == "GeoMun_CorDoVertice");

        // Só no modo "log" há destaque (registrado e delegado ao base).
        public override void Highlight(
            zm.DatabaseServices.Entity entity,
            zm.DatabaseServices.FullSubentityPath subId,
            bool highlightAll)
        {
            // In any mode other than "log", neither the base method nor any drawing code runs, so
            // the photo mesh gets no highlight at all.
            if (Modo == "log")
            {
                // The shared counter caps Highlight and Unhighlight messages together at 40 per
                // session, but delegation to the base method always continues.
                if (_nLog++ < 40)
                    Diag.M("DestaqueFoto: Highlight "
                        + entity.Handle.ToString() + " todos=" + highlightAll);
                base.Highlight(entity, subId, highlightAll);
            }
        }

        /// <summary>
        /// This must mirror Highlight; if it delegates in a different mode, highlight and
        /// unhighlight calls stop pairing up.
        /// </summary>
        public override void Unhighlight(
            zm.DatabaseServices.Entity entity,
            zm.DatabaseServices.FullSubentityPath subId,
            bool highlightAll)
        {
            if (Modo == "log")
            {
                if (_nLog++ < 40)
                    Diag.M("DestaqueFoto: Unhighlight "
                        + entity.Handle.ToString());
                base.Unhighlight(entity, subId, highlightAll);
            }
        }
    }
}
