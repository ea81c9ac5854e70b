using System;
using System.Collections.Generic;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>Recurso criado no portal.</summary>
    public class RecursoCriado
    {
        public int Pk { get; set; }
        public string Link { get; set; }
    }

    /// <summary>Usuário do portal.</summary>
    public class UsuarioPortal
    {
        public int Pk { get; set; }
        public string Nome { get; set; }
        public bool PodeEnviar { get; set; }
        public bool ParticipaDeGrupo { get; set; }
        public bool Administrador { get; set; }
        public List<GrupoPortal> Grupos { get; set; } = new List<GrupoPortal>();

        /// <summary>Quem está logado no portal do cliente de envio, com a permissão de enviar e os grupos.</summary>
        public static System.Threading.Tasks.Task<UsuarioPortal> Adivinhar(GeoNodeEnvioClient cliente, System.Threading.CancellationToken ct)
        {
            return cliente.UsuarioAsync(ct);
        }
    }

    /// <summary>Grupo do portal.</summary>
    public class GrupoPortal
    {
        public int GrupoId { get; set; }
        public string Titulo { get; set; }
        /// <summary>
        /// Returns Titulo so the group shows its title when displayed in lists.
        /// </summary>
        public override string ToString() => Titulo;
    }

    /// <summary>Exceção de envio recusado, com o detalhe da causa.</summary>
    public class EnvioRecusadoException : Exception
    {
        public string Detalhe { get; }
        /// <summary>
        /// Detalhe is optional and stays null when no detail is given.
        /// </summary>
        public EnvioRecusadoException(string msg, string detalhe = null) : base(msg) => Detalhe = detalhe;
    }
}
