using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD.Licenciamento {
    /// <summary>Verificação de licença antes de cada comando. Escreve o aviso no histórico e devolve false se não autorizado.</summary>
    internal static class LicencaGuarda {
        /// <summary>
        /// The busy check runs first, so no licence message is printed while a blocking task is
        /// running.
        /// </summary>
        public static bool Ok() {
            if (OcupadoComTarefa()) return false;
            if (GestorLicenca.Ok(out string motivo)) return true;
            try {
                // There may be no active document, for example with no drawing open. The message
                // is then skipped, but the command is still blocked.
                var ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nGeoMunicípios bloqueado: " + motivo +
                                 "\nUse o botão \"Licença\" na aba GeoMunicípios (comando GMLICENCA).\n");
            } catch { }
            return false;
        }

        /// <summary>True se há uma tarefa bloqueante em andamento que impede novos comandos.</summary>
        public static bool OcupadoComTarefa() {
            try {
                var tarefa = ProgressoTarefa.Atual;
                if (tarefa == null || !tarefa.Bloqueante) return false;
                var ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nGeoMunicípios: aguarde \"" + tarefa.Titulo + "\" terminar antes de usar outro comando.\n");
                return true;
            } catch { return false; }
        }
    }
}
