using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Licenciamento;

/// <summary>
/// Guarda, criptografada para esta conta do Windows (DPAPI), a chave, o payload
/// e a assinatura da última resposta do servidor, mais o "relógio andado pra
/// frente": a data mais recente em que o plugin esteve aberto. Mudar o relógio
/// do Windows para trás desse registro faz a licença ser recusada até validar
/// de novo pela internet.
/// </summary>
internal static class LicencaCache
{
    static readonly string Arquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalmeRen", "VelbeLia", "licenca.dat");

    /// <summary>
    /// Protect and Unprotect must use the same entropy; changing these bytes makes every saved file
    /// unreadable.
    /// </summary>
    static readonly byte[] Entropia = Encoding.UTF8.GetBytes("VelbeLia.Licenca.GalmeRen.2026");

    public class Dados
    {
        public string Chave = "", Payload = "", Assinatura = "";
        public long Visto;
    }

    public static Dados? Ler()
    {
        try
        {
            if (!File.Exists(Arquivo)) return null;
            // CurrentUser scope means another Windows account, or a copy of the file to another
            // machine, fails to decrypt and yields null.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(Arquivo), Entropia, DataProtectionScope.CurrentUser);
            var j = JObject.Parse(Encoding.UTF8.GetString(bytes));
            return new Dados
            {
                Chave = (string?)j["chave"] ?? "",
                Payload = (string?)j["payload"] ?? "",
                Assinatura = (string?)j["assinatura"] ?? "",
                Visto = (long?)j["visto"] ?? 0
            };
        }
        catch
        {
            // A missing, corrupt or undecryptable file all read as no cache, so the plugin starts
            // unactivated.
            return null;
        }
    }

    public static void Gravar(Dados d)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
            var j = new JObject { ["chave"] = d.Chave, ["payload"] = d.Payload, ["assinatura"] = d.Assinatura, ["visto"] = d.Visto };
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(j.ToString()), Entropia, DataProtectionScope.CurrentUser);
            // WriteAllBytes replaces the whole file; failures are swallowed and the in-memory
            // state stays as it was.
            File.WriteAllBytes(Arquivo, bytes);
        }
        catch
        {
        }
    }

    /// <summary>Apaga o arquivo de licença local (ex.: após o servidor liberar este computador).</summary>
    public static void Apagar()
    {
        try { if (File.Exists(Arquivo)) File.Delete(Arquivo); } catch { }
    }
}

/// <summary>Resultado da chamada de licença ao servidor (ativar/validar/liberar).</summary>
internal class RespostaLicenca
{
    public bool Ok;
    public bool RedeFalhou;       // sem internet / servidor inacessível (não é resposta negativa)
    public string Codigo = "", Mensagem = "";
    public string Payload = "", Assinatura = "";
    public string MaquinaNome = "";
}
