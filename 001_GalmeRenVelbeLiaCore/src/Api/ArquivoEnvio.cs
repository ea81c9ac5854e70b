namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>
    /// Arquivo que acompanha o envio: campo do formulário e caminho local.
    /// </summary>
    public class ArquivoEnvio
    {
        /// <summary>
        /// Campo is the name of the form field the file is sent under, and Caminho is its local
        /// path.
        /// </summary>
        public string Campo { get; set; }
        public string Caminho { get; set; }

        public ArquivoEnvio(string campo, string caminho)
        {
            Campo = campo;
            Caminho = caminho;
        }
    }
}
