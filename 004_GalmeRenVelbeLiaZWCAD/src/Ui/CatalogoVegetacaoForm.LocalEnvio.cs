/*
 * Manages the form's local species library and the upload of new plants to the server.
 * CarregarLocal rebuilds the local list from LerLocal and is called again after each change:
 * favorite, removal, update from the server and "use now". Inserir stores the chosen species and
 * options in public properties and closes the form with OK. Enviar creates a server record,
 * uploads the photo or 3D model, and then starts the _sonda timer. That timer drives Sondar, which
 * reloads the job state into _envio until it needs user action, and Mostrar turns _envio into
 * button visibility, status text and previews.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Vegetacao;
using static GalmeRen.VelbeLia.ZWCAD.Comandos;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

public partial class CatalogoVegetacaoForm : FormularioMetalico
{

    /// <summary>
    /// Rebuilds both the list view and the _local collection. _local receives every species even
    /// when the Favoritas filter skips a row, so it always mirrors the whole catalog on disk.
    /// </summary>
    void CarregarLocal()
    {
        var lista = LerLocal();
        // The selected Id is read before Items.Clear so the same species can be reselected by Id
        // after the rebuild, for example right after toggling its favorite mark.
        var favAntes = (Sel(_lvLocal) as EspecieVeg)?.Id;
        _lvLocal.BeginUpdate(); _lvLocal.Items.Clear(); _local.Items.Clear();
        // Ordering descending on a bool puts favorites (true) first; a null Favorita compares as
        // false, so unmarked species sort with the non-favorites, then alphabetically by common
        // name.
        foreach (var e in lista.OrderByDescending(x => x.Favorita == true).ThenBy(x => x.NomeComum))
        {
            _local.Items.Add(e);
            if (_fFav.Checked && e.Favorita != true) continue; // filtro Favoritas
            // Thumbnail paths are stored with '/' separators. A null thumbnail resolves to the
            // folder itself, which File.Exists rejects, so that row simply gets no image.
            var foto = Path.Combine(_pasta, (e.Thumbnail ?? "").Replace('/', Path.DirectorySeparatorChar));
            var chave = "local:" + e.Id;
            // The key is per species Id, so once a thumbnail is cached in _imgs later reloads
            // reuse it instead of reading the file again. The 48×48 Bitmap is a copy, which lets
            // the using release the file; load errors leave the row without an image.
            if (!_imgs.Images.ContainsKey(chave) && File.Exists(foto))  // miniatura local: carrega uma só vez
                try { using var im = Image.FromFile(foto); _imgs.Images.Add(chave, new Bitmap(im, 48, 48)); } catch { }
            // The three Status values are checked first; only a species with none of them falls to
            // the Id test, where an "envio-" prefix marks an approved upload and anything else
            // counts as catalog.
            var situacao = e.Status == "provisorio" ? "modelo provisório" : e.Status == "pessoal" ? "só você" : e.Status == "pendente" ? "só você · esperando aprovação" : e.Id.StartsWith("envio-") ? "enviada · aprovada" : "catálogo";
            // Columns are star, common name, scientific name, origin, size and situation. Tag
            // holds the species so the other actions can read the selection back as EspecieVeg.
            var it = new ListViewItem(new[] { e.Favorita == true ? "★" : "", e.NomeComum, e.NomeCientifico, OrigemTexto(e.Origem), Num(e.PorteM) + " m", situacao }) { Tag = e, ImageKey = chave };
            _lvLocal.Items.Add(it);
            if (e.Id == favAntes) it.Selected = true;
        }
        _lvLocal.EndUpdate();
        // The count is of every species on disk, not of the rows left visible after the favorites
        // filter.
        _stLocal.Text = lista.Count == 0
            ? "Nada baixado ainda: use a aba Servidor."
            : lista.Count + " espécie(s) no PC. Escolha, ajuste a altura e a largura (ou deixe o porte da espécie), como inserir, e clique em Inserir no desenho.";
    }

    /// <summary>
    /// Toggles between true and null rather than false, rewrites the catalog file, and reloads the
    /// list; the reload keeps this species selected through the Id captured in CarregarLocal.
    /// </summary>
    void Favorita()
    {
        if (Sel(_lvLocal) is not EspecieVeg esp) { _stLocal.Text = "Escolha uma espécie na lista."; return; }
        var lista = LerLocal();
        var e = lista.First(x => x.Id == esp.Id);
        e.Favorita = e.Favorita == true ? null : true;
        VegBiblioteca.EscreverCatalogo(_pasta, lista);
        CarregarLocal();
        _stLocal.Text = esp.NomeComum + (e.Favorita == true ? " é favorita (fica no alto da lista)." : " não é mais favorita.");
    }

    /// <summary>
    /// Removal moves the species folder aside instead of deleting it, then rewrites the catalog
    /// without that Id. The catalog entry is dropped even when the folder is already gone. The
    /// server tab is repainted so its view of what is on the PC matches.
    /// </summary>
    void RemoverDoPc()
    {
        if (Sel(_lvLocal) is not EspecieVeg esp) { _stLocal.Text = "Escolha uma espécie na lista."; return; }
        if (Mensagem.Mostrar(this, "Tirar " + esp.NomeComum + " da biblioteca do PC?\n\nA pasta dela vai para \"_removidas\" (não é apagada) e as plantas já inseridas no desenho continuam.", "Remover do PC", Mensagem.Tipo.Pergunta, true) != DialogResult.Yes) return;
        try
        {
            var pasta = Path.Combine(_pasta, esp.Id);
            if (Directory.Exists(pasta))
            {
                // The second-resolution timestamp keeps repeated removals of the same Id in
                // separate folders; Directory.Move throws if the target already exists, and the
                // catch below reports it.
                var livre = Path.Combine(_pasta, "_removidas", esp.Id + "-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                Directory.CreateDirectory(Path.GetDirectoryName(livre)!);
                Directory.Move(pasta, livre);
            }
            VegBiblioteca.EscreverCatalogo(_pasta, LerLocal().Where(x => x.Id != esp.Id).ToList());
            CarregarLocal();
            PintarServidor();
            _stLocal.Text = esp.NomeComum + " saiu da biblioteca do PC (a cópia está em _removidas).";
        }
        catch (Exception ex) { _stLocal.Text = "Não removeu: " + ex.Message; }
    }

    void PreviaLocal()
    {
        if (Sel(_lvLocal) is not EspecieVeg esp) return;
        var glb = Path.Combine(_pasta, esp.Id, "modelo_cad.glb");
        var leve = Path.Combine(_pasta, esp.Id, "modelo_cad_leve.glb");
        // The light model is used only when Leve is set and that file exists; otherwise the full
        // model is used, and if that is missing too the preview shows the message instead of a
        // model.
        var usado = Leve && File.Exists(leve) ? leve : glb;
        try { _previa.Mostrar(File.Exists(usado) ? ConversorVegetacao.Ler(usado, 'Y') : null, "sem o modelo na pasta"); }
        catch { _previa.Mostrar(null, "a prévia não abriu"); }
    }

    /// <summary>
    /// Validates the input, copies the choices into the form's public properties and closes with
    /// OK. The mode is cast from the combo index, so the combo's item order must follow the
    /// ModoPlantio enum order.
    /// </summary>
    void Inserir()
    {
        if (Sel(_lvLocal) is not EspecieVeg esp) { _stLocal.Text = "Escolha uma espécie na lista."; return; }
        var dwg = Path.Combine(_pasta, esp.Arquivo.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(dwg)) { _stLocal.Text = "O bloco desta espécie não está na pasta: baixe de novo."; return; }
        Modo = (ModoPlantio)_modo.SelectedIndex;
        if (Modo != ModoPlantio.Pontos)
        {
            var esp2 = Ler(_esp);
            // Spacing is required only for modes other than Pontos, with a minimum of 0.2 m.
            if (esp2 == null || esp2 < 0.2) { _stLocal.Text = "Escreva o espaçamento entre as plantas (em metros, a partir de 0,2)."; return; }
            Espacamento = esp2.Value;
        }
        Escolhida = esp;
        DwgEscolhido = DwgDaQualidade(dwg);
        // An empty height box falls back to the species size; an empty width box falls back to its
        // crown width, or to 0 when that is unknown too.
        AlturaEscolhida = Ler(_alt) ?? esp.PorteM;        // vazio: o porte da espécie
        LarguraEscolhida = Ler(_larg) ?? esp.CopaM ?? 0;  // vazio: a largura da espécie
        GiroAleatorio = _giro.Checked;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Loads the server list first if it is still empty. Local species that are missing on the
    /// server are skipped. Every other species is downloaded again unless its local GLB exists, has
    /// exactly the server's byte size and carries the same Status. When the size is unknown (null),
    /// the download always happens.
    /// </summary>
    async Task AtualizarLocal()
    {
        if (_servidor.Count == 0) await CarregarServidor();
        var n = 0; string? erro = null;
        foreach (var e in LerLocal())
        {
            var s = _servidor.FirstOrDefault(x => x.Id == e.Id);
            if (s == null) continue;
            var glb = Path.Combine(_pasta, e.Id, "modelo_cad.glb");
            // BytesCad from the catalog avoids a request; only when it is null is the size asked
            // for by URL. For example, a local 5 MB file against a 6 MB server file triggers a
            // download.
            var tam = s.BytesCad ?? await _cli.TamanhoAsync(s.UrlGlbCad);
            if (File.Exists(glb) && tam != null && new FileInfo(glb).Length == tam.Value && e.Status == s.Status) continue;
            // A failure on one species shows its message and the loop goes on. The summary at the
            // end keeps the last failure message.
            try { await BaixarEspecie(_cli, _pasta, _portal, s); n++; }
            catch (Exception ex) { erro = e.NomeComum + ": " + ex.Message; _stLocal.Text = erro; }
        }
        CarregarLocal();
        // n counts only successful downloads, so the summary can report both updated species and
        // the last failure.
        _stLocal.Text = erro != null ? n + " espécie(s) atualizada(s); não atualizou " + erro
            : n == 0 ? "Tudo em dia com o servidor." : n + " espécie(s) atualizada(s) do servidor.";
    }

    // ----------------------------------------------------- Meus envios

    static string Situacao(Newtonsoft.Json.Linq.JObject j)
    {
        // Turns a job's estado and destino into the text shown under "Meus envios". Only the
        // "pronto" state looks at destino. Unknown states show as processing, with the step name
        // from Passos in lower case, or the raw state when Passos has no entry for it.
        var estado = (string)j["estado"]; var destino = (string)j["destino"];
        if (estado == "erro") return "não deu certo: " + (string)j["erro"];
        if (estado == "recorte_pronto") return "recorte pronto: aprove (aba Enviar)";
        if (estado == "pronto") return destino == "pessoal" ? "pronta · só você"
            : destino == "pendente" ? "pendente de aprovação"
            : destino == "aprovada" ? "aprovada (catálogo dos 4 portais)"
            : destino == "recusada" ? "recusada" + (((string?)j["motivo_recusa"]) is { Length: > 0 } m ? ": " + m : "")
            : destino == "retirada" ? "retirada (faltam portais)" : "pronta";
        return "processando (" + (Passos.TryGetValue(estado ?? "", out var p) ? p.ToLowerInvariant() : estado) + ")";
    }

    async Task Refazer(Newtonsoft.Json.Linq.JObject j)
    {
        if (j == null) return;
        // 3D-model jobs have no cut-out to redo, so the user only gets directions; every other job
        // asks the server to redo the cut-out.
        if ((string)j["tipo"] == "modelo3d") { _stMeus.Text = "Modelo 3D: para refazer, envie o arquivo de novo (aba Enviar ao servidor) ou mude a altura em Editar ficha (converte de novo)."; return; }
        await AcaoMeus(() => _cli.RecorteAsync((string)j["id"]!, "refazer"), "Refazendo com o outro modelo de recorte: acompanhe aqui (Atualizar).");
    }

    async Task AcaoMeus(Func<Task<Newtonsoft.Json.Linq.JObject>> f, string ok)
    {
        // The list is reloaded only after the action succeeds. A failure in the action or in
        // CarregarMeus shows the exception message instead of the success text.
        try { await f(); _stMeus.Text = ok; await CarregarMeus(); }
        catch (Exception ex) { _stMeus.Text = ex.Message; }
    }

    // a lista de botânica do Flora e Funga, para os nomes do formulário (carrega uma vez)
    async Task CarregarFlora()
    {
        // _flora stays null after a failed load, so the next call tries again; after a success it
        // loads only once.
        if (_flora != null) return;
        try
        {
            // The flora file path sits in the parent folder of _pasta.
            _flora = await _cli.FloraAsync(Path.Combine(Path.GetDirectoryName(_pasta)!, "flora-arvores-v2.json"));
            var cien = new AutoCompleteStringCollection(); cien.AddRange(_flora.Select(f => f.Cientifico).ToArray());
            // Popular names come from all species flattened together, with duplicates removed so
            // each suggestion appears once.
            var popu = new AutoCompleteStringCollection(); popu.AddRange(_flora.SelectMany(f => f.Populares).Distinct().ToArray());
            foreach (var (caixa, lista) in new[] { (_ns.Caixa, cien), (_nc.Caixa, popu) })
            { caixa.AutoCompleteCustomSource = lista; caixa.AutoCompleteMode = AutoCompleteMode.SuggestAppend; caixa.AutoCompleteSource = AutoCompleteSource.CustomSource; }
        }
        catch (Exception ex) { _stEnv.Text = "Sem a lista do Flora e Funga (" + ex.Message + "): escreva os nomes."; }
    }

    // nome científico → família e, se vazio, o primeiro nome popular (lista do Flora e Funga)
    void CompletarFamilia()
    {
        // Exact, case-insensitive match on the trimmed scientific name. With no match, _familia
        // becomes null and the common-name box is left alone.
        var f = _flora?.FirstOrDefault(x => string.Equals(x.Cientifico, _ns.Caixa.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        _familia = f?.Familia;
        if (f != null && string.IsNullOrWhiteSpace(_nc.Caixa.Text) && f.Populares.Length > 0)
            _nc.Caixa.Text = char.ToUpper(f.Populares[0][0]) + f.Populares[0][1..];
        SugerirOrigem();
    }

    async Task Enviar()
    {
        var nome = _nc.Caixa.Text.Trim(); var sci = _ns.Caixa.Text.Trim();
        var foto = _modoEnv == "foto";
        if (nome.Length < 2) { _stEnv.Text = "Escreva o nome comum."; return; }
        // At least two words are required, for example "Handroanthus albus"; extra spaces between
        // words are ignored.
        if (sci.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2) { _stEnv.Text = "Escreva o nome científico (gênero e espécie)."; return; }
        CompletarFamilia(); // preenche a família sem o usuário escrever
        if (OrigemMarcada() == null) { _stEnv.Text = "Escolha a origem da planta: Nativa ou Exótica."; return; }
        if (!_orgConfirmada) { _stEnv.Text = "Confirme a origem: clique em Nativa ou em Exótica (a marcada é só a sugestão do Flora e Funga)."; return; }
        if (string.IsNullOrEmpty(_arquivo) || !File.Exists(_arquivo)) { _stEnv.Text = foto ? "Escolha a foto." : _modoEnv == "arquivo" ? "Escolha o arquivo do modelo 3D." : "Selecione a planta no desenho."; return; }
        // The limit is in MB, multiplied by 1024 twice, so a photo may be up to 20,971,520 bytes.
        var limite = foto ? 20L : 100L; // foto 20 MB; modelo 100 MB
        if (new FileInfo(_arquivo).Length > limite * 1024 * 1024) { _stEnv.Text = foto ? "A foto passa de 20 MB. Envie uma menor." : "O arquivo passa de 100 MB. Simplifique o modelo ou diminua as texturas."; return; }
        if (!foto && !Ext3D(_arquivo)) { _stEnv.Text = "Formato não aceito: GLB, glTF, OBJ (com MTL e texturas num .zip), FBX, 3DS, DAE, PLY ou STL, ou um .zip."; return; }
        if (!_dir.Checked) { _stEnv.Text = foto ? "Marque \"a foto é minha ou de uso livre\"." : "Marque \"o modelo é meu ou de uso livre\"."; return; }
        if (!foto && _terc.Checked && _lic.Caixa.Text.Trim().Length < 3) { _stEnv.Text = "Modelo de terceiros: escreva o autor e a licença (ex.: Fulano, CC BY 4.0)."; return; }
        // The button stays disabled during the upload. It is enabled again here on failure, or by
        // Mostrar on success.
        _bEnviar.Enabled = false; _stEnv.Text = "Enviando…";
        try
        {
            Newtonsoft.Json.Linq.JObject envio, r;
            // Both branches are two-step: first create the server record, which yields the id,
            // then upload the file to that id.
            if (foto)
            {
                envio = await _cli.CriarAsync(nome, sci, _familia, Ler(_ealt), Ler(_ecop), OrigemMarcada());
                _envioId = (string)envio["id"]!;
                _stEnv.Text = "Porte usado: " + Num((double)envio["altura_usada"]!) + " m × " + Num((double)envio["copa_usada"]!) + " m (" + (string)envio["porte_origem"]! + "). Enviando a foto…";
                r = await _cli.EnviarFotoAsync(_envioId, _arquivo);
                _envio = r;
            }
            else
            {
                var novo = await _cli.CriarModelo3dAsync(nome, sci, _familia, Ler(_ealt), OrigemMarcada(), _terc.Checked, _lic.Caixa.Text.Trim());
                _envioId = (string)novo["id"]!;
                // Dividing by 1,048,576 gives MB. For example, 15,728,640 bytes shows as 15.0, or
                // 15,0 depending on the current culture.
                _stEnv.Text = "Enviando o arquivo (" + (new FileInfo(_arquivo).Length / 1048576.0).ToString("0.0") + " MB)…";
                r = await _cli.EnviarModelo3dAsync(_envioId, _arquivo);
                _envio = r;
            }
            Mostrar();
            _sonda.Start();
        }
        catch (Exception ex) { _stEnv.Text = "Não enviou: " + ex.Message; _bEnviar.Enabled = true; }
    }

    /// <summary>
    /// Runs on each _sonda tick. A failed request is only logged, so the timer keeps polling.
    /// Polling stops at recorte_pronto, pronto or erro, the states that wait for the user or end
    /// the job.
    /// </summary>
    async Task Sondar()
    {
        if (_envioId == null) { _sonda.Stop(); return; }
        try { _envio = await _cli.EstadoAsync(_envioId); }
        catch (Exception ex) { Diag.M("GMPLANTAS sondar: " + ex.Message); return; }
        var estado = (string)_envio["estado"]!;
        Diag.M("GMPLANTAS sondar: " + _envioId + " " + estado);
        if (estado is "recorte_pronto" or "pronto" or "erro") _sonda.Stop();
        Mostrar();
    }

    async Task Acao(Func<Task<Newtonsoft.Json.Linq.JObject>> f)
    {
        // Polling restarts only when the returned state begins with "fila".
        try { _envio = await f(); Mostrar(); if (((string)_envio["estado"] ?? "").StartsWith("fila")) _sonda.Start(); }
        catch (Exception ex) { _stEnv.Text = ex.Message; }
    }

    /// <summary>
    /// Sets the job's destination to "usar", then looks up "envio-" plus the job id in the full
    /// server catalog and downloads it. It then refreshes both lists, selects and scrolls to the
    /// new row, and switches to tab 1 so Inserir can be clicked at once.
    /// </summary>
    async Task UsarAgora()
    {
        try
        {
            _envio = await _cli.DestinoAsync(_envioId!, "usar");
            _stEnv.Text = _stMeus.Text = "Baixando a planta para a biblioteca local…";
            var lista = await _cli.CatalogoAsync(null);
            var esp = lista.FirstOrDefault(x => x.Id == "envio-" + _envioId) ?? throw new InvalidOperationException("a planta não apareceu no catálogo do servidor");
            await BaixarEspecie(_cli, _pasta, _portal, esp);
            _servidor = lista; PintarServidor(); CarregarLocal();
            _lvLocal.SelectedItems.Clear();
            var novo = _lvLocal.Items.Cast<ListViewItem>().FirstOrDefault(x => (x.Tag as EspecieVeg)?.Id == esp.Id);
            if (novo != null) { novo.Selected = true; novo.EnsureVisible(); }
            Aba(1);
            _stLocal.Text = esp.NomeComum + " está na biblioteca local (só você a vê até o administrador aprovar). Clique em Inserir no desenho.";
            Mostrar();
        }
        catch (Exception ex) { _stEnv.Text = _stMeus.Text = "Não deu: " + ex.Message; }
    }

    void Mostrar()
    {
        // With no _envio, every state is null, so only the send button stays visible and the
        // previews are hidden.
        var estado = (string?)_envio?["estado"]; var destino = (string?)_envio?["destino"];
        var env = _envio != null; var m3 = (string)_envio?["tipo"]! == "modelo3d";
        _bEnviar.Visible = !env || estado == "erro"; _bEnviar.Enabled = true;
        _bAprovar.Visible = estado == "recorte_pronto";
        _bRefazer.Visible = !m3 && (estado == "recorte_pronto" || estado == "erro"); // 3D: não dá para refazer o recorte
        _bUsar.Visible = estado == "pronto" && destino != "recusada";
        // Offered only while the job is ready and not already pending, approved or refused.
        _bParaAprov.Visible = estado == "pronto" && destino is not ("pendente" or "aprovada" or "recusada"); // o admin é quem fecha a recusa
        _bOutra.Visible = estado is "pronto" or "erro";
        if (!env) { _pv1.Visible = _pv2.Visible = false; return; } // envio novo: sem imagens de outro
        // Warnings are read from recortar.avisos first, then from the top-level avisos, and
        // otherwise an empty array is used so the join below needs no null check.
        var avisos = (_envio["recortar"] as Newtonsoft.Json.Linq.JObject)?["avisos"] as Newtonsoft.Json.Linq.JArray ?? _envio["avisos"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
        var conv = _envio["conversao"] as Newtonsoft.Json.Linq.JObject;
        // The status line joins the step name, queue position, size (hidden for 3D until ready),
        // conversion details, error, warnings and destination. A missing size shows as 0.
        _stEnv.Text = (Passos.TryGetValue(estado ?? "", out var t) ? t : estado)
            + ((int?)_envio["posicao"] is { } p ? " (posição na fila: " + p + ")" : "")
            + (m3 && estado != "pronto" ? "" : " · porte " + Num(((double?)_envio["altura_usada"]).GetValueOrDefault()) + " × " + Num(((double?)_envio["copa_usada"]).GetValueOrDefault()) + " m")
            + (conv != null ? " · " + (string)conv["formato"]! + " → GLB, eixo " + (string)conv["eixo_para_cima"]! + ", " + (string)conv["unidade"]! : "")
            + (estado == "erro" ? " · " + (string?)_envio["erro"] : "")
            + (avisos.Count > 0 ? " · " + string.Join(" ", avisos.Select(x => (string)x!)) : "")
            + (destino == "pendente" ? " · enviada para aprovação" : destino == "pessoal" ? " · só para você" : destino == "aprovada" ? " · aprovada (catálogo de todos)" : "");
        var a = _envio["arquivos"] as Newtonsoft.Json.Linq.JObject;
        // A 3D job has a single thumbnail, shown in the second box.
        if (m3) { _pv1.Visible = false; Prevista(_pv2, (string?)a?["miniatura.png"]); return; }
        Prevista(_pv1, (string?)a?["previa-foto.jpg"]);
        // The second box shows the final cut-out once ready and the preview cut-out before that.
        Prevista(_pv2, estado == "pronto" ? (string?)a?["recorte.png"] : (string?)a?["previa-recorte.jpg"]);
    }

    async Task Prevista(PictureBox pb, string? url)
    {
        if (string.IsNullOrEmpty(url)) { pb.Visible = false; return; }
        // The last URL per box is remembered so each poll does not download the same image again.
        // It is recorded before downloading, so a failed URL is not retried until it changes.
        if (_pvUrl.TryGetValue(pb, out var u) && u == url) return;
        _pvUrl[pb] = url;
        try
        {
            var bytes = await _cli.BaixarAsync(url);
            using var ms = new MemoryStream(bytes);
            // Image.FromStream needs its stream kept open; copying into a new Bitmap lets the
            // MemoryStream be disposed at the end of the method.
            pb.Image = new Bitmap(Image.FromStream(ms)); // cópia: não depende do stream
            pb.Visible = true;
        }
        catch { pb.Visible = false; }
    }

    /// <summary>
    /// The private setter means only the form's own code assigns this value; other code can only
    /// read it.
    /// </summary>
    public FichaRs FichaEscolhida { get; private set; }

    public string ModeloSubstituto { get; private set; }

    public string ModeloSubstitutoNome { get; private set; }

    /// <summary>
    /// Exposes _rs read-only, under the name of its type.
    /// </summary>
    public CatalogoRs CatalogoRs => _rs;

    public string MunicipioInicial { get; set; }

    public string MunicipioOrigem { get; set; }
}
