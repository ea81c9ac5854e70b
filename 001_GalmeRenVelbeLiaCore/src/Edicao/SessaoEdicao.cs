using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Edicao;

/// <summary>
/// Uma sessão de edição de um município.
///
/// Guarda o snapshot das feições baixadas do portal, marca as alterações
/// feitas localmente e reconcilia com o servidor.
/// </summary>
public class SessaoEdicao
{
    private readonly WfsClient _wfs;

    public string Municipio { get; }
    public DateTime Iniciada { get; } = DateTime.Now;

    /// <summary>Snapshot: GmlId → feição como veio do portal (+ estado local).</summary>
    public Dictionary<string, Feature> Features { get; } = new();

    public SessaoEdicao(string municipio, WfsClient wfs)
    { Municipio = municipio; _wfs = wfs; }

    /// <summary>Registra feições baixadas como snapshot (ainda Limpa).</summary>
    public void AdicionarSnapshot(IEnumerable<Feature> baixadas)
    {
        // A repeated GmlId replaces the earlier entry, so the last feature in the batch wins.
        foreach (var f in baixadas) Features[f.GmlId] = f;
    }

    /// <summary>Marca uma feição do snapshot como modificada (UI chama ao editar).</summary>
    public void MarcarSuja(string gmlId, bool excluida = false)
    {
        // An unknown id is ignored, with no error.
        if (!Features.TryGetValue(gmlId, out var f)) return;
        // A new feature was never on the server, so deleting it drops it from the session instead
        // of queuing a Delete.
        if (f.Estado == EstadoFeature.Novo && excluida) { Features.Remove(gmlId); return; }
        // A new feature stays Novo when edited, so it is still inserted.
        if (f.Estado == EstadoFeature.Novo) return;
        // This overwrites any other earlier state, including Conflito.
        f.Estado = excluida ? EstadoFeature.Excluido : EstadoFeature.Modificado;
    }

    public IEnumerable<Feature> Modificadas => Features.Values.Where(f => f.Estado == EstadoFeature.Modificado);
    public IEnumerable<Feature> Novas => Features.Values.Where(f => f.Estado == EstadoFeature.Novo);
    public IEnumerable<Feature> Excluidas => Features.Values.Where(f => f.Estado == EstadoFeature.Excluido);
    public bool TemPendencias => Features.Values.Any(f => f.Estado != EstadoFeature.Limpo);

    /// <summary>
    /// Fase 1 da reconciliação: re-baixa do portal toda feição modificada ou
    /// excluída e compara o hash dos atributos com o snapshot. Onde difere há
    /// conflito. Sem alterar a base.
    /// </summary>
    public async Task<List<Conflito>> DetectarConflitosAsync(
        Func<string, Task<Feature?>> buscarNoServidor)
    {
        var conflitos = new List<Conflito>();
        // ToList takes a copy first because the loop changes Estado, which the lazy Modificadas
        // and Excluidas filters read.
        foreach (var f in Modificadas.Concat(Excluidas).ToList())
        {
            var server = await buscarNoServidor(f.GmlId).ConfigureAwait(false);
            // A feature missing on the server is not reported as a conflict here.
            if (server == null) continue;
            if (WfsClient.HashAtributos(server.Atributos) != f.HashSnapshot)
            {
                // A conflicted feature leaves Modificadas and Excluidas, so it is left out of
                // later transactions built from them.
                f.Estado = EstadoFeature.Conflito;
                conflitos.Add(new Conflito { Local = f, Servidor = server });
            }
        }
        return conflitos;
    }

    /// <summary>
    /// Fase 2 da reconciliação: tira do snapshot as excluídas e, em cada feição
    /// pendente, copia os atributos do portal (inclusive os calculados, como
    /// área e perímetro), re-aponta o snapshot e põe em Limpo.
    /// Retorna quantos campos calculados mudaram.
    /// </summary>
    public async Task<int> ReconciliarAsync(Func<string, Task<Feature?>> buscarNoServidor)
    {
        int camposRecalculados = 0;
        // Conflicted and new features are reconciled too. The copy allows Remove during the loop.
        foreach (var f in Features.Values.Where(x => x.Estado != EstadoFeature.Limpo).ToList())
        {
            // Deleted features are removed without querying the server, even if the server fetch
            // would fail.
            if (f.Estado == EstadoFeature.Excluido) { Features.Remove(f.GmlId); continue; }
            var server = await buscarNoServidor(f.GmlId).ConfigureAwait(false);
            // When the server returns nothing, the feature keeps its pending state and local
            // attributes.
            if (server == null) continue;
            foreach (var campo in Feature.CamposCalculados)
                if (server.Atributos.TryGetValue(campo, out var novo))
                {
                    f.Atributos.TryGetValue(campo, out var antigo);
                    // Only fields the server sends are counted; a calculated field missing locally
                    // counts as changed when the server value is not null.
                    if (!Equals(antigo, novo)) camposRecalculados++;
                }
            // This replaces the dictionary reference, so the feature shares it with the server
            // object and every local edit is discarded.
            f.Atributos = server.Atributos;
            // The hash is recomputed from the new attributes so the next conflict check compares
            // against this download.
            f.HashSnapshot = WfsClient.HashAtributos(server.Atributos);
            f.TimestampDownload = DateTime.UtcNow;
            f.Estado = EstadoFeature.Limpo;
        }
        return camposRecalculados;
    }
}

/// <summary>Uma feição que mudou no portal enquanto a sessão estava aberta.</summary>
public class Conflito
{
    public Feature Local { get; set; } = null!;     // versão do snapshot local
    public Feature Servidor { get; set; } = null!;  // valor novo no portal

    /// <summary>Lista os atributos que divergem entre o local e o portal.</summary>
    public IEnumerable<(string Atributo, object? Meu, object? NoPortal)> Divergencias()
    {
        // Only local keys are compared, so attributes that exist only on the server are not
        // listed.
        foreach (var k in Local.Atributos.Keys)
        {
            Servidor.Atributos.TryGetValue(k, out var s);
            if (!Equals(Local.Atributos[k], s)) yield return (k, Local.Atributos[k], s);
        }
    }
}
