using System;

namespace GalmeRen.VelbeLia.Core.Api
{
  // Utilidades compartilhadas de rede do plugin.
  public static class Rede
  {
    // Habilita TLS 1.2 e 1.3; se o SO não aceitar 1.3, apenas 1.2.
    // Seguro para repetir.
    private const System.Net.SecurityProtocolType Tls13 =
        (System.Net.SecurityProtocolType)0x3000;
    /// <summary>
    /// Flags are OR-ed into the existing setting, so protocols already enabled stay on and repeated
    /// calls change nothing further.
    /// </summary>
    public static void GarantirTls()
    {
      // If the runtime rejects the TLS 1.3 value, the fallback adds only TLS 1.2, and a failure
      // there too is silently ignored.
      try { System.Net.ServicePointManager.SecurityProtocol |= Tls13 | System.Net.SecurityProtocolType.Tls12; }
      catch { try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { } }
    }

    // Mensagem de uma exceção, com a causa raiz quando diferirem.
    public static string Causa(Exception ex)
    {
      if (ex == null) return "";
      // Walks to the innermost exception, the one that actually triggered the failure chain.
      Exception raiz = ex; while (raiz.InnerException != null) raiz = raiz.InnerException;
      // For a single exception only its own message is returned, so the text is not repeated.
      return raiz != ex ? ex.Message + " (" + raiz.Message + ")" : ex.Message;
    }
  }
}
