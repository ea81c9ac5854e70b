using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.GraphicsInterface;
using Teigha.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = Bricscad.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>
    /// Comandos do plugin.
    /// </summary>
    public partial class Comandos
    {
        /// <summary>
        /// Confirma o sistema do desenho para um ENVIO: se faltar, avisa, ABRE a dialog para
        /// definir e devolve o EPSG que ficou (0=cancelado). O portal precisa do sistema para
        /// pôr os dados no lugar certo do mapa.
        /// O EPSG:31982 (UTM 22S SIRGAS 2000) só é usado quando escolhido no botão, nunca em silêncio.
        /// </summary>
        private static int SistemaParaEnviar(string titulo)
        {
            var g = XDataHelper.LerGeoref();
            if (g != null && g.Epsg > 0) return g.Epsg;
            var r = Mensagem.Escolher(null,
                "O desenho não tem o sistema de coordenadas definido. O portal precisa dele para pôr os dados no lugar certo do mapa.",
                titulo, Mensagem.Tipo.Pergunta,
                new[] { "Definir agora", "Usar EPSG:31982 (SIRGAS 2000 / UTM 22S)", "Cancelar" });
            // Button indexes follow the array order: 0 means define now, 1 means the explicit
            // default, and any other value (Cancel or closing the dialog) returns 0.
            if (r == 1) return 31982;          // padrão explícito escolhido pelo utilizador
            if (r != 0) return 0;
            new Comandos().SistemaCoordenadas();      // abre a dialog de sistema (que grava)
            // The value is read again because the dialog writes the system into the drawing. If
            // the user closed it without saving, 0 is returned.
            g = XDataHelper.LerGeoref();
            return g != null && g.Epsg > 0 ? g.Epsg : 0;
        }

        /// <summary>Confirma que o motor de formatos está na pasta do plugin; se faltar, avisa.</summary>
        private static bool MotorFormatosOk(string titulo)
        {
            if (OgrExterno.CaminhoExe() != null) return true;
            Mensagem.Mostrar(null, "O motor de formatos (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. Reinstale o GeoMunicípios.",
                titulo, Mensagem.Tipo.Erro, false);
            return false;
        }

        /// <summary>Escolhe um arquivo (null = cancelado).</summary>
        private static string EscolherArquivo(string titulo, string filtro)
        {
            var lista = EscolherArquivos(titulo, filtro, false);
            // The picker is opened in single mode, so the list has at most one entry.
            return lista?.FirstOrDefault();
        }

        /// <summary>Escolhe um ou vários arquivos (null = cancelado).</summary>
        private static List<string> EscolherArquivos(string titulo, string filtro, bool varios = true)
        {
            using (var dlg = new OpenFileDialog { Title = titulo, Filter = filtro, CheckFileExists = true, Multiselect = varios })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return null;
                return varios ? dlg.FileNames.ToList() : new List<string> { dlg.FileName };
            }
        }

        /// <summary>Nome do desenho ativo, sem extensão ("camada" se não der para ler).</summary>
        private static string NomeDesenho()
        {
            // Any failure reading the active document falls back to "camada".
            try { return System.IO.Path.GetFileNameWithoutExtension(Application.DocumentManager.MdiActiveDocument.Name); }
            catch { return "camada"; }
        }

        /// <summary>Transforma um nome de arquivo num título: sem '_'/'-', espaços simples e inicial maiúscula.</summary>
        private static string TituloLegivel(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "";
            string t = nome.Replace('_', ' ').Replace('-', ' ').Trim();
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            if (t.Length == 0) return "";
            return char.ToUpper(t[0]) + t.Substring(1);
        }

        /// <summary>Nome seguro para arquivo: sem caracteres inválidos nem espaços.</summary>
        private static string ArquivoSeguro(string nome)
        {
            // An empty or blank name becomes "envio" so the file name is never empty.
            if (string.IsNullOrWhiteSpace(nome)) nome = "envio";
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                nome = nome.Replace(c, '_');
            // Spaces are replaced as well, so "Modelo 3D" becomes "Modelo_3D".
            return nome.Replace(' ', '_');
        }

        /// <summary>Cria uma pasta temporária nova para um envio.</summary>
        private static string PastaTemporariaEnvio()
        {
            // A GUID without dashes gives each upload its own folder, so concurrent or repeated
            // uploads do not collide.
            string pasta = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gm_envio_" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(pasta);
            return pasta;
        }

        /// <summary>Apaga a pasta temporária de um envio (falhas só vão para o diagnóstico).</summary>
        private static void LimparPasta(string pasta)
        {
            try
            {
                // The delete is recursive and removes the tiles subfolder too. Errors are logged
                // and never thrown.
                if (System.IO.Directory.Exists(pasta)) System.IO.Directory.Delete(pasta, true);
            }
            catch (System.Exception ex)
            {
                Diag.M("Enviar: limpar " + pasta + ": " + ex.Message);
            }
        }

        /// <summary>Abre um endereço no navegador padrão.</summary>
        private static void AbrirNoNavegador(string url)
        {
            try
            {
                // UseShellExecute is required on .NET to open a URL with the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                Diag.M("Enviar: abrir " + url + ": " + ex.Message);
            }
        }

        // ---------------------------------------------------------------- envio de malhas

        /// <summary>
        /// Enviar o modelo 3D COMO ELE ESTÁ no desenho: cada malha SubDMesh na sua posição em
        /// mundo, com a foto do material ou a cor, montado como Tiled Model.
        /// </summary>
        private async System.Threading.Tasks.Task EnviarMalhaDoDesenhoAsync()
        {
            int epsg = SistemaParaEnviar("Enviar Modelo 3D");
            if (epsg <= 0) return;
            var ids = PedirMalhas();
            if (ids == null) return;                        // cancelado
            if (ids.Count == 0)
            {
                Mensagem.Mostrar(null, "Nenhuma malha no desenho. Traga o Modelo 3D (botão \"Modelo 3D\") ou selecione as malhas.",
                    "Enviar Modelo 3D", Mensagem.Tipo.Aviso, false);
                return;
            }
            var georef = LerGeoref();
            // The system confirmed for this upload overrides the one read from the drawing, so the
            // coordinates are converted with it.
            if (georef.Epsg != epsg) georef.Epsg = epsg;
            Ed.WriteMessage($"\nGeoMunícipios · lendo {ids.Count} malha(s)...");
            var malhas = LerMalhas(ids, georef);
            if (malhas.Malhas == 0)
            {
                Mensagem.Mostrar(null, "As entidades escolhidas não são malhas (MESH).", "Enviar Modelo 3D",
                    Mensagem.Tipo.Aviso, false);
                return;
            }
            Diag.M($"EnviarMalha: {malhas.Malhas} malhas, {malhas.Triangulos} triangulos, foto={malhas.ComFoto} corVertice={malhas.ComCorPorVertice} "
                 + $"corUnica={malhas.CorUnica} fotoFaltando={malhas.FotosFaltando} area={malhas.AreaHa:F2} ha");
            var avisos = new List<string>();
            // Above 5 ha the upload still proceeds, but the user gets a warning.
            if (malhas.AreaHa > 5)
                avisos.Add($"Área grande ({malhas.AreaHa:F1} ha): o visualizador do portal carrega tudo de uma vez e pode ficar lento.");
            if (malhas.FotosFaltando > 0)
                avisos.Add($"{malhas.FotosFaltando} malha(s) com foto vão sem a foto (a imagem não foi encontrada no disco): vão em cinza.");

            // O Tiled Model é escrito numa subpasta da pasta temporária do envio.
            string modo = malhas.ComFoto > 0 ? "com foto" : (malhas.ComCorPorVertice > 0 ? "com cor" : "cor única");
            string nome = NomeDesenho() + "_modelo3d";
            // This folder is passed on to EnviarAoPortalAsync as well as being the parent of the
            // tiles folder.
            string pasta = PastaTemporariaEnvio();                  // temp/gm_envio_{guid}
            string pastaTiles = System.IO.Path.Combine(pasta, ArquivoSeguro(nome));
            await EnviarAoPortalAsync("Enviar Modelo 3D", "modelo 3D",
                $"{malhas.Malhas} malha(s) · {malhas.Triangulos:N0} triângulos · {modo} · {malhas.AreaHa:F2} ha · EPSG:{epsg}",
                nome, avisos.Count > 0 ? string.Join("\n", avisos) : null,
                ("Montando o Tiled Model", async (ProgressoTarefa pt, System.Threading.CancellationToken ct) =>
                {
                    // Progress<int> posts to the context it was created on, so pt is updated from
                    // the UI thread while writing runs on the pool.
                    var prog = new System.Progress<int>(p => pt.Pct(p));
                    var r = await System.Threading.Tasks.Task.Run(
                        () => TiledModel.Escrever(malhas.Pecas, epsg, malhas.Fotos, pastaTiles, prog, ct), ct);
                    Diag.M($"EnviarMalha: Tiled Model {r.Tiles} tiles, {r.Triangulos} triangulos, {r.Fotos} fotos, {Tamanho(r.Bytes)}, "
                      + $"origem lon={r.OrigemLon:F7} lat={r.OrigemLat:F7} h={r.OrigemH:F2}");
                    return new List<ArquivoEnvio>
                    {
                        new ArquivoEnvio("base_file", r.Zip),
                        new ArquivoEnvio("zip_file", r.Zip),
                    };
                }), pasta, null);
        }

        // ------------------------------------------------ auxiliares do envio de malhas

        /// <summary>Malhas à espera: as selecionadas OU as do "Modelo 3D Georreferenciado".</summary>
        private static List<ObjectId> PedirMalhas()
        {
            var filtroMalha = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "MESH") });
            var atual = Ed.SelectImplied();                  // malhas SELECIONADAS (se houver malhas)
            // An implied selection can contain other entities. Only the SubDMesh ones are kept,
            // and if none remain the user is prompted.
            if (atual.Status == PromptStatus.OK && atual.Value != null && atual.Value.Count > 0)
            {
                var malhasSel = new List<ObjectId>();
                using (var tr0 = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in atual.Value.GetObjectIds())
                        if (tr0.GetObject(id, OpenMode.ForRead) is SubDMesh) malhasSel.Add(id);
                    tr0.Commit();
                }
                if (malhasSel.Count > 0) return malhasSel;
            }
            var opts = new PromptSelectionOptions { MessageForAdding = "\nSelecione as malhas a enviar (ENTER = todas as do Modelo 3D): " };
            var sel = Ed.GetSelection(opts, filtroMalha);
            Diag.M("EnviarMalha: selecao " + sel.Status + " " + (sel.Value?.Count ?? 0));
            if (sel.Status == PromptStatus.OK && sel.Value != null) return sel.Value.GetObjectIds().ToList();
            // Status None means the user pressed ENTER and the meshes of the Modelo 3D layers are
            // used. Any other non-OK status means cancel.
            if (sel.Status != PromptStatus.None) return null;            // cancelado
            // ENTER: as malhas das camadas do Modelo 3D no espaço do modelo.
            var desenho = new List<ObjectId>();
            var base2 = Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = base2.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(base2), OpenMode.ForRead))
                {
                    // Only model-space meshes on these layers count. The layer name "GEOM_MESH" is
                    // matched as a prefix.
                    if (tr.GetObject(id, OpenMode.ForRead) is SubDMesh sm && (
                        sm.Layer == "Modelo 3D Georreferenciado" || sm.Layer == "Modelo 3D Recorte" || sm.Layer.StartsWith("GEOM_MESH")))
                        desenho.Add(id);
                }
                tr.Commit();
            }
            Ed.WriteMessage($"\n  {desenho.Count} malha(s) do Modelo 3D no desenho.");
            // This may be empty, which the caller reports as "no meshes" rather than as a cancel.
            return desenho;
        }

        /// <summary>
        /// Lê os MESH para o formato das peças: vértices convertidos para coordenadas de mundo,
        /// faces em triângulos, e foto (com UV), cor por vértice ou cor única de cada malha.
        /// A área aproximada vem da caixa envolvente dos vértices.
        /// </summary>
        private static MalhasDoDesenho LerMalhas(IList<ObjectId> ids, GalmeRen.VelbeLia.Core.Georef.GeorefTransform georef)
        {
            var res = new MalhasDoDesenho();
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            double lonN = double.MaxValue, lonS = double.MaxValue, lonL = double.MinValue, lonO = double.MinValue;
            var fotoPorMaterial = new Dictionary<string, string>();   // material -> chave da foto
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var tabelaCamadas = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in ids)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is SubDMesh mesh)) continue;
                    var verts = mesh.Vertices;
                    // Meshes with fewer than 3 vertices cannot form a triangle and are skipped
                    // without being counted.
                    if (verts.Count < 3) continue;
                    double[] pos = new double[verts.Count * 3];
                    for (int i = 0; i < verts.Count; i++)
                    {
                        var p = verts[i];
                        var (lon, lat, h) = georef.DesenhoParaMundo(p.X, p.Y, p.Z);
                        pos[3 * i] = lon; pos[3 * i + 1] = lat; pos[3 * i + 2] = h;
                        if (lon < lonN) lonN = lon;
                        if (lon > lonL) lonL = lon;
                        if (lat < lonS) lonS = lat;
                        if (lat > lonO) lonO = lat;
                    }
                    var tri = new List<int>();
                    var faces = mesh.FaceArray;
                    int k = 0;
                    while (k < faces.Count)
                    {
                        // FaceArray is a flat list in which each face is its vertex count followed
                        // by that many indices. Each face is split into a fan of triangles from
                        // its first vertex, so a quad with indices a b c d gives (a,b,c) and
                        // (a,c,d). k then skips past the face's indices to the next count.
                        int n = faces[k++];
                        // A face with fewer than 3 vertices adds no triangles but is still skipped
                        // correctly, because k advances by n.
                        for (int i = 1; i + 1 < n; i++)
                        { tri.Add(faces[k]); tri.Add(faces[k + i]); tri.Add(faces[k + i + 1]); }
                        k += n;
                    }
                    // A mesh with no triangles is skipped and not counted in Malhas.
                    if (tri.Count == 0) continue;
                    var peca = new PecaMalha { Pos = pos, Tri = tri.ToArray() };
                    string? mat = null;
                    try { mat = mesh.Material; } catch { }
                    if (mat != null && mat.StartsWith("GeoMun_Foto_"))
                    {
                        // Cache por material: vários MESH podem partilhar a mesma imagem.
                        if (!fotoPorMaterial.TryGetValue(mat, out string? chave))
                            fotoPorMaterial[mat] = chave = LerFotoDoMaterial(tr, db, doc, mat, res.Fotos);
                        float[]? uv = null;
                        try
                        {
                            var vt = mesh.VertexTextureArray;
                            // UVs are used only when there is exactly one per vertex, because the
                            // UV array is indexed the same way as Pos. Any other count leaves uv
                            // null.
                            if (vt != null && vt.Count == verts.Count)
                            {
                                uv = new float[vt.Count * 2];
                                for (int i = 0; i < vt.Count; i++) { uv[2 * i] = (float)vt[i].X; uv[2 * i + 1] = (float)vt[i].Y; }
                            }
                        }
                        catch { }
                        // A photo is attached only when both the image and matching UVs exist.
                        // Otherwise the mesh is counted as missing its photo and falls through to
                        // the colour paths below.
                        if (chave != null && uv != null) { peca.Imagem = chave; peca.Uv = uv; res.ComFoto++; }
                        else res.FotosFaltando++;              // fica cinza
                    }
                    // This branch also runs for photo materials that failed, so such a mesh may
                    // still get per-vertex or single colour.
                    if (peca.Imagem == null)
                    {
                        // Cor por vértice, quando existe.
                        EntityColor[]? cores = null;
                        try { cores = mesh.VertexColorArray; } catch { }
                        // Vertex colours are used only when there is one per vertex. Cor holds 3
                        // bytes per vertex, in the same order as Pos.
                        if (cores != null && cores.Length == verts.Count)
                        {
                            peca.Cor = new byte[cores.Length * 3];
                            for (int i = 0; i < cores.Length; i++)
                            { peca.Cor[3 * i] = cores[i].Red; peca.Cor[3 * i + 1] = cores[i].Green; peca.Cor[3 * i + 2] = cores[i].Blue; }
                            res.ComCorPorVertice++;
                        }
                        else
                        {
                            // Cor única: a codificada no nome do material ou a cor efetiva da malha.
                            var cor = CorDoMaterial(mat) ?? MaterialCores.CorEfetiva(mesh, tabelaCamadas, tr);
                            if (cor.HasValue)
                                peca.CorUnica = new byte[] { cor.Value.R, cor.Value.G, cor.Value.B };
                            // This is counted even when no colour was found. In that case CorUnica
                            // stays null.
                            res.CorUnica++;
                        }
                    }
                    res.Pecas.Add(peca);
                    res.Malhas++;
                    res.Triangulos += peca.Tri.Length / 3;
                }
                tr.Commit();
            }
            // Bounds are applied only when at least one mesh was read. Otherwise they still hold
            // their MaxValue/MinValue start values and AreaHa stays at its default.
            if (res.Malhas > 0) res.AreaHa = (lonL - lonN) * (lonO - lonS) / 10000d;
            return res;
        }

        /// <summary>
        /// Cor de um material do esquema do GeoMunícipios: o nome codifica-a
        /// ("GeoMun_Cor_RRGGBB"). Só códigos EXATOS de 6 hex.
        /// </summary>
        private static System.Drawing.Color? CorDoMaterial(string? material)
        {
            if (material == null || !material.StartsWith("GeoMun_Cor_")) return null;
            // o resto TEM de ter 6 hex.
            string hex = material.Substring("GeoMun_Cor_".Length);
            // Exactly 6 characters are required, so "GeoMun_Cor_FF8000" gives R=255, G=128, B=0. A
            // 3-character or 8-character code returns null.
            if (hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int rgb))
                return null;
            return System.Drawing.Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        /// <summary>
        /// Lê a foto de um material do desenho para enviar e guarda-a em <paramref name="fotos"/>
        /// com o nome do material como chave. Caminhos relativos são resolvidos a partir da pasta
        /// do desenho. Com brilho diferente de 1, a imagem é corrigida e re-codificada em JPEG 92.
        /// Devolve a chave, ou null se a foto não puder ser lida.
        /// </summary>
        private static string? LerFotoDoMaterial(Transaction tr, Database db, Document doc,
                                                 string material, Dictionary<string, byte[]> fotos)
        {
            try
            {
                var dic = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForRead);
                if (!dic.Contains(material)) return null;
                var mat = (Material)tr.GetObject(dic.GetAt(material), OpenMode.ForRead);
                string? fonte = mat.Diffuse.Map?.SourceFileName;
                if (string.IsNullOrEmpty(fonte)) fonte = (mat.Diffuse.Map?.Texture as ImageFileTexture)?.SourceFileName;
                if (string.IsNullOrEmpty(fonte)) return null;
                // Only paths starting with "." are treated as relative, and they are resolved
                // against the drawing's folder. All other paths are used as stored.
                string arq = fonte.StartsWith(".")
                    ? System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(doc.Name)!, fonte))
                    : fonte;
                if (!System.IO.File.Exists(arq))
                {
                    Diag.M("EnviarMalha: foto do material " + material + " nao existe: " + arq);
                    return null;
                }
                byte[] bytes = System.IO.File.ReadAllBytes(arq);
                if (MalhaFoto.Brilho != 1.0)
                {
                    using (var ms = new System.IO.MemoryStream(bytes))
                    using (var img = System.Drawing.Image.FromStream(ms))
                    using (var bmp = new System.Drawing.Bitmap(img.Width, img.Height,
                                       System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        using (var atrib = new System.Drawing.Imaging.ImageAttributes())
                        {
                            // Each RGB channel is multiplied by 1/Brilho while alpha is kept. With
                            // Brilho 2, a channel value of 200 becomes 100.
                            float f = (float)(1.0 / MalhaFoto.Brilho);
                            atrib.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[]
                            {
                                new[] { f, 0f, 0f, 0f, 0f },
                                new[] { 0f, f, 0f, 0f, 0f },
                                new[] { 0f, 0f, f, 0f, 0f },
                                new[] { 0f, 0f, 0f, 1f, 0f },
                                new[] { 0f, 0f, 0f, 0f, 1f },
                            }));
                            g.DrawImage(img, new System.Drawing.Rectangle(0, 0, img.Width, img.Height),
                                        0, 0, img.Width, img.Height, System.Drawing.GraphicsUnit.Pixel, atrib);
                        }
                        // First throws if no JPEG encoder exists. The catch below then turns that
                        // into a null result.
                        var jpg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                                    .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                        using (var ep = new System.Drawing.Imaging.EncoderParameters(1))
                        using (var ms2 = new System.IO.MemoryStream())
                        {
                            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                                System.Drawing.Imaging.Encoder.Quality, 92L);
                            bmp.Save(ms2, jpg, ep);
                            bytes = ms2.ToArray();
                        }
                    }
                }
                // The material name is the key, so meshes that share a material also share one
                // stored image.
                fotos[material] = bytes;
                return material;
            }
            catch (System.Exception ex)
            {
                Diag.M("EnviarMalha: foto do material " + material + ": " + ex.Message);
                return null;
            }
        }
    }
}
