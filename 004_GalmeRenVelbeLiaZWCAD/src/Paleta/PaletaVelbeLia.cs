using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Paleta;

/// <summary>
/// A paleta da sessão de edição: um PaletteSet com as abas "Atributos" (tabela editável das
/// feições) e "Sincronização" (alterações pendentes e envio WFS-T). É criada na primeira vez e
/// reaproveitada; os comandos e as próprias abas falam com ela por aqui.
/// </summary>
public static class PaletaVelbeLia
{
    private static PaletteSet _ps;
    private static TabControl _abas;
    private static TabPage _pgAtributos, _pgSincronizacao;
    private static AbaAtributos _atributos;
    private static AbaSincronizacao _sincronizacao;
    private static bool _recolhida;
    // Na largura cabe a barra de ferramentas inteira da tabela.
    private static readonly Size Cheia = new Size(1100, 420);
    // Recolhida: sobram as orelhas das abas e a barra de ferramentas da tabela (58 px).
    private static readonly Size Recolhida = new Size(1100, 130);

    /// <summary>Abre (ou traz de volta) a paleta com as abas recarregadas da sessão.</summary>
    public static void Mostrar()
    {
        try
        {
            Garantir();
            Atualizar();
            _ps.Visible = true;   // depois de carregar, para não abrir em branco
        }
        catch (Exception ex)
        {
            LogPub("erro ao abrir a paleta: " + ex.Message);
            // Descarta a paleta pela metade: o próximo Mostrar monta tudo de novo.
            _ps = null;
            _abas = null;
        }
    }

    /// <summary>Abre a paleta já na aba da tabela de atributos.</summary>
    public static void MostrarAtributos()
    {
        Mostrar();
        if (_abas != null) _abas.SelectedTab = _pgAtributos;
    }

    /// <summary>Manda um comando do plugin para a linha de comando do desenho ativo.</summary>
    public static void Executar(string cmd)
    {
        if (string.IsNullOrEmpty(cmd)) return;
        try
        {
            // A paleta não é modal: o comando entra na fila do documento e roda depois do que
            // estiver em curso (o "\n" final confirma).
            Acad.DocumentManager.MdiActiveDocument?.SendStringToExecute(cmd + "\n", true, false, true);
        }
        catch { }
    }

    /// <summary>Mensagem da paleta para o usuário (linha de comando) e para o log de diagnóstico.</summary>
    public static void LogPub(string msg)
    {
        Diag.M("Paleta: " + msg);
        try { Acad.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[GeoMun] " + msg + "\n"); }
        catch { }
    }

    /// <summary>Recarrega as abas a partir da sessão de edição; sem paleta aberta, nada.</summary>
    public static void Atualizar()
    {
        if (_abas == null) return;
        _atributos.Recarregar();
        _sincronizacao.Recarregar();
    }

    /// <summary>Recolhe a paleta até a barra de ferramentas (libera área do desenho) ou a expande de volta.</summary>
    public static void AlternarCompacto()
    {
        if (_ps == null) return;
        _recolhida = !_recolhida;
        _ps.Size = _recolhida ? Recolhida : Cheia;
    }

    private static void Garantir()
    {
        if (_ps != null && _abas != null) return;
        _atributos = new AbaAtributos { Dock = DockStyle.Fill };
        _sincronizacao = new AbaSincronizacao { Dock = DockStyle.Fill };
        _pgAtributos = new TabPage("Atributos") { BackColor = Cor.Fundo };
        _pgAtributos.Controls.Add(_atributos);
        _pgSincronizacao = new TabPage("Sincronização") { BackColor = Cor.Fundo };
        _pgSincronizacao.Controls.Add(_sincronizacao);
        // As abas ficam num TabControl próprio, numa única paleta, para MostrarAtributos poder
        // trazer a tabela à frente.
        _abas = new TabControl { Dock = DockStyle.Fill };
        _abas.TabPages.Add(_pgAtributos);
        _abas.TabPages.Add(_pgSincronizacao);
        // As pendências mudam com as edições na tabela: a aba é relida ao ser escolhida.
        _abas.SelectedIndexChanged += (s, e) =>
        {
            if (_abas?.SelectedTab == _pgSincronizacao) { try { _sincronizacao.Recarregar(); } catch { } }
        };
        // The fixed Guid keeps the palette's identity, which the host uses to persist its
        // position between sessions.
        _ps = new PaletteSet("GeoMunicípios — Tabela de Atributos", new Guid("FA1EA436-10E1-4F79-9BF8-47076D8FA20B"))
        {
            MinimumSize = new Size(420, 120),
        };
        _ps.Add("Atributos", _abas);
        try { _ps.Size = Cheia; }
        catch { }
        _recolhida = false;
    }
}
