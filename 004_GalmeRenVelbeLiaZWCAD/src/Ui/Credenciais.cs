using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>
/// Persistência da conexão:
/// <list type="bullet">
///   <item>senha cifrada pelo DPAPI do Windows (o arquivo só abre na conta do usuário);</item>
///   <item>"desmarcar" grava o arquivo sem a senha — o próximo uso cai na tela de senha.</item>
/// </list>
/// </summary>
public static class Credenciais
{
    /// <summary>
    /// One file per Windows user, under that user's roaming application data.
    /// </summary>
    private static readonly string Arquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GalmeRen", "VelbeLia", "conexao.dat");
    /// <summary>
    /// Extra entropy for DPAPI: the same bytes must be used to cipher and decipher, or saved
    /// passwords can no longer be read.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("GeoMunicípios.GalmeRen.2026");

    public class Dados
    {
        public string Url = "";
        public string Usuario = "";
        public string Senha = "";
        public bool Lembrar = true;
    }

    /// <summary>
    /// Any failure returns defaults, with empty fields and Lembrar true, so a missing or damaged
    /// file never blocks the login screen.
    /// </summary>
    public static Dados Ler()
    {
        var d = new Dados();
        try
        {
            if (!File.Exists(Arquivo)) return d;
            foreach (var linha in File.ReadAllLines(Arquivo, Encoding.UTF8))
            {
                // Splits at the first '=' only, so a value may contain '=', for example Base64
                // padding. Lines without a key are skipped.
                int i = linha.IndexOf('=');
                if (i <= 0) continue;
                var chave = linha.Substring(0, i);
                var valor = linha.Substring(i + 1);
                switch (chave)
                {
                    case "url": d.Url = valor; break;
                    case "usuario": d.Usuario = valor; break;
                    case "senha": d.Senha = Decifrar(valor); break;
                    // Only "1" means true. When the key is present, any other value turns
                    // remembering off.
                    case "lembrar": d.Lembrar = valor == "1"; break;
                }
            }
        }
        catch { }
        return d;
    }

    /// <summary>
    /// Writes in the same key=value format that Ler reads. Write errors are ignored, which only
    /// means nothing is remembered.
    /// </summary>
    public static void Gravar(string url, string usuario, string senha, bool lembrar)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
            var linhas = new List<string> { "url=" + url, "usuario=" + usuario, "lembrar=" + (lembrar ? "1" : "0") };
            // A senha só é gravada com "Lembrar" marcado e o campo preenchido.
            if (lembrar && !string.IsNullOrEmpty(senha))
                linhas.Add("senha=" + Cifrar(senha));
            File.WriteAllLines(Arquivo, linhas, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>Apaga tudo o que foi lembrado, inclusive a senha.</summary>
    public static void Esquecer()
    {
        try { if (File.Exists(Arquivo)) File.Delete(Arquivo); } catch { }
    }

    private static string Cifrar(string texto)
    {
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), Entropia, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    private static string Decifrar(string base64)
    {
        try
        {
            // CurrentUser scope: only the same Windows account can decipher it.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(base64), Entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; } // arquivo de outro usuário/máquina → não reusa
    }
}
