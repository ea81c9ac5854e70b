namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>Sessão do CAD que hospeda o plugin: o nome do programa usado nas mensagens ao usuário.</summary>
public static class AutocadSession
{
    /// <summary>O CAD alvo deste build (CadInfo.Nome), como aparece nas mensagens de erro.</summary>
    public static string Alvo => CadInfo.Nome;
}
