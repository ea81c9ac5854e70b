using System.Collections.Generic;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>
    /// Espécie do catálogo do servidor (portal ou central de árvores), com os endereços do modelo
    /// 3D e a classificação usada nos filtros.
    /// </summary>
    public class EspecieServidor
    {
        public string Id { get; set; }
        public string NomeComum { get; set; }
        public string NomeCientifico { get; set; }
        public string Familia { get; set; }
        /// <summary>Altura do modelo, em metros.</summary>
        public double Porte { get; set; }
        /// <summary>Diâmetro típico da copa, em metros.</summary>
        public double Copa { get; set; }
        public string UrlGlbCad { get; set; }
        /// <summary>Versão leve do modelo; null quando o portal não publica.</summary>
        public string UrlGlbCadLeve { get; set; }
        public string UrlMiniatura { get; set; }
        public string Credito { get; set; }
        /// <summary>"aprovada" no portal; na central, o estado da revisão.</summary>
        public string Status { get; set; }
        /// <summary>Veio da central (envio de usuário), não do catálogo publicado.</summary>
        public bool Envio { get; set; }
        /// <summary>Tamanho do GLB em kB, usado como versão do modelo.</summary>
        public string GlbKb { get; set; }
        public long? BytesCad { get; set; }
        public bool Provisorio { get; set; }
        /// <summary>Slug da ficha do Catálogo do RS.</summary>
        public string FichaRs { get; set; }
        public string Origem { get; set; }
        public string Categoria { get; set; }
        public string[] Categorias { get; set; } = new string[0];
        /// <summary>Planta de vaso (o modelo afunda no vaso).</summary>
        public bool EmVaso { get; set; }

        public override string ToString() => NomeComum + (string.IsNullOrEmpty(NomeCientifico) ? "" : " (" + NomeCientifico + ")");
    }

    /// <summary>Espécie da lista da flora (nomes aceitos e populares).</summary>
    public class EspecieFlora
    {
        public string Cientifico { get; set; }
        public string Familia { get; set; }
        public string[] Populares { get; set; } = new string[0];
        public string Origem { get; set; }
        public bool NativaRs { get; set; }

        public override string ToString() => Cientifico;
    }

    /// <summary>Árvores já plantadas de uma espécie, por município.</summary>
    public class PlantadasEspecie
    {
        public int Total { get; set; }
        /// <summary>Há árvores de outros usuários, que este não pode alterar.</summary>
        public bool DeOutros { get; set; }
        public List<(string Nome, int N)> Municipios { get; } = new List<(string Nome, int N)>();
    }
}
