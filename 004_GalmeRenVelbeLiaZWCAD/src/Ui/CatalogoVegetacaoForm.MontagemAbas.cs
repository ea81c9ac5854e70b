/*
 * Lays out and wires up three tabs of the vegetation catalog form: species already on this PC, the
 * user's own submissions with an administrator approval panel, and a panel for submitting a photo
 * or 3D model. Each builder places controls relative to its panel's width and height. It then
 * attaches handlers that call the server client `_cli` or other form methods. The tabs share state
 * through fields such as `_modoEnv`, `_arquivo`, `_envioId` and `_orgConfirmada`, so an action in
 * one tab can change what another tab acts on. Origin suggestion (`SugerirOrigem`,
 * `ConfirmarOrigem`, `TextoOrigem`) and submission mode (`ModoEnvio`, `Arquivo`) keep the submit
 * panel's fields consistent with the chosen species and file type.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Catálogo de vegetação do VelbeLia na identidade visual do GalmeRen (Metálico
    /// escuro, Plus Jakarta Sans): local, buscar no servidor, fila de aprovação, enviar foto e o
    /// envio de uma espécie sem trabalho de CAD: escolhe a foto, o app tira o fundo, vira modelo 3D
    /// e entra na fila (a foto sozinha só gera cartão de referência, que nunca entra no catálogo).
    /// O administrador vê a fila, do recorte e dos envios, e aprova, recusa ou refaz. Um envio pode
    /// ser "usado" sem passar pela aprovação (fica local, com a marca de ainda não conferido, e
    /// entra no catálogo só depois de aprovado). Quem não é administrador não vê esses botões;
    /// o servidor confere de qualquer jeito.
    /// </summary>
    public partial class CatalogoVegetacaoForm : FormularioMetalico
    {
        /// <summary>
        /// Builds the local tab. The list sits at the top and stretches with the panel. The field
        /// rows and buttons are anchored to the bottom, so they keep their distance from the bottom
        /// edge when the panel is resized.
        /// </summary>
        private void MontarLocal()
        {
            // All positions come from the panel size read once here. For example, with h = 600 the
            // list spans y 44 to 388, the first field row starts at 400, the second at 450, the
            // buttons at 496 and the status text at 544.
            var p = _pLocal; int w = W(p), h = H(p);
            Ponha(p, _fFav, 8, 8, 160, 28);
            _fFav.Click += (s, e) => CarregarLocal();
            // A height of h - 256 makes the list end at h - 212, leaving a 12 px gap above the
            // first field row at h - 200.
            Ponha(p, _lvLocal, 8, 44, w - 16, h - 256, Tudo);
            int y = h - 200;
            Rot(p, "Altura (m)", 8, y + 12, false, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _alt, 100, y, 100, 42, AnchorStyles.Bottom | AnchorStyles.Left);
            Rot(p, "Largura da copa (m)", 214, y + 12, false, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _larg, 370, y, 100, 42, AnchorStyles.Bottom | AnchorStyles.Left);
            Rot(p, "em branco: o porte da espécie", 482, y + 14, true, AnchorStyles.Bottom | AnchorStyles.Left);
            Rot(p, "Qualidade", 744, y + 12, false, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _qual, 830, y + 8, 150, 28, AnchorStyles.Bottom | AnchorStyles.Left);
            _qual.SelectedIndexChanged += (s, e) => TrocouQualidade(_qual);
            y += 50;
            Rot(p, "Como inserir", 8, y + 6, false, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _modo, 120, y + 2, 360, 28, AnchorStyles.Bottom | AnchorStyles.Left);
            Rot(p, "Espaçamento (m)", 496, y + 6, false, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _esp, 630, y - 6, 90, 42, AnchorStyles.Bottom | AnchorStyles.Left);
            // The default spacing is 5 m until the user types another value.
            _esp.Caixa.Text = "5";
            Ponha(p, _giro, 740, y + 4, 200, 28, AnchorStyles.Bottom | AnchorStyles.Left);
            y += 46;
            var ins = Bot(p, new BotaoMetalico { Text = "Inserir no desenho" }, 8, y, 200, false, AnchorStyles.Bottom | AnchorStyles.Left);
            var fav = Bot(p, new BotaoMetalico { Text = "Favorita ★" }, 216, y, 150, true, AnchorStyles.Bottom | AnchorStyles.Left);
            var ato = Bot(p, new BotaoMetalico { Text = "Atualizar do servidor" }, 374, y, 220, true, AnchorStyles.Bottom | AnchorStyles.Left);
            var rem = Bot(p, new BotaoMetalico { Text = "Remover do PC" }, 602, y, 170, true, AnchorStyles.Bottom | AnchorStyles.Left);
            var aba = Bot(p, new BotaoMetalico { Text = "Abrir a pasta" }, 780, y, 150, true, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _stLocal, 8, h - 56, w - 16, 52, AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            // Selecting a species fills height and crown width from its stored size. A species
            // with no crown value leaves the width blank, which the label beside it describes as
            // falling back to the species' size.
            _lvLocal.SelectedIndexChanged += (s, e) =>
            {
                // Nothing happens if the selected row does not hold an EspecieVeg, so earlier
                // values stay in the fields.
                var e2 = Sel(_lvLocal) as EspecieVeg; if (e2 == null) return;
                _alt.Caixa.Text = Num(e2.PorteM);
                _larg.Caixa.Text = e2.CopaM.HasValue ? Num(e2.CopaM.Value) : "";
                PreviaLocal();
            };
            ins.Click += (s, e) => Inserir();
            fav.Click += (s, e) => Favorita();
            // The handler is async, so the form stays responsive while AtualizarLocal runs.
            ato.Click += async (s, e) => await AtualizarLocal();
            rem.Click += (s, e) => RemoverDoPc();
            // The folder is created first so Explorer always has an existing path to open. Any
            // failure in either step is swallowed with no message.
            aba.Click += (s, e) => { try { Directory.CreateDirectory(_pasta); Process.Start("explorer.exe", _pasta); } catch { } };
        }

        // ---------------- Meus envios e administração ----------------

        private void MontarMeus()
        {
            // Builds the submissions tab. The upper part holds the user's own submissions and
            // their buttons. The lower part holds the pending list and its approve, reject and
            // edit buttons, which start hidden.
            var p = _pMeus; int w = W(p), h = H(p);
            Rot(p, "Tudo o que você enviou ao servidor (fotos e modelos 3D), com a situação de cada um.", 8, 6, true, AnchorStyles.Top | AnchorStyles.Left);
            // The own-list takes half of h - 200. With h = 600 it is 200 px tall, its buttons sit
            // at y 238, the pending label at 290, and the pending list is h - y - 140 = 170 px
            // tall, ending just above the admin buttons at 494.
            Ponha(p, _lvMeus, 8, 30, w - 16, (h - 200) / 2, AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            int y = 30 + (h - 200) / 2 + 8;
            var meuAtu = Bot(p, new BotaoMetalico { Text = "Atualizar" }, 8, y, 130, true, AnchorStyles.Top | AnchorStyles.Left);
            var meuEdit = Bot(p, new BotaoMetalico { Text = "Editar ficha" }, 146, y, 150, false, AnchorStyles.Top | AnchorStyles.Left);
            var meuRef = Bot(p, new BotaoMetalico { Text = "Refazer" }, 304, y, 120, false, AnchorStyles.Top | AnchorStyles.Left);
            var meuEnv = Bot(p, new BotaoMetalico { Text = "Enviar para aprovação" }, 432, y, 230, false, AnchorStyles.Top | AnchorStyles.Left);
            var meuUsar = Bot(p, new BotaoMetalico { Text = "Usar" }, 670, y, 100, false, AnchorStyles.Top | AnchorStyles.Left);
            var meuDel = Bot(p, new BotaoMetalico { Text = "Apagar do servidor" }, 778, y, 200, true, AnchorStyles.Top | AnchorStyles.Left);
            y += 52;
            _rotPend.Text = "Pendentes de aprovação (administrador)"; _rotPend.ForeColor = Estilo.Texto;
            Ponha(p, _rotPend, 8, y, 500, 22, AnchorStyles.Top | AnchorStyles.Left);
            Ponha(p, _lvPend, 8, y + 24, w - 16, h - y - 140, Tudo);
            var apr = Bot(p, new BotaoMetalico { Text = "Aprovar" }, 8, h - 106, 140, false, AnchorStyles.Bottom | AnchorStyles.Left);
            var rec = Bot(p, new BotaoMetalico { Text = "Recusar" }, 156, h - 106, 140, true, AnchorStyles.Bottom | AnchorStyles.Left);
            var fic = Bot(p, new BotaoMetalico { Text = "Editar ficha" }, 304, h - 106, 150, true, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _stMeus, 8, h - 56, w - 16, 52, AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            // O administrador vê o painel de aprovação; o resto não.
            foreach (var c in new Control[] { _rotPend, _lvPend, apr, rec, fic }) c.Visible = false;

            meuAtu.Click += async (s, e) => await CarregarMeus();
            // Works only when a row is selected; the row's "id" field identifies the submission to
            // edit.
            meuEdit.Click += async (s, e) => { var i = SelJ(_lvMeus); if (i != null) await EditarFicha((string)i["id"]); };
            // The selection is passed as is, even when nothing is selected.
            meuRef.Click += async (s, e) => await Refazer(SelJ(_lvMeus));
            meuEnv.Click += async (s, e) =>
            {
                var i = SelJ(_lvMeus); if (i == null) return;
                // The server call is passed as a delegate together with the message text, so
                // AcaoMeus controls when the call runs.
                await AcaoMeus(() => _cli.DestinoAsync((string)i["id"], "enviar"),
                    "Enviada para aprovação: o administrador aprova no portal ou aqui.");
            };
            // UsarAgora takes no argument and reads `_envioId`. Setting the field first points it
            // at the selected row, replacing any submission the submit tab was holding.
            meuUsar.Click += async (s, e) => { var i = SelJ(_lvMeus); if (i == null) return; _envioId = (string)i["id"]; await UsarAgora(); };
            meuDel.Click += async (s, e) =>
            {
                var i = SelJ(_lvMeus); if (i == null) return;
                // The third argument is true only when the submission's destination is "aprovada"
                // or "retirada".
                await ApagarEnvio((string)i["id"], (string)i["nome_comum"], (string)i["destino"] == "aprovada" || (string)i["destino"] == "retirada");
            };
            apr.Click += async (s, e) =>
            {
                var i = SelJ(_lvPend); if (i == null) return;
                // Approval sends no reason, hence the null third argument.
                await AcaoMeus(() => _cli.AdminAsync((string)i["id"], "aprovar", null), (string)i["nome_comum"] + " aprovada: entra no catálogo dos 4 portais.");
            };
            rec.Click += async (s, e) =>
            {
                var i = SelJ(_lvPend); if (i == null) return;
                // A null answer stops here without any server call; "Recorte ruim" is only the
                // prefilled text.
                var mot = Pergunta("Motivo da recusa (aparece para quem enviou):", "Recorte ruim");
                if (mot == null) return;
                await AcaoMeus(() => _cli.AdminAsync((string)i["id"], "recusar", mot), (string)i["nome_comum"] + " recusada.");
            };
            fic.Click += async (s, e) => { var i = SelJ(_lvPend); if (i != null) await EditarFicha((string)i["id"]); };
        }

        // ---------------- Enviar ----------------

        private void MontarEnviar()
        {
            // Builds the submit tab. Mode buttons sit on top, the species form on the left, two
            // previews on the right and the action buttons at the bottom.
            var p = _pEnv;
            Bot(p, _mFoto, 8, 0, 150, false);
            Bot(p, _mArq, 166, 0, 180, true);
            Bot(p, _mDes, 354, 0, 160, true);
            _mFoto.Click += (s, e) => ModoEnvio("foto");
            _mArq.Click += (s, e) => ModoEnvio("arquivo");
            _mDes.Click += (s, e) => ModoEnvio("desenho");
            Ponha(p, _dicaEnv, 8, 48, 650, 40, AnchorStyles.Top | AnchorStyles.Left);

            Rot(p, "Espécie local (opcional)", 8, 96);
            Ponha(p, _local, 220, 92, 430, 28, AnchorStyles.Top | AnchorStyles.Left);
            Rot(p, "Nome comum *", 8, 140);
            Ponha(p, _nc, 220, 128, 430, 42, AnchorStyles.Top | AnchorStyles.Left);
            Rot(p, "Nome científico *", 8, 188);
            Ponha(p, _ns, 220, 176, 430, 42, AnchorStyles.Top | AnchorStyles.Left);
            Rot(p, "Origem *", 8, 230);
            Ponha(p, _orgN, 220, 226, 110, 28, AnchorStyles.Top | AnchorStyles.Left);
            Ponha(p, _orgE, 340, 226, 120, 28, AnchorStyles.Top | AnchorStyles.Left);
            Ponha(p, _orgSug, 220, 254, 440, 20, AnchorStyles.Top | AnchorStyles.Left);
            _orgN.Click += (s, e) => ConfirmarOrigem(_orgN);
            _orgE.Click += (s, e) => ConfirmarOrigem(_orgE);
            Rot(p, "Altura (opcional, m)", 8, 288);
            Ponha(p, _ealt, 220, 276, 140, 42, AnchorStyles.Top | AnchorStyles.Left);
            _rotCop.Text = "Copa (opcional, m)"; _rotCop.ForeColor = Estilo.Texto;
            Ponha(p, _rotCop, 380, 288, 140, 22, AnchorStyles.Top | AnchorStyles.Left);
            Ponha(p, _ecop, 530, 276, 120, 42, AnchorStyles.Top | AnchorStyles.Left);

            Ponha(p, _escolher, 8, 326, 200, 42, AnchorStyles.Top | AnchorStyles.Left); _escolher.UsarPrata();
            Ponha(p, _foto, 220, 330, 700, 40, AnchorStyles.Top | AnchorStyles.Left);
            _foto.Text = "nenhum arquivo escolhido";

            Ponha(p, _dir, 8, 376, 400, 28, AnchorStyles.Top | AnchorStyles.Left);
            Ponha(p, _terc, 420, 376, 260, 28, AnchorStyles.Top | AnchorStyles.Left);
            _rotLic.Text = "Autor/licença do modelo *"; _rotLic.ForeColor = Estilo.Texto;
            Ponha(p, _rotLic, 8, 420, 210, 22, AnchorStyles.Top | AnchorStyles.Left);
            Ponha(p, _lic, 220, 408, 430, 42, AnchorStyles.Top | AnchorStyles.Left);

            Bot(p, _bEnviar, 8, 458, 220, false, AnchorStyles.Top | AnchorStyles.Left);
            Ponha(p, _stEnv, 236, 460, 700, 44, AnchorStyles.Top | AnchorStyles.Left);
            _stEnv.ForeColor = Estilo.Texto;

            // The two previews are anchored to the right, so they follow the panel's right edge
            // while the form stays at the left.
            Ponha(p, _pv1, 670, 48, 150, 300, AnchorStyles.Top | AnchorStyles.Right);
            Ponha(p, _pv2, 830, 48, 150, 300, AnchorStyles.Top | AnchorStyles.Right);

            // `_bAprovar`/`_bUsar` and `_bRefazer`/`_bParaAprov` share the same positions, so
            // visibility decides which pair the user sees at a time.
            Bot(p, _bAprovar, 8, 512, 180, false, AnchorStyles.Top | AnchorStyles.Left);
            Bot(p, _bRefazer, 196, 512, 200, true, AnchorStyles.Top | AnchorStyles.Left);
            Bot(p, _bUsar, 8, 512, 180, false, AnchorStyles.Top | AnchorStyles.Left);
            Bot(p, _bParaAprov, 196, 512, 250, false, AnchorStyles.Top | AnchorStyles.Left);
            Bot(p, _bOutra, 454, 512, 170, true, AnchorStyles.Top | AnchorStyles.Left);

            // The author/license fields appear only while the third-party checkbox is checked.
            _terc.Click += (s, e) => _rotLic.Visible = _lic.Visible = _terc.Checked;
            // The mode is set before Mostrar, so button texts, hints and visibility match photo
            // mode from the start.
            ModoEnvio("foto");
            Mostrar();
            // BeginInvoke runs the body after the click event has finished, so closing the form or
            // opening a modal dialog happens outside the button's own handler.
            _escolher.Click += (s, e) => BeginInvoke(new Action(() =>
            {
                // In drawing mode the form closes with `PedeSelecao` set and `DialogResult.Retry`,
                // which lets the caller tell this exit apart from an ordinary close.
                if (_modoEnv == "desenho")
                {
                    // Recolhe o formulário e deixa a seleção no desenho para o comando.
                    PedeSelecao = true;
                    DialogResult = DialogResult.Retry;
                    Close();
                    return;
                }
                // The filter offers photo extensions in photo mode and 3D model extensions in any
                // other mode.
                string f = _modoEnv == "foto"
                    ? "Fotos (*.jpg;*.jpeg;*.png;*.heic;*.heif)|*.jpg;*.jpeg;*.png;*.heic;*.heif"
                    : "Modelos 3D (*.glb;*.gltf;*.obj;*.fbx;*.3ds;*.dae;*.ply;*.stl;*.zip)"
                        + "|*.glb;*.gltf;*.obj;*.fbx;*.3ds;*.dae;*.ply;*.stl;*.zip";
                using (var d = new OpenFileDialog { Title = _modoEnv == "foto" ? "Foto da planta" : "Modelo 3D da planta", Filter = f })
                    if (d.ShowDialog(this) == DialogResult.OK) Arquivo(d.FileName);
            }));
            // Choosing a local species copies its names and sizes into the form; a species without
            // a crown value leaves the crown field blank.
            _local.SelectedIndexChanged += (s, e) =>
            {
                object it = _local.SelectedItem;
                var e2 = it as EspecieVeg; if (e2 == null) return;
                _nc.Caixa.Text = e2.NomeComum; _ns.Caixa.Text = e2.NomeCientifico;
                _ealt.Caixa.Text = Num(e2.PorteM);
                _ecop.Caixa.Text = e2.CopaM.HasValue ? Num(e2.CopaM.Value) : "";
                // Outside photo mode only the fields change, and a chosen model file is kept.
                if (_modoEnv != "foto") return; // um 3D escolhido fica onde estava
                // Looks in `_pasta`\<species Id>\ for foto.jpg, foto.jpeg, foto.png and then
                // foto.heic, taking the first that exists. If both foto.jpg and foto.png exist,
                // foto.jpg wins.
                var f = new[] { "foto.jpg", "foto.jpeg", "foto.png", "foto.heic" }.Select(n => Path.Combine(_pasta, e2.Id, n)).FirstOrDefault(File.Exists);
                if (f != null) { _arquivo = f; _foto.Text = Path.GetFileName(f) + " (da espécie local)"; }
                else _foto.Text = "esta espécie não tem a foto na pasta: escolha a foto";
            };
            _bEnviar.Click += async (s, e) => await Enviar();
            _bAprovar.Click += async (s, e) => await Acao(() => _cli.RecorteAsync(_envioId, "aprovar"));
            _bRefazer.Click += async (s, e) => await Acao(() => _cli.RecorteAsync(_envioId, "refazer"));
            _bParaAprov.Click += async (s, e) => await Acao(() => _cli.DestinoAsync(_envioId, "enviar"));
            _bUsar.Click += async (s, e) => await UsarAgora();
            // Clears the current submission, file and status so a new one can start, then
            // refreshes visibility through Mostrar.
            _bOutra.Click += (s, e) =>
            {
                _envio = null; _envioId = null; _arquivo = null; _foto.Text = "nenhum arquivo escolhido";
                _stEnv.Text = ""; Mostrar();
            };
            // Family completion runs when focus leaves the scientific-name field, not on each
            // keystroke.
            _ns.Caixa.Leave += (s, e) => CompletarFamilia();
        }

        /// <summary>
        /// Makes the two origin boxes behave like a radio pair. It records that the user confirmed,
        /// which stops later suggestions from overwriting the choice.
        /// </summary>
        private void ConfirmarOrigem(CaixaMarcar qual)
        {
            _orgN.Checked = (qual == _orgN);
            _orgE.Checked = (qual == _orgE);
            _orgConfirmada = true;
            TextoOrigem();
        }

        /// <summary>
        /// Returns null when neither box is checked.
        /// </summary>
        private string OrigemMarcada() => _orgN.Checked ? "nativa"
            : _orgE.Checked ? "exotica" : null;

        // O Flora e Funga diz se o nome é de uma espécie nativa ou exótica; o que a pessoa marcou
        // fica, porque quem conhece o campo pode discordar.
        private void SugerirOrigem()
        {
            // Looks for a case-insensitive match of the trimmed scientific name. When `_flora` is
            // null or has no match there is no suggestion.
            var e = _flora?.FirstOrDefault(x => string.Equals(x.Cientifico, _ns.Caixa.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            // An origin of "N" means native. Any other non-empty value is treated as exotic, and
            // an empty value gives no suggestion.
            _sugestao = e == null || string.IsNullOrEmpty(e.Origem) ? null
                : e.Origem == "N" ? "nativa" : "exotica";
            _sugRs = e != null && e.NativaRs;
            // The boxes follow the suggestion only until the user confirms a choice.
            if (!_orgConfirmada) { _orgN.Checked = _sugestao == "nativa"; _orgE.Checked = _sugestao == "exotica"; }
            TextoOrigem();
        }

        private void TextoOrigem()
        {
            // For example, with a native suggestion, `_sugRs` true and Nativa confirmed, the text
            // reads "Sugerido pelo Flora e Funga: nativa (nativa do RS). Escolhida: Nativa.".
            var t = _sugestao == null ? (_ns.Caixa.Text.Trim().Length == 0 ? "" : "Nome fora da lista do Flora e Funga: escolha você.")
                : "Sugerido pelo Flora e Funga: " + (_sugestao == "nativa" ? "nativa" + (_sugRs ? " (nativa do RS)" : "") : "exótica (cultivada ou naturalizada)") + ".";
            if (_orgConfirmada && OrigemMarcada() != null)
                t += " Escolhida: " + (OrigemMarcada() == "nativa" ? "Nativa" : "Exótica") + ".";
            else if (OrigemMarcada() != null) t += " Confirme clicando na opção.";
            // Trim drops the leading space left when the first part is empty and only " Confirme
            // clicando na opção." was appended.
            _orgSug.Text = t.Trim();
            // The text stays dim until the user confirms an origin.
            _orgSug.ForeColor = _orgConfirmada ? Estilo.Texto : Estilo.TextoFraco;
        }

        /// <summary>
        /// Stores the chosen file and shows its size in MB (1,048,576 bytes each). A 5,242,880-byte
        /// file shows 5.0, with the decimal separator taken from the current culture.
        /// </summary>
        private void Arquivo(string f)
        {
            _arquivo = f;
            _foto.Text = Path.GetFileName(f) + " · " + (new FileInfo(f).Length / 1048576.0).ToString("0.0") + " MB";
            if (_modoEnv == "desenho")
            {
                try
                {
                    // Drawing exports come with a .json of the same name holding altura_m,
                    // triangulos, cores and origem. A missing file or key throws and is ignored,
                    // leaving the size text. The height box may already be set if the failure
                    // happens after it.
                    var l = JObject.Parse(File.ReadAllText(Path.ChangeExtension(f, ".json")));
                    _ealt.Caixa.Text = Num((double)l["altura_m"]);
                    _foto.Text = "do desenho: " + (int)l["triangulos"] + " triângulos, "
                        + (int)l["cores"] + " cor(es), " + Num((double)l["altura_m"]) + " m (" + (string)l["origem"] + ")";
                }
                catch { }
            }
        }

        /// <summary>
        /// Switches the submit mode: the chosen mode button turns blue, the others silver, and each
        /// is repainted. Hints, labels and field visibility then follow the mode.
        /// </summary>
        private void ModoEnvio(string m)
        {
            _modoEnv = m;
            foreach (var (b, v) in new[] { (_mFoto, "foto"), (_mArq, "arquivo"), (_mDes, "desenho") })
            { if (v == m) b.UsarAzul(); else b.UsarPrata(); b.Invalidate(); }
            bool f = m == "foto";
            _dicaEnv.Text = f
                ? "Foto da planta inteira, de lado, com o fundo o mais limpo possível (céu, muro liso). "
                  + "JPG, PNG ou HEIC, até 20 MB. O servidor tira o fundo e gera o modelo 3D (montado); nada é processado no seu PC."
                : (m == "arquivo"
                   ? "Modelo 3D pronto: GLB, glTF, OBJ (com o MTL e as texturas num .zip), FBX, 3DS, DAE, PLY ou STL (sem cor), até 100 MB. "
                     + "O servidor converte para GLB (eixo, unidade e base) e faz as versões leves."
                   : "Do desenho: escolha no CAD um bloco, uma malha ou um 3DSOLID. O plugin exporta para OBJ com as cores, em metros "
                     + "(INSUNITS), com a base no ponto de inserção, e envia como modelo 3D.");
            _escolher.Text = f ? "Escolher foto…" : (m == "arquivo" ? "Escolher arquivo…" : "Selecionar no desenho…");
            _dir.Text = f ? "A foto é minha ou de uso livre" : "O modelo é meu ou de uso livre";
            // The crown field exists only for photos.
            _rotCop.Visible = _ecop.Visible = f;
            _terc.Visible = !f; _rotLic.Visible = _lic.Visible = !f && _terc.Checked;
            _bEnviar.Text = f ? "Enviar foto" : "Enviar modelo 3D";
            // Veio do desenho (o comando selecionou e exportou): o arquivo e a altura já valem.
            if (m == "desenho" && !string.IsNullOrEmpty(ArquivoDoDesenho) && File.Exists(ArquivoDoDesenho))
                Arquivo(ArquivoDoDesenho);
            else if (_arquivo != null && f != !Ext3D(_arquivo))
            { _arquivo = null; _foto.Text = "nenhum arquivo escolhido"; }
        }

        /// <summary>
        /// Compares the lowercased extension, including its dot, with the client's list of 3D
        /// formats. A file with no extension gives an empty string.
        /// </summary>
        private static bool Ext3D(string f) => ArvoreFotoClient.Formatos3D
            .Contains(Path.GetExtension(f).ToLowerInvariant());

    }
}
