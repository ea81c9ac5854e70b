using System;
using System.Collections.Generic;
using System.IO;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Ortofoto de uso longo fixada no desenho do usuário.
    ///
    /// Mantém a propriedade central do plugin: não guarda tile nem pasta de cache
    /// que o Cleaner possa apagar. As cenas são imagens nossas, na SUA pasta, e cada
    /// uma funciona sozinha no CAD.
    ///
    /// Relação com o que já existe:
    ///   • OrtofotoCloud (DWG aberto de nuvem) embute TODOS os tiles no DWG — um
    ///     mosaico de 36,7 km dava arquivo de multi-GB. Aqui o peso é limitado pelo
    ///     nível do CLOUD: o nível é escolhido para que ~(área/blocosXblocos) px
    ///     caiba inteiro, e os blocos viram imagens posicionadas lado a lado.
    ///   • TerrenoOrtofoto faz a imagem (bloco de 4096, no "fica com a cena" do
    ///     terreno) e a associação do slimg (origem X,Y + X,Y unitários + X,Y
    ///     perpendiculares + profundidade), que foram validadas lendo cópias
    ///     assinadas. Esta classe reutiliza a receita, sem ser chamada dela.
    /// </summary>
    public static class OrtofotoFixa
    {
        /// <summary>
        /// Lado do bloco da ortofoto de uso longo. Tanto faz para a CENA em si (é só
        /// o tamanho do PNG): o que entope a memória é a imagem INTEIRA posicionada
        /// numetículo — o WCS pede o DETALHE na escala "justa" antes de fatiar: viu
        /// 7.606 x 10.846 px e tentou quase 700 milhões de pontos em RAM. Assim cada
        /// tile/bloco carrega até 256 milhões de pontos e é fatiado na escala certa.
        /// 4096, o lado de bloco validado nas cenas do terreno. Aceita-se a variável
        /// GM_BLOCOPX (a partir de 256).
        /// </summary>
        private static readonly int BlocoPx =
            int.TryParse(Environment.GetEnvironmentVariable("GM_BLOCOPX"), out int px) && px >= 256 ? px : 4096;

        /// <summary>
        /// A single slot. A second FixarJp2Async that runs before _GMORTOFIXAR replaces the earlier
        /// request, so only the newest request gets inserted.
        /// </summary>
        private static PedidoFixacao _pendente;

        /// <summary>Um pedido de fixação. Vars de objeto (não campos de static) de
        /// propósito: o comando envia o estado de um para o outro por aqui — static
        /// puro sumiu na execução de dentro de comando, e o comando ficava esperando.</summary>
        public class PedidoFixacao
        {
            public string     Jp2;
            public string     Chave;
            public Bbox       Area;
            public GeorefTransform Georef;
            public string     Camada;
        }

        /// <summary>Quantas ortofotos foram fixadas nesta sessão (teste A/B de nitidez).</summary>
        public static int Fixadas { get; private set; }

        /// <summary>JP2 gerado por último (para oferecer a inserção direta a partir dele).</summary>
        public static string UltimoJp2 { get; private set; }

        /// <summary>
        /// Tiles the area into PNG blocks of at most BlocoPx pixels at the resolution of the last
        /// entry in pacote.Niveis. Each block becomes its own raster image, placed under the rest
        /// of the drawing. Returns how many blocks were inserted. Blocks that MontarBloco reports
        /// as empty are skipped, so the result can be 0 and the transaction still commits.
        /// </summary>
        public static int Anexar(
            PacoteGm pacote,
            GeorefTransform georef,
            string caminhoGm,
            string nomeCamada,
            Bbox areaFix = null,
            List<PacoteGm.PontoGm> poligono = null)
        {
            PacoteGm.NivelGm nivelMax = pacote.Niveis[pacote.Niveis.Count - 1];
            // Lado de bloco fixo em BLOCO_PX px no nível MAIS BAIXO (margem da
            // janela do WCS). Por que fixo: viu-se no "mosaico_gm_4096.png"
            // (7.606 x 10.846 px) que o mapeamento do WCS pede o DETALHE na
            // escala "justa" antes de fatiar — 4.086 x 5.829 px de uma imagem
            // de ~83 MP — e tentou uma grade de quase 700 milhões de pontos
            // (abortou em 9 GB). Com blocos de no máx. 4096 px, o maior grid
            // é ~268 milhões de pontos: as fatias rodam no tempo.
            double res = nivelMax.Resolucao;
            Bbox area = areaFix ?? pacote.Area;
            // Perímetro da FIXAÇÃO (o polígono da poligonal, do cache da área ou
            // o miolo do setor desenhado): o mosaico inteiro é montado assim e as
            // letras de pintura do concentrador vêm dele por ESTE mesmo caminho
            // (TerrenoOrtofoto herda o pacote fixado) — sangria por construção.
            List<PacoteGm.PontoGm> poly =
                poligono != null && poligono.Count > 2 ? poligono
                : (pacote.Poligono.Count > 2 ? pacote.Poligono : null);

            // Example: res 0.5 with BlocoPx 4096 gives blocks 2048 units wide. An area of 5000 x
            // 3000 then gives cols 3 and rows 2. Math.Max keeps at least one block even when the
            // area has zero width or height.
            double larguraMundo = res * BlocoPx;
            int cols = Math.Max(1, (int)Math.Ceiling((area.MaxX - area.MinX) / larguraMundo));
            int rows = Math.Max(1, (int)Math.Ceiling((area.MaxY - area.MinY) / larguraMundo));

            // The folder name carries the block size, except for 1024. With the default 4096,
            // "x.gmbase" uses "x.gmbase.blocos_4096". PNGs cut at different GM_BLOCOPX values
            // therefore never share a folder.
            string pastaBlocos = caminhoGm + ".blocos" + (BlocoPx == 1024 ? "" : "_" + BlocoPx);
            Directory.CreateDirectory(pastaBlocos);

            string basePref = Path.GetFileNameWithoutExtension(caminhoGm);
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                basePref = basePref.Replace(c, '_');
            }

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            int fixadas = 0;

            Enquadrar(area, georef);

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, nomeCamada);

                ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                if (dictId.IsNull)
                {
                    dictId = RasterImageDef.CreateImageDictionary(db);
                }
                DBDictionary dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        // Rows count down from MaxY and columns count right from MinX. The last
                        // row and column are cut back to the area, so edge blocks can be smaller
                        // than larguraMundo.
                        Bbox bloco = new Bbox
                        {
                            MinX = area.MinX + col * larguraMundo,
                            MaxX = Math.Min(area.MaxX, area.MinX + (col + 1) * larguraMundo),
                            MaxY = area.MaxY - row * larguraMundo,
                            MinY = Math.Max(area.MinY, area.MaxY - (row + 1) * larguraMundo),
                        };

                        string png = Path.Combine(pastaBlocos, basePref + "_" + row + "_" + col + ".png");
                        // A orientação do bloco é derivada do CANTO DE CIMA do PNG de
                        // volta — então o bloco TAMBÉM é desenhado pelo perímetro do
                        // mosaico: SEM a sangria (clip ao polígono) o canto de cima
                        // ficava fora de um setor rotacionado e o bloco inteiro NÃO
                        // era gravado (buracos na borda de setor girado).
                        if (MosaicoGm.MontarBloco(pacote, nivelMax.Id, res, bloco, png, poly) == 0)
                        {
                            continue; // fora da imagem (NODATA na margem do serviço)
                        }

                        // The key is built from the sanitised file name plus row and column. It
                        // repeats whenever the same .gm path is fixed again.
                        string defKey = "GMFIX_" + basePref + "_" + row + "_" + col;
                        RasterImageDef def = new RasterImageDef
                        {
                            SourceFileName = png,
                        };
                        RasterHelper.PreCarregar(def);
                        ObjectId defId = dict.SetAt(defKey, def);
                        tr.AddNewlyCreatedDBObject(def, true);
                        RasterHelper.PosAdicionar(def);

                        (double ox, double oy, double _) = georef.MundoParaDesenho(bloco.MinX, bloco.MinY, 0);
                        (double ux, double uy, double _) = georef.MundoParaDesenho(bloco.MaxX, bloco.MinY, 0);
                        (double vx, double vy, double _) = georef.MundoParaDesenho(bloco.MinX, bloco.MaxY, 0);

                        RasterImage ri = new RasterImage
                        {
                            Layer = nomeCamada,
                        };
                        ri.SetDatabaseDefaults();
                        ri.ImageDefId = defId;
                        ri.Orientation = new CoordinateSystem3d(
                            new Point3d(ox, oy, 0),
                            new Vector3d(ux - ox, uy - oy, 0),
                            new Vector3d(vx - ox, vy - oy, 0));
                        // EXATAMENTE 9 (bits 1|8): frame visível + TRANSPARÊNCIA ATIVA,
                        // que é o que o WCS usa para pintar o NODATA das bordas DE CIMA
                        // das de BAIXO (ordem g550c). Sem este bit 8 os setores rotacionados
                        // do WCS sobrepunham as bordas um do outro — por isso nunca apareceu
                        // em local nenhum; completar o mosaico sozinho não resolve o efeito.
                        ri.ShowImage = true;
                        ri.DisplayOptions = (ImageDisplayOptions)9;

                        ms.AppendEntity(ri);
                        tr.AddNewlyCreatedDBObject(ri, true);
                        RasterHelper.Associar(ri, def);

                        // Abaixo de todo o resto do desenho.
                        try
                        {
                            // If draw-order fails, the image still stays in the drawing, just not
                            // moved to the bottom.
                            DrawOrderTable dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                            ObjectIdCollection ids = new ObjectIdCollection();
                            ids.Add(ri.ObjectId);
                            dot.MoveToBottom(ids);
                        }
                        catch { }

                        fixadas++;
                    }
                }

                tr.Commit();
            }

            try
            {
                // Set after the commit. A failure only leaves the frames visible and does not undo
                // the insertion.
                Application.SetSystemVariable("IMAGEFRAME", 0);
            }
            catch { }

            DesligarCamada("Poligonal de Corte - OrtoImagem Georreferenciada");
            VistaHelper.Regen(doc.Editor);

            Diag.M($"OrtofotoFixa: {fixadas} blocos de {BlocoPx}px");
            return fixadas;
        }

        /// <summary>
        /// Chave do CONJUNTO de blocos para uma área (o nomeCamada lógico é o
        /// mesmo papel de "pasta" que as cenas do terreno usam) + a resolução
        /// pedida. Inclui o LOCAL (MinX/MinY em metros) e o POLÍGONO da
        /// poligonal: sem isso, duas poligonais de igual tamanho porém em
        /// lugares diferentes compartilhavam os mesmos arquivos .png de
        /// bloco, e uma delas reaproveitava o mosaico da outra ("poligonal 2
        /// sai da ortoimagem 1").
        /// Reaproveitar esse conjunto evita pagar o catálogo do serviço + o
        /// download de todos os blocos a cada ampliação do mesmo terreno —
        /// replica exatamente como o cache da ortofoto de visualização nuvem
        /// funciona, com a sua própria pasta fixa, independente do overflow
        /// GB que o Cleaner aplica apenas à outra pasta.
        /// </summary>
        public static string ChaveArea(string camada, double resSaida, Bbox area, IList<PacoteGm.PontoGm> poligono)
        {
            string c = camada ?? "ortofoto";
            // Only the text after the last ':' is kept. Example: "grupo:orto" becomes "orto".
            int barra = c.LastIndexOf(':');
            if (barra >= 0)
            {
                c = c.Substring(barra + 1);
            }
            foreach (char ch in Path.GetInvalidFileNameChars())
            {
                c = c.Replace(ch, '_');
            }
            // Example: camada "orto", resSaida 0.25, area 100.4..600.6 x 200..700 gives
            // "orto_250mm_100_200_601_700". Coordinates are rounded to whole units and the
            // resolution to thousandths, so areas that differ by less than that share a key.
            string chave = $"{c}_{(int)Math.Round(resSaida * 1000)}mm_{(long)Math.Round(area.MinX)}_{(long)Math.Round(area.MinY)}_{(long)Math.Round(area.MaxX)}_{(long)Math.Round(area.MaxY)}";
            if (poligono != null && poligono.Count > 2)
            {
                unchecked
                {
                    long h = 17;
                    foreach (PacoteGm.PontoGm p in poligono)
                    {
                        // Points are taken in tenths of a unit, and their order matters. The same
                        // ring started at another vertex gives a different key. The unchecked
                        // block lets the product wrap instead of throwing.
                        h = h * 31 + (long)Math.Round(p.X * 10) * 7 + (long)Math.Round(p.Y * 10);
                    }
                    // The ulong cast plus the modulus keep the suffix non-negative and at most ten
                    // digits long.
                    chave += "_p" + ((ulong)h % 1000000007UL);
                }
            }
            return chave;
        }

        /// <summary>Pasta do desenho (a aberta) ou null. Também conta que não havia
        /// essa checagem nas GERAÇÕES 100% do plugin (criar/estender/varredura) — lá
        /// o defeito explicado no commit (cair na pasta padrão do Windows) valia em
        /// cheio, e foi o que sobrou do incidente.</summary>
        private static string PastaDoDesenho(Document doc)
        {
            try
            {
                // Only a rooted path to a file that exists counts as a saved drawing. Otherwise,
                // or on any exception, the result is null.
                string caminho = doc?.Name;
                if (!string.IsNullOrEmpty(caminho)
                    && Path.IsPathRooted(caminho)
                    && File.Exists(caminho))
                {
                    return Path.GetDirectoryName(caminho);
                }
            }
            catch { }
            return null;
        }

        /// <summary>Pasta onde as fotos fixadas são guardadas. Ao lado do DESENHO
        /// quando ele está salvo; senão, em Documentos\VelbeLia\ortofotos.</summary>
        public static string PastaDestino(Document doc)
        {
            string pasta = PastaDoDesenho(doc);
            // Example: for C:\obras\lote.dwg the folder is C:\obras\lote_VelbeLia. Unsaved
            // drawings go under Documents, in a subfolder for the current municipality or
            // "geopdg".
            return pasta != null
                ? Path.Combine(pasta, Path.GetFileNameWithoutExtension(doc.Name) + "_VelbeLia")
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "VelbeLia",
                    "ortofotos",
                    PluginApp.MunicipioAtual ?? "geopdg");
        }

        /// <summary>
        /// Caminho de uma imagem PARA O USUÁRIO / para o desenho: relativo
        /// ("imagens\foto.jp2") quando a imagem está DENTRO da pasta do desenho
        /// — o caminho mora dentro da imagem (RasterImageDef.SourceFileName),
        /// que fica na pasta do desenho; enviado pela rede nasce absoluto do
        /// disco do solicitante e nunca abria no PC de quem recebe. Empresa em
        /// rede recebe o pacote inteiro (.dwg + imagens num clique) e isolado
        /// acha na mesma pasta. Relativo exige que o desenho SEJA salvo.
        /// </summary>
        public static string CaminhoParaDesenho(Document doc, string absoluto)
        {
            string pasta = PastaDoDesenho(doc);
            if (pasta == null)
            {
                return absoluto;
            }
            // The trailing backslash stops "C:\obras2\f.jp2" from matching the folder "C:\obras".
            // The comparison ignores case, as Windows paths do.
            string pfx = pasta.TrimEnd('\\') + "\\";
            if (!absoluto.StartsWith(pfx, StringComparison.OrdinalIgnoreCase))
            {
                return absoluto;
            }
            // Example: C:\obras\lote_VelbeLia\k.jp2 under C:\obras becomes
            // ".\lote_VelbeLia\k.jp2". Any path outside the folder comes back unchanged.
            return ".\\" + absoluto.Substring(pfx.Length);
        }

        /// <summary>
        /// Gera (ou reaproveita) a ortofoto ÚNICA e o DEIXA PENDENTE: a inserção
        /// no desenho acontece em seguida, no comando _GMORTOFIXAR (botão
        /// "Colocar no desenho"; automático norepos quando já estava trazida).
        /// </summary>
        public static async System.Threading.Tasks.Task<string> FixarJp2Async(
            string caminhoGm,
            string camada,
            GeorefTransform georef,
            string nomeCamada,
            Bbox area,
            List<PacoteGm.PontoGm> poligono,
            double resSaida,
            IProgress<int> progresso)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Polígono: o perímetro da POLIGONAL ativa (da OrtofotoSelecao); sem
            // ele (ex.: automático offline), o polígono do próprio pacote.
            List<PacoteGm.PontoGm> poly = poligono != null && poligono.Count > 2
                ? poligono
                : null;
            if (poly == null)
            {
                // The package is opened only to read its polygon and is disposed right after,
                // before the long generation starts.
                using (PacoteGm pacote = PacoteGm.Abrir(caminhoGm))
                {
                    if (pacote.Poligono.Count > 2)
                    {
                        poly = pacote.Poligono;
                    }
                }
            }

            string chave = ChaveArea(camada, resSaida, area, poly);
            string jp2 = Path.Combine(PastaDestino(doc), chave + ".jp2");

            // REAPROVEITA se o .jp2 já está pronto E é MAIS NOVO que o .gmbase —
            // DATA/HORA do arquivo (decisão do usuário), sem meta sidecar, hash,
            // gravação do pacote nem E/S de .gmbase na checagem: cache vigente é
            // cache vigente (a intrusa "mosaico_gm_<hash>.png" da pasta do pacote
            // nunca mais precisa nascer).
            bool gerar = !File.Exists(jp2)
                || File.GetLastWriteTimeUtc(jp2) < File.GetLastWriteTimeUtc(caminhoGm);

            if (gerar)
            {
                // jp2 VIVO (segurado por um desenho aberto) não pode ser
                // sobrescrito — a geração escreveria EM CIMA do carregado.
                // Regra geral: o jp2 fixado de uma ÁREA começa pela CHAVE da
                // área (mesma área ⇒ mesmo arquivo); se a chave está escapando,
                // grava o que falta em vez de sobrescrever.
                jp2 = RecorteLocal.DestinoLivre(jp2);
                // Plain copies, so the worker lambda reads nothing from area or poly after
                // Task.Run starts. pts is null when there is no polygon.
                string defino = jp2;
                string caminhoCap = caminhoGm;
                double minX = area.MinX, minY = area.MinY, maxX = area.MaxX, maxY = area.MaxY;
                double resM = resSaida;
                List<(double x, double y)> pts = poly?.ConvertAll(v => (v.X, v.Y));
                await System.Threading.Tasks.Task.Run(() => GalmeRen.VelbeLia.Core.Formatos.OgrExterno.GerarOrtofotoJp2(
                    caminhoCap, defino, minX, minY, maxX, maxY, resM, pts,
                    p => progresso?.Report(p)));
            }

            progresso?.Report(100);
            Diag.M("OrtofotoFixa: imagem " + (gerar ? "gerada" : "reaproveitada") + " " + jp2 + " (" + (new FileInfo(jp2).Length / 1048576) + " MB)");
            // INSERÇÃO no desenho: via o comando _GMORTOFIXAR (Diag 08:10, 11.05.26
            // no BricsCAD BIM 27.4 V2.1: thread do botão não executa AddNewlyCreated
            // ("não é compatível com a thread atribuída", HRESULT 0x800401F2) e cada
            // tentativa direta abortava com SWT_DELETE_PENDING). O comando abre a
            // transação na thread que o aplicativo atribuir. Estado (jp2/desenho) viaja
            // nas vars de objeto _pendente.
            _pendente = new PedidoFixacao
            {
                Jp2 = jp2,
                Chave = chave,
                Area = area,
                Georef = georef,
                Camada = nomeCamada,
            };
            // The trailing space ends the command as Enter would. The command is only queued here,
            // so insertion happens later, on the command's own thread.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_GMORTOFIXAR ", true, false, false);
            return jp2;
        }

        public static void InserirPendente()
        {
            // Take and clear. Running the command a second time, or with nothing pending, inserts
            // nothing and stays silent.
            PedidoFixacao pend = _pendente;
            _pendente = null;
            if (pend == null)
            {
                return;
            }

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            // This stays absolute when the drawing is unsaved or the .jp2 lies outside its folder.
            string capturaJp2 = CaminhoParaDesenho(doc, pend.Jp2); // relativo no desenho
            int substituidas = 0;
            bool carregada = false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, pend.Camada);

                ObjectId dictId2 = RasterImageDef.GetImageDictionary(db);
                if (dictId2.IsNull)
                {
                    dictId2 = RasterImageDef.CreateImageDictionary(db);
                }
                DBDictionary dict2 = (DBDictionary)tr.GetObject(dictId2, OpenMode.ForWrite);
                BlockTableRecord ms2 = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                string defKey = "GMORTO_" + pend.Chave;
                RasterImageDef def;
                ObjectId defId;
                // An existing definition is reused under the same key. Every model-space IMAGE
                // pointing at it is erased first, so this area ends up with exactly one image.
                if (dict2.Contains(defKey))
                {
                    defId = dict2.GetAt(defKey);
                    def = (RasterImageDef)tr.GetObject(defId, OpenMode.ForWrite);

                    // REGRA DA FIXAÇÃO QUE REAPROVEITA: NUNCA fica
                    // mais de uma ortofoto fixada no desenho — se esta área já
                    // tinha entidades penduradas na definição (ex.: era a em
                    // vigor ou recorte antigo), elas saem antes da nova entrar.
                    foreach (ObjectId oid in ms2)
                    {
                        // Only IMAGE entities are opened. Other entities are skipped without a
                        // cast.
                        if (oid.ObjectClass.DxfName != "IMAGE")
                        {
                            continue;
                        }
                        RasterImage antiga = (RasterImage)tr.GetObject(oid, OpenMode.ForRead);
                        if (antiga.ImageDefId != defId)
                        {
                            continue;
                        }
                        antiga.UpgradeOpen();
                        antiga.Erase();
                        substituidas++;
                    }

                    // JAMAIS a apaga/recria (custaria os 40 s e o desenho aberto ficaria
                    // sem a imagem); se já carregada, descarrega, e sempre religa pelo
                    // SourceFileName e recarrega com o arquivo atual.
                    if (def.IsLoaded) def.Unload(true);
                    {
                        def.SourceFileName = pend.Jp2;
                        def.Load();
                    }
                }
                else
                {
                    def = new RasterImageDef
                    {
                        SourceFileName = pend.Jp2,
                    };
                    defId = dict2.SetAt(defKey, def);
                    tr.AddNewlyCreatedDBObject(def, true);
                    RasterHelper.PosAdicionar(def);
                    if (!def.IsLoaded)
                    {
                        def.Load();
                    }
                }

                // Se nasceu no default absoluto (criar/estender/varredura ainda não
                // sairiam relativos e, pior, a imagem vivia num desenho sem plugin —
                // o defeito do 13:10), a própria fixação religa o caminho na pasta do
                // desenho: na fixação automática a imagem nasce relativa desde a
                // origem; a manual (sempre relativa) que ficasse absoluta voltaria.
                if (!string.Equals(def.SourceFileName, capturaJp2, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        def.SourceFileName = capturaJp2;
                    }
                    catch (Exception ex)
                    {
                        Diag.M("OrtofotoFixa: caminho relativo recusado (" + ex.Message + "), fica o absoluto");
                        capturaJp2 = def.SourceFileName;
                    }
                    // Basta a TROCA do caminho para religar a leitura (viu: o Load()
                    // em cima do caminho antigo só REperdia a leitura — "2 falhas ao
                    // usar o caminho relativo" — e a troca depois restabelecia).
                    if (!def.IsLoaded)
                    {
                        try
                        {
                            def.Load();
                        }
                        catch (Exception ex)
                        {
                            // Recusou o caminho relativo no Load() (alguns builds
                            // exigem a leitura INICIAL pelo absoluto): volta para o
                            // absoluto para a imagem abrir hoje.
                            Diag.M("OrtofotoFixa: nao carregou pelo relativo (" + ex.Message + "), usa o absoluto");
                            // Back to the absolute path produced by generation. If this Load also
                            // throws, the exception leaves the transaction uncommitted.
                            def.SourceFileName = pend.Jp2;
                            capturaJp2 = pend.Jp2;
                            def.Load();
                        }
                    }
                }

                (double ox, double oy, double _) = pend.Georef.MundoParaDesenho(pend.Area.MinX, pend.Area.MinY, 0);
                (double ux, double uy, double _) = pend.Georef.MundoParaDesenho(pend.Area.MaxX, pend.Area.MinY, 0);
                (double vx, double vy, double _) = pend.Georef.MundoParaDesenho(pend.Area.MinX, pend.Area.MaxY, 0);

                RasterImage ri = new RasterImage
                {
                    Layer = pend.Camada,
                };
                ri.SetDatabaseDefaults();
                ri.ImageDefId = defId;
                ri.Orientation = new CoordinateSystem3d(
                    new Point3d(ox, oy, 0),
                    new Vector3d(ux - ox, uy - oy, 0),
                    new Vector3d(vx - ox, vy - oy, 0));
                // EXATAMENTE 9 (bits 1|8): frame visível + TRANSPARÊNCIA ATIVA,
                // que é o que o WCS usa para pintar o NODATA das bordas DE CIMA
                // das de BAIXO (ordem g550c). Sem este bit 8 os setores rotacionados
                // do WCS sobrepunham as bordas um do outro — por isso nunca apareceu
                // em local nenhum; completar o mosaico sozinho não resolve o efeito.
                ri.ShowImage = true;
                ri.DisplayOptions = (ImageDisplayOptions)9;

                ms2.AppendEntity(ri);
                tr.AddNewlyCreatedDBObject(ri, true);
                RasterHelper.Associar(ri, def);

                try
                {
                    DrawOrderTable dot2 = (DrawOrderTable)tr.GetObject(ms2.DrawOrderTableId, OpenMode.ForWrite);
                    ObjectIdCollection ids2 = new ObjectIdCollection();
                    ids2.Add(ri.ObjectId);
                    dot2.MoveToBottom(ids2);
                }
                catch { }
                // Read before the commit so the log reports the load state that was actually
                // reached.
                carregada = def.IsLoaded;

                tr.Commit();
            }

            try
            {
                Application.SetSystemVariable("IMAGEFRAME", 0);
            }
            catch { }

            DesligarCamada("Poligonal de Corte - OrtoImagem Georreferenciada");
            // Here the view is framed after insertion, while Anexar frames it before it opens its
            // transaction.
            Enquadrar(pend.Area, pend.Georef);
            VistaHelper.Regen(doc.Editor);

            // Counts insertions, not blocks. UltimoJp2 keeps the real file path, not the relative
            // one.
            Fixadas++;
            UltimoJp2 = pend.Jp2;
            Diag.M("OrtofotoFixa: imagem inserida (carregada=" + carregada
                + ", " + (substituidas > 0 ? substituidas + " imagem(ns) da mesma área substituída(s)" : "novo")
                + ") caminho no desenho=" + capturaJp2);
            doc.Editor.WriteMessage(
                "\n✔ ortofoto fixada (" + Path.GetFileName(pend.Jp2)
                + (substituidas > 0 ? ", substituiu a anterior" : "") + ").\n");
        }

        /// <summary>
        /// Turns off the named layer if it exists. Nothing happens without an active document, and
        /// every error is swallowed, so a missing or locked layer never stops the caller.
        /// </summary>
        private static void DesligarCamada(string nome)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    LayerTable layers = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    if (layers.Has(nome))
                    {
                        LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(layers[nome], OpenMode.ForWrite);
                        ltr.IsOff = true;
                    }
                    tr.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Frames only the two opposite world corners, mapped to the drawing. Example: a 1000 x 500
        /// extent gives a 1050 x 525 view, a 5% margin. When either extent is zero the view is left
        /// as it was.
        /// </summary>
        private static void Enquadrar(Bbox area, GeorefTransform georef)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            (double ax, double ay, double _) = georef.MundoParaDesenho(area.MinX, area.MinY, 0);
            (double bx, double by, double _) = georef.MundoParaDesenho(area.MaxX, area.MaxY, 0);
            // Abs makes the framing work even if the georef flips an axis.
            double dx = Math.Abs(bx - ax);
            double dy = Math.Abs(by - ay);
            if (dx <= 0 || dy <= 0)
            {
                return;
            }
            using (ViewTableRecord v = VistaHelper.Nova())
            {
                v.CenterPoint = new Point2d((ax + bx) / 2, (ay + by) / 2);
                v.Width = dx * 1.05;
                v.Height = dy * 1.05;
                VistaHelper.Aplicar(ed, v);
            }
        }
    }
}
