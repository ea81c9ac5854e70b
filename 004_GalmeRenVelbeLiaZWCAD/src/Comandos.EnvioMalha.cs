/*
 * Sends the drawing's MESH entities to the portal as a Tiled Model. EnviarMalhaDoDesenhoAsync
 * first settles the target EPSG (SistemaParaEnviar) and then the entities to send (PedirMalhas).
 * LerMalhas turns those entities into world-coordinate pieces with triangles and either a photo,
 * per-vertex colours or a single colour. The upload goes through EnviarAoPortalAsync, which gets a
 * step that writes the Tiled Model into a fresh temporary folder. LerMalhas and LerFotoDoMaterial
 * share one transaction and the result's Fotos dictionary, keyed by material name. The small
 * helpers pick files, sanitise names, create and delete folders and open URLs, and log failures
 * through Diag.M instead of throwing.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using WF = System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD;

/// <summary>Comandos do GeoMunicípios.</summary>
public partial class Comandos
{
    /// <summary>
    /// Sistema de coordenadas de destino para um envio do portal: o definido no desenho (XDATA), ou
    /// o escolhido agora (oferecendo a definição). 0 = cancelar.
    /// </summary>
    private static int SistemaParaEnviar(string titulo)
    {
        var atual = XDataHelper.LerGeoref();
        // An EPSG already stored in the drawing's XDATA is used as is, without asking.
        if (atual is { Epsg: > 0 }) return atual.Epsg;
        // The button index decides the outcome: 1 uses EPSG 31982 directly, 0 runs the definition
        // command, and any other value, including Cancel, returns 0.
        var r = Mensagem.Escolher(null, "O desenho não tem o sistema de coordenadas definido. O portal precisa dele para pôr os dados no lugar certo do mapa.",
            titulo, Mensagem.Tipo.Pergunta, "Definir agora", "Usar EPSG:31982 (SIRGAS 2000 / UTM 22S)", "Cancelar");
        if (r == 1) return 31982;
        if (r != 0) return 0;
        // After the coordinate-system command the XDATA is read again, so leaving that command
        // without defining a system still gives 0 and cancels the send.
        new Comandos().SistemaCoordenadas();
        atual = XDataHelper.LerGeoref();
        return atual is { Epsg: > 0 } ? atual.Epsg : 0;
    }

    private static bool MotorFormatosOk(string titulo)
    {
        // A null path means the external format executable was not found next to the plugin, so
        // the user sees an error and the caller gets false.
        if (GalmeRen.VelbeLia.Core.Formatos.OgrExterno.CaminhoExe() != null) return true;
        Mensagem.Mostrar(null, "O motor de formatos (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. Reinstale o GeoMunicípios.", titulo, Mensagem.Tipo.Erro, false);
        return false;
    }

    private static string? EscolherArquivo(string titulo, string filtro)
        => EscolherArquivos(titulo, filtro, false) is { Count: > 0 } a ? a[0] : null;

    private static List<string>? EscolherArquivos(string titulo, string filtro, bool varios = true)
    {
        using var dlg = new OpenFileDialog { Title = titulo, Filter = filtro, CheckFileExists = true, Multiselect = varios };
        if (dlg.ShowDialog() != WF.DialogResult.OK) return null;
        // With multi-select every chosen path is returned; otherwise the single path is wrapped in
        // a one-item list.
        return varios ? dlg.FileNames.ToList() : new List<string> { dlg.FileName };
    }

    private static string NomeDesenho()
    {
        // Any failure reading the active document's name, such as having no document open, falls
        // back to "camada".
        try { return Path.GetFileNameWithoutExtension(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name); }
        catch { return "camada"; }
    }

    private static string TituloLegivel(string nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return "";
        // Underscores and hyphens become spaces and repeated spaces are collapsed, so
        // "lote__norte-1" becomes "lote norte 1" and then "Lote norte 1".
        string s = nome.Replace('_', ' ').Replace('-', ' ').Trim();
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        // capitalizar a primeira letra ("lote_1" → "Lote 1")
        return s.Length == 0 ? "" : char.ToUpper(s[0]) + s[1..];
    }

    private static string ArquivoSeguro(string nome)
    {
        // Blank names become "envio". Each invalid file-name character is then replaced by '_',
        // and so are spaces, so "Meu Lote:1" gives "Meu_Lote_1".
        if (string.IsNullOrWhiteSpace(nome)) nome = "envio";
        foreach (char c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
        return nome.Replace(' ', '_');
    }

    private static string PastaTemporariaEnvio()
    {
        // The "N" format gives 32 hex digits without hyphens, so each send gets its own folder
        // under the user's temp path.
        string pasta = Path.Combine(Path.GetTempPath(), "gm_envio_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    private static void LimparPasta(string pasta)
    {
        // The delete is recursive, and its errors are only logged, so a failed cleanup never
        // interrupts the caller.
        try { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); }
        catch (Exception ex) { Diag.M($"Enviar: limpar {pasta}: {ex.Message}"); }
    }

    private static void AbrirNoNavegador(string url)
    {
        // UseShellExecute = true makes the shell open the URL with the default browser; without it
        // .NET would try to run the URL as an executable.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Diag.M($"Enviar: abrir {url}: {ex.Message}"); }
    }

    /// <summary>Envia as malhas do desenho ao sistema como Tiled Model.</summary>
    private async Task EnviarMalhaDoDesenhoAsync()
    {
        int epsg = SistemaParaEnviar("Enviar Modelo 3D");
        // 0 means the user cancelled or left the system undefined.
        if (epsg <= 0) return;

        var ids = PedirMalhas();
        // null means the selection was cancelled; an empty list means nothing matched, which gets
        // its own warning below.
        if (ids == null) return;
        if (ids.Count == 0) { Mensagem.Mostrar(null, "Nenhuma malha no desenho. Traga o Modelo 3D (botão \"Modelo 3D\") ou selecione as malhas.", "Enviar Modelo 3D", Mensagem.Tipo.Aviso, false); return; }

        // Georreferência do desenho, com o sistema de destino escolhido.
        var georef = LerGeoref();
        // The chosen EPSG overrides the one in the georeference, so the world coordinates and the
        // Tiled Model refer to the same system even when the drawing had none.
        if (georef.Epsg != epsg) georef.Epsg = epsg;

        Ed.WriteMessage($"\nGeoMunícipios · lendo {ids.Count} malha(s)...");
        var malhas = LerMalhas(ids, georef);
        // Malhas stays 0 when every id was skipped: not a SubDMesh, fewer than three vertices, or
        // no triangles.
        if (malhas.Malhas == 0) { Mensagem.Mostrar(null, "As entidades escolhidas não são malhas (MESH).", "Enviar Modelo 3D", Mensagem.Tipo.Aviso, false); return; }
        Diag.M($"EnviarMalha: {malhas.Malhas} malhas, {malhas.Triangulos} triangulos, foto={malhas.ComFoto} corVertice={malhas.ComCorPorVertice} " +
               $"corUnica={malhas.CorUnica} fotoFaltando={malhas.FotosFaltando} area={malhas.AreaHa:F2} ha");

        var avisos = new List<string>();
        // Warnings are joined with line breaks for the confirmation step; null is passed when
        // there are none.
        if (malhas.AreaHa > AreaGrandeHa)
            avisos.Add($"Área grande ({malhas.AreaHa:F1} ha): o visualizador do portal carrega tudo de uma vez e pode ficar lento.");
        if (malhas.FotosFaltando > 0)
            avisos.Add($"{malhas.FotosFaltando} malha(s) com foto vão sem a foto (a imagem não foi encontrada no disco): vão em cinza.");

        // The summary label follows a precedence: any photo wins, then any per-vertex colour,
        // otherwise single colour.
        string cor = malhas.ComFoto > 0 ? "com foto" : malhas.ComCorPorVertice > 0 ? "com cor" : "cor única";
        string nome = NomeDesenho() + "_modelo3d";
        string pastaTemporaria = PastaTemporariaEnvio();
        // Tiles are written to a subfolder named after the sanitised name, e.g. "Quadra
        // 5_modelo3d" becomes "Quadra_5_modelo3d".
        string pastaTiles = Path.Combine(pastaTemporaria, ArquivoSeguro(nome));
        await EnviarAoPortalAsync("Enviar Modelo 3D", "modelo 3D",
            $"{malhas.Malhas} malha(s) · {malhas.Triangulos:N0} triângulos · {cor} · {malhas.AreaHa:F2} ha · " +
            $"EPSG:{epsg}", nome, avisos.Count > 0 ? string.Join("\n", avisos) : null,
            ("Montando o Tiled Model", async (pt, ct) =>
            {
                // Percent values reported by the writer are forwarded to the portal step's
                // progress display.
                var prog = new Progress<int>(p => pt.Pct(p));
                // The writing runs through Task.Run, off the calling thread, and the cancellation
                // token goes both to Task.Run and to the writer itself.
                var r = await Task.Run(() => TiledModel.Escrever(malhas.Pecas, epsg, malhas.Fotos, pastaTiles, prog, ct), ct);
                Diag.M($"EnviarMalha: Tiled Model {r.Tiles} tiles, {r.Triangulos} triangulos, {r.Fotos} fotos, {Tamanho(r.Bytes)}, " +
                       $"origem lon={r.OrigemLon:F7} lat={r.OrigemLat:F7} h={r.OrigemH:F2}");
                // The same zip file is attached under two form fields, base_file and zip_file.
                return new List<ArquivoEnvio> { new("base_file", r.Zip), new("zip_file", r.Zip) };
            }), pastaTemporaria, null);
    }

    /// <summary>
    /// Malhas a enviar: as selecionadas, senão as do Modelo 3D (camadas "Modelo 3D Georreferenciado" /
    /// "Modelo 3D Recorte" e as antigas "GEOM_MESH*").
    /// </summary>
    private static List<ObjectId>? PedirMalhas()
    {
        // The DXF start-code filter limits the interactive pick to MESH entities.
        var filtroMesh = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "MESH") });
        // A pickfirst selection is used first; its non-mesh entities are dropped, and if no mesh
        // is left the prompt below is shown.
        var sel = Ed.SelectImplied();
        if (sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0)
        {
            // selecionaram-se entidades: só as que forem MESH
            var ids = new List<ObjectId>();
            using (var tr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in sel.Value.GetObjectIds())
                    if (tr.GetObject(id, OpenMode.ForRead) is SubDMesh) ids.Add(id);
                tr.Commit();
            }
            if (ids.Count > 0) return ids;
        }

        var opts = new PromptSelectionOptions { MessageForAdding = "\nSelecione as malhas a enviar (ENTER = todas as do Modelo 3D): " };
        var r = Ed.GetSelection(opts, filtroMesh);
        Diag.M($"EnviarMalha: selecao {r.Status} {r.Value?.Count ?? 0}");
        if (r.Status == PromptStatus.OK && r.Value != null) return r.Value.GetObjectIds().ToList();
        // Here the Error status is treated as ENTER with nothing picked; any other non-OK status
        // is a cancel and returns null.
        if (r.Status != PromptStatus.Error) return null; // cancelou

        // ENTER sem seleção → todas as malhas do Modelo 3D (camadas conhecidas)
        var todas = new List<ObjectId>();
        var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Only model space is scanned. Layer names are compared case-sensitively: two exact
            // names plus the "GEOM_MESH" prefix.
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is SubDMesh
                    && (((Entity)tr.GetObject(id, OpenMode.ForRead)!).Layer == "Modelo 3D Georreferenciado"
                        || ((Entity)tr.GetObject(id, OpenMode.ForRead)!).Layer == "Modelo 3D Recorte"
                        || ((Entity)tr.GetObject(id, OpenMode.ForRead)!).Layer.StartsWith("GEOM_MESH")))
                    todas.Add(id);
            tr.Commit();
        }
        Ed.WriteMessage($"\n  {todas.Count} malha(s) do Modelo 3D no desenho.");
        // The list may be empty; the caller then shows the "no meshes" message.
        return todas;
    }

    /// <summary>Lê as malhas: vértices no mundo, triângulos e foto por material (a JPEG do material).</summary>
    private static MalhasDoDesenho LerMalhas(IList<ObjectId> ids, GalmeRen.VelbeLia.Core.Georef.GeorefTransform georef)
    {
        var r = new MalhasDoDesenho();
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        // The extents accumulate over all meshes, giving one X,Y bounding box in world coordinates
        // for the area estimate.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        // Caches material name to photo key, null included, so each material's image is looked up
        // once even when it failed.
        var materiaisLidos = new Dictionary<string, string?>();

        // A single read transaction covers every mesh and also the material lookups in
        // LerFotoDoMaterial.
        using var tr = db.TransactionManager.StartTransaction();
        var tabelaCamadas = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        foreach (ObjectId id in ids)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not SubDMesh mesh) continue;
            var vertices = mesh.Vertices;
            // Meshes with fewer than three vertices are skipped and are not counted.
            if (vertices.Count < 3) continue;

            // vértices (desenho → mundo) e extensão em X,Y
            var pos = new double[vertices.Count * 3];
            // Vertex i is stored flat at pos[3i], pos[3i+1] and pos[3i+2] after the
            // drawing-to-world transform.
            for (int i = 0; i < vertices.Count; i++)
            {
                var w = georef.DesenhoParaMundo(vertices[i].X, vertices[i].Y, vertices[i].Z);
                pos[3 * i] = w.Item1; pos[3 * i + 1] = w.Item2; pos[3 * i + 2] = w.Item3;
                minX = Math.Min(minX, w.Item1); maxX = Math.Max(maxX, w.Item1);
                minY = Math.Min(minY, w.Item2); maxY = Math.Max(maxY, w.Item2);
            }

            // triângulos: cada face poligonal vira um leque de triângulos
            var tri = new List<int>();
            var faces = mesh.FaceArray;
            int p = 0;
            // FaceArray holds each face as its vertex count followed by that many indices. Face
            // [4, a, b, c, d] fans into (a, b, c) and (a, c, d); a face with fewer than three
            // vertices adds nothing, but p still skips its indices.
            while (p < faces.Count)
            {
                int n = faces[p++];
                for (int k = 1; k + 1 < n; k++)
                { tri.Add(faces[p]); tri.Add(faces[p + k]); tri.Add(faces[p + k + 1]); }
                p += n;
            }
            if (tri.Count == 0) continue;

            var peca = new PecaMalha { Pos = pos, Tri = tri.ToArray() };

            // foto (material GeoMun_Foto_*) com UV por vértice; sem ela, cor por vértice ou cor única.
            string? material = null;
            // Reading the material may throw; that is treated the same as having no material.
            try { material = mesh.Material; } catch { }
            if (material != null && material.StartsWith("GeoMun_Foto_"))
            {
                // The first time a material is seen its photo is read and the key, or null, is
                // cached for later meshes.
                if (!materiaisLidos.TryGetValue(material, out string? jpegChave))
                    materiaisLidos[material] = jpegChave = LerFotoDoMaterial(tr, db, doc, material, r.Fotos);
                float[]? uv = null;
                // UV só quando há uma coordenada de textura por vértice
                try
                {
                    var uvs = mesh.VertexTextureArray;
                    // UVs are taken only when there is exactly one per vertex; otherwise uv stays
                    // null and the mesh counts as missing its photo.
                    if (uvs != null && uvs.Count == vertices.Count)
                    {
                        uv = new float[uvs.Count * 2];
                        for (int i = 0; i < uvs.Count; i++) { uv[2 * i] = (float)uvs[i].X; uv[2 * i + 1] = (float)uvs[i].Y; }
                    }
                }
                catch { }
                // A photo needs both the image key and the UVs. Without either, FotosFaltando is
                // increased and, since Imagem stays null, the colour branch below runs.
                if (jpegChave != null && uv != null) { peca.Imagem = jpegChave; peca.Uv = uv; r.ComFoto++; }
                else r.FotosFaltando++;
            }
            if (peca.Imagem == null)
            {
                // sem foto: a cor por vértice da malha; senão a cor do material GeoMun_Cor_* ou a cor efetiva da entidade.
                Autodesk.AutoCAD.Colors.EntityColor[]? vc = null;
                try { vc = mesh.VertexColorArray; } catch { }
                // Per-vertex colours are used only when their count matches the vertex count; they
                // are stored as three RGB bytes per vertex.
                if (vc != null && vc.Length == vertices.Count)
                {
                    peca.Cor = new byte[vc.Length * 3];
                    for (int i = 0; i < vc.Length; i++) { peca.Cor[3 * i] = vc[i].Red; peca.Cor[3 * i + 1] = vc[i].Green; peca.Cor[3 * i + 2] = vc[i].Blue; }
                    r.ComCorPorVertice++;
                }
                else
                {
                    var corMaterial = CorDoMaterial(material);
                    // A GeoMun_Cor_ material colour takes precedence over the entity's effective
                    // colour.
                    var cor = corMaterial ?? MaterialCores.CorEfetiva(mesh, tabelaCamadas, tr);
                    // cor única em bytes RGB
                    if (cor.HasValue) peca.CorUnica = new byte[] { cor.Value.R, cor.Value.G, cor.Value.B };
                    // The mesh is counted as single-colour even when no colour resolves and
                    // CorUnica stays null.
                    r.CorUnica++;
                }
            }
            r.Pecas.Add(peca);
            r.Malhas++;
            // Each triangle uses three indices, so the triangle count is the index count divided
            // by three.
            r.Triangulos += peca.Tri.Length / 3;
        }
        tr.Commit();
        // With world units in metres, the bounding-box area divided by 10000 gives hectares; for
        // example 500 × 200 = 100000 m² gives 10 ha.
        if (r.Malhas > 0) r.AreaHa = (maxX - minX) * (maxY - minY) / 10000.0;
        return r;
    }

    /// <summary>Cor do material "GeoMun_Cor_RRGGBB".</summary>
    private static System.Drawing.Color? CorDoMaterial(string? material)
    {
        if (material == null || !material.StartsWith("GeoMun_Cor_")) return null;
        var hex = material.Substring("GeoMun_Cor_".Length);
        // Exactly six hex digits are required. "GeoMun_Cor_FF8000" parses to 0xFF8000 and gives R
        // 255, G 128, B 0; any other length or a non-hex value gives null.
        return hex.Length == 6 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int rgb)
            ? System.Drawing.Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF)
            : null;
    }

    /// <summary>
    /// A imagem difusa do material (arquivo da foto no disco), reescrita em JPEG quando o brilho não é 1;
    /// guarda os bytes em <paramref name="fotos"/> e devolve a chave, ou null.
    /// </summary>
    private static string? LerFotoDoMaterial(Transaction tr, Database db, Autodesk.AutoCAD.ApplicationServices.Document doc,
        string material, Dictionary<string, byte[]> fotos)
    {
        try
        {
            var dicMateriais = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForRead);
            // A material name missing from the material dictionary yields null.
            if (!dicMateriais.Contains(material)) return null;
            var mat = (Material)tr.GetObject(dicMateriais.GetAt(material), OpenMode.ForRead);
            string? arquivo = mat.Diffuse.Map?.SourceFileName;
            // The diffuse map's own source file is tried first, then the source file of its image
            // texture.
            if (string.IsNullOrEmpty(arquivo)) arquivo = (mat.Diffuse.Map?.Texture as Autodesk.AutoCAD.GraphicsInterface.ImageFileTexture)?.SourceFileName;
            if (string.IsNullOrEmpty(arquivo)) return null;
            // Paths starting with "." are resolved against the drawing's folder, so
            // ".\fotos\a.jpg" beside "obra\x.dwg" resolves to "obra\fotos\a.jpg".
            string caminho = arquivo.StartsWith(".")
                ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(doc.Name)!, arquivo))
                : arquivo;
            if (!File.Exists(caminho)) { Diag.M($"EnviarMalha: foto do material {material} nao existe: {caminho}"); return null; }
            byte[] bytes = File.ReadAllBytes(caminho);
            // com brilho 1 a foto vai byte a byte.
            if (MalhaFoto.Brilho != 1)
                using (var entrada = new MemoryStream(bytes))
                using (var img = System.Drawing.Image.FromStream(entrada))
                using (var copia = new System.Drawing.Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    // The image is redrawn into a 24-bit RGB bitmap through the colour matrix,
                    // which drops any alpha channel.
                    using (var g = System.Drawing.Graphics.FromImage(copia))
                    using (var atributos = new System.Drawing.Imaging.ImageAttributes())
                    {
                        // Each RGB channel is scaled by 1 / Brilho; with Brilho 2, s is 0.5 and
                        // the colours are halved, while the alpha row stays identity.
                        float s = (float)(1 / MalhaFoto.Brilho);
                        atributos.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[]
                        {
                            new[]{ s, 0f, 0f, 0f, 0f }, new[]{ 0f, s, 0f, 0f, 0f }, new[]{ 0f, 0f, s, 0f, 0f },
                            new[]{ 0f, 0f, 0f, 1f, 0f }, new[]{ 0f, 0f, 0f, 0f, 1f },
                        }));
                        g.DrawImage(img, new System.Drawing.Rectangle(0, 0, img.Width, img.Height), 0, 0, img.Width, img.Height,
                            System.Drawing.GraphicsUnit.Pixel, atributos);
                    }
                    // First throws if no JPEG encoder exists; the outer catch then logs it and
                    // returns null.
                    var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                    using var par = new System.Drawing.Imaging.EncoderParameters(1);
                    using var saida = new MemoryStream();
                    par.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                    copia.Save(saida, jpeg, par);
                    // Only when Brilho is not 1 are the bytes replaced by the re-encoded JPEG at
                    // quality 92; otherwise the file's original bytes are kept, whatever their
                    // format.
                    bytes = saida.ToArray();
                }
            // The material name is both the key in fotos and the value returned, which LerMalhas
            // stores as the piece's image key.
            fotos[material] = bytes;
            return material;
        }
        catch (Exception ex) { Diag.M($"EnviarMalha: foto do material {material}: {ex.Message}"); return null; }
    }
}
