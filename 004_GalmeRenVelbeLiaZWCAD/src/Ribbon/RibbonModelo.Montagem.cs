/*
 * Builds an in-memory description of the ribbon (a tab of panels, each holding items) whose
 * content depends on the license. It also derives progressively compacted variants by level.
 * Montar always starts from a fresh full model from MontarCompleta, then turns collapsible panels
 * into menus and makes some panels icon-only. Because the model is fresh each time, changes made
 * for one level never leak into another. LarguraEstimada turns a model into an estimated pixel
 * width using a caller-supplied text measurer. NivelPara loops over levels with Montar and
 * LarguraEstimada to pick the least compacted layout that fits.
 */
using System;

namespace GalmeRen.VelbeLia.ZWCAD.Ribbon
{
    /// <summary>
    /// Modelo do ribbon do GeoMunicípios (espelha o .pobj),
    /// usado para montar o layout sem depender do runtime de ribbon do ZWCAD.
    /// </summary>
    public static class RibbonModelo
    {
        /// <summary>
        /// Shorthand for building an ItemRibbon from its four strings.
        /// </summary>
        private static ItemRibbon Item(string texto, string icone, string comando, string dica)
        {
            return new ItemRibbon { Texto = texto, Icone = icone, Comando = comando, Dica = dica };
        }

        /// <summary>
        /// Width rules in pixels. Icone is the minimum width of a button, FolgaBotao is added per
        /// button, FolgaPainel per panel, and FolgaTitulo to a panel's title width. FatorTexto
        /// scales every text measurement, and Fator scales the final total.
        /// </summary>
        public sealed class Medidas
        {
            public double Icone = 32;
            public double FolgaBotao = 10;
            public double FolgaPainel = 8;
            public double FolgaTitulo = 16;
            public double Fator = 1;
            public double FatorTexto = 1;
        }

        /// <summary>
        /// Largura estimada da faixa: para cada painel, o maior entre a soma dos botões e o título.
        /// </summary>
        public static double LarguraEstimada(AbaRibbon aba, Func<string, double> textoPx,
            Medidas m)
        {
            // Example: icon 32, button gap 10, and two buttons whose longest lines measure 50 and
            // 20 give 60 + 42 = 102. A title of 60 gives 60 + 16 = 76. The panel therefore costs
            // max(102, 76) + 8 = 110.
            double tot = 0;
            foreach (PainelRibbon p in aba.Paineis)
            {
                double n = 0;
                foreach (ItemRibbon it in p.Itens)
                {
                    double txt = 0;
                    // Icon-only panels skip text measuring, so each of their buttons costs just
                    // Icone + FolgaBotao. A menu item is measured by its own label only; its
                    // subitems are not counted.
                    if (!p.SoIcone)
                        // rotulo tem duas linhas onde ha quebra: a largura e a do maior trecho
                        foreach (string parte in it.Texto.Split('\n'))
                            txt = Math.Max(txt, textoPx(parte) * m.FatorTexto);
                    // A button is never narrower than its icon, even with a short or empty label.
                    n += Math.Max(m.Icone, txt) + m.FolgaBotao;
                }
                // Titles are always measured, even for icon-only panels, so a long title can set
                // the panel's width.
                tot += Math.Max(n, textoPx(p.Titulo) * m.FatorTexto + m.FolgaTitulo) + m.FolgaPainel;
            }
            // Fator applies once to the whole sum, after all the per-panel gaps are added.
            return tot * m.Fator;
        }

        /// <summary>
        /// Tries levels 0 through NivelMaximo−1 in order and returns the first one whose estimate
        /// is at most largura. Each try builds a new model, so a call may build up to eight of
        /// them.
        /// </summary>
        public static int NivelPara(double largura, bool liberada, string motivo,
            Func<string, double> textoPx, Medidas m)
        {
            for (int n = 0; n < NivelMaximo; n++)
                if (LarguraEstimada(Montar(liberada, motivo, n), textoPx, m) <= largura)
                    return n;
            return NivelMaximo;      // nem o mais encolhido cabe: vira pilula
        }

        /// <summary>
        /// Ordem em que os painéis passam a mostrar só o ícone, um a mais por nível.
        /// </summary>
        private static readonly string[] OrdemSoIcone =
        {
            "Panorâmicas", "Superfície", "Vegetação", "Importar por área", "Visualização", "Conexão", "Arquivos"
        };

        /// <summary>
        /// Evaluates to 8. Level 1 only collapses menus, and each level 1+k makes the first k
        /// panels of OrdemSoIcone icon-only, so level 8 makes all seven icon-only.
        /// </summary>
        public static int NivelMaximo { get { return 1 + OrdemSoIcone.Length; } }

        /// <summary>
        /// Monta o ribbon conforme a licença: blocos liberados só com licença válida;
        /// a aba "Licença" aparece sempre e serve de ponto de ativação/bloqueio.
        /// Com nível acima de 0, os painéis recolhíveis viram menu e os primeiros de
        /// OrdemSoIcone ficam só com o ícone.
        /// </summary>
        public static AbaRibbon Montar(bool liberada, string motivo, int nivel = 0)
        {
            // A new full model is built on every call, so the changes below never touch a model
            // built for another level.
            AbaRibbon aba = MontarCompleta(liberada, motivo);
            // Level 0 or below returns the full layout, with every label and no collapsing.
            if (nivel <= 0)
                return aba;

            foreach (PainelRibbon p in aba.Paineis)
            {
                // Only panels flagged RecolherEmMenu that hold more than one item are collapsed; a
                // single item stays a button.
                if (p.RecolherEmMenu && p.Itens.Count > 1)
                {
                    // The items are copied to an array first, because Clear empties the list they
                    // come from.
                    ItemRibbon[] itens = p.Itens.ToArray();
                    // Inside the menu, labels are flattened to one line.
                    foreach (ItemRibbon it in itens)
                        it.Texto = it.Texto.Replace("\n", " ");
                    p.Itens.Clear();
                    // The saved items go to Menu under a label made from the title, broken after "
                    // ao ": "Enviar ao Portal" becomes "Enviar ao\nPortal". The icon is the
                    // panel's IconeRecolhido.
                    p.Menu(p.Titulo.Replace(" ao ", " ao\n"), p.IconeRecolhido, itens);
                }

                // Titles missing from OrdemSoIcone, such as "Licença" and "Enviar ao Portal",
                // never become icon-only. At level n, the entries with index 0 to n−2 do.
                int i = Array.IndexOf(OrdemSoIcone, p.Titulo);
                if (i >= 0 && i < nivel - 1)
                    p.SoIcone = true;
            }
            return aba;
        }

        /// <summary>
        /// The license panel always comes first. Without a license the tab holds only that panel,
        /// with the license button and "Atualizações", and returns early. With a license, eight
        /// more panels follow in the order they are added below.
        /// </summary>
        private static AbaRibbon MontarCompleta(bool liberada, string motivo)
        {
            AbaRibbon aba = new AbaRibbon();

            PainelRibbon pLic = aba.Painel("Licença");
            // When blocked, the label gains a second line "(bloqueado)". The tooltip joins the
            // state text, motivo and the instruction; a null motivo adds nothing to the
            // concatenation.
            pLic.Botao(liberada ? "Licença" : "Licença\n(bloqueado)", "licenca", "GMLICENCA",
                (liberada ? "Licença liberada. " : "O GeoMunicípios está BLOQUEADO. ") + motivo +
                " Clique para ver a situação, informar a chave ou validar de novo.");
            if (!liberada)
            {
                // Updates stay reachable even while blocked.
                pLic.Botao("Atualizações", "atualizar", "GMATUALIZAR",
                    "Verifica se há versão nova do GeoMunicípios. Disponível mesmo sem licença.");
                return aba;
            }

            // Ordem de uso: o que chega (Arquivos) vem antes do Portal.
            PainelRibbon pArq = aba.Painel("Arquivos");
            pArq.Botao("Importar", "abrir", "GMIMPORTAR",
                "Importa arquivos de dados espaciais (SHP, DXF, KML/KMZ, GeoJSON, GPKG, GML, GPX, CSV, MapInfo, FlatGeobuf, File Geodatabase, OSM...) e desenha no CAD, convertendo o sistema de coordenadas para o do desenho. Motor GDAL/OGR fora do processo.");
            pArq.Botao("Exportar", "exportar", "GMEXPORTAR",
                "Exporta feições do desenho para os formatos GIS/CAD mais usados, com transformação entre sistemas de coordenadas. Motor GDAL/OGR fora do processo.");

            PainelRibbon pConexao = aba.Painel("Conexão");
            pConexao.Botao("Sistema de\nCoordenadas", "sc", "GMSC",
                "Define a transformação do desenho para EPSG:31982 (SIRGAS 2000 / UTM 22S)");
            pConexao.Botao("Conectar", "conectar", "GMCONECTAR",
                "Login no portal GeoMunicípios com usuário e senha. Marcado \"Lembrar\", o AutoCAD reconecta sozinho nas próximas vezes");
            pConexao.Botao("Gerenciar\nArmazenamento", "cache", "GMCACHE",
                "Gerenciador de armazenamento: escolha a pasta onde tudo é baixado e reaproveitado, veja quanto ocupa, troque o local ou limpe. Nada é apagado sozinho");
            pConexao.Botao("Atualizações", "atualizar", "GMATUALIZAR",
                "Verifica se há versão nova do GeoMunicípios, mostra o que mudou e permite atualizar ou voltar a uma versão anterior. A troca vale na próxima abertura do AutoCAD");

            PainelRibbon pViz = aba.Painel("Visualização");
            pViz.Botao("OrtoFoto e\nRaster", "orto", "GMORTOFOTO",
                "Catálogo de rasters do município (ortofoto, MDT, MDS...): escolha o raster, a área e a resolução; baixa para um pacote local e exibe acompanhando o zoom, funcionando até sem internet");
            pViz.Botao("Ortofoto\nOffline", "orto", "GMORTOOFFLINE",
                "Baixa a ortofoto do município inteira para o PC (mostra o tamanho antes e confere a permissão). O Mapa de Fundo passa a ler dela antes da internet e, sem conexão, funciona só com ela");
            pViz.Botao("Camadas\nde Mapa", "camadas", "GMCATALOGO",
                "Catálogo do município: traz as camadas para o desenho (WMS/WMTS para raster, WFS para vetor)");
            pViz.Botao("Mapa de\nFundo", "mapafundo", "GMMAPAFUNDO",
                "Mapa de fundo web (Google, Esri/ArcGIS, OpenStreetMap, USGS) que acompanha o zoom, reprojetado para o sistema de coordenadas do desenho");
            pViz.Botao("Tabela de\nAtributos", "tabela", "GMBAIXAR",
                "Abre a tabela de atributos das feições do desenho; detecta as camadas já presentes e recupera os atributos do servidor");
            pViz.Botao("Exibir /\nOcultar", "ocultar", "GMOCULTAR",
                "Liga e desliga as camadas do GeoMunicípios já presentes no desenho");
            pViz.Botao("Geoportal", "geoportal", "GMGEOPORTAL",
                "Abre o geoportal numa janela ao lado do desenho. O modelo 3D aparece ali com a qualidade do Cesium — o viewport do CAD reduz a textura para conseguir desenhar em tempo real");

            PainelRibbon pRec = aba.Painel("Importar por área");
            pRec.Botao("Modelo 3D", "modelo3d", "GM3D",
                "Malha do modelo 3D recortada pela sua área: a FORMA, para corte, interseção e apoio. O CAD não exibe textura em malha — para cor, use Modelo 3D + Nuvem");
            pRec.Botao("Modelo 3D +\nNuvem", "modelo3dnp", "GM3DNP",
                "Malha cinza para a forma e a nuvem densa original por cima para a cor. A nuvem vem do levantamento, não de reamostragem — e aceita OSNAP, então dá para desenhar sobre ela");
            pRec.Botao("Nuvem de\nPontos", "nuvem", "GMNUVEM",
                "Nuvem de pontos + classificação num passo: marque as classes no formulário, escolha a forma da área e receba cada classe como camada (solo, ruas, vegetação, edificações...). Rode de novo para ligar/desligar classes na hora");

            // Enviar ao Portal fica recolhido: vira um menu do painel.
            PainelRibbon pPubli = aba.Painel("Enviar ao Portal");
            // This flag alone is inert at level 0; Montar acts on it only at level 1 and above,
            // using IconeRecolhido as the menu icon.
            pPubli.RecolherEmMenu = true;
            pPubli.IconeRecolhido = "enviarcamada";
            pPubli.Botao("Enviar\nCamada", "enviarcamada", "GMENVIARCAMADA",
                "Envia ao portal entidades do desenho (seleção, uma camada ou tudo) como GeoPackage no sistema de coordenadas do desenho, com os atributos das feições que vieram do portal ou de arquivo. Você escolhe o título e quem vê");
            pPubli.Botao("Enviar\nOrtofoto", "enviarorto", "GMENVIARORTO",
                "Envia uma ortofoto ou qualquer raster georreferenciado (GeoTIFF/TIF, JP2...) do disco, ou uma imagem já inserida no desenho. Vai como GeoTIFF otimizado para a web, no sistema de coordenadas certo");
            pPubli.Botao("Enviar\nModelo 3D", "enviar3d", "GMENVIAR3D",
                "Envia um modelo 3D em Tiled Model (.zip) para o visualizador 3D do portal");
            pPubli.Botao("Enviar\nNuvem", "enviarnuvem", "GMENVIARNUVEM",
                "Envia uma nuvem de pontos LAZ/LAS. O .rcs do ReCap com o mesmo nome vai junto, como a versão para AutoCAD, e o portal liga os dois sozinho");

            PainelRibbon pVeg = aba.Painel("Vegetação");
            pVeg.Botao("Vegetação", "vegetacao", "GMVEG",
                "Abre a palheta de vegetação: as espécies da biblioteca local em cartões (miniatura, nome comum e científico, porte). Clique numa espécie e depois clique no desenho para plantar — com OSNAP a planta pousa no chão do modelo 3D ou da nuvem. Cada planta é um bloco único, já no porte certo, que dá para selecionar e redimensionar");
            pVeg.Botao("Gerenciador\nde Plantas", "vegcatalogo", "GMPLANTAS",
                "Gerenciador de Plantas (GMPLANTAS; o GMVEGCATALOGO continua valendo): as espécies do portal conectado com filtros (nativas do RS, exóticas, frutíferas, ornamentais, porte) e prévia 3D; a biblioteca do PC (sem internet, favoritos); os seus envios e, para o administrador, os pendentes de aprovação; e o envio de planta nova por foto, por arquivo 3D ou do próprio desenho. Insere uma a uma, em linha ou em área, com a ficha da espécie em cada planta, e faz o inventário (CSV e GeoJSON) e a publicação no mapa do município");
            pVeg.Botao("Pasta da\nBiblioteca", "vegpasta", "GMVEGPASTA",
                "Define a pasta local da biblioteca de vegetação (a que contém o catalogo.json com as espécies, miniaturas e blocos). É lembrada entre as sessões");
            pVeg.Botao("Importar\nEspécie", "vegimport", "GMVEGIMPORTAR",
                "Aponte uma pasta com modelos 3D (.3ds, .obj, .fbx, .glb) e o plugin converte cada um no bloco colorido da espécie, com uma tela de prévia/ajuste (nome, categoria, porte). O resultado entra na biblioteca e aparece na palheta");
            pVeg.Botao("Espécies do\nInventário On-line", "vegespecies", "GMESPECIESRS",
                "Espécies do inventário on-line do GeoMunicípios: catálogo do portal, indicadas para o município do desenho, com ficha e modelo 3D (funciona sem internet com a cópia baixada)");

            PainelRibbon pSup = aba.Painel("Superfície");
            pSup.Botao("Nova\nSuperfície", "superficie", "GMSUPERFICIE",
                "Gestão da Superfície: cria uma malha TIN do terreno a partir da nuvem de solo classificada, de pontos do desenho ou da malha do Modelo 3D. Base para curvas, amenização e edição de triângulos");
            pSup.Botao("Curvas de\nNível", "curvas", "GMSUPCURVAS",
                "Gera as curvas de nível a partir da superfície TIN (intervalo intermediário e mestre) como polilinhas 3D nas camadas GEOM_MDT_CURVAS e GEOM_MDT_CURVAS_MESTRA");
            // Unlike the Portal panel, this menu exists at every level, including 0. It also
            // groups two 3D-mesh commands (GM3DAGRUPAR, GM3DCORTAR) with the surface edits.
            pSup.Menu("Editar", "supeditar",
                new ItemRibbon
                { Texto = "Apagar Triângulo", Icone = "supapagar", Comando = "GMSUPAPAGAR",
                  Dica = "Delete Line: clique nos triângulos para removê-los (faces erradas, bordas, vãos)" },
                new ItemRibbon
                { Texto = "Recortar e Unir", Icone = "suprecortar", Comando = "GMSUPRECORTAR",
                  Dica = "Contorne um morro ou ruído (solo mal filtrado): os triângulos de dentro saem e o buraco é fechado ligando as bordas aos vizinhos, mantendo a superfície contínua. Pergunta se mantém ou desfaz" },
                new ItemRibbon
                { Texto = "Limpar Borda", Icone = "suplimpar", Comando = "GMSUPLIMPAR",
                  Dica = "Maximum triangle length: remove de uma vez os triângulos com aresta longa" },
                new ItemRibbon
                { Texto = "Trocar Aresta", Icone = "suptroca", Comando = "GMSUPTROCA",
                  Dica = "Swap Edge: troca a diagonal de dois triângulos vizinhos a clique" },
                new ItemRibbon
                { Texto = "Suavizar", Icone = "supsuave", Comando = "GMSUPSUAVIZAR",
                  Dica = "Smooth: suaviza as cotas por média dos vizinhos (laplaciano); a borda fica fixa" },
                new ItemRibbon
                { Texto = "Elevar / Rebaixar", Icone = "supelevar", Comando = "GMSUPELEVAR",
                  Dica = "Raise/Lower: desloca toda a superfície em Z (negativo rebaixa)" },
                new ItemRibbon
                { Texto = "Modificar Cota", Icone = "supcota", Comando = "GMSUPCOTA",
                  Dica = "Modify Point: clique perto de um vértice e informe a nova cota" },
                new ItemRibbon
                { Texto = "Simplificar", Icone = "supsimplif", Comando = "GMSUPSIMPLIFICAR",
                  Dica = "Simplify: rareia os pontos por grade e reconstrói o TIN, preservando o relevo" },
                new ItemRibbon
                { Texto = "Agrupar", Icone = "m3dagrupar", Comando = "GM3DAGRUPAR",
                  Dica = "Junta as malhas do Modelo 3D num grupo mantendo as texturas nítidas — seleciona e move como um objeto só" },
                new ItemRibbon
                { Texto = "Cortar", Icone = "m3dcortar", Comando = "GM3DCORTAR",
                  Dica = "Corta a malha por um contorno em planta (selecione ou desenhe): extrair o pedaço, manter só o de dentro, ou abrir um buraco" });

            PainelRibbon pPano = aba.Painel("Panorâmicas");
            pPano.Botao("Fotos +\nNuvem de Pontos", "bubbles", "GMBUBBLES",
                "Insere a nuvem de pontos do .e57 no desenho e planta as bolhas das fotos panorâmicas nas posições reais. Clique numa bolha para abrir o panorama esférico e medir distância/área — o clique lê a nuvem embutida (métrico).");
            pPano.Botao("Abrir\nFoto", "bubbles", "GMFOTO",
                "Clique numa bolha no desenho para abrir a foto panorâmica dela e medir.");
            pPano.Botao("Street\nView", "streetview", "GMSTREETVIEW",
                "Street View do Google: clique num ponto do desenho e veja a rua em 360° numa janela. A posição e a direção do olhar aparecem no desenho enquanto você navega. Não precisa de chave de API.");
            pPano.Botao("Tour Virtual\nLocal", "tour", "GMTOUR",
                "Tour Virtual Local: aponte a pasta com suas fotos 360° (equirretangulares com GPS). Cada foto vira uma bolha no desenho, ligadas por uma linha de rota; clique numa bolha para ver a foto e navegar entre as vizinhas, no estilo Street View. Tudo local, funciona offline.");

            // With a license the tab ends with nine panels, Licença through Panorâmicas.
            return aba;
        }
    }
}
