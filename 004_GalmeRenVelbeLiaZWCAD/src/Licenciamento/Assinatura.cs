/*
 * Checks that a licence payload carries a valid RSA signature. The public key is built from a
 * base64 modulus and exponent: by default the pair embedded here, or a pair passed in by the
 * caller. Verification hashes the payload's UTF-8 bytes with SHA-256 and uses PKCS#1 v1.5 padding.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GalmeRen.VelbeLia.ZWCAD.Licenciamento {
    /// <summary>Verifica a assinatura RSA (SHA256) do payload da licença com a chave pública
    /// embutida no plugin.</summary>
    internal static class Assinatura {
        /// <summary>
        /// These are the base64 big-endian bytes of the public key's modulus, imported as
        /// RSAParameters.Modulus.
        /// </summary>
        private const string ModuloB64 = "vmIpJDO9h+sOLBD3KyJKbaQOoCCapRpDHr1Lv+a5OwOeG+sqjbA7Dn4Va4DJfeYltoV0zpcH60KdrK3iWPJr9He1pkYMw99ZXzE95VxiQ0SNBfBsx9IcNlYaSr+SfKgbYKRJV+C2wE6VEm0Gil3qZnccsqgyUuKuBxjHm1+AEMGYuHF69bmWcA0ZI/zlinzbv4zwgSpUW2u9R/g8vCFiro5wN4uL/eFp5RiJSvXruPtx34qHyHWWHlQHRdSRdt6/I+iDQEWL1ol9F+KQgF/pKUgib+OylHBWiL6A1KXaC9CCV46qGKHW5ZXMOQqGguNHj+d2BXHfDdFGkoQEqwL4MQ==";
        private const string ExpoenteB64 = "AQAB";

        public static bool Verificar(string payload, string assinaturaBase64) {
            // Delegates to the parametrized overload with the embedded key pair.
            return Verificar(payload, assinaturaBase64, ModuloB64, ExpoenteB64);
        }

        /// <summary>Verificação com chave parametrizável.</summary>
        public static bool Verificar(string payload, string assinaturaBase64, string moduloB64, string expoenteB64) {
            try {
                // An empty or null payload or signature is treated as not verified, never as an
                // error.
                if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(assinaturaBase64)) return false;
                using (RSA rsa = RSA.Create()) {
                    rsa.ImportParameters(new RSAParameters {
                        Modulus = Convert.FromBase64String(moduloB64),
                        Exponent = Convert.FromBase64String(expoenteB64)
                    });
                    byte[] dados = Encoding.UTF8.GetBytes(payload);
                    byte[] sig = Convert.FromBase64String(assinaturaBase64);
                    // The payload must match byte-for-byte after UTF-8 encoding; any change to
                    // whitespace or field order in the text makes verification fail.
                    return rsa.VerifyData(dados, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch { return false; }
        }
    }
}
