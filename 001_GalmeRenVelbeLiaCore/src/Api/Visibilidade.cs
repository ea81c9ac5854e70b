namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>Quem pode ver um conteúdo enviado.</summary>
    public enum Visibilidade
    {
        /// <summary>
        /// 0 is the default, so an unset value means only the sender sees the content.
        /// </summary>
        SoEu = 0,
        Grupo = 1,
        PedirPublicacao = 2,
    }
}
