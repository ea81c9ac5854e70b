namespace GalmeRen.VelbeLia.Core.Models
{
    /// <summary>Tipo de produto de um item.</summary>
    public enum TipoProduto { Ortofoto, NuvemPontos, Modelo3D, Vetor, Mdt }

    /// <summary>Estado de uma feição.</summary>
    public enum EstadoFeature { Limpo, Modificado, Novo, Excluido, Conflito }

    /// <summary>Estado de um processamento.</summary>
    public enum EstadoJob { NaFila, Processando, Concluido, Erro, Cancelado }
}
