/*
 * Gathers vegetation species from several sources in one tabbed window: a server list, the RS
 * catalog browser, the local library, the user's submissions and an upload tab. The constructor
 * places five tab buttons and five panels at the same bounds, builds each panel with its Montar
 * method, and starts loading only when the window is first shown. The loads run in a fixed order
 * (local library, RS catalog, server list, RS refresh, submissions), and the sequence stops if the
 * window has closed between awaits. The choice of species, block file, size, planting mode and
 * follow-up command is exposed through read-only public properties. Those properties are set only
 * inside the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

// Gerenciador de Plantas, uma janela só: abas Servidor, Catálogo do RS,
// Biblioteca local, Meus envios e Enviar ao servidor.
public partial class CatalogoVegetacaoForm : FormularioMetalico
{
    private readonly ArvoreFotoClient _cli;
    private readonly string _pasta;
    private readonly string _portal;
    private System.Collections.Generic.List<EspecieFlora> _flora;
    private bool _orgConfirmada;
    private string _arquivo;            // foto / recorte / arquivo de onde saiu a espécie
    private string _envioId;
    private string _familia;
    private JObject _envio;
    private bool _admin;
    private bool _naoAdmin;

    /// <summary>
    /// Anchor shortcuts. Tudo stretches a control with its panel, Largo stretches it along the
    /// bottom edge, Direita keeps a right-hand column that grows vertically, and Baixo pins it to
    /// the bottom-left corner.
    /// </summary>
    private const AnchorStyles Baixo = AnchorStyles.Bottom | AnchorStyles.Left;
    private const AnchorStyles Tudo = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
    private const AnchorStyles Largo = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
    private const AnchorStyles Direita = AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;

    /// <summary>
    /// Results for the caller; they are written only by the form itself.
    /// </summary>
    public ZWCAD.Entidades.EspecieVeg Escolhida { get; private set; }
    public string DwgEscolhido { get; private set; }
    public double AlturaEscolhida { get; private set; }
    public double LarguraEscolhida { get; private set; }
    public ZWCAD.Comandos.ModoPlantio Modo { get; private set; }
    /// <summary>
    /// These defaults match the initial state of the controls: _giro starts checked, and the
    /// spacing is 5 until the user changes it.
    /// </summary>
    public double Espacamento { get; private set; } = 5;
    public bool GiroAleatorio { get; private set; } = true;
    public bool PedeSelecao { get; private set; }
    /// <summary>
    /// Set to "GMCADARVORES" by the cadastro button, which also closes the form with
    /// DialogResult.Ignore, so the caller can tell that request apart from a normal choice.
    /// </summary>
    public string ComandoDepois { get; private set; }

    // Aba inicial.
    public int AbaInicial { get; set; }
    /// <summary>
    /// On Shown, a non-empty file, or ModoDesenho alone, switches the upload tab to "desenho" mode.
    /// ModoDesenho without a file also writes a status message saying nothing was exported.
    /// </summary>
    public string ArquivoDoDesenho { get; set; }   // o arquivo exportado do desenho
    /// <summary>
    /// AbaInicial is passed to Aba on Shown, using the same numbering as the tab buttons: 0
    /// Servidor, 1 Biblioteca local, 2 Meus envios, 3 Enviar, 4 Catálogo do RS.
    /// </summary>
    public bool ModoDesenho { get; set; }
    // A planta de trabalho escolhida: leve (cabe no CAD) ou fotorrealista.
    private bool Leve => _qual.SelectedIndex == 1;

    // a planta leve desta espécie, ao lado do .dwg
    public static string DwgLeve(string dwg)
        => string.IsNullOrEmpty(dwg) ? null : Path.Combine(Path.GetDirectoryName(dwg) ?? "", "bloco-leve.dwg");
    // o bloco da planta escolhida, leve ou fotorrealista conforme a escolha (ou a que houver)
    private string DwgDaQualidade(string dwg)
        => Leve && File.Exists(DwgLeve(dwg)) ? DwgLeve(dwg) : dwg;

    // Uma escolha só, a da coluna da esquerda, manda nas duas previas (a planta
    // desenhada e a foto da Biblioteca do RS), e a outra coluna acompanha pintada,
    // como se fosse a mesma. Trocar numa atualiza e pinta a outra, e a planta já
    // escolhida aparece na hora, sem precisar clicar de novo em cada espécie.
    private void TrocouQualidade(ComboBox de)
    {
        // The other combo is assigned only when its index differs, so a change that comes back
        // from it finds equal indices and stops instead of bouncing between the two.
        ComboBox outro = ReferenceEquals(de, _qual) ? _rsQual : _qual;
        if (outro.SelectedIndex != de.SelectedIndex) outro.SelectedIndex = de.SelectedIndex;
        // A change that starts in _rsQual only copies its index into _qual and returns here
        // without refreshing any preview.
        if (!ReferenceEquals(de, _qual)) return;          // a prévia só na da esquerda
        try
        {
            // Only one preview is refreshed, in this priority: a visible local list with a
            // selection, then a visible server list holding an EspecieServidor, then the RS
            // selection. Any exception is only logged, so changing quality cannot break the event
            // handler.
            if (_lvLocal.Visible && Sel(_lvLocal) != null) PreviaLocal();
            else if (_lvServ.Visible && Sel(_lvServ) as EspecieServidor is EspecieServidor cs) Previa(cs);
            else if (SelRs() != null) SelecionouRs();      // o RS pinta a foto sozinho
        }
        catch (System.Exception ex) { Diag.M("Gerenciador, troca de qualidade: " + ex.Message); }
    }

    // ===== Aba Servidor =====
    private List<EspecieServidor> _servidor = new List<EspecieServidor>();

    /// <summary>
    /// All five panels are given the same bounds in the constructor and are stacked on top of each
    /// other.
    /// </summary>
    private readonly Panel _pServ = new Panel(), _pLocal = new Panel(), _pMeus = new Panel(), _pEnv = new Panel();
    private readonly BotaoMetalico _abaServ = new BotaoMetalico() { Text = "Servidor" };
    private readonly BotaoMetalico _abaLocal = new BotaoMetalico() { Text = "Biblioteca local" };
    private readonly BotaoMetalico _abaMeus = new BotaoMetalico() { Text = "Meus envios" };
    private readonly BotaoMetalico _abaEnv = new BotaoMetalico() { Text = "Enviar ao servidor" };

    /// <summary>
    /// Lista takes alternating column titles and widths, so "Nome comum", 200 becomes one column
    /// 200 px wide.
    /// </summary>
    private readonly ListView _lvServ = Lista("Nome comum", 200, "Nome científico", 210, "Origem", 80,
                                              "Porte", 70, "Tipo", 80, "Situação", 150, "Tamanho", 80);
    private readonly ListView _lvLocal = Lista("★", 30, "Nome comum", 210, "Nome científico", 220,
                                               "Origem", 80, "Porte", 70, "Situação", 160);
    private readonly ListView _lvMeus = Lista("Nome comum", 200, "Nome científico", 200, "Tipo", 90,
                                              "Situação", 280);
    private readonly ListView _lvPend = Lista("Nome comum", 200, "Nome científico", 200, "De", 160,
                                              "Crédito", 210);
    /// <summary>
    /// One 48x48 image list is shared as the small-icon list of the server, local, submissions and
    /// pending lists.
    /// </summary>
    private readonly ImageList _imgs = new ImageList { ImageSize = new Size(48, 48), ColorDepth = ColorDepth.Depth32Bit };

    private readonly CampoTexto _busca = new CampoTexto();
    private readonly CaixaMarcar _fNatRs = new CaixaMarcar { Text = "Nativas do RS" };
    private readonly CaixaMarcar _fExo = new CaixaMarcar { Text = "Exóticas" };
    private readonly CaixaMarcar _fFrut = new CaixaMarcar { Text = "Frutíferas" };
    private readonly CaixaMarcar _fOrn = new CaixaMarcar { Text = "Ornamentais" };
    private readonly CaixaMarcar _fFav = new CaixaMarcar { Text = "Só favoritas" };
    private readonly ComboBox _fPorte = Combo("Todos os portes", "Até 3 m", "3 a 10 m", "Mais de 10 m");
    private readonly PreviaPlanta _previa = new PreviaPlanta();
    private readonly Label _stServ = Nota0(), _stLocal = Nota0(), _stMeus = Nota0(), _stEnv = Nota0(), _rotPend = Nota0();
    private readonly CampoTexto _alt = new CampoTexto(), _larg = new CampoTexto(), _esp = new CampoTexto();
    private readonly ComboBox _modo = Combo("Um a um (clique os pontos)", "Em linha (começo, fim, espaçamento)",
                                            "Em área (polilinha fechada, espaçamento)");
    private readonly CaixaMarcar _giro = new CaixaMarcar { Text = "Rotação aleatória", Checked = true };
    // Leve ou fotorrealista.
    private readonly ComboBox _qual = Combo("Fotorrealista", "Leve");
    private readonly ComboBox _rsQual = Combo("Fotorrealista", "Leve");

    private readonly CampoTexto _nc = new CampoTexto(), _ns = new CampoTexto(), _ealt = new CampoTexto(),
                                _ecop = new CampoTexto(), _lic = new CampoTexto();
    private readonly ComboBox _local = new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        Font = new Font("Segoe UI", 10)
    };
    private readonly CaixaMarcar _dir = new CaixaMarcar { Text = "A foto é minha ou de uso livre" };
    private readonly CaixaMarcar _terc = new CaixaMarcar { Text = "É de terceiros (de outro autor)" };
    private readonly CaixaMarcar _orgN = new CaixaMarcar { Text = "Nativa" };
    private readonly CaixaMarcar _orgE = new CaixaMarcar { Text = "Exótica" };
    private readonly Label _orgSug = Nota0(), _foto = Nota0(), _dicaEnv = Nota0(), _rotLic = Nota0(), _rotCop = Nota0();
    // Quadros de pré-visualização, um por arquivo.
    private readonly PictureBox _pv1 = Quadro(), _pv2 = Quadro();
    private readonly BotaoMetalico _mFoto = new BotaoMetalico { Text = "Por foto" };
    private readonly BotaoMetalico _mArq = new BotaoMetalico { Text = "Por arquivo 3D" };
    private readonly BotaoMetalico _mDes = new BotaoMetalico { Text = "Do desenho" };
    private readonly BotaoMetalico _escolher = new BotaoMetalico { Text = "Escolher foto…" };
    private readonly BotaoMetalico _bEnviar = new BotaoMetalico { Text = "Enviar foto" };
    private readonly BotaoMetalico _bAprovar = new BotaoMetalico { Text = "Aprovar recorte" };
    private readonly BotaoMetalico _bRefazer = new BotaoMetalico { Text = "Refazer recorte" };
    private readonly BotaoMetalico _bUsar = new BotaoMetalico { Text = "Usar agora" };
    private readonly BotaoMetalico _bParaAprov = new BotaoMetalico { Text = "Enviar para aprovação" };
    private readonly BotaoMetalico _bOutra = new BotaoMetalico { Text = "Enviar outra" };
    /// <summary>
    /// Every 2.5 seconds the tick runs Sondar; the constructor stops the timer when the form
    /// closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _sonda = new System.Windows.Forms.Timer { Interval = 2500 };
    /// <summary>
    /// Starts as "foto"; ModoEnvio("desenho") replaces it on Shown when a drawing export is
    /// involved.
    /// </summary>
    private string _modoEnv = "foto";
    private JArray _meus = new JArray(), _pend = new JArray();
    private readonly System.Collections.Generic.Dictionary<PictureBox, string> _pvUrl
        = new System.Collections.Generic.Dictionary<PictureBox, string>();

    // Navegador do Catálogo do RS
    private readonly BotaoMetalico _abaRs = new BotaoMetalico { Text = "Catálogo do RS" };
    private readonly Panel _pRs = new Panel();
    private readonly ListView _lvRs = Lista("Nome comum", 190, "Nome científico", 190, "Tipo · altura", 130,
                                            "Aderência", 110, "Modelo 3D", 120, "Alertas", 200);
    private readonly FiltroRs _rsF = new FiltroRs();
    private readonly CampoTexto _rsBusca = new CampoTexto();
    private readonly CampoTexto _rsAlt = new(), _rsLarg = new(), _rsEsp = new();
    private readonly BotaoMetalico _rsInd = new BotaoMetalico { Text = "Indicadas" };
    private readonly BotaoMetalico _rsTodas = new BotaoMetalico { Text = "Todas" };
    private readonly ComboBox _rsMun = new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10),
        AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems
    };
    /// <summary>
    /// Each RS filter combo has an "any" entry at index 0, so catalog entry i sits at combo index i
    /// + 1. For example, the first value of CatalogoRs.Tipos is at index 1.
    /// </summary>
    private readonly ComboBox _rsTipo = Combo(Enumerable.Concat(new[] { "Tipo: qualquer" },
        CatalogoRs.Tipos.Values).ToArray());
    private readonly ComboBox _rsPorte = Combo(Enumerable.Concat(new[] { "Porte: qualquer" },
        CatalogoRs.Portes.Select(p => p.Nome)).ToArray());
    private readonly ComboBox _rsMes = Combo(Enumerable.Concat(new[] { "Floresce: qualquer mês" },
        CatalogoRs.Meses.Select(m => "Floresce em " + m)).ToArray());
    private readonly ComboBox _rsCor = Combo(Enumerable.Concat(new[] { "Cor da flor: qualquer" },
        CatalogoRs.Cores.Select(c => "Flor " + c)).ToArray());
    private readonly ComboBox _rsFol = Combo(Enumerable.Concat(new[] { "Folhagem: qualquer" },
        CatalogoRs.Folhagens.Values).ToArray());
    private readonly ComboBox _rsModo = Combo("Um a um (clique os pontos)", "Em linha (começo, fim, espaçamento)",
        "Em área (polilinha fechada, espaçamento)");
    private readonly CaixaMarcar _rsFrut = new CaixaMarcar { Text = "Frutífera" };
    private readonly CaixaMarcar _rsFauna = new CaixaMarcar { Text = "Atrai fauna" };
    private readonly CaixaMarcar _rsGeada = new CaixaMarcar { Text = "Tolera geada" };
    private readonly CaixaMarcar _rsAmeaca = new CaixaMarcar { Text = "Ameaçada" };
    private readonly CaixaMarcar _rsGiro = new CaixaMarcar { Text = "Rotação aleatória", Checked = true };
    /// <summary>
    /// Each use filter pairs a checkbox labelled with the entry's Nome with the Chave it filters
    /// by.
    /// </summary>
    private readonly System.Collections.Generic.List<(CaixaMarcar cb, string uso)> _rsUsos
        = CatalogoRs.UsosFiltro.Select(u => (new CaixaMarcar { Text = u.Nome }, u.Chave)).ToList();
    private readonly Label _stRs = Nota0(), _rsAvisos = Nota0();
    private string _sugestao;              // a espécie que o programa sugere
    private bool _sugRs;                   // a sugestão é do catálogo do RS (senão é do servidor antigo)
    private const int RsTopoLista = 128;
    private CatalogoRs _rs;                // o catálogo que o servidor nos mandar
    private MunicipioRs _rsMu;             // o município escolhido
    private bool _rsBaixando;             // uma busca do catálogo está em andamento
    private bool _rsMontando;             // a lista do catálogo está se refazendo (zerar um filtro refaz e dispara o SelectedIndexChanged)

    public CatalogoVegetacaoForm(ArvoreFotoClient cli, string pasta, string portal)
        : base("Gerenciador de Plantas", "Portal: " + portal + " · biblioteca local: " + pasta, 98)
    {
        _cli = cli; _pasta = pasta; _portal = portal;
        // Initial client size is 1100x860, and the window can shrink no smaller than 1000x800.
        ClientSize = new Size(1100, 860);
        MinimumSize = new Size(1000, 800);
        int y0 = Cabecalho.Height + 12;
        int bx = 24;
        // Tab buttons run left to right with an 8 px gap, at x = 24, 182, 380, 578 and 746. Screen
        // order (Servidor, RS, local, Meus, Enviar) differs from the index order used by Aba (0,
        // 4, 1, 2, 3).
        foreach (var (aba, w) in new[] { (_abaServ, 150), (_abaRs, 190), (_abaLocal, 190), (_abaMeus, 160), (_abaEnv, 200) })
        { aba.SetBounds(bx, y0, w, 40); Controls.Add(aba); bx += w + 8; }
        // Each panel starts 52 px below the tab row (40 px buttons plus a 12 px gap). Its height
        // is ClientSize.Height − y0 − 64, so it ends 12 px above the bottom; the Tudo anchor keeps
        // that margin on resize.
        foreach (Panel p in new[] { _pServ, _pLocal, _pMeus, _pEnv, _pRs })
        { p.SetBounds(16, y0 + 52, ClientSize.Width - 32, ClientSize.Height - y0 - 64);
          p.BackColor = Estilo.Fundo; p.Anchor = Tudo; Controls.Add(p); }
        _abaServ.Click += (s, e) => Aba(0);
        _abaLocal.Click += (s, e) => Aba(1);
        _abaMeus.Click += (s, e) => Aba(2);
        _abaEnv.Click += (s, e) => Aba(3);
        _abaRs.Click += (s, e) => Aba(4);
        _lvServ.SmallImageList = _imgs; _lvLocal.SmallImageList = _imgs;
        _lvMeus.SmallImageList = _imgs; _lvPend.SmallImageList = _imgs;
        // All panels are built before anything is loaded, so the handlers that the loads trigger
        // find their controls in place.
        MontarServidor(); MontarLocal(); MontarMeus(); MontarEnviar(); MontarRs();
        _sonda.Tick += async (s, e) => await Sondar();
        FormClosed += (s, e) => _sonda.Stop();
        // Each await can outlast the window, so IsDisposed is checked after every one. The filter
        // catches an exception only when the form is disposed or disposing; any other failure
        // propagates.
        Shown += async (s, e) => { try {
            Aba(AbaInicial);
            CarregarLocal();
            AbrirRs();
            if (ModoDesenho || !string.IsNullOrEmpty(ArquivoDoDesenho)) ModoEnvio("desenho");
            if (ModoDesenho && string.IsNullOrEmpty(ArquivoDoDesenho))
                _stEnv.Text = "Nada foi exportado do desenho (nada escolhido, ou sem faces): clique em Selecionar no desenho e escolha de novo.";
            await CarregarServidor();
            if (IsDisposed) return;
            await AtualizarRsSeVelho();
            if (IsDisposed) return;
            await CarregarMeus();
        } catch (System.Exception ex) when (IsDisposed || Disposing)
        { Diag.M("Gerenciador de Plantas: carga interrompida porque a janela fechou (" + ex.GetType().Name + ")"); } };
    }

    /// <summary>
    /// When the base procedure reports the client area for hit-test message 0x84, points within 8
    /// px of an edge are reported as resize zones. This lets the window be resized from its edges
    /// and corners.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != 0x84 || (int)m.Result != 1) return;
        // The low and high 16 bits of LParam hold screen x and y. Casting to short keeps negative
        // coordinates, which occur on monitors left of or above the primary one.
        var p = PointToClient(new Point((short)m.LParam.ToInt64(), (short)(m.LParam.ToInt64() >> 16)));
        bool esq = p.X < 8, dir = p.X >= ClientSize.Width - 8, cima = p.Y < 8, bai = p.Y >= ClientSize.Height - 8;
        // Corners are tested before edges. In an 1100x860 client, the point (3, 855) sets both bai
        // and esq and gets 16, the bottom-left corner, not just the bottom edge.
        if (bai && dir) m.Result = (IntPtr)17; else if (bai && esq) m.Result = (IntPtr)16;
        else if (cima && dir) m.Result = (IntPtr)14; else if (cima && esq) m.Result = (IntPtr)13;
        else if (dir) m.Result = (IntPtr)11; else if (esq) m.Result = (IntPtr)10;
        else if (bai) m.Result = (IntPtr)15; else if (cima) m.Result = (IntPtr)12;
    }

    // ===================================================== monta as abas
    private static ListView Lista(params object[] cols)
    {
        var l = new ListView
        {
            View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            Font = new Font("Segoe UI", 10), BorderStyle = BorderStyle.FixedSingle
        };
        // Arguments must alternate string and int. An odd count fails with an index error and a
        // wrong type fails at the cast.
        for (int i = 0; i < cols.Length; i += 2) l.Columns.Add((string)cols[i], (int)cols[i + 1]);
        return l;
    }
    private static ComboBox Combo(params string[] itens)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                               Font = new Font("Segoe UI", 10) };
        c.Items.AddRange(itens);
        // Selecting index 0 makes every combo start on its first item; called with no items, this
        // would throw.
        c.SelectedIndex = 0;
        return c;
    }
    /// <summary>
    /// AutoSize is off, so these labels show text only after a caller gives them bounds, as Ponha
    /// does.
    /// </summary>
    private static Label Nota0() => new Label
    {
        ForeColor = Estilo.TextoFraco,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI", 9.5f),
        AutoSize = false
    };
    /// <summary>
    /// Preview frames start hidden and keep the image's aspect ratio inside the frame.
    /// </summary>
    private static PictureBox Quadro() => new PictureBox
    {
        SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
        BorderStyle = BorderStyle.FixedSingle, Visible = false
    };
    private Label Rot(Panel p, string t, int x, int y, bool fraco = false, AnchorStyles a = AnchorStyles.Left | AnchorStyles.Top)
    {
        var l = new Label
        {
            Text = t, ForeColor = fraco ? Estilo.TextoFraco : Estilo.Texto,
            BackColor = Color.Transparent, AutoSize = true,
            Font = new Font("Segoe UI", fraco ? 9f : 10),
            Location = new Point(x, y), Anchor = a
        };
        p.Controls.Add(l);
        return l;
    }
    /// <summary>
    /// Returns the same control, so a call can place and keep a field in one expression.
    /// </summary>
    private static T Ponha<T>(Panel p, T c, int x, int y, int w, int h, AnchorStyles a = AnchorStyles.Left | AnchorStyles.Top) where T : Control
    { c.SetBounds(x, y, w, h); c.Anchor = a; p.Controls.Add(c); return c; }
    /// <summary>
    /// Buttons are always 42 px tall and by default stick to the bottom-left, so button rows follow
    /// the panel's bottom edge.
    /// </summary>
    private BotaoMetalico Bot(Panel p, BotaoMetalico b, int x, int y, int w, bool prata = false,
                              AnchorStyles a = AnchorStyles.Left | AnchorStyles.Bottom)
    { Ponha(p, b, x, y, w, 42, a); if (prata) b.UsarPrata(); return b; }
    /// <summary>
    /// Read once at build time; positions are computed from these values, and later resizing is
    /// left to the anchors.
    /// </summary>
    private int W(Panel p) => p.Width;
    private int H(Panel p) => p.Height;

    // ---------------------------------------------------- aba Servidor
    private void MontarServidor()
    {
        // These locals hide the W and H methods, which is why the methods are reached through
        // this.
        var p = _pServ; int W = this.W(p), H = this.H(p);
        Rot(p, "Buscar", 8, 14);
        Ponha(p, _busca, 74, 4, 300, 42);
        _busca.Caixa.TextChanged += (s, e) => PintarServidor();
        int cx = 392;
        // Checkbox width is estimated as 9 px per character plus 34, and the next box starts 8 px
        // further on. "Nativas do RS" (13 characters) is 151 px wide, which moves cx from 392 to
        // 551.
        foreach (var cx1 in new CaixaMarcar[] { _fNatRs, _fExo, _fFrut, _fOrn })
        {
            Ponha(p, cx1, cx, 12, cx1.Text.Length * 9 + 34, 28); cx1.Click += (s, e) => PintarServidor(); cx += cx1.Text.Length * 9 + 42;
        }
        Ponha(p, _fPorte, cx, 12, 150, 28); _fPorte.SelectedIndexChanged += (s, e) => PintarServidor();

        // The list leaves 300 px on the right for the 276 px preview at W − 284. Its height leaves
        // room for the button row at H − 106 and the status line at H − 56.
        Ponha(p, _lvServ, 8, 56, W - 300, H - 170, Tudo);
        Ponha(p, _previa, W - 284, 56, 276, 300, AnchorStyles.Top | AnchorStyles.Right);
        var baixar = Bot(p, new BotaoMetalico { Text = "Baixar para o PC" }, 8, H - 106, 190);
        var todas = Bot(p, new BotaoMetalico { Text = "Baixar todas" }, 206, H - 106, 170);
        var inserir = Bot(p, new BotaoMetalico { Text = "Inserir no desenho" }, 384, H - 106, 200);
        var atualizar = Bot(p, new BotaoMetalico { Text = "Atualizar lista" }, 592, H - 106, 170, prata: true);
        var cadastro = Bot(p, new BotaoMetalico { Text = "Trazer o cadastro de árvores" }, 770, H - 106, 270, prata: true);
        cadastro.Click += (s, e) => { ComandoDepois = "GMCADARVORES"; DialogResult = DialogResult.Ignore; Close(); };
        Ponha(p, _stServ, 8, H - 56, W - 16, 48, AnchorStyles.Left | AnchorStyles.Bottom | AnchorStyles.Right);

        baixar.Click += async (s, e) =>
        {
            // The pattern fails both when nothing is selected and when the selection is not an
            // EspecieServidor.
            if (!(Sel(_lvServ) is EspecieServidor ee)) { _stServ.Text = "Escolha uma espécie na lista."; return; }
            await Baixar(new[] { ee });
        };
        todas.Click += async (s, e) => await BaixarTodas();
        // Reloads the server list first, then refreshes the RS catalog unless the form closed
        // meanwhile or the client reports an offline list.
        atualizar.Click += async (s, e) =>
        {
            await CarregarServidor();
            if (!IsDisposed && !_cli.ListaOffline) await AtualizarRs(false, false);
        };
        inserir.Click += async (s, e) => await InserirDoServidor();
        // O botão da ficha do RS da espécie escolhida na lista do Servidor
        var fichaRs = Bot(p, new BotaoMetalico { Text = "Ficha do RS" }, W - 284, 364, 276, prata: true, a: AnchorStyles.Right | AnchorStyles.Top);
        fichaRs.Click += (s, e) =>
        {
            var escolhida = Sel(_lvServ) as EspecieServidor;
            var ficha = escolhida == null ? null : FichaRsDe(escolhida);
            if (ficha == null)
            { _stServ.Text = escolhida == null ? "Escolha uma espécie na lista."
                : escolhida.NomeComum + " não tem ficha no Catálogo do RS" + (_rs == null ? " (o catálogo do RS ainda não foi baixado: aba Catálogo do RS, Atualizar)." : "."); return; }
            // BeginInvoke runs the dialog after the click handler returns. Only if MostrarFichaRs
            // returns true and the form is still open does it switch to the RS tab, select the
            // species by slug and start inserting it.
            BeginInvoke(new Action(() => { if (!IsDisposed && MostrarFichaRs(ficha, escolhida.Provisorio)) { Aba(4); SelecionarRs(ficha.Slug); InserirRs(); } }));
        };

        // Runs on every selection change, including deselection, when Previa receives null.
        _lvServ.SelectedIndexChanged += async (s, e) => await Previa(Sel(_lvServ) as EspecieServidor);
    }
}
