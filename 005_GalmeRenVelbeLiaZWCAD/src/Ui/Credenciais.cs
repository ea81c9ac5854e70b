/*
 * Stores the last connection's URL, user name and remember flag, and optionally the password, as
 * key=value lines in a text file under the roaming application data folder. Gravar writes the
 * keys, and Ler parses them back into a Dados object, decrypting the password with DPAPI for the
 * current user and a fixed entropy. All three public methods swallow exceptions, so a failure
 * shows up only as default values or as nothing saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    public static class Credenciais
    {
        // Segredo guardado no diretório da pessoa (AppData\Roaming), cifrado pelo
        // Windows (DPAPI) amarrado à conta de utilizador e entropia própria do app.
        // Ninguém além do próprio utilizador, nesta conta, consegue ler o ficheiro.
        private static readonly string Arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalmeRen", "VelbeLia", "conexao.dat");
        /// <summary>
        /// Must be the same in Cifrar and Decifrar; if it changes, passwords already saved can no
        /// longer be decrypted and Decifrar returns an empty string.
        /// </summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("GeoMunicípios.GalmeRen.2026");
        /// <summary>
        /// Values returned when the file is missing or unreadable: empty strings and Lembrar set to
        /// true.
        /// </summary>
        public class Dados
        {
            public string Url = "";
            public string Usuario = "";
            public string Senha = "";
            public bool Lembrar = true;
        }

        public static Dados Ler()
        {
            Dados d = new Dados();
            try
            {
                if (!File.Exists(Arquivo)) return d;
                foreach (string linha in File.ReadAllLines(Arquivo, Encoding.UTF8))
                {
                    // Splits at the first '=', so a value may itself contain '=' ("usuario=a=b"
                    // gives "a=b"); lines with no '=' or an empty key are skipped, and unknown
                    // keys are ignored.
                    int i = linha.IndexOf('=');
                    if (i <= 0) continue;
                    string chave = linha.Substring(0, i);
                    string valor = linha.Substring(i + 1);
                    switch (chave)
                    {
                        case "url":
                            d.Url = valor;
                            break;
                        case "usuario":
                            d.Usuario = valor;
                            break;
                        case "lembrar":
                            // Only the exact text "1" gives true; a missing line keeps the default
                            // of true.
                            d.Lembrar = valor == "1";
                            break;
                        case "senha":
                            d.Senha = Decifrar(valor);
                            break;
                    }
                }
            }
            catch
            {
            }
            // If an exception stops the loop, fields already read keep their values and the rest
            // keep their defaults.
            return d;
        }

        public static void Gravar(string url, string usuario, string senha, bool lembrar)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
                List<string> linhas = new List<string>();
                linhas.Add("url=" + url);
                linhas.Add("usuario=" + usuario);
                linhas.Add("lembrar=" + (lembrar ? "1" : "0"));
                // The password is written only when remembering is on and the password is
                // non-empty; since the whole file is rewritten, saving with lembrar off drops any
                // password stored before.
                if (lembrar && !string.IsNullOrEmpty(senha))
                    linhas.Add("senha=" + Cifrar(senha));
                File.WriteAllLines(Arquivo, linhas, Encoding.UTF8);
            }
            catch
            {
            }
        }
        /// <summary>Apaga o que estiver guardado.</summary>
        public static void Esquecer()
        {
            try
            {
                if (File.Exists(Arquivo))
                {
                    // After deletion, the next Ler returns the defaults, including Lembrar true.
                    File.Delete(Arquivo);
                }
            }
            catch
            {
            }

        }
        /// <summary>
        /// Base64 keeps the ciphertext on one text line, and any '=' padding comes after the key's
        /// own '=', which Ler splits on first.
        /// </summary>
        private static string Cifrar(string texto)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), Entropia, DataProtectionScope.CurrentUser));
        }
        /// <summary>
        /// Bad Base64, data protected under another account or a different entropy all make this
        /// return an empty password instead of throwing.
        /// </summary>
        private static string Decifrar(string base64)
        {
            try
            {
                byte[] bruto = ProtectedData.Unprotect(Convert.FromBase64String(base64), Entropia, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bruto);
            }
            catch
            {
                return "";
            }
        }
    }
}
