namespace GalmeRen.VelbeLia.ZWCAD.Licenciamento;

/// <summary>
/// Chave pública RSA do fabricante, embutida no plugin para verificar as
/// assinaturas dos tokens de licença.
/// Atualize <see cref="Modulo"/> caso a chave do servidor troque.
/// </summary>
internal static class ChavePublica
{
    /// <summary>
    /// Base address of the license server used by the client.
    /// </summary>
    public const string UrlServidor = "https://licencas.example";

    public const string Modulo =
        "vmIpJDO9h+sOLBD3KyJKbaQOoCCapRpDHr1Lv+a5OwOeG+sqjbA7Dn4Va4DJfeYltoV0zpcH60KdrK3iWPJr9He1pkYMw99ZXzE95VxiQ0SNBfBsx9IcNlYaSr+SfKgbYKRJV+C2wE6VEm0Gil3qZnccsqgyUuKuBxjHm1+AEMGYuHF69bmWcA0ZI/zlinzbv4zwgSpUW2u9R/g8vCFiro5wN4uL/eFp5RiJSvXruPtx34qHyHWWHlQHRdSRdt6/I+iDQEWL1ol9F+KQgF/pKUgib+OylHBWiL6A1KXaC9CCV46qGKHW5ZXMOQqGguNHj+d2BXHfDdFGkoQEqwL4MQ==";

    public const string Expoente = "AQAB";

    /// <summary>Sem a chave pública, o plugin não verifica licença nenhuma e não libera o uso.</summary>
    public static bool Configurada
    {
        // Only the length is checked: a modulus of 100 characters or fewer counts as not
        // configured and blocks all use.
        get { return Modulo.Length > 100; }
    }
}
