using System;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Um bloco da malha com foto no desenho: grava as peças de um preparo (MalhaFoto.Preparada) na
/// camada do Modelo 3D, um lote por chamada, dentro do comando que o NoComando3d dispara.
/// </summary>
public static class BlocoMalha
{
    public const string Camada = "Modelo 3D Georreferenciado";
    /// <summary>Orçamento de tempo de cada lote, em ms (o mesmo do Modelo 3D nos comandos).</summary>
    private const long OrcamentoLoteMs = 700L;

    /// <summary>
    /// Grava o próximo lote de peças a partir de pos e avança pos. Devolve null enquanto restam
    /// peças (o NoComando3d chama de novo), true quando todas entraram e false sem nada a gravar.
    /// Com finalizar, a última chamada agrupa as malhas da camada (grupo MODELO3D) e liga a
    /// seleção por grupo, como o fim do Modelo 3D.
    /// </summary>
    public static bool? CriarDoPreparo(MalhaFoto.Preparada prep, ref int pos, bool finalizar)
    {
        if (prep == null || prep.Pecas.Count == 0) return false;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return false;
        // Os atlas são gravados no material pelo caminho relativo ao desenho quando estão ao lado
        // dele, para o DWG levar junto a pasta das imagens.
        MalhaFoto.Inserir(prep, Camada, p => OrtofotoFixa.CaminhoParaDesenho(doc, p), ref pos, OrcamentoLoteMs);
        if (pos < prep.Pecas.Count) return null;
        if (finalizar)
        {
            var r = MalhaEdicao.Agrupar(doc, Camada);
            if (r.MalhasSaida > 0)
            {
                // Liga o bit 1 do PICKSTYLE (seleção por grupo) sem mexer nos demais.
                try
                {
                    short ps = Convert.ToInt16(Application.GetSystemVariable("PICKSTYLE"));
                    Application.SetSystemVariable("PICKSTYLE", (short)(ps | 1));
                }
                catch { }
            }
            Diag.M("BlocoMalha: " + prep.Pecas.Count + " malhas, " + r.Mensagem);
        }
        return true;
    }
}
