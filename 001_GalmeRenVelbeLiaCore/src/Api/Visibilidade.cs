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
        /// <summary>Pede a publicação: fica só com quem enviou até o administrador publicar.</summary>
        SoFilhas = 3,
        /// <summary>Como <see cref="SoFilhas"/>: só a autoridade do portal decide a publicação.</summary>
        ApenasAutoridade = 4,
    }
}
