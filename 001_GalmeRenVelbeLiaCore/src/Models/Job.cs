namespace GalmeRen.VelbeLia.Core.Models
{
    public class Job
    {
        public string JobId { get; set; }
        public EstadoJob Estado { get; set; }
        /// <summary>
        /// Percentage value, with no range check here.
        /// </summary>
        public int ProgressoPct { get; set; }
        public string UrlDownload { get; set; }
        public string MensagemErro { get; set; }
    }
}
