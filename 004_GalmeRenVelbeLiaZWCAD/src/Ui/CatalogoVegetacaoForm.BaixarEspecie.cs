using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// "Catálogo de Vegetação": as bibliotecas que o portal serve, com cópia na pasta local.
    /// Aqui escolhe-se o que vai pro desenho: ao inserir, o que está no PC entra na hora; se não tem,
    /// baixa do portal e guarda na pasta local, pra usar depois até sem internet.
    /// </summary>
    public partial class CatalogoVegetacaoForm : FormularioMetalico
    {
        private static readonly Dictionary<string, string> Passos = new Dictionary<string, string> {
            ["aguardando_foto"] = "Enviando a foto…", ["fila_recorte"] = "Na fila para o recorte",
            ["recortando"] = "Recortando o fundo (IA no servidor)…", ["recorte_pronto"] = "Recorte pronto: confira e aprove (ou refaça)",
            ["fila_gerar"] = "Na fila para o modelo 3D", ["gerando"] = "Gerando o modelo 3D…",
            ["aguardando_arquivo"] = "Enviando o arquivo…", ["fila_converter"] = "Na fila para a conversão",
            ["convertendo"] = "Convertendo o modelo 3D (no servidor, sem internet)…", ["pronto"] = "Modelo 3D pronto",
            ["erro"] = "Não deu certo"
        };

        /// <summary>Uma ficha do catálogo (manifesto do portal) no formato que a árvore conhece.</summary>
        EspecieServidor EspecieDoModelo(JObject e, bool provisorio)
        {
            string id = (string)e["id"]!;
            // A species the server list already holds is returned unchanged, and the provisorio
            // flag passed in is not applied to it.
            var jaTem = _servidor.FirstOrDefault(x => x.Id == id); // a espécie já está na lista do servidor: reusa-se
            if (jaTem != null) return jaTem;
            var s = new EspecieServidor {
                Id = id, NomeComum = (string)e["nome_comum"]!, NomeCientifico = (string?)e["nome_cientifico"] ?? "",
                Familia = (string?)e["familia"], Porte = (double?)e["porte_m"] ?? 8.0,
                // A copa no portal é a FORMA: a copa para o Dimensionar é o "tipica" da forma.
                Copa = (double?)e["copa_modelo_m"]
                    ?? (double?)((e["copa_m"] as JObject)?["tipica"]) ?? 5.0,
                UrlGlbCad = UrlVeg((string)e["glb_cad"]!),
                UrlGlbCadLeve = string.IsNullOrEmpty((string?)e["glb_cad_leve"]) ? null : UrlVeg((string)e["glb_cad_leve"]!),
                Credito = (string?)e["credito"], Status = "aprovada", GlbKb = (string?)e["glb_kb"],
                Provisorio = provisorio, FichaRs = (string?)e["ficha_rs"], Origem = (string?)e["origem"],
                Categoria = (string?)e["categoria"] ?? "arvore",
                Categorias = ((e["categorias"] as JArray) ?? new JArray()).Select(x => (string)x!).Where(x => !string.IsNullOrEmpty(x)).ToArray()
            };
            return s;
        }

        /// <summary>Garante o modelo no PC e devolve o registro da biblioteca: o que já está na pasta entra na
        /// hora, sem ir ao servidor; só baixa a espécie nova, a qualidade Leve que falta ou o modelo que o portal
        /// publicou de novo (glb_kb diferente do da ficha em disco).</summary>
        private async Task<EspecieVeg> ModeloNoPc(EspecieServidor e)
        {
            var local = LerLocal().FirstOrDefault(x => x.Id == e.Id);
            string? dwg = local == null ? null : Path.Combine(_pasta, local.Arquivo.Replace('/', Path.DirectorySeparatorChar));
            // O glb_kb gravado na ficha em disco, pra saber se o portal trocou o modelo.
            string? kb = null;
            try { string f = Path.Combine(PastaDaEspecie(_pasta, e.Id), "ficha.json");
                  // An unreadable or malformed ficha.json leaves kb null, which then differs from
                  // any non-empty glb_kb and forces a new download.
                  if (File.Exists(f)) kb = (string?)JObject.Parse(File.ReadAllText(f))["glb_kb"]; } catch { }
            bool temNoPc = local != null && File.Exists(dwg);
            bool precisaLeve = Leve && !string.IsNullOrEmpty(e.UrlGlbCadLeve)
                && dwg != null && !File.Exists(DwgLeve(dwg));
            // An empty glb_kb in the portal entry skips the version check, so the local copy is
            // reused for as long as its file exists and no Leve block is missing.
            if (temNoPc && !precisaLeve && (string.IsNullOrEmpty(e.GlbKb) || kb == e.GlbKb))
                return local!;
            try {
                return await BaixarEspecie(_cli, _pasta, _portal, e);
            } catch when (temNoPc) {
                _stRs.Text = "Sem conexão: usando o modelo que já estava no PC.";
                return local!;
            }
        }

        /// <summary>Baixa o modelo 3D da espécie pra pasta local e monta o bloco (mais a qualidade Leve e a
        /// miniatura, quando o portal tem); grava a ficha da espécie e o catálogo da biblioteca.</summary>
        private static async Task<EspecieVeg> BaixarEspecie(ArvoreFotoClient cli, string pasta, string portal, EspecieServidor e)
        {
            string dir = PastaDaEspecie(pasta, e.Id);
            Directory.CreateDirectory(dir);
            string glb = Path.Combine(dir, "modelo_cad.glb");
            string dwg = Path.Combine(dir, "bloco.dwg");
            string thumb = Path.Combine(dir, "thumb.png");
            byte[] bytes = await cli.BaixarAsync(e.UrlGlbCad);
            // A model counts as republished only when its byte length changes; a same-size
            // replacement keeps the old glb and block. The Leve variant is redone whenever the
            // main model is.
            bool novo = !File.Exists(glb) || new FileInfo(glb).Length != bytes.Length;
            if (novo) File.WriteAllBytes(glb, bytes);
            if (novo || !File.Exists(dwg))
                BlocoVegBuilder.Construir(ConversorVegetacao.Ler(glb, 'Y'), e.Porte, dwg, thumb);
            if (!string.IsNullOrEmpty(e.UrlGlbCadLeve))
            {
                // Failing to get the Leve variant is only logged; the main block has already been
                // built and the species still goes into the library.
                try
                {
                    string glbLeve = Path.Combine(dir, "modelo_cad_leve.glb");
                    string dwgLeve = DwgLeve(dwg);
                    byte[] leve = await cli.BaixarAsync(e.UrlGlbCadLeve);
                    bool novoLeve = novo || !File.Exists(glbLeve) || new FileInfo(glbLeve).Length != leve.Length;
                    if (novoLeve) File.WriteAllBytes(glbLeve, leve);
                    if (novoLeve || !File.Exists(dwgLeve))
                        BlocoVegBuilder.Construir(ConversorVegetacao.Ler(glbLeve, 'Y'), e.Porte, dwgLeve, null);
                }
                catch (Exception ex) { Diag.M("Gerenciador: sem a qualidade Leve de " + e.Id + ": " + ex.Message); }
            }
            if (!string.IsNullOrEmpty(e.UrlMiniatura))
            {
                try
                {
                    string mini = Path.Combine(dir, "miniatura.png");
                    File.WriteAllBytes(mini, await cli.BaixarAsync(e.UrlMiniatura));
                }
                catch { }
            }
            // The library is read again here, just before writing, so the favourite flag and the
            // other species on disk survive the rewrite of the catalogue.
            var bib = VegBiblioteca.Carregar(pasta, out _);
            var antes = bib?.Especies.FirstOrDefault(x => x.Id == e.Id);
            var veg = new EspecieVeg {
                Id = e.Id, NomeComum = e.NomeComum, NomeCientifico = e.NomeCientifico, Categoria = e.Categoria ?? "arvore",
                PorteM = e.Porte, CopaM = e.Copa, Arquivo = e.Id + "/bloco.dwg",
                Thumbnail = File.Exists(Path.Combine(dir, "miniatura.png")) ? e.Id + "/miniatura.png" : e.Id + "/thumb.png",
                Credito = e.Credito ?? "catálogo do portal", Servidor = portal, UrlGlbCad = e.Envio ? null : e.UrlGlbCad,
                Status = e.Provisorio ? "provisorio" : e.Status, Origem = e.Origem, Categorias = e.Categorias,
                Favorita = antes?.Favorita
            };
            // The ficha records glb_kb so ModeloNoPc can later tell whether the portal republished
            // the model.
            File.WriteAllText(Path.Combine(dir, "ficha.json"), JsonConvert.SerializeObject(
                new { especie = veg, bytes = bytes.Length, baixado = DateTime.Now, glb_kb = e.GlbKb }, Formatting.Indented));
            // The species is replaced rather than added, so downloading it twice never leaves
            // duplicate entries, and the list is kept sorted by common name.
            var lista = bib?.Especies.Where(x => x.Id != e.Id).ToList() ?? new List<EspecieVeg>();
            lista.Add(veg);
            VegBiblioteca.EscreverCatalogo(pasta, lista.OrderBy(x => x.NomeComum).ToList());
            return veg;
        }

        /// <summary>A subpasta da espécie dentro da pasta local; o id tem de apontar para dentro dela.</summary>
        private static string PastaDaEspecie(string pasta, string id)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(pasta) ? "." : pasta);
            // The trailing separator keeps a sibling folder whose name starts with the same text,
            // say "veg2" next to "veg", from passing the prefix test.
            string prefixo = Path.TrimEndingDirectorySeparator(baseDir) + Path.DirectorySeparatorChar;
            // Path.GetFullPath resolves "..", so an id such as "../x" lands outside the folder and
            // is refused before anything is created or written.
            if (string.IsNullOrEmpty(id)
                || !Path.GetFullPath(Path.Combine(baseDir, id)).StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Identificador de espécie inválido: " + id);
            return Path.Combine(pasta, id);
        }

        private async Task InserirRs()
        {
            var f = SelRs();
            if (f == null || _rs == null) { _stRs.Text = "Escolha uma espécie na lista."; return; }
            var m = _rs.ModeloPara(f, null);
            if (m.Especie == null) { _stRs.Text = f.NomeComum + ": o portal ainda não tem modelo 3D para ela (nem o provisório genérico). Clique em Atualizar."; return; }
            var modo = (Comandos.ModoPlantio)_rsModo.SelectedIndex;
            double esp = 5.0;
            if (modo != Comandos.ModoPlantio.Pontos)
            {
                // Spacing is read only for the row or area modes; single-tree planting keeps the 5
                // m default. Values below 0.2 m are refused.
                if (Ler(_rsEsp) is not double e2 || e2 < 0.2) { _stRs.Text = "Escreva o espaçamento entre as plantas (em metros, a partir de 0,2)."; return; }
                esp = e2;
            }
            // Só no clique, na inserção: garante o modelo no PC e o registro da biblioteca.
            EspecieVeg ch;
            try
            {
                _stRs.Text = "Preparando o modelo 3D (" + (string)m.Especie["nome_comum"]! + ")…";
                ch = await ModeloNoPc(EspecieDoModelo(m.Especie, m.Provisorio));
            }
            catch (Exception ex) { _stRs.Text = "Não baixou o modelo 3D: " + ex.Message; return; }
            // The form may have closed during the download; setting results on a disposed form
            // would fail.
            if (IsDisposed) return;
            string dwg = Path.Combine(_pasta, ch.Arquivo.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(dwg)) { _stRs.Text = "O bloco do modelo não está na pasta: clique em Atualizar e tente de novo."; return; }
            Modo = modo;
            Espacamento = esp;
            GiroAleatorio = _rsGiro.Checked;
            Escolhida = ch;
            DwgEscolhido = DwgDaQualidade(dwg); // o arquivo da qualidade marcada
            // Each field falls back in turn from the typed value to the regional record average to
            // the model size. Width may end up 0.
            AlturaEscolhida = Ler(_rsAlt) ?? f.AlturaMedia ?? ch.PorteM;
            LarguraEscolhida = Ler(_rsLarg) ?? f.CopaMedia ?? 0;
            FichaEscolhida = f;
            // When the portal lends another species' model, that species is recorded so the
            // drawing can say which model stands in.
            ModeloSubstituto = m.Substituto ? (string)m.Especie["id"] : null; // o modelo é o de outra espécie
            ModeloSubstitutoNome = m.Substituto ? (string)m.Especie["nome_comum"] : null;
            DialogResult = DialogResult.OK;
            Close();
        }

        void RsMunTecla(object? s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; MudarMunicipio(_rs?.MunicipioDe(_rsMun.Text)); } }

        void RsMunMudou(object? s, EventArgs e)
        {
            var mu = _rs?.MunicipioDe(_rsMun.Text);
            // Changing only when the municipality differs avoids a repaint on every keystroke that
            // still resolves to the same one.
            if (mu != null && mu != _rsMu) MudarMunicipio(mu);
        }

        /// <summary>Baixa o Catálogo do RS do portal (fichas, municípios e modelos publicados) e repinta a aba;
        /// sem conexão, segue com a cópia do PC. Com <paramref name="calado"/>, sem os avisos de progresso.</summary>
        private async Task AtualizarRs(bool fotos, bool calado = false)
        {
            // This guard drops a second refresh while one is running instead of queueing it; the
            // finally block always clears it.
            if (_rsBaixando) return;
            _rsBaixando = true;
            var ativo = new Progress<string>(t => { if (!IsDisposed && !calado) _stRs.Text = t; });
            try
            {
                if (!calado) _stRs.Text = "Baixando o Catálogo do RS do portal…";
                var rs = await GalmeRen.VelbeLia.Core.Vegetacao.CatalogoRs.BaixarAsync(_cli.BaixarSemCacheAsync, _portal, _pasta, fotos, ativo);
                if (IsDisposed) return;
                // The current selection is saved before _rs is replaced so it can be restored
                // after the list is repainted.
                string? slug = SelRs()?.Slug;
                _rs = rs;
                // The initial municipality is applied only once, on the first catalogue that knows
                // it, and never overrides the user's choice.
                if (_rsMu == null && !string.IsNullOrEmpty(MunicipioInicial)) _rsMu = _rs.MunicipioDe(MunicipioInicial);
                PreencherMunicipios();
                PintarRs();
                if (slug != null) SelecionarRs(slug);
                _stRs.Text = "Catálogo do RS atualizado do portal: " + _rs.Fichas.Count + " fichas, "
                   + _rs.Municipios.Count + " municípios, " + _rs.Modelos.Count + " modelos publicados e "
                   + _rs.Provisorios.Count + " provisórios. A cópia fica no PC e serve sem internet.";
                PintarServidor();
            }
            catch (Exception ex) { if (IsDisposed) return; Diag.M("Catálogo do RS: não baixou: " + ex.Message); _stRs.Text = _rs == null
                    ? "Não consegui baixar o Catálogo do RS (" + ex.Message + "). Conecte-se ao portal e clique em Atualizar."
                    : "Sem conexão com o portal (" + ex.Message + "): usando a cópia do PC de " + (_rs.Baixado?.ToString("dd/MM/yyyy HH:mm") ?? "antes") + "."; }
            finally { _rsBaixando = false; }
        }
    }
}
