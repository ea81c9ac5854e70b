/*
 * Keeps the last licence data in a file under the user's roaming application-data folder,
 * encrypted with Windows DPAPI for the current user. Ler and Gravar convert between the Dados
 * object and a JSON object, using the same field names and the same extra entropy in both
 * directions. Every failure is swallowed: reading yields null, writing and deleting do nothing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Licenciamento {
    /// <summary>Cache local da licença (dados protegidos no DPAPI do usuário do Windows).</summary>
    internal static class LicencaCache {
        private static readonly string Arquivo = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GalmeRen", "VelbeLia", "licenca.dat");
        /// <summary>
        /// DPAPI needs this same entropy in Unprotect as in Protect; changing it makes any existing
        /// cache file unreadable, and Ler then returns null.
        /// </summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("VelbeLia.Licenca.GalmeRen.2026");

        public class Dados {
            public string Chave = "";
            public string Payload = "";
            public string Assinatura = "";
            public long Visto;
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be decrypted or parsed, for example when
        /// another Windows user's file is copied over. Missing fields become an empty string or 0.
        /// </summary>
        public static Dados Ler() {
            try {
                if (!File.Exists(Arquivo)) return null;
                var cifrado = File.ReadAllBytes(Arquivo);
                byte[] claro = ProtectedData.Unprotect(cifrado, Entropia, DataProtectionScope.CurrentUser);
                JObject o = JObject.Parse(Encoding.UTF8.GetString(claro));
                return new Dados {
                    Chave = (string)o["chave"] ?? "",
                    Payload = (string)o["payload"] ?? "",
                    Assinatura = (string)o["assinatura"] ?? "",
                    Visto = (long?)o["visto"] ?? 0
                };
            }
            catch { return null; }
        }

        public static void Gravar(Dados d) {
            try {
                // Creates the folder chain if needed before writing; the file is then overwritten
                // whole.
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
                JObject o = new JObject {
                    ["chave"] = d.Chave, ["payload"] = d.Payload,
                    ["assinatura"] = d.Assinatura, ["visto"] = d.Visto
                };
                byte[] cifrado = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(o.ToString()), Entropia, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(Arquivo, cifrado);
            }
            catch { /* cache é conveniência, nunca pode travar o plugin */ }
        }

        public static void Apagar() {
            try { if (File.Exists(Arquivo)) File.Delete(Arquivo); } catch { }
        }
    }
}
