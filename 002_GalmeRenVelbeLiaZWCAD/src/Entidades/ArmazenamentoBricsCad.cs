/*
 * Keeps BricsCAD's image-cache and point-cloud-cache settings in a small key=value file under the
 * user's roaming application data, and pushes them into the session's system variables. Carregar
 * reads the file and clamps the values. When no image folder was read, it seeds the values from
 * the current session and from default folders under the plugin cache root. Aplicar writes only
 * the variables whose current value differs, and Salvar rewrites the whole file. AplicarAoIniciar
 * chains these at startup, saves only after a successful apply, and otherwise retries once on the
 * next Idle event. TamanhoPasta and LimparPasta measure and empty cache folders.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Gerência de espaço em disco do que o BricsCAD cria ao abrir arquivos: pastas e tamanhos
    /// dos caches de imagens e de nuvens de pontos, guardados num arquivo de configuração próprio
    /// e aplicados às variáveis de sistema da sessão.
    /// </summary>
    public static class ArmazenamentoBricsCad
    {
        /// <summary>Valor desejado de MTFLAGS: o da variável de ambiente GM_MTFLAGS, se estiver
        /// entre 0 e 4095; senão 4095.</summary>
        private static int MtFlags
        {
            // Example: GM_MTFLAGS="2" gives 2, while "5000", "-1", unset or non-numeric all give
            // 4095. The variable is read on every access, so the next Aplicar sees a changed
            // environment value.
            get
            {
                int m;
                return int.TryParse(Environment.GetEnvironmentVariable("GM_MTFLAGS"), out m)
                    && m >= 0 && m <= 4095 ? m : 4095;
            }
        }

        /// <summary>Onde a configuração é guardada.</summary>
        private static string CaminhoIni()
        {
            // If the folder cannot be created, the error is swallowed and the path is still
            // returned; TemConfig, Carregar and Salvar then find no file or fail inside their own
            // catch blocks.
            var pasta = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalmeRen", "VelbeLia");
            try { Directory.CreateDirectory(pasta); } catch { }
            return System.IO.Path.Combine(pasta, "bricscad-armazenamento.ini");
        }

        /// <summary>Pastas padrão dos caches, dentro da pasta de cache que o plugin já gerencia.</summary>
        public static string PadraoImagens()
        {
            return Path.Combine(PluginApp.Cache.Raiz, "cache_imagens_bricscad");
        }
        public static string PadraoNuvem()
        {
            return Path.Combine(PluginApp.Cache.Raiz, "indice_nuvem");
        }

        public static bool TemConfig()
        {
            try { return File.Exists(CaminhoIni()); }
            catch { return false; }
        }

        /// <summary>
        /// Lines without '=' or starting with it are skipped, unknown keys are ignored, and
        /// unparseable numbers leave the field untouched. Only the imagens key marks the file as
        /// read, so a file holding just nuvemGB=20 is replaced wholesale by defaults.
        /// </summary>
        public static Config Carregar()
        {
            var c = new Config();
            bool lido = false; int versao = 0;
            try
            {
                var p = CaminhoIni();
                if (File.Exists(p))
                    foreach (var linha in File.ReadAllLines(p))
                    {
                        int i = linha.IndexOf('=');
                        if (i <= 0) continue;
                        var chave = linha.Substring(0, i).Trim(); var val = linha.Substring(i + 1).Trim(); int n;
                        switch (chave)
                        {
                            case "versao": int.TryParse(val, out versao); break;
                            case "imagens": c.Imagens = val; lido = true; break;
                            case "imagemDisco": c.ImagemDisco = val == "1"; break;
                            case "imagemMemMiB": if (int.TryParse(val, out n)) c.ImagemMemMiB = n; break;
                            case "nuvem": c.Nuvem = val; break;
                            case "nuvemGB": if (int.TryParse(val, out n)) c.NuvemGB = n; break;
                        }
                    }
            }
            catch { }
            if (!lido)
            {
                c.Imagens = PadraoImagens();
                c.Nuvem = PadraoNuvem();
                c.ImagemDisco = true;
                // The defaults take the session's current values, with image memory raised to at
                // least 512 MiB. A session value of 256 becomes 512 and 1024 stays 1024; an
                // unreadable variable gives 160, hence 512.
                c.ImagemMemMiB = Math.Max(LerInt("IMAGECACHEMAXMEMORY", 160), 512);
                c.NuvemGB = LerInt("POINTCLOUDCACHESIZE", 150);
            }
            // A read file without versao of 2 or more gets the disk cache forced on, whatever its
            // imagemDisco line says; Salvar always writes versao=2, so this lasts only until the
            // next save.
            if (lido && versao < 2) c.ImagemDisco = true;
            if (string.IsNullOrWhiteSpace(c.Imagens)) c.Imagens = PadraoImagens();
            if (string.IsNullOrWhiteSpace(c.Nuvem)) c.Nuvem = PadraoNuvem();
            // Sizes below the floor fall back to fixed values: image memory under 64 MiB becomes
            // 512, and a point-cloud limit under 5 GB becomes 150. There is no upper bound.
            if (c.ImagemMemMiB < 64) c.ImagemMemMiB = 512;
            if (c.NuvemGB < 5) c.NuvemGB = 150;
            return c;
        }

        /// <summary>
        /// Overwrites every key at once. Write errors are swallowed, so a failed save shows up only
        /// as old values on the next Carregar.
        /// </summary>
        public static void Salvar(Config c)
        {
            try
            {
                File.WriteAllLines(CaminhoIni(),
                    new[] { "imagens=" + c.Imagens, "imagemDisco=" + (c.ImagemDisco ? "1" : "0"),
                            "imagemMemMiB=" + c.ImagemMemMiB, "nuvem=" + c.Nuvem,
                            "nuvemGB=" + c.NuvemGB, "versao=2" });
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the variable cannot be read, and Aplicar treats null as differing from
        /// any configured folder.
        /// </summary>
        public static string LerTexto(string nome)
        {
            try { return Convert.ToString(Application.GetSystemVariable(nome)); }
            catch { return null; }
        }

        /// <summary>
        /// Aplicar passes -1 as the fallback, a value no configured setting can equal, so an
        /// unreadable variable always triggers a write.
        /// </summary>
        private static int LerInt(string nome, int padrao)
        {
            try { return Convert.ToInt32(Application.GetSystemVariable(nome)); }
            catch { return padrao; }
        }
        /// <summary>
        /// Tries the value as given and logs that failure; an int value is then retried once, cast
        /// to short.
        /// </summary>
        private static bool Definir(string nome, object valor)
        {
            try { Application.SetSystemVariable(nome, valor); return true; }
            catch (Exception e) { Diag.M("Armazenamento: nao consegui definir " + nome + " (" + valor + "): " + e.Message); }
            if (valor is int)
                // Algumas variáveis numéricas só aceitam short
                try { Application.SetSystemVariable(nome, (short)(int)valor); return true; }
                catch { }
            return false;
        }

        /// <summary>Aplica uma configuração às variáveis da sessão em uso. Devolve false se alguma
        /// das variáveis não pôde ser definida (o chamador tenta de novo depois).</summary>
        public static bool Aplicar(Config c)
        {
            // Folders are created first so that the cache variables point at existing paths;
            // creation errors are ignored and the variables are set anyway.
            bool ok = true;
            try { Directory.CreateDirectory(c.Imagens); }
            catch { }
            try { Directory.CreateDirectory(c.Nuvem); }
            catch { }
            var atualImg = LerTexto("IMAGECACHEFOLDER");
            // Paths are compared case-insensitively and without trailing separators, so a session
            // value of C:\Cache\ matches a configured c:\cache and nothing is written.
            if (!string.Equals(atualImg != null ? atualImg.TrimEnd('\\', '/') : null,
                               c.Imagens.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                ok &= Definir("IMAGECACHEFOLDER", c.Imagens);
            // Each numeric variable is written only when its current value differs or cannot be
            // read, and any failed write clears ok.
            if (LerInt("MTFLAGS", -1) != MtFlags)
                ok &= Definir("MTFLAGS", (short)MtFlags);
            if (LerInt("IMAGEDISKCACHE", -1) != (c.ImagemDisco ? 1 : 0))
                ok &= Definir("IMAGEDISKCACHE", (short)(c.ImagemDisco ? 1 : 0));
            if (LerInt("IMAGECACHEMAXMEMORY", -1) != c.ImagemMemMiB)
                ok &= Definir("IMAGECACHEMAXMEMORY", (short)c.ImagemMemMiB);
            var atualPc = LerTexto("POINTCLOUDCACHEFOLDER");
            if (!string.Equals(atualPc != null ? atualPc.TrimEnd('\\', '/') : null,
                               c.Nuvem.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                ok &= Definir("POINTCLOUDCACHEFOLDER", c.Nuvem);
            var limite = LerInt("POINTCLOUDCACHESIZE", -1);
            // The point-cloud size limit is set only when the variable is readable, and its
            // outcome is left out of ok, so it alone never causes a retry.
            if (limite >= 0 && limite != c.NuvemGB) Definir("POINTCLOUDCACHESIZE", (short)c.NuvemGB);
            // Logs the values read back after the writes, next to the requested ones and the
            // overall result.
            Diag.M("Armazenamento: lido agora IMAGECACHEFOLDER='" + LerTexto("IMAGECACHEFOLDER")
                + "' IMAGEDISKCACHE=" + LerInt("IMAGEDISKCACHE", -1) + " IMAGECACHEMAXMEMORY="
                + LerInt("IMAGECACHEMAXMEMORY", -1) + " POINTCLOUDCACHEFOLDER='"
                + LerTexto("POINTCLOUDCACHEFOLDER") + "' POINTCLOUDCACHESIZE=" + LerInt("POINTCLOUDCACHESIZE", -1)
                + " MTFLAGS=" + LerInt("MTFLAGS", -1));
            Diag.M("Armazenamento: imagens=" + c.Imagens + " disco=" + c.ImagemDisco + " mem=" + c.ImagemMemMiB
                + "MiB | nuvem=" + c.Nuvem + " limite=" + c.NuvemGB + "GB | ok=" + ok);
            return ok;
        }

        /// <summary>
        /// Set as soon as the Idle retry is registered, so at most one retry is queued for the
        /// lifetime of the class, even if AplicarAoIniciar runs again.
        /// </summary>
        private static bool _tentouIdle;

        /// <summary>Aplica a configuração ao iniciar; se não der certo, tenta mais uma vez
        /// no próximo Idle.</summary>
        public static void AplicarAoIniciar()
        {
            try
            {
                var c = Carregar();
                // Saving only after a full success means that, with no file yet, each startup
                // keeps seeding from the session until the variables apply cleanly.
                if (Aplicar(c))
                { Salvar(c); }
                else if (!_tentouIdle)
                {
                    _tentouIdle = true;
                    // The handler is declared before it is assigned so the lambda can unsubscribe
                    // itself. It removes itself first, so it runs once even if loading or applying
                    // throws. It reloads the file rather than reusing c, and saves only on
                    // success.
                    EventHandler h = null;
                    h = (s, e) =>
                    {
                        Application.Idle -= h;
                        try { var c2 = Carregar(); if (Aplicar(c2)) Salvar(c2); }
                        catch { }
                    };
                    Application.Idle += h;
                }
            }
            catch (Exception e) { Diag.M("Armazenamento: falhou " + e.Message); }
        }

        /// <summary>Garante a pasta do cache de nuvens de pontos configurada, antes de importar
        /// uma nuvem.</summary>
        public static void AplicarNuvem()
        {
            try
            {
                // Unlike in Aplicar, a folder creation failure here ends the method without
                // touching the variable.
                var c = Carregar();
                Directory.CreateDirectory(c.Nuvem);
                var atual = LerTexto("POINTCLOUDCACHEFOLDER");
                if (!string.Equals(atual != null ? atual.TrimEnd('\\', '/') : null,
                                   c.Nuvem.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    Definir("POINTCLOUDCACHEFOLDER", c.Nuvem);
            }
            catch { }
        }

        /// <summary>
        /// Sums file sizes recursively, counting unreadable files as zero; a failure during
        /// enumeration returns the total gathered so far. A null, empty or missing folder gives 0.
        /// </summary>
        public static long TamanhoPasta(string pasta)
        {
            long t = 0;
            try
            {
                if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) return 0;
                foreach (var f in Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories))
                {
                    try { t += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return t;
        }

        /// <summary>Apaga o conteúdo da pasta, sem apagar a pasta em si. Devolve os bytes efetivamente
        /// liberados (medidos antes e depois, porque arquivos em uso não são apagáveis e
        /// continuam no disco).</summary>
        public static long LimparPasta(string pasta)
        {
            var antes = TamanhoPasta(pasta);
            try
            {
                if (!Directory.Exists(pasta)) return 0;
                // Only top-level entries are enumerated, and subfolders are deleted recursively
                // with their contents. Entries that fail, such as files in use, are left in place
                // and skipped.
                foreach (var f in Directory.EnumerateFileSystemEntries(pasta))
                {
                    try
                    {
                        if (Directory.Exists(f)) Directory.Delete(f, true); else File.Delete(f);
                    }
                    catch { }
                }
            }
            catch { }
            // Clamped at zero because the folder may grow between the two measurements: 500 bytes
            // before and 600 after returns 0, not -100.
            return Math.Max(0, antes - TamanhoPasta(pasta));
        }

        /// <summary>
        /// Plain holder passed between Carregar, Aplicar and Salvar: two folder paths, the
        /// disk-cache flag, image memory in MiB and the point-cloud limit in GB.
        /// </summary>
        public class Config
        {
            public string Imagens;
            public bool ImagemDisco;
            public int ImagemMemMiB;
            public string Nuvem;
            public int NuvemGB;
        }
    }
}
