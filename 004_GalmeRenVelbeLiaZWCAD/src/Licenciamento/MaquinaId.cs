/*
 * Produces the machine identifier sent with licence requests, plus the plain machine name. Id is
 * computed once on first read and then cached in a static field.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GalmeRen.VelbeLia.ZWCAD.Licenciamento {
    /// <summary>Identificador da máquina para vincular a licença: hash SHA-256 do MachineGuid do
    /// Windows (lido na visão de 64 bits do registro) junto com a identificação do processador.</summary>
    internal static class MaquinaId {
        private static string _id;
        public static string Id {
            get { return _id ?? (_id = Calcular()); }
        }
        public static string Nome {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// Hashes "GM1|", the trimmed lower-case MachineGuid, "|", and the processor identifier and
        /// revision with SHA-256. The result is 64 lower-case hex characters. Any change to the
        /// prefix, normalisation or field order produces a different Id for the same machine.
        /// </summary>
        private static string Calcular() {
            string guid = "";
            try {
                // The 64-bit registry view is opened explicitly so that a 32-bit process reads the
                // same key as a 64-bit one.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    guid = k?.GetValue("MachineGuid") as string ?? "";
                }
            }
            catch { }
            // When the GUID is missing or unreadable, the machine name is used instead with a
            // distinguishing prefix.
            if (string.IsNullOrWhiteSpace(guid)) guid = "sem-guid:" + Environment.MachineName;
            // acrescenta a identificação do processador.
            string cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") + "|" +
                         Environment.GetEnvironmentVariable("PROCESSOR_REVISION");
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("GM1|" + guid.Trim().ToLowerInvariant() + "|" + cpu));
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
