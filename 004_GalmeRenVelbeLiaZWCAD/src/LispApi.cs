/*
 * Exposes two LISP functions. pdg:conectado answers whether the licence allows use and a session
 * is connected. pdg:municipio returns the current municipality name.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD
{
    // Funções LISP: estado da conexão e município atual.
    public class LispApi
    {
        public static void Registrar()
        {
        }

        [LispFunction("pdg:conectado")]
        public ResultBuffer Conectado(ResultBuffer args)
        {
            return new ResultBuffer(new TypedValue((int)LispDataType.T_atom,
                GestorLicenca.Permitido && PluginApp.Auth != null && PluginApp.Auth.EstaConectado));
        }

        [LispFunction("pdg:municipio")]
        public ResultBuffer Municipio(ResultBuffer args)
        {
            // Empty text is returned both when the licence denies use and when no municipality is
            // set, so callers cannot tell these two cases apart.
            return new ResultBuffer(new TypedValue((int)LispDataType.Text,
                GestorLicenca.Permitido ? (PluginApp.MunicipioAtual ?? "") : ""));
        }
    }
}
