/*
 * Decodes the JSON of a signed licence payload into display fields. Timestamps are Unix seconds
 * and are exposed as UTC DateTimes. The expiry date is read only in the yyyy-MM-dd format, and
 * DiasRestantes is derived from it against the local date. Ler rejects payloads lacking an issue
 * time, an offline limit or a machine.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Licenciamento {
    /// <summary>Dados da licença exibidos na tela, decodificados do payload assinado.</summary>
    internal class LicencaInfo {
        public string Chave;
        public string Usuario;
        public string Nome;
        public string Maquina;
        public string Situacao;
        public bool Permite;
        public string Texto;
        public DateTime? ValidaAte;
        public long Emitido;
        public long OfflineAte;

        /// <summary>
        /// Both values are Unix seconds; a 0 would map to the Unix epoch, but Ler never returns an
        /// object with 0 in either.
        /// </summary>
        public DateTime EmitidoUtc => DateTimeOffset.FromUnixTimeSeconds(Emitido).UtcDateTime;
        public DateTime OfflineAteUtc => DateTimeOffset.FromUnixTimeSeconds(OfflineAte).UtcDateTime;

        public int? DiasRestantes {
            get {
                if (ValidaAte == null) return null;
                // Whole days from today's local date to the expiry date. An expiry three days
                // ahead gives 3, the expiry day itself gives 0, and past dates give negative
                // numbers.
                return (ValidaAte.Value.Date - DateTime.Today).Days;
            }
        }

        public static LicencaInfo Ler(string payload) {
            try {
                var j = JObject.Parse(payload);
                var info = new LicencaInfo {
                    Chave = (string)j["chave"],
                    Usuario = (string)j["usuario"],
                    Nome = (string)j["nome"],
                    Maquina = (string)j["maquina"],
                    Situacao = (string)j["situacao"],
                    Texto = (string)j["texto"],
                    Permite = (bool?)j["permite"] ?? false,
                    Emitido = (long?)j["emitido"] ?? 0,
                    OfflineAte = (long?)j["offline_ate"] ?? 0
                };
                // A date in any other format is ignored, leaving ValidaAte null and DiasRestantes
                // null.
                string va = (string)j["valida_ate"];
                if (!string.IsNullOrEmpty(va) &&
                    DateTime.TryParseExact(va, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)) {
                    info.ValidaAte = d;
                }
                // Returns null unless the issue time and offline limit are positive and the
                // machine is present. Parse errors also yield null.
                return info.Emitido > 0 && info.OfflineAte > 0 && !string.IsNullOrEmpty(info.Maquina) ? info : null;
            }
            catch { return null; }
        }
    }
}
