using System.Collections.Generic;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>
    /// Acesso a um recurso do portal: Logados/Visitantes, usuários e grupos explícitos
    /// e os grupos "A mais".
    /// </summary>
    public class AcessoPortal
    {
        public bool Logados { get; set; }
        public bool Visitantes { get; set; }
        /// <summary>
        /// These lists are read-only properties and start empty. Callers fill them in and cannot
        /// replace them.
        /// </summary>
        public List<string> Usuarios { get; } = new List<string>();
        public List<string> Grupos { get; } = new List<string>();
        public List<string> GruposAMais { get; } = new List<string>();
    }
}
