/*
 * Lists the drawing's layers whose names start with "GEOM_" or match one of three fixed names,
 * each with an icon, a friendly label and a count of its model-space entities. The user's checkbox
 * choices are then written back as layer on/off state. The constructor builds the layout and calls
 * Carregar last. Carregar reads the layer table and model space in one transaction and fills
 * _linhas with pairs of layer snapshot and checkbox. Marcar only flips checkboxes, and the drawing
 * changes only in Aplicar, which locks the active document, switches each listed layer, commits
 * and regenerates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>
/// Exibir e ocultar: LISTA as camadas que o GeoMunicípios colocou no
/// desenho e deixa desmarcar as que o cliente não quer ver — várias
/// vetoriais ligadas ao mesmo tempo viram uma bagunça impossível de
/// olhar. Diferente da imagem de fundo, isto fica no próprio desenho
/// (desligar a camada no CAD), então é permanente e salva com ele.
/// </summary>
public class OcultarForm : FormularioMetalico
{
    private readonly Panel _conteudo = new Panel();
    private readonly Label _info = new Label();
    /// <summary>
    /// Snapshot of one layer taken at load time. Visivel only seeds the checkbox, and Aplicar reads
    /// the checkbox, never this field.
    /// </summary>
    sealed class ItemCamada
    {
        public string Nome = "";
        public bool Visivel = true;
        public int Entidades;

        /// <summary>
        /// Pluralises by count. For example, a layer named "GEOM_VET_RIOS" with one entity reads
        /// "Vetor · RIOS   (1 objeto)", and with 0 or 2 entities it reads "objetos".
        /// </summary>
        public string Rotulo => $"{Amigavel(Nome)}   ({Entidades} objeto{(Entidades == 1 ? "" : "s")})";

        public string Icone
        {
            get
            {
                // The tests run in order, and the first match wins. The "GEOM_MESH" prefix covers
                // both "GEOM_MESH" and "GEOM_MESH_x". Any other name falls back to the generic
                // layers icon.
                if (Nome.Equals("GEOM_MAPA_FUNDO", StringComparison.OrdinalIgnoreCase)) return "mapafundo32.png";
                if (Nome.StartsWith("GEOM_VET_", StringComparison.OrdinalIgnoreCase)) return "wfst32.png";
                if (Nome.StartsWith("GEOM_WMS_", StringComparison.OrdinalIgnoreCase)) return "camadas32.png";
                if (Nome.Equals("OrtoImagem Georreferenciada", StringComparison.OrdinalIgnoreCase)) return "orto32.png";
                if (Nome.Equals("Modelo 3D Georreferenciado", StringComparison.OrdinalIgnoreCase)) return "modelo3d32.png";
                if (Nome.Equals("Nuvem de Pontos Georreferenciada", StringComparison.OrdinalIgnoreCase)) return "nuvem32.png";
                if (Nome.Equals("GEOM_NUVEM_PONTOS", StringComparison.OrdinalIgnoreCase)) return "nuvem32.png";
                if (Nome.StartsWith("GEOM_MESH", StringComparison.OrdinalIgnoreCase)) return "modelo3d32.png";
                return "camadas32.png";
            }
        }
    }
    /// <summary>
    /// One entry per on-screen row, added in the same name order as the rows are drawn.
    /// </summary>
    private readonly List<(ItemCamada Item, CaixaMarcar Caixa)> _linhas = new();

    public OcultarForm() : base("Exibir e ocultar", "desmarque o que não quer ver no desenho", 98) {
        ClientSize = new Size(560, 560);
        int alt = Cabecalho.Height;

        // The panel height leaves 96 px at the bottom for the info line and the buttons. For
        // example, with a 560 px client height and a header of height h, the panel is 560 − h −
        // 108 px tall.
        _conteudo.SetBounds(20, alt + 12, 520, ClientSize.Height - alt - 12 - 96);
        _conteudo.BackColor = Estilo.Painel;
        _conteudo.AutoScroll = true;
        _conteudo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(_conteudo);

        _info.SetBounds(20, ClientSize.Height - 82, 520, 22);
        _info.ForeColor = Estilo.TextoFraco;
        _info.BackColor = Color.Transparent;
        _info.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(_info);

        var marcarTudo = new BotaoMetalico { Text = "Marcar todas", Size = new Size(130, 40) };
        marcarTudo.UsarPrata();
        marcarTudo.Location = new Point(20, ClientSize.Height - 52);
        marcarTudo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        marcarTudo.Click += (s, e) => Marcar(true);
        Controls.Add(marcarTudo);

        var desmarcar = new BotaoMetalico { Text = "Desmarcar todas", Size = new Size(150, 40) };
        desmarcar.UsarPrata();
        desmarcar.Location = new Point(158, ClientSize.Height - 52);
        desmarcar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        desmarcar.Click += (s, e) => Marcar(false);
        Controls.Add(desmarcar);

        var aplicar = new BotaoMetalico { Text = "Aplicar", Size = new Size(130, 40) };
        aplicar.Location = new Point(ClientSize.Width - 150, ClientSize.Height - 52);
        aplicar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // If Aplicar throws, the next statements don't run, so the dialog stays open without an OK
        // result.
        aplicar.Click += (s, e) => { Aplicar(); DialogResult = DialogResult.OK; Close(); };
        Controls.Add(aplicar);
        AcceptButton = aplicar;

        // Runs after _conteudo has its final bounds, because the row width is taken from its
        // client width.
        Carregar();
    }

    private void Carregar()
    {
        var db = AcAp.DocumentManager.MdiActiveDocument.Database;
        var itens = new List<ItemCamada>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var tabela = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Counted once, inside the same transaction. A layer with no entities in model space
            // gets 0, even if it is used in paper space or inside blocks.
            var contagem = ContarEntidades(tr, db);
            foreach (ObjectId id in tabela)
            {
                var cam = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (!EhCamadaGm(cam.Name)) continue;
                itens.Add(new ItemCamada
                {
                    Nome = cam.Name,
                    Visivel = !cam.IsOff && !cam.IsFrozen,
                    Entidades = contagem.TryGetValue(cam.Name, out var n) ? n : 0,
                });
            }
            tr.Commit();
        }

        int y = 6, larg = _conteudo.ClientSize.Width - 24;
        // Each row is 48 px high on a 52 px pitch. Once the rows pass the panel height, AutoScroll
        // adds scrolling.
        foreach (var it in itens.OrderBy(i => i.Nome))
        {
            var linha = new Panel { Location = new Point(6, y), Size = new Size(larg, 48), BackColor = Estilo.Painel };
            var img = new PictureBox
            {
                Image = Estilo.Imagem(it.Icone), SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(34, 34), Location = new Point(8, 7), BackColor = Color.Transparent,
            };
            var chk = new CaixaMarcar { Text = it.Rotulo, Checked = it.Visivel,
                Location = new Point(52, 4), Size = new Size(larg - 62, 40), BackColor = Estilo.Painel };
            // Lets a click on the icon or the row background toggle this row's own checkbox, which
            // is captured per iteration.
            void alternar(object s, EventArgs e) => chk.Checked = !chk.Checked;
            img.Click += alternar;
            linha.Click += alternar;
            linha.MouseEnter += (s, e) => { linha.BackColor = Estilo.FundoClaro; chk.BackColor = Estilo.FundoClaro; };
            linha.MouseLeave += (s, e) => { linha.BackColor = Estilo.Painel; chk.BackColor = Estilo.Painel; };
            linha.Controls.Add(img);
            linha.Controls.Add(chk);
            _conteudo.Controls.Add(linha);
            _linhas.Add((it, chk));
            y += 52;
        }

        // When no layer matches, the panel stays empty and only this message explains why.
        _info.Text = itens.Count == 0
            ? "Nenhuma camada GeoMunicípios neste desenho ainda."
            : $"{itens.Count} camada(s) do GeoMunicípios no desenho";
    }

    /// <summary>
    /// The match ignores case. Any name with the "GEOM_" prefix qualifies, even one that Amigavel
    /// and Icone don't recognise.
    /// </summary>
    private static bool EhCamadaGm(string n) =>
        n.StartsWith("GEOM_", StringComparison.OrdinalIgnoreCase) ||
        n.Equals("Modelo 3D Georreferenciado", StringComparison.OrdinalIgnoreCase) ||
        n.Equals("Nuvem de Pontos Georreferenciada", StringComparison.OrdinalIgnoreCase) ||
        n.Equals("OrtoImagem Georreferenciada", StringComparison.OrdinalIgnoreCase);

    // Rótulo e ícone saem do nome da camada: "GEOM_VET_RIOS" → ícone de vetorial.
    private static string Amigavel(string n)
    {
        // These two prefix tests and the final "GEOM_" test are case-sensitive, so "geom_vet_rios"
        // is returned unchanged.
        if (n.StartsWith("GEOM_VET_")) return "Vetor · " + n["GEOM_VET_".Length..];
        if (n.StartsWith("GEOM_WMS_")) return "Mapa · " + n["GEOM_WMS_".Length..];
        if (n.Equals("GEOM_MAPA_FUNDO", StringComparison.OrdinalIgnoreCase)) return "Mapa de fundo (web)";
        if (n.Equals("GEOM_MESH", StringComparison.OrdinalIgnoreCase)) return "Modelo 3D · malha (forma)";
        // The slice starts just after "GEOM_MESH_", so "GEOM_MESH_TELHADO" becomes "Modelo 3D ·
        // malha TELHADO". The exact "GEOM_MESH" test has to come first, because that name has no
        // suffix.
        if (n.StartsWith("GEOM_MESH_", StringComparison.OrdinalIgnoreCase)) return "Modelo 3D · malha " + n[("GEOM_MESH".Length + 1)..];
        if (n.Equals("GEOM_NUVEM_PONTOS", StringComparison.OrdinalIgnoreCase)) return "Modelo 3D · nuvem colorida";
        if (n.Equals("OrtoImagem Georreferenciada", StringComparison.OrdinalIgnoreCase)) return "Ortofoto";
        if (n.Equals("Modelo 3D Georreferenciado", StringComparison.OrdinalIgnoreCase)) return "Modelo 3D (malha)";
        if (n.Equals("Nuvem de Pontos Georreferenciada", StringComparison.OrdinalIgnoreCase)) return "Nuvem de pontos";
        if (n.StartsWith("GEOM_")) return n["GEOM_".Length..];
        return n;
    }

    private static Dictionary<string, int> ContarEntidades(Transaction tr, Database db)
    {
        // Keys ignore case, so the TryGetValue lookup in Carregar finds the count whatever case
        // the layer record uses.
        var r = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var espaco = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in espaco)
        {
            // Opens every object in model space and skips anything that isn't an Entity.
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
            if (!EhCamadaGm(e.Layer)) continue;
            r[e.Layer] = r.TryGetValue(e.Layer, out var n) ? n + 1 : 1;
        }
        return r;
    }

    /// <summary>
    /// Changes only the checkboxes. The drawing stays untouched until Aplicar runs.
    /// </summary>
    private void Marcar(bool valor) { foreach (var (_, c) in _linhas) c.Checked = valor; }

    // Aplica ao desenho: cada camada visível ou não —
    // ligado/desligado puro, sem descartar nada.
    private void Aplicar()
    {
        var doc = AcAp.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        // The layer records are opened for write, so the document is locked for the whole
        // transaction.
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var tabela = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (var (item, chk) in _linhas)
            {
                // Skips layers that no longer exist in the table, for example ones deleted since
                // the form loaded.
                if (!tabela.Has(item.Nome)) continue;
                var cam = (LayerTableRecord)tr.GetObject(tabela[item.Nome], OpenMode.ForWrite);
                bool marcar = chk.Checked;
                // A checked layer is thawed as well as turned on. An unchecked layer is only
                // turned off, so a frozen layer left unchecked stays frozen and also ends up off.
                if (cam.IsFrozen && marcar) cam.IsFrozen = false;
                cam.IsOff = !marcar;
            }
            tr.Commit();
        }
        // Regenerates the editor view so it shows the new on/off states straight after the commit.
        doc.Editor.Regen();
    }
}
