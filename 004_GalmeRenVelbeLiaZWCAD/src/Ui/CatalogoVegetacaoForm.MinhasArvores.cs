/*
 * Fills the "Minhas árvores" area. It loads the user's own submissions into _lvMeus with
 * thumbnails and status. Unless the admin path was already ruled out, it also loads everyone's
 * pending requests into _lvPend and shows or hides the admin controls to match. EditarFicha reads
 * one record, opens FichaArvoreForm for editing and, after a save, reloads both the own list and
 * the server list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Catálogo de vegetação — usuários.
    /// "Minhas árvores": as próprias e o estado. O administrador vê também as pendentes
    /// de todos, na mesma área, acima das "Minhas".
    /// </summary>
    public partial class CatalogoVegetacaoForm : FormularioMetalico
    {
        /// <summary>
        /// "Editar ficha": lê a ficha no servidor e abre para ajuste; ao salvar, o 3D
        /// pode ser gerado de novo (as plantadas mantêm o tamanho).
        /// </summary>
        private async Task EditarFicha(string id)
        {
            _stMeus.Text = "Lendo a ficha…";
            JObject ficha;
            try { ficha = await _cli.EstadoAsync(id); }
            catch (Exception ex) { _stMeus.Text = "Não consegui ler a ficha: " + ex.Message; return; }
            await CarregarFlora();
            using (var f = new FichaArvoreForm(_cli, ficha, _flora))
            {
                // Cancelling the dialog clears the status and skips the reloads, so the lists are
                // refreshed only after a save.
                if (f.ShowDialog(this) != DialogResult.OK) { _stMeus.Text = ""; return; }
                // The extra sentence appears only when the returned estado starts with "fila"; a
                // missing Resultado or estado becomes an empty string and adds nothing.
                _stMeus.Text = "Ficha salva." + (((string)f.Resultado?["estado"] ?? "").StartsWith("fila")
                    ? " O modelo 3D está sendo gerado de novo (as plantadas mantêm o tamanho)." : "");
            }
            await CarregarMeus();
            await CarregarServidor();
        }

        private async Task CarregarMeus()
        {
            try
            {
                _meus = await _cli.MinhasAsync();
                // The form may have closed while awaiting the server, so the list is not touched
                // after disposal, here and after each thumbnail await.
                if (IsDisposed) return;
                _lvMeus.BeginUpdate(); _lvMeus.Items.Clear();
                // EndUpdate sits in finally so an early return or an exception inside the loop
                // doesn't leave the list frozen; it is skipped when the list is already disposed.
                try
                {
                foreach (JObject x in _meus)
                {
                    string id = (string)x["id"];
                    JObject arqs = x["arquivos"] as JObject;
                    string mini = (string)arqs?["miniatura.png"];
                    if (!string.IsNullOrEmpty(mini))
                    {
                        // Thumbnails are keyed "envio-" plus the id, the same key given to this
                        // item's ImageKey below and to the pending list items.
                        await Miniatura("envio-" + id, mini);
                        if (IsDisposed) return;
                    }
                    _lvMeus.Items.Add(new ListViewItem(new[] { (string)x["nome_comum"], (string)x["nome_cientifico"],
                        (string)x["tipo"] == "modelo3d" ? "modelo 3D" : "foto", Situacao(x) })
                    { Tag = x, ImageKey = "envio-" + id });
                }
                }
                finally { if (!_lvMeus.IsDisposed) _lvMeus.EndUpdate(); }
                _stMeus.Text = _meus.Count == 0 ? "Você ainda não enviou nada (aba Enviar ao servidor)." : "" + _meus.Count + " envio(s).";
            }
            catch (Exception ex) { _stMeus.Text = "Não consegui ler os seus envios: " + ex.Message; }

            // administrador vê as pendentes de TODOS: na própria aba, logo acima das "Minhas"
            if (!_naoAdmin)
            {
                // Any failure of the pending request, not only a refusal, clears _admin and sets
                // _naoAdmin, so the following calls skip this request while _naoAdmin stays true.
                try
                {
                    JArray todos = await _cli.PendentesAsync();
                    // Only entries whose destino is exactly "pendente" are kept, and only a
                    // successful call marks the user as administrator.
                    _pend = new JArray(todos.Where(x => (string)x["destino"] == "pendente"));   // só as pedidas
                    _admin = true;
                    _lvPend.BeginUpdate(); _lvPend.Items.Clear();
                    foreach (JObject x in _pend)
                        _lvPend.Items.Add(new ListViewItem(new[] { (string)x["nome_comum"], (string)x["nome_cientifico"],
                            (string)x["usuario"] + " (" + (string)x["portal"] + ")", (string)x["credito"] ?? "" })
                        { Tag = x, ImageKey = "envio-" + (string)x["id"] });
                    _lvPend.EndUpdate();
                    _rotPend.Text = "Pendentes de aprovação (administrador): " + _pend.Count;
                }
                catch { _admin = false; _naoAdmin = true; }
            }
            // mostrar/ocultar os controles de administrador
            foreach (Control c in _pMeus.Controls)
                if (c == _rotPend || c == _lvPend
                    || (c is BotaoMetalico bt && (bt.Text == "Aprovar" || bt.Text == "Recusar" || (bt.Text == "Editar ficha" && bt.Anchor.HasFlag(AnchorStyles.Bottom)))))
                    c.Visible = _admin;
        }
    }
}
