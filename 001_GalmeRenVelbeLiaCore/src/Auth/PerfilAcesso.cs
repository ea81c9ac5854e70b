using System;
using System.Collections.Generic;
using System.Linq;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.Core.Auth
{
    /// <summary>
    /// O que quem entrou pode fazer no portal, e quantas camadas vê: o resumo mostrado logo após
    /// o login.
    /// </summary>
    public class PerfilAcesso
    {
        public string Usuario { get; private set; }
        /// <summary>O nome veio do portal, não só do campo do login.</summary>
        public bool IdentidadeConfirmada { get; private set; }
        public bool EhSuperusuario { get; private set; }
        /// <summary>Pode enviar alterações: superusuário ou alguma camada editável.</summary>
        public bool PodeEditar { get; private set; }
        public int TotalCamadas { get; private set; }
        public int CamadasVetoriais { get; private set; }
        public int CamadasRaster { get; private set; }
        public int CamadasEditaveis { get; private set; }

        /// <summary>
        /// Monta o perfil a partir da sessão e dos datasets publicados; sem a lista (catálogo
        /// falhou), as contagens ficam em zero.
        /// </summary>
        public static PerfilAcesso Calcular(GeoNodeAuthClient auth, string usuario, List<DatasetGeoNode> datasets)
        {
            var lista = datasets ?? new List<DatasetGeoNode>();
            var p = new PerfilAcesso
            {
                Usuario = !string.IsNullOrWhiteSpace(usuario) ? usuario : auth?.Usuario,
                IdentidadeConfirmada = auth != null && auth.IdentidadeConfirmada,
                EhSuperusuario = auth != null && auth.EhSuperusuario,
                TotalCamadas = lista.Count,
                CamadasVetoriais = lista.Count(d => d.EhVetor),
                CamadasRaster = lista.Count(d => d.EhRaster),
                // Edita-se pelo WFS-T, então só as vetoriais com a permissão contam.
                CamadasEditaveis = lista.Count(d => d.EhVetor && d.PodeEditar)
            };
            p.PodeEditar = p.EhSuperusuario || p.CamadasEditaveis > 0;
            return p;
        }
    }
}
